// Stand-in for the agent, the host service that loads the plugin: it gives the plugin its data
// directory, a log that writes to a text writer, and the PowerShell skill stand-in.
using System;
using System.IO;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Remediation.Agent.StandIns
{
    /// <summary>
    /// A plain agent: a data directory, a log and the PowerShell skill.
    /// </summary>
    public class StandInAgent : IAgent, ILogFactory
    {
        private readonly object _powerShellSkill;
        private readonly TextWriter _output;

        /// <summary>
        /// An agent whose plugins keep their data in <paramref name="dataDirectory"/> and whose
        /// logs write to <paramref name="output"/>.
        /// </summary>
        public StandInAgent(string dataDirectory, TextWriter output)
        {
            AgentDataDirectory = dataDirectory;
            _output = TextWriter.Synchronized(output);
            _powerShellSkill = new StandInPowerShellSkill(Path.Combine(dataDirectory, "PowerShell"));
        }

        /// <inheritdoc />
        public string AgentDataDirectory { get; }

        /// <inheritdoc />
        public object FindPluginByType(Type type) => type.IsInstanceOfType(_powerShellSkill) ? _powerShellSkill : null;

        /// <inheritdoc />
        public ILog CreateLogger(string logId, Type type) => new StandInLog(logId, _output);
    }

    /// <summary>
    /// A log that writes each line with its time, level and log id.
    /// </summary>
    public class StandInLog : ILog
    {
        private readonly string _logId;
        private readonly TextWriter _output;

        /// <summary>
        /// A log that writes lines under <paramref name="logId"/> to <paramref name="output"/>.
        /// </summary>
        public StandInLog(string logId, TextWriter output)
        {
            _logId = logId;
            _output = output;
        }

        /// <inheritdoc />
        public void Trace(string message) => Write("TRACE", message);

        /// <inheritdoc />
        public void Trace(Exception exception, string message) => Write("TRACE", $"{message} {exception}".Trim());

        /// <inheritdoc />
        public void Debug(string message) => Write("DEBUG", message);

        /// <inheritdoc />
        public void Info(string message) => Write("INFO", message);

        /// <inheritdoc />
        public void Warning(string message) => Write("WARNING", message);

        /// <inheritdoc />
        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message) => _output.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{_logId}] {message}");
    }
}

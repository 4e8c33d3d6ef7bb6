// Replaces the agent framework's Torritix.Client.Framework.Common types that the plugin calls:
// the log, the log factory, the plugin info, the startup event arguments and the power states.
using System;

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// A log that the agent hands to a plugin.
    /// </summary>
    public interface ILog
    {
        /// <summary>Writes a trace line.</summary>
        void Trace(string message);

        /// <summary>Writes a trace line with an exception.</summary>
        void Trace(Exception exception, string message);

        /// <summary>Writes a debug line.</summary>
        void Debug(string message);

        /// <summary>Writes an information line.</summary>
        void Info(string message);

        /// <summary>Writes a warning line.</summary>
        void Warning(string message);

        /// <summary>Writes an error line.</summary>
        void Error(string message);
    }

    /// <summary>
    /// Makes a log for a plugin.
    /// </summary>
    public interface ILogFactory
    {
        /// <summary>Creates a log that writes under the given log id.</summary>
        ILog CreateLogger(string logId, Type type);
    }

    /// <summary>
    /// What a plugin tells the agent about itself.
    /// </summary>
    public class AgentPluginInfo
    {
        /// <summary>The plugin's GUID.</summary>
        public Guid PluginGuid { get; set; }

        /// <summary>The plugin's name.</summary>
        public string PluginName { get; set; }

        /// <summary>The plugin's description.</summary>
        public string PluginDescription { get; set; }

        /// <summary>The plugin's version.</summary>
        public string PluginVersion { get; set; }
    }

    /// <summary>
    /// Arguments of the agent's startup-completed notification.
    /// </summary>
    public class StartupCompletedEventArgs : EventArgs
    {
        /// <summary>The REST adapter through which plugins reach the server.</summary>
        public object RestAdapter { get; set; }
    }

    /// <summary>
    /// The machine's power state changes that the agent passes on.
    /// </summary>
    public enum PowerStateNotificationType
    {
        Suspending,
        Resuming
    }
}

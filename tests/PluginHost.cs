using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Quartz;
using Quartz.Impl;
using SQLite;
using Torritix.Client.Framework.Common;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.RestProvider;
using Torritix.Remediation.Agent.Plugin.ProblemIdentification.RestDataModel;
using Torritix.Remediation.Agent.StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification.Tests
{
    /// <summary>
    /// Joins the plugin as the example host does: the agent stand-in on a temporary data folder,
    /// the server stand-in on a free loopback port, the real scheduler, SQLite and pwsh.
    /// </summary>
    internal sealed class PluginHost : IDisposable
    {
        /// <summary>
        /// Raw buffers behind the synchronized writers. They are read only through Read.
        /// </summary>
        private readonly StringWriter _logText = new StringWriter();
        private readonly StringWriter _serverText = new StringWriter();
        /// <summary>
        /// Synchronized wrappers handed to the agent and the server, so lines written from
        /// scheduler and listener threads don't interleave.
        /// </summary>
        private readonly TextWriter _log;
        private readonly TextWriter _serverOutput;
        private readonly StandInRemediationServer _server;
        private readonly StandInAgent _agent;
        /// <summary>
        /// True only when the host created the temporary folder itself; Dispose deletes only a
        /// folder it owns.
        /// </summary>
        private readonly bool _ownsDirectory;
        private readonly int _port;
        /// <summary>
        /// Set by Start and cleared by Stop, so Dispose stops only a plugin that is still running.
        /// </summary>
        private bool _running;

        public PluginHost(string dataDirectory = null, bool start = true)
        {
            // Catch-up decisions need rule times that are over today, so the first minutes of a day
            // are waited out.
            WaitFor(() => DateTime.Now.TimeOfDay > TimeSpan.FromMinutes(10), 660);
            _log = TextWriter.Synchronized(_logText);
            _serverOutput = TextWriter.Synchronized(_serverText);
            _ownsDirectory = dataDirectory == null;
            DataDirectory = dataDirectory ?? Directory.CreateTempSubdirectory("problem-identification").FullName;
            ScriptsFolder = Directory.CreateDirectory(Path.Combine(DataDirectory, "server")).FullName;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The server starts before the plugin is built, so it is already listening when Start
            // hands the plugin an adapter for this port.
            _server = new StandInRemediationServer(_port, ScriptsFolder, _serverOutput);
            _agent = new StandInAgent(DataDirectory, _log);
            Plugin = new ProblemIdentificationPlugin(_agent);
            if (start)
            {
                Start();
            }
        }

        /// <summary>Daily at 00:00: over for today once the host has started.</summary>
        public const string Midnight = "0 0 0 * * ?";

        /// <summary>Daily at 23:59: never over while a test runs.</summary>
        public const string LateEvening = "0 59 23 * * ?";

        /// <summary>An enabled policy that randomizes by up to 5 minutes.</summary>
        public const string FiveMinutePolicy = "{\"enabled\": true, \"RandomizeIntervalMinutes\": 5}";

        public string DataDirectory { get; }
        public string ScriptsFolder { get; }
        public string PowerShellFolder => Path.Combine(DataDirectory, "PowerShell");
        public string DbPath => Path.Combine(DataDirectory, "ProblemIdentification", "problemIdentification_cache.sqlite");
        public string BackupPath => Path.Combine(DataDirectory, "ProblemIdentification", "problemIdentification_cache_backup.sqlite");
        public ProblemIdentificationPlugin Plugin { get; }
        public IScheduler Scheduler { get; private set; }
        public string Log => Read(_log, _logText);
        public string ServerOutput => Read(_serverOutput, _serverText);

        public void Start()
        {
            Plugin.OnStartPlugin();
            Plugin.OnStartupComplete(_agent, new StartupCompletedEventArgs { RestAdapter = new RemediationRestAdapter($"http://127.0.0.1:{_port}/") });
            _running = true;
            // Scheduler is set inside the condition, so polling repeats until a started, not
            // shut-down scheduler appears, for up to 60 s.
            WaitFor(() => (Scheduler = new StdSchedulerFactory().GetAllSchedulers().Result.FirstOrDefault(s => s.IsStarted && !s.IsShutdown)) != null);
        }

        public void Stop()
        {
            _running = false;
            Plugin.OnStopPlugin();
        }

        /// <summary>
        /// Wait blocks until the plugin has saved and scheduled the rules, so assertions that
        /// follow see the result. Failures surface as AggregateException.
        /// </summary>
        public void Rules(params RemediationRule[] rules) => Plugin.OnNewRulesReceived(rules.ToList()).Wait();

        public void Policy(string json) => Plugin.ApplyNewPolicy(new PluginPolicy { Policy = json, Version = "1.0" }, false, CancellationToken.None).Wait();

        public void Script(string name, string content) => File.WriteAllText(Path.Combine(ScriptsFolder, name + ".ps1"), content);

        /// <summary>
        /// Text is Script plus the id, which names the script the server serves. For example, rule
        /// 2 downloads Script2.ps1.
        /// </summary>
        public static RemediationRule Rule(int id, string expression, Occurrence occurrence = Occurrence.Recurring, Frequency frequency = Frequency.Daily, bool enabled = true, string type = "PowerShell") => new RemediationRule
        {
            Rule = new RuleDefinition { Id = id, Name = $"Rule {id}", Text = $"Script{id}", Type = type, ProblemType = "Test", Enabled = enabled },
            Schedule = new RuleSchedule { Expression = expression, Occurrence = occurrence, Frequency = frequency }
        };

        /// <summary>A cron expression for one time on the given date and time.</summary>
        public static string Once(DateTime time) => $"0 {time.Minute} {time.Hour} {time.Day} {time.Month} ? {time.Year}";

        /// <summary>
        /// InsertOrReplace overwrites any row the plugin already holds for the rule. The date is
        /// stored as a short date string, the form the tests compare LastExecutedTime with.
        /// </summary>
        public void Seed(int ruleId, RemediationRuleStatus status, DateTime? lastExecuted)
        {
            using (var connection = new SQLiteConnection(DbPath))
            {
                connection.InsertOrReplace(new RemediationRuleDBO { RuleId = ruleId, RuleStatus = status, LastExecutedTime = lastExecuted?.ToShortDateString() });
            }
        }

        public List<RemediationRuleDBO> Rows()
        {
            using (var connection = new SQLiteConnection(DbPath))
            {
                return connection.Table<RemediationRuleDBO>().ToList();
            }
        }

        /// <summary>
        /// Returns null when the rule has no row, and throws if two rows share the id.
        /// </summary>
        public RemediationRuleDBO Row(int ruleId) => Rows().SingleOrDefault(r => r.RuleId == ruleId);

        /// <summary>
        /// Jobs are looked up by the key PowerShellJob plus the rule id in group1; the result is
        /// null when no such job exists.
        /// </summary>
        public IJobDetail Job(int ruleId) => Scheduler.GetJobDetail(new JobKey($"PowerShellJob{ruleId}", "group1")).Result;

        public IReadOnlyCollection<ITrigger> Triggers(int ruleId) => Scheduler.GetTriggersOfJob(new JobKey($"PowerShellJob{ruleId}", "group1")).Result;

        /// <summary>
        /// The time of the randomized catch-up run planned for the rule, from the plugin's log; null
        /// when none was planned.
        /// </summary>
        public DateTime? CatchUp(int ruleId)
        {
            // Captures the seven space-separated cron fields that follow the plugin's scheduling
            // line. Match returns the first such line for the rule anywhere in the log.
            var planned = Regex.Match(Log, $@"group1\.PowerShellJob{ruleId} has been scheduled to run based on expression: (\S+(?: \S+){{6}})");
            return planned.Success ? Time(planned.Groups[1].Value) : null;
        }

        /// <summary>The time of a cron expression with a numeric minute, hour, day, month and year.</summary>
        public static DateTime Time(string expression)
        {
            // Non-numeric fields such as ? become 0. Only the minute, hour, day, month and year
            // are used. For 0 5 13 d m ? y, the result is 13:05 on day d of month m of year y.
            var fields = expression.Split(' ').Select(f => int.TryParse(f, out var n) ? n : 0).ToArray();
            return new DateTime(fields[6], fields[4], fields[3], fields[2], fields[1], 0);
        }

        /// <summary>
        /// Polls every 100 ms until the deadline, then evaluates the condition once more and
        /// asserts it, so a timeout fails the test with the given time.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }

            Assert.True(condition(), $"not reached within {seconds} s");
        }

        public void Dispose()
        {
            // Stops only a plugin that is still running, so a test that already called Stop
            // doesn't stop it twice.
            if (_running)
            {
                Stop();
            }

            _server.Dispose();
            if (_ownsDirectory)
            {
                try
                {
                    // A folder that can't be deleted is left behind instead of failing the test.
                    Directory.Delete(DataDirectory, true);
                }
                catch (IOException)
                {
                }
            }
        }

        private static string Read(TextWriter synchronizedWriter, StringWriter text)
        {
            // Locks the wrapper object, which its synchronized write methods also hold, so a
            // snapshot isn't taken in the middle of a line being written.
            lock (synchronizedWriter)
            {
                return text.ToString();
            }
        }
    }
}

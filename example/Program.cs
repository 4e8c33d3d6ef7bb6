using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.RestProvider;
using Torritix.Remediation.Agent.StandIns;

namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification.Example
{
    /// <summary>
    /// A short host for the plugin: starts the server stand-in, loads the plugin the way the agent
    /// does, and passes on the commands typed at the console.
    /// </summary>
    public static class Program
    {
        private const string Usage = "commands: policy <version> <file> | rules <file> | suspend | resume | reinit | stop";

        /// <summary>
        /// Options: <c>--data &lt;folder&gt;</c>, <c>--scripts &lt;folder&gt;</c>, <c>--port &lt;number&gt;</c>.
        /// </summary>
        public static async Task Main(string[] args)
        {
            var dataDirectory = Path.GetFullPath(Option(args, "--data", "example-data"));
            var scriptsFolder = Option(args, "--scripts", Path.Combine("example", "scripts"));
            // A port that is not a number throws here, before the server starts, and ends the
            // program.
            var port = int.Parse(Option(args, "--port", "8765"));

            using (var server = new StandInRemediationServer(port, scriptsFolder, Console.Out))
            {
                var agent = new StandInAgent(dataDirectory, Console.Out);
                var plugin = new ProblemIdentificationPlugin(agent);
                var info = plugin.GetAgentPluginInfo();
                Console.WriteLine($"{info.PluginName} {info.PluginVersion} {info.PluginGuid}: {info.PluginDescription}");
                Console.WriteLine($"data {dataDirectory}, scripts {scriptsFolder}, server port {port}");
                Console.WriteLine(Usage);

                plugin.OnStartPlugin();
                plugin.OnStartupComplete(agent, new StartupCompletedEventArgs { RestAdapter = new RemediationRestAdapter($"http://127.0.0.1:{port}/") });

                string line;
                // ReadLine returns null at end of input, which ends the loop just as "stop" does,
                // and Trim lets " stop " match too.
                while ((line = Console.ReadLine()) != null && line.Trim() != "stop")
                {
                    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // A missing argument (such as "rules" with no file) or an unreadable file
                    // throws, and the catch prints the line with the message so the loop goes on.
                    try
                    {
                        await RunCommand(plugin, words);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"{line}: {e.Message}");
                    }
                }

                // Runs inside the using block, so the plugin stops before the server is disposed.
                plugin.OnStopPlugin();
            }
        }

        private static async Task RunCommand(ProblemIdentificationPlugin plugin, string[] words)
        {
            // A blank line splits into no words and maps to the empty case, which does nothing. An
            // unknown word prints the usage, and command words are case-sensitive.
            switch (words.Length == 0 ? string.Empty : words[0])
            {
                case "":
                    break;
                case "policy":
                    var policy = new PluginPolicy { Version = words[1], Policy = File.ReadAllText(words[2]) };
                    plugin.ValidatePolicySchema(policy);
                    await plugin.ApplyNewPolicy(policy, false, CancellationToken.None);
                    Console.WriteLine("policy applied");
                    break;
                case "rules":
                    await plugin.OnNewRulesReceived(JsonConvert.DeserializeObject<List<RemediationRule>>(File.ReadAllText(words[1])));
                    break;
                case "suspend":
                    plugin.ReceivePowerStateNotification(PowerStateNotificationType.Suspending);
                    break;
                case "resume":
                    plugin.ReceivePowerStateNotification(PowerStateNotificationType.Resuming);
                    break;
                case "reinit":
                    Console.WriteLine($"reinit: {plugin.ReinitializeDatabase()}");
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        private static string Option(string[] args, string name, string defaultValue)
        {
            var index = Array.IndexOf(args, name);
            // For example, --port 9000 finds index 0, and since 1 < 2 it gives "9000". A trailing
            // --port with no value gives "8765". Only the first occurrence counts.
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : defaultValue;
        }
    }
}

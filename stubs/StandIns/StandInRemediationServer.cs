// Stand-in for the remediation server: an HttpListener on a loopback port that serves rule scripts
// from a folder, answers problem posts with new incident ids and takes rule trigger details,
// writing a line for each request it takes.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Torritix.Remediation.Agent.StandIns
{
    /// <summary>
    /// A plain remediation server on <c>http://127.0.0.1:&lt;port&gt;/</c>.
    /// </summary>
    public sealed class StandInRemediationServer : IDisposable
    {
        // The server's routes: a script by its id (GET with Id), a new problem (POST), a rule's
        // trigger details (POST).
        private const string ScriptPath = "/api/problemidentification/scripts";
        private const string ProblemPath = "/api/problemidentification/problems";
        private const string RuleTriggerPath = "/api/problemidentification/ruletriggers";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _scriptsFolder;
        private readonly TextWriter _output;
        private int _lastIncidentId;

        /// <summary>
        /// Starts serving on <paramref name="port"/> the scripts in <paramref name="scriptsFolder"/>,
        /// writing a line for each request to <paramref name="output"/>.
        /// </summary>
        public StandInRemediationServer(int port, string scriptsFolder, TextWriter output)
        {
            _scriptsFolder = scriptsFolder;
            _output = TextWriter.Synchronized(output);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        /// <summary>
        /// Stops serving.
        /// </summary>
        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                Serve(context);
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream))
            {
                body = reader.ReadToEnd();
            }

            var status = 404;
            var answer = string.Empty;
            var route = $"{request.HttpMethod} {request.Url.AbsolutePath}";
            if (route == $"GET {ScriptPath}")
            {
                var id = request.QueryString["Id"];
                var script = Path.Combine(_scriptsFolder, $"{id}.ps1");
                if (File.Exists(script))
                {
                    status = 200;
                    answer = File.ReadAllText(script);
                }

                _output.WriteLine($"server: script download Id={id} -> {status}");
            }
            else if (route == $"POST {ProblemPath}")
            {
                var incidentId = Interlocked.Increment(ref _lastIncidentId).ToString();
                status = 200;
                answer = new JObject { ["IncidentId"] = incidentId }.ToString();
                _output.WriteLine($"server: problem post RuleId={JObject.Parse(body)["RuleId"]} -> IncidentId={incidentId}");
            }
            else if (route == $"POST {RuleTriggerPath}")
            {
                var details = JObject.Parse(body);
                status = 200;
                answer = new JObject { ["RuleId"] = details["RuleId"], ["TriggerId"] = details["TriggerId"] }.ToString();
                _output.WriteLine($"server: details post RuleId={details["RuleId"]} IncidentId={details["IncidentId"]} Status={details["Status"]}");
            }
            else
            {
                _output.WriteLine($"server: {route} -> 404");
            }

            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}

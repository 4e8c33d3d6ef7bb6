// Stand-in for the agent's PowerShell skill: runs a downloaded script with pwsh from the local tool
// manifest (dotnet tool restore) and returns its exit code and output.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Remediation.Agent.Plugin.Skills;

namespace Torritix.Remediation.Agent.StandIns
{
    /// <summary>
    /// Runs <c>&lt;script folder&gt;/&lt;Script&gt;.ps1</c> with pwsh.
    /// </summary>
    public class StandInPowerShellSkill : ISkillExecution
    {
        private readonly string _scriptFolder;

        /// <summary>
        /// A skill that runs the scripts in <paramref name="scriptFolder"/>.
        /// </summary>
        public StandInPowerShellSkill(string scriptFolder)
        {
            _scriptFolder = scriptFolder;
        }

        /// <inheritdoc />
        public async Task<Dictionary<string, object>> ExecuteSkillAsync(string skillType, Dictionary<string, object> payload, CancellationToken cancellationToken)
        {
            var startInfo = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (var argument in new[] { "pwsh", "-NoLogo", "-NoProfile", "-NonInteractive", "-File", Path.Combine(_scriptFolder, $"{payload["Script"]}.ps1") })
            {
                startInfo.ArgumentList.Add(argument);
            }

            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
                var error = process.StandardError.ReadToEndAsync(cancellationToken);
                await process.WaitForExitAsync(cancellationToken);
                return new Dictionary<string, object>
                {
                    ["ExitCode"] = process.ExitCode,
                    ["Log"] = await output + await error
                };
            }
        }
    }
}

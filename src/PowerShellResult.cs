using Torritix.Remediation.Agent.Common.DataModels;

namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification
{
    /// <summary>
    /// The outcome of a rule's script, kept as the Quartz job's result.
    /// </summary>
    public class PowerShellResult
    {
        /// <summary>The rule's id.</summary>
        public string RuleId { get; set; }

        /// <summary>The rule's problem type.</summary>
        public string ProblemType { get; set; }

        /// <summary>The script's output.</summary>
        public string Log { get; set; }

        /// <summary>The script's exit code; null when it did not run.</summary>
        public int? ExitCode { get; set; }

        /// <summary>The script's outcome.</summary>
        public ScriptExecutionStatus Status { get; set; }
    }
}

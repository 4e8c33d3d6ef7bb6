// Replaces the agent framework's Torritix.Remediation.Agent.Common.DataModels: the rules and policy
// that the server sends, and the problem and rule trigger records that the plugin posts back.
using System.Collections.Generic;

namespace Torritix.Remediation.Agent.Common.DataModels
{
    /// <summary>
    /// How often a rule runs.
    /// </summary>
    public enum Occurrence
    {
        Once,
        Recurring
    }

    /// <summary>
    /// The period of a recurring rule.
    /// </summary>
    public enum Frequency
    {
        None,
        Daily,
        Weekly
    }

    /// <summary>
    /// The outcome of a rule's script.
    /// </summary>
    public enum ScriptExecutionStatus
    {
        Unknown,
        Success,
        Failure
    }

    /// <summary>
    /// A rule that the server sends, with its schedule.
    /// </summary>
    public class RemediationRule
    {
        /// <summary>What the rule is and runs.</summary>
        public RuleDefinition Rule { get; set; }

        /// <summary>When the rule runs.</summary>
        public RuleSchedule Schedule { get; set; }

        /// <summary>The cron expression the rule is actually planned on, after randomization.</summary>
        public string RandomizedSchedule { get; set; }
    }

    /// <summary>
    /// What a rule is and runs.
    /// </summary>
    public class RuleDefinition
    {
        /// <summary>The rule's id.</summary>
        public int Id { get; set; }

        /// <summary>The rule's name.</summary>
        public string Name { get; set; }

        /// <summary>The id of the rule's script on the server.</summary>
        public string Text { get; set; }

        /// <summary>The rule type, such as PowerShell.</summary>
        public string Type { get; set; }

        /// <summary>The type of problem that a failure reports.</summary>
        public string ProblemType { get; set; }

        /// <summary>Whether the rule runs.</summary>
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// When a rule runs.
    /// </summary>
    public class RuleSchedule
    {
        /// <summary>The Quartz cron expression.</summary>
        public string Expression { get; set; }

        /// <summary>Once or recurring.</summary>
        public Occurrence Occurrence { get; set; }

        /// <summary>The period of a recurring rule.</summary>
        public Frequency Frequency { get; set; }
    }

    /// <summary>
    /// A policy that the server sends, as JSON text with its schema version.
    /// </summary>
    public class PluginPolicy
    {
        /// <summary>The policy as JSON text.</summary>
        public string Policy { get; set; }

        /// <summary>The version of the policy's schema.</summary>
        public string Version { get; set; }
    }

    /// <summary>
    /// Asks the server to create a problem (incident) for a failed rule.
    /// </summary>
    public class CreateProblemRequest
    {
        /// <summary>The failed rule's id.</summary>
        public int RuleId { get; set; }

        /// <summary>The script's output and exit code.</summary>
        public Dictionary<string, object> Metadata { get; set; }

        /// <summary>The problem type.</summary>
        public string Type { get; set; }

        /// <summary>The rule type.</summary>
        public string RuleType { get; set; }

        /// <summary>The run that found the problem.</summary>
        public RuleTriggerDetails Details { get; set; }
    }

    /// <summary>
    /// The server's answer to a <see cref="CreateProblemRequest"/>.
    /// </summary>
    public class CreateProblemResponse
    {
        /// <summary>The id of the incident that the server created.</summary>
        public string IncidentId { get; set; }
    }

    /// <summary>
    /// One run of a rule, as reported to the server.
    /// </summary>
    public class RuleTriggerDetails
    {
        /// <summary>The rule's id.</summary>
        public string RuleId { get; set; }

        /// <summary>The run's id.</summary>
        public string TriggerId { get; set; }

        /// <summary>The machine's asset tag.</summary>
        public string AssetId { get; set; }

        /// <summary>When the rule ran, local time.</summary>
        public string TriggerTimeInLocal { get; set; }

        /// <summary>When the rule ran, UTC.</summary>
        public string TriggerTimeInUTC { get; set; }

        /// <summary>How long the job ran, in seconds.</summary>
        public int ExecutionLength { get; set; }

        /// <summary>The script's output.</summary>
        public string OutputText { get; set; }

        /// <summary>The script's outcome.</summary>
        public ScriptExecutionStatus Status { get; set; }

        /// <summary>The incident that the run created, if any.</summary>
        public string IncidentId { get; set; }
    }
}

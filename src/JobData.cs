namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification
{
    /// <summary>
    /// A rule as a Quartz job is built from it.
    /// </summary>
    public class JobData
    {
        /// <summary>The rule's id.</summary>
        public int Id { get; set; }

        /// <summary>The rule's text: the id of its script.</summary>
        public string JobInfo { get; set; }

        /// <summary>The cron expression.</summary>
        public string Schedule { get; set; }

        /// <summary>The rule's problem type.</summary>
        public string JobType { get; set; }

        /// <summary>The rule type, such as PowerShell.</summary>
        public string RuleType { get; set; }

        /// <summary>The rule's occurrence, by name.</summary>
        public string Occurrence { get; set; }

        /// <summary>The rule's frequency, by name.</summary>
        public string Frequency { get; set; }
    }
}

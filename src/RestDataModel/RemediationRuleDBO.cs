/*
 * sqlite-net row that caches one remediation rule, stored as serialized text with its trigger
 * details, status and timestamps.
 */
using Torritix.Remediation.Agent.Common.DataModels;
using SQLite;
using System;

namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification.RestDataModel
{
    /// <summary>
    /// Database wrapper to store Remediation rule for execution/processing
    /// </summary>
    public class RemediationRuleDBO
    {
        /// <summary>
        /// Primary key, so the table holds at most one row per rule ID.
        /// </summary>
        [PrimaryKey]
        public int RuleId { get; set; }
        public string IncidentId { get; set; }
        public string SerializedRule { get; set; }
        /// <summary>
        /// Kept as a string, unlike the DateTime audit columns below.
        /// </summary>
        public string LastExecutedTime { get; set; }
        public string SerializedRuleTriggerDetails { get; set; }
        public RemediationRuleStatus RuleStatus { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime UpdatedOn { get; set; }
    }
}

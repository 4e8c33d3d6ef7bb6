/*
 * Rule statuses with fixed numbers. The PowerShell job sets 2 or 4 after a run, 3 once an incident
 * is created and 5 after the details upload.
 */
namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification.RestDataModel
{
    /// <summary>
    /// Remediation rule statuses
    /// </summary>
    public enum RemediationRuleStatus
    {
        Unknown = 0,
        RuleNotRun = 1,
        RuleFailedIncidentNotCreated = 2,
        RuleFailedIncidentCreated = 3,
        RulePassed = 4,
        RuleNotifiedToServer = 5
    }
}

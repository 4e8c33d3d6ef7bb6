// Replaces the agent's skill contracts that the plugin calls: the skill execution interface and the
// PowerShell invoker and executor types.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Remediation.Agent.Plugin.Skills
{
    /// <summary>
    /// A skill of the agent that runs a payload, such as the PowerShell skill.
    /// </summary>
    public interface ISkillExecution
    {
        /// <summary>
        /// Runs the payload as the given skill type; the result holds "ExitCode" and "Log".
        /// </summary>
        Task<Dictionary<string, object>> ExecuteSkillAsync(string skillType, Dictionary<string, object> payload, CancellationToken cancellationToken);
    }
}

namespace Torritix.Remediation.Skills.PowerShell
{
    /// <summary>
    /// Invokes PowerShell.
    /// </summary>
    public interface IPowerShellInvoker
    {
    }

    /// <summary>
    /// Executes PowerShell scripts.
    /// </summary>
    public interface IPowerShellExecutor
    {
    }
}

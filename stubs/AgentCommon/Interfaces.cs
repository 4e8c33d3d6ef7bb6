// Replaces the agent framework's Torritix.Remediation.Agent.Common.Interfaces: what a plugin
// implements to take rules, startup, policy, install key and power notifications, and the work
// unit and schema validation contracts.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NJsonSchema;
using Torritix.Client.Framework.Common;
using Torritix.Remediation.Agent.Common.DataModels;

namespace Torritix.Remediation.Agent.Common.Interfaces
{
    /// <summary>
    /// A plugin that takes the server's remediation rules.
    /// </summary>
    public interface IProcessRemediationRules
    {
        /// <summary>Called with the rules that the server sent.</summary>
        Task OnNewRulesReceived(List<RemediationRule> remediationRules);
    }

    /// <summary>
    /// A plugin that waits for the agent's startup to complete.
    /// </summary>
    public interface IAwaitStartup
    {
        /// <summary>Called once the agent has started.</summary>
        void OnStartupComplete(object sender, StartupCompletedEventArgs e);
    }

    /// <summary>
    /// A plugin that takes a policy.
    /// </summary>
    public interface IReceivesPolicy
    {
        /// <summary>Applies a policy that passed validation.</summary>
        Task ApplyNewPolicy(object newPolicy, bool forceApply, CancellationToken cancellationToken);

        /// <summary>Checks a policy against its schema.</summary>
        bool ValidatePolicySchema(object newPolicy);
    }

    /// <summary>
    /// A plugin that is told when the agent's install key changes.
    /// </summary>
    public interface INotifyInstallKeyChange
    {
        /// <summary>Clears the plugin's database; false when it could not.</summary>
        bool ReinitializeDatabase();
    }

    /// <summary>
    /// A plugin that is told of the machine's power state changes.
    /// </summary>
    public interface IReceivesPowerStateNotifications
    {
        /// <summary>Called when the machine suspends or resumes.</summary>
        void ReceivePowerStateNotification(PowerStateNotificationType type);
    }

    /// <summary>
    /// A unit of work that a <see cref="IWorkUnitProcessor"/> runs.
    /// </summary>
    public interface IWorkUnit
    {
        /// <summary>Does the work; false when it failed.</summary>
        bool PerformProcessing();
    }

    /// <summary>
    /// Runs queued work units.
    /// </summary>
    public interface IWorkUnitProcessor
    {
        /// <summary>Queues a work unit.</summary>
        void AddWorkUnitToQueue(IWorkUnit workUnit);

        /// <summary>Drops the work units that still wait.</summary>
        void ClearQueue();
    }

    /// <summary>
    /// Reads JSON schemas and validates JSON against them.
    /// </summary>
    public interface IJSONSchemaValidator
    {
        /// <summary>Reads the schema of the given name and version.</summary>
        void ReadJsonSchema(string schemaName, string version, out JsonSchema jsonSchema);

        /// <summary>Whether the JSON text is valid under the schema; each error is logged.</summary>
        bool ValidateSchema(string json, JsonSchema jsonSchema, ILog log);
    }
}

// Replaces the agent framework's Torritix.Client.Framework.Interfaces: the agent as a plugin sees it
// and the plugin as the agent sees it.
using System;
using Torritix.Client.Framework.Common;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The agent that loads the plugins.
    /// </summary>
    public interface IAgent
    {
        /// <summary>The folder in which plugins keep their data.</summary>
        string AgentDataDirectory { get; }

        /// <summary>The loaded plugin or skill that implements the given type, or null.</summary>
        object FindPluginByType(Type type);
    }

    /// <summary>
    /// A plugin that the agent loads, starts and stops.
    /// </summary>
    public interface IAgentPlugin
    {
        /// <summary>What the plugin tells the agent about itself.</summary>
        AgentPluginInfo GetAgentPluginInfo();

        /// <summary>Called when the agent starts the plugin.</summary>
        void OnStartPlugin();

        /// <summary>Called when the agent stops the plugin.</summary>
        void OnStopPlugin();
    }
}

// Replaces the agent framework's Torritix.Client.Framework.Common.Annotations attributes that mark
// a plugin, its policy and the policy's properties.
using System;

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>
    /// Marks a class as an agent plugin.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        /// <summary>
        /// Marks a plugin with its GUID and name.
        /// </summary>
        public PluginAttribute(string guid, string name)
        {
            Guid = guid;
            Name = name;
        }

        /// <summary>The plugin's GUID.</summary>
        public string Guid { get; }

        /// <summary>The plugin's name.</summary>
        public string Name { get; }

        /// <summary>The plugin's version.</summary>
        public string Version { get; set; }
    }

    /// <summary>
    /// Marks a class as a policy, by the policy's GUID.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PolicyAttribute : Attribute
    {
        /// <summary>
        /// Marks a policy with its GUID.
        /// </summary>
        public PolicyAttribute(string guid)
        {
            Guid = guid;
        }

        /// <summary>The policy's GUID.</summary>
        public string Guid { get; }
    }

    /// <summary>
    /// Marks a property of a policy, by the property's GUID.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PolicyPropertyAttribute : Attribute
    {
        /// <summary>
        /// Marks a policy property with its GUID.
        /// </summary>
        public PolicyPropertyAttribute(string guid)
        {
            Guid = guid;
        }

        /// <summary>The property's GUID.</summary>
        public string Guid { get; }
    }
}

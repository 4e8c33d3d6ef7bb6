/*
 * Policy settings that turn agent-based problem identification on or off and set two randomization
 * values. Each property is tagged with a policy GUID and a JSON name. DefaultValueHandling.Include
 * makes Json.NET write a value even when it equals the declared default.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Remediation.Agent.Common.Utilities;
using Newtonsoft.Json;

namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification
{
	[Policy("47F1B51D-D973-4A33-9C0F-D5A5B077F551")]
	public class ProblemIdentificationPolicy
	{
		/// <summary>
		/// Enables/disables the Agent-based problem identification
		/// </summary>
		[PolicyProperty("93D42FB2-7E79-4054-942E-01883D27E420")]
		[DefaultValue(false)]
		[JsonProperty(PropertyName = "enabled", DefaultValueHandling = DefaultValueHandling.Include)]
		public bool Enabled { get; set; }

        /// <summary>
        /// Range limits this to 0 through 24 wherever DataAnnotations validation is run; a plain
        /// JSON assignment does not check it.
        /// </summary>
        [PolicyProperty("55DB5F20-1125-4B56-BBC7-DD55DDCCAA59")]
        [JsonProperty(PropertyName = "RandomizeInterval", DefaultValueHandling = DefaultValueHandling.Include)]
        [DefaultValue(3u)]
        [Range(0, 24)]
        public int RandomizeInterval { get; set; }

        /// <summary>
        /// Range allows 0 through 1440, again only where DataAnnotations validation runs.
        /// </summary>
        [PolicyProperty("7A89C6E5-7CBA-4E44-B2AD-B437BB597F1B")]
        [Range(0, 1440)]
        [DefaultValue(240u)]
        [JsonProperty(PropertyName = "RandomizeIntervalMinutes", DefaultValueHandling = DefaultValueHandling.Include)]
        public int RandomizeIntervalMinutes { get; set; }
    }
}

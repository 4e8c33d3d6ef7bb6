namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification
{
    /// <summary>
    /// The plugin's strings: its description, its PowerShell folder and the server's REST paths.
    /// </summary>
    public static class Resources
    {
        /// <summary>The plugin's description.</summary>
        public const string ProblemIdentificationPluginDescription = "Runs the server's diagnostic PowerShell rules on schedule and reports failures as problems.";

        /// <summary>The folder, under the agent's data directory, that holds downloaded scripts.</summary>
        public const string PowerShellDirectoryName = "PowerShell";

        /// <summary>The server path that serves a rule's script by its id.</summary>
        public const string FileDownloadPath = "api/problemidentification/scripts";

        /// <summary>The server path that creates a problem (incident).</summary>
        public const string CreateProblemPath = "api/problemidentification/problems";

        /// <summary>The server path that takes a rule's trigger details.</summary>
        public const string RuleTriggerPath = "api/problemidentification/ruletriggers";
    }
}

/*
 * Unsigned constants give the lowest, default and highest value of two randomize intervals: one
 * ranging from 0 to 24 with default 3, and one in minutes ranging from 0 to 1440 with default 240.
 */
namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification
{
    public static class ProblemIdentificationPolicyDefaults
    {
        public const uint RandomizeIntervalMin = 0;
        public const uint RandomizeIntervalDefault = 3;
        public const uint RandomizeIntervalMax = 24;

        public const uint RandomizeIntervalMinutesMin = 0;
        public const uint RandomizeIntervalMinutesDefault = 240;
        public const uint RandomizeIntervalMinutesMax = 1440;
    }
}

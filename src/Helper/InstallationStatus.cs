/*
 * Collects the results of an installation check, with optional version strings for the two
 * components.
 */
namespace Torritix.ModelManagement.Framework.CLI.Helper
{
    public class InstallationStatus
    {
        public bool ServiceFound { get; set; }
        public bool AIFrameworkFound { get; set; }
        public bool CoreServicesFound { get; set; }
        public string? AIFrameworkVersion { get; set; }
        public string? CoreServicesVersion { get; set; }
        /// <summary>
        /// Computed on each read, and true only when all three found flags are set.
        /// </summary>
        public bool AllInstalled => ServiceFound && AIFrameworkFound && CoreServicesFound;

        public bool UpdateAvailable { get; set; }
    }
}

/*
 * Shared string constants: product display names and dotted name patterns, architecture
 * identifiers, Windows uninstall registry paths and value names, a service name, and a local
 * runtime endpoint.
 */
namespace Torritix.ModelManagement.Framework.CLI.Helper;

public static class Constants {
    public const string TorritixCoreServices = "Torritix Core Services";
    public const string TorritixAIFramework = "Torritix AI Framework";
    public const string TorritixAIFrameworkX64 = "Torritix AI Framework x64";
    public const string TorritixAIFrameworkArm64 = "Torritix AI Framework arm64";
    public const string TorritixCoreServicesPattern = "Torritix.Core.Services";
    public const string TorritixAIFrameworkPattern = "Torritix.AI.Framework";
    public const string ArchitectureArm64 = "arm64";
    public const string ArchitectureX64 = "x64";
    public const string UninstallRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// On 64-bit Windows, uninstall entries of 32-bit installers are kept under this WOW6432Node
    /// path and not under the plain path.
    /// </summary>
    public const string Wow6432UninstallRegistryPath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
    public const string RegistryDisplayName = "DisplayName";
    public const string RegistryDisplayVersion = "DisplayVersion";
    public const string TorritixTechHubService = "TorritixTechHub";
    public const string RuntimeEndpoint = "http://localhost:8553/v1/openai/";
}

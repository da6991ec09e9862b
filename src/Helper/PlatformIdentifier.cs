/*
 * Reports the operating system's processor architecture, as opposed to the process architecture.
 * The two flags are evaluated once when the type is first used.
 */
using System.Runtime.InteropServices;

namespace Torritix.ModelManagement.Framework.CLI.Helper;

public static class PlatformIdentifier
{
    public static bool IsX64 { get; private set; } = RuntimeInformation.OSArchitecture == Architecture.X64;

    public static bool IsArm64 { get; private set; } = RuntimeInformation.OSArchitecture == Architecture.Arm64;

    /// <summary>
    /// Reads RuntimeInformation on every call. The x64 and Arm64 names come from Constants, so they
    /// can be compared with manifest Platform values.
    /// </summary>
    public static string GetArchitecture() =>
        RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => Constants.ArchitectureX64,
            Architecture.Arm64 => Constants.ArchitectureArm64,
            Architecture.X86 => "x86",
            Architecture.Arm => "arm",
            _ => "unknown"
        };

    public static bool IsX64orArm64() => IsX64 || IsArm64;
}

// Stand-in for Windows (not Windows itself): all of the stand-in host's state lives as plain files under
// the folder named by the environment variable WINDOWS_HOST_DIR, so that what one stand-in writes the
// others (msiexec, winget, the runtime) see.
namespace WindowsHostStandIn;

internal static class WindowsHost
{
    public static string Dir => Environment.GetEnvironmentVariable("WINDOWS_HOST_DIR")
        ?? throw new InvalidOperationException("WINDOWS_HOST_DIR is not set: it names the Windows-host stand-in's folder.");

    public static string PathOf(params string[] parts) => Path.Combine([Dir, .. parts]);
}

// Stand-in for the Windows administrator check: the current user is an administrator when its user id
// is 0 (root).
using System.Runtime.InteropServices;

namespace System.Security.Principal;

public enum WindowsBuiltInRole
{
    Administrator = 544
}

public sealed class WindowsIdentity : IDisposable
{
    public static WindowsIdentity GetCurrent() => new();

    public void Dispose()
    {
    }
}

public class WindowsPrincipal
{
    public WindowsPrincipal(WindowsIdentity identity)
    {
    }

    public bool IsInRole(WindowsBuiltInRole role) => role == WindowsBuiltInRole.Administrator && getuid() == 0;

    [DllImport("libc", EntryPoint = "getuid")]
    private static extern uint getuid();
}

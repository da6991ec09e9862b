// Stand-in for Windows services: a service exists while its key is under
// HKLM\SYSTEM\CurrentControlSet\Services in the registry stand-in; its status is kept beside it in
// $WINDOWS_HOST_DIR/services/<name in lower case>, as the text Running or Stopped.
using Microsoft.Win32;
using WindowsHostStandIn;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    Running = 4
}

public class ServiceController : IDisposable
{
    private readonly string _name;

    public ServiceController(string name) => _name = name;

    public ServiceControllerStatus Status
    {
        get
        {
            var file = StatusFile();
            return File.Exists(file) ? Enum.Parse<ServiceControllerStatus>(File.ReadAllText(file).Trim()) : ServiceControllerStatus.Stopped;
        }
    }

    public void Start() => File.WriteAllText(StatusFile(), nameof(ServiceControllerStatus.Running));

    public void Stop() => File.WriteAllText(StatusFile(), nameof(ServiceControllerStatus.Stopped));

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (Status != desiredStatus)
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Service {_name} did not reach {desiredStatus} in time.");
            Thread.Sleep(250);
        }
    }

    public void Dispose()
    {
    }

    private string StatusFile()
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{_name}");
        if (key == null)
            throw new InvalidOperationException($"Service {_name} was not found on computer '.'.");
        Directory.CreateDirectory(WindowsHost.PathOf("services"));
        return WindowsHost.PathOf("services", _name.ToLowerInvariant());
    }
}

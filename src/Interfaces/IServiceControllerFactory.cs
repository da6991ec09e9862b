using System.ServiceProcess;

namespace Torritix.ModelManagement.Framework.CLI.Interfaces;

/// <summary>
/// Factory interface for creating service controllers.
/// </summary>
public interface IServiceControllerFactory {
    /// <summary>
    /// Creates a service controller for the specified service.
    /// </summary>
    /// <param name="serviceName">The name of the service to control.</param>
    /// <returns>A service controller instance.</returns>
    IServiceControllerWrapper Create(string serviceName);
}

/// <summary>
/// Wrapper interface for ServiceController to enable testing.
/// </summary>
public interface IServiceControllerWrapper : IDisposable {
    /// <summary>
    /// Gets the current status of the service.
    /// </summary>
    ServiceControllerStatus Status { get; }

    /// <summary>
    /// Stops the service.
    /// </summary>
    void Stop();

    /// <summary>
    /// Starts the service.
    /// </summary>
    void Start();

    /// <summary>
    /// Waits for the service to reach the specified status.
    /// </summary>
    /// <param name="status">The desired status.</param>
    /// <param name="timeout">Maximum time to wait.</param>
    void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout);
}

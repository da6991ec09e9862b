/*
 * Windows-only adapter that puts the System.ServiceProcess ServiceController behind
 * IServiceControllerWrapper, so service checks can run against a substitute in tests. The factory
 * creates one wrapper per service name. Each wrapper owns its controller and passes every call
 * straight through, so the caller must dispose it to release the controller.
 */
using System.Runtime.Versioning;
using Torritix.ModelManagement.Framework.CLI.Interfaces;

namespace Torritix.ModelManagement.Framework.CLI.Factory
{
    [SupportedOSPlatform("windows")]
    public class ServiceControllerWrapper : IServiceControllerWrapper
    {
        /// <summary>
        /// Created once in the constructor and released only through Dispose.
        /// </summary>
        private readonly System.ServiceProcess.ServiceController _controller;

        public ServiceControllerWrapper(string serviceName)
        {
            _controller = new System.ServiceProcess.ServiceController(serviceName);
        }

        public System.ServiceProcess.ServiceControllerStatus Status => _controller.Status;

        public void Stop() => _controller.Stop();

        public void Start() => _controller.Start();

        public void WaitForStatus(System.ServiceProcess.ServiceControllerStatus status, TimeSpan timeout)
            => _controller.WaitForStatus(status, timeout);

        public void Dispose() => _controller.Dispose();
    }
    [SupportedOSPlatform("windows")]
    public class ServiceControllerFactory : IServiceControllerFactory
    {
        /// <summary>
        /// Returns a new wrapper on each call, and the caller owns it.
        /// </summary>
        public IServiceControllerWrapper Create(string serviceName)
        {
            return new ServiceControllerWrapper(serviceName);
        }
    }
}

/*
 * Abstracts an asynchronous liveness probe that reports its result as a bool.
 */
namespace Torritix.ModelManagement.Framework.CLI.Interfaces {
  public interface IHealthCheck {
    Task<bool> IsAliveAsync();
  }
}

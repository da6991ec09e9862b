using System.Diagnostics;

namespace Torritix.ModelManagement.Framework.CLI.Interfaces;

/// <summary>
/// Mockable wrapper around Process.Start().
/// </summary>
public interface IProcessRunner {
    /// <summary>
    /// Null when no new process was started, as with Process.Start.
    /// </summary>
    Process? Start(ProcessStartInfo startInfo);
}

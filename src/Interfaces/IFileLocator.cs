namespace Torritix.ModelManagement.Framework.CLI.Interfaces;

/// <summary>
/// Provides mockable file operations for discovery in supported directories.
/// </summary>
public interface IFileLocator {
    /// <summary>
    /// Returns the MSI file paths found in the given directory.
    /// </summary>
    string[] GetMsiFiles(string directory);
}

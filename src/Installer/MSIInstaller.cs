/*
 * Runs msiexec, or a given tool, silently for each MSI, waiting for each to finish. The first exit
 * code outside SuccessExitCodes throws, so later files are never started. MSIUninstaller judges
 * uninstall exit codes against the same list, so both treat 3010 as success.
 */
using System.Diagnostics;
using Spectre.Console;
using Torritix.ModelManagement.Framework.CLI.Interfaces;

namespace Torritix.ModelManagement.Framework.CLI.Installer
{
    /// <summary>
    /// Installs MSI packages silently, one after another, and stops at the first that fails.
    /// </summary>
    public class MSIInstaller
    {
        /// <summary>
        /// 3010 is success with a restart needed to finish.
        /// </summary>
        internal static readonly int[] SuccessExitCodes = { 0, 3010 };

        private readonly IProcessRunner _processRunner;
        private readonly IFileLocator _fileLocator;
        private readonly string _toolPath;
        private readonly bool _closeAppsAfterFinish;

        public MSIInstaller(IProcessRunner processRunner, IFileLocator fileLocator, string? toolPath, bool closeAppsAfterFinish)
        {
            _processRunner = processRunner;
            _fileLocator = fileLocator;
            // A null, empty or whitespace tool path falls back to msiexec, found through PATH.
            _toolPath = string.IsNullOrWhiteSpace(toolPath) ? "msiexec" : toolPath;
            _closeAppsAfterFinish = closeAppsAfterFinish;
        }

        public void InstallAllMsis(string directory)
        {
            var msiFiles = _fileLocator.GetMsiFiles(directory);
            // An empty folder is only a warning, unlike a failing MSI, which throws.
            if (msiFiles.Length == 0)
            {
                AnsiConsole.MarkupLine($"[yellow]No MSI files found in {Markup.Escape(directory)}.[/]");
                return;
            }

            // Files install in the order the locator returns them. In the tests, a failure on
            // b.msi propagates out and c.msi never starts.
            foreach (var msiFile in msiFiles)
            {
                InstallMsi(msiFile);
            }
        }

        /// <summary>
        /// Throws when the installer does not start or ends with a failure code.
        /// </summary>
        public void InstallMsi(string msiPath)
        {
            var fileName = Path.GetFileName(msiPath);
            AnsiConsole.MarkupLine($"[grey]Installing {Markup.Escape(fileName)}...[/]");

            var process = _processRunner.Start(new ProcessStartInfo
            {
                FileName = _toolPath,
                Arguments = $"/i \"{msiPath}\" /qn /norestart",
                UseShellExecute = false,
                CreateNoWindow = true
            }) ?? throw new InvalidOperationException($"The installer for {fileName} did not start.");

            process.WaitForExit();
            // ExitCode is read before the optional Close, because Process.Close releases the
            // process information and ExitCode then throws.
            var exitCode = process.ExitCode;
            if (_closeAppsAfterFinish)
                process.Close();

            if (!SuccessExitCodes.Contains(exitCode))
                throw new InvalidOperationException($"Installing {fileName} failed with exit code {exitCode}.");

            // The 3010 case is reported in yellow as installed but needing a restart, not as a
            // failure.
            AnsiConsole.MarkupLine(exitCode == 0
                ? $"[green]Installed {Markup.Escape(fileName)}.[/]"
                : $"[yellow]Installed {Markup.Escape(fileName)}; a restart is needed to finish.[/]");
        }
    }
}

/*
 * Asks winget whether the Visual C++ redistributable package for this architecture is present and,
 * if it is not, installs it silently and reports the result. Each winget call is a child process
 * whose exit code decides what happens next. Any architecture other than arm64 uses the x64
 * package id. A failed install is only reported, never thrown, so setup carries on.
 */
using System.ComponentModel;
using System.Diagnostics;
using Spectre.Console;
using Torritix.ModelManagement.Framework.CLI.Helper;
using Torritix.ModelManagement.Framework.CLI.Services;

namespace Torritix.ModelManagement.Framework.CLI.Installer
{
    /// <summary>
    /// Installs the core runtime's prerequisite, the Microsoft Visual C++ 2015-2022 Redistributable for
    /// this architecture, with winget.
    /// </summary>
    public static class DependencyInstaller
    {
        private static string VcRedistId => PlatformIdentifier.IsArm64 ? "Microsoft.VCRedist.2015+.arm64" : "Microsoft.VCRedist.2015+.x64";

        public static async Task InstallMissingDependenciesAsync()
        {
            AnsiConsole.MarkupLine("[bold]Checking dependencies...[/]");
            try
            {
                // Only exit code 0 from list counts as installed. Any other code, including one
                // for a failed query, leads to an install attempt.
                if (await RunWingetAsync($"list --id {VcRedistId} --exact") == 0)
                {
                    AnsiConsole.MarkupLine($"[green]{VcRedistId} is already installed.[/]");
                    return;
                }

                AnsiConsole.MarkupLine($"[blue]Installing {VcRedistId}...[/]");
                // The agreement flags let winget proceed without asking the user, and --silent
                // suppresses the installer's own UI.
                var exitCode = await RunWingetAsync($"install --id {VcRedistId} --exact --silent --accept-package-agreements --accept-source-agreements");
                AnsiConsole.MarkupLine(exitCode == 0
                    ? $"[green]{VcRedistId} installed.[/]"
                    : $"[red]Installing {VcRedistId} failed with exit code {exitCode}.[/]");
            }
            catch (Win32Exception)
            {
                AnsiConsole.MarkupLine($"[yellow]winget was not found, so {VcRedistId} was not checked. Install it by hand if the runtime does not start.[/]");
            }
        }

        private static async Task<int> RunWingetAsync(string arguments)
        {
            // A null start is turned into the same exception type the caller already catches, so
            // nothing reads ExitCode from a process that does not exist.
            using var process = new ProcessRunner().Start(new ProcessStartInfo("winget", arguments) { UseShellExecute = false, CreateNoWindow = true })
                ?? throw new Win32Exception("winget did not start.");
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
    }
}

/*
 * Checks whether the process runs as a Windows administrator and, if it does not, asks the user
 * whether to restart elevated, continue, or quit. Elevation restarts the same executable with the
 * same arguments through cmd.exe using the runas verb. The current process then exits, so only the
 * elevated copy carries on.
 */
using Spectre.Console;
using System.Security.Principal;
using System.Diagnostics;

namespace Torritix.ModelManagement.Framework.CLI.Helper
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class Elevation
    {
        public static bool IsElevated()
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static void RelaunchElevated()
        {
            // MainModule can be null, so the path is checked before the command is built.
            string? exe = Process.GetCurrentProcess().MainModule?.FileName;
            if (exe == null)
                throw new InvalidOperationException("Cannot determine executable path.");

            string workingDir = Environment.CurrentDirectory;


            string exeQuoted = $"\"{exe}\"";


            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/k \"{exeQuoted} {GetArgsOnly()}\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Normal,
                WorkingDirectory = workingDir
            };

            Process.Start(psi);
        }

        private static string GetArgsOnly()
        {
            var args = Environment.GetCommandLineArgs();
            if (args.Length <= 1)
                return string.Empty;

            // The first entry is the program's own path, so it is dropped. Each remaining argument
            // is wrapped in quotes, so install and my model become "install" "my model".
            return string.Join(" ", args.Skip(1).Select(arg => $"\"{arg}\""));
        }

        public static void EnsureElevation()
        {
            if (IsElevated())
                return;

            AnsiConsole.MarkupLine("[yellow]This operation requires [bold]administrative privileges[/].[/]");

            var selection = AnsiConsole.Prompt(
                new SelectionPrompt<string>()
                    .Title("What would you like to do?")
                    .AddChoices("Elevate", "Continue without elevation", "Exit"));

            switch (selection)
            {
                case "Elevate":
                    AnsiConsole.MarkupLine("[blue]Relaunching with elevated privileges...[/]");
                    // Any exception from the relaunch propagates out of this method before the
                    // exit is reached.
                    RelaunchElevated();
                    AnsiConsole.MarkupLine("[green]Please wait while the application restarts with elevated privileges.[/]");
                    Environment.Exit(0);
                    break;

                case "Continue without elevation":

                    AnsiConsole.MarkupLine("[italic yellow]Continuing without elevation. Some features may not work correctly.[/]");

                    break;

                case "Exit":

                    AnsiConsole.MarkupLine("[red]Exiting...[/]");
                    Environment.Exit(0);
                    break;

            }
        }
    }
}

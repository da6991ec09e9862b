/*
 * Controls the Windows service through an injected controller factory and signals its agents
 * through registry entries. GetServiceStatus opens a short-lived controller per call.
 * RestartTechHubService loads the model manifest, starts the service if it is not running, and
 * then writes a command value to the registry subkey of every manifest agent present.
 * RestartService wraps that call in a spinner and then polls HealthCheck until the runtime answers
 * or the attempts run out.
 */
using Torritix.ModelManagement.Framework.CLI.DataObjects;
using Torritix.ModelManagement.Framework.CLI.Interfaces;
using Microsoft.Win32;
using Spectre.Console;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Torritix.ModelManagement.Framework.CLI.Helper
{
    [SupportedOSPlatform("windows")]
    public class ServiceHelper
    {
        private const string ServiceName = Constants.TorritixTechHubService;
        private const int TimeoutMilliseconds = 10000;

        private readonly IServiceControllerFactory _serviceControllerFactory;
        /// <summary>
        /// Not checked here. A bad path only shows up when RestartTechHubService tries to load the
        /// manifest and returns false.
        /// </summary>
        private readonly string _modelJsonPath;

        public ServiceHelper(IServiceControllerFactory factory, string modelJsonPath)
        {
            _serviceControllerFactory = factory ?? throw new ArgumentNullException(nameof(factory));
            _modelJsonPath = modelJsonPath;
        }

        /// <summary>
        /// Disposes the controller before returning. Only InvalidOperationException becomes null,
        /// and any other exception reaches the caller.
        /// </summary>
        public ServiceControllerStatus? GetServiceStatus()
        {
            try
            {
                using var controller = _serviceControllerFactory.Create(ServiceName);
                return controller.Status;
            }
            catch (InvalidOperationException)
            {
                return null; // Service not found
            }
        }

        [SupportedOSPlatform("windows")]
        public bool IsServiceRunning() => GetServiceStatus() == ServiceControllerStatus.Running;

        [SupportedOSPlatform("windows")]
        public bool RestartTechHubService()
        {
            Manifest manifest;
            try
            {
                manifest = Manifest.LoadFromFile(_modelJsonPath);
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]Failed to load models: {Markup.Escape(ex.Message)}[/]");
                return false;
            }

            try
            {
                using (var controller = _serviceControllerFactory.Create(ServiceName))
                {
                    if (controller.Status != ServiceControllerStatus.Running)
                    {
                        AnsiConsole.MarkupLine("[yellow]TorritixTechHub service is not running. Starting it...[/]");
                        controller.Start();
                        // An exception from Start or WaitForStatus, including exceeding the
                        // 10-second limit, is caught below and makes the method return false.
                        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(TimeoutMilliseconds));
                    }
                }
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]Failed to start TorritixTechHub service: {Markup.Escape(ex.Message)}[/]");
                return false;
            }

            // Agent GUIDs are upper-cased, blanks are dropped, and duplicates are removed. The
            // core and server GUIDs are appended after Distinct and may be null.
            var agentGuids = manifest.Models
                .Select(m => m.AgentGuid?.ToUpperInvariant())
                .Where(g => !string.IsNullOrWhiteSpace(g))
                .Distinct()
                .ToList();

            agentGuids.Add(manifest?.CoreGuid?.Core);
            agentGuids.Add(manifest?.CoreGuid?.Server);

            int restartedCount = 0;

            try
            {
                // A missing AgentRegistration key is treated as success. Opening it for writing
                // needs access to HKLM, and a failure there lands in the catch and returns false.
                using var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TORRITIX\Torritix TechHub\AgentRegistration", writable: true);
                if (root == null)
                {
                    AnsiConsole.MarkupLine("[yellow]Registry key not found. Skipping agent restarts.[/]");
                    return true;
                }

                // Subkey names are upper-cased so they compare case-insensitively with the
                // brace-wrapped GUIDs built below.
                var existingSubkeys = root.GetSubKeyNames()
                    .Select(k => k.ToUpperInvariant())
                    .ToHashSet();

                foreach (var guid in agentGuids)
                {
                    // Registry subkeys are named with braces, so a GUID "ab12" is looked up as
                    // "{AB12}". A null GUID becomes "{}".
                    var match = $"{{{guid?.ToUpperInvariant()}}}";
                    if (existingSubkeys.Contains(match))
                    {
                        using var subkey = root.OpenSubKey(match, writable: true);
                        if (subkey == null)
                        {
                            AnsiConsole.MarkupLine($"[red]Failed to open registry key for GUID:[/] [yellow]{guid}[/]");
                            continue;
                        }

                        // Writes the DWORD value 2 to Command. The subkey's default value is used
                        // only as the display name in the message below.
                        subkey.SetValue("Command", 2, RegistryValueKind.DWord);
                        var name = subkey.GetValue(null) as string ?? "[no default name]";
                        AnsiConsole.MarkupLine($"[grey]Restarted agent:[/] [yellow]{name}[/]");
                        restartedCount++;
                    }
                }

                AnsiConsole.MarkupLine($"[green]Restarted {restartedCount} installed agent(s).[/]");
                return true;
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]Failed while restarting agents: {Markup.Escape(ex.Message)}[/]");
                return false;
            }
        }

        /// <summary>
        /// The number of polls is durationMs divided by intervalMs, rounded up. The defaults give 5
        /// polls, and intervalMs 2000 with durationMs 3000 gives 2. intervalMs must be positive, or
        /// elapsed never reaches durationMs. The delay also follows the last poll.
        /// </summary>
        public async Task PollStatusAsync(int intervalMs = 2000, int durationMs = 10000)
        {
            int elapsed = 0;
            while (elapsed < durationMs)
            {
                var status = GetServiceStatus();
                // The doubled brackets are Spectre escapes that print literal brackets around the
                // timestamp.
                AnsiConsole.MarkupLine($"[[[green]{DateTime.Now:HH:mm:ss}[/]]] TorritixTechHub status: [cyan]{status?.ToString() ?? "Not found"}[/]");
                await Task.Delay(intervalMs);
                elapsed += intervalMs;
            }
        }

        public async Task RestartService()
        {
            AnsiConsole.MarkupLine("[bold yellow]Restarting TALLAVO runtime (TorritixTechHub service)...[/]");

            // RestartTechHubService is synchronous, so it runs to completion inside the status
            // callback and its result is wrapped in a completed task.
            bool restarted = await AnsiConsole.Status().StartAsync("Restarting service...", ctx =>
            {
                ctx.Spinner(Spinner.Known.Dots);
                return Task.FromResult(RestartTechHubService());
            });

            if (!restarted)
            {
                AnsiConsole.MarkupLine("[red]Failed to restart TorritixTechHub service.[/]");
                return;
            }

            // Wait for service to stabilize and run very basic sanity check
            AnsiConsole.MarkupLine("Waiting for TALLAVO runtime to become responsive...");

            // A fresh HealthCheck is made for this restart. isAlive is set inside the progress
            // callback and read after it completes.
            var healthCheck = new HealthCheck();
            int attempts = 5;
            bool isAlive = false;
            await AnsiConsole.Progress().StartAsync(
                async ctx =>
                {
                    // The bar's max equals attempts, but the warm-up loop below already fills all
                    // its steps before any health check.
                    var task = ctx.AddTask("[green]Checking if service is alive[/]", autoStart: true, maxValue: attempts);
                    task.IsIndeterminate = false;

                    // Wait before checking health, TALLAVO service takes a while to start up
                    for (int i = 0; i < attempts; i++)
                    {
                        await Task.Delay(125);
                        task.Increment(1);
                    }

                    // Up to 5 checks, each followed by a 2 s wait on failure, so about 10 s passes
                    // before the method gives up. If the third check (i = 2) succeeds, the bar is
                    // advanced by 3.
                    for (int i = 0; i < attempts; i++)
                    {
                        isAlive = await healthCheck.IsAliveAsync();
                        if (isAlive)
                        {
                            task.Increment(attempts - i);
                            break;
                        }
                        else
                        {
                            task.Increment(1);
                            await Task.Delay(2000);
                        }
                    }
                }
            );

            // Reports the restart as failed here only when no health check succeeded; a failed
            // service restart already returned above.
            if (isAlive)
            {
                AnsiConsole.MarkupLine("[bold green]TALLAVO runtime is alive! Restart successful.[/]");
            }
            else
            {
                AnsiConsole.MarkupLine("[bold red]TALLAVO runtime did not become alive after restart within timeout.[/]");
            }
        }

    }
}

/*
 * Entry point of the command-line tool. It first refreshes the manifest file in the application's
 * base directory, then builds a System.CommandLine tree and dispatches the arguments to it. The
 * top-level commands cover setup, removal, hardware listing, a runtime liveness check, a runtime
 * restart, and a model group with run, performance, list, info, install and uninstall subcommands.
 * Handlers that need model data load the manifest again from JsonPath, so they see the file as it
 * stands after the startup refresh. Handler parameters are bound to options by name, so skipDeps
 * receives --skip-deps.
 */
using System;
using System.CommandLine;
using System.CommandLine.NamingConventionBinder;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using Spectre.Console;
using Torritix.ModelManagement.Framework.CLI.DataObjects;
using Torritix.ModelManagement.Framework.CLI.Installer;
using Torritix.ModelManagement.Framework.CLI.Factory;
using Torritix.ModelManagement.Framework.CLI.Helper;
using Torritix.ModelManagement.Framework.CLI.Runner;
using Torritix.ModelManagement.Framework.CLI.Services;

namespace Torritix.ModelManagement.Framework.CLI
{
    [SupportedOSPlatform("windows")]
    public class TallavoCli
    {
        /// <summary>
        /// Resolved against the application base directory rather than the working directory, so
        /// the same manifest is found whichever folder the tool is started from.
        /// </summary>
        public static string JsonPath => Path.Combine(AppContext.BaseDirectory, "Manifest.json");

        static async Task<int> Main(string[] args)
        {
            // Runs before any argument is parsed, including for --help. The returned manifest is
            // discarded because the handlers load the file themselves.
            await ManifestUpdater.UpdateManifest(JsonPath);

            var rootCommand = new RootCommand("Torritix Pro AI Studio CLI (TALLAVO)");

            rootCommand.Add(CreateInitCommand());
            rootCommand.Add(CreateUninstallCommand());
            rootCommand.Add(CreateComputeCommand());
            rootCommand.Add(CreatePingCommand());
            rootCommand.Add(CreateRestartCommand());
            rootCommand.Add(CreateModelCommand());

            // Returns the exit code that System.CommandLine produces for the parsed command,
            // including the code for parse errors.
            return await rootCommand.InvokeAsync(args);
        }

        private static Command CreateInitCommand()
        {
            var cmd = new Command("init", "Automated setup: installs core services, models, and configures defaults")
            {
                new Option<bool>("--core", "Only install core services"),
                new Option<bool>("--skip-deps", "Skip dependency installation"),
                new Option<bool>("--skip-elevation", "Skip elevation check"),
                new Option<bool>("--skip-dcs-install", "Skip installation of Torritix Core Services and Torritix AI Framework")
            };
            
            // With this alias, "install" and "init" run the same handler.
            cmd.AddAlias("install");

            // The naming-convention binder matches parameters to options by converting names, so
            // skipDcsInstall maps to --skip-dcs-install. A renamed parameter would no longer be
            // bound to its option.
            cmd.Handler = CommandHandler.Create(async (bool core, bool skipDeps, bool skipElevation, bool skipDcsInstall) =>
            {
                // Elevation is ensured before any dependency, core or model installation starts;
                // --skip-elevation bypasses the check.
                if (!skipElevation)
                {
                    Elevation.EnsureElevation();
                }

                if (!skipDeps)
                {
                    await DependencyInstaller.InstallMissingDependenciesAsync();
                }
                
                // The base installer runs before any model work, and skipDcsInstall is passed
                // through to it.
                var baseInstaller = new BaseInstaller(JsonPath, skipDcsInstall);
                await baseInstaller.RunAsync();

                // Models are installed only after the base installer finishes, and only when
                // --core is absent.
                if (!core)
                {
                    var modelInstaller = new ModelInstaller(JsonPath);
                    // Passing null requests an interactive selection instead of a named model, the
                    // same path the model install subcommand takes when --model is left blank.
                    var selectedModels = await modelInstaller.SelectModelsToInstallAsync(null);
                    await modelInstaller.InstallModelsAsync(selectedModels);
                }

                AnsiConsole.MarkupLine($"[bold green]TALLAVO setup completed![/]");
                AnsiConsole.MarkupLine("You can run `tallavo compute` to see available hardware or `tallavo model` to manage models.");
                AnsiConsole.MarkupLine("For help, use `tallavo --help`.");
            });

            return cmd;
        }

        private static Command CreateUninstallCommand()
        {
            var cmd = new Command("uninstall", "Uninstalls AI Framework & models and optionally torritix services")
            {
                new Option<bool>("--skip-model-uninstall", "Don't uninstall models"),
                new Option<bool>("--dcs", "Also uninstall core services"),
                new Option<bool>("--skip-elevation", "Skip elevation check")
            };

            // Removal runs in this order: models unless skipped, then the framework, then core
            // services only when --dcs is given.
            cmd.Handler = CommandHandler.Create(async (bool skipModelUninstall, bool dcs, bool skipElevation) =>
            {
                if (!skipElevation)
                {
                    Elevation.EnsureElevation();
                }
                
                if (!skipModelUninstall)
                {
                    AnsiConsole.MarkupLine("[bold green]Uninstalling Models...[/]");
                    var modelInstaller = new ModelInstaller(JsonPath);
                    // The literal "-all" is the model argument here, whereas the model uninstall
                    // subcommand passes the user's --model value.
                    await modelInstaller.UninstallModelsAsync("-all");
                }
                
                // Only the optional core-service removal uses this instance; the framework removal
                // just below is a static call.
                var baseInstaller = new BaseInstaller(JsonPath, false);
                AnsiConsole.MarkupLine("[bold green]Uninstalling Core...[/]");
                await BaseInstaller.UninstallTorritixAIFrameworkAsync();
                
                if (dcs)
                {
                    AnsiConsole.MarkupLine("[bold green]Uninstalling DCS...[/]");
                    await baseInstaller.UninstallCoreServicesAsync();
                }
            });

            return cmd;
        }
        
        static Command CreateComputeCommand()
        {
            var cmd = new Command("compute", "Shows available compute devices")
            {
                Handler = CommandHandler.Create(() =>
                {
                    AnsiConsole.MarkupLine("[bold]Checking hardware status...\n[/]");

                    // Each invocation creates a fresh service with a real WMI backend. The three
                    // queries run in sequence, and each prints its own error on failure.
                    var service = new ComputeIdentifierService(new WmiQueryService());

                    var cpus = service.GetCPUInfo();
                    var gpus = service.GetGPUInfo();
                    var npus = service.GetNPUInfo();

                    ComputePrintHelp.DisplayDevices(cpus, "CPU Information", "green");
                    ComputePrintHelp.DisplayDevices(gpus, "GPU Information", "blue");
                    ComputePrintHelp.DisplayDevices(npus, "NPU Information", "magenta");
                })
            };
            // With this alias, "hardware" runs the same handler as "compute".
            cmd.AddAlias("hardware");
            return cmd;
        }

        private static Command CreatePingCommand()
        {
            // The options are kept in variables and added by reference; the handler parameters
            // models and verbose bind to them by name.
            var modelsOption = new Option<bool>("--models", "Show available models if server is alive");
            var verboseOption = new Option<bool>("--verbose", "Show full details");

            var command = new Command("ping", "Checks if the TALLAVO runtime is active and optionally lists models")
            {
                modelsOption,
                verboseOption
            };

            command.Handler = CommandHandler.Create(async (bool models, bool verbose) =>
            {
                AnsiConsole.MarkupLine("[bold]Checking TALLAVO Runtime...[/]");

                var healthCheck = new HealthCheck(null);
                // When the runtime does not answer, the handler prints a message and returns
                // before listing anything.
                var isAlive = await healthCheck.IsAliveAsync();
                if (!isAlive)
                {
                    AnsiConsole.MarkupLine("[red]TALLAVO runtime is not responding.[/]");
                    return;
                }

                AnsiConsole.MarkupLine("[green]TALLAVO runtime is online.[/]");

                if (models)
                {
                    try
                    {
                        // The list is narrowed twice: first to models suited to this system, then
                        // to those the matcher marks as installed.
                        var manifest = Manifest.LoadFromFile(JsonPath);
                        var filteredModels = await manifest.FilterModelsForSystemAsync();

                        var matcher = new ModelMatchHelper(null);
                        await matcher.UpdateInstalledFlagsAsync(filteredModels);

                        // IsInstalled is only meaningful here because UpdateInstalledFlagsAsync
                        // has just run on this same list.
                        filteredModels = filteredModels.Where(m => m.IsInstalled).ToList();

                        AnsiConsole.MarkupLine("[bold]Available Models:[/]");
                        manifest.PrintAll(filteredModels, verbose, false);
                    }
                    catch (Exception ex)
                    {
                        // Manifest or matcher errors are caught here, so the online message above
                        // still stands.
                        AnsiConsole.MarkupLine($"[red]Failed to list models: {Markup.Escape(ex.Message)}[/]");
                    }
                }
            });

            return command;
        }

        private static Command CreateRestartCommand()
        {
            return new Command("restart", "Restarts the TALLAVO runtime process")
            {
                Handler = CommandHandler.Create(async () =>
                {
                    // The service helper gets the manifest path along with a factory for service
                    // controllers.
                    var helper = new ServiceHelper(new ServiceControllerFactory(), JsonPath);
                    await helper.RestartService();
                })
            };
        }
        
        static Command CreateModelCommand()
        {
            var modelCommand = new Command("model", "Model-related operations");

            // Single-model option
            var modelOption = new Option<string>("--model", "Name of the model to target");
            
            // AI INFERENCE
            
            var runCmd = new Command("run", "Runs a specified model (currently supports chat)")
            {
                modelOption,
                new Option<string>("--system", "System Prompt for model chat")
            };
            runCmd.AddAlias("chat");

            // The filtering task is started before the matcher is constructed and is awaited
            // afterwards. Installed flags are set before SelectLLM, so the selector sees the
            // current installed state.
            runCmd.Handler = CommandHandler.Create(async (string model, string system) =>
            {
                var allModels = Manifest
                                .LoadFromFile(JsonPath)
                                .FilterModelsForSystemAsync();
                
                var matcher = new ModelMatchHelper(null);
                var models = await allModels;
                await matcher.UpdateInstalledFlagsAsync(models);
                
                var selected = ModelSelector.SelectLLM(models, model);

                // A null selection ends the handler without launching anything.
                if (selected == null)
                    return;
                
                AnsiConsole.MarkupLine($"[bold green]Launching:[/] {Markup.Escape(selected.Model)} on platform [blue]{selected.Platform}[/]");
                var runner = new ChatRunner(selected);
                // The --system value is null when the option is omitted and is passed through
                // unchanged.
                await runner.RunAsync(system);
            });
            
            // AI PERFORMANCE
            var perfCmd = new Command("performance", "Runs a performance test on a specified model")
            {
                modelOption,
            };

            perfCmd.Handler = CommandHandler.Create(async (string model, string system) =>
            {
                var allModels = Manifest
                    .LoadFromFile(JsonPath)
                    .FilterModelsForSystemAsync();
                
                var matcher = new ModelMatchHelper(null);
                var models = await allModels;
                await matcher.UpdateInstalledFlagsAsync(models);
                
                // This handler uses SelectModel, whereas run uses SelectLLM; otherwise the loading
                // and flag update are the same.
                var selected = ModelSelector.SelectModel(models, model);
                
                if (selected == null)
                    return;
                
                AnsiConsole.MarkupLine($"[bold green]Launching performance:[/] {Markup.Escape(selected.Model)} on platform [blue]{selected.Platform}[/]");
                var runner = new PerformanceRunner(selected);
                await runner.RunAsync();
            });
            
            modelCommand.Add(runCmd);
            modelCommand.Add(perfCmd);
            
            // LIST SUBCOMMAND

            var listCmd = new Command("list", "Lists available models");
            listCmd.AddAlias("ls");
            var listAllCmd = new Command("all", "Lists all model entries from Manifest.json");

            // One Option instance is added to both list and list all, so --verbose is recognised
            // on either.
            var verboseOption = new Option<bool>("--verbose", "Show full details");
            listCmd.AddOption(verboseOption);
            listAllCmd.AddOption(verboseOption);

            // list prints only the models filtered for this system and does not refresh installed
            // flags; its last PrintAll argument is false, where list all passes true.
            listCmd.Handler = CommandHandler.Create(async (bool verbose) =>
            {
                try
                {
                    var manifest = Manifest.LoadFromFile(JsonPath);
                    var models = await manifest.FilterModelsForSystemAsync();
                    manifest.PrintAll(models, verbose, false);
                }
                catch (Exception ex)
                {
                    // Errors go to standard error as plain text, and the handler then completes
                    // normally.
                    Console.Error.WriteLine($"Error: {ex.Message}");
                }
            });

            // list all prints every manifest entry without filtering, after setting installed
            // flags on the manifest's own model list.
            listAllCmd.Handler = CommandHandler.Create(async (bool verbose) =>
            {
                try
                {
                    var manifest = Manifest.LoadFromFile(JsonPath);
                    var matcher = new ModelMatchHelper(null);
                    await matcher.UpdateInstalledFlagsAsync(manifest.Models);
                    manifest.PrintAll(manifest.Models, verbose, true);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Error: {ex.Message}");
                }
            });

            // list all is nested under list, so it is invoked as "model list all" or "model ls
            // all".
            listCmd.Add(listAllCmd);

            // INFO SUBCOMMAND
            var infoCmd = new Command("info", "Displays information about a model")
            {
                modelOption,
                new Option<bool>("--license", "Show the model's license")
            };
            // --license switches between printing the raw license text and printing the full
            // entry.
            infoCmd.Handler = CommandHandler.Create((string model, bool license) =>
            {
                Console.WriteLine(license
                    ? $"Showing license for model: {model}"
                    : $"Showing info for model: {model}");

                var manifest = Manifest.LoadFromFile(JsonPath);
                // Matches either the Model or the Name field case-insensitively and takes the
                // first entry, so a display name given to --model still finds the entry.
                var entry = manifest.Models.FirstOrDefault(m => m.Model.Equals(model, StringComparison.OrdinalIgnoreCase)
                                                                || m.Name.Equals(model, StringComparison.OrdinalIgnoreCase));
                // When nothing matches, a red message is printed with the requested name escaped
                // for markup.
                if (entry == null)
                    AnsiConsole.MarkupLine($"[red]No model '{Markup.Escape(model ?? "")}' in the catalogue.[/]");
                else if (license)
                    AnsiConsole.WriteLine(entry.License);
                else
                    manifest.PrintAll(new() { entry }, verbose: true);
            });

            // INSTALL SUBCOMMAND
            
            var installOption = new Option<string>("--model", "Name of the model to download (leave blank for selection)");
            // Uses its own --model option instead of the shared modelOption; only the help
            // description differs.
            var installCmd = new Command("install", "Installs one or more models")
            {
                installOption
            };

            // When --model is omitted, model is null, which selects interactively just as init
            // does with its explicit null.
            installCmd.Handler = CommandHandler.Create(async (string model) =>
            {
                var installer = new ModelInstaller(JsonPath);
                var selectedModels = await installer.SelectModelsToInstallAsync(model);
                await installer.InstallModelsAsync(selectedModels);
                AnsiConsole.MarkupLine($"[bold green]Model setup completed![/]");
                AnsiConsole.MarkupLine("You can run `tallavo ping --models` to see installed models, or `tallavo model run` to run a model.");
                AnsiConsole.MarkupLine("For help, use `tallavo model --help`.");
            });

            // UNINSTALL SUBCOMMAND
            
            var uninstallOption = new Option<string>("--model", "Name of the model to uninstall (leave blank for selection)");
            var uninstallCmd = new Command("uninstall", "Uninstalls one or more models")
            {
                uninstallOption
            };

            // The --model value, possibly null, goes straight to UninstallModelsAsync, while the
            // top-level uninstall passes "-all" instead.
            uninstallCmd.Handler = CommandHandler.Create(async (string model) =>
            {
                var installer = new ModelInstaller(JsonPath);
                await installer.UninstallModelsAsync(model);
            });

            modelCommand.Add(listCmd);
            modelCommand.Add(infoCmd);
            modelCommand.Add(installCmd);
            modelCommand.Add(uninstallCmd);

            return modelCommand;
        }
    }
}

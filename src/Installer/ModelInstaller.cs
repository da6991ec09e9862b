/*
 * Lets the user choose models listed in a manifest file, limited to those the manifest judges
 * compatible with this machine, and then install or uninstall them. Installation downloads each
 * model's zip into its own temporary folder, extracts it, runs the MSIs there and deletes the
 * folder. Uninstallation pairs each installed model with a product display name read from the
 * Windows uninstall registry and removes it by that name. Both selection methods accept an
 * optional model argument that skips the prompt, and they return empty lists on a load failure or
 * an empty result.
 */
using Torritix.ModelManagement.Framework.CLI.DataObjects;
using static Torritix.ModelManagement.Framework.CLI.DataObjects.Manifest;
using Torritix.ModelManagement.Framework.CLI.Helper;
using Torritix.ModelManagement.Framework.CLI.Services;
using Spectre.Console;

namespace Torritix.ModelManagement.Framework.CLI.Installer
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal class ModelInstaller
    {
        /// <summary>
        /// Path of the manifest file; it is reloaded on every selection call, so edits made between
        /// calls are picked up.
        /// </summary>
        private readonly string _modelJsonPath;

        public ModelInstaller(string modelJsonPath)
        {
            _modelJsonPath = modelJsonPath;
        }

        /// <summary>
        /// Displays compatible models for installation.
        /// </summary>
        public async Task<List<ModelEntry>> SelectModelsToInstallAsync(string modelArg = null)
        {
            List<ModelEntry> compatibleModels;
            Manifest manifest;

            try
            {
                // A load failure is reported and yields an empty list rather than an exception.
                manifest = Manifest.LoadFromFile(_modelJsonPath);
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]Failed to load models: {Markup.Escape(ex.Message)}[/]");
                return new List<ModelEntry>();
            }

            compatibleModels = await manifest.FilterModelsForSystemAsync();

            if (compatibleModels == null || compatibleModels.Count == 0)
            {
                AnsiConsole.MarkupLine("[red]No compatible models found for this system.[/]");
                return new List<ModelEntry>();
            }

            // CLI argument model install path (bypasses prompt)
            if (!string.IsNullOrWhiteSpace(modelArg))
            {
                // Matching is case-insensitive against either the model id or its optional display
                // name, and the first compatible hit wins; for example, an argument of "PHI3"
                // matches a model whose Model is "phi3".
                var matched = compatibleModels.FirstOrDefault(m =>
                    m.Model.Equals(modelArg, StringComparison.OrdinalIgnoreCase) ||
                    m.Name?.Equals(modelArg, StringComparison.OrdinalIgnoreCase) == true);

                if (matched != null)
                {
                    AnsiConsole.MarkupLine($"[green]Found model: {Markup.Escape(matched.Model)}[/]");
                    return new List<ModelEntry> { matched }; // Return early
                }
                else
                {
                    AnsiConsole.MarkupLine($"[red]Model '{Markup.Escape(modelArg)}' not found among compatible models.[/]");
                    return new List<ModelEntry>();
                }
            }

            // Group by type → list of models
            var modelsByType = compatibleModels
                .GroupBy(m => string.IsNullOrWhiteSpace(m.Type) ? "Unknown" : m.Type)
                .OrderBy(g => g.Key)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Maps each rendered choice label back to its model, because the prompt returns only
            // the label strings; two models with an identical label resolve to the one added last.
            Dictionary<string, ModelEntry> flatModelList = new();

            string promptTitle = "[bold blue]Select models to install: " +
                                 (compatibleModels.Any(m => m.IsInstalled) ? "(You can reinstall installed models if you wish)[/]" : "[/]");

            var prompt = new MultiSelectionPrompt<string>()
                .Title(promptTitle)
                .NotRequired()
                .PageSize(15)
                .InstructionsText("[grey](Use [bold yellow]<up>[/]/[bold yellow]<down>[/] to navigate, [bold blue]<space>[/] to toggle, [bold green]<enter>[/] to confirm)[/]")
                .HighlightStyle(new Style(Color.Blue, decoration: Decoration.Bold));


            foreach (var (type, models) in modelsByType)
            {
                List<string> groupChoices = new List<string>();
                foreach (var model in models)
                {
                    // GPU builds are shown in red, NPU and CPU builds in white, and any other
                    // hardware value in gray; the comparison ignores case.
                    var modelColor = model.Hardware.ToUpperInvariant() switch
                    {
                        "NPU" => "white",
                        "CPU" => "white",
                        "GPU" => "red",
                        _ => "gray"
                    };

                    string label;
                    // Installed models stay selectable, rendered entirely in gray with an
                    // (installed) prefix, so they can be reinstalled.
                    if (model.IsInstalled)
                    {
                        label = $"[gray](installed) {Markup.Escape(model.Model)} ({model.Hardware}) {Markup.Escape(model.RecordSize)} - {Markup.Escape(model.TagLine)}[/]";
                    }
                    else
                    {
                        label = $"{(model.IsInstalled ? " [gray](installed)[/] " : "")}" +
                        $"[white]{Markup.Escape(model.Model)}[/] " +
                        $"[{modelColor}]({model.Hardware})[/] " +
                        $"{Markup.Escape(model.RecordSize)} - " +
                        $"[grey66]{Markup.Escape(model.TagLine)}[/]";
                    }
                    flatModelList[label] = model;
                    groupChoices.Add(label);
                }

                // Each type becomes a group heading whose children are that type's labels.
                prompt.AddChoiceGroup($"[white]{Markup.Escape(type)}[/]", groupChoices);
            }

            var selectedLabels = AnsiConsole.Prompt(prompt);

            // Selected labels are looked up in the map built above to recover their model entries.
            var selectedModels = selectedLabels
                .Select(label => flatModelList[label])
                .ToList();

            if (selectedModels.Count == 0)
                AnsiConsole.MarkupLine("[yellow]No models selected.[/]");
            else
                AnsiConsole.MarkupLine($"[green]Selected {selectedModels.Count} model(s) to install.[/]");

            return selectedModels;
        }


        public async Task InstallModelsAsync(List<ModelEntry> models)
        {
            if (models == null || models.Count == 0)
            {
                AnsiConsole.MarkupLine("[yellow]No models to install.[/]");
                return;
            }

            // Models are processed one after another; a failure in one is reported and the loop
            // moves on to the next.
            foreach (var model in models)
            {
                // A new GUID per model gives each install its own folder, such as
                // ModelInstall_phi3_<guid> under the user temp directory, so files from another
                // run or model never share it.
                var tempPath = Path.Combine(Path.GetTempPath(), $"ModelInstall_{model.Model}_{Guid.NewGuid()}");
                Directory.CreateDirectory(tempPath);

                try
                {
                    // DOWNLOAD
                    AnsiConsole.MarkupLine($"[bold blue]Downloading {Markup.Escape(model.Model)} installer package...[/]");
                    var zipFilePath = Path.Combine(tempPath, model.ZipName);

                    await FileDownloaderExtractor.DownloadFileAsync(model.ZipUrl, zipFilePath);

                    // EXTRACT
                    AnsiConsole.MarkupLine($"[bold blue]Extracting {Markup.Escape(model.Model)} package...[/]");
                    // The archive is extracted beside itself, so the folder handed to the MSI
                    // installer also still contains the zip.
                    FileDownloaderExtractor.ExtractZip(zipFilePath, tempPath);

                    // INSTALL MSIs
                    AnsiConsole.MarkupLine($"[bold blue]Installing {Markup.Escape(model.Model)} components...[/]");
                    var installer = new MSIInstaller(
                        processRunner: new ProcessRunner(),
                        fileLocator: new FileLocator(),
                        toolPath: null,
                        closeAppsAfterFinish: false
                    );
                    installer.InstallAllMsis(tempPath);

                    AnsiConsole.MarkupLine($"[green]{Markup.Escape(model.Model)} installation complete.[/]");
                }
                catch (Exception ex)
                {
                    AnsiConsole.MarkupLine($"[bold red]Error installing {Markup.Escape(model.Model)}: [/]{Markup.Escape(ex.Message)}");
                }
                finally
                {
                    // Cleanup runs whether or not installation succeeded. The folder is deleted
                    // recursively, and a cleanup error only produces a warning, so it cannot stop
                    // the remaining models.
                    try
                    {
                        if (Directory.Exists(tempPath))
                        {
                            Directory.Delete(tempPath, true);
                            AnsiConsole.MarkupLine($"[grey]Cleaned up temporary files for {Markup.Escape(model.Model)}.[/]");
                        }
                    }
                    catch (Exception cleanupEx)
                    {
                        AnsiConsole.MarkupLine($"[yellow]Failed to clean up temp files for {Markup.Escape(model.Model)}: [/]{Markup.Escape(cleanupEx.Message)}");
                    }
                }
            }
        }


        public async Task<List<(ModelEntry Model, string DisplayName)>> SelectModelsToUninstallAsync(string modelArg = null)
        {
            Manifest manifest;
            try
            {
                manifest = Manifest.LoadFromFile(_modelJsonPath);
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]Failed to load models: {Markup.Escape(ex.Message)}[/]");
                return new();
            }

            // Only models that are both compatible with this system and flagged as installed are
            // offered for removal.
            var installedModels = (await manifest.FilterModelsForSystemAsync())
                .Where(m => m.IsInstalled)
                .ToList();

            if (installedModels.Count == 0)
            {
                AnsiConsole.MarkupLine("[yellow]No installed models detected.[/]");
                return new();
            }

            var msiDisplayNames = LoadAllMSIDisplayNames();
            var modelToMsiMap = new Dictionary<string, (ModelEntry model, string msiName)>();

            // Fuzzy lowercases a value and drops its spaces and hyphens, so manifest values and
            // registry names compare equal despite formatting differences.
            string Fuzzy(string s) => s.ToLowerInvariant().Replace(" ", "").Replace("-", "");

            foreach (var model in installedModels)
            {
                var modelKey = Fuzzy(model.Model);
                var hw = Fuzzy(model.Hardware);
                var platform = Fuzzy(model.Platform);

                // A display name matches when its simplified form starts with the lowercase prefix
                // followed by the model key and also contains the hardware and platform. For
                // example, model "Phi-3 Mini" gives key "phi3mini", so a name beginning with the
                // prefix plus "phi3mini" that also contains "gpu" and "winx64" matches for GPU on
                // win-x64. Because StartsWith is a prefix test, a shorter key can also match a
                // longer model's name, and the first such name in the list is taken.
                var msiMatch = msiDisplayNames.FirstOrDefault(display =>
                {
                    var simplified = Fuzzy(display);
                    return simplified.StartsWith($"torritixmodel{modelKey}") &&
                           simplified.Contains(hw) &&
                           simplified.Contains(platform);
                });

                // The label serves as both the map key and the prompt choice; it carries the
                // matched display name, or a red notice when none was found.
                var label = $"[blue]{Markup.Escape(model.Model)}[/] [gray]({model.Hardware}, {model.Platform})[/]";

                if (msiMatch != null)
                {
                    label += $"\n[yellow]{Markup.Escape(msiMatch)}[/]";
                    modelToMsiMap[label] = (model, msiMatch);
                }
                else
                {
                    label += "\n[red]<No matching MSI found>[/]";
                    // Unmatched models are still listed with an empty product name, and every
                    // return path below filters them out, so they can be seen but never
                    // uninstalled.
                    modelToMsiMap[label] = (model, "");
                }
            }

            // The literal "-all" is tested before the name match, so it selects every model that
            // has a found product name, and no prompt is shown.
            if (modelArg == "-all")
            {
                return modelToMsiMap.Values
                    .Where(entry => !string.IsNullOrEmpty(entry.msiName))
                    .ToList();
            }

            if (!string.IsNullOrWhiteSpace(modelArg))
            {
                var matched = modelToMsiMap.Values.FirstOrDefault(entry =>
                    entry.model.Model.Equals(modelArg, StringComparison.OrdinalIgnoreCase) ||
                    entry.model.Name?.Equals(modelArg, StringComparison.OrdinalIgnoreCase) == true);

                // When nothing matches, FirstOrDefault on the tuple returns its default with a
                // null model, which is why the model is checked before use; a match without a
                // product name is treated as not found.
                if (matched.model != null && !string.IsNullOrEmpty(matched.msiName))
                {
                    AnsiConsole.MarkupLine($"[green]Matched model for uninstall: {Markup.Escape(matched.model.Model)}[/]");
                    return new() { matched };
                }

                AnsiConsole.MarkupLine($"[red]Could not find installed model matching '{Markup.Escape(modelArg)}'.[/]");
                return new();
            }

            var prompt = new MultiSelectionPrompt<string>()
                .Title("[bold red]Select installed models to uninstall:[/]")
                .NotRequired()
                .PageSize(15)
                .InstructionsText("[grey](Use [yellow]<space>[/] to select, [green]<enter>[/] to confirm)[/]")
                .HighlightStyle(new Style(Color.Red, decoration: Decoration.Bold));

            foreach (var label in modelToMsiMap.Keys)
            {
                prompt.AddChoice(label);
            }

            var selectedLabels = AnsiConsole.Prompt(prompt);

            return selectedLabels
                .Select(label => modelToMsiMap[label])
                .Where(t => !string.IsNullOrEmpty(t.msiName))
                .ToList();
        }


        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private List<string> LoadAllMSIDisplayNames()
        {
            var result = new List<string>();

            // Two uninstall key paths from the constants are read under the local machine hive; a
            // key that cannot be opened is skipped.
            string[] registryPaths = new[]
            {
                Constants.UninstallRegistryPath,
                Constants.Wow6432UninstallRegistryPath
            };

            foreach (var path in registryPaths)
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
                if (key == null) continue;

                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    using var subKey = key.OpenSubKey(subKeyName);
                    // Subkeys without a string display name, or whose name lacks the expected
                    // prefix (compared ignoring case), are ignored.
                    var displayName = subKey?.GetValue(Constants.RegistryDisplayName) as string;

                    if (!string.IsNullOrWhiteSpace(displayName) &&
                        displayName.StartsWith("Torritix Model", StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add(displayName);
                    }
                }
            }

            // Duplicates are removed, so a name listed under both paths is returned once.
            return result.Distinct().ToList();
        }

        public async Task UninstallModelsAsync(string modelArg = null)
        {
            var toUninstall = await SelectModelsToUninstallAsync(modelArg);
            if (toUninstall.Count == 0)
            {
                AnsiConsole.MarkupLine("[yellow]No models selected for uninstallation.[/]");
                return;
            }

            // One uninstaller instance is reused for every selected product. Each product is
            // removed by its registry display name and awaited before the next, so an exception
            // from one ends the run.
            var uninstaller = new MSIUninstaller();

            foreach (var (model, productName) in toUninstall)
            {
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine($"[bold red]Uninstalling Model:[/] [blue]{Markup.Escape(model.Model)}[/] [gray]({model.Hardware}, {model.Platform})[/]");
                AnsiConsole.MarkupLine($"[gray]Linked MSI:[/] [yellow]{Markup.Escape(productName)}[/]");

                await uninstaller.UninstallProductByDisplayNameAsync(productName);
            }

            AnsiConsole.MarkupLine("[bold green]Model uninstallation complete.[/]");
        }
    }
}

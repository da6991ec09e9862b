/*
 * Holds a model catalog read from JSON: version and changelog text, core installer URLs per
 * architecture, core identifiers, and a list of model entries. LoadFromFile builds an instance,
 * PrintAll renders entries as a Spectre.Console table, and FilterModelsForSystemAsync narrows
 * Models to entries that fit this machine. The filter passes the Models list to
 * UpdateInstalledFlagsAsync and returns those same entry objects, so PrintAll on its result reads
 * whatever IsInstalled values that call left.
 */
using Torritix.ModelManagement.Framework.CLI.Helper;
using Torritix.ModelManagement.Framework.CLI.Interfaces;
using Torritix.ModelManagement.Framework.CLI.Services;
using Spectre.Console;
using Spectre.Console.Rendering;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Torritix.ModelManagement.Framework.CLI.DataObjects {
    public class Manifest {
        public string Version { get; set; } = "1.0.0";
        public string CliVersion { get; set; } = "1.0.0";

        public string ChangeLog { get; set; } = string.Empty;

        public InstallUrls CoreInstallUrl { get; set; } = new InstallUrls();

        public CoreVersionInfo CoreVersion { get; set; } = new CoreVersionInfo();

        /// <summary>
        /// Has no initializer, so it stays null when the JSON has no matching property.
        /// </summary>
        public CoreGuids CoreGuid { get; set; }

        public List<ModelEntry> Models { get; set; } = new();

        /// <summary>
        /// A single static options object serves every load; case-insensitive matching lets keys
        /// such as "models" bind to Models.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions {
            PropertyNameCaseInsensitive = true
        };

        public class InstallUrls {
            public string X64 { get; set; } = string.Empty;

            public string ARM64 { get; set; } = string.Empty;
        }

        public class CoreVersionInfo {
            public string TorritixCoreServices { get; set; } = string.Empty;

            public string TorritixAIFramework { get; set; } = string.Empty;
        }

        public class CoreGuids {
            public string Core { get; set; } = string.Empty;
            public string Server { get; set; } = string.Empty;
        }

        public class ModelEntry {

            /// <summary>
            /// Defaults to false; when true, PrintAll adds an italic "Installed" line under the
            /// model name.
            /// </summary>
            public bool IsInstalled { get; set; }
            public string Model { get; set; } = string.Empty;

            public string License { get; set; } = string.Empty;

            /// <summary>
            /// The filter compares this with the machine architecture string, ignoring case.
            /// </summary>
            public string Platform { get; set; } = string.Empty;

            public string Hardware { get; set; } = string.Empty;

            /// <summary>
            /// When empty, the filter accepts any device vendor for this entry.
            /// </summary>
            public string HardwareVendor { get; set; } = string.Empty;

            public string ZipUrl { get; set; } = string.Empty;

            public string ZipName { get; set; } = string.Empty;

            public string Description { get; set; } = string.Empty;

            public string RecordSize { get; set; } = string.Empty;

            public string ModelSize { get; set; } = string.Empty;

            public string TagLine { get; set; } = string.Empty;

            public string Name { get; set; } = string.Empty;

            /// <summary>
            /// Keeps "Model" when the JSON omits the property.
            /// </summary>
            public string Type { get; set; } = "Model";

            public string AgentGuid { get; set; } = string.Empty;

            public string HfRepo { get; set; } = string.Empty;

            public List<string> SupportedLanguages { get; set; } = new();
        }

        /// <summary>
        /// Loads manifest data from a JSON file
        /// </summary>
        /// <param name="path">Path to Manifest.json</param>
        /// <returns>Loaded Manifest object</returns>
        public static Manifest LoadFromFile(string path) {
            // Checking first makes a missing path fail with a message that includes the path.
            if (!File.Exists(path))
                throw new FileNotFoundException("Model file not found: " + path);

            var json = File.ReadAllText(path);
            var manifest = JsonSerializer.Deserialize<Manifest>(json, _jsonOptions);

            // Deserialize returns null when the JSON is the literal null, so this guarantees
            // callers always get an instance.
            if (manifest == null)
                throw new InvalidDataException("Failed to deserialize Manifest.json: result is null.");

            return manifest;
        }

        /// <summary>
        /// Prints all models as a formatted table
        /// </summary>
        public void PrintAll(List<ModelEntry>? entries = null, bool verbose = false, bool platform = false) {
            // With no list given, the whole catalog is printed; an empty list prints only the
            // header row.
            if (entries is null)
                entries = Models;

            var table = new Table()
              .Border(TableBorder.Rounded)
              .BorderColor(Color.Grey37)
              .AddColumn("[bold]Model[/]")
              .AddColumn("[bold]Name[/]")
              .AddColumn("[bold]Type[/]");
            // The same condition guards the Platform cell further down, so each row has as many
            // cells as the table has columns.
            if (verbose || platform)
                table.AddColumn("[bold]Platform[/]");
            table
              .AddColumn("[bold]Hardware[/]")
              .AddColumn("[bold]Details[/]");

            foreach (var entry in entries) {
                var detailsTree = new Tree("[bold]Details[/]");

                // Non-verbose output shows the short TagLine, or "N/A" when it is blank; verbose
                // output shows the full Description instead, so only one description line appears.
                if (!verbose)
                    detailsTree.AddNode($"[bold]Description:[/] {(string.IsNullOrWhiteSpace(entry.TagLine) ? "N/A" : Markup.Escape(entry.TagLine))}");

                // Markup.Escape stops square brackets in catalog text from being parsed as Spectre
                // markup.
                detailsTree.AddNode($"[bold]Size:[/] {Markup.Escape(entry.RecordSize)} | Params: {Markup.Escape(entry.ModelSize)}");

                if (verbose) {
                    detailsTree.AddNode($"[bold]Languages:[/] {Markup.Escape(string.Join(", ", entry.SupportedLanguages))}");
                    detailsTree.AddNode($"[bold]Description:[/] {Markup.Escape(entry.Description)}");
                }

                // Exact, case-sensitive test: an entry with Hardware "CPU" and Platform "x64"
                // shows "CPU (x64)", while any other hardware shows its vendor, such as "GPU
                // (VendorA)".
                string platformType = entry.Hardware == "CPU" ? entry.Platform : entry.HardwareVendor;
                // Row values
                var rows = new List<IRenderable> {
                   new Markup($"[green]{Markup.Escape(entry.Model)}[/]\n[grey37]{(entry.IsInstalled ? "[italic]Installed[/]" : "")}[/]"),
                   new Markup(Markup.Escape(entry.Name)),
                   new Markup(Markup.Escape(entry.Type))
                };
                if (verbose || platform)
                    rows.Add(new Markup(Markup.Escape(entry.Platform)));
                rows.Add(new Markup(Markup.Escape($"{entry.Hardware} ({platformType})")));
                rows.Add(detailsTree);

                table.AddRow(rows.ToArray());
            }

            AnsiConsole.Write(table);
        }

        /// <summary>
        /// Returns entries that match the current system architecture and hardware types (CPU/GPU/NPU).
        /// </summary>
        [SupportedOSPlatform("windows")]
        public async Task<List<ModelEntry>> FilterModelsForSystemAsync() {
            string architecture = PlatformIdentifier.GetArchitecture();

            // Device detection goes through a WMI-backed service; with no devices found, the loop
            // never runs and the result is empty.
            ComputeIdentifierService service = new ComputeIdentifierService(new WmiQueryService());
            List<ComputeDevice> computeDevices = service.GetAllHardwareInfo();
            ModelMatchHelper helper = new(null);
            // Awaited before filtering so the returned entries, which are the same objects as in
            // Models, carry the updated state.
            await helper.UpdateInstalledFlagsAsync(Models);

            var filtered = new List<ModelEntry>();

            // Each device is checked against every model, so a model can be added once per
            // matching device; for example, two GPUs from one vendor add the same entry twice.
            foreach (var device in computeDevices) {
                var matches = Models.Where(model => {
                    bool platformMatch = model.Platform.Equals(architecture, StringComparison.OrdinalIgnoreCase);
                    bool hardwareMatch = model.Hardware.Equals(device.Type.ToString(), StringComparison.OrdinalIgnoreCase);

                    if (!platformMatch || !hardwareMatch)
                        return false;

                    // All three checks ignore case: architecture equals Platform, the device type
                    // name equals Hardware, and the vendor is empty or equal to the device vendor.
                    return string.IsNullOrEmpty(model.HardwareVendor)
                        || model.HardwareVendor.Equals(device.Vendor, StringComparison.OrdinalIgnoreCase);
                });

                filtered.AddRange(matches);
            }

            // ModelEntry does not override Equals, so Distinct drops repeated references and keeps
            // the first occurrence, in device order.
            return filtered.Distinct().ToList();
        }

    }
}

/*
 * Reports on the core runtime and installs it. RunAsync loads the manifest and builds an
 * InstallationStatus from the registry lookups in MSIUninstaller.FindProduct and from the service
 * helper, then prints that status. Unless install is skipped or everything is present and current,
 * it downloads the zip for this architecture into a fresh temp folder and extracts it. It then
 * installs the core services MSIs before the AI framework MSIs, waits up to ten seconds for the
 * service to run and prints the status again. The uninstall methods find products by display name,
 * and removing core services stops the running service first.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;
using Spectre.Console;
using Torritix.ModelManagement.Framework.CLI.DataObjects;
using Torritix.ModelManagement.Framework.CLI.Factory;
using Torritix.ModelManagement.Framework.CLI.Helper;
using Torritix.ModelManagement.Framework.CLI.Interfaces;
using Torritix.ModelManagement.Framework.CLI.Services;

namespace Torritix.ModelManagement.Framework.CLI.Installer
{
    /// <summary>
    /// Checks, installs and removes the core runtime: Torritix Core Services (the TorritixTechHub
    /// service) and the Torritix AI Framework for this architecture.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class BaseInstaller
    {
        /// <summary>
        /// Used to load the manifest on every run and also handed to ServiceHelper.
        /// </summary>
        private readonly string _modelJsonPath;
        private readonly bool _skipDcsInstall;
        /// <summary>
        /// This one factory serves both ServiceHelper's status checks and the controller that stops
        /// the service in UninstallCoreServicesAsync.
        /// </summary>
        private readonly IServiceControllerFactory _serviceControllerFactory = new ServiceControllerFactory();
        private readonly ServiceHelper _serviceHelper;

        public BaseInstaller(string modelJsonPath, bool skipDcsInstall)
        {
            _modelJsonPath = modelJsonPath;
            _skipDcsInstall = skipDcsInstall;
            _serviceHelper = new ServiceHelper(_serviceControllerFactory, modelJsonPath);
        }

        /// <summary>
        /// Any architecture other than arm64, x86 included, gets the x64 name, so status lookups
        /// there search for the x64 product.
        /// </summary>
        private static string AIFrameworkDisplayName =>
            PlatformIdentifier.IsArm64 ? Constants.TorritixAIFrameworkArm64 : Constants.TorritixAIFrameworkX64;

        /// <summary>
        /// Shows what is installed and, unless skipped, installs the core package when anything is
        /// missing or older than the manifest's CoreVersion.
        /// </summary>
        public async Task RunAsync()
        {
            Manifest manifest;
            try
            {
                // A missing or unreadable manifest ends the run after the message, before any
                // status is checked or anything is installed.
                manifest = Manifest.LoadFromFile(_modelJsonPath);
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]Failed to load models: {Markup.Escape(ex.Message)}[/]");
                return;
            }

            var status = GetInstallationStatus(manifest);
            ShowStatus(status, manifest);

            // The skip flag still lets the status table print first, so the command doubles as a
            // check.
            if (_skipDcsInstall)
            {
                AnsiConsole.MarkupLine("[grey]Skipping installation of Torritix Core Services and Torritix AI Framework.[/]");
                return;
            }

            // Installing goes ahead when a component is missing or when either manifest version is
            // newer than the installed one, as IsNewer decides.
            if (status.AllInstalled && !status.UpdateAvailable)
            {
                AnsiConsole.MarkupLine("[green]Torritix Core Services and Torritix AI Framework are installed and up to date.[/]");
                return;
            }

            // The architecture is checked only once an install is needed, so the status display
            // works on any architecture.
            if (!PlatformIdentifier.IsX64orArm64())
            {
                AnsiConsole.MarkupLine($"[red]Architecture {PlatformIdentifier.GetArchitecture()} is not supported: Torritix core needs x64 or arm64.[/]");
                return;
            }

            // After the check above, not being x64 means arm64.
            var url = PlatformIdentifier.IsX64 ? manifest.CoreInstallUrl.X64 : manifest.CoreInstallUrl.ARM64;
            // The GUID makes the folder unique per run, so leftovers from another run cannot mix
            // into the MSI search.
            var tempPath = Path.Combine(Path.GetTempPath(), $"CoreInstall_{Guid.NewGuid()}");
            Directory.CreateDirectory(tempPath);

            try
            {
                AnsiConsole.MarkupLine("[bold blue]Downloading Torritix core package...[/]");
                var zipFilePath = Path.Combine(tempPath, Path.GetFileName(new Uri(url).LocalPath));
                await FileDownloaderExtractor.DownloadFileAsync(url, zipFilePath);
                FileDownloaderExtractor.ExtractZip(zipFilePath, tempPath);

                // Core services go first: the AI framework runs on the service that they install.
                var fileLocator = new FileLocator();
                // All MSIs are collected once and then filtered once per pattern. A file matching
                // both patterns is installed twice, and a file matching neither is never
                // installed.
                var msiFiles = fileLocator.GetMsiFiles(tempPath);
                // A null tool path makes MSIInstaller use msiexec, and false leaves each process
                // open rather than closing it.
                var installer = new MSIInstaller(new ProcessRunner(), fileLocator, null, false);
                foreach (var pattern in new[] { Constants.TorritixCoreServicesPattern, Constants.TorritixAIFrameworkPattern })
                {
                    foreach (var msiFile in msiFiles.Where(f => Path.GetFileName(f).Contains(pattern, StringComparison.OrdinalIgnoreCase)))
                    {
                        // InstallMsi throws on a failure code, which ends both loops. The catch
                        // below reports it, so a failed core services MSI also stops the AI
                        // framework from being installed.
                        installer.InstallMsi(msiFile);
                    }
                }

                // Samples the service status each second, for ten seconds at most, until it runs.
                for (var i = 0; i < 10 && !_serviceHelper.IsServiceRunning(); i++)
                {
                    // The loop stops as soon as the service reports running. If it never does, no
                    // error is raised and the final status simply shows the service state.
                    await _serviceHelper.PollStatusAsync(1000, 1000);
                }

                // Status is read again from the registry so the table shows the versions just
                // installed.
                ShowStatus(GetInstallationStatus(manifest), manifest);
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[bold red]Error installing Torritix core: [/]{Markup.Escape(ex.Message)}");
            }
            finally
            {
                // Runs after success or failure alike, removing the zip, the extracted files and
                // the folder.
                Directory.Delete(tempPath, true);
            }
        }

        /// <summary>
        /// Static because it needs only the architecture's display name, not the manifest or
        /// service helper.
        /// </summary>
        public static async Task UninstallTorritixAIFrameworkAsync()
        {
            await new MSIUninstaller().UninstallProductByDisplayNameAsync(AIFrameworkDisplayName);
        }

        public async Task UninstallCoreServicesAsync()
        {
            // The service is stopped only when running. WaitForStatus throws a
            // System.ServiceProcess.TimeoutException if it is not stopped within 30 seconds, and
            // then the product uninstall below is not reached.
            if (_serviceHelper.IsServiceRunning())
            {
                AnsiConsole.MarkupLine($"[yellow]Stopping {Constants.TorritixTechHubService} service...[/]");
                using var controller = _serviceControllerFactory.Create(Constants.TorritixTechHubService);
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }

            await new MSIUninstaller().UninstallProductByDisplayNameAsync(Constants.TorritixCoreServices);
        }

        /// <summary>
        /// The found flags come from registry display-name lookups, and ServiceFound comes from
        /// whether the service helper reports any status at all.
        /// </summary>
        private InstallationStatus GetInstallationStatus(Manifest manifest)
        {
            var coreServices = MSIUninstaller.FindProduct(Constants.TorritixCoreServices);
            var aiFramework = MSIUninstaller.FindProduct(AIFrameworkDisplayName);

            return new InstallationStatus
            {
                ServiceFound = _serviceHelper.GetServiceStatus() != null,
                CoreServicesFound = coreServices != null,
                CoreServicesVersion = coreServices?.Version,
                AIFrameworkFound = aiFramework != null,
                AIFrameworkVersion = aiFramework?.Version,
                UpdateAvailable = IsNewer(manifest.CoreVersion.TorritixCoreServices, coreServices?.Version)
                                  || IsNewer(manifest.CoreVersion.TorritixAIFramework, aiFramework?.Version)
            };
        }

        /// <summary>
        /// Versions compare as numbers, so "1.2.10" against installed "1.2.9" is newer, although it
        /// sorts lower as a string. A component that is not installed, or either version failing to
        /// parse, gives false, so a missing component never counts as an update.
        /// </summary>
        private static bool IsNewer(string available, string? installed) =>
            installed != null
            && Version.TryParse(available, out var availableVersion)
            && Version.TryParse(installed, out var installedVersion)
            && availableVersion > installedVersion;

        /// <summary>
        /// The service row asks the service helper again instead of using status, so it shows the
        /// state at the moment of printing. A product found without a DisplayVersion shows "?".
        /// </summary>
        private void ShowStatus(InstallationStatus status, Manifest manifest)
        {
            var table = new Table()
                .Border(TableBorder.Rounded)
                .BorderColor(Color.Grey37)
                .AddColumn("[bold]Component[/]")
                .AddColumn("[bold]Installed[/]")
                .AddColumn("[bold]Available[/]");

            // The Available cell is empty because the manifest holds no version for the service
            // itself.
            table.AddRow($"{Constants.TorritixTechHubService} service", _serviceHelper.GetServiceStatus()?.ToString() ?? "[red]Not found[/]", "");
            table.AddRow(Constants.TorritixCoreServices, status.CoreServicesFound ? status.CoreServicesVersion ?? "?" : "[red]Not found[/]", manifest.CoreVersion.TorritixCoreServices);
            table.AddRow(AIFrameworkDisplayName, status.AIFrameworkFound ? status.AIFrameworkVersion ?? "?" : "[red]Not found[/]", manifest.CoreVersion.TorritixAIFramework);
            AnsiConsole.Write(table);

            if (status.UpdateAvailable)
                AnsiConsole.MarkupLine("[yellow]An update of the Torritix core is available.[/]");
        }
    }
}

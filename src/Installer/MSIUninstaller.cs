/*
 * Finds a product by display name under the native and Wow6432 uninstall keys in HKLM, returning
 * the subkey name as its product code together with its DisplayVersion. It removes a product by
 * running msiexec /x on that code silently. BaseInstaller also uses FindProduct to build its
 * status table. A failed removal is only reported, unlike MSIInstaller, which throws.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Spectre.Console;
using Torritix.ModelManagement.Framework.CLI.Helper;
using Torritix.ModelManagement.Framework.CLI.Interfaces;
using Torritix.ModelManagement.Framework.CLI.Services;

namespace Torritix.ModelManagement.Framework.CLI.Installer
{
    /// <summary>
    /// Uninstalls MSI products found by display name in the Uninstall keys of both registry views.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class MSIUninstaller
    {
        private readonly IProcessRunner _processRunner = new ProcessRunner();

        /// <summary>
        /// The product's code (its Uninstall subkey name) and DisplayVersion, or null when no product
        /// has that display name.
        /// </summary>
        public static (string ProductCode, string? Version)? FindProduct(string displayName)
        {
            // The native view is searched first and the first match wins, so a product registered
            // in both views is taken from the native one.
            foreach (var path in new[] { Constants.UninstallRegistryPath, Constants.Wow6432UninstallRegistryPath })
            {
                using var key = Registry.LocalMachine.OpenSubKey(path);
                // A key that does not exist is skipped rather than treated as an error.
                if (key == null) continue;

                // The subkey name itself is later passed to msiexec /x, so only entries whose
                // subkey is named by their product code can be removed this way.
                foreach (var productCode in key.GetSubKeyNames())
                {
                    using var product = key.OpenSubKey(productCode);
                    // Comparison ignores case. A subkey that fails to open, or has no string
                    // display name, compares against null and never matches, so the null-forgiving
                    // access below runs only on an opened key.
                    if (displayName.Equals(product?.GetValue(Constants.RegistryDisplayName) as string, StringComparison.OrdinalIgnoreCase))
                        return (productCode, product!.GetValue(Constants.RegistryDisplayVersion) as string);
                }
            }

            return null;
        }

        public async Task UninstallProductByDisplayNameAsync(string displayName)
        {
            // The registry is read again on each call, so a product removed earlier is reported as
            // not installed.
            var product = FindProduct(displayName);
            if (product == null)
            {
                AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(displayName)} is not installed.[/]");
                return;
            }

            AnsiConsole.MarkupLine($"[grey]Uninstalling {Markup.Escape(displayName)} {Markup.Escape(product.Value.ProductCode)}...[/]");
            using var process = _processRunner.Start(new ProcessStartInfo
            {
                FileName = "msiexec",
                Arguments = $"/x {product.Value.ProductCode} /qn /norestart",
                UseShellExecute = false,
                CreateNoWindow = true
            }) ?? throw new InvalidOperationException($"The uninstaller for {displayName} did not start.");
            await process.WaitForExitAsync();

            // A failed exit code is only printed, not thrown, and 3010 counts as success here as
            // it does for installs.
            AnsiConsole.MarkupLine(MSIInstaller.SuccessExitCodes.Contains(process.ExitCode)
                ? $"[green]Uninstalled {Markup.Escape(displayName)}.[/]"
                : $"[red]Uninstalling {Markup.Escape(displayName)} failed with exit code {process.ExitCode}.[/]");
        }
    }
}

/*
 * End-to-end xUnit tests run the CLI's init, uninstall, restart and manifest-update commands
 * against a shared StandIns fixture, then check the console output. The constructor resets that
 * fixture before every test. The collection attribute stops xUnit from running these tests in
 * parallel against the shared state. Step order is checked by searching the output in sequence, so
 * reordered install or uninstall steps fail the test.
 */
using Torritix.ModelManagement.Framework.CLI;
using Torritix.ModelManagement.Framework.CLI.Factory;
using Torritix.ModelManagement.Framework.CLI.Helper;
using Xunit;
using static Tallavo.Tests.StandIns;

namespace Tallavo.Tests;

[Collection("stand-ins")]
public class SetupTests
{
    private readonly StandIns _standIns;

    public SetupTests(StandIns standIns)
    {
        _standIns = standIns;
        standIns.Reset();
    }

    /// <summary>
    /// Fails if any part is missing or if the parts' first positions are not ascending. For
    /// example, first positions [5, 40, 12] sort to [5, 12, 40], which differs, so the assertion
    /// fails.
    /// </summary>
    private static void AssertInOrder(string output, params string[] parts)
    {
        var positions = parts.Select(p => output.IndexOf(p, StringComparison.Ordinal)).ToList();
        Assert.DoesNotContain(-1, positions);
        Assert.Equal(positions.Order(), positions);
    }

    [Fact]
    public async Task InitInstallsDependencyCoreServicesThenFrameworkAndOffersModels_ThenFindsAllCurrent()
    {
        var console = StandIns.NewConsole();
        // The console is interactive and one Enter key is queued, so the model selection prompt
        // gets an answer instead of waiting for input.
        console.Profile.Capabilities.Interactive = true;
        console.Input.PushKey(ConsoleKey.Enter);
        var output = await StandIns.Run("CreateInitCommand", "--skip-elevation", console);

        AssertInOrder(output, $"Microsoft.VCRedist.2015+.{Arch} installed.", "Installed Torritix.Core.Services.msi.",
            $"Installed Torritix.AI.Framework.{Arch}.msi.", "Running", "Select models to install", "TALLAVO setup completed!");
        Assert.DoesNotContain("reinstall installed models", output);

        // A second run over the now-installed setup must report everything current and install
        // nothing.
        output = await StandIns.Run("CreateInitCommand", "--core --skip-elevation");
        Assert.Contains($"Microsoft.VCRedist.2015+.{Arch} is already installed.", output);
        Assert.Contains("installed and up to date", output);
        Assert.DoesNotContain("Installing", output);
    }

    [Fact]
    public async Task UninstallRemovesModelsThenFrameworkThenCoreServices()
    {
        await StandIns.InstallCore();
        await StandIns.InstallModel(CpuModel);

        var output = await StandIns.Run("CreateUninstallCommand", "--dcs --skip-elevation");

        AssertInOrder(output, $"Uninstalled Torritix Model Lumen Chat 3B CPU {Arch}.", $"Uninstalled Torritix AI Framework {Arch}.",
            "Stopping TorritixTechHub service", "Uninstalled Torritix Core Services.");
        // A null status and a failed health check show the service is both gone and no longer
        // answering.
        Assert.Null(new ServiceHelper(new ServiceControllerFactory(), TallavoCli.JsonPath).GetServiceStatus());
        Assert.False(await new HealthCheck().IsAliveAsync());
    }

    [Fact]
    public async Task RestartStartsTheStoppedServiceAndSignalsRegisteredAgents()
    {
        await StandIns.InstallCore();
        // The service is stopped directly so that restart must start it first; the using block
        // disposes the controller.
        using (var controller = new ServiceControllerFactory().Create(Constants.TorritixTechHubService))
            controller.Stop();

        var output = await StandIns.Run("CreateRestartCommand", "");

        AssertInOrder(output, "Starting it...", "Torritix Core Agent", "Torritix Server Agent", "Restarted 2 installed agent(s).",
            "Restart successful");
    }

    [Fact]
    public async Task ManifestUpdateDownloadsANewerCatalogueOnceAndWarnsOfANewerCli()
    {
        var served = Path.Combine(_standIns.Dir, "server", "newer");
        Directory.CreateDirectory(served);
        File.WriteAllText(Path.Combine(served, "Manifest.json"), """{ "CliVersion": "1.1.0", "ChangeLog": "[Added] Newer models" }""");
        var local = Path.Combine(_standIns.Dir, "Manifest.json");
        File.Copy(TallavoCli.JsonPath, local, true);
        // The local copy is backdated before the first update, which is expected to download the
        // served catalogue. The second call is then expected not to download it again.
        File.SetLastWriteTimeUtc(local, new DateTime(2020, 1, 1));
        Environment.SetEnvironmentVariable("TALLAVO_MANIFEST_URL", "http://127.0.0.1:8555/newer/Manifest.json");

        var console = StandIns.NewConsole();
        var manifest = await ManifestUpdater.UpdateManifest(local);

        // Without root, only the administrator prompt is checked.
        if (Environment.UserName != "root")
        {
            Assert.Contains("Please run the command as an administrator", console.Output);
            return;
        }
        Assert.Equal("1.1.0", manifest.CliVersion);
        AssertInOrder(console.Output, "Manifest updated to the latest version.", "Changelog: [Added] Newer models",
            "Your CLI version 1.0.0 is outdated");

        console = StandIns.NewConsole();
        await ManifestUpdater.UpdateManifest(local);
        Assert.DoesNotContain("Manifest updated", console.Output);
        Assert.Contains("outdated", console.Output);

        // Nothing should answer on loopback port 1, so the download fails. The earlier updated
        // local manifest must still be returned.
        Environment.SetEnvironmentVariable("TALLAVO_MANIFEST_URL", "http://[::1]:1/Manifest.json");
        console = StandIns.NewConsole();
        Assert.Equal("1.1.0", (await ManifestUpdater.UpdateManifest(local)).CliVersion);
        Assert.Contains("Failed to update manifest", console.Output);
    }
}

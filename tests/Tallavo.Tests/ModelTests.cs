/*
 * Runs the model commands end to end through StandIns.Run against the catalogue at
 * TallavoCli.JsonPath. The constructor resets the fixture and installs the core before each test,
 * so the runtime answers. The tests cover listing, info, install, uninstall, ping, chat and
 * performance, mostly by searching console output. Some also call Manifest, ModelInstaller,
 * BaseInstaller and ChatRunner directly with edited entries to reach error and markup-escaping
 * paths.
 */
using Torritix.ModelManagement.Framework.CLI;
using Torritix.ModelManagement.Framework.CLI.DataObjects;
using Torritix.ModelManagement.Framework.CLI.Installer;
using Torritix.ModelManagement.Framework.CLI.Runner;
using Xunit;
using static Tallavo.Tests.StandIns;

namespace Tallavo.Tests;

[Collection("stand-ins")]
public class ModelTests
{
    // The sample PC's vendors, and the catalogue's NPU LLM for this architecture: Intel's on x64,
    // Qualcomm's on arm64, for which the tests that install it write a Qualcomm NPU record.
    private static readonly string[] SamplePcVendors = ["", "Nvidia", "Intel"];
    /// <summary>
    /// Single throws unless the catalogue holds exactly one NPU entry for this architecture.
    /// </summary>
    private static string NpuModel => Entries().Single(m => m.Platform == Arch && m.Hardware == "NPU").Name;
    private readonly StandIns _standIns;

    public ModelTests(StandIns standIns)
    {
        _standIns = standIns;
        standIns.Reset();
        // Wait blocks because a constructor cannot await, and the core must be present before each
        // test begins.
        StandIns.InstallCore().Wait();
    }

    /// <summary>
    /// The file is read on every call, so changes to the returned entries, such as a new ZipUrl,
    /// never reach the file or later calls.
    /// </summary>
    private static List<Manifest.ModelEntry> Entries() => Manifest.LoadFromFile(TallavoCli.JsonPath).Models;

    private void RecordQualcommNpu() => _standIns.Record("qualcomm-npu.json",
        """{ "__CLASS": "Win32_PnPEntity", "Name": "Qualcomm Hexagon NPU", "PNPDeviceID": "ACPI\\QCOM0D0A\\0", "PNPClass": "ComputeAccelerator" }""");

    private static Manifest.ModelEntry Entry(string name) => Entries().Single(m => m.Name == name);

    [Fact]
    public async Task ListShowsTheEntriesForThisArchitectureAndDevices()
    {
        var output = await StandIns.Run("CreateModelCommand", "list");

        Assert.Contains(CpuModel, output);
        // Checks both directions: a listed name for another platform or vendor fails as surely as
        // a missing compatible one. The model name is the failure message.
        foreach (var model in Entries())
            Assert.True(output.Contains(model.Name) == (model.Platform == Arch && SamplePcVendors.Contains(model.HardwareVendor)), model.Name);
    }

    [Fact]
    public async Task ListAllShowsEveryEntryWithPlatformAndInstalledMark()
    {
        await StandIns.InstallModel(CpuModel);

        var output = await StandIns.Run("CreateModelCommand", "list all");

        Assert.Contains("Platform", output);
        Assert.Contains("lumen-chat-7b-gpu-amd-x64", output);
        Assert.Contains("lumen-chat-3b-npu-qualcomm-arm64", output);
        // Only the CPU model was installed, so exactly one line may carry the mark.
        AssertContainsOnce(output, "Installed");

        var console = StandIns.NewConsole();
        var manifest = Manifest.LoadFromFile(TallavoCli.JsonPath);
        // The brackets would be read as a Spectre style tag if PrintAll did not escape names, so
        // finding the literal text shows that escaping works.
        manifest.Models[0].Name = "Chat [v2]";
        manifest.PrintAll(null, false, true);
        Assert.Contains("Chat [v2]", console.Output);
    }

    [Fact]
    public async Task InfoShowsDetailsOrLicenceAndReportsAnUnknownModel()
    {
        var output = await StandIns.Run("CreateModelCommand", "info --model vector-embed-small-cpu-x64");
        Assert.Contains("Turns text into vectors for search and clustering.", output);

        // The display name in quotes finds the same entry as its id, and --license shows the
        // licence instead of the description.
        output = await StandIns.Run("CreateModelCommand", "info --model \"Vector Embed Small\" --license");
        Assert.Contains("Apache License 2.0", output);
        Assert.DoesNotContain("Turns text into vectors", output);

        output = await StandIns.Run("CreateModelCommand", "info --model nosuch");
        Assert.Contains("No model 'nosuch' in the catalogue.", output);
    }

    [Fact]
    public async Task InstallDownloadsAndInstallsTheModelThatPingThenLists()
    {
        RecordQualcommNpu();
        var output = await StandIns.Run("CreateModelCommand", $"install --model {CpuModel}");
        Assert.Contains($"Installed {CpuModel}.msi.", output);
        Assert.Contains("Cleaned up temporary files for Lumen Chat 3B.", output);

        // The bracketed name must come back literally in the message, which shows it was escaped.
        output = await StandIns.Run("CreateModelCommand", "install --model no[such]");
        Assert.Contains("Model 'no[such]' not found among compatible models.", output);

        output = await StandIns.Run("CreatePingCommand", "--models");
        Assert.Contains("TALLAVO runtime is online.", output);
        Assert.Contains(CpuModel, output);
        // The NPU model was never installed here, so ping must not list it.
        Assert.DoesNotContain(NpuModel, output);

        // A number where a model object belongs makes deserialisation fail, and ping must pass the
        // error text on. The finally restores the catalogue from the fixture's server copy so
        // later steps and tests read it intact.
        File.WriteAllText(TallavoCli.JsonPath, """{ "Models": [ 1 ] }""");
        try
        {
            output = await StandIns.Run("CreatePingCommand", "--models");
            Assert.Contains("Failed to list models: The JSON value could not be converted", output);
        }
        finally
        {
            File.Copy(Path.Combine(_standIns.Dir, "server", "Manifest.json"), TallavoCli.JsonPath, true);
        }

        var unreachable = Entry(CpuModel);
        // This entry's download must fail, with its bracketed address shown escaped in the error,
        // while the second entry still installs. That proves one failure does not stop the batch.
        unreachable.ZipUrl = "http://[::1]:1/package.zip";
        var bracketed = Entry(NpuModel);
        // The brackets in the zip name test escaping of file names in progress and install output.
        bracketed.ZipName = "npu [1].zip";
        var console = StandIns.NewConsole();
        console.Profile.Capabilities.Interactive = true;
        await new ModelInstaller(TallavoCli.JsonPath).InstallModelsAsync([unreachable, bracketed]);
        Assert.Contains("Error installing Lumen Chat 3B: ", console.Output);
        Assert.Contains("[::1]:1", console.Output);
        Assert.Contains($"Installed {NpuModel}.msi.", console.Output);
    }

    [Fact]
    public async Task UninstallFindsTheModelsMsiProductAndRemovesIt()
    {
        await StandIns.InstallModel(CpuModel);

        var output = await StandIns.Run("CreateModelCommand", $"uninstall --model {CpuModel}");
        Assert.Contains($"Uninstalled Torritix Model Lumen Chat 3B CPU {Arch}.", output);

        // Without --model and with nothing installed, the command reports that it found none
        // instead of prompting.
        output = await StandIns.Run("CreateModelCommand", "uninstall");
        Assert.Contains("No installed models detected.", output);
    }

    [Fact]
    public async Task PingSaysWhetherTheRuntimeAnswers()
    {
        Assert.Contains("TALLAVO runtime is online.", await StandIns.Run("CreatePingCommand", ""));

        // Removing core services stops the service, so ping must then report that the runtime is
        // not responding.
        await new BaseInstaller(TallavoCli.JsonPath, false).UninstallCoreServicesAsync();
        Assert.Contains("TALLAVO runtime is not responding.", await StandIns.Run("CreatePingCommand", ""));
    }

    [Fact]
    public async Task ChatOffersTheInstalledLlmsAndStreamsARepliesToEachLineWithTheConversationSoFar_AndGoesOnAfterAnError()
    {
        RecordQualcommNpu();
        await StandIns.InstallModel(CpuModel);
        await StandIns.InstallModel(NpuModel);
        var console = StandIns.NewConsole();
        console.Profile.Capabilities.Interactive = true;
        // The unknown model makes the command offer installed LLMs, and the queued Enter picks the
        // highlighted first choice.
        console.Input.PushKey(ConsoleKey.Enter);
        // The system prompt plus "Hello there" makes 2 messages. The reply and "How are you" make
        // 4, so the blank line adds none. "exit" ends the chat, so the last line is never read.
        Console.SetIn(new StringReader("Hello there\n\nHow are you\nexit\nnever sent\n"));

        var output = await StandIns.Run("CreateModelCommand", "run --model no[such] --system \"Be brief\"", console);

        Assert.Contains("Model 'no[such]' not found or is not an installed LLM.", output);
        Assert.Contains($"Lumen Chat 3B (NPU, {Arch})", output);
        Assert.Contains("Launching: Lumen Chat 3B", output);
        AssertContainsOnce(output, "(2 messages so far) You said: Hello there");
        AssertContainsOnce(output, "(4 messages so far) You said: How are you");
        Assert.DoesNotContain("never sent", output);

        console = StandIns.NewConsole();
        Console.SetIn(new StringReader("Hello\n"));
        // This GPU entry is not installed, so the runtime errors. The chat must still prompt "You:
        // " again, and the output ends there once input runs out.
        await new ChatRunner(Entry("lumen-chat-3b-gpu-nvidia-x64")).RunAsync(null);
        Assert.Contains("The runtime returned an error", console.Output);
        Assert.EndsWith("You: ", console.Output.TrimEnd('\n'));
    }

    /// <summary>
    /// Splits the output into lines and requires exactly one matching line, so a repeated message
    /// fails.
    /// </summary>
    private static void AssertContainsOnce(string output, string part) =>
        Assert.Single(output.Split('\n'), line => line.Contains(part));

    [Fact]
    public async Task PerformanceMeasuresEachRunAndTheAverage()
    {
        await StandIns.InstallModel(CpuModel);
        var console = StandIns.NewConsole();
        console.Profile.Capabilities.Interactive = true;
        console.Input.PushKey(ConsoleKey.Enter);

        var output = await StandIns.Run("CreateModelCommand", "performance --model no[such]", console);

        Assert.Contains("Model 'no[such]' not found", output);
        var average = output.Split('\n').Single(line => line.Contains("Average"));
        // The Average row is split on the table's vertical border character, the label is dropped,
        // and the four numbers that remain must all be positive.
        var figures = average.Split('│', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(double.Parse).ToList();
        Assert.Equal(4, figures.Count);
        Assert.All(figures, f => Assert.True(f > 0));
    }
}

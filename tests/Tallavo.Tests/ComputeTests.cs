/*
 * Tests hardware detection against JSON device records in the StandIns host folder, which the WMI
 * query service reads back. Each test starts with the devices folder emptied, so only its own
 * records are seen. The tests then check which WMI classes become CPU, GPU or NPU entries with
 * vendors, and what the compute command prints.
 */
using Torritix.ModelManagement.Framework.CLI.DataObjects;
using Torritix.ModelManagement.Framework.CLI.Services;
using Xunit;

namespace Tallavo.Tests;

/// <summary>
/// Sharing the collection gives these classes one StandIns fixture, and xUnit does not run tests of
/// one collection in parallel, which matters because they share host files.
/// </summary>
[Collection("stand-ins")]
public class ComputeTests
{
    private readonly StandIns _standIns;

    public ComputeTests(StandIns standIns)
    {
        _standIns = standIns;
        standIns.Reset();
        // Deleting every record lets the records a test writes be the only devices the query
        // returns.
        foreach (var record in Directory.GetFiles(Path.Combine(standIns.HostDir, "devices")))
            File.Delete(record);
    }

    [Fact]
    public void FindsCpusGpusAndNpusWithTheirVendors_AndLeavesOtherPnpDevicesOut()
    {
        _standIns.Record("cpu.json", """{ "__CLASS": "Win32_Processor", "Name": "AMD Ryzen 7 7840U", "ProcessorId": "178BFBFF00A70F41" }""");
        _standIns.Record("gpu.json", """{ "__CLASS": "Win32_VideoController", "Name": "Intel Arc Graphics", "PNPDeviceID": "PCI\\VEN_8086&DEV_7D55" }""");
        _standIns.Record("npu.json", """{ "__CLASS": "Win32_PnPEntity", "Name": "Hexagon NPU", "PNPDeviceID": "ACPI\\QCOM0D0A\\0", "PNPClass": "ComputeAccelerator" }""");
        // The audio endpoint is a PnP entity too, but its class is not ComputeAccelerator, and the
        // assertion below expects it to be left out.
        _standIns.Record("audio.json", """{ "__CLASS": "Win32_PnPEntity", "Name": "Speakers", "PNPDeviceID": "HDAUDIO\\FUNC_01", "PNPClass": "AudioEndpoint" }""");

        var devices = new ComputeIdentifierService(new WmiQueryService()).GetAllHardwareInfo();

        // Assert.Collection demands exactly three devices in this order, so a fourth, the audio
        // one included, fails the test.
        Assert.Collection(devices,
            cpu => Assert.Equal(("AMD Ryzen 7 7840U", "178BFBFF00A70F41", "Win32_Processor", ComputeType.CPU, "AMD"), (cpu.Name, cpu.Id, cpu.Class, cpu.Type, cpu.Vendor)),
            gpu => Assert.Equal(("Intel Arc Graphics", "Win32_VideoController", ComputeType.GPU, "Intel"), (gpu.Name, gpu.Class, gpu.Type, gpu.Vendor)),
            npu => Assert.Equal(("Hexagon NPU", "ComputeAccelerator", ComputeType.NPU, "Qualcomm"), (npu.Name, npu.Class, npu.Type, npu.Vendor)));
    }

    [Fact]
    public async Task ComputeSaysNoDevicesFoundForAKindWithNoRecord()
    {
        _standIns.Record("cpu.json", """{ "__CLASS": "Win32_Processor", "Name": "Intel Core i5", "ProcessorId": "BFEBFBFF000906A3" }""");

        // An empty argument string runs the compute command with no subcommand or options.
        var output = await StandIns.Run("CreateComputeCommand", "");

        Assert.Contains("Intel Core i5", output);
        // With only a CPU record, the GPU and NPU sections each print the message. Splitting on it
        // yields one more part than it has occurrences, so two occurrences give three parts and 3
        // - 1 = 2.
        Assert.Equal(2, output.Split("No devices found.").Length - 1);
    }
}

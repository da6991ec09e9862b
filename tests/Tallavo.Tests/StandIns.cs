using System.CommandLine;
using System.Diagnostics;
using System.Reflection;
using Spectre.Console;
using Spectre.Console.Testing;
using Torritix.ModelManagement.Framework.CLI;
using Torritix.ModelManagement.Framework.CLI.Helper;
using Torritix.ModelManagement.Framework.CLI.Installer;
using Xunit;

namespace Tallavo.Tests;

/// <summary>
/// Starts the stand-ins (stubs/standins.sh) on a Windows-host folder of the tests' own, with the update
/// server on port 8555, and puts the served catalogue beside the program, as the start's manifest
/// update does.
/// </summary>
public sealed class StandIns : IDisposable
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    // The architecture as the program takes it, and the catalogue's CPU chat model for it.
    public static readonly string Arch = PlatformIdentifier.GetArchitecture();
    public static readonly string CpuModel = $"lumen-chat-3b-cpu-{Arch}";
    public readonly string Dir = Path.Combine(Path.GetTempPath(), $"tallavo-tests-{Guid.NewGuid():N}");
    public string HostDir => Path.Combine(Dir, "windows");

    public StandIns()
    {
        Environment.SetEnvironmentVariable("STANDINS_DIR", Dir);
        Environment.SetEnvironmentVariable("WINDOWS_HOST_DIR", HostDir);
        Environment.SetEnvironmentVariable("TALLAVO_SERVER_PORT", "8555");
        Environment.SetEnvironmentVariable("PATH", $"{Path.Combine(Root, "stubs", "bin")}:{Environment.GetEnvironmentVariable("PATH")}");
        StandInsScript("start");
        File.Copy(Path.Combine(Dir, "server", "Manifest.json"), TallavoCli.JsonPath, true);
    }

    public void Dispose()
    {
        StandInsScript("stop");
        Directory.Delete(Dir, true);
    }

    /// <summary>
    /// Back to the sample PC with nothing installed.
    /// </summary>
    public void Reset()
    {
        if (Directory.Exists(HostDir))
            Directory.Delete(HostDir, true);
        Directory.CreateDirectory(Path.Combine(HostDir, "devices"));
        foreach (var record in Directory.GetFiles(Path.Combine(Root, "stubs", "devices")))
            File.Copy(record, Path.Combine(HostDir, "devices", Path.GetFileName(record)));
    }

    /// <summary>
    /// Writes a device record that the WMI stand-in reads.
    /// </summary>
    public void Record(string file, string json) => File.WriteAllText(Path.Combine(HostDir, "devices", file), json);

    public static Task InstallCore() => new BaseInstaller(TallavoCli.JsonPath, false).RunAsync();

    public static async Task InstallModel(string name)
    {
        var installer = new ModelInstaller(TallavoCli.JsonPath);
        await installer.InstallModelsAsync(await installer.SelectModelsToInstallAsync(name));
    }

    public static TestConsole NewConsole()
    {
        var console = new TestConsole().Width(250);
        AnsiConsole.Console = console;
        return console;
    }

    /// <summary>
    /// Runs a command as the program builds it (TallavoCli's Create...Command) and returns what it wrote.
    /// </summary>
    public static async Task<string> Run(string commandFactory, string arguments, TestConsole? console = null)
    {
        console ??= NewConsole();
        AnsiConsole.Console = console;
        var stdout = new StringWriter();
        Console.SetOut(stdout);
        var command = (Command)typeof(TallavoCli).GetMethod(commandFactory, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
        Assert.Equal(0, await command.InvokeAsync(arguments));
        return console.Output + stdout;
    }

    private void StandInsScript(string verb)
    {
        using var process = Process.Start("bash", [Path.Combine(Root, "stubs", "standins.sh"), verb])!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    private static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "stubs", "standins.sh")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);
}

[CollectionDefinition("stand-ins")]
public class StandInsCollection : ICollectionFixture<StandIns>
{
}

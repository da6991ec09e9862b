/*
 * Checks MSIInstaller with a fixed file list and a process runner that replays given exit codes
 * through sh. The tests assert install order, the msiexec arguments, the default tool and the stop
 * at the first failure.
 */
using System.Diagnostics;
using Torritix.ModelManagement.Framework.CLI.Installer;
using Torritix.ModelManagement.Framework.CLI.Interfaces;
using Xunit;

namespace Tallavo.Tests;

[Collection("stand-ins")]
public class MSIInstallerTests
{
    private sealed class Msis(params string[] files) : IFileLocator
    {
        /// <summary>
        /// The directory is ignored, so the installer always sees the given files.
        /// </summary>
        public string[] GetMsiFiles(string directory) => files;
    }

    /// <summary>
    /// Records each start and runs a process that exits with the next code (Linux keeps only 0 to 255,
    /// so 3010 cannot be tried here).
    /// </summary>
    private sealed class ExitCodes(params int[] codes) : IProcessRunner
    {
        public readonly List<ProcessStartInfo> Started = new();

        public Process? Start(ProcessStartInfo startInfo)
        {
            Started.Add(startInfo);
            // Started.Count - 1 picks the code for this start, so more starts than codes would
            // throw. sh -c exit N produces a real process that ends with that code.
            return Process.Start("sh", ["-c", $"exit {codes[Started.Count - 1]}"]);
        }
    }

    [Fact]
    public void InstallsEachMsiInTurnAndStopsAtAFailureNamingFileAndCode()
    {
        StandIns.NewConsole();
        // a.msi succeeds, b.msi fails with 67, and c.msi must never start, which the check on two
        // recorded starts proves.
        var runner = new ExitCodes(0, 67, 0);
        var installer = new MSIInstaller(runner, new Msis("/p/a.msi", "/p/b.msi", "/p/c.msi"), null, false);

        var error = Assert.Throws<InvalidOperationException>(() => installer.InstallAllMsis("/p"));

        Assert.Contains("b.msi", error.Message);
        Assert.Contains("67", error.Message);
        Assert.Equal(["/i \"/p/a.msi\" /qn /norestart", "/i \"/p/b.msi\" /qn /norestart"], runner.Started.Select(s => s.Arguments));
        Assert.All(runner.Started, s => Assert.Equal("msiexec", s.FileName));
    }
}

/*
 * Passes start info straight to Process.Start, which tests replace with their own IProcessRunner.
 */
using System.Diagnostics;
using Torritix.ModelManagement.Framework.CLI.Interfaces;

namespace Torritix.ModelManagement.Framework.CLI.Services
{
    public class ProcessRunner : IProcessRunner
    {
        public Process? Start(ProcessStartInfo startInfo) => Process.Start(startInfo);
    }
}

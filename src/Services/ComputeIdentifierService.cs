/*
 * Builds lists of CPU, GPU and NPU devices from WMI queries run through an injected query service,
 * and tags each device with a vendor label. CPUs and GPUs go through GetWMIInfo, which selects one
 * name property and one id property from a single WMI class. CPUs then get a vendor from their
 * name, while GPUs get it from the vendor code inside their PnP device id. NPUs are found by
 * scanning every PnP entity and keeping those whose PNPClass is ComputeAccelerator. A failed query
 * prints one error line and returns whatever was collected before it failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using Torritix.ModelManagement.Framework.CLI.DataObjects;
using Torritix.ModelManagement.Framework.CLI.Interfaces;
using Spectre.Console;

namespace Torritix.ModelManagement.Framework.CLI.Services
{
    [SupportedOSPlatform("windows")]
    public class ComputeIdentifierService
    {
        /// <summary>
        /// WMI access goes through this interface, so the query source is supplied from outside the
        /// class.
        /// </summary>
        private readonly IWmiQueryService _wmi;

        public ComputeIdentifierService(IWmiQueryService wmiQueryService)
        {
            _wmi = wmiQueryService;
        }

        /// <summary>
        /// Matches vendor codes as case-insensitive substrings, and the first hit in the listed
        /// order wins. A null or empty id, or one containing none of the codes, yields "Unknown".
        /// </summary>
        private string GetVendorFromPnpId(string? pnpDeviceId)
        {
            if (string.IsNullOrEmpty(pnpDeviceId))
                return "Unknown";

            // PCI VEN_XXXX IDs (common for GPUs)
            if (pnpDeviceId.Contains("VEN_8086", StringComparison.OrdinalIgnoreCase))
                return "Intel";

            if (pnpDeviceId.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase))
                return "Nvidia";

            if (pnpDeviceId.Contains("VEN_1022", StringComparison.OrdinalIgnoreCase) ||
                pnpDeviceId.Contains("VEN_1002", StringComparison.OrdinalIgnoreCase))
                return "AMD";

            // Possible NPU patterns, guesswork for now
            if (pnpDeviceId.Contains("VEN_17CB", StringComparison.OrdinalIgnoreCase) || pnpDeviceId.Contains("QCOM", StringComparison.OrdinalIgnoreCase))
                return "Qualcomm";

            return "Unknown";
        }

        /// <summary>
        /// Matches vendor words as case-insensitive substrings in a fixed order, so a name
        /// containing two of them gets the one checked first. A null or empty name gives "Unknown".
        /// </summary>
        private string GetVendorFromName(string? name)
        {
            if (string.IsNullOrEmpty(name))
                return "Unknown";

            if (name.Contains("Intel", StringComparison.OrdinalIgnoreCase))
                return "Intel";
            if (name.Contains("Nvidia", StringComparison.OrdinalIgnoreCase))
                return "Nvidia";
            if (name.Contains("AMD", StringComparison.OrdinalIgnoreCase))
                return "AMD";
            if (name.Contains("Qualcomm", StringComparison.OrdinalIgnoreCase))
                return "Qualcomm";

            return "Unknown";
        }

        public List<ComputeDevice> GetCPUInfo()
        {
            var cpus = GetWMIInfo("Win32_Processor", "Name", "ProcessorId", ComputeType.CPU);
            foreach (var cpu in cpus)
            {
                // CPUs are labelled from their display name, unlike GPUs below, which use the PnP
                // id.
                cpu.Vendor = GetVendorFromName(cpu.Name);
            }
            return cpus;
        }

        public List<ComputeDevice> GetGPUInfo()
        {
            var gpus = GetWMIInfo("Win32_VideoController", "Name", "PNPDeviceID", ComputeType.GPU);
            foreach (var gpu in gpus)
            {
                // Id holds the PNPDeviceID here because GetGPUInfo asked GetWMIInfo for that
                // property as the id.
                gpu.Vendor = GetVendorFromPnpId(gpu.Id);
            }
            return gpus;
        }

        public List<ComputeDevice> GetNPUInfo()
        {
            var npus = new List<ComputeDevice>();

            // Every PnP entity is fetched and then filtered in the loop, so the scan grows with
            // the number of devices on the machine.
            const string query = "SELECT Name, PNPDeviceID, PNPClass FROM Win32_PnPEntity";

            try
            {
                foreach (ManagementObject device in _wmi.Query(query))
                {
                    // A missing PNPClass becomes an empty string, which fails the comparison
                    // below, so the device is skipped.
                    var pnpClass = device["PNPClass"]?.ToString() ?? "";

                    if (!pnpClass.Equals("ComputeAccelerator", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var pnpId = device["PNPDeviceID"]?.ToString() ?? "Unknown";
                    var npuDevice = new ComputeDevice
                    {
                        Name = device["Name"]?.ToString() ?? "Unknown",
                        Id = pnpId,
                        Type = ComputeType.NPU,
                        Class = pnpClass,
                        Vendor = GetVendorFromPnpId(pnpId)
                    };

                    npus.Add(npuDevice);
                }
            }
            catch
            {
                // A failure partway through still returns the NPUs already added.
                AnsiConsole.MarkupLine("[red]Error querying ComputeAccelerator devices.[/]");
            }

            return npus;
        }

        public List<ComputeDevice> GetAllHardwareInfo()
        {
            // Runs the three queries one after another. Each one catches its own errors, so a
            // failing class leaves the other device types in the combined list.
            return GetCPUInfo()
                .Concat(GetGPUInfo())
                .Concat(GetNPUInfo())
                .ToList();
        }

        private List<ComputeDevice> GetWMIInfo(string className, string nameProp, string idProp, ComputeType type)
        {
            var list = new List<ComputeDevice>();
            try
            {
                // Builds WQL text from the arguments; for the GPU call it reads SELECT Name,
                // PNPDeviceID FROM Win32_VideoController.
                string query = $"SELECT {nameProp}, {idProp} FROM {className}";
                foreach (ManagementObject obj in _wmi.Query(query))
                {
                    // Class stores the WMI class name, such as Win32_Processor, whereas NPU
                    // entries store their PNPClass value in the same field.
                    list.Add(new ComputeDevice
                    {
                        Name = obj[nameProp]?.ToString() ?? "Unknown",
                        Id = obj[idProp]?.ToString() ?? "Unknown",
                        Type = type,
                        Class = className
                    });
                }
            }
            catch
            {
                AnsiConsole.MarkupLine($"[red]Error querying WMI devices. [/]");
            }
            return list;
        }
    }
}

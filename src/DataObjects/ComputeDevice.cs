/*
 * Plain data holder describing one compute device; every property starts at an empty string or an
 * "Unknown" value rather than null.
 */
namespace Torritix.ModelManagement.Framework.CLI.DataObjects
{
    public class ComputeDevice
    {
        public string Name { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public ComputeType Type { get; set; } = ComputeType.Unknown;
        public string Class { get; set; } = "Unknown";
        public string Vendor { get; set; } = "Unknown";
    }
}

// Stand-in for WMI (System.Management): answers "SELECT p1, p2 FROM Class" from the device records in
// $WINDOWS_HOST_DIR/devices/*.json, one device a file: its WMI class under "__CLASS", then its properties.
// A property that a record lacks reads as null.
using System.Text.Json;
using System.Text.RegularExpressions;
using WindowsHostStandIn;

namespace System.Management;

public class ManagementObjectSearcher : IDisposable
{
    private readonly string _queryString;

    public ManagementObjectSearcher(string queryString) => _queryString = queryString;

    public IEnumerable<ManagementObject> Get()
    {
        var match = Regex.Match(_queryString, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
        if (!match.Success)
            throw new ArgumentException($"Invalid query: {_queryString}");
        var properties = match.Groups[1].Value.Split(',').Select(p => p.Trim()).ToList();

        foreach (var file in Directory.GetFiles(WindowsHost.PathOf("devices"), "*.json").Order())
        {
            var record = JsonSerializer.Deserialize<Dictionary<string, string?>>(File.ReadAllText(file))!;
            if (record.GetValueOrDefault("__CLASS")?.Equals(match.Groups[2].Value, StringComparison.OrdinalIgnoreCase) == true)
                yield return new ManagementObject(properties.ToDictionary(p => p, p => record.GetValueOrDefault(p), StringComparer.OrdinalIgnoreCase));
        }
    }

    public void Dispose()
    {
    }
}

public class ManagementObject
{
    private readonly Dictionary<string, string?> _properties;

    internal ManagementObject(Dictionary<string, string?> properties) => _properties = properties;

    public object? this[string propertyName] => _properties.GetValueOrDefault(propertyName);
}

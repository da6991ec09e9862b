// Stand-in for the Windows registry (HKLM only): every key and its values are kept in
// $WINDOWS_HOST_DIR/registry.json as { "KEY\\PATH": { "ValueName": value } }, the default value under "".
// Key and value names compare without regard to case, as on Windows.
using System.Text.Json;
using WindowsHostStandIn;

namespace Microsoft.Win32;

public enum RegistryValueKind
{
    String = 1,
    DWord = 4
}

public static class Registry
{
    public static readonly RegistryKey LocalMachine = new(string.Empty);
}

public sealed class RegistryKey : IDisposable
{
    private readonly string _path;

    internal RegistryKey(string path) => _path = path;

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    /// <summary>
    /// The writable flag is ignored. In .NET, SetValue on a key opened without writable throws
    /// UnauthorizedAccessException, but here it always succeeds.
    /// </summary>
    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var path = _path.Length == 0 ? name.Trim('\\') : $"{_path}\\{name.Trim('\\')}";
        return Load().Keys.Any(k => k.Equals(path, StringComparison.OrdinalIgnoreCase)
                                    || k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase))
            ? new RegistryKey(path)
            : null;
    }

    public string[] GetSubKeyNames()
    {
        var prefix = _path.Length == 0 ? string.Empty : _path + "\\";
        return Load().Keys
            .Where(k => k.Length > prefix.Length && k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(k => k[prefix.Length..].Split('\\')[0])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public object? GetValue(string? name)
    {
        if (!Load().TryGetValue(_path, out var values) || !values.TryGetValue(name ?? string.Empty, out var value))
            return null;
        var element = (JsonElement)value;
        return element.ValueKind == JsonValueKind.Number ? element.GetInt32() : element.GetString();
    }

    /// <summary>
    /// valueKind is ignored and the JSON type of value decides how it is stored, whereas .NET
    /// stores the value as the kind given.
    /// </summary>
    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        var keys = Load();
        if (!keys.TryGetValue(_path, out var values))
            keys[_path] = values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        values[name ?? string.Empty] = value;
        File.WriteAllText(WindowsHost.PathOf("registry.json"), JsonSerializer.Serialize(keys));
    }

    public void Dispose()
    {
    }

    private static Dictionary<string, Dictionary<string, object>> Load()
    {
        var file = WindowsHost.PathOf("registry.json");
        var keys = File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, object>>>(File.ReadAllText(file)) ?? new()
            : new();
        return keys.ToDictionary(k => k.Key, k => new Dictionary<string, object>(k.Value, StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
    }
}

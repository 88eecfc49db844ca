/*
 * STAND-IN for the Windows registry (a part of the host OS that .NET cannot reach on Linux). It
 * has only the members BatchPrint.Core calls, read from a plain text store in the .reg layout:
 *   [HKEY_LOCAL_MACHINE\SYSTEM\...\Printers\Name]
 *   "Port"="cups-pdf:/"
 * The store is the file named by BATCHPRINT_REGISTRY, else /etc/batchprint/registry.reg.
 * stubs/printer/setup.sh writes the records of its print queues there. Compiled into
 * BatchPrint.Core only when the build is not on Windows; a Windows build uses the real registry.
 */
namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE", new(StringComparer.OrdinalIgnoreCase));

    internal static string StoreFile =>
        Environment.GetEnvironmentVariable("BATCHPRINT_REGISTRY") is { Length: > 0 } f ? f : "/etc/batchprint/registry.reg";
}

internal sealed class RegistryKey : IDisposable
{
    private readonly string _path;
    private readonly Dictionary<string, string> _values;

    internal RegistryKey(string path, Dictionary<string, string> values)
    {
        _path = path;
        _values = values;
    }

    /// <summary>Reads the store afresh; null when it holds no such key.</summary>
    public RegistryKey? OpenSubKey(string name)
    {
        string want = _path + "\\" + name.Trim('\\');
        if (!File.Exists(Registry.StoreFile)) return null;
        // A key counts as present when its header appears, even with no values.
        Dictionary<string, string>? values = null;
        bool inKey = false;
        foreach (string raw in File.ReadAllLines(Registry.StoreFile))
        {
            string line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                inKey = line[1..^1].Equals(want, StringComparison.OrdinalIgnoreCase);
                if (inKey) values ??= new(StringComparer.OrdinalIgnoreCase);
            }
            else if (inKey && line.Length > 1 && line.StartsWith('"') && line.EndsWith('"')
                     && line.IndexOf("\"=\"", StringComparison.Ordinal) is int eq and > 0)
                values![line[1..eq]] = line[(eq + 3)..^1];
        }
        return values is null ? null : new RegistryKey(want, values);
    }

    public object? GetValue(string name) => _values.TryGetValue(name, out var v) ? v : null;

    public void Dispose() { }
}

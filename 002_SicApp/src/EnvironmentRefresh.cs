/*
 * Brings into this process what installers have since written to the registry's environment, so a
 * terminal started now finds a tool installed while the app was open. PersistentEnvironment
 * decides what changes; the process keeps whatever it set itself.
 */
using Microsoft.Win32;
using Sic.Core.Shell;

namespace Sic.App;

internal static class EnvironmentRefresh
{
    private const string MachineKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
    private static readonly object Gate = new();
    /// <summary>The registry's environment at the last refresh; null before the first.</summary>
    private static Dictionary<string, string?>? _before;

    internal static void Apply()
    {
        lock (Gate)
        {
            var after = PersistentEnvironment.Combine(Read(Registry.LocalMachine, MachineKey), Read(Registry.CurrentUser, "Environment"))
                .ToDictionary(pair => pair.Key, pair => (string?)pair.Value, StringComparer.OrdinalIgnoreCase);
            foreach (var (name, value) in PersistentEnvironment.Changes(Environment.GetEnvironmentVariable, _before, after))
                Environment.SetEnvironmentVariable(name, value);
            _before = after;
        }
    }

    private static Dictionary<string, string> Read(RegistryKey hive, string path)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var key = hive.OpenSubKey(path);
        foreach (var name in key?.GetValueNames() ?? [])
            if (key!.GetValue(name) is string value) values[name] = value;
        return values;
    }
}

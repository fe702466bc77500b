/*
 * Keeps registry values in nested dictionaries keyed by full key path and value name, both
 * compared case-insensitively, so rules can read and write without touching the machine.
 */
using IxlaTec.Core.Server;
using IxlaTec.Core.SystemInfo;
using Microsoft.Win32;

namespace IxlaTec.Tests;

/// <summary>An in-memory registry for the rules that read and write it.</summary>
internal sealed class MemoryRegistry : IRegistryStore, IRegistryReader
{
    /// <summary>
    /// Only keys that have had a value set exist; parent paths are implied by their children.
    /// </summary>
    public readonly Dictionary<string, Dictionary<string, object>> Keys = new(StringComparer.OrdinalIgnoreCase);

    public object? GetValue(string keyPath, string valueName) =>
        Keys.TryGetValue(keyPath, out var key) && key.TryGetValue(valueName, out var v) ? v : null;

    /// <summary>
    /// The hive is written as its enum name, so LocalMachine reads from "LocalMachine\..." paths.
    /// </summary>
    public object? GetValue(RegistryHive hive, string keyPath, string valueName) => GetValue(hive + "\\" + keyPath, valueName);

    public void SetValue(string keyPath, string valueName, object value, RegistryValueKind kind)
    {
        if (!Keys.TryGetValue(keyPath, out var key)) Keys[keyPath] = key = new(StringComparer.OrdinalIgnoreCase);
        key[valueName] = value;
    }

    /// <summary>
    /// Returns the first path segment below keyPath; for example, keys A\B\C and A\D give B and D
    /// for A.
    /// </summary>
    public IReadOnlyList<string> GetSubKeyNames(string keyPath) =>
        Keys.Keys.Where(k => k.StartsWith(keyPath + "\\", StringComparison.OrdinalIgnoreCase))
            .Select(k => k.Substring(keyPath.Length + 1).Split('\\')[0]).Distinct().ToList();

    public IReadOnlyList<string> GetValueNames(string keyPath) =>
        Keys.TryGetValue(keyPath, out var key) ? key.Keys.ToList() : new List<string>();

    public void DeleteValue(string keyPath, string valueName)
    {
        if (Keys.TryGetValue(keyPath, out var key)) key.Remove(valueName);
    }

    public void DeleteKeyTree(string keyPath)
    {
        // ToList copies the matching paths so they can be removed while iterating.
        foreach (var k in Keys.Keys.Where(k => k.Equals(keyPath, StringComparison.OrdinalIgnoreCase) || k.StartsWith(keyPath + "\\", StringComparison.OrdinalIgnoreCase)).ToList())
            Keys.Remove(k);
    }
}

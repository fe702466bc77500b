using Microsoft.Win32;

namespace IxlaTec.Core.Server;

/// <summary>
/// The live Windows registry as a store. Keys are explicit 64-bit views: the service and the GUIs are 64-bit
/// processes writing 64-bit app entries, and a 32-bit stray would otherwise let Windows redirect to a key
/// neither side reads.
/// </summary>
public sealed class LocalMachineRegistryStore : IRegistryStore
{
    /// <summary>
    /// Opens a fresh base key on every access; each caller disposes it.
    /// </summary>
    private static RegistryKey Root => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    public object? GetValue(string keyPath, string valueName)
    {
        using var root = Root;
        using var key = root.OpenSubKey(keyPath, writable: false);
        return key?.GetValue(valueName);
    }

    public void SetValue(string keyPath, string valueName, object value, RegistryValueKind kind)
    {
        using var root = Root;
        // CreateSubKey creates missing parent keys, so writing never fails just because the key is
        // new.
        using var key = root.CreateSubKey(keyPath, writable: true);
        key.SetValue(valueName, value, kind);
    }

    public IReadOnlyList<string> GetSubKeyNames(string keyPath)
    {
        using var root = Root;
        using var key = root.OpenSubKey(keyPath, writable: false);
        // A missing key yields an empty list rather than null or an exception.
        return key?.GetSubKeyNames() ?? Array.Empty<string>();
    }

    public IReadOnlyList<string> GetValueNames(string keyPath)
    {
        using var root = Root;
        using var key = root.OpenSubKey(keyPath, writable: false);
        return key?.GetValueNames() ?? Array.Empty<string>();
    }

    public void DeleteValue(string keyPath, string valueName)
    {
        using var root = Root;
        // Deleting from a missing key or a missing value does nothing.
        using var key = root.OpenSubKey(keyPath, writable: true);
        key?.DeleteValue(valueName, throwOnMissingValue: false);
    }

    public void DeleteKeyTree(string keyPath)
    {
        using var root = Root;
        root.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
    }
}

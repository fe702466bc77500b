using System.Collections.Generic;
using Microsoft.Win32;

namespace IxlaTec.Core.Server;

/// <summary>Abstraction over the Win32 registry so RDS role logic is testable.</summary>
public interface IRegistryStore
{
    /// <summary>A value read from a local registry key, or <c>null</c> if absent.</summary>
    object? GetValue(string keyPath, string valueName);

    /// <summary>Write a value, creating the key path if needed.</summary>
    void SetValue(string keyPath, string valueName, object value, RegistryValueKind kind);

    /// <summary>The names of a key's direct subkeys; empty when the key does not exist.</summary>
    IReadOnlyList<string> GetSubKeyNames(string keyPath);

    /// <summary>The names of a key's direct values; empty when the key does not exist.</summary>
    IReadOnlyList<string> GetValueNames(string keyPath);

    /// <summary>Delete one value on a key. A missing key or value is not an error.</summary>
    void DeleteValue(string keyPath, string valueName);

    /// <summary>Delete a key and everything beneath it. A missing key is not an error.</summary>
    void DeleteKeyTree(string keyPath);
}

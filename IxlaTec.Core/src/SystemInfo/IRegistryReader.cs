using Microsoft.Win32;

namespace IxlaTec.Core.SystemInfo;

/// <summary>Abstraction over the Win32 registry so the system-info probes are testable.</summary>
public interface IRegistryReader
{
    /// <summary>Read one value. Returns <c>null</c> when the key or value does not exist.</summary>
    object? GetValue(RegistryHive hive, string keyPath, string valueName);
}

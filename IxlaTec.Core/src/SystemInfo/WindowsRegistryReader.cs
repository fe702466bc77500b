using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;

namespace IxlaTec.Core.SystemInfo;

/// <summary>
/// Registry reader backed by <see cref="Registry"/>. Windows-only by nature
/// (development happens in WSL, so the compiler flags these suspicious calls).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRegistryReader : IRegistryReader
{
    /// <summary>
    /// Returns null when the key or the value is absent; a missing path is not an error here.
    /// </summary>
    public object? GetValue(RegistryHive hive, string keyPath, string valueName)
    {
        try
        {
            // Explicit 64-bit view: the server ships as a 64-bit process and
            // everything we read sits in the 64-bit registry hive.
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(keyPath);
            return key?.GetValue(valueName);
        }
        catch (SecurityException ex)
        {
            // Callers only need to handle UnauthorizedAccessException, whichever access failure
            // the registry raised.
            throw new UnauthorizedAccessException(ex.Message, ex);
        }
    }
}

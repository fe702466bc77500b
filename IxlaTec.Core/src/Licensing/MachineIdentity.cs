using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace IxlaTec.Core.Licensing;

/// <summary>The Machine ID a license is issued for, stable for this Windows installation.</summary>
public static class MachineIdentity
{
    /// <summary>Derived from the MachineGuid Windows keeps in the registry, e.g. "1A2B-3C4D-5E6F-7A8B".</summary>
    public static string Current()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        if (key?.GetValue("MachineGuid") is not string guid || guid.Trim().Length == 0)
            throw new InvalidOperationException("This computer's MachineGuid could not be read from the registry.");

        using var sha = SHA256.Create();
        var hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("NortaLor Remote|" + guid.Trim().ToLowerInvariant())), 0, 8)
            .Replace("-", "");
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }

    /// <summary>Two Machine IDs match whatever their case, dashes or spaces.</summary>
    public static bool Same(string a, string b) => Plain(a).Equals(Plain(b), StringComparison.OrdinalIgnoreCase);

    private static string Plain(string id) => new((id ?? "").Where(char.IsLetterOrDigit).ToArray());
}

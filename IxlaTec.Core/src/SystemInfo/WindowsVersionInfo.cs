using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace IxlaTec.Core.SystemInfo;

/// <summary>
/// Identity values of the running Windows installation: product, release,
/// build, edition and architecture.
/// </summary>
public sealed record WindowsVersionInfo(
    string ProductName,
    string DisplayVersion,
    string Build,
    string Edition,
    string Architecture)
{
    /// <summary>True for Windows Home SKUs (EditionID Core*) — needs Single-User mode.</summary>
    public bool IsHomeEdition => Edition.Contains("Core", StringComparison.OrdinalIgnoreCase)
        && !Edition.Contains("Server", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks the product name, unlike IsHomeEdition, which checks the edition ID.
    /// </summary>
    public bool IsServer => ProductName.Contains("Server", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: "Windows 11 Pro 23H2 (build 22631.4317, edition Professional, X64)".
    /// </summary>
    public override string ToString() => $"{ProductName} {DisplayVersion} (build {Build}, edition {Edition}, {Architecture})";

    /// <summary>Reads the values of this machine from HKLM\...\Windows NT\CurrentVersion.</summary>
    [SupportedOSPlatform("windows")]
    public static WindowsVersionInfo Current()
    {
        // A missing key leaves every value below at its fallback instead of throwing.
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var productName = key?.GetValue("ProductName") as string ?? "Windows";
        var build = key?.GetValue("CurrentBuildNumber") as string
            ?? Environment.OSVersion.Version.Build.ToString();
        // UBR is a DWORD and comes back as int; any other type is ignored, leaving build without a
        // revision.
        var revision = key?.GetValue("UBR") is int ubr ? $".{ubr}" : "";

        // Windows 11 still reports "Windows 10" as its product name; builds
        // from 22000 on are Windows 11.
        if (int.TryParse(build, out var buildNumber) && buildNumber >= 22000 && productName.StartsWith("Windows 10"))
        {
            // Only the prefix is swapped, so "Windows 10 Pro" becomes "Windows 11 Pro".
            productName = "Windows 11" + productName.Substring("Windows 10".Length);
        }

        // DisplayVersion is tried before ReleaseId, and the release is empty when neither exists.
        return new WindowsVersionInfo(
            productName,
            key?.GetValue("DisplayVersion") as string ?? key?.GetValue("ReleaseId") as string ?? "",
            build + revision,
            key?.GetValue("EditionID") as string ?? "",
            RuntimeInformation.OSArchitecture.ToString());
    }
}

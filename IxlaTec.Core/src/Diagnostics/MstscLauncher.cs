/*
 * Validates an .rdp file and starts the system mstsc.exe with it, returning the started process.
 */
using System.Diagnostics;
using System.IO;
using IxlaTec.Core.Rdp;

namespace IxlaTec.Core.Diagnostics;

/// <summary>Hand the .rdp file to Windows' own client. We never become a remote-desktop client.</summary>
public static class MstscLauncher
{
    public static string MstscPath => Path.Combine(Environment.SystemDirectory, "mstsc.exe");

    public static Process Launch(string rdpPath)
    {
        var errors = RdpFile.Load(rdpPath).Validate();
        // Validation runs before the client check, so bad settings are reported even when
        // mstsc.exe is absent.
        if (errors.Count > 0)
            throw new InvalidDataException("The connection settings are invalid: " + string.Join(" ", errors));
        if (!File.Exists(MstscPath))
            throw new FileNotFoundException("Windows Remote Desktop Connection (mstsc.exe) was not found.", MstscPath);

        // The path is quoted so that a name with spaces reaches mstsc as one argument.
        var psi = new ProcessStartInfo(MstscPath, "\"" + rdpPath + "\"") { UseShellExecute = false };
        return Process.Start(psi) ?? throw new InvalidOperationException("mstsc.exe did not start.");
    }
}

using System.Diagnostics;
using System.Text;

namespace IxlaTec.Core.Server;

/// <summary>
/// Runs a PowerShell script through <c>powershell.exe -EncodedCommand</c>: how the GUIs inspect and change
/// Remote Desktop Services from a .NET app without linking the Windows SDK bindings.
/// The command travels Base64-encoded, so quoting and newlines in a script survive untouched.
/// </summary>
public static class PowerShell
{
    public static (int Exit, string Stdout, string Stderr) Run(string script, TimeSpan timeout)
    {
        // -EncodedCommand expects Base64 of UTF-16LE, which is what Encoding.Unicode produces.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

        var psi = new ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            "-NoProfile -NonInteractive -EncodedCommand " + encoded)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        try
        {
            using var process = Process.Start(psi)!;
            // Both streams are read asynchronously before waiting, so a full output pipe cannot
            // block the child and cause a false timeout.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            if (!process.WaitForExit((int)timeout.TotalMilliseconds))
            {
                // Kill may throw if the process exited between the timeout and the call.
                try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
                return (-1, "", "Timed out.");
            }
            return (process.ExitCode, stdoutTask.Result, stderrTask.Result);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return (-1, "", ex.Message);
        }
    }
}

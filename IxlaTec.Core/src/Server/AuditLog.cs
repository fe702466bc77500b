using System;
using System.IO;

namespace IxlaTec.Core.Server;

/// <summary>
/// Records what an administrator changed.
/// <para>
/// One tab-separated line per change - time, account, action and outcome -
/// in a file under the machine's common application data folder, so there
/// is evidence of who changed the published apps.
/// </para>
/// </summary>
public sealed class AuditLog
{
    public string Path { get; }

    public AuditLog(string? path = null)
    {
        Path = path
            ?? System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "NortaLor Remote",
                "admin-audit.log");
    }

    /// <summary>
    /// Never throws: an unwritable log must not stop the publish it records.
    /// </summary>
    public void Write(string action, string outcome = "OK")
    {
        try
        {
            // The folder is created on every write, so a deleted log directory is recreated.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}\t{Environment.UserDomainName}\\{Environment.UserName}\t{Sanitize(action)}\t{Sanitize(outcome)}{Environment.NewLine}";
            File.AppendAllText(Path, line);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Tabs and line breaks become spaces so each change stays on one line with exactly four
    /// fields.
    /// </summary>
    static string Sanitize(string s) => s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
}

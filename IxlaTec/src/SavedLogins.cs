using System.ComponentModel;
using System.Diagnostics;
using IxlaTec.Core.Rdp;

namespace IxlaTec;

/// <summary>When Windows' saved login for a computer would get in the way of a connection.</summary>
internal static class SavedLoginPolicy
{
    /// <summary>
    /// The end of "Removed the saved login because ...", or null when the saved login may stay:
    /// the file asks for the password every time, or names another user than the saved one
    /// (the same rule as the details pane, <see cref="SameUser"/>).
    /// </summary>
    public static string? ReasonToForget(RdpFile file, string? savedUser)
    {
        if (savedUser is null) return null;
        if (file.AlwaysAskPassword) return "this connection asks for the password every time";
        return file.UserName is { } user && !SameUser(savedUser, user)
            ? $"it was for '{savedUser}', not '{user}'"
            : null;
    }

    /// <summary>
    /// A saved login with a domain or computer prefix still counts as the same user, e.g. a saved
    /// "PC\shop1" matches "shop1", but "PC\xshop1" does not.
    /// </summary>
    public static bool SameUser(string savedUser, string user) =>
        savedUser.Equals(user, StringComparison.OrdinalIgnoreCase)
        || savedUser.EndsWith("\\" + user, StringComparison.OrdinalIgnoreCase);
}

/// <summary>The logins mstsc saves, read and deleted with Windows' own cmdkey.exe (targets TERMSRV/&lt;host&gt;).</summary>
internal sealed class CmdKeySavedLoginStore : ISavedLoginStore
{
    private static string CmdKey => Path.Combine(Environment.SystemDirectory, "cmdkey.exe");

    public string? GetSavedUser(string host)
    {
        var (exit, output) = Run("/list:TERMSRV/" + host);
        // A stored login is listed with a "User: <name>" line; "* NONE *" lists none.
        return exit == 0
            ? output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("User:", StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Substring(5).Trim()).FirstOrDefault(u => u.Length > 0)
            : null;
    }

    public bool Forget(string host) => Run("/delete:TERMSRV/" + host).Exit == 0;

    private static (int Exit, string Output) Run(string argument)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(CmdKey, argument)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            })!;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
        catch (Win32Exception)
        {
            // Without cmdkey.exe no saved login can be seen or removed.
            return (-1, "");
        }
    }
}

namespace IxlaTec;

/// <summary>
/// What the launcher and the App Menu did for each user: one log per user under the machine's
/// common application data folder, for the administrator's "Open launcher logs".
/// </summary>
internal sealed class LauncherLog
{
    public string Directory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NortaLor Remote", "LauncherLogs");

    /// <summary>Never throws, like AuditLog: an unwritable log must not stop a program from opening.</summary>
    public void Write(string user, IEnumerable<string> lines)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            var name = new string(user.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            File.AppendAllLines(Path.Combine(Directory, name + ".log"), lines);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The drive letters of the customer's PC that this session can see (\\tsclient\&lt;letter&gt;).</summary>
    public static IReadOnlyList<char> VisibleClientDrives(Func<string, bool> exists)
    {
        var letters = new List<char>();
        for (var letter = 'A'; letter <= 'Z'; letter++)
        {
            if (exists($@"\\tsclient\{letter}")) letters.Add(letter);
        }
        return letters;
    }
}

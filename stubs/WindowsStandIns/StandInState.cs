// Stand-in state: the plain files in one folder that every Windows stand-in in stubs/ reads and
// changes (NORTALOR_STANDINS, default ~/.nortalor-standins). Used only off Windows.
namespace WindowsStandIns;

internal static class StandInState
{
    public static string Folder
    {
        get
        {
            var folder = Environment.GetEnvironmentVariable("NORTALOR_STANDINS");
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".nortalor-standins");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>The tab-separated rows of one state file; none while it does not exist.</summary>
    public static List<string[]> Read(string file)
    {
        var path = Path.Combine(Folder, file);
        if (!File.Exists(path))
            return new List<string[]>();
        return File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
            .Select(l => l.Split('\t')).ToList();
    }

    public static void Write(string file, IEnumerable<string[]> rows) =>
        File.WriteAllLines(Path.Combine(Folder, file), rows.Select(r => string.Join("\t", r)));
}

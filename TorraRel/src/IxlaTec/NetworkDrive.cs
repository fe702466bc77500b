using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace IxlaTec;

/// <summary>Drive letters mapped to folders, through Windows' networking API (mpr.dll).</summary>
internal static class NetworkDrive
{
    private const int ResourceTypeDisk = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int Scope;
        public int Type;
        public int DisplayType;
        public int Usage;
        public string? LocalName;
        public string? RemoteName;
        public string? Comment;
        public string? Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2W(ref NetResource resource, string? password, string? user, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2W(string name, int flags, bool force);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnectionW(string localName, StringBuilder remoteName, ref int length);

    /// <summary>Letters of the drives this session has: its own and the mapped ones.</summary>
    public static IReadOnlyList<char> UsedLetters() =>
        Environment.GetLogicalDrives().Where(d => d.Length >= 2 && d[1] == ':').Select(d => char.ToUpperInvariant(d[0]))
            .Concat(Enumerable.Range('A', 26).Select(l => (char)l).Where(l => MappedTo(l) is not null))
            .Distinct().ToList();

    /// <summary>The folder a letter is mapped to, or null when it is not a mapped drive.</summary>
    public static string? MappedTo(char letter)
    {
        var length = 1024;
        var remote = new StringBuilder(length);
        return WNetGetConnectionW(letter + ":", remote, ref length) == 0 ? remote.ToString() : null;
    }

    /// <summary>Maps <paramref name="letter"/> to <paramref name="folder"/>, replacing an earlier mapping of it.</summary>
    public static void Map(char letter, string folder)
    {
        var local = letter + ":";
        var current = MappedTo(letter);
        if (string.Equals(current, folder, StringComparison.OrdinalIgnoreCase)) return;
        if (current is not null && WNetCancelConnection2W(local, 0, true) is var cancelled and not 0)
            throw new Win32Exception(cancelled);
        var resource = new NetResource { Type = ResourceTypeDisk, LocalName = local, RemoteName = folder };
        var error = WNetAddConnection2W(ref resource, null, null, 0);
        if (error != 0) throw new Win32Exception(error);
    }
}

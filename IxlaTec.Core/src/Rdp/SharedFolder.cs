namespace IxlaTec.Core.Rdp;

/// <summary>
/// The customer's "NortaLor Remote Files" folder: on the customer's PC, one drive a connection
/// shares (<c>drivestoredirect</c>); inside the session on the server, that drive seen as
/// <c>\\tsclient\&lt;letter&gt;</c> and mapped to a drive letter.
/// </summary>
public static class SharedFolder
{
    private const string FolderName = "NortaLor Remote Files";

    /// <summary>Letters the server maps the folder to, in the order it tries them.</summary>
    private static readonly IReadOnlyList<char> Letters = new[] { 'X', 'Y', 'W', 'V', 'U', 'T' };

    /// <summary>The one drive the connection shares, or null when it shares none or several.</summary>
    public static char? SharedDrive(RdpFile file)
    {
        var drives = Drives(file);
        return drives.Count == 1 && drives[0].Length >= 2 && char.IsLetter(drives[0][0]) && drives[0][1] == ':'
            ? char.ToUpperInvariant(drives[0][0])
            : null;
    }

    /// <summary>True when the connection shares several drives, or all of them.</summary>
    public static bool SharesMoreThanOneDrive(RdpFile file)
    {
        var drives = Drives(file);
        return drives.Count > 1 || drives.Any(d => d == "*" || d.Equals("DynamicDrives", StringComparison.OrdinalIgnoreCase));
    }

    public static string ClientFolder(char drive) => $@"{char.ToUpperInvariant(drive)}:\{FolderName}";

    /// <summary>Shares exactly <paramref name="drive"/>, or no drive at all when it is null.</summary>
    public static void Apply(RdpFile file, char? drive)
    {
        if (drive is { } d) file.SetString("drivestoredirect", $@"{char.ToUpperInvariant(d)}:\;");
        else file.Remove("drivestoredirect");
    }

    /// <summary>Inside a session: the customer's folder on a drive their PC shares, or null.</summary>
    public static string? FindClientFolder(Func<string, bool> exists)
    {
        for (var letter = 'A'; letter <= 'Z'; letter++)
        {
            var folder = $@"\\tsclient\{letter}\{FolderName}";
            if (exists(folder)) return folder;
        }
        return null;
    }

    /// <summary>
    /// The first of X, Y, W, V, U, T that is free, or already mapped to the customer's folder
    /// (<paramref name="isOurs"/>); null when all are taken.
    /// </summary>
    public static char? ChooseLetter(IEnumerable<char> used, Func<char, bool> isOurs)
    {
        var taken = new HashSet<char>(used.Select(char.ToUpperInvariant));
        foreach (var letter in Letters)
        {
            if (!taken.Contains(letter) || isOurs(letter)) return letter;
        }
        return null;
    }

    private static List<string> Drives(RdpFile file) =>
        (file.GetString("drivestoredirect") ?? "").Split(';').Select(d => d.Trim()).Where(d => d.Length > 0).ToList();
}

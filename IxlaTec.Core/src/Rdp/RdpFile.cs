using System.Text;

namespace IxlaTec.Core.Rdp;

/// <summary>
/// A Remote Desktop connection file: one <c>name:type:value</c> setting a line, type i (number),
/// s (text) or b (binary). Names match without case; the order of the lines, and lines this class
/// does not understand, are kept as they are.
/// </summary>
public sealed class RdpFile
{
    private readonly List<string> _lines = new();

    /// <summary>mstsc writes UTF-16 LE with a byte order mark; files saved as UTF-8 are read too.</summary>
    public static RdpFile Load(string path)
    {
        var file = new RdpFile();
        // The byte order mark decides the encoding; without one the text is read as UTF-8.
        using var reader = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
        {
            if (line.Trim().Length > 0) file._lines.Add(line);
        }
        return file;
    }

    public void Save(string path) =>
        File.WriteAllText(path, string.Join("\r\n", _lines) + "\r\n", Encoding.Unicode);

    public string? GetString(string name) => Find(name) is { } i ? Split(_lines[i]).Value : null;

    public void SetString(string name, string value) => Set(name, "s", value);

    public void SetInt(string name, int value) => Set(name, "i", value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public void Remove(string name)
    {
        if (Find(name) is { } i) _lines.RemoveAt(i);
    }

    /// <summary>Readable problems that stop mstsc from connecting; empty when the file is usable.</summary>
    public IReadOnlyList<string> Validate()
    {
        var problems = new List<string>();
        var address = GetString("full address");
        if (string.IsNullOrWhiteSpace(address))
            problems.Add("The computer address (full address) is missing.");
        else if (!HostAddress.TryParse(address, out _, out var error))
            problems.Add("The computer address is not valid: " + error);
        return problems;
    }

    /// <summary><c>redirectprinters</c>: 1 true, 0 false, absent null.</summary>
    public bool? PrinterRedirectionSetting => GetInt("redirectprinters") is { } v ? v != 0 : null;

    /// <summary>What mstsc does: an absent setting means printers are redirected.</summary>
    public bool PrinterRedirectionEffective => PrinterRedirectionSetting ?? true;

    public bool IsRemoteApp => GetInt("remoteapplicationmode") == 1;

    public string? RemoteAppName => NonEmpty(GetString("remoteapplicationname")) ?? NonEmpty(GetString("remoteapplicationprogram"));

    public string? UserName => NonEmpty(GetString("username"));

    /// <summary><c>prompt for credentials:i:1</c>: the password is asked for every time.</summary>
    public bool AlwaysAskPassword => GetInt("prompt for credentials") == 1;

    /// <summary>The file for a report: CRLF lines, every password line left out, the user name hidden.</summary>
    public string ToRedactedString()
    {
        var sb = new StringBuilder();
        foreach (var line in _lines)
        {
            var (name, type, _) = Split(line);
            if (name.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            sb.Append(name.IndexOf("username", StringComparison.OrdinalIgnoreCase) >= 0 ? $"{name}:{type}:(hidden)" : line).Append("\r\n");
        }
        return sb.ToString();
    }

    private int? GetInt(string name) => int.TryParse(GetString(name), out var v) ? v : null;

    private void Set(string name, string type, string value)
    {
        var line = $"{name}:{type}:{value}";
        if (Find(name) is { } i) _lines[i] = line;
        else _lines.Add(line);
    }

    private int? Find(string name)
    {
        var i = _lines.FindIndex(l => Split(l).Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 ? i : null;
    }

    /// <summary>The value keeps any further colons, as in <c>full address:s:host:3390</c>.</summary>
    private static (string Name, string Type, string Value) Split(string line)
    {
        var parts = line.Split(new[] { ':' }, 3);
        return parts.Length == 3 ? (parts[0].Trim(), parts[1].Trim(), parts[2]) : (line.Trim(), "", "");
    }

    private static string? NonEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s!.Trim();
}

namespace IxlaTec.Core.Rdp;

/// <summary>The saved connections: one .rdp file each, named after the connection.</summary>
public sealed class ConnectionStore
{
    private static readonly char[] InvalidNameChars = "\\/:*?\"<>|".ToCharArray();

    private static readonly string[] DeviceNames =
        new[] { "CON", "PRN", "AUX", "NUL" }.Concat(Enumerable.Range(1, 9).SelectMany(i => new[] { "COM" + i, "LPT" + i })).ToArray();

    public ConnectionStore(string? root = null)
    {
        RootDirectory = root ?? Path.Combine(AppPaths.DataDirectory, "Connections");
    }

    public string RootDirectory { get; }

    /// <summary>The saved connection names, sorted.</summary>
    public IReadOnlyList<string> ListNames() =>
        Directory.Exists(RootDirectory)
            ? Directory.GetFiles(RootDirectory, "*.rdp").Select(Path.GetFileNameWithoutExtension)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()
            : Array.Empty<string>();

    public bool Exists(string name) => File.Exists(PathFor(name));

    public RdpFile Load(string name) => RdpFile.Load(PathFor(name));

    public void Save(string name, RdpFile file)
    {
        Directory.CreateDirectory(RootDirectory);
        file.Save(PathFor(name));
    }

    public void Delete(string name) => File.Delete(PathFor(name));

    /// <summary>Keeps a copy of an existing .rdp file under its own name without the extension.</summary>
    public string Import(string path)
    {
        var name = SafeName(Path.GetFileNameWithoutExtension(path));
        Save(name, RdpFile.Load(path));
        return name;
    }

    public string PathFor(string name) => Path.Combine(RootDirectory, SafeName(name) + ".rdp");

    /// <summary>
    /// The stored form of a typed name: trimmed, with the characters a file name cannot hold
    /// replaced by '_'. A name that cannot be stored throws <see cref="ArgumentException"/> with a
    /// message for the person.
    /// </summary>
    public static string SafeName(string name)
    {
        var safe = new string((name ?? "").Trim().Select(c => InvalidNameChars.Contains(c) || char.IsControl(c) ? '_' : c).ToArray())
            .TrimEnd('.', ' ');
        if (safe.Length == 0)
            throw new ArgumentException("Enter a name for this connection.");
        if (safe.Length > 100)
            throw new ArgumentException("The name is too long: use at most 100 characters.");
        if (DeviceNames.Contains(safe.Split('.')[0].Trim(), StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException($"'{safe}' is a name Windows keeps for devices. Choose another name.");
        return safe;
    }

    /// <summary>A new connection to <paramref name="address"/>; printer redirection is left to the Windows default.</summary>
    public static RdpFile CreateNew(HostAddress address)
    {
        var file = new RdpFile();
        file.SetString("full address", address.ToString());
        return file;
    }
}

/*
 * Keeps one host-check JSON file per connection under HostChecks in the data directory, named
 * through SafeName. Load returns null for a null connection, a missing file or any read or parse
 * error. Save does nothing for a null connection.
 */
using System;
using System.IO;
using IxlaTec.Core.Diagnostics;
using IxlaTec.Core.Rdp;

namespace IxlaTec;

static class RemoteCheckStore
{
    static string? PathFor(string? connection)
    {
        return connection == null
            ? null
            : Path.Combine(AppPaths.DataDirectory, "HostChecks", ConnectionStore.SafeName(connection) + ".json");
    }

    public static HostSnapshot? Load(string? connection)
    {
        try
        {
            var path = PathFor(connection);
            return path != null && File.Exists(path) ? HostSnapshotJson.Deserialize(File.ReadAllText(path)) : null;
        }
        catch (Exception) { return null; }
    }

    public static void Save(string? connection, string json)
    {
        var path = PathFor(connection);
        if (path == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
    }
}

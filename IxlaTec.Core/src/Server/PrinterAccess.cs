using System.Diagnostics.Eventing.Reader;
using System.Text.Json;

namespace IxlaTec.Core.Server;

/// <summary>
/// Printer-centric host permissions, driven through the stock PrintManagement cmdlets
/// (<c>Get-Printer</c> / <c>Set-Printer</c>): blocking keeps the printer's own security
/// descriptor and adds exactly one deny ACE for Remote Desktop Users.
/// </summary>
public static class PrinterAccess
{
    /// <summary>
    /// The deny ACE for Remote Desktop Users (well-known SID S-1-5-32-555, so it resolves
    /// the same on every locale).
    /// </summary>
    public const string DenyRemoteUsersAce = "(D;;SW;;;S-1-5-32-555)";

    /// <summary>Whether this printer's security descriptor already carries the deny ACE.</summary>
    public static bool IsBlocked(string sddl) =>
        sddl.Contains(DenyRemoteUsersAce, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the security descriptor with the deny ACE inserted FIRST in its DACL
    /// (deny only wins when it precedes the allow), preserving every existing ACE.
    /// </summary>
    public static string Block(string sddl)
    {
        // If the deny ACE is already there, the descriptor is returned unchanged, so blocking
        // twice never adds a second copy.
        if (IsBlocked(sddl)) return sddl;
        var at = sddl.IndexOf("D:", StringComparison.Ordinal);
        if (at < 0) throw new FormatException("The printer's permissions have no access list (DACL); not changed.");
        // Flags directly after "D:" (letters such as P or AI) are skipped, so the ACE goes in
        // before the first existing ACE. For example, "D:PAI(A;;...)" becomes "D:PAI" + deny ACE +
        // "(A;;...)".
        var i = at + 2;
        while (i < sddl.Length && char.IsLetter(sddl[i])) i++;
        return sddl.Insert(i, DenyRemoteUsersAce);
    }

    /// <summary>
    /// Every occurrence of the deny ACE is removed; other ACEs are left as they are.
    /// </summary>
    public static string Allow(string sddl) =>
        sddl.Replace(DenyRemoteUsersAce, "", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lists the host printers shown on the Users tab, leaving out redirected client
    /// printers (<c>TS###</c> ports).
    /// </summary>
    public static IReadOnlyList<HostPrinter> ListHostPrinters()
    {
        // Client printers on TS-numbered ports are filtered out here, so only host printers are
        // listed and changed.
        var (code, stdout, _) = PowerShell.Run(
            "Get-Printer -Full | Where-Object { $_.PortName -notmatch '^TS\\d+$' } | " +
            "ForEach-Object { [ordered]@{ Name = $_.Name; Port = $_.PortName; Driver = $_.DriverName; Sddl = [string]$_.PermissionSDDL } } | " +
            "ConvertTo-Json -Compress",
            TimeSpan.FromSeconds(60));
        // A non-zero exit or empty output gives an empty list; ConvertTo-Json writes nothing when
        // no printer passes the filter.
        return code == 0 && !string.IsNullOrWhiteSpace(stdout) ? ParsePrinters(stdout.Trim()) : Array.Empty<HostPrinter>();
    }

    internal static IReadOnlyList<HostPrinter> ParsePrinters(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // ConvertTo-Json emits a bare object (not an array) when only one printer exists.
        var items = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().ToList()
            : new List<JsonElement> { doc.RootElement };
        // Name is required and throws if it is absent; the other fields fall back to "". Entries
        // with an empty name are dropped.
        return items.Select(e => new HostPrinter(
                (e.GetProperty("Name").GetString() ?? ""),
                e.TryGetProperty("Port", out var p) ? p.GetString() ?? "" : "",
                e.TryGetProperty("Driver", out var d) ? d.GetString() ?? "" : "",
                e.TryGetProperty("Sddl", out var s) ? s.GetString() ?? "" : ""))
            .Where(p => p.Name.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Blocks or allows Remote Desktop Users on the given host printers by writing the
    /// deny ACE via Set-Printer. Returns one result line per printer.
    /// </summary>
    public static IReadOnlyList<string> SetRemoteUsersBlocked(IEnumerable<HostPrinter> printers, bool blocked)
    {
        var results = new List<string>();
        foreach (var p in printers)
        {
            string sddl;
            // A descriptor without a DACL is reported for that printer only, and the loop goes on
            // with the rest.
            try { sddl = blocked ? Block(p.PermissionSddl) : Allow(p.PermissionSddl); }
            catch (FormatException e) { results.Add($"{p.Name}: {e.Message}"); continue; }
            // If nothing would change, Set-Printer is not called at all.
            if (sddl == p.PermissionSddl) { results.Add($"{p.Name}: already {(blocked ? "blocked" : "allowed")}"); continue; }

            // Both arguments go through Quote, so printer names and SDDL with quotes stay a single
            // PowerShell literal.
            var set = PowerShell.Run($"Set-Printer -Name {Quote(p.Name)} -PermissionSDDL {Quote(sddl)} -ErrorAction Stop",
                                     TimeSpan.FromSeconds(60));
            results.Add(set.Exit == 0
                ? $"{p.Name}: {(blocked ? "blocked for remote users" : "allowed for remote users")}"
                : $"{p.Name}: FAILED - {set.Stderr.Trim()}");
        }
        return results;
    }

    /// <summary>
    /// PowerShell also treats typographic single quotes as quote marks, so each one is doubled like
    /// an ASCII quote.
    /// </summary>
    internal static string Quote(string value) =>
        "'" + value.Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
                   .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B") + "'";

    /// <summary>
    /// Human view of the TerminalServices-Printers admin log: which printer on a user's own
    /// PC the RD client could not bring into its RDP session (Event 1111), how many times,
    /// and when.
    /// </summary>
    public static IReadOnlyList<FailedClientPrinter> ReadFailedClientPrinters(int days = 7)
    {
        var events = new List<(string Driver, string Printer, DateTime When)>();
        try
        {
            // timediff compares in milliseconds, so 7 days gives 604,800,000.
            var ticks = (long)TimeSpan.FromDays(days).TotalMilliseconds;
            var query = new EventLogQuery(
                "Microsoft-Windows-TerminalServices-Printers/Admin",
                PathType.LogName,
                $"*[System[EventID=1111 and TimeCreated[timediff(@SystemTime) <= {ticks}]]]");
            using var reader = new EventLogReader(query);
            for (var rec = reader.ReadEvent(); rec != null; rec = reader.ReadEvent())
            {
                using (rec)
                {
                    // Events with fewer than two properties are skipped; a missing time becomes
                    // DateTime.MinValue, which sorts last.
                    if (rec.Properties.Count >= 2)
                        events.Add((rec.Properties[0].Value?.ToString() ?? "",
                                    rec.Properties[1].Value?.ToString() ?? "",
                                    rec.TimeCreated ?? DateTime.MinValue));
                }
            }
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            // No log, no service, or not elevated: there is simply nothing to list.
        }
        // Summarize still runs when the log could not be read, and returns an empty list.
        return Summarize(events);
    }

    /// <summary>
    /// Groups raw Event 1111 rows (driver, printer, time) into one row per printer and driver,
    /// counting events and keeping the latest time. Virtual printers (OneNote/PDF/XPS/AnyDesk)
    /// are flagged rather than hidden; ordering puts user printers first, most recent first,
    /// with the flagged virtual ones last.
    /// </summary>
    internal static IReadOnlyList<FailedClientPrinter> Summarize(IEnumerable<(string Driver, string Printer, DateTime When)> events) =>
        events
            .GroupBy(e => (Printer: e.Printer.ToLowerInvariant(), Driver: e.Driver.ToLowerInvariant()))
            .Select(g => new FailedClientPrinter(g.First().Printer, g.First().Driver, g.Count(), g.Max(e => e.When)))
            .OrderBy(f => f.IsVirtual)
            .ThenByDescending(f => f.Last)
            .ToList();
}

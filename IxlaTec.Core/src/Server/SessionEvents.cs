using System.Diagnostics.Eventing.Reader;

namespace IxlaTec.Core.Server;

/// <summary>
/// One logon, reconnect or disconnect read from the Remote Desktop Services event log.
/// </summary>
public sealed record SessionEvent(
    DateTime Time,
    int EventId,
    string User,
    int SessionId,
    string Address,
    int? Reason);

/// <summary>
/// Probable evidence of a shared account: one user seen from several addresses whose
/// sessions were taken over by a new connection. It names a probability, not a fact.
/// </summary>
public sealed record SharedAccountFinding(
    string User,
    IReadOnlyList<string> Places,
    int TakeOvers,
    DateTime LastSeen);

public static class SessionEvents
{
    public const string LogName =
        "Microsoft-Windows-TerminalServices-LocalSessionManager/Operational";

    private const int LogonEvent = 21;
    private const int ReconnectEvent = 25;
    private const int DisconnectReasonEvent = 40;

    /// <summary>The new connection displaced the old one with no sign-out, which is the takeover.</summary>
    private const int ReasonReplaced = 5;

    public static IReadOnlyList<SessionEvent> Read(int days = 7)
    {
        var found = new List<SessionEvent>();
        try
        {
            // The age filter is in milliseconds; the default of 7 days gives 604800000.
            var query = new EventLogQuery(LogName,
                PathType.LogName,
                $@"*[System[(EventID={LogonEvent} or EventID={ReconnectEvent} or EventID={DisconnectReasonEvent}) and TimeCreated[timediff(@SystemTime) <= {(long)TimeSpan.FromDays(days).TotalMilliseconds}]]]");

            using var reader = new EventLogReader(query);
            for (EventRecord? record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
            {
                using (record)
                {
                    var d = record.Properties;
                    // A record with no timestamp sorts first in FindSharedAccounts.
                    var time = record.TimeCreated ?? DateTime.MinValue;
                    // Disconnect reason records hold the session id first and the reason second,
                    // with no user or address, so they are stored with empty strings.
                    if (record.Id == DisconnectReasonEvent && d.Count >= 2)
                    {
                        found.Add(new SessionEvent(time, record.Id, "", ToInt(d[0].Value), "", ToInt(d[1].Value)));
                        continue;
                    }
                    // Logon and reconnect records need user, session id and address; shorter
                    // records are skipped.
                    if (d.Count < 3) continue;
                    found.Add(new SessionEvent(time, record.Id,
                        d[0].Value?.ToString() ?? "", ToInt(d[1].Value), d[2].Value?.ToString() ?? "", null));
                }
            }
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            // The log may be absent or unreadable without rights; what was read so far is returned.
        }
        return found;
    }

    /// <summary>
    /// Groups a read into findings. Kept apart so the logic is tested against made-up
    /// records rather than needing a log of real logons.
    /// </summary>
    public static IReadOnlyList<SharedAccountFinding> FindSharedAccounts(IEnumerable<SessionEvent> events)
    {
        var ordered = events.OrderBy(e => e.Time).ToList();
        // Takeovers are counted per session id, and session ids are reused over time, so a count
        // may include another user's session with the same id within the window.
        var replacedSessions = ordered
            .Where(e => e.EventId == DisconnectReasonEvent && e.Reason == ReasonReplaced)
            .GroupBy(e => e.SessionId)
            .ToDictionary(g => g.Key, g => g.Count());

        return ordered
            .Where(e => (e.EventId == LogonEvent || e.EventId == ReconnectEvent) && e.User.Length > 0)
            .GroupBy(e => e.User, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var places = g.Select(e => e.Address).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var takeOvers = g.Select(e => e.SessionId).Distinct()
                    .Sum(id => replacedSessions.GetValueOrDefault(id));
                return new SharedAccountFinding(g.Key, places, takeOvers, g.Max(e => e.Time));
            })
            .Where(f => f.Places.Count > 1 && f.TakeOvers > 0)
            .OrderByDescending(f => f.LastSeen)
            .ToList();
    }

    /// <summary>
    /// Any value that cannot be read as a number becomes -1. Wider values are truncated by the
    /// cast.
    /// </summary>
    private static int ToInt(object? value) => value switch
    {
        int i => i,
        uint u => (int)u,
        long l => (int)l,
        _ => int.TryParse(value?.ToString(), out var p) ? p : -1,
    };
}

// Stand-in for System.Diagnostics.Eventing.Reader off Windows: a log's events are the rows of
// events/<log name, '/' as '_'>.txt in the stand-ins' state folder (local time yyyy-MM-dd HH:mm:ss,
// event id, then the event's properties). The query's EventID list and timediff window are applied.
using System.Globalization;
using System.Text.RegularExpressions;
using WindowsStandIns;

namespace System.Diagnostics.Eventing.Reader;

public enum PathType
{
    LogName = 1,
}

public class EventLogException : Exception
{
    public EventLogException(string message) : base(message) { }
}

public class EventLogQuery
{
    public EventLogQuery(string path, PathType pathType, string query)
    {
        Path = path;
        Query = query;
    }

    internal string Path { get; }

    internal string Query { get; }
}

public sealed class EventProperty
{
    internal EventProperty(object value) => Value = value;

    public object Value { get; }
}

public class EventRecord : IDisposable
{
    internal EventRecord(int id, DateTime time, IList<EventProperty> properties)
    {
        Id = id;
        TimeCreated = time;
        Properties = properties;
    }

    public int Id { get; }

    public DateTime? TimeCreated { get; }

    public IList<EventProperty> Properties { get; }

    public void Dispose() { }
}

public class EventLogReader : IDisposable
{
    private readonly Queue<EventRecord> _events;

    public EventLogReader(EventLogQuery query)
    {
        // Only EventID=n terms and a timediff bound are read from the query, and an event matching
        // any listed id passes; Windows applies every condition in the query.
        var ids = Regex.Matches(query.Query, @"EventID=(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
        var window = Regex.Match(query.Query, @"timediff\(@SystemTime\)\s*<=\s*(\d+)");
        var since = window.Success ? DateTime.Now - TimeSpan.FromMilliseconds(long.Parse(window.Groups[1].Value)) : DateTime.MinValue;
        // A log with no state file gives no events here, whereas Windows throws for a log that
        // does not exist.
        var file = System.IO.Path.Combine("events", query.Path.Replace('/', '_') + ".txt");
        _events = new Queue<EventRecord>(StandInState.Read(file)
            .Where(r => r.Length >= 2)
            .Select(r => new EventRecord(int.Parse(r[1]), DateTime.ParseExact(r[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                r.Skip(2).Select(v => new EventProperty(v)).ToList()))
            .Where(e => (ids.Count == 0 || ids.Contains(e.Id)) && e.TimeCreated >= since));
    }

    public EventRecord? ReadEvent() => _events.Count > 0 ? _events.Dequeue() : null;

    public void Dispose() { }
}

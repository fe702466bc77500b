using System.Diagnostics;

namespace IxlaTec;

/// <summary>
/// Remember which connections this program has open, so the screen can say "Open" next to them.
/// </summary>
internal sealed class SessionTracker
{
    /// <summary>
    /// Keys ignore case so that names differing only in letter case count as the same connection.
    /// </summary>
    private readonly Dictionary<string, Process> _running = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Raised when a tracked connection starts or closes.</summary>
    public event Action? Changed;

    /// <summary>Remember that <paramref name="process"/> is <paramref name="name"/>'s connection.</summary>
    public void Track(string name, Process process)
    {
        // Without this the Exited event is never raised and the entry would stay marked as
        // running.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) =>
        {
            lock (_running)
            {
                // Only this process's own entry goes: a newer one tracked under the name stays.
                if (_running.TryGetValue(name, out var current) && current == process)
                {
                    _running.Remove(name);
                }
            }

            // Raised outside the lock and on the thread that reports the exit, so handlers must
            // marshal to the UI themselves.
            Changed?.Invoke();
        };

        lock (_running)
        {
            _running[name] = process;
        }

        Changed?.Invoke();
    }

    /// <summary>Whether this program's own connection called <paramref name="name"/> is still open.</summary>
    public bool IsRunning(string name)
    {
        if (name is null)
        {
            return false;
        }

        lock (_running)
        {
            // HasExited is also checked because Exited may not have run yet when a process has
            // just ended.
            return _running.TryGetValue(name, out var process) && !process.HasExited;
        }
    }
}

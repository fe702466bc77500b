using System.Text;
using IxlaTec.Core.Network;
using IxlaTec.Core.Printing;
using IxlaTec.Core.Rdp;
using IxlaTec.Core.SystemInfo;

namespace IxlaTec.Core.Diagnostics;

/// <summary>
/// One thing worth telling the operator, in enough depth to act on without a follow-up: what we
/// saw, how sure we are, and what to do.
/// </summary>
public sealed record Finding
{
    public required Severity Severity { get; init; }
    public required FindingScope Scope { get; init; }
    public required string Title { get; init; }

    public string Detail { get; init; } = "";

    /// <summary>
    /// Defaults to true, so a finding counts as confirmed unless its creator explicitly marks it as
    /// a suspicion.
    /// </summary>
    public bool Confirmed { get; init; } = true;

    public IReadOnlyList<string> PossibleCauses { get; init; } = [];
    public IReadOnlyList<string> Actions { get; init; } = [];

    public string Code { get; init; } = "";
}

/// <summary>
/// Everything one diagnose pass looked at, immutable so a half-finished pass can never be shown.
/// </summary>
public sealed record ClientSnapshot
{
    /// <summary>
    /// The version and timestamp are fixed when the snapshot is built, not read again later.
    /// </summary>
    public string AppVersion { get; init; } = AppInfo.Version;
    public DateTimeOffset TakenAt { get; init; } = DateTimeOffset.Now;

    public WindowsVersionInfo? Windows { get; init; }

    public ServiceStatus? Spooler { get; init; }

    public IReadOnlyList<LocalPrinter> Printers { get; init; } = [];
    /// <summary>
    /// Carries the printer enumeration error; Printers then stays an empty list.
    /// </summary>
    public string? PrinterError { get; init; }
    public string? ConnectionName { get; init; }
    public RdpFile? Rdp { get; init; }
    public string? RdpLoadError { get; init; }
    /// <summary>
    /// Defaults to true, so a snapshot that never probed for mstsc still reads as available.
    /// </summary>
    public bool MstscAvailable { get; init; } = true;

    public bool SessionRunning { get; init; }

    public ReachabilityResult? Reachability { get; init; }
    public TailscaleStatus? Tailscale { get; init; }
    public HostSnapshot? Remote { get; init; }

    /// <summary>The host address parsed from the connection file's "full address" setting.</summary>
    public HostAddress? Address => Rdp?.GetString("full address") is { } raw
        && HostAddress.TryParse(raw, out HostAddress? parsed, out _) ? parsed : null;

    /// <summary>
    /// Leaves out virtual printers and printers redirected from a remote desktop session, so only
    /// devices attached to this machine are counted.
    /// </summary>
    public IEnumerable<LocalPrinter> PhysicalPrinters
        => Printers.Where(p => p.Category != PrinterCategory.Virtual
                            && p.Connection != PrinterConnection.RemoteDesktopRedirected);
}

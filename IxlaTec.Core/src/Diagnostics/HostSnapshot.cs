using IxlaTec.Core.Policy;
using IxlaTec.Core.Printing;
using IxlaTec.Core.SystemInfo;

namespace IxlaTec.Core.Diagnostics;

/// <summary>Printer and system facts gathered on the *remote* computer.</summary>
/// <remarks>
/// Only code running inside the RDP session can see the session's printers. The customer's PC cannot.
/// </remarks>
public sealed record HostSnapshot
{
    /// <summary>Version of the helper that produced this snapshot.</summary>
    public string AppVersion { get; init; } = AppInfo.Version;

    /// <summary>When the remote computer was inspected.</summary>
    public DateTimeOffset TakenAt { get; init; } = DateTimeOffset.Now;

    /// <summary>Computer name. NEVER the Windows user account.</summary>
    public string ComputerLabel { get; init; } = "";

    /// <summary>
    /// Null when the Windows version could not be read; the report then prints "unknown".
    /// </summary>
    public WindowsVersionInfo? Windows { get; init; }

    /// <summary>True when the helper is running inside the RDP session itself.</summary>
    public bool InRemoteSession { get; init; }

    /// <summary>
    /// Shown in quotes next to the in-session flag, so an empty name still prints as ''.
    /// </summary>
    public string SessionName { get; init; } = "";

    /// <summary>
    /// Each service is null when its state could not be read; the report prints "unknown" rather
    /// than guessing.
    /// </summary>
    public ServiceStatus? Spooler { get; init; }
    public ServiceStatus? RemoteDesktopService { get; init; }
    public ServiceStatus? PortRedirectorService { get; init; }

    /// <summary>Printer-redirection policy values read on the remote computer.</summary>
    public PrinterRedirectionPolicy? Policy { get; init; }

    /// <summary>
    /// Empty both when discovery found nothing and when it failed; check PrinterError to tell
    /// which.
    /// </summary>
    public IReadOnlyList<LocalPrinter> Printers { get; init; } = Array.Empty<LocalPrinter>();

    /// <summary>Reason printer discovery failed on the remote computer, if it did.</summary>
    public string? PrinterError { get; init; }

    /// <summary>termsrv.dll file version.</summary>
    public string? TermsrvVersion { get; init; }

    /// <summary>
    /// Whether RDP Wrapper's loaded ini supports this <c>termsrv.dll</c> build. Null when unknown.
    /// </summary>
    public bool? RdpWrapIniSupportsTermsrv { get; init; }

    /// <summary>
    /// When null the RDP Wrapper line is left out of the report entirely, even if the support flag
    /// is set.
    /// </summary>
    public string? RdpWrapIniPath { get; init; }

    /// <summary>
    /// Recomputed on every read by filtering Printers; nothing is cached.
    /// </summary>
    public IEnumerable<LocalPrinter> RedirectedPrinters =>
        Printers.Where(p => p.Connection == PrinterConnection.RemoteDesktopRedirected);
}

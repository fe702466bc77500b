/*
 * Builds an ordered list of Finding records from a ClientSnapshot and, when present, the
 * HostSnapshot taken inside the remote session. Evaluate runs the client checks in a fixed order:
 * local printers, then the connection file, then the network. It then either adds one "remote not
 * checked" note or runs the host checks followed by a per-printer comparison of client and host.
 * EvaluateHostOnly runs only the host checks. Every private evaluator appends to one shared list,
 * and several return early once a read error makes the checks after it meaningless.
 */
using System.Linq;
using IxlaTec.Core.Policy;
using IxlaTec.Core.Printing;
using IxlaTec.Core.SystemInfo;

#pragma warning disable S2970 // suggestion inspections

namespace IxlaTec.Core.Diagnostics;

/// <summary>
/// Turns raw snapshots into plain-language findings.
/// </summary>
/// <remarks>
/// <para>
/// This class must never tell an operator a printer or redirection problem is "confirmed" unless
/// the evidence says so. Findings are marked unconfirmed when they are only inferences, for
/// example when the client-side printer count differs from the remote count (a remote administrator
/// policy chooses which printers are redirected, so the counts are not expected to be equal).
/// </para>
/// </remarks>
public static class DiagnosticEngine
{
    /// <summary>
    /// Never returns an empty list: EvaluateConnection always adds at least one finding (no
    /// connection, unreadable file, or one of the three redirection cases), and the remote branch
    /// adds at least one more.
    /// </summary>
    public static IReadOnlyList<Finding> Evaluate(ClientSnapshot s)
    {
        // One mutable list is passed to every evaluator, so findings accumulate in call order
        // until the final sort.
        var findings = new List<Finding>();

        // The three client evaluators run unconditionally and in this order. Order only matters
        // for findings of equal severity, because the final sort is stable.
        EvaluateLocal(s, findings);
        EvaluateConnection(s, findings);
        EvaluateNetwork(s, findings);

        // A null Remote means no host check result is available. The code reports that the remote
        // side is unverified instead of inferring anything about it.
        if (s.Remote is null)
        {
            findings.Add(new Finding
            {
                Code = "REMOTE_NOT_CHECKED",
                Severity = Severity.Info,
                Scope = FindingScope.RemoteComputer,
                Title = "Remote computer not checked",
                Detail = "This PC cannot see inside the remote computer. Whether printers actually appear there, and whether the remote administrator allows printer redirection, has NOT been verified.",
                Actions =
                [
                    "Connect, then click 'Check printers' in the NortaLor Apps menu (or run 'NortaLor Remote Server Host Check' inside the remote session).",
                    "Copy the IxlaTec_HostCheck.json it creates back to this PC and click 'Import remote check'."
                ],
            });
        }
        else
        {
            // Host findings are added before the comparison, so HOST_NO_REDIRECTED and the policy
            // findings precede any PRINTER_NOT_REDIRECTED entry of the same severity.
            EvaluateHost(s.Remote, findings);
            CompareClientAndHost(s, s.Remote, findings);
        }

        // LINQ OrderByDescending is stable, so findings with the same Severity keep their
        // insertion order. For example, a local spooler Problem stays ahead of an RDP_PRINTERS_OFF
        // Problem. Higher Severity enum values come first.
        return findings.OrderByDescending(x => x.Severity).ToList();
    }

    /// <summary>
    /// Used where only a host snapshot exists. Neither the REMOTE_NOT_CHECKED note nor the
    /// client/host comparison is produced. The list is never empty, because EvaluateHost always
    /// adds either the not-in-session warning, a printer-list error, or a redirected-printer
    /// result.
    /// </summary>
    public static IReadOnlyList<Finding> EvaluateHostOnly(HostSnapshot h)
    {
        // A fresh list, sorted the same way as Evaluate's result before it is returned.
        var findings = new List<Finding>();
        EvaluateHost(h, findings);
        return findings.OrderByDescending(x => x.Severity).ToList();
    }

    /// <summary>
    /// Checks the spooler state, then the printer list, then per-printer driver and status
    /// problems, then per-category advice. An unreadable printer list stops the method after the
    /// spooler check.
    /// </summary>
    private static void EvaluateLocal(ClientSnapshot s, List<Finding> f)
    {
        var spooler = s.Spooler;
        // A null Spooler means its state is unknown, and nothing is reported. Only a spooler known
        // to be stopped produces a finding.
        if (spooler is not null && !spooler.IsRunning)
        {
            f.Add(new Finding
            {
                Code = "LOCAL_SPOOLER_STOPPED",
                Severity = Severity.Problem,
                Scope = FindingScope.ThisPc,
                Title = "Print Spooler is not running on this PC",
                Detail = $"{spooler}. Without the spooler, Windows cannot list or share any printer, so nothing can be redirected.",
                Actions =
                [
                    "Open Services (services.msc), start 'Print Spooler' and set Startup type to Automatic (administrator rights needed).",
                    "If it stops again by itself, a faulty printer driver is usually the cause; contact Pribedex Marketing support with this report."
                ],
            });
        }

        // A printer enumeration error makes every later printer check meaningless, so it gets its
        // own finding and the method ends.
        if (s.PrinterError is not null)
        {
            f.Add(new Finding
            {
                Code = "LOCAL_PRINTERS_UNREADABLE",
                Severity = Severity.Problem,
                Scope = FindingScope.ThisPc,
                Title = "Could not list printers on this PC",
                Detail = s.PrinterError,
                Actions = ["Check that the Print Spooler service is running, then click Refresh printers."],
            });
            // This return also suppresses the no-printer finding, which would otherwise be a
            // misleading second diagnosis of the same failure.
            return;
        }

        // PhysicalPrinters is read once into a list, which is then reused for the count, the
        // summary, the per-printer loop and both category checks.
        var physical = s.PhysicalPrinters.ToList();
        // An empty physical list still distinguishes two cases in Detail. If Printers is also
        // empty, Windows reported nothing. If, for example, Printers holds two entries and neither
        // is physical, both names are listed.
        if (physical.Count == 0)
        {
            f.Add(new Finding
            {
                Code = "LOCAL_NO_PRINTER",
                Severity = Severity.Problem,
                Scope = FindingScope.ThisPc,
                Title = "No physical printer is installed on this PC",
                Detail = s.Printers.Count == 0
                    ? "Windows reports no printers at all."
                    : "Only virtual printers were found (" + string.Join(", ", s.Printers.Select(p => p.Name)) + "). Remote Desktop can only redirect printers installed here.",
                Actions =
                [
                    "Connect the printer and install its driver on THIS PC (the customer PC) first.",
                    "Print a Windows test page locally. If it does not print here, it will not print from the remote computer either."
                ],
            });
        }
        else
        {
            // The Ok summary counts physical printers only, e.g. "2 printer(s) installed on this
            // PC". Detail shows each one as name [connection, category] separated by semicolons.
            f.Add(new Finding
            {
                Code = "LOCAL_PRINTERS_FOUND",
                Severity = Severity.Ok,
                Scope = FindingScope.ThisPc,
                Title = $"{physical.Count} printer(s) installed on this PC",
                Detail = string.Join("; ", physical.Select(p => $"{p.Name} [{p.Connection}, {p.Category}]")),
            });
        }

        foreach (var p in physical)
        {
            // DriverWarning returns null when it has nothing to say about the printer's driver, so
            // only non-null text becomes a finding.
            var warning = PrinterClassifier.DriverWarning(p);
            if (warning is not null)
            {
                // The same warning text is raised from Warning to Problem when the printer has no
                // driver at all.
                f.Add(new Finding
                {
                    Code = "LOCAL_DRIVER_WARNING",
                    Severity = p.HasDriver ? Severity.Warning : Severity.Problem,
                    Scope = FindingScope.ThisPc,
                    Title = $"Driver issue: {p.Name}",
                    Detail = $"Driver: '{p.DriverName}'. {warning}",
                    Actions = ["Install the manufacturer's signed Windows driver for this model from the manufacturer's official website, then reconnect."],
                });
            }

            // The status check is independent of the driver check, so one printer can yield both a
            // driver finding and a status finding.
            if (p.HasProblemStatus)
            {
                f.Add(new Finding
                {
                    Code = "LOCAL_PRINTER_STATUS",
                    Severity = Severity.Warning,
                    Scope = FindingScope.ThisPc,
                    Title = $"Printer reports a problem: {p.Name}",
                    Detail = $"Windows status: {p.StatusText}. Queued jobs: {p.QueuedJobs}. (USB printers do not always report their true state.)",
                    Actions =
                    [
                        "Check power, cable and paper, and clear stuck jobs in the printer queue.",
                        "If 'Use Printer Offline' is ticked in the printer queue window, untick it."
                    ],
                });
            }
        }

        // Category specific advice, shown once when the category is present.
        if (physical.Any(p => p.Category == PrinterCategory.ThermalReceipt))
        {
            // Any() makes the advice appear once per category, however many thermal receipt
            // printers are installed.
            f.Add(new Finding
            {
                Code = "ADVICE_THERMAL",
                Severity = Severity.Info,
                Scope = FindingScope.ThisPc,
                Title = "Thermal receipt printer detected",
                Detail = "Receipt printers usually work through Remote Desktop Easy Print when the billing software prints in normal Windows (graphics) mode. Paper width (e.g. 80 mm / 72 mm printable for 3-inch) must be set in the printer's preferences on this PC and in the billing software's print format.",
                Actions =
                [
                    "Set the 80 mm (3-inch) or 58 mm paper size in Printing Preferences on THIS PC before connecting.",
                    "If the software sends raw ESC/POS commands (DOS/'Direct' printing mode), Easy Print cannot carry them; see the troubleshooting guide, section 'Raw printing'."
                ],
            });
        }

        // A PC with both a receipt printer and a label printer gets both advice findings.
        if (physical.Any(p => p.Category == PrinterCategory.BarcodeLabel))
        {
            f.Add(new Finding
            {
                Code = "ADVICE_LABEL",
                Severity = Severity.Info,
                Scope = FindingScope.ThisPc,
                Title = "Barcode/label printer detected",
                Detail = "Label printers often rely on printer-language commands (TSPL, ZPL, EPL) or exact label sizes. Easy Print converts output to graphics, which works for simple labels but may lose speed, darkness settings, or raw-command printing.",
                Actions =
                [
                    "Define the exact label stock size in the driver preferences on THIS PC.",
                    "For raw-command printing, the same manufacturer driver must be installed on the remote computer and the administrator may need to set Easy Print to 'second' (policy 'Use Remote Desktop Easy Print printer driver first' = Disabled)."
                ],
            });
        }
    }

    /// <summary>
    /// Checks the client executable, then whether a connection is selected and readable, then its
    /// validity and its printer-redirection line. The last two steps run only when a parsed
    /// connection exists.
    /// </summary>
    private static void EvaluateConnection(ClientSnapshot s, List<Finding> f)
    {
        // This check comes before the connection checks, so a missing mstsc is reported even when
        // no connection is selected.
        if (!s.MstscAvailable)
        {
            f.Add(new Finding
            {
                Code = "MSTSC_MISSING",
                Severity = Severity.Problem,
                Scope = FindingScope.ThisPc,
                Title = "Windows Remote Desktop Connection (mstsc.exe) was not found",
                Actions = ["Repair Windows or enable 'Remote Desktop Connection' in Optional features."],
            });
        }

        // With no connection selected there is nothing to read, so only an Info note is added.
        if (s.ConnectionName is null)
        {
            f.Add(new Finding
            {
                Code = "NO_CONNECTION",
                Severity = Severity.Info,
                Scope = FindingScope.ConnectionSettings,
                Title = "No connection selected",
                Detail = "Select a saved connection to check its printer settings.",
            });
            // Returning here keeps the unreadable-file and redirection findings from being raised
            // for a connection that does not exist.
            return;
        }

        // Either signal counts as unreadable. If Rdp is null without an error message, Detail
        // falls back to "Unknown error.". This guard also makes every later dereference of s.Rdp
        // non-null.
        if (s.RdpLoadError is not null || s.Rdp is null)
        {
            f.Add(new Finding
            {
                Code = "RDP_UNREADABLE",
                Severity = Severity.Problem,
                Scope = FindingScope.ConnectionSettings,
                Title = "Connection file could not be read",
                Detail = s.RdpLoadError ?? "Unknown error.",
                Actions = ["Recreate the connection in NortaLor Remote."],
            });
            return;
        }

        // Validation problems are joined with spaces into one finding. An invalid address does not
        // stop the redirection check below, because the file was still parsed.
        var problems = s.Rdp.Validate();
        if (problems.Count > 0)
        {
            f.Add(new Finding
            {
                Code = "RDP_INVALID",
                Severity = Severity.Problem,
                Scope = FindingScope.ConnectionSettings,
                Title = "Connection settings are invalid",
                Detail = string.Join(" ", problems),
                Actions = ["Edit the connection and correct the address, or recreate it."],
            });
        }

        // PrinterRedirectionSetting is a nullable bool. False is an explicit 0, null means no line
        // is present, and the default branch can only be true. Exactly one finding is added.
        switch (s.Rdp.PrinterRedirectionSetting)
        {
            case false:
                f.Add(new Finding
                {
                    Code = "RDP_PRINTERS_OFF",
                    Severity = Severity.Problem,
                    Scope = FindingScope.ConnectionSettings,
                    Title = "Printer redirection is turned OFF for this connection",
                    Detail = "The connection file contains 'redirectprinters:i:0', so mstsc will not offer any local printer to the remote computer.",
                    Actions = ["Click 'Enable printer redirection', then disconnect and reconnect."],
                });
                break;
            case null:
                f.Add(new Finding
                {
                    Code = "RDP_PRINTERS_DEFAULT",
                    Severity = Severity.Info,
                    Scope = FindingScope.ConnectionSettings,
                    Title = "Printer redirection not set explicitly",
                    Detail = "No 'redirectprinters' line is present. mstsc treats this as ON, but NortaLor recommends setting it explicitly.",
                    Actions = ["Click 'Enable printer redirection' to write 'redirectprinters:i:1'."],
                });
                break;
            default:
                f.Add(new Finding
                {
                    Code = "RDP_PRINTERS_ON",
                    Severity = Severity.Ok,
                    Scope = FindingScope.ConnectionSettings,
                    Title = "Printer redirection is enabled in the connection settings",
                    Detail = "'redirectprinters:i:1' is set. This is what NortaLor controls; the remote computer can still block it (see remote checks).",
                });
                break;
        }
    }

    /// <summary>
    /// Adds network findings only when the connection has a parsed address. The public-IP check,
    /// the Tailscale checks and the reachability result are evaluated independently.
    /// </summary>
    private static void EvaluateNetwork(ClientSnapshot s, List<Finding> f)
    {
        var address = s.Address;
        // No address means there is nothing to classify. The return also skips the reachability
        // finding, even if s.Reachability holds a result.
        if (address is null)
        {
            return;
        }

        // A public-IP warning is raised on address kind alone, regardless of whether the port was
        // reachable.
        if (address.Kind == Rdp.AddressKind.PublicIp)
        {
            f.Add(new Finding
            {
                Code = "NET_PUBLIC_RDP",
                Severity = Severity.Warning,
                Scope = FindingScope.Network,
                Title = "Connection uses a public internet address",
                Detail = $"{address} is a public IP. Exposing Remote Desktop directly to the internet is a common attack target.",
                Actions = ["Use a private network such as Tailscale (100.x.y.z address) or a VPN instead of opening port 3389 on the router."],
            });
        }

        // Both the Tailscale IP kind and the Tailscale name kind count, so the checks below apply
        // whichever form the connection uses.
        var isTailscaleLike = address.Kind is Rdp.AddressKind.TailscaleIp or Rdp.AddressKind.TailscaleName;
        var ts = s.Tailscale;
        // When Tailscale state was not collected, the Tailscale checks are skipped entirely rather
        // than assumed to fail.
        if (ts is not null)
        {
            // The if/else chain reports only the first failing stage: not installed, then not
            // connected, then peer offline. For an address that is not Tailscale-like, none of the
            // branches run.
            if (isTailscaleLike && !ts.Installed)
            {
                f.Add(new Finding
                {
                    Code = "TS_MISSING",
                    Severity = Severity.Problem,
                    Scope = FindingScope.Network,
                    Title = "Address is a Tailscale address but Tailscale is not installed",
                    Actions = ["Install Tailscale from tailscale.com and sign in with the account your administrator provided."],
                });
            }
            else if (isTailscaleLike && !ts.Connected)
            {
                // Detail uses the first non-null of BackendState and Error, otherwise the service
                // state's text. A disconnected state is therefore always described somehow.
                f.Add(new Finding
                {
                    Code = "TS_DISCONNECTED",
                    Severity = Severity.Problem,
                    Scope = FindingScope.Network,
                    Title = "Tailscale is not connected",
                    Detail = $"Tailscale state: {ts.BackendState ?? ts.Error ?? ts.ServiceState.ToString()}.",
                    Actions = ["Open Tailscale from the system tray and connect (NortaLor never signs in for you)."],
                });
            }
            else if (isTailscaleLike)
            {
                // A peer that cannot be found adds nothing. Only a peer that is found and marked
                // not online produces the offline finding.
                var peer = ts.FindPeer(address);
                if (peer is not null && !peer.Online)
                {
                    f.Add(new Finding
                    {
                        Code = "TS_PEER_OFFLINE",
                        Severity = Severity.Problem,
                        Scope = FindingScope.Network,
                        Title = "The remote computer is offline in Tailscale",
                        Detail = $"Tailscale lists '{peer.HostName}' as offline.",
                        Actions = ["Make sure the remote computer is switched on, awake, and signed in to Tailscale."],
                    });
                }
            }
        }

        // The property pattern binds reach only when Reachability is non-null. The Reachable flag
        // then selects exactly one of the two findings.
        if (s.Reachability is { } reach)
        {
            f.Add(reach.Reachable
                ? new Finding
                {
                    Code = "NET_REACHABLE",
                    Severity = Severity.Ok,
                    Scope = FindingScope.Network,
                    Title = "Remote Desktop port is reachable",
                    Detail = $"{reach.Detail} (Reachability does not by itself prove printer redirection works.)",
                }
                : new Finding
                {
                    Code = "NET_UNREACHABLE",
                    Severity = Severity.Problem,
                    Scope = FindingScope.Network,
                    Title = "Remote computer is not reachable",
                    Detail = reach.Detail,
                    Actions =
                    [
                        "Check the remote computer is on and connected to the network / Tailscale.",
                        "Check that Remote Desktop is enabled on the remote computer and its firewall allows it."
                    ],
                });
        }
    }

    /// <summary>
    /// Host checks run in order: session, edition, policy, the three services, then printers. A
    /// printer-list error or running outside a session ends the method before the
    /// redirected-printer result.
    /// </summary>
    private static void EvaluateHost(HostSnapshot h, List<Finding> f)
    {
        var scope = FindingScope.RemoteComputer;

        // Running outside a session only warns here. The policy and service checks below still
        // run; only the redirected-printer result is skipped later.
        if (!h.InRemoteSession)
        {
            f.Add(new Finding
            {
                Code = "HOST_NOT_IN_SESSION",
                Severity = Severity.Warning,
                Scope = scope,
                Title = "Host check was not run inside a Remote Desktop session",
                Detail = "Redirected printers only exist inside the RDP session of the user who connected. Results about redirected printers are therefore not meaningful.",
                Actions = ["Connect with NortaLor Remote first, then run the host check from inside that remote window."],
            });
        }

        // The Home edition Problem is suppressed when the policy data records RDP Wrapper as
        // installed. If Policy is null, "!= true" holds, so a Home edition is still reported.
        if (h.Windows is { IsHomeEdition: true } win && h.Policy?.RdpWrapperInstalled != true)
        {
            f.Add(new Finding
            {
                Code = "HOST_HOME_EDITION",
                Severity = Severity.Problem,
                Scope = scope,
                Title = "Remote computer runs a Home edition of Windows",
                Detail = $"{win}. Windows Home cannot accept Remote Desktop connections.",
                Actions = ["Upgrade the remote computer to Windows Pro, or use Windows Server with Remote Desktop Services."],
            });
        }

        // Every policy-based finding, including the RDP Wrapper findings, requires a non-null
        // Policy. A null Policy adds none of them.
        if (h.Policy is { } p)
        {
            if (p.RemoteDesktopDisabled)
            {
                f.Add(new Finding
                {
                    Code = "HOST_RDP_DISABLED",
                    Severity = Severity.Problem,
                    Scope = scope,
                    Title = "Remote Desktop is turned off on the remote computer (fDenyTSConnections = 1)",
                    Actions = ["Administrator: Settings > System > Remote Desktop > On, or adjust the Group Policy 'Allow users to connect remotely'."],
                });
            }

            if (p.ClientPrintersBlocked)
            {
                // Detail names the source of the block. If PolicyDisableClientPrinters is 1, the
                // Group Policy is blamed; any other value attributes the block to the RDP-Tcp
                // listener setting.
                f.Add(new Finding
                {
                    Code = "HOST_POLICY_BLOCKS_PRINTERS",
                    Severity = Severity.Problem,
                    Scope = scope,
                    Title = "The remote computer blocks client printer redirection",
                    Detail = p.PolicyDisableClientPrinters == 1
                        ? "Group Policy 'Do not allow client printer redirection' is Enabled (fDisableCpm = 1)."
                        : "The RDP-Tcp listener has client printer mapping disabled (fDisableCpm = 1).",
                    Actions =
                    [
                        "Administrator decision: in gpedit.msc go to Computer Configuration > Administrative Templates > Windows Components > Remote Desktop Services > Remote Desktop Session Host > Printer Redirection, set 'Do not allow client printer redirection' to Disabled or Not Configured, run 'gpupdate /force', then reconnect.",
                        "NortaLor Remote does not change this policy automatically."
                    ],
                });
            }

            if (p.OnlyDefaultPrinter)
            {
                // Warning rather than Problem, because the default printer still arrives.
                // CompareClientAndHost uses the same flag to downgrade the missing non-default
                // printers it reports.
                f.Add(new Finding
                {
                    Code = "HOST_ONLY_DEFAULT",
                    Severity = Severity.Warning,
                    Scope = scope,
                    Title = "Only the customer's DEFAULT printer is redirected",
                    Detail = "Policy 'Redirect only the default client printer' is Enabled. Other local printers (e.g. a thermal printer next to an A4 printer) will not appear.",
                    Actions = ["Make the needed printer the default on the customer PC before connecting, or ask the administrator to disable this policy."],
                });
            }

            if (p.ClientDrivesBlocked)
            {
                // Uses the same source split as the printer block, based on whether
                // PolicyDisableDrives equals 1. It is a Warning because printing itself is
                // unaffected.
                f.Add(new Finding
                {
                    Code = "HOST_DRIVES_BLOCKED",
                    Severity = Severity.Warning,
                    Scope = scope,
                    Title = "Customer drives cannot be shared with this computer",
                    Detail = p.PolicyDisableDrives == 1
                        ? "Group Policy 'Do not allow drive redirection' is Enabled (fDisableCdm = 1)."
                        : "The RDP-Tcp listener has drive redirection disabled (fDisableCdm = 1).",
                    Actions = ["Exports, imports and PDFs cannot be saved to the customer's 'NortaLor Remote Files' folder (X:).", "Administrator decision: gpedit.msc > ... > Remote Desktop Session Host > Device and Resource Redirection > 'Do not allow drive redirection' = Disabled / Not Configured."],
                });
            }

            if (!p.EasyPrintFirst)
            {
                // Info only, because drivers on the remote computer are still tried and Easy Print
                // remains the fallback.
                f.Add(new Finding
                {
                    Code = "HOST_EASYPRINT_SECOND",
                    Severity = Severity.Info,
                    Scope = scope,
                    Title = "Easy Print is not tried first",
                    Detail = "Policy 'Use Remote Desktop Easy Print printer driver first' is Disabled. Each client printer needs a matching driver installed on the remote computer; if none matches, Easy Print is tried next.",
                });
            }

            // Only the exact value 1 produces this note. Any other value adds nothing.
            if (p.RestrictDriverInstallToAdmins == 1)
            {
                f.Add(new Finding
                {
                    Code = "HOST_PNP_RESTRICTED",
                    Severity = Severity.Info,
                    Scope = scope,
                    Title = "Printer driver installation is restricted to administrators",
                    Detail = "Point and Print 'RestrictDriverInstallationToAdministrators' = 1 (Windows' secure default). Printers that need a manufacturer driver on the remote computer must have it installed by an administrator.",
                });
            }

            // Each read error becomes its own Warning marked unconfirmed, since the setting behind
            // it is unknown rather than known to be bad.
            foreach (var issue in p.ReadErrors)
            {
                f.Add(new Finding
                {
                    Code = "HOST_POLICY_UNREADABLE",
                    Severity = Severity.Warning,
                    Scope = scope,
                    Confirmed = false,
                    Title = "Some remote policy settings could not be read",
                    Detail = issue + ". Run the host check as administrator to read them.",
                });
            }

            if (p.RdpWrapperInstalled)
            {
                // RdpWrapIniSupportsTermsrv is a nullable bool. Both true and null give the
                // Warning, whose Detail prints "listed" or "unknown". Only an explicit false gives
                // the unsupported-build Problem.
                f.Add(h.RdpWrapIniSupportsTermsrv is not false
                    ? new Finding
                    {
                        Code = "HOST_RDPWRAP",
                        Severity = Severity.Warning,
                        Scope = scope,
                        Title = "RDP Wrapper is installed on the remote computer",
                        Detail = $"Remote Desktop Services is loaded through '{p.TermServiceDll}'. termsrv.dll {h.TermsrvVersion ?? "unknown"}; ini support: {(h.RdpWrapIniSupportsTermsrv is null ? "unknown" : "listed")}. This is an unofficial component that can break after Windows updates.",
                        Actions = ["If printers stopped appearing after a Windows update, check RDP Wrapper support for the new build first."],
                    }
                    : new Finding
                    {
                        Code = "HOST_RDPWRAP_UNSUPPORTED",
                        Severity = Severity.Problem,
                        Scope = scope,
                        Title = "RDP Wrapper does not support this Windows build",
                        Detail = $"termsrv.dll version {h.TermsrvVersion} has no section in {h.RdpWrapIniPath}. After a Windows update RDP Wrapper may stop working fully or partially, including device redirection.",
                        Actions =
                        [
                            "Recommended: use Windows Pro's built-in single-user Remote Desktop or a properly licensed Windows Server RDS host instead of RDP Wrapper.",
                            "RDP Wrapper is unofficial software that patches a Windows service; Pribedex Marketing should review its licensing before deploying it to customers."
                        ],
                    });
            }
        }

        // The property pattern matches only a known, non-running service. A null
        // RemoteDesktopService adds nothing.
        if (h.RemoteDesktopService is { IsRunning: false } rds)
        {
            f.Add(new Finding
            {
                Code = "HOST_TERMSERVICE_STOPPED",
                Severity = Severity.Problem,
                Scope = scope,
                Title = "Remote Desktop Services is not running on the remote computer",
                Detail = rds.ToString(),
            });
        }

        // Reported when the service is stopped or disabled. A running service that is disabled is
        // still reported, because it will not start again later.
        if (h.PortRedirectorService is { } prs && (!prs.IsRunning || prs.IsDisabled))
        {
            f.Add(new Finding
            {
                Code = "HOST_UMRDP_STOPPED",
                Severity = Severity.Problem,
                Scope = scope,
                Title = "Remote Desktop UserMode Port Redirector is not running",
                Detail = $"{prs}. This service creates redirected printers and drives inside the session.",
                Actions = ["Administrator: in services.msc set 'Remote Desktop Services UserMode Port Redirector' (UmRdpService) to Manual, start it, then reconnect."],
            });
        }

        // Same pattern as the service check above: an unknown spooler state is not reported.
        if (h.Spooler is { IsRunning: false } sp)
        {
            f.Add(new Finding
            {
                Code = "HOST_SPOOLER_STOPPED",
                Severity = Severity.Problem,
                Scope = scope,
                Title = "Print Spooler is not running on the remote computer",
                Detail = $"{sp}. Redirected printers are created by the remote spooler.",
                Actions = ["Administrator: start the Print Spooler service on the remote computer and set it to Automatic."],
            });
        }

        // A failed printer listing ends the method, so no redirected-printer result contradicts
        // it.
        if (h.PrinterError is not null)
        {
            f.Add(new Finding
            {
                Code = "HOST_PRINTERS_UNREADABLE",
                Severity = Severity.Problem,
                Scope = scope,
                Title = "Could not list printers on the remote computer",
                Detail = h.PrinterError,
            });
            return;
        }

        // Redirected printers exist only inside the connecting user's session. Outside a session
        // the list says nothing about redirection; HOST_NOT_IN_SESSION above already covers that
        // case.
        if (!h.InRemoteSession)
        {
            return;
        }

        // Read once and reused for the count, the title and the name list.
        var redirected = h.RedirectedPrinters.ToList();
        if (redirected.Count == 0)
        {
            // Marked confirmed because the empty list was observed inside the session. The
            // possible causes are listed instead of choosing one, since several checks above may
            // each explain the result.
            f.Add(new Finding
            {
                Code = "HOST_NO_REDIRECTED",
                Severity = Severity.Problem,
                Scope = scope,
                Confirmed = true,
                Title = "Printer not appearing in remote session",
                Detail = "No redirected printers exist in this remote session (checked inside the session).",
                PossibleCauses =
                [
                    "Printer redirection is disabled in the connection configuration.",
                    "The remote administrator has blocked printer redirection.",
                    "The remote Print Spooler or UserMode Port Redirector service is stopped.",
                    "A driver or compatibility issue prevents printer creation.",
                ],
                Actions =
                [
                    "Verify that printer redirection is enabled in NortaLor Remote.",
                    "Disconnect and reconnect the RDP session.",
                    "Check remote Windows policy (findings above show any that were detected).",
                    "Check driver compatibility; see Event Viewer > Applications and Services Logs > Microsoft > Windows > PrintService on the remote computer.",
                ],
            });
        }
        else
        {
            // Presence of the printers is not proof that printing works, so the Ok finding still
            // asks for a test page on each printer.
            f.Add(new Finding
            {
                Code = "HOST_REDIRECTED_OK",
                Severity = Severity.Ok,
                Scope = scope,
                Title = $"{redirected.Count} redirected printer(s) present in the remote session",
                Detail = string.Join("; ", redirected.Select(p => $"{p.Name} (driver: {p.DriverName})")) + ". Visible to the session that ran this check. Printing itself still needs a test page.",
                Actions = ["Print a Windows test page to each redirected printer, then select it in BUSY / Tally."],
            });
        }
    }

    /// <summary>
    /// Compares physical printers the client reports with printers visible in the remote session.
    /// Never bold: remote counts legitimately differ because the remote administrator policy chooses.
    /// </summary>
    private static void CompareClientAndHost(ClientSnapshot c, HostSnapshot h, List<Finding> f)
    {
        // Uses the same preconditions as the redirected-printer check in EvaluateHost, plus a
        // readable client list. Without all three, a name comparison would be meaningless.
        if (!h.InRemoteSession || h.PrinterError is not null || c.PrinterError is not null)
        {
            return;
        }

        // Each redirected name is reduced with RedirectedPrinterName.BaseName before matching, so
        // it can be compared with the client's plain printer names.
        var redirectedNames = h.RedirectedPrinters
            .Select(p => RedirectedPrinterName.BaseName(p.Name))
            .ToList();
        // With nothing redirected, HOST_NO_REDIRECTED already covers every printer, so no
        // per-printer duplicates are added.
        if (redirectedNames.Count == 0)
        {
            return;
        }

        foreach (var printer in c.PhysicalPrinters)
        {
            // Matching is ordinal and ignores case, so "hp laserjet" on one side matches "HP
            // LaserJet" on the other.
            var found = redirectedNames.Contains(printer.Name, StringComparer.OrdinalIgnoreCase);
            if (found)
            {
                continue;
            }

            // A null Policy counts as no default-only restriction, so missing printers are then
            // treated as unexpected.
            var onlyDefault = h.Policy?.OnlyDefaultPrinter == true;
            // If default-only is on and this printer is not the client default, the result is a
            // confirmed Info finding with no causes or actions, because the policy explains the
            // absence. In every other case, for example the default printer itself missing, it is
            // an unconfirmed Warning with causes and actions.
            f.Add(new Finding
            {
                Code = "PRINTER_NOT_REDIRECTED",
                Severity = onlyDefault && !printer.IsDefault ? Severity.Info : Severity.Warning,
                Scope = FindingScope.RemoteComputer,
                Confirmed = onlyDefault && !printer.IsDefault,
                Title = $"'{printer.Name}' did not appear in the remote session",
                Detail = onlyDefault && !printer.IsDefault
                    ? "Expected: the remote computer only redirects the default client printer."
                    : "Other printers were redirected, so redirection works in general; this printer was not created.",
                PossibleCauses = onlyDefault && !printer.IsDefault
                    ? []
                    :
                    [
                        "Easy Print could not be used for this printer and no matching driver is installed on the remote computer.",
                        "The printer's driver on this PC is a placeholder or generic driver.",
                        "The host check was taken before the printer was connected (reconnect and re-run)."
                    ],
                Actions = onlyDefault && !printer.IsDefault
                    ? []
                    :
                    [
                        "Install the manufacturer's driver for this printer on this PC and reconnect.",
                        "Ask the administrator to install the same driver on the remote computer (driver names must match exactly)."
                    ],
            });
        }
    }
}

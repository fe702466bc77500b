/*
 * Turns a client or host snapshot plus a list of findings into a plain-text report. Build writes a
 * header, then sections for the customer PC, its printers, the connection file, the network and
 * the imported remote result, and ends with the findings. BuildHost reuses Header, AppendHost and
 * AppendFindings, so the host part reads the same in both reports. Every helper appends to the one
 * StringBuilder it is given, so the order of the calls sets the layout.
 */
using System.Text;
using IxlaTec.Core.Printing;

namespace IxlaTec.Core.Diagnostics;

/// <summary>
/// Builds the human-readable diagnostic report.
/// </summary>
/// <remarks>
/// Two reports are produced, one per computer. <see cref="Build"/> covers *this* (customer)
/// computer and the connection. <see cref="BuildHost"/> covers the *other* computer.
///
/// They are kept separate on purpose: a printer list written on the customer PC would silently
/// mislead staff into thinking the remote side had been checked, when it could not have been.
/// Staff need to see plainly which computer each part of the report is about.
/// </remarks>
public static class ReportWriter
{
    /// <summary>
    /// Constant names that callers use when saving the reports; nothing in this class writes files.
    /// </summary>
    public const string FileName = "IxlaTec_Printer_Diagnostic.txt";
    public const string HostFileName = "IxlaTec_HostCheck.txt";
    public const string HostJsonFileName = "IxlaTec_HostCheck.json";

    /// <summary>Report for the customer's PC. <paramref name="s"/> holds nulls for items it could not gather.</summary>
    public static string Build(ClientSnapshot s, IReadOnlyList<Finding> findings)
    {
        var sb = new StringBuilder();
        // The header goes first so that the title, version and time lead the report.
        Header(sb, "NortaLor Remote - Printer Diagnostic Report", s.AppVersion, s.TakenAt);

        Section(sb, "This PC (customer computer)");
        sb.AppendLine($"Windows:            {s.Windows?.ToString() ?? "unknown"}");
        sb.AppendLine($"Connection client:  Microsoft Remote Desktop Connection (mstsc.exe) {(s.MstscAvailable ? "found" : "NOT FOUND")}");
        sb.AppendLine($"Print Spooler:      {s.Spooler?.ToString() ?? "unknown"}");
        sb.AppendLine($"RDP session open:   {(s.SessionRunning ? "yes (started by NortaLor Remote)" : "no")}");

        Section(sb, "Printers on this PC");
        // A printer error takes precedence, so no list is printed when PrinterError is set, even
        // if Printers has entries.
        if (s.PrinterError is not null)
            sb.AppendLine("ERROR: " + s.PrinterError);
        else if (s.Printers.Count == 0)
            sb.AppendLine("(none)");
        else
            AppendPrinters(sb, s.Printers);

        Section(sb, "Connection settings");
        sb.AppendLine($"Connection:         {s.ConnectionName ?? "(none selected)"}");

        // A loaded connection file is preferred over a load error; when both are null, only the
        // Connection line appears in this section.
        if (s.Rdp is not null)
        {
            // Maps the nullable setting three ways. Null means the file does not set the key at
            // all.
            sb.AppendLine($"Printer redirection: {s.Rdp.PrinterRedirectionSetting switch
            {
                true => "ENABLED (redirectprinters:i:1)",
                false => "DISABLED (redirectprinters:i:0)",
                null => "not set (mstsc default = enabled)",
            }}");

            var errors = s.Rdp.Validate();
            // Errors are joined with single spaces. For example, "A." and "B." print as
            // "Validation: A. B."
            sb.AppendLine($"Validation:         {(errors.Count == 0 ? "OK" : string.Join(" ", errors))}");

            sb.AppendLine("Connection file (passwords removed, user name hidden):");
            // The text is split only on CRLF and empty entries are dropped, so blank lines vanish
            // and each remaining line is indented four spaces.
            foreach (var line in s.Rdp
                .ToRedactedString()
                .Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries))
                sb.AppendLine("    " + line);
        }
        else if (s.RdpLoadError is not null)
        {
            sb.AppendLine("ERROR: " + s.RdpLoadError);
        }

        Section(sb, "Network");
        // Prints "n/a" when no address was parsed.
        sb.AppendLine($"Address type:       {s.Address?.Kind.ToString() ?? "n/a"}");
        sb.AppendLine($"Reachability:       {s.Reachability?.Detail ?? "not tested"}");
        sb.AppendLine($"Tailscale:          {s.Tailscale?.Summary ?? "not checked"}");
        // The peer line is printed only when there is an address and the Tailscale status has a
        // matching peer for it.
        if (s.Address is { } addr && s.Tailscale?.FindPeer(addr) is { } peer)
            sb.AppendLine($"Tailscale peer:     {peer.HostName} ({(peer.Online ? "online" : "offline")})");

        Section(sb, "Remote computer");
        // With no imported host result, an explicit NOT VERIFIED line is written, so the section
        // is never silently empty.
        if (s.Remote is null)
            sb.AppendLine("NOT VERIFIED. No host check result was imported, so nothing below this PC has been checked.");
        else
            AppendHost(sb, s.Remote);

        AppendFindings(sb, findings);
        return sb.ToString();
    }

    /// <summary>Report for the remote computer.</summary>
    public static string BuildHost(HostSnapshot h, IReadOnlyList<Finding> findings)
    {
        var sb = new StringBuilder();
        Header(sb, "NortaLor Remote - Remote Computer (Host) Check", h.AppVersion, h.TakenAt);
        // Unlike Build, no section heading comes first, so the host lines follow the header
        // directly.
        AppendHost(sb, h);
        AppendFindings(sb, findings);
        return sb.ToString();
    }

    private static void AppendHost(StringBuilder sb, HostSnapshot h)
    {
        // The zzz specifier adds the UTC offset, e.g. +02:00, so times from the two computers can
        // be compared.
        sb.AppendLine($"Checked at:         {h.TakenAt:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine($"Computer:           {h.ComputerLabel}");
        sb.AppendLine($"Windows:            {h.Windows?.ToString() ?? "unknown"}");
        sb.AppendLine($"In RDP session:     {(h.InRemoteSession ? "yes" : "NO")} (session '{h.SessionName}')");
        sb.AppendLine($"Remote Desktop svc: {h.RemoteDesktopService?.ToString() ?? "unknown"}");
        sb.AppendLine($"Port Redirector:    {h.PortRedirectorService?.ToString() ?? "unknown"}");
        sb.AppendLine($"Print Spooler:      {h.Spooler?.ToString() ?? "unknown"}");
        sb.AppendLine($"termsrv.dll:        {h.TermsrvVersion ?? "unknown"}");
        // This line appears only when an ini path is known. The support flag prints as True, False
        // or unknown.
        if (h.RdpWrapIniPath is not null)
            sb.AppendLine($"RDP Wrapper ini:    {h.RdpWrapIniPath} - supports this build: " +
                          $"{h.RdpWrapIniSupportsTermsrv?.ToString() ?? "unknown"}");

        if (h.Policy is not null)
        {
            sb.AppendLine("Policy / configuration:");
            foreach (var line in h.Policy.Describe())
                sb.AppendLine("    " + line);
        }

        sb.AppendLine("Printers visible in this session:");
        // As with the client list, an error wins over the printer list. Both early returns only
        // skip the printers, because this is the last step of AppendHost.
        if (h.PrinterError is not null)
        {
            sb.AppendLine("    ERROR: " + h.PrinterError);
            return;
        }

        if (h.Printers.Count == 0)
        {
            sb.AppendLine("    (none)");
            return;
        }

        AppendPrinters(sb, h.Printers);
    }

    private static void AppendPrinters(StringBuilder sb, IEnumerable<LocalPrinter> printers)
    {
        foreach (var p in printers)
        {
            // The default printer is marked with two spaces and [DEFAULT] after its name.
            sb.AppendLine($"  - {p.Name}{(p.IsDefault ? "  [DEFAULT]" : "")}");
            sb.AppendLine($"      Detected as: {p.Category}, connection {p.Connection}, port '{p.PortName}'");
            // A null warning adds nothing to the Driver line.
            var warning = PrinterClassifier.DriverWarning(p);
            // When HasDriver is false, "(none)" is printed instead of DriverName.
            sb.AppendLine($"      Driver:      {(p.HasDriver ? p.DriverName : "(none)")}" +
                          (warning is null ? "" : "  - " + warning));
            sb.AppendLine($"      Status:      {p.StatusText}; queued jobs {p.QueuedJobs}");
        }
    }

    private static void AppendFindings(StringBuilder sb, IReadOnlyList<Finding> findings)
    {
        Section(sb, "Findings and suggested actions");
        if (findings.Count == 0)
        {
            sb.AppendLine("(none)");
            return;
        }

        // Findings are numbered from 1, and each finding's actions restart their own numbering at
        // 1.
        var i = 1;
        foreach (var f in findings)
        {
            // The severity is upper-cased, e.g. Warning prints as [WARNING].
            sb.AppendLine($"{i++}. [{f.Severity.ToString().ToUpperInvariant()}] {f.Title}");
            // " (not confirmed)" is added only when Confirmed is false.
            sb.AppendLine($"   Checked on: {ScopeText(f.Scope)}{(f.Confirmed ? "" : " (not confirmed)")}");
            // An empty Detail is skipped, so no bare indented line is written.
            if (f.Detail.Length > 0)
                sb.AppendLine("   " + f.Detail);

            if (f.PossibleCauses.Count > 0)
            {
                sb.AppendLine("   Possible causes (not individually confirmed):");
                foreach (var c in f.PossibleCauses)
                    sb.AppendLine("     * " + c);
            }

            if (f.Actions.Count > 0)
            {
                sb.AppendLine("   Suggested actions:");
                var step = 1;
                foreach (var a in f.Actions)
                    sb.AppendLine($"     {step++}) {a}");
            }
            // A blank line separates each finding from the next.
            sb.AppendLine();
        }
    }

    /// <summary>Human-readable heading for a <see cref="FindingScope"/>.</summary>
    public static string ScopeText(FindingScope scope) => scope switch
    {
        FindingScope.ThisPc => "this PC",
        FindingScope.ConnectionSettings => "connection settings (NortaLor)",
        FindingScope.Network => "network",
        FindingScope.RemoteComputer => "remote computer (host check)",
        _ => scope.ToString(),
    };

    private static void Header(StringBuilder sb, string title, string version, DateTimeOffset at)
    {
        sb.AppendLine(title);
        // The underline has one '=' per title character. The client title has 43 characters, so it
        // gets 43.
        sb.AppendLine(new string('=', title.Length));
        sb.AppendLine($"NortaLor Remote version: {version}");
        sb.AppendLine($"Generated: {at:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine("This report contains no passwords, tokens or Windows user names.");
    }

    private static void Section(StringBuilder sb, string title)
    {
        // The blank line before each "--- title ---" marker keeps the sections apart.
        sb.AppendLine();
        sb.AppendLine("--- " + title + " ---");
    }
}

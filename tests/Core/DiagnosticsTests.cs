/*
 * Exercises the diagnostic engine and report writer on hand-built snapshots. Client builds a
 * healthy client snapshot from RDP text, each test alters it with record with-expressions, and
 * Codes reduces Evaluate's findings to their codes. Host snapshots either go to EvaluateHostOnly
 * directly or ride inside a client snapshot as Remote, where Evaluate compares them with the
 * client's printers. The last tests check what ReportWriter leaves out of its text and that
 * HostSnapshotJson round-trips a host snapshot.
 */
using IxlaTec.Core.Diagnostics;
using IxlaTec.Core.Network;
using IxlaTec.Core.Policy;
using IxlaTec.Core.Printing;
using IxlaTec.Core.Rdp;
using IxlaTec.Core.SystemInfo;
using Xunit;

namespace IxlaTec.Tests.Core;

public class DiagnosticsTests
{
    /// <summary>
    /// A default printer on a USB port; remote-session matching compares its name, Bill.
    /// </summary>
    private static readonly LocalPrinter Usb = new() { Name = "Bill", DriverName = "TVS RP 3160", PortName = "USB001", IsDefault = true };
    /// <summary>
    /// A virtual printer; when it is the only one present, LOCAL_NO_PRINTER is raised.
    /// </summary>
    private static readonly LocalPrinter Pdf = new() { Name = "Microsoft Print to PDF", DriverName = "Microsoft Print To PDF", PortName = "PORTPROMPT:" };

    /// <summary>
    /// RdpFile loads from a path, so the text goes through a temp file, which is deleted in finally
    /// even when Load throws.
    /// </summary>
    private static RdpFile Rdp(string text)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        try { return RdpFile.Load(path); } finally { File.Delete(path); }
    }

    /// <summary>
    /// The defaults give a running spooler, both printers, and a loopback connection with
    /// redirection on and a user name.
    /// </summary>
    private static ClientSnapshot Client(string rdp = "full address:s:127.0.0.1\r\nusername:s:shop1\r\nredirectprinters:i:1\r\n") => new()
    {
        Spooler = new ServiceStatus("Spooler", "Print Spooler", ServiceState.Running, "Automatic"),
        Printers = new[] { Usb, Pdf },
        ConnectionName = "Shop",
        Rdp = Rdp(rdp),
    };

    private static HostSnapshot Host(bool inSession, params LocalPrinter[] printers) => new()
    {
        ComputerLabel = "SERVER",
        InRemoteSession = inSession,
        Policy = new PrinterRedirectionPolicy(),
        Printers = printers,
    };

    private static IEnumerable<string> Codes(ClientSnapshot s) => DiagnosticEngine.Evaluate(s).Select(f => f.Code);

    [Fact]
    public void Local_findings_come_sorted_by_severity()
    {
        var s = Client("full address:s:127.0.0.1\r\nredirectprinters:i:0\r\n") with
        {
            Spooler = new ServiceStatus("Spooler", "Print Spooler", ServiceState.Stopped, "Disabled"),
            Printers = new[] { Usb with { DriverName = "TVS RP Generic / Text Only", IsWorkOffline = true }, Pdf },
        };
        var findings = DiagnosticEngine.Evaluate(s);
        // Codes are compared as sorted sets because only the severity order of the result is
        // checked: a Problem comes first and an Ok finding last.
        Assert.Equal(new[] { "LOCAL_SPOOLER_STOPPED", "RDP_PRINTERS_OFF", "LOCAL_DRIVER_WARNING", "LOCAL_PRINTER_STATUS", "LOCAL_PRINTERS_FOUND", "ADVICE_THERMAL", "REMOTE_NOT_CHECKED" }
            .OrderBy(c => c), findings.Select(f => f.Code).OrderBy(c => c));
        Assert.Equal(Severity.Problem, findings[0].Severity);
        Assert.Equal(Severity.Ok, findings[findings.Count - 1].Severity);
    }

    [Fact]
    public void Unreadable_printer_list_stops_the_local_checks_only()
    {
        // Without a full address the RDP file is invalid. A printer-list error must replace the
        // no-printer finding without stopping the RDP checks.
        var codes = Codes(Client("redirectprinters:i:1\r\n") with { Printers = Array.Empty<LocalPrinter>(), PrinterError = "spooler down" }).ToList();
        Assert.Contains("LOCAL_PRINTERS_UNREADABLE", codes);
        Assert.DoesNotContain("LOCAL_NO_PRINTER", codes);
        Assert.Contains("RDP_INVALID", codes);
        Assert.Contains("RDP_PRINTERS_ON", codes);
        // A list holding only a virtual printer counts as having no usable printer.
        Assert.Contains("LOCAL_NO_PRINTER", Codes(Client() with { Printers = new[] { Pdf } }));
        Assert.Contains("NO_CONNECTION", Codes(Client() with { ConnectionName = null, Rdp = null }));
        Assert.Contains("RDP_UNREADABLE", Codes(Client() with { Rdp = null, RdpLoadError = "gone" }));
    }

    [Fact]
    public void Network_findings_follow_the_address_kind_and_tailscale()
    {
        var reach = new ReachabilityResult(false, "refused", TimeSpan.Zero);
        // A public address gives NET_PUBLIC_RDP. No TS_ finding appears, even with Tailscale
        // missing, because the address is not a Tailscale one.
        var pub = Client("full address:s:8.8.8.8\r\n") with { Reachability = reach, Tailscale = new TailscaleStatus { Installed = false } };
        Assert.Equal(new[] { "NET_PUBLIC_RDP", "NET_UNREACHABLE" }, Codes(pub).Where(c => c.StartsWith("NET") || c.StartsWith("TS")).OrderBy(c => c));

        var ts = Client("full address:s:100.100.1.2\r\n");
        Assert.Contains("TS_MISSING", Codes(ts with { Tailscale = new TailscaleStatus { Installed = false } }));
        Assert.Contains("TS_DISCONNECTED", Codes(ts with { Tailscale = new TailscaleStatus { Installed = true, BackendState = "Stopped" } }));
        var offline = new TailscaleStatus
        {
            Installed = true, BackendState = "Running",
            Peers = new[] { new TailscalePeer("billing", "billing.tail1.ts.net.", new[] { "100.100.1.2" }, false) },
        };
        Assert.Contains("TS_PEER_OFFLINE", Codes(ts with { Tailscale = offline }));
        // With the default loopback address, even an offline Tailscale peer yields no TS_ finding.
        Assert.DoesNotContain(Codes(Client() with { Tailscale = offline }), c => c.StartsWith("TS_"));
    }

    [Fact]
    public void Host_findings_need_a_session_and_compare_printers()
    {
        // Outside a remote session no redirected printers are expected, so that check is skipped.
        var outside = DiagnosticEngine.EvaluateHostOnly(Host(false)).Select(f => f.Code).ToList();
        Assert.Contains("HOST_NOT_IN_SESSION", outside);
        Assert.DoesNotContain("HOST_NO_REDIRECTED", outside);
        Assert.Contains("HOST_NO_REDIRECTED", DiagnosticEngine.EvaluateHostOnly(Host(true)).Select(f => f.Code));

        var other = new LocalPrinter { Name = "A4 (redirected 2)", DriverName = "HP", PortName = "TS001" };
        // Single also shows that only Bill is reported as missing here, not the PDF printer.
        var missing = DiagnosticEngine.Evaluate(Client() with { Remote = Host(true, other) }).Single(f => f.Code == "PRINTER_NOT_REDIRECTED");
        Assert.Equal(Severity.Warning, missing.Severity);
        Assert.Equal("'Bill' did not appear in the remote session", missing.Title);
        // A redirected name whose base matches Bill, ignoring case, counts as present.
        Assert.DoesNotContain("PRINTER_NOT_REDIRECTED", Codes(Client() with { Remote = Host(true, other, other with { Name = "bill (redirected 2)" }) }));

        // Setting both policy values to 1 must raise both the blocking finding and the
        // default-only finding.
        var blocked = Host(true, other) with { Policy = new PrinterRedirectionPolicy { ListenerDisableClientPrinters = 1, RedirectOnlyDefaultPrinter = 1 } };
        var codes = Codes(Client() with { Remote = blocked }).ToList();
        Assert.Contains("HOST_POLICY_BLOCKS_PRINTERS", codes);
        Assert.Contains("HOST_ONLY_DEFAULT", codes);
    }

    [Fact]
    public void Report_hides_the_user_and_says_what_was_not_verified()
    {
        // The password line must not appear at all, and the user name appears only as (hidden).
        var s = Client("full address:s:127.0.0.1\r\nusername:s:shop1\r\npassword 51:b:AAAA\r\n");
        var text = ReportWriter.Build(s, DiagnosticEngine.Evaluate(s));
        Assert.DoesNotContain("shop1", text);
        Assert.DoesNotContain("AAAA", text);
        Assert.Contains("    username:s:(hidden)", text);
        Assert.Contains("NOT VERIFIED. No host check result was imported", text);
        Assert.Contains("Printer redirection: not set (mstsc default = enabled)", text);
        Assert.Contains("[INFO] Remote computer not checked", text);

        var host = ReportWriter.BuildHost(Host(true, Usb), Array.Empty<Finding>());
        Assert.Contains("  - Bill  [DEFAULT]", host);
        // With no findings, the host report ends with (none) and a newline.
        Assert.EndsWith("(none)" + Environment.NewLine, host);
    }

    [Fact]
    public void Host_check_json_comes_back_whole()
    {
        // Covers every nested part: printer status flags, Windows version, spooler, and policy
        // with its read errors.
        var host = Host(true, Usb, Pdf with { Status = PrinterStatusFlags.Offline }) with
        {
            Windows = new WindowsVersionInfo("Windows 11 Pro", "23H2", "22631.1", "Professional", "X64"),
            Spooler = new ServiceStatus("Spooler", "Print Spooler", ServiceState.Running, "Automatic"),
            Policy = new PrinterRedirectionPolicy { PolicyDisableClientPrinters = 1, ReadErrors = new() { "denied" } },
        };
        var back = HostSnapshotJson.Deserialize(HostSnapshotJson.Serialize(host));
        Assert.Equal(host.Printers, back.Printers);
        Assert.Equal(host.Windows, back.Windows);
        Assert.Equal(host.Spooler, back.Spooler);
        Assert.True(back.Policy!.ClientPrintersBlocked);
        Assert.Equal(new[] { "denied" }, back.Policy.ReadErrors);
        // Malformed text throws JsonException rather than returning an empty snapshot.
        Assert.Throws<System.Text.Json.JsonException>(() => HostSnapshotJson.Deserialize("not json"));
    }
}

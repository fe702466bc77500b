extern alias client;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using client::IxlaTec;
using IxlaTec.Core.Diagnostics;
using IxlaTec.Core.Printing;
using IxlaTec.Core.Rdp;
using Xunit;
using static IxlaTec.Tests.Desktop;

namespace IxlaTec.Tests.Client;

/// <summary>The client's Printers &amp; Devices window and its report, run on the stand-ins (stubs/).</summary>
[Collection(StandInsCollection.Name)]
public class PrinterWindowTests
{
    /// <summary>
    /// Reads back what the window saved and locates its files. The assertions only hold if this
    /// default store and the window's ConnectionStore(null) resolve to the same folder.
    /// </summary>
    private static readonly ConnectionStore Store = new();

    public PrinterWindowTests() => Machine.Reset();

    /// <summary>The window as `--printers --connection Shop` opens it.</summary>
    private static PrinterRedirectionForm Open(Desktop d)
    {
        var form = d.Own(new PrinterRedirectionForm(new ConnectionStore(null), "Shop", new SessionTracker()));
        // Diagnostics finish after the window is shown, so without this wait callers would read a
        // half-filled grid.
        d.WaitFor(() => Field<Label>(form, "_busy").Text.StartsWith("Diagnostics completed"), "the first diagnostics");
        return form;
    }

    /// <summary>
    /// Joins every label of the status grid with newlines, so a Contains check can match any cell
    /// without knowing its row.
    /// </summary>
    private static string Grid(PrinterRedirectionForm form) =>
        string.Join("\n", All<Label>(Field<TableLayoutPanel>(form, "_statusGrid")).Select(l => l.Text));

    [Fact]
    public void Window_shows_this_pc_runs_diagnostics_and_refreshes_printers()
    {
        // Port 0 lets the OS pick a free loopback port, and the live listener makes the
        // reachability check succeed until it is stopped below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Machine.SaveConnection("Shop", $"full address:s:127.0.0.1:{port}\r\nredirectprinters:i:1\r\n");
        Run(d =>
        {
            var form = Open(d);
            var grid = Grid(form);
            Assert.Contains("Enabled (redirectprinters:i:1)", grid);
            Assert.Contains("2 detected (default: HP LaserJet Pro M404)", grid);
            Assert.Contains("Remote Desktop port reachable", grid);
            Assert.Contains("Not installed", grid);
            Assert.Contains("Not verified - run the host check inside the remote session", grid);
            // Each row becomes the printer text, a bar, then the second column, which holds the
            // category.
            var printers = Field<ListView>(form, "_printers").Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text).ToList();
            Assert.Equal(new[] { "HP LaserJet Pro M404  (default)|Standard", "TVS RP 3160 Gold|ThermalReceipt", "Microsoft Print to PDF|Virtual" }, printers);
            var first = Field<ListView>(form, "_findings").Items[0];
            Assert.Equal(("Info", "Thermal receipt printer detected"), (first.Text, first.SubItems[1].Text));
            Assert.StartsWith("Thermal receipt printer detected\r\n\r\nReceipt printers usually work", Field<TextBox>(form, "_findingDetail").Text);

            // With the listener gone, the rerun must report a refused connection; that result
            // arrives asynchronously and is waited for.
            listener.Stop();
            Click(form, "Run diagnostics");
            d.WaitFor(() => Grid(form).Contains($"Cannot reach 127.0.0.1:{port}: the computer refused the connection"), "the port to be refused");

            Machine.Write("services.txt", "Spooler\tPrint Spooler\tStopped\tAutomatic");
            Click(form, "Refresh printers");
            grid = Grid(form);
            Assert.Contains("Windows could not list printers because the Print Spooler service is not running", grid);
            Assert.Contains("Stopped (start type Automatic)", grid);
            Assert.Contains($"Cannot reach 127.0.0.1:{port}", grid);
        });
    }

    [Fact]
    public void Redirection_is_enabled_at_once_and_disabled_after_asking()
    {
        Machine.SaveConnection("Shop", "full address:s:127.0.0.1\r\n");
        Run(d =>
        {
            var form = Open(d);
            Assert.Contains("Not set - Windows default is enabled", Grid(form));
            Assert.True(Field<Button>(form, "_enable").Enabled && Field<Button>(form, "_disable").Enabled);
            // The first answer is No, so the setting stays unset; the second click gets Yes and
            // writes redirectprinters:i:0.
            Click(form, "Disable printer redirection");
            Assert.Null(Store.Load("Shop").PrinterRedirectionSetting);
            Click(form, "Disable printer redirection");
            Assert.False(Store.Load("Shop").PrinterRedirectionSetting);
            Assert.Contains("Disabled (redirectprinters:i:0)", Grid(form));
            // Enabling asks nothing and so uses no answer; once redirection is enabled, the Enable
            // button is greyed out.
            Click(form, "Enable printer redirection");
            Assert.True(Store.Load("Shop").PrinterRedirectionSetting);
            Assert.False(Field<Button>(form, "_enable").Enabled);
        }, Press(DialogResult.No), Press(DialogResult.Yes));
    }

    [Fact]
    public void Remote_check_is_imported_from_the_clipboard_or_a_file_and_other_text_is_refused()
    {
        Machine.SaveConnection("Shop", "full address:s:127.0.0.1\r\n");
        var host = new HostSnapshot
        {
            InRemoteSession = true,
            SessionName = "RDP-Tcp#2",
            Printers = new[] { new LocalPrinter { Name = "HP LaserJet Pro M404 (redirected 2)", DriverName = "Remote Desktop Easy Print", PortName = "TS001" } },
        };
        var json = Path.Combine(Machine.Scratch, ReportWriter.HostJsonFileName);
        File.WriteAllText(json, HostSnapshotJson.Serialize(host));
        Run(d =>
        {
            var form = Open(d);
            // The first import takes the clipboard (Yes), finds no host check and shows an error
            // (OK), so the grid still says not verified.
            Clipboard.SetText("this is not a host check");
            Click(form, "Import remote check...");
            Assert.Contains("Not verified - run the host check", Grid(form));
            // The second import declines the clipboard (No) and reads the JSON file offered by
            // ChooseFile.
            Click(form, "Import remote check...");
            Assert.Contains("1 redirected: HP LaserJet Pro M404 (redirected 2)", Grid(form));
            var findings = Field<ListView>(form, "_findings").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToList();
            // The client's thermal printer has no redirected counterpart among the imported host
            // printers, so it is reported as missing.
            Assert.Contains("'TVS RP 3160 Gold' did not appear in the remote session (possible)", findings);
            Assert.Contains("That is not a NortaLor Remote host check result.", d.Shown);
        }, Press(DialogResult.Yes), Press(DialogResult.OK), Press(DialogResult.No), ChooseFile(json));
        // The imported check is kept as HostChecks/Shop.json, in the folder that contains the
        // store's root directory.
        Assert.Contains("RDP-Tcp#2", File.ReadAllText(Path.Combine(Path.GetDirectoryName(Store.RootDirectory)!, "HostChecks", "Shop.json")));
    }

    [Fact]
    public void Report_is_exported_from_the_window_and_written_without_one()
    {
        Machine.SaveConnection("Shop", "full address:s:127.0.0.1\r\nusername:s:shop1\r\n");
        var exported = Path.Combine(Machine.Scratch, "export.txt");
        Run(d => Click(Open(d), "Export diagnostic report..."), ChooseFile(exported));
        Assert.Contains("--- Printers on this PC ---", File.ReadAllText(exported));

        // The entry point is non-public, so it is called through reflection; it returns 0 for a
        // successful --report run.
        var main = typeof(MainForm).Assembly.GetType("IxlaTec.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var dir = Path.Combine(Machine.Scratch, "report");
        Assert.Equal(0, main.Invoke(null, new object[] { new[] { "--report", "--out", dir, "--connection", "Shop" } }));
        var report = File.ReadAllText(Path.Combine(dir, ReportWriter.FileName));
        Assert.Contains("Connection:         Shop", report);
        Assert.Contains("  - TVS RP 3160 Gold", report);
        Assert.Contains("Address type:       Loopback", report);
        // The address has no port, so 3389 is assumed, and nothing listens there on loopback.
        Assert.Contains("Reachability:       Cannot reach 127.0.0.1:3389", report);
        Assert.DoesNotContain("shop1", report);
    }

    [Fact]
    public void Connection_file_and_printer_settings_open_in_windows()
    {
        Machine.SaveConnection("Shop", "full address:s:127.0.0.1\r\n");
        Run(d =>
        {
            var form = Open(d);
            Click(form, "Open connection file");
            Click(form, "Open Windows printer settings");
            d.WaitFor(() => Machine.Read("opened.txt").Contains("ms-settings:printers"), "printer settings");
            d.WaitFor(() => Machine.Read("opened.txt").Contains("notepad.exe " + Store.PathFor("Shop")), "notepad");
        });
    }
}

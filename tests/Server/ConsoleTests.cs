/*
 * Exercises the server console tab by tab on the test machine. Machine state is set by writing
 * files such as sessions.txt, services.txt, printers.txt and event files, and settings go into the
 * real registry. Each test opens the form inside Desktop.Run, clicks buttons and answers dialogs
 * with handlers consumed in the order the dialogs appear. It then checks the controls, the
 * messages in d.Shown, files written back and the audit lines added during the test. The audit
 * offset taken in the constructor separates this test's lines from earlier ones.
 */
extern alias server;
using System.Reflection;
using IxlaTec.Core.Licensing;
using IxlaTec.Core.Policy;
using IxlaTec.Core.Rdp;
using IxlaTec.Core.Server;
using Microsoft.Win32;
using server::IxlaTec.Server;
using Xunit;
using static IxlaTec.Tests.Desktop;

namespace IxlaTec.Tests.Server;

/// <summary>The Server Console, tab by tab, run on the stand-ins (stubs/) as root.</summary>
[Collection(StandInsCollection.Name)]
public class ConsoleTests
{
    /// <summary>
    /// Static, so every test shares the same audit file and registry store.
    /// </summary>
    private static readonly AuditLog Audit = new();
    private static readonly LocalMachineRegistryStore Registry = new();
    private readonly long _auditStart;

    public ConsoleTests()
    {
        Machine.Reset();
        // Remembers where the audit log ends now; Audited reads only what is appended after this
        // point.
        _auditStart = File.Exists(Audit.Path) ? new FileInfo(Audit.Path).Length : 0;
    }

    /// <summary>What the audit log got during this test.</summary>
    private string Audited()
    {
        // FileShare.ReadWrite allows reading while the log may still be open for writing.
        using var stream = new FileStream(Audit.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Seek(_auditStart, SeekOrigin.Begin);
        return new StreamReader(stream).ReadToEnd();
    }

    private static ServerConsoleForm Open(Desktop d) => d.Own(new ServerConsoleForm());

    /// <summary>
    /// Maps the text in column 0 to the text in column 1 for each row that has a label in column 0;
    /// rows without one are skipped, and a repeated label would make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> Rows(TableLayoutPanel grid) =>
        Enumerable.Range(0, grid.RowCount).Where(r => grid.GetControlFromPosition(0, r) is not null)
            .ToDictionary(r => grid.GetControlFromPosition(0, r)!.Text, r => grid.GetControlFromPosition(1, r)!.Text);

    /// <summary>
    /// Collects one column's text from every row, column 0 by default.
    /// </summary>
    private static List<string> Items(ListView list, int column = 0) =>
        list.Items.Cast<ListViewItem>().Select(i => i.SubItems[column].Text).ToList();

    /// <summary>
    /// Selects the page so it is the shown tab when its buttons are clicked.
    /// </summary>
    private static TabPage Tab(ServerConsoleForm form, string title)
    {
        var tabs = All<TabControl>(form).Single();
        var page = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == title);
        tabs.SelectedTab = page;
        return page;
    }

    [Fact]
    public void Console_starts_the_trial_once_loads_every_tab_and_refreshes_sessions()
    {
        Run(d =>
        {
            var form = Open(d);
            Assert.Equal(new[] { "License", "Overview", "Multi-user (RDS)", "Users", "Sessions", "Published Apps", "Printing" },
                All<TabControl>(form).Single().TabPages.Cast<TabPage>().Select(p => p.Text));
            // At first only the console's own session is listed, marked as this console.
            Assert.Equal(new[] { "root (this console)" }, Items(Field<ListView>(form, "_sessionList"), 1));
            Assert.NotEmpty(Rows(Field<TableLayoutPanel>(form, "_overview")));
            Assert.Contains("Customer printers (redirected into sessions)", Field<TextBox>(form, "_printing").Text);
            // Adds a remote session for shop1; the form has to pick it up from its periodic
            // refresh, without a Refresh click.
            Machine.Write("sessions.txt", "1\tConsole\troot\t0\t\t0\t0\t0", "2\tRDP-Tcp#2\tshop1\t0\tSHOP-PC\t2\t0\t0");
            d.WaitFor(() => Items(Field<ListView>(form, "_sessionList"), 1).Contains("shop1"), "the 10-second session refresh");
            // Closing and reopening must not start the trial again, as the single audit line below
            // checks.
            form.Close();
            Open(d);
        });
        Assert.Equal(DateOnly.FromDateTime(DateTime.Today), new LicenseStore(Registry).TrialStart);
        Assert.Single(Audited().Split('\n'), l => l.Contains("Trial started (3 days, 1 user)\tOK"));
    }

    [Fact]
    public void License_tab_shows_the_state_and_refuses_keys_that_do_not_verify()
    {
        // The key has the expected prefix, but its signature does not match.
        var keyFile = Path.Combine(Machine.Scratch, "customer.bbrlic");
        File.WriteAllText(keyFile, "BBR1-eyJJZCI6IjEifQ.c2lnbmF0dXJl");
        Run(d =>
        {
            var form = Open(d);
            var license = Tab(form, "License");
            var rows = Rows(Field<TableLayoutPanel>(form, "_licenseGrid"));
            // Shows the current machine identity, which Copy Machine ID later puts on the
            // clipboard.
            Assert.Equal(MachineIdentity.Current(), rows["This computer's Machine ID"]);
            Assert.Equal("1", rows["Users at the same time"]);
            Assert.StartsWith("Trial: 3 day(s) left, 1 user at a time.", Field<Label>(form, "_licenseState").Text);
            // The typed key "ABC-1" fails the prefix check and the loaded file fails the signature
            // check; both are refused and audited.
            Click(license, "Enter license key...");
            Click(license, "Load license file...");
            Click(license, "Copy Machine ID");
            Assert.Equal(MachineIdentity.Current(), Clipboard.GetText());
            // A bad key saved straight to the store shows up after Refresh as an invalid stored
            // key.
            new LicenseStore(Registry).SaveKey("BBR1-x.y");
            Click(license, "Refresh");
            Assert.StartsWith("The stored license key is not valid", Field<Label>(form, "_licenseState").Text);
            // Confirming with Yes removes the key and returns the state to the trial.
            Click(license, "Remove license...");
            Assert.StartsWith("Trial:", Field<Label>(form, "_licenseState").Text);
            // The first four messages are each dialog's title followed by its refusal text.
            Assert.Equal(new[]
            {
                "Enter license key",
                "The stored license key is not valid: it does not start with BBR1-.",
                "Open",
                "The stored license key is not valid: its signature does not match: it was changed, or it was not issued by Pribedex Marketing.",
            }, d.Shown.Take(4));
            Assert.StartsWith("Remove the license from this computer?", d.Shown[4]);
        }, Fill("ABC-1"), Press(DialogResult.OK), ChooseFile(keyFile), Press(DialogResult.OK), Press(DialogResult.Yes));
        Assert.Null(new LicenseStore(Registry).StoredKey);
        var audited = Audited();
        // Two refused activations: the typed key and the loaded file.
        Assert.Equal(2, audited.Split('\n').Count(l => l.Contains("Activate license\tREFUSED: Invalid")));
        Assert.Contains("Remove license\tOK", audited);
    }

    [Fact]
    public void Overview_interprets_the_machine()
    {
        // Events are stamped now so they fall within the last seven days; the 2020 line for shop2
        // falls outside.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // The id-40 line has no user field, only session 2 and code 5.
        Machine.Write("events/Microsoft-Windows-TerminalServices-LocalSessionManager_Operational.txt",
            $"{now}\t21\tshop1\t2\tLOCAL", $"{now}\t25\tshop1\t2\t100.64.0.9", $"{now}\t40\t2\t5", $"2020-01-01 10:00:00\t21\tshop2\t3\tLOCAL");
        // An unexpanded %ProgramFiles% path stored as ExpandString is still recognised as the
        // wrapper.
        Registry.SetValue(PrinterRedirectionPolicy.TermServiceParametersKey, "ServiceDll", @"%ProgramFiles%\RDP Wrapper\rdpwrap.dll", RegistryValueKind.ExpandString);
        Run(d =>
        {
            var form = Open(d);
            var rows = Rows(Field<TableLayoutPanel>(form, "_overview"));
            Assert.StartsWith("Windows 11 Pro 23H2 (build 22631.4317, edition Professional", rows["Windows"]);
            Assert.StartsWith("Several users at once through RDP Wrapper.", rows["Multi-user mode"]);
            Assert.Equal("On", rows["Remote Desktop"]);
            Assert.Equal("Not required - turn it on in Remote Desktop settings", rows["Network Level Authentication"]);
            Assert.Equal("3389", rows["RDP port"]);
            Assert.StartsWith("Yes - each Windows account has ONE session.", rows["One session per user"]);
            // The shop1 events produce this row: the local screen, the remote address and one
            // replacement.
            Assert.StartsWith("'shop1' was used from this PC's own screen and 100.64.0.9 - logins replaced each other 1 time(s)", rows["Shared accounts (last 7 days)"]);
            Assert.Equal("Installed; support for termsrv.dll  unknown", rows["RDP Wrapper"]);
            Assert.Equal("Print Spooler (Spooler): Running, start type Automatic", rows["Print Spooler"]);
            Assert.Equal("Allowed", rows["Client printers"]);
            Assert.Equal("Not installed", rows["Tailscale"]);
            // Opening the settings page is recorded in opened.txt.
            Click(Tab(form, "Overview"), "Open Remote Desktop settings");
            d.WaitFor(() => Machine.Read("opened.txt").Contains("ms-settings:remotedesktop"), "Remote Desktop settings");
        });
    }

    [Fact]
    public void Multi_user_tab_installs_the_roles_restarts_and_sets_licensing_from_the_status_read()
    {
        string? refused = null;
        Run(d =>
        {
            var form = Open(d);
            var page = Tab(form, "Multi-user (RDS)");
            var list = Field<ListView>(form, "_rdsSteps");
            // Row finds a step by its title column; Step returns that row's state text, or an
            // empty string while the row is missing.
            ListViewItem? Row(string title) => list.Items.Cast<ListViewItem>().SingleOrDefault(i => i.SubItems[1].Text == title);
            string Step(string title) => Row(title)?.Text ?? "";
            // The machine starts as a client edition, so the server step is Blocked.
            d.WaitFor(() => Step("Windows Server") == "✖ Blocked", "the client edition to be refused");

            // Writes a server product name into the real registry so that Refresh reads the
            // machine as a server.
            using (var version = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                version.SetValue("ProductName", "Windows Server 2022 Standard");
            Click(page, "Refresh");
            // Before the roles are installed, Restart shows Done.
            d.WaitFor(() => Step("Install Remote Desktop roles") == "➜ To do", "the roles to be missing");
            Assert.Equal("✔ Done", Step("Restart"));
            Click(page, "Install roles...");
            // Installing the roles turns Restart back to To do.
            d.WaitFor(() => Step("Restart") == "➜ To do", "the restart the roles need");
            Assert.Equal("✔ Done", Step("Install Remote Desktop roles"));
            Click(page, "Restart server...");
            // After the restart, the licensing step is the next To do.
            d.WaitFor(() => Step("Set licensing mode and licence server") == "➜ To do", "the restart to be done");
            Click(page, "Set licensing...");
            d.WaitFor(() => Step("Set licensing mode and licence server") == "✔ Done", "the licensing to be set");
            Assert.Equal("Mode: Per User; licence server: BILLING-SERVER.", Row("Set licensing mode and licence server")!.SubItems[2].Text);
            // This setup reports 120 days of grace.
            Assert.Equal("120 day(s) left. After that, users cannot log in until CALs are installed.", Row("Grace period")!.SubItems[2].Text);
            Click(page, "Open RD Licensing Manager");
            Click(page, "Open Licensing Diagnoser");
            d.WaitFor(() => Machine.Read("opened.txt").Contains("licmgr.exe") && Machine.Read("opened.txt").Contains("lsdiag.msc"), "both licensing tools");
            // d.Shown[1], [3] and [5] are the messages after the install, restart and licensing
            // actions.
            Assert.StartsWith("Remote Desktop Session Host and Licensing are installed. Restart the server", d.Shown[1]);
            Assert.StartsWith("The server restarts in 60 seconds.", d.Shown[3]);
            Assert.Equal("Licensing mode set to Per User with licence server BILLING-SERVER.", d.Shown[5]);
        }, Press(DialogResult.Yes), Press(DialogResult.OK), Press(DialogResult.Yes), Press(DialogResult.OK), dialog =>
        {
            // The dialog first rejects a name with a space, leaving the reason in its last label,
            // then accepts BILLING-SERVER.
            All<ComboBox>(dialog).Single().SelectedItem = "Per User";
            Fill("billing server")(dialog);
            refused = All<Label>(dialog).Last().Text;
            Fill("BILLING-SERVER")(dialog);
        }, Press(DialogResult.OK));
        Assert.Equal("Enter a computer name, e.g. BILLING-SERVER.", refused);
        // The restart is requested with a 60-second delay and a reason, recorded in shutdown.log.
        Assert.Contains("restart in 60 s: NortaLor Remote: restarting to finish Remote Desktop Services setup.", Machine.Read("shutdown.log"));
        Assert.Contains("Set RDS licensing: Per User, licence server BILLING-SERVER\tOK", Audited());
    }

    [Fact]
    public void Users_tab_says_why_accounts_cannot_be_read_and_reports_the_refused_change()
    {
        Run(d =>
        {
            var form = Open(d);
            // Listing users fails when the form loads, and the reason appears in the status bar.
            Assert.Equal("Could not list users: This computer has no Windows account database: local users cannot be read or changed here.",
                Field<ToolStripStatusLabel>(form, "_status").Text);
            Click(Tab(form, "Users"), "New user...");
            Assert.Contains("This computer has no Windows account database", d.Shown.Last());
        }, dialog =>
        {
            // A short password keeps the dialog open with a message; valid values then submit it,
            // and the create attempt fails.
            Fill("shop9", "Shop Nine", "short", "short")(dialog);
            Assert.Contains("Password must be at least 8 characters", All<Label>(dialog).Select(l => l.Text).First(t => t.StartsWith("Password must")));
            Fill("shop9", "Shop Nine", "Counter#2026", "Counter#2026")(dialog);
        }, Press(DialogResult.OK));
        Assert.Contains("Create user shop9 (Remote Desktop: yes)\tFAILED: This computer has no Windows account database", Audited());
    }

    [Fact]
    public void Sessions_tab_messages_disconnects_and_logs_off_but_not_its_own_session()
    {
        // Three sessions: the console as root, and remote sessions for shop1 and shop2.
        Machine.Write("sessions.txt", "1\tConsole\troot\t0\t\t0\t0\t0", "2\tRDP-Tcp#2\tshop1\t0\tSHOP-PC\t2\t0\t0", "3\tRDP-Tcp#3\tshop2\t0\tCOUNTER\t2\t0\t0");
        Run(d =>
        {
            var form = Open(d);
            var page = Tab(form, "Sessions");
            var list = Field<ListView>(form, "_sessionList");
            // Columns 1, 2 and 6 hold user, state and session kind.
            Assert.Equal(new[] { "root (this console)|Active|Console", "shop1|Active|Remote", "shop2|Active|Remote" },
                list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text + "|" + i.SubItems[2].Text + "|" + i.SubItems[6].Text));
            // Disconnecting the console's own session is refused with a message, answered by the
            // first OK.
            list.Items[0].Selected = true;
            Click(page, "Disconnect");
            list.Items[1].Selected = true;
            // shop1 gets a message, then is disconnected after a Yes.
            Click(page, "Send message...");
            Click(page, "Disconnect");
            Assert.Equal("Disconnected", list.Items.Cast<ListViewItem>().Single(i => i.SubItems[1].Text == "shop1").SubItems[2].Text);
            list.Items.Cast<ListViewItem>().Single(i => i.SubItems[1].Text == "shop2").Selected = true;
            // Logging off shop2 after a Yes removes its row.
            Click(page, "Log off...");
            Assert.Equal(new[] { "root (this console)", "shop1" }, Items(list, 1));
            Click(page, "Open launcher logs");
            // The launcher log folder is expected to exist after the click.
            Assert.True(Directory.Exists(new server::IxlaTec.LauncherLog().Directory));
        }, Press(DialogResult.OK), Fill("Please save your work."), Press(DialogResult.Yes), Press(DialogResult.Yes), Press(DialogResult.OK));
        // messages.txt records the target session, the title and the text.
        Assert.Equal("session 2 (shop1)\tMessage from administrator\tPlease save your work.\n", Machine.Read("messages.txt"));
        var audited = Audited();
        Assert.Contains("Disconnect session 2 (shop1)\tOK", audited);
        Assert.Contains("Log off session 3 (shop2)\tOK", audited);
    }

    [Fact]
    public void Printing_tab_lists_failed_printers_and_changes_the_host_as_allowed()
    {
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Two failures for one printer that differ only in case, and one for a virtual PDF
        // printer.
        Machine.Write("events/Microsoft-Windows-TerminalServices-Printers_Admin.txt",
            $"{now}\t1111\tTVS RP 3160 Gold\tBill", $"{now}\t1111\tTVS RP 3160 Gold\tbill", $"{now}\t1111\tMicrosoft Print To PDF\tMicrosoft Print to PDF");
        // Both services start out stopped and disabled.
        Machine.Write("services.txt", "Spooler\tPrint Spooler\tStopped\tDisabled", "UmRdpService\tRemote Desktop Services UserMode Port Redirector\tStopped\tDisabled");
        // Group Policy blocks client printers at first, so the first Allow click is refused.
        Registry.SetValue(PrinterRedirectionPolicy.PolicyKey, "fDisableCpm", 1, RegistryValueKind.DWord);
        // A redirected client printer on a TS port is appended; Block and Allow must leave its
        // line unchanged and keep it out of their messages.
        File.AppendAllText(Path.Combine(Machine.State, "printers.txt"), "HP (redirected 2)\tRemote Desktop Easy Print\tTS001\t0\t0\t0\t0\tD:(A;;SWRC;;;WD)\n");
        // The file as it was before any change, compared with the file after Allow.
        var printers = Machine.Read("printers.txt");
        string blocked = "", allowed = "", blockedFile = "";
        Run(d =>
        {
            var form = Open(d);
            var page = Tab(form, "Printing");
            var text = Field<TextBox>(form, "_printing").Text;
            Assert.Contains("  ✖ Bill: driver 'TVS RP 3160 Gold' is not installed on this computer (2 time(s)", text);
            Assert.Contains("  (Ignored: Microsoft Print to PDF - virtual printers.)", text);
            Assert.Contains("Do not allow client printer redirection (policy fDisableCpm): 1", text);
            Assert.Contains("[Problem] The remote computer blocks client printer redirection", text);
            Assert.Contains("[Problem] Print Spooler is not running on the remote computer", text);

            Click(page, "Allow client printer redirection");
            Registry.DeleteValue(PrinterRedirectionPolicy.PolicyKey, "fDisableCpm");
            // With the policy value removed, the second click succeeds.
            Click(page, "Allow client printer redirection");
            Click(page, "Start Print Spooler");
            Click(page, "Start Port Redirector");
            // Block and Allow each report one line per host printer before a blank line, which is
            // why the results are split on "\n\n".
            Click(page, "Block remote users from this PC's printers...");
            blocked = Field<TextBox>(form, "_printing").Text;
            blockedFile = Machine.Read("printers.txt");
            Click(page, "Allow remote users again...");
            allowed = Field<TextBox>(form, "_printing").Text;
            Assert.DoesNotContain("[Problem] Print Spooler is not running", allowed);
            // d.Shown alternates confirmation and result, so the results sit at odd indices.
            Assert.StartsWith("Group Policy 'Do not allow client printer redirection' is Enabled", d.Shown[1]);
            Assert.Equal(new[]
            {
                "Client printer redirection is allowed on the RDP-Tcp listener. Users must reconnect for it to take effect.",
                "Spooler is set to Automatic and started.",
                "UmRdpService is set to Manual and started.",
                "HP LaserJet Pro M404: blocked for remote users\nTVS RP 3160 Gold: blocked for remote users\nMicrosoft Print to PDF: blocked for remote users",
                "HP LaserJet Pro M404: allowed for remote users\nTVS RP 3160 Gold: allowed for remote users\nMicrosoft Print to PDF: allowed for remote users",
            }, new[] { d.Shown[3], d.Shown[5], d.Shown[7], d.Shown[9].Split(new[] { "\n\n" }, StringSplitOptions.None)[0], d.Shown[11].Split(new[] { "\n\n" }, StringSplitOptions.None)[0] });
            Assert.DoesNotContain("redirected 2", d.Shown[8]);
        }, Press(DialogResult.Yes), Press(DialogResult.OK), Press(DialogResult.Yes), Press(DialogResult.OK), Press(DialogResult.Yes), Press(DialogResult.OK),
           Press(DialogResult.Yes), Press(DialogResult.OK), Press(DialogResult.Yes), Press(DialogResult.OK), Press(DialogResult.Yes), Press(DialogResult.OK));
        // The lock marker shows on blocked printers, and no printer shows as printable.
        Assert.Contains("  🔒 blocked for remote users | TVS RP 3160 Gold (TVS RP 3160 Gold)", blocked);
        Assert.DoesNotContain("remote users can print", blocked);
        Assert.Contains("     remote users can print  | TVS RP 3160 Gold (TVS RP 3160 Gold)", allowed);
        Assert.DoesNotContain("redirected 2", allowed);
        // Each of the three host printers got the deny ACE ahead of its allow ACE.
        Assert.Equal(3, blockedFile.Split('\n').Count(l => l.Contains("D:(D;;SW;;;S-1-5-32-555)(A;;LCSWSDRCWDWO;;;BA)")));
        Assert.Contains("TS001\t0\t0\t0\t0\tD:(A;;SWRC;;;WD)", blockedFile);
        // Allow restores printers.txt to exactly its earlier text.
        Assert.Equal(printers, Machine.Read("printers.txt"));
        Assert.Equal(0, Registry.GetValue(PrinterRedirectionPolicy.ListenerKey, "fDisableCpm"));
        // Spooler ends up Automatic and the port redirector Manual, both running.
        Assert.Equal("Spooler\tPrint Spooler\tRunning\tAutomatic\nUmRdpService\tRemote Desktop Services UserMode Port Redirector\tRunning\tManual\n", Machine.Read("services.txt"));
        // The refused attempt is audited as FAILED with the Group Policy reason.
        Assert.Contains("Allow client printer redirection (RDP-Tcp fDisableCpm=0)\tFAILED: Group Policy", Audited());
    }
}

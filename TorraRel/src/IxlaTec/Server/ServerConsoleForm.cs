/*
 * A Windows Forms administration console for a Remote Desktop host that builds seven tabs in its
 * constructor, each pairing a list or text view with a bar of buttons, and fills them once the
 * form is first shown. Button handlers collect input through confirmations or field dialogs and
 * pass the change to Act, or to RdsActAsync on the multi-user tab. Either one writes an audit
 * entry for success or failure, reports the outcome and then reruns the matching refresh.
 * RefreshOverview stores its collected ServerOverview in _info, which the printing report, the app
 * policy label, the publish guard and connection-file export read afterwards. A ten-second timer
 * reloads sessions quietly after the first full refresh. The RDS status is read on a worker thread
 * when its tab is selected and no status has been read yet.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using IxlaTec.Core.Diagnostics;
using IxlaTec.Core.Licensing;
using IxlaTec.Core.Network;
using IxlaTec.Core.Rdp;
using IxlaTec.Core.Server;
using IxlaTec.Core.SystemInfo;
using Timer = System.Windows.Forms.Timer;

namespace IxlaTec.Server;

/// <summary>
/// Graphical administration console. One tab per task: License, Overview (health check),
/// Multi-user (RDS) setup, Users, Sessions (with disconnect / log off / message),
/// Published Apps (RemoteApp) and Printing.
/// Everything here works without the command prompt.
/// </summary>
internal sealed class ServerConsoleForm : Form
{
    /// <summary>
    /// Each service object is created once per form and shared by every handler that uses it; the
    /// RemoteApp publisher and the host configurator each get their own registry store instance.
    /// </summary>
    private readonly ILocalUserManager _users = new LocalUserManager();
    private readonly ISessionManager _sessions = new WtsSessionManager();
    private readonly RemoteAppPublisher _apps = new(new LocalMachineRegistryStore());
    private readonly HostConfigurator _config = new(new LocalMachineRegistryStore(), new WindowsServiceControl());
    private readonly AuditLog _audit = new();

    /// <summary>
    /// RefreshOverview rebuilds this grid from scratch each time: it resets RowCount to zero and
    /// then grows it by one row per label/value pair.
    /// </summary>
    private readonly TableLayoutPanel _overview = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(4) };
    private readonly ListView _userList;
    private readonly ListView _sessionList;
    private readonly ListView _appList;
    /// <summary>
    /// RefreshApps sets the text and colour of this label so that they match the current RemoteApp
    /// restriction and Windows edition.
    /// </summary>
    private readonly Label _appPolicy = new() { Dock = DockStyle.Top, Height = 78, Padding = new Padding(4, 8, 4, 6) };
    private readonly TextBox _printing = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = UiStyle.MonoFont };
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    /// <summary>
    /// The interval is 10,000 ms, or 10 seconds, which matches the hint on the Sessions tab. The
    /// timer is started only at the end of RefreshAll, so no tick runs before the first full
    /// refresh.
    /// </summary>
    private readonly Timer _sessionTimer = new() { Interval = 10_000 };
    /// <summary>
    /// This stays null until RefreshOverview first succeeds. Its readers then fall back:
    /// RefreshApps asks the Windows version directly, export assumes a client edition, and
    /// RefreshPrinting does nothing.
    /// </summary>
    private ServerOverview? _info;

    public ServerConsoleForm()
    {
        // The machine name in the title also shows up in every message box, because Text is passed
        // as the caption, so each prompt names the server being changed.
        Text = "NortaLor Remote Server Console " + AppInfo.Version + " - " + Environment.MachineName;
        Size = new System.Drawing.Size(1040, 700);
        MinimumSize = new System.Drawing.Size(860, 560);
        StartPosition = FormStartPosition.CenterScreen;
        Font = UiStyle.BaseFont;

        // The three lists are readonly fields without initializers, so they are built here; each
        // tuple is a column title and its width in pixels.
        _userList = MakeList(("User", 160), ("Full name", 180), ("Remote Desktop", 120), ("Administrator", 100), ("Enabled", 80), ("Last logon", 150));
        _sessionList = MakeList(("ID", 50), ("User", 180), ("State", 110), ("Client PC", 160), ("Logged on", 150), ("Last input", 150), ("Type", 90));
        _appList = MakeList(("Name", 160), ("Short name", 120), ("Program", 360), ("Starts in", 200));

        // Tabs appear in the order they are added, so License is the first tab the console shows.
        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new System.Drawing.Point(14, 5) };
        tabs.TabPages.Add(LicenseTab());
        tabs.TabPages.Add(OverviewTab());
        var rdsPage = RdsTab();
        tabs.TabPages.Add(rdsPage);
        // The RDS status is read lazily, only when its tab is selected and _rdsStatus is still
        // null. A failed read leaves it null, so selecting the tab again retries.
        tabs.SelectedIndexChanged += async (_, _) =>
        {
            if (tabs.SelectedTab == rdsPage && _rdsStatus is null)
                await RefreshRdsAsync();
        };
        tabs.TabPages.Add(UsersTab());
        tabs.TabPages.Add(SessionsTab());
        tabs.TabPages.Add(AppsTab());
        tabs.TabPages.Add(PrintingTab());

        var title = new Label
        {
            Text = "NortaLor Remote Server Console",
            Font = UiStyle.TitleFont,
            ForeColor = UiStyle.Brand,
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(12, 10, 0, 0),
            UseMnemonic = false
        };

        var statusBar = new StatusStrip();
        statusBar.Items.Add(_status);

        // The Fill control is added first, so it sits at the front of the z-order and is laid out
        // last. It takes whatever space remains after the status strip docks at the bottom and the
        // title docks at the top.
        Controls.Add(tabs);
        Controls.Add(title);
        Controls.Add(statusBar);

        // Ticks pass quiet: true, so a listing failure goes to the status bar instead of opening a
        // modal box every 10 seconds.
        _sessionTimer.Tick += (_, _) => RefreshSessions(quiet: true);
        // The first load runs on Shown rather than in the constructor, so the form is already on
        // screen as the owner of any confirmation StartTrialAndMigrate raises.
        Shown += (_, _) => RefreshAll();
        // Stopping and disposing the timer on close keeps a pending tick from refreshing controls
        // of a closed form.
        FormClosed += (_, _) => _sessionTimer.Dispose();
        // This starting text is replaced by the result of the first action or failed listing.
        _status.Text = "Changes are recorded in " + _audit.Path;
    }

    /// <summary>
    /// MultiSelect is off, so SelectedItems[0] is the only selection the Selected* properties read.
    /// HideSelection is off, so the selected row stays highlighted while focus moves to a button.
    /// </summary>
    private static ListView MakeList(params (string Title, int Width)[] columns)
    {
        var list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false
        };
        foreach (var (title, width) in columns)
            list.Columns.Add(title, width);
        return list;
    }

    /// <summary>
    /// Builds a row of auto-sized buttons docked at the bottom of a tab. Each button runs its
    /// action with no arguments when clicked.
    /// </summary>
    private static FlowLayoutPanel ButtonBar(params (string Text, Action Click)[] buttons)
    {
        var row = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(0, 6, 0, 0)
        };
        foreach (var (text, click) in buttons)
        {
            // A single & would mark a keyboard mnemonic, so it is doubled to show literally; a
            // caption "A & B" keeps its ampersand on screen.
            var button = new Button { Text = text.Replace("&", "&&"), AutoSize = true };
            button.Click += (_, _) => click();
            row.Controls.Add(button);
        }
        return row;
    }

    /// <summary>
    /// Controls are added in the order given, and the first one ends up at the front of the
    /// z-order. A Fill list passed first is therefore laid out after the Top labels and Bottom
    /// bars, taking the space between them.
    /// </summary>
    private static TabPage Page(string title, params Control[] controls)
    {
        var page = new TabPage(title) { Padding = new Padding(10) };
        foreach (var control in controls)
            page.Controls.Add(control);
        return page;
    }

    /// <summary>
    /// Button2 (No) is the default, so pressing Enter declines a destructive change instead of
    /// approving it.
    /// </summary>
    private bool Confirm(string message) =>
        MessageBox.Show(this, message, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    /// <summary>Runs an action, reports the outcome, audits, then refreshes that tab's list.</summary>
    private void Act(string description, Func<string?> action, Action refresh)
    {
        // Only the listed exception types are caught and audited as failures. Any other exception
        // leaves the handler, after the finally block has still restored the cursor and run the
        // refresh.
        try
        {
            UseWaitCursor = true;
            // The action returns null for a plain success. Non-null text is a result worth
            // reading, so it is shown both in the status bar and in an information box.
            var detail = action();
            // The OK entry is written only after the action returns, so an action that throws is
            // logged once, as FAILED, and never as OK.
            _audit.Write(description, "OK");
            // With description "Remove license" and a null detail, the status bar reads "Remove
            // license - done."
            _status.Text = detail ?? description + " - done.";
            if (detail is not null)
                MessageBox.Show(this, detail, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or System.DirectoryServices.AccountManagement.PrincipalException
            or System.Runtime.InteropServices.COMException or IOException or System.ServiceProcess.TimeoutException)
        {
            _audit.Write(description, "FAILED: " + ex.Message);
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
            // The refresh runs in finally, so the tab shows the real state even after a failed or
            // partly applied change.
            refresh();
        }
    }

    // ---------------------------------------------------------------------
    // Refresh (everything the console shows)
    // ---------------------------------------------------------------------

    private void RefreshAll()
    {
        // The order matters. The trial is started before the license is evaluated, and the
        // overview fills _info before RefreshApps reads IsClientEdition. The timer starts only
        // after all lists are loaded.
        StartTrialAndMigrate();
        RefreshLicense();
        RefreshOverview();
        RefreshUsers();
        RefreshSessions(quiet: false);
        RefreshApps();
        _sessionTimer.Start();
    }

    // ---------------------------------------------------------------------
    // Overview
    // ---------------------------------------------------------------------

    private TabPage OverviewTab()
    {
        // The audit log button does nothing while the log file does not exist yet.
        var buttons = ButtonBar(
            ("Refresh", RefreshOverview),
            ("Open Remote Desktop settings", () => Shell("ms-settings:remotedesktop")),
            ("Open audit log", () => { if (File.Exists(_audit.Path)) Shell(_audit.Path); }));
        // The label column is fixed at 240 pixels and the value column takes the rest of the
        // width.
        _overview.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
        _overview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The grid is top-docked and auto-sized, so it can grow taller than the tab; the scrolling
        // panel keeps the lower rows reachable.
        var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        scroller.Controls.Add(_overview);
        return Page("Overview", scroller, buttons);
    }

    private void RefreshOverview()
    {
        // Appends one label/value pair in a new auto-sized row. RowCount++ yields the old count,
        // so the first call uses row 0, the next row 1, and so on.
        void Row(string label, string value, System.Drawing.Color color)
        {
            var row = _overview.RowCount++;
            _overview.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _overview.Controls.Add(new Label { Text = label, AutoSize = true, Font = UiStyle.BoldFont, Margin = new Padding(0, 4, 0, 4) }, 0, row);
            // MaximumSize is 700 wide and 0 high, so long values wrap at 700 pixels with no height
            // limit. UseMnemonic false keeps any & in the text literal.
            _overview.Controls.Add(new Label { Text = value, AutoSize = true, ForeColor = color, MaximumSize = new System.Drawing.Size(700, 0), UseMnemonic = false, Margin = new Padding(0, 4, 0, 4) }, 1, row);
        }

        UseWaitCursor = true;
        // Collection runs on the UI thread. If it throws, the exception leaves this method after
        // the cursor is reset, and the existing rows stay as they were.
        try { _info = ServerOverview.Collect(); }
        finally { UseWaitCursor = false; }
        var info = _info;
        var host = info.Host;

        // Layout is suspended while every row is cleared and re-added, and resumed after the last
        // row.
        _overview.SuspendLayout();
        _overview.Controls.Clear();
        _overview.RowStyles.Clear();
        _overview.RowCount = 0;

        Row("Computer", Environment.MachineName, System.Drawing.Color.Black);
        Row("Windows", info.Windows.ToString(), System.Drawing.Color.Black);
        // RDS and RDP Wrapper modes show as OK, CannotHost shows as bad, and any other mode shows
        // as a warning.
        Row("Multi-user mode", ServerOverview.Describe(info.Mode),
            info.Mode is MultiUserMode.RemoteDesktopServices or MultiUserMode.RdpWrapper ? UiStyle.Ok
            : info.Mode == MultiUserMode.CannotHost ? UiStyle.Bad : UiStyle.Warn);
        Row("Remote Desktop", info.RemoteDesktopEnabled ? "On" : "OFF - turn it on in Remote Desktop settings",
            info.RemoteDesktopEnabled ? UiStyle.Ok : UiStyle.Bad);
        Row("Network Level Authentication", info.NetworkLevelAuthentication ? "Required (recommended)"
            : "Not required - turn it on in Remote Desktop settings",
            info.NetworkLevelAuthentication ? UiStyle.Ok : UiStyle.Warn);
        // Only a port other than 3389 gets the note; port 3390 reads "3390 (customers must add
        // :3390 to the address)".
        Row("RDP port", info.RdpPort == 3389 ? "3389"
            : $"{info.RdpPort} (customers must add :{info.RdpPort} to the address)", System.Drawing.Color.Black);
        Row("One session per user", info.SingleSessionPerUser
            ? "Yes - each Windows account has ONE session. Two people using the same account push each other out: give each person their own account (Users tab)."
            : "No - each login opens a new session", System.Drawing.Color.Black);

        // Only session events from the last 7 days are examined. A place named LOCAL, compared
        // case-insensitively, is shown as this PC's own screen, so one account used locally and
        // from a client named SHOP reads "this PC's own screen and SHOP".
        var shared = SessionEvents.FindSharedAccounts(SessionEvents.Read(7));
        Row("Shared accounts (last 7 days)", shared.Count == 0 ? "None detected" : string.Join("\n",
            shared.Select(s => $"'{s.User}' was used from {string.Join(" and ", s.Places.Select(p => p.Equals("LOCAL", StringComparison.OrdinalIgnoreCase) ? "this PC's own screen" : p))} - " +
            $"logins replaced each other {s.TakeOvers} time(s), last {s.LastSeen:dd-MMM HH:mm}. Create a separate account for the remote person.")),
            shared.Count == 0 ? UiStyle.Ok : UiStyle.Bad);

        // The comparison with true also covers a null Policy, so the wrapper row appears only when
        // the policy is known and reports the wrapper as installed.
        if (host.Policy?.RdpWrapperInstalled == true)
        {
            // The support flag has three states: null means unknown, true means this termsrv.dll
            // version is covered, and false means it is not.
            var support = host.RdpWrapIniSupportsTermsrv is null ? "Installed; support for termsrv.dll " + host.TermsrvVersion + " unknown"
                : host.RdpWrapIniSupportsTermsrv == true ? "Installed; supports termsrv.dll " + host.TermsrvVersion
                : "Installed but does NOT support termsrv.dll " + host.TermsrvVersion + " - Remote Desktop may fail after the last Windows update";
            // Only an explicit false is shown as bad; both supported and unknown are shown as
            // warnings.
            Row("RDP Wrapper", support, host.RdpWrapIniSupportsTermsrv == false ? UiStyle.Bad : UiStyle.Warn);
        }

        if (info.ConnectionBrokerPresent)
            Row("RDS deployment", "A Connection Broker is installed: manage RemoteApps in Server Manager > Remote Desktop Services > Collections.", UiStyle.Warn);

        // A null Spooler reads "unknown" and is coloured bad, because IsRunning == true is false
        // for a null.
        Row("Print Spooler", host.Spooler?.ToString() ?? "unknown", host.Spooler?.IsRunning == true ? UiStyle.Ok : UiStyle.Bad);
        // The Port Redirector counts as OK when it is running, or when it is stopped but not
        // disabled and so can still start.
        Row("Port Redirector (printers)", host.PortRedirectorService?.ToString() ?? "unknown",
            host.PortRedirectorService?.IsRunning == true || host.PortRedirectorService?.IsDisabled == false ? UiStyle.Ok : UiStyle.Bad);
        Row("Client printers", host.Policy?.ClientPrintersBlocked == true ? "BLOCKED - see the Printing tab" : "Allowed",
            host.Policy?.ClientPrintersBlocked == true ? UiStyle.Bad : UiStyle.Ok);

        // Tailscale is queried again on every refresh, so the row reflects the connection at
        // refresh time.
        var tailscale = new TailscaleProbe(new WindowsServiceProbe()).Query();
        Row("Tailscale", tailscale.Summary, tailscale.Connected ? UiStyle.Ok : UiStyle.Muted);

        _overview.ResumeLayout();
        // The printing report is rebuilt last because it reads the _info that was just collected;
        // the Printing tab's Refresh button reaches it through this method.
        RefreshPrinting();
    }

    private void Shell(string target)
    {
        try
        {
            // Shell execution is what lets one method open ms-settings URIs, folders, .msc
            // consoles, executables and the log file through their registered handlers.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            MessageBox.Show(this, "Could not open " + target + ": " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ---------------------------------------------------------------------
    // Users
    // ---------------------------------------------------------------------

    private TabPage UsersTab()
    {
        // Hint text for the Users tab, docked above the list.
        var hint = new Label
        {
            Dock = DockStyle.Top,
            Height = 54,
            ForeColor = UiStyle.Muted,
            Padding = new Padding(2, 4, 2, 6),
            Text = "Local Windows accounts on this computer. Only members of 'Remote Desktop Users' (or Administrators) can connect. "
                 + "Domain accounts are managed in Active Directory."
        };
        var buttons = ButtonBar(
            ("New user...", NewUser),
            ("Reset password...", ResetPassword),
            ("Allow Remote Desktop", () => SetRdp(allow: true)),
            ("Remove Remote Desktop", () => SetRdp(allow: false)),
            ("Enable", () => SetEnabled(true)),
            ("Disable", () => SetEnabled(false)),
            ("Delete...", DeleteUser),
            ("Refresh", RefreshUsers));
        return Page("Users", _userList, hint, buttons);
    }

    /// <summary>
    /// The row Tag carries the LocalUser set in RefreshUsers. The property is null when no row is
    /// selected, and every user action then returns without doing anything.
    /// </summary>
    private LocalUser? SelectedUser => _userList.SelectedItems.Count > 0 ? _userList.SelectedItems[0].Tag as LocalUser : null;

    private void RefreshUsers()
    {
        try
        {
            // Users are listed before the list is cleared, so a directory failure leaves the
            // previous rows on screen.
            var users = _users.List();
            _userList.BeginUpdate();
            _userList.Items.Clear();
            foreach (var user in users)
            {
                var row = new ListViewItem(user.Name + (user.IsCurrentUser ? " (you)" : "")) { Tag = user };
                row.SubItems.Add(user.FullName);
                // Administrators who are not in the Remote Desktop group still show as "Allowed
                // (admin)".
                row.SubItems.Add(user.CanUseRemoteDesktop ? "Allowed" : user.IsAdministrator ? "Allowed (admin)" : "No");
                row.SubItems.Add(user.IsAdministrator ? "Yes" : "");
                row.SubItems.Add(user.Enabled ? "Yes" : "Disabled");
                // A null LastLogon shows as "never".
                row.SubItems.Add(user.LastLogon?.ToString("dd-MMM-yyyy HH:mm") ?? "never");
                // Disabled and built-in accounts are greyed out so they stand apart from ordinary
                // remote users.
                if (!user.Enabled || user.IsBuiltIn)
                    row.ForeColor = UiStyle.Muted;
                _userList.Items.Add(row);
            }
            _userList.EndUpdate();
        }
        catch (Exception ex) when (ex is System.DirectoryServices.AccountManagement.PrincipalException
            or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            // Listing failures only reach the status bar; no message box is shown.
            _status.Text = "Could not list users: " + ex.Message;
        }
    }

    private void NewUser()
    {
        // The dialog returns values by field index: 0 user name, 1 full name, 2 password, 3
        // confirmation, 4 the checkbox, which reads "1" when ticked. The checkbox starts ticked.
        using var dialog = new FieldDialog("New Remote Desktop user",
            "Creates a local Windows account for a customer or staff member. The password goes directly to Windows; NortaLor Remote does not store it.",
            new[]
            {
                new Field("User name:"),
                new Field("Full name:"),
                new Field("Password:", Password: true, Hint: "At least 8 characters. Windows' password policy also applies."),
                new Field("Confirm password:", Password: true),
                new Field("Allow this user to connect with Remote Desktop", "1", Check: true)
            },
            validate: a => LocalUserManager.ValidateNewUser(a[0].Trim(), a[2], a[3]));
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        var values = dialog.Values;
        // The audit description records the name and the Remote Desktop choice but never the
        // password.
        Act($"Create user {values[0].Trim()} (Remote Desktop: {(values[4] == "1" ? "yes" : "no")})",
            () =>
            {
                // The account and full names are trimmed, while the password is passed exactly as
                // validated.
                _users.Create(values[0].Trim(), values[1].Trim(), values[2], allowRemoteDesktop: values[4] == "1");
                return null;
            }, RefreshUsers);
    }

    private void ResetPassword()
    {
        var user = SelectedUser;
        if (user is null)
            return;
        // The dialog reuses the new-user validation with the existing account name, so the same
        // password and confirmation rules apply.
        using var dialog = new FieldDialog("Reset password - " + user.Name,
            "The user must use the new password at their next Remote Desktop login.",
            new[] { new Field("New password:", Password: true), new Field("Confirm password:", Password: true) },
            validate: a => LocalUserManager.ValidateNewUser(user.Name, a[0], a[1]));
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        // Only the first field is used; the confirmation has already been checked by the
        // validator.
        var password = dialog.Values[0];
        Act("Reset password for " + user.Name, () => { _users.SetPassword(user.Name, password); return null; }, RefreshUsers);
    }

    private void SetRdp(bool allow)
    {
        var user = SelectedUser;
        if (user is null)
            return;
        // Only removing access asks for confirmation; granting it runs straight away.
        if (!allow && !Confirm("Remove Remote Desktop access for '" + user.Name + "'? They will not be able to connect any more."))
            return;
        Act((allow ? "Allow" : "Remove") + " Remote Desktop for " + user.Name,
            () => { _users.SetRemoteDesktopAccess(user.Name, allow); return null; }, RefreshUsers);
    }

    private void SetEnabled(bool enabled)
    {
        var user = SelectedUser;
        if (user is null)
            return;
        // Only disabling asks for confirmation; enabling runs straight away.
        if (!enabled && !Confirm("Disable '" + user.Name + "'? They will not be able to sign in until enabled again."))
            return;
        Act((enabled ? "Enable" : "Disable") + " user " + user.Name,
            () => { _users.SetEnabled(user.Name, enabled); return null; }, RefreshUsers);
    }

    private void DeleteUser()
    {
        var user = SelectedUser;
        if (user is null)
            return;
        // Accounts flagged as protected are refused before any confirmation; the message names
        // built-in accounts and the signed-in account.
        if (user.IsProtected)
        {
            MessageBox.Show(this, "Built-in accounts and your own account cannot be deleted here.", Text);
            return;
        }
        // The confirmation states that the account cannot be restored, because deletion goes
        // straight through Act with no undo.
        if (!Confirm("Permanently delete the Windows account '" + user.Name + "'?\n\n"
            + "Their profile folder (C:\\Users\\" + user.Name + ") is NOT deleted, but the account cannot be restored."))
            return;
        Act("Delete user " + user.Name, () => { _users.Delete(user.Name); return null; }, RefreshUsers);
    }

    // ---------------------------------------------------------------------
    // Sessions
    // ---------------------------------------------------------------------

    private TabPage SessionsTab()
    {
        var buttons = ButtonBar(
            ("Send message...", SendMessage),
            ("Disconnect", DisconnectSession),
            ("Log off...", LogOffSession),
            ("Open launcher logs", () => { var dir = new LauncherLog().Directory; Directory.CreateDirectory(dir); Shell(dir); }),
            ("Refresh", () => RefreshSessions(quiet: false)));
        var hint = new Label
        {
            Dock = DockStyle.Top,
            Height = 54,
            ForeColor = UiStyle.Muted,
            Padding = new Padding(2, 4, 2, 6),
            Text = "Disconnect keeps BUSY / Tally running so the user can reconnect. Log off closes their programs: unsaved work is lost. "
                 + "Refreshes every 10 seconds."
        };
        return Page("Sessions", _sessionList, hint, buttons);
    }

    /// <summary>
    /// The row Tag carries the UserSession set in RefreshSessions; null means no row is selected.
    /// </summary>
    private UserSession? SelectedSession => _sessionList.SelectedItems.Count > 0 ? _sessionList.SelectedItems[0].Tag as UserSession : null;

    private void RefreshSessions(bool quiet)
    {
        try
        {
            // The selected session ID is remembered before the list is rebuilt. If session 3 was
            // selected, the new row with ID 3 is selected again; if that session has ended, no row
            // is selected.
            var selected = SelectedSession?.Id;
            // Sessions are listed before the rows are cleared, so a failure keeps the previous
            // rows.
            var sessions = _sessions.List();
            _sessionList.BeginUpdate();
            _sessionList.Items.Clear();
            foreach (var session in sessions)
            {
                var row = new ListViewItem(session.Id.ToString()) { Tag = session };
                row.SubItems.Add(session.Account + (session.IsCurrent ? " (this console)" : ""));
                row.SubItems.Add(session.State.ToString());
                row.SubItems.Add(session.ClientName);
                row.SubItems.Add(session.LogonTime?.ToString("dd-MMM HH:mm") ?? "");
                row.SubItems.Add(session.LastInputTime?.ToString("dd-MMM HH:mm") ?? "");
                row.SubItems.Add(session.IsRemote ? "Remote" : "Console");
                // Disconnected sessions are greyed out, so active users stand out in the list.
                if (session.State == SessionState.Disconnected)
                    row.ForeColor = UiStyle.Muted;
                row.Selected = session.Id == selected;
                _sessionList.Items.Add(row);
            }
            _sessionList.EndUpdate();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // A timer tick or an action refresh reports quietly in the status bar; only the
            // Refresh button and the first load raise a message box.
            if (quiet)
                _status.Text = "Could not list sessions: " + ex.Message;
            else
                MessageBox.Show(this, "Could not list sessions: " + ex.Message, Text);
        }
    }

    private void SendMessage()
    {
        var session = SelectedSession;
        if (session is null)
            return;
        // The message field is prefilled with a restart warning, and the validator rejects a blank
        // or whitespace-only message.
        using var dialog = new FieldDialog("Message to " + session.Account, "",
            new[] { new Field("Message:", "Please save your work. The server will restart in 10 minutes.") },
            validate: a => string.IsNullOrWhiteSpace(a[0]) ? new[] { "Enter a message." } : Array.Empty<string>());
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        var message = dialog.Values[0];
        Act($"Send message to session {session.Id} ({session.Account})",
            () => { _sessions.SendMessage(session.Id, "Message from administrator", message); return null; }, () => RefreshSessions(quiet: true));
    }

    private void DisconnectSession()
    {
        var session = SelectedSession;
        if (session is null)
            return;
        // The session running this console cannot be disconnected from here, because that would
        // cut off the window making the change.
        if (session.IsCurrent)
        {
            MessageBox.Show(this, "That is the session running this console.", Text);
            return;
        }
        if (!Confirm("Disconnect " + session.Account + "? Their programs keep running and they can reconnect."))
            return;
        Act($"Disconnect session {session.Id} ({session.Account})", () => { _sessions.Disconnect(session.Id); return null; }, () => RefreshSessions(quiet: true));
    }

    private void LogOffSession()
    {
        var session = SelectedSession;
        if (session is null)
            return;
        // The console's own session cannot be logged off here either, because that would close
        // this console along with the session's programs.
        if (session.IsCurrent)
        {
            MessageBox.Show(this, "That is the session running this console.", Text);
            return;
        }
        if (!Confirm("Log off " + session.Account + "?\n\nAll their programs, including BUSY or Tally, "
            + "will be closed and UNSAVED WORK WILL BE LOST."))
            return;
        Act($"Log off session {session.Id} ({session.Account})", () => { _sessions.LogOff(session.Id); return null; }, () => RefreshSessions(quiet: true));
    }

    // ---------------------------------------------------------------------
    // Published apps
    // ---------------------------------------------------------------------

    private TabPage AppsTab()
    {
        var buttons = ButtonBar(
            ("Publish program...", PublishApp),
            ("Remove", UnpublishApp),
            ("Create customer connection file...", ExportConnection),
            ("App Menu for users...", AssignApps),
            ("Create App Menu connection file...", ExportMenuConnection),
            ("Allow published programs only", RestrictApps),
            ("Refresh", RefreshApps));
        return Page("Published Apps", _appList, _appPolicy, buttons);
    }

    private void AssignApps()
    {
        // App Menu entries are left out, so at least one real published program must exist before
        // programs can be assigned.
        var programs = _apps.List().Where(a => !a.IsMenu).ToList();
        if (programs.Count == 0)
        {
            MessageBox.Show(this, "Publish BUSY, Tally or another program first.", Text);
            return;
        }
        var accounts = new List<string>();
        // Only enabled, non-built-in accounts that can use Remote Desktop, directly or as
        // administrators, are offered. A directory error leaves the list empty, and the dialog
        // still opens.
        try { accounts = _users.List().Where(u => u.Enabled && !u.IsBuiltIn && (u.CanUseRemoteDesktop || u.IsAdministrator)).Select(u => u.Name).ToList(); }
        catch (Exception ex) when (ex is System.DirectoryServices.AccountManagement.PrincipalException or System.Runtime.InteropServices.COMException) { }

        // The assignment form gets its own registry-backed menu configuration and this console's
        // audit log, so it records its own changes.
        using var dialog = new AppAssignmentForm(new AppMenuConfig(new LocalMachineRegistryStore()), programs, accounts, _audit);
        dialog.ShowDialog(this);
    }

    private void ExportMenuConnection()
    {
        // The menu runs from this executable, so a problem with the current process path stops the
        // export before anything is published.
        var problem = RemoteAppPublisher.LauncherProblem(Environment.ProcessPath);
        if (problem is not null)
        {
            MessageBox.Show(this, problem, Text);
            return;
        }
        // Publishing is offered only when no menu entry exists. If the offer is declined and no
        // menu was published earlier, nothing is exported.
        if (!_apps.List().Any(a => a.IsMenu)
            && Confirm("Publish the NortaLor App Menu on this computer?\n\nCustomers then need only ONE connection file. After logging in they see a small window with a button for each program you assigned to them (App Menu for users...)."))
        {
            Act("Publish NortaLor App Menu", () => { _apps.PublishMenu(Environment.ProcessPath); return null; }, RefreshApps);
        }
        // The list is read again after the optional publish, so a menu that was just published is
        // found here.
        var menu = _apps.List().FirstOrDefault(a => a.IsMenu);
        if (menu is not null)
            ExportConnection(menu with { Name = "NortaLor Apps" });
    }

    private PublishedApp? SelectedApp => _appList.SelectedItems.Count > 0 ? _appList.SelectedItems[0].Tag as PublishedApp : null;

    private void RefreshApps()
    {
        // The edition comes from the last overview when one exists; otherwise a non-server Windows
        // version counts as a client edition.
        var client = _info?.IsClientEdition ?? !WindowsVersionInfo.Current().IsServer;
        _appPolicy.Text = (_apps.OnlyPublishedAppsAllowed
                ? "Only the programs listed here can be started as RemoteApps. "
                : "WARNING: any program can be started as a RemoteApp. Click 'Allow published programs only'. ")
            + (client ? "RemoteApp on Windows 10/11 is not an officially supported Microsoft configuration: test it before giving it to customers. " : "")
            + "If a published program opens the FULL desktop: that user still has a desktop session open. Log it off on the Sessions tab, then connect again.";
        // The label is black only when apps are restricted and the host is a server edition; any
        // other combination uses the warning colour.
        _appPolicy.ForeColor = _apps.OnlyPublishedAppsAllowed && !client ? System.Drawing.Color.Black : UiStyle.Warn;

        _appList.BeginUpdate();
        _appList.Items.Clear();
        foreach (var app in _apps.List())
        {
            var row = new ListViewItem(app.Name) { Tag = app };
            row.SubItems.Add(app.Alias);
            row.SubItems.Add(app.Path);
            // The fourth column shows the program's folder when it starts there, or the System32
            // note otherwise. A menu entry gets a fixed description instead.
            row.SubItems.Add(!app.IsMenu ? (app.StartInProgramFolder ? Path.GetDirectoryName(app.Path) ?? "" : "System32 (Windows default)") : "App Menu (shows the user's programs)");
            // A program whose path is missing on disk is shown in red, because launching it would
            // fail.
            if (!File.Exists(app.Path))
                row.ForeColor = UiStyle.Bad;
            _appList.Items.Add(row);
        }
        _appList.EndUpdate();
    }

    private void PublishApp()
    {
        // The guard applies only once an overview has reported a Connection Broker; before the
        // first overview, publishing proceeds.
        if (_info?.ConnectionBrokerPresent == true)
        {
            MessageBox.Show(this, "This server has an RDS deployment with a Connection Broker. Publish programs in Server Manager > Remote Desktop Services > Collections.", Text);
            return;
        }
        var suggestions = RemoteAppPublisher.SuggestBillingApps().ToList();
        // With no suggestions, first is the default value, and its null Name, Alias and Path fall
        // back to empty fields below.
        var first = suggestions.FirstOrDefault();
        using var dialog = new FieldDialog("Publish a program",
            suggestions.Count > 0
                ? "Found on this computer: " + string.Join(", ", suggestions.Select(s => s.Path)) + ". Check the program path before publishing."
                : "Customers will see only this program in its own window, not the whole desktop.",
            new[]
            {
                new Field("Display name:", first.Name ?? ""),
                new Field("Short name:", first.Alias ?? "", Hint: "Letters, digits or _ only, e.g. BUSY or TallyPrime."),
                new Field("Program (.exe):", first.Path ?? "", Hint: "Full path, e.g. C:\\BusyWin\\Busy21.exe or C:\\Program Files\\TallyPrime\\tally.exe"),
                new Field("Start in the program's own folder (needed for BUSY and other older programs)", "1", Check: true,
                    Hint: "Works like 'Start in' on a desktop shortcut. Windows otherwise starts RemoteApps in System32.")
            },
            validate: a =>
            {
                // The validator checks a temporary app built from the trimmed fields, the same
                // trimming used for the app that is actually published.
                var problems = new List<string>(RemoteAppPublisher.Validate(new PublishedApp { Name = a[0].Trim(), Alias = a[1].Trim(), Path = a[2].Trim() }));
                // The launcher check is added only when the start-in-folder box is ticked, so an
                // unusable launcher does not block publishing without it.
                if (a[3] == "1")
                {
                    var launcherProblem = RemoteAppPublisher.LauncherProblem(Environment.ProcessPath);
                    if (launcherProblem is not null) problems.Add(launcherProblem);
                }
                return problems;
            },
            extra: d =>
            {
                // The extra hook adds a Browse button that writes the chosen file into input 2,
                // the program path field.
                var browse = new Button { Text = "Browse...", AutoSize = true, Dock = DockStyle.Bottom };
                browse.Click += (_, _) =>
                {
                    using var picker = new OpenFileDialog { Filter = "Programs (*.exe)|*.exe" };
                    if (picker.ShowDialog(d) == DialogResult.OK) d.Input(2).Text = picker.FileName;
                };
                d.Controls.Add(browse);
            });
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        var values = dialog.Values;
        var app = new PublishedApp { Name = values[0].Trim(), Alias = values[1].Trim(), Path = values[2].Trim(), StartInProgramFolder = values[3] == "1" };
        // Short names are compared case-insensitively, so "busy" matches an existing "BUSY".
        // Declining the replacement cancels the whole publish.
        if (_apps.List().Any(a => a.Alias.Equals(app.Alias, StringComparison.OrdinalIgnoreCase))
            && !Confirm("A program with short name '" + app.Alias + "' is already published. Replace it?"))
            return;

        // The executable's own path is passed along with the app.
        Act($"Publish RemoteApp {app.Alias} = {app.Path}{(app.StartInProgramFolder ? " (start in program folder)" : "")}", () => { _apps.Publish(app, Environment.ProcessPath); return null; }, RefreshApps);
    }

    private void UnpublishApp()
    {
        // Removal works by the selected app's short name, which the duplicate check above treats
        // as case-insensitive.
        var app = SelectedApp;
        if (app is null)
            return;
        if (!Confirm("Stop publishing '" + app.Name + "'? Customers using its connection file will no longer be able to open it."))
            return;
        Act("Unpublish RemoteApp " + app.Alias, () => { _apps.Unpublish(app.Alias); return null; }, RefreshApps);
    }

    private void RestrictApps()
    {
        // When apps are already restricted, the console only reports it and changes nothing.
        if (_apps.OnlyPublishedAppsAllowed)
        {
            MessageBox.Show(this, "Already restricted to published programs.", Text);
            return;
        }
        if (!Confirm("Allow only the programs listed here to start as RemoteApps (recommended)?"))
            return;
        Act("Restrict RemoteApp to published programs", () => { _apps.RestrictToPublishedApps(); return null; }, RefreshApps);
    }

    private void ExportConnection()
    {
        var app = SelectedApp;
        // This overload is reached from the button and needs a selected row; the menu export calls
        // the other overload directly.
        if (app is null)
        {
            MessageBox.Show(this, "Select a published program first.", Text);
            return;
        }
        ExportConnection(app);
    }

    private void ExportConnection(PublishedApp app)
    {
        var tailscale = new TailscaleProbe(new WindowsServiceProbe()).Query();
        // The first Tailscale address containing a dot, an IPv4 one, is preferred; otherwise the
        // machine name is used. A non-default port is then appended, so server SRV on port 3390
        // becomes "SRV:3390".
        var address = tailscale.Connected
            ? tailscale.SelfIps.FirstOrDefault(ip => ip.Contains('.')) ?? Environment.MachineName
            : Environment.MachineName;
        // A non-default RDP port must be carried into the .rdp file.
        if (_info is { RdpPort: var rdp and not 3389 })
            address += ":" + rdp;

        using var dialog = new FieldDialog("Connection file for " + app.Name,
            "Creates a .rdp file for the customer. On their PC: NortaLor Remote > Import .rdp. Printer redirection is turned on. No user name or password is stored in it.",
            new[]
            {
                new Field("Address customers connect to:", address, Hint: "Tailscale 100.x.y.z address recommended. Do not use a public internet IP.")
            },
            validate: v => HostAddress.TryParse(v[0], out _, out var error) ? Array.Empty<string>() : new[] { "Address: " + error });
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        // The address is parsed again after OK; the validator has already passed for the same
        // text, so host is set.
        HostAddress.TryParse(dialog.Values[0], out var host, out _);

        // The default file name joins the app name and the machine; app "Accounts" on SRV gives
        // "Accounts on SRV.rdp" on the desktop.
        using var save = new SaveFileDialog
        {
            FileName = app.Name + " on " + Environment.MachineName + ".rdp",
            Filter = "Remote Desktop file (*.rdp)|*.rdp",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };
        if (save.ShowDialog(this) != DialogResult.OK)
            return;
        // Export bypasses Act, so it is audited here, a failed save as well.
        var description = $"Export RemoteApp connection file for {app.Alias} ({host})";
        try
        {
            // Without an overview, the file is created as for a client-edition host.
            RemoteAppPublisher.CreateConnectionFile(host, app, hostIsClientEdition: _info?.IsClientEdition ?? true).Save(save.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _audit.Write(description, "FAILED: " + ex.Message);
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // OK is recorded only after Save returns, and the status bar shows the path that was
        // written.
        _audit.Write(description, "OK");
        _status.Text = "Saved " + save.FileName;
    }

    // ---------------------------------------------------------------------
    // Printing
    // ---------------------------------------------------------------------

    private TabPage PrintingTab()
    {
        var buttons = ButtonBar(
            ("Allow client printer redirection", () =>
            {
                // Printer redirection is allowed only after confirmation; whatever text the
                // configurator returns is shown by Act, and the overview is refreshed.
                if (!Confirm("Allow customers' printers to be redirected into Remote Desktop sessions on this computer?\n\n"
                    + "(Sets fDisableCpm = 0 on the RDP-Tcp listener. Group Policy is not changed.)"))
                    return;
                Act("Allow client printer redirection (RDP-Tcp fDisableCpm=0)", () => _config.AllowClientPrinters(), RefreshOverview);
            }),
            ("Start Print Spooler", () =>
            {
                if (!Confirm("Set the Print Spooler service to Automatic and start it?"))
                    return;
                // The Spooler is set to Automatic, while the Port Redirector below is set to
                // Manual. The boolean argument chooses between the two start types.
                Act("Start Print Spooler (Automatic)", () => _config.EnsureServiceRunning("Spooler", automaticStart: true), RefreshOverview);
            }),
            ("Start Port Redirector", () =>
            {
                if (!Confirm("Set 'Remote Desktop Services UserMode Port Redirector' to Manual (Windows default) and start it?\n\n"
                    + "This service creates redirected printers in sessions."))
                    return;
                Act("Start UmRdpService (Manual)", () => _config.EnsureServiceRunning("UmRdpService", automaticStart: false), RefreshOverview);
            }),
            ("Block remote users from this PC's printers...", () => SetHostPrintersBlocked(blocked: true)),
            ("Allow remote users again...", () => SetHostPrintersBlocked(blocked: false)),
            ("Open printer settings", () => Shell("ms-settings:printers")),
            ("Refresh", RefreshOverview));
        return Page("Printing", _printing, buttons);
    }

    /// <summary>Printer names cached from the last diagnosis, in the same order as on screen.</summary>
    private IReadOnlyList<HostPrinter> _hostPrinters = Array.Empty<HostPrinter>();

    private void SetHostPrintersBlocked(bool blocked)
    {
        // Printers are read again at click time, so the list in the question is exactly the set
        // that gets changed, and the cache is updated.
        _hostPrinters = PrinterAccess.ListHostPrinters();
        if (_hostPrinters.Count == 0)
        {
            MessageBox.Show(this, "No printers installed on this computer were found.", Text);
            return;
        }

        var administrators = new List<string>();
        // Administrators who are also Remote Desktop users are named in the warning, because
        // blocking applies to them too. A directory error simply leaves the note out.
        try { administrators = _users.List().Where(u => u.IsAdministrator && u.CanUseRemoteDesktop).Select(u => u.Name).ToList(); }
        catch (Exception ex) when (ex is System.DirectoryServices.AccountManagement.PrincipalException or System.Runtime.InteropServices.COMException) { }

        var names = string.Join("\n", _hostPrinters.Select(p => "  • " + p.Name));
        var question = blocked
            ? "Block remote users from printing to the printers installed on THIS computer?\n\n" + names + "\n\n"
              + "Remote users (members of 'Remote Desktop Users', e.g. shop1) will print to their own printers instead. "
              + "Windows may still list these printers, but refuses jobs from remote users. "
              + "People working at this computer as an administrator are not affected."
              + (administrators.Count > 0 ? "\n\nNote: " + string.Join(", ", administrators) + " is an administrator AND in Remote Desktop Users, so they will be blocked too." : "")
              + "\n\nRemote users must sign in with their OWN account (not this PC's administrator account) for this to apply."
            : "Allow remote users to print to this computer's printers again?\n\n" + names;
        if (!Confirm(question))
            return;

        Act(blocked ? "Block Remote Desktop Users from host printers" : "Allow Remote Desktop Users on host printers",
            () =>
            {
                // The per-printer result lines are joined and returned, so Act shows them in the
                // status bar and in a message box.
                var lines = PrinterAccess.SetRemoteUsersBlocked(_hostPrinters, blocked);
                return string.Join("\n", lines) + "\n\nUsers must log off and connect again for this to apply to open BUSY / Tally windows.";
            },
            RefreshOverview);
    }

    private void RefreshPrinting()
    {
        // Nothing is shown until an overview has been collected, because the report reads host
        // state from _info.
        if (_info is null)
            return;
        var host = _info.Host;
        var lines = new List<string>
        {
            "Customer printers (redirected into sessions)",
            "============================================",
            ""
        };

        // Failures from the last 7 days are split: virtual printers are only named, and the others
        // are reported as missing drivers. With three failures, one of them virtual, two lines are
        // listed and the virtual one appears in the Ignored note.
        var failures = PrinterAccess.ReadFailedClientPrinters(7);
        var missingDrivers = failures.Where(f => !f.IsVirtual).ToList();
        if (missingDrivers.Count == 0)
        {
            lines.Add("No customer printer failed to appear in the last 7 days.");
        }
        else
        {
            lines.Add("These customer printers could NOT be created in the remote session (last 7 days):");
            foreach (var failure in missingDrivers)
                lines.Add($"  ✖ {failure.Printer}: driver '{failure.Driver}' is not installed on this computer ({failure.Times} time(s), last {failure.Last:dd-MMM HH:mm}).");
            lines.Add("  → Install exactly that driver on this computer (from the printer maker's website), then log the user off and connect again.");
        }
        if (failures.Count > missingDrivers.Count)
            lines.Add("  (Ignored: " + string.Join(", ", failures.Where(f => f.IsVirtual).Select(f => f.Printer).Distinct()) + " - virtual printers.)");

        lines.Add("");
        lines.Add("This computer's own printers");
        lines.Add("----------------------------");
        // The printer list read here also replaces the cache shared with SetHostPrintersBlocked.
        _hostPrinters = PrinterAccess.ListHostPrinters();
        foreach (var printer in _hostPrinters)
            lines.Add($"  {(printer.RemoteUsersBlocked ? "🔒 blocked for remote users" : "   remote users can print ")} | {printer.Name} ({printer.Driver})");
        // The advice appears only while at least one host printer is still open to remote users.
        if (_hostPrinters.Any(p => !p.RemoteUsersBlocked))
            lines.Add("  → So remote users print only to their OWN printer: click 'Block remote users from this PC's printers'.");

        lines.Add("");
        lines.Add("Printer redirection settings on this computer");
        lines.Add("=============================================");
        lines.Add("");
        // With no policy data, this section has a heading but no body.
        if (host.Policy is not null)
            lines.AddRange(host.Policy.Describe());
        lines.Add("");
        lines.Add("Findings");
        lines.Add("--------");
        // Host-only findings are listed, except those coded HOST_NOT_IN_SESSION.
        foreach (var finding in DiagnosticEngine.EvaluateHostOnly(host).Where(f => f.Code != "HOST_NOT_IN_SESSION"))
        {
            lines.Add($"[{finding.Severity}] {finding.Title}");
            // Empty details are skipped, so a finding can take just its severity line and actions.
            if (finding.Detail.Length > 0)
                lines.Add("    " + finding.Detail);
            foreach (var action in finding.Actions)
                lines.Add("    -> " + action);
        }
        lines.Add("");
        lines.Add("To see which printers each customer gets, they run 'NortaLor Remote Host Check' inside their own session.");

        // Lines are joined with CR LF, which a multiline Windows TextBox needs to show line
        // breaks.
        _printing.Text = string.Join("\r\n", lines);
        // Moving the caret to the start keeps the report scrolled to its top with nothing
        // selected.
        _printing.Select(0, 0);
    }

    // ---------------------------------------------------------------------
    // Licence
    // ---------------------------------------------------------------------

    private readonly LicenseStore _license = new(new LocalMachineRegistryStore());
    /// <summary>
    /// Rebuilt on each RefreshLicense, in the same way as the overview grid.
    /// </summary>
    private readonly TableLayoutPanel _licenseGrid = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(4) };
    private readonly Label _licenseState = new() { Dock = DockStyle.Top, AutoSize = false, Height = 56, Font = UiStyle.BoldFont, Padding = new Padding(4, 8, 4, 0) };
    /// <summary>
    /// This stays empty until RefreshLicense runs, and the Copy button does nothing while it is
    /// empty.
    /// </summary>
    private string _machineId = "";

    private TabPage LicenseTab()
    {
        // The label column is 260 pixels wide and the values fill the rest.
        _licenseGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260));
        _licenseGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var buttons = ButtonBar(
            ("Enter license key...", EnterLicenseKey),
            ("Load license file...", LoadLicenseFile),
            ("Copy Machine ID", () =>
            {
                if (_machineId.Length > 0)
                {
                    Clipboard.SetText(_machineId);
                    _status.Text = "Machine ID copied: " + _machineId;
                }
            }),
            ("Remove license...", RemoveLicense),
            ("Refresh", RefreshLicense));

        var intro = new Label
        {
            Dock = DockStyle.Top,
            Height = 64,
            ForeColor = UiStyle.Muted,
            Padding = new Padding(4, 8, 4, 0),
            Text = "To buy or renew: send this computer's Machine ID with the customer name, mobile and email to Pribedex Marketing. You receive a license key valid for one year; paste it with 'Enter license key...'."
        };

        // Because docking lays out the last-added control first, the Bottom button bar is placed
        // first and the state label ends up topmost, with the grid and then the intro below it.
        var page = new TabPage("License") { Padding = new Padding(10) };
        page.Controls.Add(intro);
        page.Controls.Add(_licenseGrid);
        page.Controls.Add(_licenseState);
        page.Controls.Add(buttons);
        return page;
    }

    /// <summary>Starts the trial when the console is first opened, and offers to
    /// point published programs at this application if a launcher from the previous
    /// product name is still set in them.</summary>
    private void StartTrialAndMigrate()
    {
        // Today's local date is used for both the trial start and the last-seen record.
        var today = DateOnly.FromDateTime(DateTime.Today);
        try
        {
            // First open is decided before the trial is started: it is true only when neither a
            // trial start nor a key is stored, so the trial audit entry is written once.
            var firstOpen = _license.TrialStart is null && _license.StoredKey is null;
            _license.EnsureTrialStarted(today);
            _license.RecordSeen(today);
            if (firstOpen)
                _audit.Write("Trial started (3 days, 1 user)", "OK");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
        }

        var exe = Environment.ProcessPath;
        // The check runs only when the running executable has that file name, compared
        // case-insensitively.
        if (exe is not null && Path.GetFileName(exe).Equals("TorraRel.exe", StringComparison.OrdinalIgnoreCase))
        {
            // A count of zero skips the prompt entirely.
            var old = _apps.LaunchersNeedingRetarget(exe);
            if (old > 0 && Confirm($"{old} published program(s) still use the older NortaLor Remote app and will stop working when it is removed.\n\nUpdate them to use NortaLor Remote Server ({exe})?"))
                Act("Update published programs to NortaLor Remote Server", () => "Updated: " + string.Join(", ", _apps.RetargetLaunchers(exe)) + ". Customers' connection files keep working.", RefreshApps);
        }
    }

    private void RefreshLicense()
    {
        // Same row-appending helper as in RefreshOverview, without per-value colours.
        void Row(string label, string value)
        {
            var row = _licenseGrid.RowCount++;
            _licenseGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _licenseGrid.Controls.Add(new Label { Text = label, AutoSize = true, Font = UiStyle.BoldFont, Margin = new Padding(0, 4, 0, 4) }, 0, row);
            _licenseGrid.Controls.Add(new Label { Text = value, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 4, 0, 4) }, 1, row);
        }

        // If the identity cannot be read, the literal "unknown" is used, and that is what Copy
        // Machine ID would copy.
        try { _machineId = MachineIdentity.Current(); }
        catch (InvalidOperationException) { _machineId = "unknown"; }

        var status = _license.Evaluate(DateOnly.FromDateTime(DateTime.Today), _machineId);
        _licenseState.Text = status.Message;
        // The guarded arm comes first: a license with 15 days left shows in the warning colour,
        // and one with 16 days shows as OK.
        _licenseState.ForeColor = status.State switch
        {
            LicenseState.Licensed when status.DaysLeft <= 15 => UiStyle.Warn,
            LicenseState.Licensed => UiStyle.Ok,
            LicenseState.Trial => UiStyle.Warn,
            LicenseState.Expired or LicenseState.Invalid => UiStyle.Bad,
            _ => UiStyle.Bad
        };

        var count = 0;
        // The evaluator is called with no current user and an unlimited seat count only to read
        // how many users are connected. A session listing error leaves the count at 0.
        try { count = LicenseEvaluator.CanStart(_sessions.List(), currentUser: "", int.MaxValue).CurrentUsers; }
        catch (System.ComponentModel.Win32Exception) { }

        _licenseGrid.SuspendLayout();
        _licenseGrid.Controls.Clear();
        _licenseGrid.RowStyles.Clear();
        _licenseGrid.RowCount = 0;
        Row("This computer's Machine ID", _machineId);
        // License details appear only when the status carries a decoded license.
        if (status.License is { } license)
        {
            Row("License ID", license.Id);
            Row("Customer", license.CustomerName);
            Row("Mobile", license.Mobile);
            Row("Email", license.Email);
            Row("Valid from - until", $"{license.IssuedOn:dd-MMM-yyyy} - {license.ExpiresOn:dd-MMM-yyyy}");
        }
        // A maximum of zero or less shows as not activated.
        Row("Users at the same time", status.MaxUsers > 0 ? status.MaxUsers.ToString() : "none (not activated)");
        Row("Remote users connected now", $"{count}");
        _licenseGrid.ResumeLayout();
    }

    private void EnterLicenseKey()
    {
        using var dialog = new FieldDialog("Enter license key",
            "Paste the whole key you received from Pribedex Marketing (it starts with BBR1-).",
            new[] { new Field("License key:") },
            validate: v => LicenseKey.Normalize(v[0]).Length == 0 ? new[] { "Paste the license key." } : Array.Empty<string>());
        if (dialog.ShowDialog(this) == DialogResult.OK)
            Activate(dialog.Values[0]);
    }

    private void LoadLicenseFile()
    {
        using var dialog = new OpenFileDialog { Filter = "NortaLor license (*.bbrlic)|*.bbrlic|Text files (*.txt)|*.txt" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            Activate(File.ReadAllText(dialog.FileName));
    }

    private void Activate(string key)
    {
        // The store supplies the effective date rather than the raw calendar date.
        var today = _license.EffectiveToday(DateOnly.FromDateTime(DateTime.Today));
        // With no trial start, the key is judged on its own, against the effective date and this
        // machine's ID.
        var check = LicenseEvaluator.Evaluate(key, trialStart: null, today, _machineId, LicensePublicKey.Spki);
        // Any result other than Licensed is refused before anything is saved, and the audit
        // records REFUSED with the state.
        if (check.State != LicenseState.Licensed)
        {
            _audit.Write("Activate license", "REFUSED: " + check.State);
            MessageBox.Show(this, check.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The key is saved only after it has been evaluated as Licensed. The returned message
        // reaches the status bar and a dialog, and the license tab is then refreshed.
        Act($"Activate license {check.License!.Id} ({check.License.CustomerName}, {check.MaxUsers} users, until {check.License.ExpiresOn:yyyy-MM-dd})",
            () => { _license.SaveKey(key); return "License activated. " + check.Message; }, RefreshLicense);
    }

    private void RemoveLicense()
    {
        // With no stored key there is nothing to remove, and the button does nothing.
        if (_license.StoredKey is null)
            return;
        if (!Confirm("Remove the license from this computer?\n\nRemote users will not be able to open programs until a license is entered again."))
            return;
        Act("Remove license", () => { _license.RemoveKey(); return null; }, RefreshLicense);
    }

    // ---------------------------------------------------------------------
    // Multi-user RDS
    // ---------------------------------------------------------------------

    private readonly RdsSetup _rds = new(new WindowsRegistryReader());
    /// <summary>
    /// The Details column starts at 560 pixels; RdsTab sets that width again.
    /// </summary>
    private readonly ListView _rdsSteps = MakeList(("Status", 90), ("Step", 300), ("Details", 560));
    private readonly TextBox _rdsDetail = new() { Dock = DockStyle.Bottom, Height = 76, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly Label _rdsBusy = new() { AutoSize = true, ForeColor = UiStyle.Muted, Padding = new Padding(8, 8, 0, 0) };
    /// <summary>
    /// Each step action maps to the button that performs it, so RefreshRdsAsync can enable only the
    /// buttons whose action appears in the current steps.
    /// </summary>
    private readonly Dictionary<StepAction, Button> _rdsButtons = new();
    /// <summary>
    /// This stays null until a status read succeeds; tab selection uses that to decide whether to
    /// read.
    /// </summary>
    private RdsStatus? _rdsStatus;

    private TabPage RdsTab()
    {
        var intro = new Label
        {
            Dock = DockStyle.Top,
            Height = 58,
            Padding = new Padding(2, 4, 2, 6),
            ForeColor = UiStyle.Muted,
            Text = "Licensed multi-user Remote Desktop on Windows Server (no RDP Wrapper). Work through the steps from top to bottom. "
                 + "Every button asks before changing anything. Buying RDS CALs and activating the licence server are done with Microsoft."
        };
        _rdsSteps.Columns[2].Width = 560;
        // Selecting a step shows its title and full detail in the text box under the list.
        _rdsSteps.SelectedIndexChanged += (_, _) =>
        {
            if (_rdsSteps.SelectedItems.Count > 0 && _rdsSteps.SelectedItems[0].Tag is SetupStep step)
                _rdsDetail.Text = step.Title + ": " + step.Detail;
        };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        // A button is registered for enabling only when it has a step action. The Diagnoser and
        // Refresh buttons are never added to the map, so they stay enabled.
        Button Add(string text, Func<Task> click, StepAction? action = null)
        {
            var button = new Button { Text = text, AutoSize = true };
            // The handler awaits the click task, so a slow step keeps the UI thread free while it
            // runs.
            button.Click += async (_, _) => await click();
            bar.Controls.Add(button);
            if (action is { } a)
                _rdsButtons[a] = button;
            return button;
        }
        Add("Install roles...", InstallRolesAsync, StepAction.InstallRoles);
        Add("Restart server...", RestartAsync, StepAction.Restart);
        Add("Set licensing...", SetLicensingAsync, StepAction.SetLicensing);
        Add("Open RD Licensing Manager", () => { Shell("licmgr.exe"); return Task.CompletedTask; }, StepAction.OpenLicensingManager);
        Add("Open Licensing Diagnoser", () => { Shell("lsdiag.msc"); return Task.CompletedTask; });
        Add("Refresh", RefreshRdsAsync);
        bar.Controls.Add(_rdsBusy);

        // Action buttons start disabled and are enabled only after the first successful status
        // read.
        foreach (var button in _rdsButtons.Values)
            button.Enabled = false;
        return Page("Multi-user (RDS)", _rdsSteps, _rdsDetail, intro, bar);
    }

    private async Task RefreshRdsAsync()
    {
        try
        {
            _rdsBusy.Text = "Reading Remote Desktop Services status...";
            UseWaitCursor = true;
            // The status is read on a thread-pool thread, and the rest of the method resumes on
            // the UI thread to update the controls.
            _rdsStatus = await Task.Run(() => _rds.ReadStatus());
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException
            or InvalidOperationException or FormatException)
        {
            // A read that throws (registry or status output) is shown here, and the list is left
            // as it was; Refresh reads again.
            _rdsBusy.Text = "Could not read Remote Desktop Services status: " + ex.Message;
            // On a failed read the list, _rdsStatus and the buttons keep their previous state.
            return;
        }
        finally
        {
            UseWaitCursor = false;
        }
        _rdsBusy.Text = $"Checked at {DateTime.Now:HH:mm:ss}.";

        // The advisor turns the status into ordered steps, which are shown top to bottom.
        var steps = RdsAdvisor.Steps(_rdsStatus);
        _rdsSteps.BeginUpdate();
        _rdsSteps.Items.Clear();
        foreach (var step in steps)
        {
            var state = step.State switch
            {
                StepState.Done => "✔ Done",
                StepState.Todo => "➜ To do",
                StepState.Warning => "⚠ Check",
                StepState.Blocked => "✖ Blocked",
                _ => "– Later"
            };
            // Subitems keep their own style and do not take the row's style.
            var row = new ListViewItem(state) { Tag = step, UseItemStyleForSubItems = false };
            row.SubItems.Add(step.Title);
            row.SubItems.Add(step.Detail);
            row.ForeColor = step.State switch
            {
                StepState.Done => UiStyle.Ok,
                StepState.Warning => UiStyle.Warn,
                StepState.Blocked => UiStyle.Bad,
                StepState.Todo => UiStyle.Brand,
                _ => UiStyle.Muted
            };
            row.ToolTipText = step.Detail;
            _rdsSteps.Items.Add(row);
        }
        _rdsSteps.ShowItemToolTips = true;
        _rdsSteps.EndUpdate();

        // The first step that needs attention, whether to do, warning or blocked, is selected.
        // When every step is done, the first row is selected, and selecting it fills the detail
        // box.
        var next = _rdsSteps.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Tag is SetupStep s && s.State is StepState.Todo or StepState.Warning or StepState.Blocked)
                   ?? (_rdsSteps.Items.Count > 0 ? _rdsSteps.Items[0] : null);
        if (next is not null)
            next.Selected = true;

        // Each button is enabled only if its action still has work for it to do; a blocked step
        // offers no action, and the steps that wait for the roles do not hold back installing them.
        foreach (var (action, button) in _rdsButtons)
            button.Enabled = steps.Any(s => s.Action == action);
    }

    private async Task RdsActAsync(string description, Func<string> action)
    {
        // Every action button is disabled during the operation, so a second click cannot start
        // another one.
        foreach (var button in _rdsButtons.Values)
            button.Enabled = false;
        _rdsBusy.Text = description + "...";
        UseWaitCursor = true;
        try
        {
            // The action runs off the UI thread; its returned text is shown in an information box
            // on success.
            var result = await Task.Run(action);
            _audit.Write(description, "OK");
            MessageBox.Show(this, result, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.Text.Json.JsonException or KeyNotFoundException)
        {
            _audit.Write(description, "FAILED: " + ex.Message);
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
        }
        // The status is read again whatever the outcome, and that read enables the buttons again.
        // If it fails, they stay disabled until a later refresh succeeds.
        await RefreshRdsAsync();
    }

    private Task InstallRolesAsync()
    {
        // Declining returns a completed task, so the click handler finishes without any change.
        if (!Confirm("Install the Windows Server roles 'Remote Desktop Session Host' and 'Remote Desktop Licensing'?\n\n"
            + "This takes a few minutes and needs a restart afterwards. From then on, each user or device that connects needs an RDS CAL (a 120-day grace period starts now)."))
            return Task.CompletedTask;
        return RdsActAsync("Install RDS-RD-Server and RDS-Licensing roles", _rds.InstallRoles);
    }

    private Task RestartAsync()
    {
        // Other sessions are counted to warn about lost work. A listing error leaves the count at
        // 0, and the warning is left out.
        var sessions = 0;
        try { sessions = _sessions.List().Count(s => !s.IsCurrent); }
        catch (System.ComponentModel.Win32Exception) { }
        if (!Confirm("Restart this server in 60 seconds?\n\n"
            + (sessions > 0 ? $"{sessions} other user session(s) are open: their unsaved work in BUSY / Tally will be lost. Use 'Send message' on the Sessions tab first.\n\n" : "")
            + "You can cancel within 60 seconds by running: shutdown /a"))
            return Task.CompletedTask;
        // ScheduleRestart is passed as a method group, which fits the Func<string> parameter.
        return RdsActAsync("Restart server to finish RDS setup", RdsSetup.ScheduleRestart);
    }

    private Task SetLicensingAsync()
    {
        // A domain-joined server suggests Per User and any other server suggests Per Device; the
        // dialog opens with that choice.
        var suggestMode = _rdsStatus?.PartOfDomain == true ? RdsLicensingMode.PerUser : RdsLicensingMode.PerDevice;
        using var dialog = new FieldDialog("Set Remote Desktop licensing",
            "Choose the type of RDS CALs you bought. " + (_rdsStatus?.PartOfDomain == true
                ? "Per User CALs are tracked in Active Directory."
                : "This server is not in a domain: Per Device is recommended, because Per User CALs can only be tracked with Active Directory."),
            new[] { new Field("CAL type:", suggestMode == RdsLicensingMode.PerUser ? "Per User" : "Per Device", Choices: new[] { "Per Device", "Per User" }), new Field("Licence server:", Environment.MachineName, Hint: "Usually this server, because the Licensing role was installed here.") },
            validate: v => new Regex(@"^[A-Za-z0-9][A-Za-z0-9.\-]{0,62}$").IsMatch(v[1].Trim()) ? Array.Empty<string>() : new[] { "Enter a computer name, e.g. BILLING-SERVER." });
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return Task.CompletedTask;

        // Any value other than "Per User" is treated as Per Device.
        var mode = dialog.Values[0] == "Per User" ? RdsLicensingMode.PerUser : RdsLicensingMode.PerDevice;
        var server = dialog.Values[1].Trim();
        return RdsActAsync("Set RDS licensing: " + RdsAdvisor.Describe(mode) + ", licence server " + server,
            () => _rds.SetLicensing(mode, server));
    }
}

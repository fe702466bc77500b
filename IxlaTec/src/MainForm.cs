/*
 * Main window that lists saved Remote Desktop connection files held by a ConnectionStore and lets
 * the user create, edit, import, delete and start them. LoadList rebuilds the list after any
 * change to the store and then calls ShowDetails. ShowDetails reloads the selected file and
 * rebuilds the detail text, the Connect button state and the status bar. Connect first removes a
 * conflicting Windows saved login, then hands the started process to the SessionTracker, whose
 * Changed event triggers more ShowDetails refreshes. Saved logins are looked up by the host parsed
 * from the file's "full address", both when showing details and when connecting.
 */
using System.Drawing;
using System.IO;
using System.Runtime.Versioning;
using System.Windows.Forms;
using IxlaTec.Core.Diagnostics;
using IxlaTec.Core.Rdp;

namespace IxlaTec;

/// <summary>
/// What the person at the ACCOUNTING PC works with day to day: a list of saved connections (the
/// computers they can open, plus the shared folder and printer settings for each) and a Connect
/// button.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class MainForm : Form
{
    /// <summary>
    /// Single source of connection names, files and paths; the names shown in the list are the ones
    /// it returns from ListNames.
    /// </summary>
    private readonly ConnectionStore _store = new();
    /// <summary>
    /// The same tracker is passed to the printer form, so both windows see the same set of running
    /// sessions.
    /// </summary>
    private readonly SessionTracker _sessions = new();

    /// <summary>
    /// IntegralHeight off lets the list fill its docked area exactly instead of shrinking to a
    /// whole number of item rows.
    /// </summary>
    private readonly ListBox _list = new()
    {
        Dock = DockStyle.Fill,
        IntegralHeight = false,
        Font = UiStyle.BaseFont,
    };

    private readonly Label _details = new()
    {
        Dock = DockStyle.Fill,
        Padding = new Padding(12),
        Font = UiStyle.BaseFont,
    };

    private readonly Button _connect = new()
    {
        Text = "Connect",
        AutoSize = true,
        MinimumSize = new Size(150, 36),
        Font = UiStyle.BoldFont,
    };

    /// <summary>
    /// A doubled ampersand shows one literal '&amp;'; a single one would mark the next letter as a
    /// keyboard mnemonic.
    /// </summary>
    private readonly Button _printers = new()
    {
        Text = "Printers && Devices...",
        AutoSize = true,
        MinimumSize = new Size(150, 36),
    };

    /// <summary>
    /// Only the height is constrained; the button stays hidden until LoginText finds a saved login
    /// for the selected computer.
    /// </summary>
    private readonly Button _forgetLogin = new()
    {
        Text = "Forget saved login",
        AutoSize = true,
        MinimumSize = new Size(0, 36),
    };

    /// <summary>
    /// Saved logins are kept per host, not per connection, so two connections to the same computer
    /// share one.
    /// </summary>
    private readonly ISavedLoginStore _savedLogins = new CmdKeySavedLoginStore();

    /// <summary>
    /// Spring makes the label take all the width the status strip has left.
    /// </summary>
    private readonly ToolStripStatusLabel _status = new()
    {
        Spring = true,
        TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
    };

    public MainForm()
    {
        Text = "NortaLor Remote " + AppInfo.Version + " - Harbor Supplies";
        Size = new Size(820, 520);
        MinimumSize = new Size(640, 420);
        StartPosition = FormStartPosition.CenterScreen;
        Font = UiStyle.BaseFont;

        var heading = new Label
        {
            Text = "NortaLor Remote",
            Font = UiStyle.TitleFont,
            ForeColor = UiStyle.Brand,
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 4, 0, 0),
        };
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 58,
            Padding = new Padding(0, 8, 12, 6),
        };
        header.Controls.Add(heading);

        var manage = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(0, 4, 0, 0),
        };
        manage.Controls.Add(MakeButton("New...", (_, _) => NewConnection()));
        manage.Controls.Add(MakeButton("Edit...", (_, _) => EditConnection()));
        manage.Controls.Add(MakeButton("Import .rdp...", (_, _) => ImportConnection()));
        manage.Controls.Add(MakeButton("Delete", (_, _) => DeleteConnection()));

        var left = new Panel
        {
            Dock = DockStyle.Left,
            Width = 380,
            Padding = new Padding(12, 0, 6, 8),
        };
        // WinForms docks controls from the last added to the first, so the bottom buttons and the
        // top caption are placed before the list fills the remaining space.
        left.Controls.Add(_list);
        left.Controls.Add(new Label { Text = "Saved connections", Dock = DockStyle.Top, Height = 22, Font = UiStyle.BoldFont });
        left.Controls.Add(manage);

        var buttonRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(10, 6, 0, 0),
        };
        buttonRow.Controls.Add(_connect);
        buttonRow.Controls.Add(_printers);
        buttonRow.Controls.Add(_forgetLogin);

        var right = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(6, 22, 12, 8),
        };
        right.Controls.Add(_details);
        right.Controls.Add(buttonRow);

        var bar = new StatusStrip();
        bar.Items.Add(_status);

        // Same docking order as above: the status bar is docked at the bottom, then the header at
        // the top, then the left panel, and the right panel fills what is left.
        Controls.Add(right);
        Controls.Add(left);
        Controls.Add(header);
        Controls.Add(bar);

        // Selecting a connection only refreshes the details; double-clicking it and the Connect
        // button both start a session.
        _list.SelectedIndexChanged += (_, _) => ShowDetails();
        _list.DoubleClick += (_, _) => Connect();
        _connect.Click += (_, _) => Connect();
        _printers.Click += (_, _) => OpenPrinters();
        _forgetLogin.Click += (_, _) => ForgetSavedLogin();
        // Tracker events from a process exit are raised off the UI thread, so that refresh is
        // marshalled back with BeginInvoke; a start (Connect) refreshes at once, before its message.
        _sessions.Changed += () => { if (InvokeRequired) BeginInvoke(new Action(ShowDetails)); else ShowDetails(); };

        LoadList();
    }

    /// <summary>
    /// Null when nothing is selected; the items are the store's name strings.
    /// </summary>
    private string? Selected => _list.SelectedItem as string;

    private static Button MakeButton(string text, EventHandler onClick)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += onClick;
        return button;
    }

    // ----------------------------------------------------------------- data ---

    private void LoadList(string? select = null)
    {
        // Rebuilds the list from the store and keeps the selection on the requested name, or on
        // the first entry when that is not possible.
        _list.Items.Clear();
        foreach (var name in _store.ListNames())
        {
            _list.Items.Add(name);
        }

        if (select is not null)
        {
            // The list holds stored names, so the requested name goes through SafeName before it
            // is matched against the items.
            _list.SelectedItem = ConnectionStore.SafeName(select);
        }

        // An empty store leaves the index at -1, and ShowDetails then shows the help text instead
        // of file details.
        if (_list.SelectedIndex < 0 && _list.Items.Count > 0)
        {
            _list.SelectedIndex = 0;
        }

        // Called explicitly so the details refresh even when the selected index ends up unchanged
        // and no SelectedIndexChanged event fires.
        ShowDetails();
    }

    private void ShowDetails()
    {
        var name = Selected;
        _connect.Enabled = name is not null;
        // Hidden by default; LoginText shows it again only when a saved login exists. An empty
        // list or an unreadable file therefore leaves it hidden.
        _forgetLogin.Visible = false;

        if (name is null)
        {
            _details.Text = "No connection yet.\n\n"
                + "CUSTOMER PC: click 'New...' and enter the address of the BUSY / Tally computer "
                + "(for example its Tailscale address 100.x.y.z), or 'Import .rdp...' for the "
                + "connection file you were sent.";
            _status.Text = "Connections are stored in " + _store.RootDirectory;
            return;
        }

        try
        {
            var file = _store.Load(name);
            // The setting has three states: true, false, or null when the file gives no value,
            // which is shown as the Windows default.
            var printers = file.PrinterRedirectionSetting switch
            {
                true => "Enabled",
                false => "DISABLED",
                _ => "Not set (Windows default: enabled)",
            };
            var problems = file.Validate();

            // LoginText is evaluated inside this expression and sets the forget button's
            // visibility as a side effect. The shared-folder line shows the folder for one shared
            // drive, a hint to edit when several are shared, and "none" otherwise.
            _details.Text = $"{name}\n\n"
                + $"Computer:  {file.GetString("full address") ?? "(not set)"}\n"
                + (file.IsRemoteApp ? $"Opens:  {file.RemoteAppName} only (RemoteApp)\n" : "Opens:  full remote desktop\n")
                + LoginText(file)
                + $"Printer redirection:  {printers}\n"
                + (SharedFolder.SharedDrive(file) is { } drive
                    ? $"Shared folder:  {SharedFolder.ClientFolder(drive)}  (X: in BUSY / Tally)\n"
                    : SharedFolder.SharesMoreThanOneDrive(file)
                        ? "Shared folder:  several drives shared (Edit to share only one)\n"
                        : "Shared folder:  none\n")
                + $"Session:  {(_sessions.IsRunning(name) ? "Open (started from NortaLor Remote)" : "Not connected")}\n\n"
                + (problems.Count > 0 ? "Problems:\n- " + string.Join("\n- ", problems) : "Settings are valid.");
            _status.Text = _store.PathFor(name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only read and access errors are caught here; any other exception from Load or
            // Validate propagates.
            _details.Text = name + "\n\nThe connection file could not be read: " + ex.Message;
        }
    }

    /// <summary>
    /// Shows who mstsc will log in as, including a login Windows has saved on this PC for the
    /// computer. This shows the person that saved login explicitly, so it is not a hidden second
    /// identity that takes over later.
    /// </summary>
    private string LoginText(RdpFile file)
    {
        // When the address cannot be parsed, the host is null, no saved login is looked up and the
        // forget button stays hidden.
        var host = HostAddress.TryParse(file.GetString("full address"), out var address, out _) ? address.Host : null;
        var savedUser = host is null ? null : _savedLogins.GetSavedUser(host);
        _forgetLogin.Visible = savedUser is not null;

        // The file's own user name wins, then the saved login, then the placeholder. For example,
        // no user name in the file and a saved login "shop1" shows "shop1".
        string who = file.UserName ?? savedUser ?? "(Windows will ask)";
        // Asking every time takes precedence over a saved login when describing what will happen
        // at login.
        string behaviour = file.AlwaysAskPassword
            ? "asks for password every time"
            : savedUser is not null
                ? "logs in AUTOMATICALLY with the saved login on this PC"
                : "Windows asks for the password";

        // The note appears only when both names exist and SameUser judges them different.
        string note = savedUser is not null
                      && file.UserName is not null
                      && !SavedLoginPolicy.SameUser(savedUser, file.UserName)
            ? "\nNote: this PC has a saved login for '" + savedUser + "'. Click 'Forget saved login' to stop using it.\n"
            : "";

        return $"Logs in as:  {who} ({behaviour})\n{note}";
    }

    private void ForgetSavedLogin()
    {
        var name = Selected;
        if (name is null)
        {
            return;
        }

        try
        {
            // An address that cannot be parsed ends the command silently, without a refresh.
            if (!HostAddress.TryParse(_store.Load(name).GetString("full address"), out var address, out _))
            {
                return;
            }

            var savedUser = _savedLogins.GetSavedUser(address.Host);
            // The saved login may have disappeared since the details were drawn; refreshing hides
            // the now useless button.
            if (savedUser is null)
            {
                ShowDetails();
                return;
            }

            var answer = MessageBox.Show(
                this,
                $"This PC has saved the login '{savedUser}' for {address.Host}, so Remote Desktop logs in without asking.\n\n"
                + "Delete this saved login? Next time Windows will ask for the user name and password.",
                Text,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (answer != DialogResult.Yes)
            {
                return;
            }

            // The details are refreshed first: ShowDetails puts the file's path in the status bar.
            var deleted = _savedLogins.Forget(address.Host);
            ShowDetails();
            _status.Text = deleted
                ? "Saved login for " + address.Host + " deleted."
                : "The saved login could not be deleted.";
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError(ex.Message);
        }

        // Reached only after an error was shown, so the display matches whatever state remains.
        ShowDetails();
    }

    // ------------------------------------------------------------- commands ---

    private void NewConnection()
    {
        using var dialog = new ConnectionDialog();
        // The name-collision check comes after the dialog, so declining to replace discards
        // everything entered.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        if (!MayReplace(dialog.ConnectionName))
        {
            return;
        }

        // Printer redirection is written as 0 only when it is turned off; otherwise the key is
        // left unset and Windows' default applies.
        var file = ConnectionStore.CreateNew(dialog.Address);
        if (!dialog.RedirectPrinters)
        {
            file.SetInt("redirectprinters", 0);
        }

        dialog.ApplyLoginSettings(file);
        dialog.ApplyShareSettings(file);
        _store.Save(dialog.ConnectionName, file);
        // Reloads the list and selects the new entry, which also refreshes its details.
        LoadList(dialog.ConnectionName);
    }

    private void EditConnection()
    {
        var original = Selected;
        if (original is null)
        {
            return;
        }

        RdpFile file;
        try
        {
            // Loaded before the dialog so it opens with the current values; if the read fails,
            // nothing is changed.
            file = _store.Load(original);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError(ex.Message);
            return;
        }

        using var dialog = new ConnectionDialog(original, file);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The address is always rewritten from the dialog, even when it was not edited.
        file.SetString("full address", dialog.Address.ToString());
        // Written only when the choice differs from the effective value, so an unset key stays
        // unset when the user keeps the default.
        if (dialog.RedirectPrinters != file.PrinterRedirectionEffective)
        {
            file.SetInt("redirectprinters", dialog.RedirectPrinters ? 1 : 0);
        }

        dialog.ApplyLoginSettings(file);
        dialog.ApplyShareSettings(file);

        // Names are compared after SafeName and case-insensitively; otherwise renaming only the
        // letter case, or to a name that maps to the same file, would delete the file just saved.
        // A rename onto another connection asks first, as New does.
        var renamed = !string.Equals(ConnectionStore.SafeName(dialog.ConnectionName), ConnectionStore.SafeName(original), StringComparison.OrdinalIgnoreCase);
        // Declining the replacement returns before saving, leaving the original file untouched.
        if (renamed && !MayReplace(dialog.ConnectionName))
        {
            return;
        }

        // Saving under the new name before deleting the old one means a failing save never leaves
        // the connection without a file.
        _store.Save(dialog.ConnectionName, file);

        if (renamed)
        {
            _store.Delete(original);
        }

        LoadList(dialog.ConnectionName);
    }

    /// <summary>True when no connection is called <paramref name="name"/>, or the user agrees to replace it.</summary>
    private bool MayReplace(string name) =>
        !_store.Exists(name)
        || MessageBox.Show(this, "A connection named '" + name + "' already exists. Replace it?",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;

    private void ImportConnection()
    {
        using var openFile = new OpenFileDialog
        {
            Filter = "Remote Desktop files (*.rdp)|*.rdp",
            Title = "Import an existing Remote Desktop connection",
        };
        if (openFile.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // The imported connection is then loaded by the file's base name; for example
            // "C:\Files\Office.rdp" gives "Office".
            var name = Path.GetFileNameWithoutExtension(openFile.FileName);
            _store.Import(openFile.FileName);
            var file = _store.Load(name);
            if (file.UserName is null)
            {
                // The person never said who they sign in as on the BUSY PC: make Windows ask once
                // instead of using whatever account the file was exported with.
                file.SetInt("prompt for credentials", 1);
                _store.Save(name, file);
            }

            // LoadList selects the imported entry, so the EditConnection call below edits that
            // entry.
            LoadList(name);
            if (file.UserName is null)
            {
                MessageBox.Show(
                    this,
                    "Imported. Now enter the Windows user this person signs in with on the BUSY / Tally computer (for example shop1).",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                // Opens the edit dialog straight away so a user name can be entered for the
                // imported connection.
                EditConnection();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError(ex.Message);
        }
    }

    private void DeleteConnection()
    {
        var name = Selected;
        if (name is null)
        {
            return;
        }

        if (MessageBox.Show(this, "Delete the connection '" + name + "'?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        _store.Delete(name);
        // No name is passed, so the first remaining entry is selected, or the help text is shown
        // if none remain.
        LoadList();
    }

    private void Connect()
    {
        var name = Selected;
        if (name is null)
        {
            return;
        }

        try
        {
            var path = _store.PathFor(name);
            // The conflicting saved login is removed before the launch, so the new session cannot
            // pick it up.
            var note = RemoveConflictingSavedLogin(_store.Load(name));
            // The tracker raises Changed at once, so the details show "Open" before the status
            // text is set on the next line.
            _sessions.Track(name, MstscLauncher.Launch(path));
            // The note is either empty or begins with a space, so it can be appended directly.
            _status.Text = "Started Remote Desktop for '" + name + "'." + note;
        }
        catch (Exception ex) when (ex is InvalidDataException or FileNotFoundException or IOException
                                       or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            ShowError(ex.Message + "\n\nOpen 'Printers & Devices...' and click 'Run diagnostics' for details.");
        }
    }

    /// <summary>
    /// Deletes Windows' saved login for this connection's computer when the saved-login policy
    /// gives a reason to. Returns a sentence for the status bar describing what happened, or an
    /// empty string when nothing was done.
    /// </summary>
    private string RemoveConflictingSavedLogin(RdpFile file)
    {
        // Without a parsable host there is no saved login to check, so an empty string means no
        // action was taken.
        if (!HostAddress.TryParse(file.GetString("full address"), out var address, out _))
        {
            return "";
        }

        var savedUser = _savedLogins.GetSavedUser(address.Host);
        // The policy decides from the file and the saved user; a null reason leaves the saved
        // login in place.
        var reason = SavedLoginPolicy.ReasonToForget(file, savedUser);
        if (reason is null)
        {
            return "";
        }

        // Forget reports success as a bool; on failure the user is pointed to the manual button
        // instead.
        return _savedLogins.Forget(address.Host)
            ? " Removed the saved login because " + reason + ": Windows will ask for the user name and password."
            : " Could not remove the saved login for '" + savedUser + "': click 'Forget saved login'.";
    }

    private void OpenPrinters()
    {
        // The selection may be null; the form gets the same store and tracker this window uses.
        using var printerForm = new PrinterRedirectionForm(_store, Selected, _sessions);
        printerForm.ShowDialog(this);
        // Refreshes afterwards because the printer form can change the selected connection's
        // settings.
        ShowDetails();
    }

    private void ShowError(string message)
    {
        // Every error is shown as a modal warning owned by this window and titled with its
        // caption.
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}

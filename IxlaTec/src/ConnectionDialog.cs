using IxlaTec.Core.Rdp;

namespace IxlaTec;

/// <summary>
/// Add / edit one saved connection: a computer to reach and the Windows account to sign in with.
/// </summary>
internal sealed class ConnectionDialog : Form
{
    private readonly TextBox _name = new() { Width = 320 };
    private readonly TextBox _address = new() { Width = 320 };
    private readonly TextBox _user = new() { Width = 320 };
    private readonly CheckBox _askPassword = new() { Text = "Ask for the password every time", AutoSize = true };
    private readonly CheckBox _printers = new() { Text = "Use this PC's printers on the remote computer", AutoSize = true, Checked = true };
    private readonly CheckBox _shareFolder = new() { Text = "Share a folder for exports and PDFs (NortaLor Remote Files)", AutoSize = true };
    private readonly ComboBox _shareDrive = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    private readonly Label _shareInfo = new() { AutoSize = true, ForeColor = UiStyle.Muted, MaximumSize = new System.Drawing.Size(440, 0) };
    private readonly Label _error = new() { AutoSize = true, ForeColor = UiStyle.Bad, MaximumSize = new System.Drawing.Size(440, 0) };

    /// <summary>What the connection is called (cleaned up).</summary>
    public string ConnectionName { get; private set; } = "";

    /// <summary>Where to connect. Set when the dialog is accepted.</summary>
    public HostAddress Address { get; private set; }

    /// <summary>Account used for the connection; empty means "ask at connect time".</summary>
    public string UserName => _user.Text.Trim();

    /// <summary>True when the password should be asked every time (never remembered).</summary>
    public bool AlwaysAskPassword => _askPassword.Checked;

    /// <summary>
    /// True when printers on this computer should also be offered on the remote computer,
    /// so whatever someone prints there arrives here.
    /// </summary>
    public bool RedirectPrinters => _printers.Checked;

    /// <param name="existingName">
    /// Name of the connection being edited, or null to start a new one. Sets the window
    /// title and the initial name; the name can always be changed.
    /// </param>
    public ConnectionDialog(string? existingName = null, RdpFile? existing = null)
    {
        Text = existingName is null ? "New connection" : "Edit connection";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = UiStyle.BaseFont;
        Padding = new Padding(14);

        _name.Text = existingName ?? "";
        _address.Text = existing?.GetString("full address") ?? "";
        _user.Text = existing?.UserName ?? "";
        if (existing is not null)
        {
            _printers.Checked = existing.PrinterRedirectionEffective;
            _askPassword.Checked = existing.AlwaysAskPassword;
        }

        // Only ready local drives (fixed or removable) that have a letter.
        foreach (var d in System.IO.DriveInfo.GetDrives()
                     .Where(d => d.IsReady && d.DriveType is System.IO.DriveType.Removable or System.IO.DriveType.Fixed && d.Name.IndexOf(':') == 1))
        {
            // Keeps only the letter and colon, e.g. "D:\" becomes "D:", which is the form compared
            // against "C:" and the saved drive below.
            _shareDrive.Items.Add(d.Name[..2]);
        }
        // The shared drive currently in the file, if any, picks the initial selection; otherwise
        // C: is preferred, then the first listed drive, or nothing when no drive qualifies.
        char? current = existing is not null ? SharedFolder.SharedDrive(existing) : null;
        _shareFolder.Checked = current is not null;
        // A drive read from the file that is not in the list (not ready, or not fixed or
        // removable) leaves nothing selected, and then ApplyShareSettings removes sharing even
        // with the box checked.
        _shareDrive.SelectedItem = current is not null ? $"{current}:" : _shareDrive.Items.Contains("C:")
            ? "C:" : _shareDrive.Items.Cast<object>().FirstOrDefault();
        // Set before the first RefreshShareInfo so that, with sharing on but no drive selected,
        // RefreshShareInfo keeps this warning instead of clearing it.
        if (existing is not null && SharedFolder.SharesMoreThanOneDrive(existing))
        {
            _shareInfo.Text = "This connection currently shares several (or all) drives. " +
                              "Saving with this option shares only the drive chosen here.";
        }
        _shareFolder.CheckedChanged += (_, _) => RefreshShareInfo();
        _shareDrive.SelectedIndexChanged += (_, _) => RefreshShareInfo();
        RefreshShareInfo();

        // Save keeps DialogResult.None so the form stays open; only Accept sets OK after every
        // check passes, and each failed check returns with a message in _error instead.
        var save = new Button { Text = "Save", DialogResult = DialogResult.None, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        save.Click += (_, _) => Accept();

        AcceptButton = save;
        CancelButton = cancel;

        var layout = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            Dock = DockStyle.Fill
        };
        int row = 0;
        AddRow("Name:", _name);
        AddRow("Computer:", _address);
        AddRow(null, Hint("e.g. 100.101.102.103, billing-pc.tailnet.ts.net, or 192.168.1.20:3389"));
        AddRow("Windows user:", _user);
        AddRow(null, Hint("The account on the BUSY / Tally computer, e.g. shop1. Each person " +
                          "needs their OWN account: if two people use the same account, they push each other out."));
        AddRow(null, _askPassword);
        AddRow(null, _printers);
        var sharePanel = new FlowLayoutPanel { AutoSize = true, Margin = Padding.Empty };
        sharePanel.Controls.Add(_shareFolder);
        sharePanel.Controls.Add(new Label
        {
            Text = "on drive",
            AutoSize = true,
            Margin = new Padding(6, 6, 0, 0)
        });
        sharePanel.Controls.Add(_shareDrive);
        AddRow(null, sharePanel);
        AddRow(null, _shareInfo);
        AddRow(null, _error);
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(save);
        AddRow(null, buttons);
        Controls.Add(layout);
        return;

        // A null label leaves column 0 empty, so hints, check boxes and buttons line up under the
        // input column. Every call takes its own row.
        void AddRow(string? label, Control control)
        {
            if (label is not null)
                layout.Controls.Add(new Label
                {
                    Text = label,
                    AutoSize = true,
                    Anchor = AnchorStyles.Left
                }, 0, row);
            layout.Controls.Add(control, 1, row++);
        }
    }

    private void Accept()
    {
        _error.Text = "";
        if (string.IsNullOrWhiteSpace(_name.Text))
        {
            _error.Text = "Enter a name for this connection.";
            return;
        }
        if (!HostAddress.TryParse(_address.Text, out var addr, out var why))
        {
            _error.Text = "Computer address: " + why;
            return;
        }
        // Spaces, double quotes, tabs and ':' are rejected in the user name. An empty user name
        // passes, meaning the account is asked for at connect time.
        if (UserName.IndexOfAny([':', '"', '\t']) >= 0 || UserName.Contains(' '))
        {
            _error.Text = "Windows user name must not contain spaces, quotes or ':'.";
            return;
        }
        // Turning printer redirection off must be confirmed. Any answer other than Yes leaves the
        // dialog open without saving, and the unchecked box stays as it is.
        if (!_printers.Checked && System.Windows.Forms.MessageBox.Show(this,
                "With printer redirection off, printers on this PC will not be available in " +
                "BUSY, Tally or other programs on the remote computer.\n\nTurn it off anyway?",
                Text, System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
        {
            return;
        }
        try
        {
            // SafeName may throw ArgumentException for a name it rejects; its message is shown as
            // the error. Address is set only after this succeeds, so a rejected name never leaves
            // a half-updated result.
            ConnectionName = ConnectionStore.SafeName(_name.Text);
        }
        catch (ArgumentException ex)
        {
            _error.Text = ex.Message;
            return;
        }
        Address = addr;
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Applies the shared-folder choice to <paramref name="file"/>.
    /// Creates the folder on this PC if it is switched on. On the remote computer
    /// the folder is drive <c>X:</c>.
    /// </summary>
    public void ApplyShareSettings(RdpFile file)
    {
        // Sharing needs both the box checked and a drive selected; anything else passes null,
        // which turns sharing off in the file.
        if (_shareFolder.Checked && _shareDrive.SelectedItem is string drive)
        {
            // The folder is created on this PC before the file points at it.
            System.IO.Directory.CreateDirectory(SharedFolder.ClientFolder(drive[0]));
            SharedFolder.Apply(file, drive[0]);
        }
        else
        {
            SharedFolder.Apply(file, null);
        }
    }

    /// <summary>
    /// Writes the account and password-prompt choice into <paramref name="file"/>.
    /// The password itself is never written here.
    /// </summary>
    public void ApplyLoginSettings(RdpFile file)
    {
        // An empty user name removes the key rather than writing an empty value, and an unchecked
        // password prompt removes its key as well.
        if (UserName.Length > 0) file.SetString("username", UserName);
        else file.Remove("username");

        if (AlwaysAskPassword) file.SetInt("prompt for credentials", 1);
        else file.Remove("prompt for credentials");
    }

    private void RefreshShareInfo()
    {
        // The drive list can only be changed while sharing is switched on.
        _shareDrive.Enabled = _shareFolder.Checked;
        // Say where files will appear, and that sharing is a whole-drive setting.
        _shareInfo.Text = _shareFolder.Checked && _shareDrive.SelectedItem is string drive
            ? $"Files go to {SharedFolder.ClientFolder(drive[0])} on this PC. In BUSY / Tally on the " +
              $"remote computer it is drive X:. Note: Remote Desktop shares the whole {drive} drive while " +
              "connected, not only this folder."
            : _shareFolder.Checked ? _shareInfo.Text : "";
    }

    private static Label Hint(string text) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = UiStyle.Muted,
        MaximumSize = new System.Drawing.Size(440, 0)
    };
}

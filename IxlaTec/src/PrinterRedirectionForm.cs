/*
 * Shows a diagnostics window for one saved remote desktop connection: the printers and Print
 * Spooler on this PC, network checks, and a result imported from a check run inside the remote
 * session. The collector builds the snapshots. RefreshLocal takes a quick local-only snapshot and
 * keeps the network results from the previous one, while RunDiagnosticsAsync takes a full snapshot
 * that includes network checks. Render is the one place that turns the current snapshot and remote
 * result into the status grid, printer list and findings list. Actions that change state end by
 * calling RefreshLocal, and the export writes the findings from the last Render.
 */
using System.Diagnostics;
using IxlaTec.Core.Diagnostics;
using IxlaTec.Core.Printing;
using IxlaTec.Core.Rdp;

namespace IxlaTec;

/// <summary>
/// The printer and device diagnostics page: the local PC's own printers, the remote
/// computer's check result, and plain findings.
/// </summary>
internal sealed class PrinterRedirectionForm : Form
{
    /// <summary>
    /// Texts for the third column of each status row, telling the user where each value came from.
    /// </summary>
    private const string SourceSetting = "NortaLor setting";
    private const string SourceLocal = "Checked on this PC";
    private const string SourceRemote = "Remote computer";

    private readonly ConnectionStore _store;
    /// <summary>
    /// SetRedirection and OpenRdpFile return without doing anything while this is null.
    /// </summary>
    private readonly string? _connection;
    private readonly SessionTracker _sessions;
    private readonly ClientCollector _collector = ClientCollector.CreateDefault();
    private readonly TableLayoutPanel _statusGrid;
    private readonly ListView _printers;
    private readonly ListView _findings;
    private readonly TextBox _findingDetail;
    private readonly Button _enable;
    private readonly Button _disable;
    private readonly Button _openRdp;
    private readonly Label _busy;
    /// <summary>
    /// Null until the first RefreshLocal or RunDiagnosticsAsync finishes; Render and ExportReport
    /// return early while it is null.
    /// </summary>
    private ClientSnapshot? _snapshot;
    /// <summary>
    /// Findings from the last Render, kept so the exported report matches the list on screen.
    /// </summary>
    private IReadOnlyList<Finding> _currentFindings = [];
    /// <summary>
    /// Loaded from the store when the form is built and replaced only by a successful ImportRemote.
    /// </summary>
    private HostSnapshot? _remote;

    public PrinterRedirectionForm(ConnectionStore store, string? connection, SessionTracker sessions)
    {
        _store = store;
        _connection = connection;
        _sessions = sessions;
        // Loading this before the first snapshot lets that snapshot already include a remote
        // result imported earlier.
        _remote = RemoteCheckStore.Load(connection);

        Text = "Printer & Device Redirection" + (connection is null ? "" : " - " + connection);
        Size = new Size(1080, 780);
        MinimumSize = new Size(860, 600);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiStyle.BaseFont;

        var head = new Label
        {
            Text = "Printer & Device Redirection", UseMnemonic = false, Font = UiStyle.TitleFont,
            ForeColor = UiStyle.Brand, Dock = DockStyle.Top, Height = 40,
        };
        // Three columns: a fixed 230 px label column, a value column that takes the remaining
        // width, and a fixed 170 px source column; AddRow fills columns 0, 1 and 2 of each row.
        _statusGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, Padding = new Padding(0, 4, 0, 8),
        };
        _statusGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
        _statusGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _statusGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));

        _printers = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
        };
        _printers.Columns.Add("Printer on this PC", 260);
        _printers.Columns.Add("Detected as", 120);
        _printers.Columns.Add("Connection", 120);
        _printers.Columns.Add("Driver", 250);
        _printers.Columns.Add("Status (as reported by Windows)", 230);

        _findings = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
            MultiSelect = false,
        };
        _findings.Columns.Add("Result", 90);
        _findings.Columns.Add("Finding", 520);
        _findings.Columns.Add("Checked on", 220);
        // Render selects the first finding after each rebuild, which fires this handler and fills
        // the detail box.
        _findings.SelectedIndexChanged += (_, _) => ShowFindingDetail();

        _findingDetail = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
        };

        // Horizontal orientation puts the printer list above and the findings area below; the
        // findings area is split again into list on the left and detail on the right.
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        split.Panel1.Controls.Add(_printers);
        var findingsSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
        findingsSplit.Panel1.Controls.Add(_findings);
        findingsSplit.Panel2.Controls.Add(_findingDetail);
        split.Panel2.Controls.Add(findingsSplit);

        _enable = new Button { Text = "Enable printer redirection", AutoSize = true };
        _disable = new Button { Text = "Disable printer redirection", AutoSize = true };
        _openRdp = new Button { Text = "Open connection file", AutoSize = true };
        // Buttons made through Btn get their ampersands doubled; the three buttons above are built
        // directly because their handlers are attached later.
        var refreshPrinters = Btn("Refresh printers", (_, _) => RefreshLocal());
        var settings = Btn("Open Windows printer settings", (_, _) => OpenPrinterSettings());
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        actions.Controls.AddRange([_enable, _disable, _openRdp, refreshPrinters, settings]);

        var diag = Btn("Run diagnostics", async (_, _) => await RunDiagnosticsAsync());
        var importRemote = Btn("Import remote check...", (_, _) => ImportRemote());
        var export = Btn("Export diagnostic report...", (_, _) => ExportReport());
        var close = Btn("Close", (_, _) => Close());
        _busy = new Label { AutoSize = true, ForeColor = UiStyle.Muted, Padding = new Padding(8, 8, 0, 0) };
        var foot = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        foot.Controls.AddRange([diag, importRemote, export, close, _busy]);

        // Docking follows the order controls were added: the last one added is docked first. So
        // actions sits above foot inside this panel, and in body the title comes first, then the
        // status grid, then the split view filling the rest.
        var lower = new Panel { Dock = DockStyle.Bottom, Height = 84 };
        lower.Controls.Add(foot);
        lower.Controls.Add(actions);
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 8, 14, 6) };
        body.Controls.Add(split);
        body.Controls.Add(_statusGrid);
        body.Controls.Add(head);
        Controls.Add(body);
        Controls.Add(lower);

        _enable.Click += (_, _) => SetRedirection(true);
        _disable.Click += (_, _) => SetRedirection(false);
        _openRdp.Click += (_, _) => OpenRdpFile();

        Load += (_, _) =>
        {
            // Set on Load because the containers have their real sizes by then. For a 600 px tall
            // split this gives 240, but never less than 110; for a 1000 px wide findings area it
            // gives 550, but never less than 300.
            split.SplitterDistance = Math.Max(110, split.Height * 2 / 5);
            findingsSplit.SplitterDistance = Math.Max(300, findingsSplit.Width * 11 / 20);
        };
        // The quick local refresh renders first, so the window has content while the slower
        // network checks run.
        Shown += async (_, _) =>
        {
            RefreshLocal();
            await RunDiagnosticsAsync();
        };
    }

    private static Button Btn(string text, EventHandler click)
    {
        // Doubling each & makes it show literally instead of underlining the next character as a
        // keyboard shortcut.
        var b = new Button { Text = text.Replace("&", "&&"), AutoSize = true };
        b.Click += click;
        return b;
    }

    private void RefreshLocal()
    {
        // The with-expression copies Reachability and the Tailscale value from the previous
        // snapshot, so a local refresh does not erase network results. On the first call both are
        // null and show as not tested or not checked.
        _snapshot = _collector.CollectLocal(_connection, _store, _sessions.IsRunning(_connection), _remote) with
        {
            Reachability = _snapshot?.Reachability, Tailscale = _snapshot?.Tailscale,
        };
        Render();
    }

    private async Task RunDiagnosticsAsync()
    {
        _busy.Text = "Running diagnostics...";
        UseWaitCursor = true;
        try
        {
            // Unlike RefreshLocal, nothing carries over from the old snapshot; the network step
            // supplies fresh results.
            var local = _collector.CollectLocal(_connection, _store, _sessions.IsRunning(_connection), _remote);
            _snapshot = await _collector.AddNetworkAsync(local);
            Render();
            _busy.Text = $"Diagnostics completed at {DateTime.Now:HH:mm:ss}.";
        }
        catch (Exception ex)
        {
            // On failure _snapshot keeps its previous value and the grid is not re-rendered; only
            // the message changes.
            _busy.Text = "Diagnostics failed: " + ex.Message;
        }
        finally
        {
            // Runs on both paths, so the wait cursor is cleared even when diagnostics fail.
            UseWaitCursor = false;
        }
    }

    private void Render()
    {
        if (_snapshot is null)
        {
            return;
        }

        // Enable stays available unless the file explicitly sets redirection on. Disable depends
        // on the separate PrinterRedirectionEffective value, not on the explicit setting.
        _enable.Enabled = _snapshot.Rdp is not null && _snapshot.Rdp.PrinterRedirectionSetting is not true;
        _disable.Enabled = _snapshot.Rdp?.PrinterRedirectionEffective == true;
        _openRdp.Enabled = _snapshot.Rdp is not null;

        // Suspending layout avoids a relayout for every label that AddRow adds; each row adds
        // three.
        _statusGrid.SuspendLayout();
        // The grid is rebuilt from scratch on every render. Clearing controls, row styles and the
        // row count here pairs with RowCount++ in AddRow, which adds each row after the last one.
        // Render adds eleven rows each time.
        _statusGrid.Controls.Clear();
        _statusGrid.RowStyles.Clear();
        _statusGrid.RowCount = 0;

        // NortaLor setting: Enabled / Disabled / Not set.
        var setting = _snapshot.Rdp?.PrinterRedirectionSetting;
        (string text, Color color) redirection = _snapshot.Rdp is null
            ? ("No connection selected", UiStyle.Muted)
            : setting switch
            {
                true => ("Enabled (redirectprinters:i:1)", UiStyle.Ok),
                false => ("Disabled (redirectprinters:i:0)", UiStyle.Bad),
                null => ("Not set - Windows default is enabled", UiStyle.Warn),
            };
        // A missing key shows as a warning, because the outcome then rests on the Windows default
        // rather than on the file.
        AddRow("Printer redirection", redirection, SourceSetting);

        // Checked on this PC.
        int physical = _snapshot.PhysicalPrinters.Count();
        const string localPrintersLabel = "Local printers";
        // A printer read error takes precedence over the count, so a failed read is never reported
        // as zero printers.
        if (_snapshot.PrinterError is not null)
        {
            AddRow(localPrintersLabel, (_snapshot.PrinterError, UiStyle.Bad), SourceLocal);
        }
        else if (physical == 0)
        {
            AddRow(localPrintersLabel, ("No physical printer found", UiStyle.Bad), SourceLocal);
        }
        else
        {
            // The default is looked up among all printers, not only the physical ones counted
            // above.
            var defaultPrinter = _snapshot.Printers.FirstOrDefault(p => p.IsDefault);
            AddRow(localPrintersLabel,
                ($"{physical} detected" + (defaultPrinter is null ? "" : " (default: " + defaultPrinter.Name + ")"), UiStyle.Ok),
                SourceLocal);
        }
        // A null Spooler shows Unknown. A spooler that is not running shows its state and start
        // type, to show why it is stopped.
        AddRow("Print Spooler",
            _snapshot.Spooler is null
                ? ("Unknown", UiStyle.Muted)
                : _snapshot.Spooler.IsRunning
                    ? ("Running", UiStyle.Ok)
                    : ($"{_snapshot.Spooler.State} (start type {_snapshot.Spooler.StartType})", UiStyle.Bad),
            SourceLocal);
        AddRow("Local Windows", (_snapshot.Windows?.ToString() ?? "Unknown", Color.Black), SourceLocal);
        AddRow("RDP connection",
            _snapshot.SessionRunning ? ("Session window open (started by NortaLor Remote)", UiStyle.Ok) : ("Not connected from NortaLor Remote", UiStyle.Muted),
            SourceLocal);
        // Reachability stays null until RunDiagnosticsAsync completes at least once; RefreshLocal
        // keeps whatever value is already there.
        AddRow("Network",
            _snapshot.Reachability is null
                ? ("Not tested - click Run diagnostics", UiStyle.Muted)
                : _snapshot.Reachability.Reachable
                    ? ("Remote Desktop port reachable", UiStyle.Ok)
                    : (_snapshot.Reachability.Detail, UiStyle.Bad),
            SourceLocal);
        AddRow("Tailscale", (_snapshot.Tailscale?.Summary ?? "Not checked", _snapshot.Tailscale?.Connected == true ? UiStyle.Ok : UiStyle.Muted), SourceLocal);

        // Remote computer — only from the remote's own host check.
        if (_remote is null)
        {
            AddRow("Remote printers", ("Not verified - run the host check inside the remote session", UiStyle.Warn), SourceRemote);
            AddRow("Remote Windows", ("Not verified", UiStyle.Muted), SourceRemote);
            AddRow("Remote policy", ("Not verified", UiStyle.Muted), SourceRemote);
        }
        else
        {
            // Day, abbreviated month and 24-hour time are appended to each remote row so the user
            // can see how old the imported result is.
            string age = $" (host check {_remote.TakenAt:dd-MMM HH:mm})";
            var redirected = _remote.RedirectedPrinters.ToList();
            (string text, Color color) remote;
            // A check run outside a remote session is a warning whatever its printer list holds,
            // because it cannot reflect redirected printers.
            if (!_remote.InRemoteSession)
            {
                remote = ("Host check was not run inside an RDP session" + age, UiStyle.Warn);
            }
            else
            {
                // For example, two redirected printers named A and B give "2 redirected: A, B"
                // followed by the age text, in the OK colour.
                remote = redirected.Count == 0
                    ? ("No redirected printers in the session" + age, UiStyle.Bad)
                    : ($"{redirected.Count} redirected: {string.Join(", ", redirected.Select(p => p.Name))}" + age, UiStyle.Ok);
            }
            AddRow("Remote printers", remote, SourceRemote);
            AddRow("Remote Windows", (_remote.Windows?.ToString() ?? "Unknown", Color.Black), SourceRemote);
            // The blocked test comes first, so it wins when both flags are true. A null Policy
            // falls through to the OK text.
            AddRow("Remote policy",
                _remote.Policy?.ClientPrintersBlocked == true ? ("Client printer redirection is BLOCKED by the remote computer", UiStyle.Bad)
                : _remote.Policy?.OnlyDefaultPrinter == true ? ("Only the default client printer is redirected", UiStyle.Warn)
                : ("No blocking printer policy found", UiStyle.Ok),
                SourceRemote);
        }

        // Ends the suspension begun before the rows were rebuilt, letting the grid lay out all new
        // labels at once.
        _statusGrid.ResumeLayout();

        _printers.BeginUpdate();
        _printers.Items.Clear();
        foreach (LocalPrinter printer in _snapshot.Printers)
        {
            var item = new ListViewItem(printer.Name + (printer.IsDefault ? "  (default)" : ""));
            item.SubItems.Add(printer.Category.ToString());
            item.SubItems.Add(printer.Connection.ToString());
            item.SubItems.Add(printer.HasDriver ? printer.DriverName : "(no driver)");
            item.SubItems.Add(printer.StatusText);
            // Virtual printers are dimmed before the warning test, so a virtual printer with a
            // problem status still appears muted.
            if (printer.Category == PrinterCategory.Virtual)
            {
                item.ForeColor = UiStyle.Muted;
            }
            else if (printer.HasProblemStatus || PrinterClassifier.DriverWarning(printer) is not null)
            {
                item.ForeColor = UiStyle.Warn;
            }
            _printers.Items.Add(item);
        }
        _printers.EndUpdate();

        // Findings are recomputed from the snapshot on every render, not kept across renders.
        _currentFindings = DiagnosticEngine.Evaluate(_snapshot);
        _findings.BeginUpdate();
        _findings.Items.Clear();
        foreach (Finding finding in _currentFindings)
        {
            string result = finding.Severity switch
            {
                Severity.Problem => "Problem",
                Severity.Warning => "Warning",
                Severity.Ok => "OK",
                _ => "Info",
            };
            // With UseItemStyleForSubItems off, each column keeps its own style, so the severity
            // colour set below applies only to the Result column.
            var item = new ListViewItem(result) { Tag = finding, UseItemStyleForSubItems = false };
            // Findings that are not confirmed are marked as possible, so a suspected cause is not
            // read as a proven one.
            item.SubItems.Add(finding.Title + (finding.Confirmed ? "" : " (possible)"));
            item.SubItems.Add(ReportWriter.ScopeText(finding.Scope));
            item.ForeColor = finding.Severity switch
            {
                Severity.Problem => UiStyle.Bad,
                Severity.Warning => UiStyle.Warn,
                Severity.Ok => UiStyle.Ok,
                _ => UiStyle.Muted,
            };
            _findings.Items.Add(item);
        }
        _findings.EndUpdate();
        // Selecting the first item fires SelectedIndexChanged, which fills the detail box.
        if (_findings.Items.Count > 0)
        {
            _findings.Items[0].Selected = true;
        }
    }

    private void AddRow(string label, (string Text, Color Color) value, string source)
    {
        // Post-increment gives the new row the old count. After Render clears the grid, the first
        // call uses row 0 and leaves RowCount at 1.
        int row = _statusGrid.RowCount++;
        _statusGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _statusGrid.Controls.Add(new Label
        {
            Text = label, AutoSize = true, Font = UiStyle.BoldFont, Margin = new Padding(0, 3, 0, 3),
        }, 0, row);
        // A maximum width of 620 with height 0 wraps long text at 620 px with no height limit;
        // UseMnemonic off keeps any & in the text literal.
        _statusGrid.Controls.Add(new Label
        {
            Text = value.Text, UseMnemonic = false, AutoSize = true, ForeColor = value.Color,
            MaximumSize = new Size(620, 0), Margin = new Padding(0, 3, 0, 3),
        }, 1, row);
        _statusGrid.Controls.Add(new Label
        {
            Text = source, AutoSize = true, ForeColor = UiStyle.Muted, Margin = new Padding(0, 3, 0, 3),
        }, 2, row);
    }

    private void ShowFindingDetail()
    {
        // An empty selection, or an item whose Tag is not a Finding, clears the detail box.
        if (_findings.SelectedItems.Count == 0 || _findings.SelectedItems[0].Tag is not Finding finding)
        {
            _findingDetail.Text = "";
            return;
        }
        // Sections are joined with blank lines, and empty sections are skipped. Causes get
        // bullets, and actions are numbered from 1.
        var lines = new List<string> { finding.Title, "" };
        if (finding.Detail.Length > 0)
        {
            lines.Add(finding.Detail);
            lines.Add("");
        }
        if (finding.PossibleCauses.Count > 0)
        {
            lines.Add("Possible causes (not individually confirmed):");
            lines.AddRange(finding.PossibleCauses.Select(c => "  • " + c));
            lines.Add("");
        }
        if (finding.Actions.Count > 0)
        {
            lines.Add("Suggested actions:");
            lines.AddRange(finding.Actions.Select((a, i) => $"  {i + 1}. {a}"));
        }
        // CRLF is used because a multiline TextBox breaks lines only on "\r\n".
        _findingDetail.Text = string.Join("\r\n", lines);
    }

    private void SetRedirection(bool enable)
    {
        if (_connection is null)
        {
            return;
        }
        // Only disabling asks for confirmation; any answer other than Yes cancels.
        if (!enable && MessageBox.Show(
            this,
            "Printers on this PC will no longer be available in BUSY, Tally or other programs on the remote computer.\n\nDisable printer redirection for this connection?",
            Text,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }
        try
        {
            // Loads the file, changes one key and saves it back. RefreshLocal then rebuilds the
            // snapshot so the buttons and grid reflect the saved value.
            RdpFile file = _store.Load(_connection);
            file.SetInt("redirectprinters", enable ? 1 : 0);
            _store.Save(_connection, file);
            RefreshLocal();
            // A running session keeps the settings it started with, so the notice appears only
            // while a session is running.
            if (_sessions.IsRunning(_connection))
            {
                MessageBox.Show(this,
                    "Saved. The change applies the next time you connect: close the remote window and connect again.",
                    Text);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught here; any other exception propagates.
            MessageBox.Show(this, "Could not save the connection file: " + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OpenRdpFile()
    {
        if (_connection is null)
        {
            return;
        }
        // The path is wrapped in quotes so a path with spaces reaches the editor as one argument.
        Process.Start(new ProcessStartInfo("notepad.exe", "\"" + _store.PathFor(_connection) + "\"")
        {
            UseShellExecute = true,
        });
    }

    private static void OpenPrinterSettings()
    {
        // Shell execute is needed to resolve an ms-settings URI to the Settings app.
        Process.Start(new ProcessStartInfo("ms-settings:printers") { UseShellExecute = true });
    }

    private void ImportRemote()
    {
        // Yes means read the clipboard, No means pick a file, and Cancel leaves the form
        // unchanged.
        DialogResult pick = MessageBox.Show(
            this,
            "Import the remote computer check result.\n\nYes = paste from clipboard (after 'Copy result' in the remote session)\nNo = open the IxlaTec_HostCheck.json file",
            Text,
            MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Question);
        string? json;
        if (pick == DialogResult.Yes)
        {
            // With no text on the clipboard, an empty string goes to the deserializer.
            json = Clipboard.ContainsText() ? Clipboard.GetText() : "";
        }
        else if (pick == DialogResult.No)
        {
            using var dialog = new OpenFileDialog { Filter = "Host check result|IxlaTec_HostCheck.json|JSON files (*.json)|*.json" };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            try
            {
                json = File.ReadAllText(dialog.FileName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(this, "Could not read the file: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        else
        {
            return;
        }
        try
        {
            // Deserializing first means a rejected input is neither stored nor assigned, because
            // the exception skips both following lines.
            _remote = HostSnapshotJson.Deserialize(json);
            // Saves the raw JSON text, not the parsed object, keyed by the current connection,
            // which may be null.
            RemoteCheckStore.Save(_connection, json);
            // The refresh passes the new remote result to the collector and keeps the existing
            // network results.
            RefreshLocal();
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException or NotSupportedException)
        {
            // Only these three exception types are reported as an unrecognised result; anything
            // else propagates.
            MessageBox.Show(this, "That is not a NortaLor Remote host check result.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ExportReport()
    {
        // Nothing can be exported before the first snapshot exists.
        if (_snapshot is null)
        {
            return;
        }
        using var dialog = new SaveFileDialog
        {
            FileName = ReportWriter.FileName,
            Filter = "Text files (*.txt)|*.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        try
        {
            // Writes the findings from the last Render, so the report matches what the list
            // showed.
            File.WriteAllText(dialog.FileName, ReportWriter.Build(_snapshot, _currentFindings));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Could not save the report: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The status label confirms the saved path only after the write succeeded; a failure
        // returns before reaching it.
        _busy.Text = "Report saved to " + dialog.FileName;
    }
}

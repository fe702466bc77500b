/*
 * Builds the window a user sees at sign-in: one icon button per program assigned to them, a status
 * line, and a link that reruns this executable with "--host-check". A click does not start the
 * program directly. OpenAsync runs this same executable with "--launch <path> --report-pid" and
 * reads the launcher's exit code as the started program's process id. It then watches that process
 * for 20 s and calls Report if the process ends on its own. The _status label is shared by every
 * step and holds the most recent message. HostCheckForm shows a finished host-check report, with
 * buttons to copy its JSON to the clipboard and to reveal the saved file in Explorer.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using IxlaTec.Core.Diagnostics;
using IxlaTec.Core.Printing;
using IxlaTec.Core.Rdp;
using IxlaTec.Core.Server;
using IxlaTec.Core.SystemInfo;

namespace IxlaTec;

/// <summary>The always-on button shown when a customer signs in.</summary>
sealed class AppMenuForm : Form
{
    /// <summary>
    /// Starts with the folder message from the constructor and is overwritten by each launch
    /// attempt. A width limit of 560 with height 0 makes AutoSize wrap long messages onto more
    /// lines instead of widening the form.
    /// </summary>
    readonly Label _status = new()
    {
        AutoSize = true,
        ForeColor = UiStyle.Muted,
        MaximumSize = new Size(560, 0),
    };

    /// <summary>
    /// apps is the caller's list already filtered for this user, and folderStatus is the caller's
    /// drive-mapping message, so the form decides nothing about either.
    /// </summary>
    public AppMenuForm(IReadOnlyList<PublishedApp> apps, string folderStatus)
    {
        Text = "NortaLor Apps - " + Environment.MachineName;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // GrowAndShrink fits the window to the page panel, and together with FixedSingle and no
        // maximize box the user cannot resize it.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = UiStyle.BaseFont;
        Padding = new Padding(16);

        FlowLayoutPanel page = new()
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
        };

        // UseMnemonic is off so an ampersand in a user name is shown as typed instead of becoming
        // an access-key underline.
        page.Controls.Add(new Label
        {
            Text = "Hello, " + Environment.UserName,
            Font = UiStyle.TitleFont,
            ForeColor = UiStyle.Brand,
            AutoSize = true,
            UseMnemonic = false,
        });

        // An empty list shows guidance text in place of an empty button grid.
        if (apps.Count == 0)
        {
            page.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(480, 0),
                Margin = new Padding(0, 10, 0, 10),
                Text = "No programs are assigned to you yet.\n" +
                       "Ask your administrator: Server Console > Published Apps > App Menu for users.",
            });
        }
        else
        {
            page.Controls.Add(new Label
            {
                Text = "Click a program to open it:",
                AutoSize = true,
                Margin = new Padding(0, 6, 0, 6),
            });

            // Each button takes 146 px of width with its right margin, so about three fit in the
            // 580 px limit before WrapContents starts a new row.
            FlowLayoutPanel grid = new()
            {
                AutoSize = true,
                MaximumSize = new Size(580, 0),
                WrapContents = true,
            };
            foreach (PublishedApp app in apps)
            {
                grid.Controls.Add(MakeButton(app));
            }
            page.Controls.Add(grid);
        }

        _status.Text = folderStatus;
        page.Controls.Add(_status);

        LinkLabel diag = new()
        {
            Text = "Check printers",
            AutoSize = true,
            Margin = new Padding(0, 8, 0, 0),
        };
        // Runs as a separate process so the menu stays open; a launch failure ends up in the
        // status line through Start.
        diag.LinkClicked += (_, _) => Start(Environment.ProcessPath!, "--host-check");
        page.Controls.Add(diag);

        Controls.Add(page);
    }

    /// <summary>
    /// The image comes from the file's associated icon, scaled to 48x48. A path that does not exist
    /// gives a disabled button marked "(not installed)".
    /// </summary>
    Button MakeButton(PublishedApp app)
    {
        Button button = new()
        {
            Text = app.Name,
            Size = new Size(136, 112),
            TextImageRelation = TextImageRelation.ImageAboveText,
            ImageAlign = ContentAlignment.MiddleCenter,
            TextAlign = ContentAlignment.BottomCenter,
            Margin = new Padding(0, 0, 10, 10),
            UseMnemonic = false,
        };

        // A path the icon API rejects or cannot read leaves the button without an image but
        // otherwise unchanged.
        try
        {
            if (File.Exists(app.Path))
            {
                // The using declarations dispose the extracted icon and the intermediate bitmap
                // when the block ends; the button keeps the resized copy made by new
                // Bitmap(source, size), so its image stays valid.
                Icon? icon = Icon.ExtractAssociatedIcon(app.Path);
                if (icon != null)
                {
                    using Icon handle = icon;
                    using Bitmap source = icon.ToBitmap();
                    button.Image = new Bitmap(source, new Size(48, 48));
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
        }

        // The existence check is repeated outside the try block so that disabling does not depend
        // on whether icon extraction threw.
        if (!File.Exists(app.Path))
        {
            button.Enabled = false;
            button.Text += "\n(not installed)";
        }

        // The handler awaits OpenAsync, so the UI thread stays responsive during the launcher wait
        // of up to 30 s and the program watch of up to 20 s.
        button.Click += async (_, _) => await OpenAsync(app);
        return button;
    }

    /// <summary>Runs the program in the user's session, then reports if it closed by itself.</summary>
    async Task OpenAsync(PublishedApp app)
    {
        _status.Text = "Opening " + app.Name + "...";

        int programId;
        try
        {
            // The child copy of this executable in launch mode does the license check and drive
            // mapping. Because of the report-pid switch, its exit code is the started program's
            // process id, or -1 when it was refused or could not start.
            ProcessStartInfo start = new(
                Environment.ProcessPath!,
                $"--launch \"{app.Path}\" {Program.ReportPidSwitch}")
            {
                UseShellExecute = false,
            };
            using Process? launcher = Process.Start(start);
            // A launcher still running after 30 s throws OperationCanceledException, which the
            // catch below turns into a status message.
            await launcher!.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            programId = launcher.ExitCode;
        }
        catch (Exception ex) when (ex is Win32Exception or OperationCanceledException or InvalidOperationException)
        {
            _status.Text = app.Name + " could not be started: " + ex.Message;
            return;
        }

        // An exit code of 0 or below carries no process id; for example, -1 means the launcher
        // refused the start or the start failed.
        if (programId <= 0)
        {
            _status.Text = app.Name + " could not be started.";
            return;
        }

        Process program;
        try
        {
            // GetProcessById throws ArgumentException when no process with that id is running,
            // which here means the program has already exited.
            program = Process.GetProcessById(programId);
        }
        catch (ArgumentException)
        {
            Report(app, "closed immediately (before it could be watched)");
            return;
        }

        using (program)
        {
            // The elapsed time is counted from this point, so the reported seconds start when
            // watching began, not when the program started.
            DateTime started = DateTime.Now;
            try
            {
                // A program still running after 20 s counts as opened; watching stops and nothing
                // more is reported.
                await program.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
            }
            catch (OperationCanceledException)
            {
                _status.Text = app.Name + " is open.";
                return;
            }

            string how;
            try
            {
                // ExitCode can throw InvalidOperationException for a process obtained by id; the
                // report then says "unknown" instead of failing.
                how = program.ExitCode.ToString();
            }
            catch (InvalidOperationException)
            {
                how = "unknown";
            }

            // For example, a program that exits with code 1 after 3.4 s produces "closed by itself
            // after 3 s (exit code 1)".
            Report(app, $"closed by itself after {(DateTime.Now - started).TotalSeconds:0} s " +
                        $"(exit code {how})");
        }
    }

    /// <summary>
    /// Shows the problem in the status line and appends a timestamped WARNING line with the program
    /// path to this user's launcher log.
    /// </summary>
    void Report(PublishedApp app, string what)
    {
        _status.Text = app.Name + " " + what + ". Please tell your administrator.";
        new LauncherLog().Write(Environment.UserName, new[]
        {
            $"  {DateTime.Now:HH:mm:ss} WARNING {app.Path} {what}",
        });
    }

    /// <summary>
    /// A failure to start the process is shown in the status line instead of as an exception
    /// dialog.
    /// </summary>
    void Start(string exe, string args)
    {
        try
        {
            Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
        }
        catch (Win32Exception ex)
        {
            _status.Text = ex.Message;
        }
    }
}

/// <summary>Shows the remote check's saved output: the report plus Copy.</summary>
sealed class HostCheckForm : Form
{
    /// <summary>
    /// report is shown as text, json is what Copy puts on the clipboard, txtPath is named in the
    /// top label, and jsonPath is the file Explorer highlights.
    /// </summary>
    public HostCheckForm(string report, string json, string txtPath, string jsonPath)
    {
        Text = "NortaLor Remote - Remote Computer Check";
        Size = new Size(860, 640);
        StartPosition = FormStartPosition.CenterScreen;
        Font = UiStyle.BaseFont;

        Label saved = new()
        {
            Dock = DockStyle.Top,
            Height = 56,
            Padding = new Padding(10, 8, 10, 0),
            Text = "Saved to " + txtPath + "\n" +
                   "To send this result to your own PC: click 'Copy result', then on your PC open " +
                   "Printer & Device Redirection and choose 'Import remote check' > Paste.",
        };

        // The second Replace undoes the doubling the first one causes on text that already has
        // CRLF: "a\r\nb" becomes "a\r\r\nb" and then "a\r\nb" again, so mixed endings all end up
        // as CRLF.
        TextBox reportBox = new()
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Font = UiStyle.MonoFont,
            // The report uses bare LF; the TextBox control wants CRLF.
            Text = report.Replace("\n", "\r\n").Replace("\r\r\n", "\r\n"),
        };

        // RightToLeft places the first added button, Close, at the right edge, with the others to
        // its left.
        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(6),
        };

        Button close = new() { Text = "Close", AutoSize = true };
        close.Click += (_, _) => Close();

        Button copy = new() { Text = "Copy result", AutoSize = true };
        copy.Click += (_, _) =>
        {
            // The clipboard gets the JSON snapshot, not the readable report.
            Clipboard.SetText(json);
            MessageBox.Show(this, "The check result is on the clipboard. Paste it on your PC " +
                                  "with 'Import remote check' > Paste.", Text);
        };

        Button openFolder = new() { Text = "Open folder", AutoSize = true };
        openFolder.Click += (_, _) =>
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{jsonPath}\"") { UseShellExecute = true });

        buttons.Controls.AddRange(new Control[] { close, copy, openFolder });
        // The Fill text box is added first so that it is docked last and takes only the space left
        // between the top label and the bottom button bar.
        Controls.Add(reportBox);
        Controls.Add(buttons);
        Controls.Add(saved);
    }
}

extern alias server;
using IxlaTec.Core.Diagnostics;
using IxlaTec.Core.Licensing;
using IxlaTec.Core.Server;
using Xunit;
using static IxlaTec.Tests.Desktop;
using static IxlaTec.Tests.Server.ServerProgram;

namespace IxlaTec.Tests.Server;

/// <summary>The server's switches (launcher, host check, migrate), run on the stand-ins (stubs/).</summary>
[Collection(StandInsCollection.Name)]
public class SwitchTests
{
    /// <summary>
    /// xUnit builds a new instance for each fact, so every test gets a wiped state and registry,
    /// and Log holds only its own lines.
    /// </summary>
    public SwitchTests()
    {
        Machine.Reset();
        ServerProgram.ClearLog();
    }

    [Fact]
    public void Launch_is_refused_without_a_trial_or_license_and_for_a_missing_program()
    {
        var program = Machine.Program("tally.exe", "pwd > started.txt");
        Run(d =>
        {
            // A bare name with no file behind it is not found, so this gives the first message
            // shown.
            Assert.Equal(2, Main("--launch", "tally.exe"));
            // No trial has been started yet, so the launch is refused as not activated and logged
            // as NotStarted.
            Assert.Equal(4, Main("--launch", program));
            new LicenseStore(new LocalMachineRegistryStore()).SaveKey("BBR1-made.up");
            StartTrial();
            // Even with a trial started, a stored key whose signature fails is still refused, so
            // the invalid key is reported instead of the trial.
            Assert.Equal(4, Main("--launch", program));
            Assert.Equal("The program 'tally.exe' was not found on this computer.\n\nAsk the administrator to check it in NortaLor Remote Server > Published Apps.", d.Shown[0]);
            Assert.StartsWith("NortaLor Remote Server is not activated.", d.Shown[1]);
            Assert.StartsWith("The stored license key is not valid: its signature does not match", d.Shown[2]);
        }, Press(DialogResult.OK), Press(DialogResult.OK), Press(DialogResult.OK));
        Assert.Contains("REFUSED: NotStarted", Log);
        Assert.Contains("REFUSED: Invalid", Log);

        // With --report-pid a refusal exits with -1, which Linux keeps as 255; the message is answered with Enter.
        var earlier = Machine.Windows("^NortaLor Remote$");
        // This runs as its own process so a real key press through xdotool can answer the box; the
        // earlier window ids let NewWindow pick only the launcher's new window.
        var launcher = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono",
            $"\"{Path.Combine(Machine.Bin, "TorraRel.exe")}\" --launch \"{program}\" --report-pid") { UseShellExecute = false })!;
        var window = Machine.NewWindow("^NortaLor Remote$", earlier);
        // A key pressed before the box is ready for it is lost, so Enter is pressed until it closes.
        for (var i = 0; i < 15 && !launcher.HasExited; i++)
        {
            Machine.Run("xdotool", "windowfocus", "--sync", window, "key", "Return");
            launcher.WaitForExit(2000);
        }
        Assert.True(launcher.HasExited);
        Assert.Equal(255, launcher.ExitCode);
        // The missing started.txt shows the script never ran after the refusal.
        Assert.False(File.Exists(Path.Combine(Machine.Scratch, "started.txt")));
    }

    [Fact]
    public void Launch_starts_the_program_in_its_folder_and_reports_its_id()
    {
        StartTrial();
        var program = Machine.Program("tally.exe", "pwd > started.txt; echo $$ > pid.txt; sleep 600");
        Assert.Equal(0, Main("--launch", program));
        var started = Path.Combine(Machine.Scratch, "started.txt");
        SpinWait.SpinUntil(() => File.Exists(started) && File.ReadAllText(started).Length > 0, 10000);
        // The script lives in Scratch, so finding Scratch as its working folder shows it started
        // in its own folder.
        Assert.Equal(Machine.Scratch, File.ReadAllText(started).Trim());
        Assert.Contains("not a Remote Desktop session: no X: mapping", Log);
        Assert.Contains($"started {program} in {Machine.Scratch} (process ", Log);

        // Linux keeps only the low 8 bits of an exit code.
        var pid = Path.Combine(Machine.Scratch, "pid.txt");
        string StartedId()
        {
            SpinWait.SpinUntil(() => File.Exists(pid) && File.ReadAllText(pid).Length > 0, 10000);
            var id = File.ReadAllText(pid).Trim();
            // Deleting pid.txt makes the next call wait for the second launch's id instead of
            // rereading the first one.
            File.Delete(pid);
            return id;
        }
        var first = StartedId();
        var exit = Machine.Server("--launch", program, "--report-pid");
        var second = StartedId();
        // For example, a process id of 4660 (0x1234) is reported as exit code 0x34, which is 52.
        Assert.Equal(int.Parse(second) & 0xFF, exit);
        Machine.Run("kill", first, second);
    }

    [Fact]
    public void Launch_in_a_remote_session_maps_the_customer_folder_and_counts_users()
    {
        StartTrial();
        var program = Machine.Program("tally.exe", "true");
        var folder = "/tsclient/C/NortaLor Remote Files";
        // Only the first folder that was missing is deleted afterwards, so folders that already
        // existed are kept.
        var created = new[] { "/tsclient", "/tsclient/C", folder }.FirstOrDefault(f => !Directory.Exists(f));
        Directory.CreateDirectory(folder);
        try
        {
            Machine.Write("drives.txt", "X:\t\\\\fileserver\\exports");
            // Session 2 matches SESSIONNAME below, so it is this user's own session; the console
            // row is not counted, which leaves 0 other users.
            Machine.Write("sessions.txt", "1\tConsole\troot\t0\t\t0\t0\t0", "2\tRDP-Tcp#2\troot\t0\tSHOP-PC\t2\t0\t0");
            Environment.SetEnvironmentVariable("SESSIONNAME", "RDP-Tcp#2");
            Assert.Equal(0, Main("--launch", program));
            Assert.Contains("customer PC shares drive(s): C", Log);
            Assert.Contains("Y: = \\\\tsclient\\C\\NortaLor Remote Files", Log);
            Assert.Contains("Y:\t\\\\tsclient\\C\\NortaLor Remote Files", Machine.Read("drives.txt"));
            Assert.Contains("license Trial: 0 other user(s) connected, limit 1", Log);

            // Session 3 is another user, which makes 1 other user against the trial's limit of 1.
            Machine.Write("sessions.txt", "2\tRDP-Tcp#2\troot\t0\tSHOP-PC\t2\t0\t0", "3\tRDP-Tcp#3\tann\t0\tANN-PC\t2\t0\t0");
            Run(d =>
            {
                Assert.Equal(4, Main("--launch", program));
                Assert.StartsWith("All 1 user license(s) are in use right now (1 other user(s) connected).", d.Shown.Single());
            }, Press(DialogResult.OK));
            Assert.Contains("REFUSED: user limit reached", Log);
        }
        finally
        {
            if (created is not null) Directory.Delete(created, true);
        }
    }

    [Fact]
    public void Host_check_writes_both_files_and_its_window_copies_the_result()
    {
        var dir = Path.Combine(Machine.Scratch, "check");
        Assert.Equal(0, Machine.Server("--host-check", "--out", dir, "--quiet"));
        var host = HostSnapshotJson.Deserialize(File.ReadAllText(Path.Combine(dir, ReportWriter.HostJsonFileName)));
        Assert.Equal(3, host.Printers.Count);
        Assert.Contains("Print Spooler:      Print Spooler (Spooler): Running", File.ReadAllText(Path.Combine(dir, ReportWriter.HostFileName)));

        string? copied = null;
        // BeginInvoke runs the clicks later on the UI thread, after the timer tick that found the
        // window; the final Press answers one more window that opens.
        Run(d => Assert.Equal(0, Main("--host-check", "--out", dir)), window => window.BeginInvoke(new Action(() =>
        {
            Assert.Contains("[WARNING] Host check was not run inside a Remote Desktop session", All<TextBox>(window).Single().Text);
            Click(window, "Copy result");
            copied = Clipboard.GetText();
            Click(window, "Open folder");
            window.Close();
        })), Press(DialogResult.OK));
        Assert.Equal(3, HostSnapshotJson.Deserialize(copied!).Printers.Count);
        SpinWait.SpinUntil(() => Machine.Read("opened.txt").Contains("explorer.exe"), 5000);
        Assert.Contains($"explorer.exe /select,{Path.Combine(dir, ReportWriter.HostJsonFileName)}", Machine.Read("opened.txt"));
    }

    [Fact]
    public void Migrate_points_published_programs_at_this_launcher_and_audits_it()
    {
        var registry = new LocalMachineRegistryStore();
        var publisher = new RemoteAppPublisher(registry);
        var old = Machine.Program("NortaLor Remote.exe", "true");
        publisher.PublishMenu(old);
        // The menu and the app are published against an old launcher, so --migrate has something
        // to retarget.
        publisher.Publish(new PublishedApp { Alias = "Tally", Name = "Tally", Path = Machine.Program("tally.exe", "true"), StartInProgramFolder = true }, old);
        var audit = new AuditLog();
        // The audit log's earlier length lets the check below read only what --migrate adds.
        var before = File.Exists(audit.Path) ? File.ReadAllText(audit.Path).Length : 0;

        Assert.Equal(0, Machine.Server("--migrate"));
        var launcher = Path.Combine(Machine.Bin, "TorraRel.exe");
        Assert.Equal(0, publisher.LaunchersNeedingRetarget(launcher));
        Assert.Equal(launcher, registry.GetValue(RemoteAppPublisher.ApplicationsKey + @"\" + RemoteAppPublisher.MenuAlias, "IconPath"));
        Assert.Contains($"Installer: published programs now use {launcher}: ", File.ReadAllText(audit.Path).Substring(before));
    }
}

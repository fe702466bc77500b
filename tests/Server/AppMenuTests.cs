/*
 * Runs the App Menu mode of the server program on the test machine. One test calls Main("--menu")
 * in-process and reads the form's buttons and labels. The other starts the menu as a separate
 * process and drives it with key presses, then checks the log for each program started or closed.
 * Each test starts from a reset machine, an empty log and a started trial, and publishes its
 * programs through the built launcher.
 */
extern alias server;
using System.Diagnostics;
using IxlaTec.Core.Server;
using Xunit;
using static IxlaTec.Tests.Desktop;
using static IxlaTec.Tests.Server.ServerProgram;

namespace IxlaTec.Tests.Server;

/// <summary>The App Menu (--menu), run on the stand-ins (stubs/).</summary>
[Collection(StandInsCollection.Name)]
public class AppMenuTests
{
    private static readonly string Launcher = Path.Combine(Machine.Repo, "TorraRel", "bin", "Debug", "net48", "TorraRel.exe");

    /// <summary>
    /// xUnit creates a new instance for each test, so this reset runs before every test.
    /// </summary>
    public AppMenuTests()
    {
        Machine.Reset();
        ServerProgram.ClearLog();
        ServerProgram.StartTrial();
    }

    private static void Publish(string alias, string program) =>
        new RemoteAppPublisher(new LocalMachineRegistryStore()).Publish(
            new PublishedApp { Alias = alias, Name = alias, Path = program, StartInProgramFolder = true }, Launcher);

    [Fact]
    public void Menu_shows_this_users_programs_and_greys_missing_ones()
    {
        Publish("BUSY", Machine.Program("busy.exe"));
        Publish("Tally", Machine.Program("tally.exe"));
        // The file behind the second entry is deleted after publishing, so its button should be
        // disabled with a "(not installed)" line.
        File.Delete(Path.Combine(Machine.Scratch, "tally.exe"));
        var buttons = new List<string>();
        var labels = new List<string>();
        // BeginInvoke defers the look until the menu's message loop runs; closing the form then
        // lets Main return.
        Action<Form> look = menu => menu.BeginInvoke(new Action(() =>
        {
            buttons.AddRange(All<Button>(menu).Select(b => b.Text + (b.Enabled ? "" : " [greyed]")));
            labels.AddRange(All<Label>(menu).Select(l => l.Text));
            menu.Close();
        }));
        // The same handler serves both forms. The first run lists both programs; after this user
        // is given an empty list, the second run shows the no-programs label.
        Run(d =>
        {
            Assert.Equal(0, ServerProgram.Main("--menu"));
            new AppMenuConfig(new LocalMachineRegistryStore()).Set(Environment.UserName, Array.Empty<string>());
            Assert.Equal(0, ServerProgram.Main("--menu"));
        }, look, look);
        Assert.Equal(new[] { "BUSY", "Tally\n(not installed) [greyed]" }, buttons);
        Assert.Contains("No shared folder: exports and PDFs stay on the remote computer. (On your PC: Edit the connection and tick 'Share a folder...'.)", labels);
        Assert.Contains("No programs are assigned to you yet.\nAsk your administrator: Server Console > Published Apps > App Menu for users.", labels);
        Assert.Contains("programs offered: none", Log);
    }

    [Fact]
    public void Menu_buttons_open_programs_through_the_launcher_and_report_one_that_closed()
    {
        var busy = Machine.Program("busy.exe");
        var quick = Machine.Program("quick.exe", "exit 3");
        var slow = Machine.Program("slow.exe", "sleep 2\nexit 5");
        Publish("BUSY", busy);
        Publish("Quick", quick);
        Publish("Slow", slow);
        var menus = Machine.Windows("NortaLor Apps");
        var checks = Machine.Windows("Remote Computer Check");
        using var menu = Process.Start(new ProcessStartInfo(Path.Combine(Machine.Repo, "stubs", "run"), "server --menu") { UseShellExecute = false })!;
        try
        {
            var window = Machine.NewWindow("NortaLor Apps", menus);
            Machine.Run("xdotool", "windowfocus", "--sync", window);
            // Keys pressed before the window is ready for them are lost.
            Thread.Sleep(1500);
            Machine.Run("xdotool", "key", "space");
            Assert.True(SpinWait.SpinUntil(() => Log.Contains("started " + busy), 15000), Log);
            Machine.Run("xdotool", "key", "Tab", "key", "space");
            // The program that exits at once is reported as closed.
            Assert.True(SpinWait.SpinUntil(() => Log.Contains($"WARNING {quick} closed"), 15000), Log);
            Machine.Run("xdotool", "key", "Tab", "key", "space");
            // A program that exits after two seconds is reported as closed by itself.
            Assert.True(SpinWait.SpinUntil(() => Log.Contains($"WARNING {slow} closed by itself"), 15000), Log);
            // The fourth button opens the check window.
            Machine.Run("xdotool", "key", "Tab", "key", "Return");
            Machine.NewWindow("Remote Computer Check", checks);
            // Waits 21 seconds, then expects no warning for the first program.
            Thread.Sleep(21000);
            Assert.DoesNotContain($"WARNING {busy}", Log);
            Assert.Contains("programs offered: BUSY, Quick, Slow", Log);
        }
        finally
        {
            // Killed in finally so the menu process does not outlive a failed assertion.
            menu.Kill();
        }
    }
}

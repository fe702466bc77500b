/*
 * Drives the Published Apps tab of the server console through its buttons while answering each
 * dialog in the order it opens. The test publishes programs, first rejecting bad input and then
 * replacing one entry under the same short name. It also removes an entry, switches the allow-list
 * back on, assigns the default menu list and exports two connection files. Afterwards it checks
 * the registry entries, both .rdp files and the audit lines.
 */
extern alias server;
using IxlaTec.Core.Rdp;
using IxlaTec.Core.Server;
using Microsoft.Win32;
using server::IxlaTec.Server;
using Xunit;
using static IxlaTec.Tests.Desktop;

namespace IxlaTec.Tests.Server;

/// <summary>The Server Console's Published Apps tab, run as TorraRel.exe on the stand-ins (stubs/).</summary>
[Collection(StandInsCollection.Name)]
public class AppsTabTests
{
    /// <summary>
    /// Each test starts from a reset machine.
    /// </summary>
    public AppsTabTests() => Machine.Reset();

    [Fact]
    public void Programs_are_published_through_this_launcher_assigned_and_given_connection_files() => AsServer.Run(PublishedApps);

    private static void PublishedApps()
    {
        // Published entries must point at this launcher, as the registry check at the end
        // confirms.
        var launcher = Path.Combine(Machine.Bin, "TorraRel.exe");
        var tally = Machine.Program("tally.exe");
        var busy = Machine.Program("BusyWin21.exe");
        var customerFile = Path.Combine(Machine.Scratch, "tally.rdp");
        var menuFile = Path.Combine(Machine.Scratch, "menu.rdp");
        var registry = new LocalMachineRegistryStore();
        var errors = "";
        Run(d =>
        {
            var form = d.Own(new ServerConsoleForm());
            var page = All<TabControl>(form).Single().TabPages.Cast<TabPage>().Single(p => p.Text == "Published Apps");
            All<TabControl>(form).Single().SelectedTab = page;
            var list = Field<ListView>(form, "_appList");
            // Three publishes. The first dialog gets invalid input, then valid input. The third
            // reuses the same short name and replaces that entry's display name.
            Click(page, "Publish program...");
            Click(page, "Publish program...");
            Click(page, "Publish program...");
            // Mono's registry keeps key names in lower case, so the short names come back that way.
            Assert.Equal(new[] { "BUSY|busy|" + busy, "Tally Prime 5|tallyprime|" + tally },
                list.Items.Cast<ListViewItem>().Select(i => $"{i.Text}|{i.SubItems[1].Text}|{i.SubItems[2].Text}"));
            Assert.Equal(Machine.Scratch, list.Items[1].SubItems[3].Text);

            // Removing the first row unpublishes the entry stored under short name busy.
            list.Items[0].Selected = true;
            Click(page, "Remove");
            Assert.Equal(new[] { "Tally Prime 5" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));

            // Writing the disable flag directly makes Refresh show the warning; the button then
            // restores the allow-list.
            registry.SetValue(RemoteAppPublisher.AllowListKey, "fDisabledAllowList", 1, RegistryValueKind.DWord);
            Click(page, "Refresh");
            Assert.StartsWith("WARNING: any program can be started as a RemoteApp.", Field<Label>(form, "_appPolicy").Text);
            Click(page, "Allow published programs only");
            Assert.StartsWith("Only the programs listed here can be started as RemoteApps.", Field<Label>(form, "_appPolicy").Text);

            // The assign dialog narrows the default list to the first program; the entry is stored
            // under AppMenuConfig.EveryoneElse.
            Click(page, "App Menu for users...");
            list.Items[0].Selected = true;
            Click(page, "Create customer connection file...");
            Click(page, "Create App Menu connection file...");
        }, dialog =>
        {
            // The first values use a short name with a space and a bare file name, failing both
            // checks; the error label is kept, then valid values are entered.
            Fill("Tally", "Tally Prime", "tally.exe")(dialog);
            errors = Field<Label>(dialog, "_error").Text;
            Fill("Tally", "TallyPrime", tally)(dialog);
        }, Fill("BUSY", "BUSY", busy), Fill("Tally Prime 5", "TallyPrime", tally), Press(DialogResult.Yes), Press(DialogResult.Yes),
        Press(DialogResult.Yes), assign =>
        {
            All<CheckBox>(assign).Single(c => c.Text == "Show ALL published programs").Checked = false;
            All<CheckedListBox>(assign).Single().SetItemChecked(0, true);
            Click(assign, "Save for this user");
            Click(assign, "Close");
        }, Fill("127.0.0.1:3390"), ChooseFile(customerFile), Press(DialogResult.Yes), Fill("127.0.0.1"), ChooseFile(menuFile));

        // Both problems are reported together, one per line.
        Assert.Equal("Short name must be 1-30 letters, digits or underscores (for example BUSY or TallyPrime).\nProgram must be the full path of an .exe file.", errors);
        var key = RemoteAppPublisher.ApplicationsKey + @"\TallyPrime";
        // The entry runs the launcher with the quoted program path as its required command line.
        Assert.Equal((launcher, $"--launch \"{tally}\"", "Tally Prime 5"),
            (registry.GetValue(key, "Path"), registry.GetValue(key, "RequiredCommandLine"), registry.GetValue(key, "Name")));
        Assert.Equal(new[] { "tallyprime" }, (string[])registry.GetValue(AppMenuConfig.Key, AppMenuConfig.EveryoneElse)!);

        // The customer file names the program alias and has no command line; lower-casing matches
        // how the alias comes back from the registry.
        var customer = RdpFile.Load(customerFile);
        Assert.Equal(("127.0.0.1:3390", "||tallyprime", (string?)null),
            (customer.GetString("full address"), customer.GetString("remoteapplicationprogram")!.ToLowerInvariant(), customer.GetString("remoteapplicationcmdline")));
        // The menu file passes --menu, and creating it also published the menu alias pointing at
        // the launcher.
        var menu = RdpFile.Load(menuFile);
        Assert.Equal(("127.0.0.1", "||nortalorapps", "--menu"),
            (menu.GetString("full address"), menu.GetString("remoteapplicationprogram")!.ToLowerInvariant(), menu.GetString("remoteapplicationcmdline")));
        Assert.Equal(launcher, registry.GetValue(RemoteAppPublisher.ApplicationsKey + @"\NortaLorApps", "Path"));

        // Each change made in the tab is expected to leave an OK line in the audit log.
        var audit = File.ReadAllText(new AuditLog().Path);
        Assert.Contains($"Publish RemoteApp TallyPrime = {tally} (start in program folder)\tOK", audit);
        Assert.Contains("Unpublish RemoteApp busy\tOK", audit);
        Assert.Contains("App Menu: * = tallyprime\tOK", audit);
        Assert.Contains("Export RemoteApp connection file for tallyprime (127.0.0.1:3390)\tOK", audit);
        Assert.Contains("Publish NortaLor App Menu\tOK", audit);
    }
}

extern alias client;
using client::IxlaTec;
using IxlaTec.Core.Rdp;
using Xunit;
using static IxlaTec.Tests.Desktop;

namespace IxlaTec.Tests.Client;

/// <summary>The client's start window, run on the stand-ins (stubs/).</summary>
[Collection(StandInsCollection.Name)]
public class MainWindowTests
{
    private static readonly ConnectionStore Store = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from a reset machine.
    /// </summary>
    public MainWindowTests() => Machine.Reset();

    private static string Details(MainForm form) => Field<Label>(form, "_details").Text;

    private static string Status(MainForm form) => Field<ToolStripStatusLabel>(form, "_status").Text;

    private static void Select(MainForm form, string name) => Field<ListBox>(form, "_list").SelectedItem = name;

    [Fact]
    public void Start_window_lists_connections_and_shows_the_selected_one()
    {
        Machine.SaveConnection("Shop", "full address:s:127.0.0.1\r\nusername:s:shop1\r\nredirectprinters:i:1\r\n");
        Machine.SaveConnection("Billing", "full address:s:localhost:3390\r\nremoteapplicationmode:i:1\r\nremoteapplicationname:s:Tally\r\nprompt for credentials:i:1\r\ndrivestoredirect:s:*\r\n");
        Run(d =>
        {
            var form = d.Own(new MainForm());
            // The connections are listed by name, not in the order they were saved.
            Assert.Equal(new[] { "Billing", "Shop" }, Field<ListBox>(form, "_list").Items.Cast<string>());
            // Billing sets prompt for credentials and has no redirectprinters line, so its details
            // show the ask-every-time note and the Windows default for printers.
            Assert.Equal("Billing\n\nComputer:  localhost:3390\nOpens:  Tally only (RemoteApp)\nLogs in as:  (Windows will ask) (asks for password every time)\n"
                + "Printer redirection:  Not set (Windows default: enabled)\nShared folder:  several drives shared (Edit to share only one)\n"
                + "Session:  Not connected\n\nSettings are valid.", Details(form));
            Select(form, "Shop");
            Assert.Contains("Logs in as:  shop1 (Windows asks for the password)", Details(form));
            Assert.Contains("Printer redirection:  Enabled", Details(form));
            // The status bar shows the file path of the selected connection.
            Assert.Equal(Store.PathFor("Shop"), Status(form));
        });
    }

    [Fact]
    public void New_connection_refuses_bad_input_then_saves_and_selects_it()
    {
        // Gets one entry per Save; the _error label reads empty once a save goes through.
        var errors = new List<string>();
        Run(d =>
        {
            var form = d.Own(new MainForm());
            Assert.StartsWith("No connection yet.", Details(form));
            Click(form, "New...");
            Assert.Equal("Shop 1", Field<ListBox>(form, "_list").SelectedItem);
            Assert.Contains("Logs in as:  shop1 (asks for password every time)", Details(form));
        }, dialog =>
        {
            void Try(string name, string address, string user)
            {
                Field<TextBox>(dialog, "_name").Text = name;
                Field<TextBox>(dialog, "_address").Text = address;
                Field<TextBox>(dialog, "_user").Text = user;
                Click(dialog, "Save");
                errors.Add(Field<Label>(dialog, "_error").Text);
            }
            // 99999 is above the largest port, 65535.
            Try("Shop 1", "127.0.0.1:99999", "shop1");
            Try(" ", "127.0.0.1", "shop1");
            Try("Shop 1", "127.0.0.1", "shop 1");
            // The fourth attempt has a name, an address without a port and a user without spaces;
            // it saves with the ask-every-time choice, which the saved file's AlwaysAskPassword
            // later shows.
            Field<CheckBox>(dialog, "_askPassword").Checked = true;
            Try("Shop 1", "127.0.0.1", "shop1");
        });
        Assert.Equal(new[]
        {
            "Computer address: the port '99999' must be a number from 1 to 65535.",
            "Enter a name for this connection.",
            "Windows user name must not contain spaces, quotes or ':'.",
            "",
        }, errors);
        var saved = Store.Load("Shop 1");
        // A new connection gets no printer line, so its setting reads as null.
        Assert.Equal(("127.0.0.1", "shop1", true, (bool?)null), (saved.GetString("full address"), saved.UserName, saved.AlwaysAskPassword, saved.PrinterRedirectionSetting));
    }

    [Fact]
    public void Edit_renames_after_saving_the_new_file_and_asks_before_replacing_another()
    {
        // session bpp is not a field of the dialog, so this checks that the setting survives both
        // the edit and the rename.
        Machine.SaveConnection("Shop", "full address:s:127.0.0.1\r\nusername:s:shop1\r\nsession bpp:i:32\r\n");
        Machine.SaveConnection("Till", "full address:s:localhost:3390\r\n");
        // Both dialogs start from Shop, because the first rename, to Till, is declined.
        Action<Form> Rename(string name) => dialog =>
        {
            Assert.Equal("Shop", Field<TextBox>(dialog, "_name").Text);
            Field<TextBox>(dialog, "_name").Text = name;
            Field<TextBox>(dialog, "_address").Text = "localhost";
            Click(dialog, "Save");
        };
        Run(d =>
        {
            var form = d.Own(new MainForm());
            Select(form, "Shop");
            Click(form, "Edit...");
            Assert.Equal(new[] { "Shop", "Till" }, Field<ListBox>(form, "_list").Items.Cast<string>());
            Click(form, "Edit...");
            Assert.Equal(new[] { "Counter", "Till" }, Field<ListBox>(form, "_list").Items.Cast<string>());
            // Shown[1] is the second window of the run: the question raised when the first dialog
            // was saved.
            Assert.Equal("A connection named 'Till' already exists. Replace it?", d.Shown[1]);
        }, Rename("Till"), Press(DialogResult.No), Rename("Counter"));
        var file = Store.Load("Counter");
        Assert.Equal(("localhost", "32"), (file.GetString("full address"), file.GetString("session bpp")));
        // The rename saves Counter and removes Shop, while Till keeps its own address.
        Assert.False(Store.Exists("Shop"));
        Assert.Equal("localhost:3390", Store.Load("Till").GetString("full address"));
    }

    [Fact]
    public void Import_keeps_the_file_name_and_asks_for_the_user()
    {
        // The file name without .rdp becomes the connection name.
        var source = Path.Combine(Machine.Scratch, "Office PC.rdp");
        File.WriteAllText(source, "full address:s:127.0.0.1\r\n");
        Run(d =>
        {
            var form = d.Own(new MainForm());
            Click(form, "Import .rdp...");
            Assert.Equal("Office PC", Field<ListBox>(form, "_list").SelectedItem);
        }, ChooseFile(source), Press(DialogResult.OK), dialog =>
        {
            Field<TextBox>(dialog, "_user").Text = "shop2";
            Click(dialog, "Save");
        });
        var file = Store.Load("Office PC");
        // The user typed in the dialog is saved, and the imported connection is set to ask for the
        // password.
        Assert.Equal(("shop2", true), (file.UserName, file.AlwaysAskPassword));
    }

    [Fact]
    public void Delete_asks_first()
    {
        Machine.SaveConnection("Shop", "full address:s:127.0.0.1\r\n");
        Run(d =>
        {
            var form = d.Own(new MainForm());
            // The first question is answered No, so the file stays; the second Delete is
            // confirmed. The only connection is deleted without being selected first.
            Click(form, "Delete");
            Assert.True(Store.Exists("Shop"));
            Click(form, "Delete");
            Assert.Empty(Field<ListBox>(form, "_list").Items);
        }, Press(DialogResult.No), Press(DialogResult.Yes));
        Assert.False(Store.Exists("Shop"));
    }

    [Fact]
    public void Connect_starts_mstsc_removes_a_conflicting_saved_login_and_shows_the_session()
    {
        Machine.SaveConnection("Shop", "full address:s:127.0.0.1\r\nusername:s:shop1\r\n");
        // PC\owner is not shop1 and does not end in \shop1, so SavedLoginPolicy gives the reason
        // that the status shows after Connect.
        Machine.Write("savedlogins.txt", "TERMSRV/127.0.0.1\tPC\\owner");
        Run(d =>
        {
            var form = d.Own(new MainForm());
            Assert.Contains("Note: this PC has a saved login for 'PC\\owner'", Details(form));
            Click(form, "Connect");
            // mstsc starts in the background, so the test polls for the result instead of checking
            // at once.
            d.WaitFor(() => Details(form).Contains("Session:  Open (started from NortaLor Remote)"), "the session to show as open");
            d.WaitFor(() => Machine.Read("mstsc.log").Contains("connecting to 127.0.0.1 with " + Store.PathFor("Shop")), "mstsc");
            Assert.Equal("Started Remote Desktop for 'Shop'. Removed the saved login because it was for 'PC\\owner', not 'shop1': Windows will ask for the user name and password.", Status(form));
            Field<Dictionary<string, System.Diagnostics.Process>>(Field<object>(form, "_sessions"), "_running")["Shop"].Kill();
            d.WaitFor(() => Details(form).Contains("Session:  Not connected"), "the session to close");
        });
        // Connect removed the conflicting login, so no saved login remains.
        Assert.Equal("", Machine.Read("savedlogins.txt").Trim());
    }

    [Fact]
    public void Forget_saved_login_deletes_it_when_confirmed()
    {
        Machine.SaveConnection("Shop", "full address:s:127.0.0.1\r\n");
        Machine.Write("savedlogins.txt", "TERMSRV/127.0.0.1\tshop1");
        Run(d =>
        {
            var form = d.Own(new MainForm());
            // The file names no user, so the saved login is shown as the one Windows will use.
            Assert.Contains("Logs in as:  shop1 (logs in AUTOMATICALLY with the saved login on this PC)", Details(form));
            var forget = Field<Button>(form, "_forgetLogin");
            // Checks that the button is not clipped below its row at the form's default size.
            Assert.True(forget.Visible && forget.Bottom <= forget.Parent!.ClientSize.Height, "the button lies inside its row at the default size");
            Click(form, "Forget saved login");
            Assert.Equal("Saved login for 127.0.0.1 deleted.", Status(form));
            Assert.Contains("Logs in as:  (Windows will ask)", Details(form));
        }, Press(DialogResult.Yes));
    }
}

/*
 * Covers the RDP layer: RdpFile loading, editing, saving and redacting while keeping encoding and
 * line order; HostAddress parsing and its error sentences; ConnectionStore naming and file
 * handling; and SharedFolder's drive rules. Each test instance gets its own temp directory,
 * created in the constructor and deleted recursively in Dispose.
 */
using System.Text;
using IxlaTec.Core.Rdp;
using Xunit;

namespace IxlaTec.Tests.Core;

public class RdpTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "rdp-tests-" + Guid.NewGuid().ToString("N"));

    public RdpTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void File_keeps_order_and_unknown_lines_and_matches_names_without_case()
    {
        var path = Path.Combine(_dir, "a.rdp");
        // Written as UTF-16 LE with a BOM, with an unknown line and mixed-case names, to test
        // round trips.
        File.WriteAllText(path, "Full Address:s:pc1:3390\r\nweird line\r\nusername:s:shop1\r\npassword 51:b:0102\r\nredirectprinters:i:0\r\n", Encoding.Unicode);
        var file = RdpFile.Load(path);
        Assert.Equal("pc1:3390", file.GetString("full address"));
        Assert.False(file.PrinterRedirectionSetting);
        // The name matches without case, and the existing line is rewritten in place with the name
        // as given here.
        file.SetInt("REDIRECTPRINTERS", 1);
        file.Remove("nothing");
        file.Save(path);

        var bytes = File.ReadAllBytes(path);
        // Saving keeps the UTF-16 LE byte order mark of the loaded file.
        Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes.Take(2));
        Assert.Equal("Full Address:s:pc1:3390\r\nweird line\r\nusername:s:shop1\r\npassword 51:b:0102\r\nREDIRECTPRINTERS:i:1\r\n",
            Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2));
        // Redaction hides the user name and drops the password line entirely.
        Assert.Equal("Full Address:s:pc1:3390\r\nweird line\r\nusername:s:(hidden)\r\nREDIRECTPRINTERS:i:1\r\n", RdpFile.Load(path).ToRedactedString());
    }

    [Fact]
    public void Utf8_file_and_its_settings()
    {
        var path = Path.Combine(_dir, "b.rdp");
        // UTF-8 without a BOM and with bare LF line ends must load too.
        File.WriteAllText(path, "remoteapplicationmode:i:1\nremoteapplicationname:s:Tally\nprompt for credentials:i:1\nusername:s: \n", new UTF8Encoding(false));
        var file = RdpFile.Load(path);
        Assert.True(file.IsRemoteApp);
        Assert.Equal("Tally", file.RemoteAppName);
        Assert.True(file.AlwaysAskPassword);
        Assert.Null(file.UserName);
        Assert.Null(file.PrinterRedirectionSetting);
        // With redirectprinters absent, the setting is null but the effective value is on.
        Assert.True(file.PrinterRedirectionEffective);
        Assert.Equal(new[] { "The computer address (full address) is missing." }, file.Validate());
        file.SetString("full address", "bad name!");
        Assert.Equal(new[] { "The computer address is not valid: 'bad name!' is not a valid computer name or IP address." }, file.Validate());
    }

    [Theory]
    [InlineData("127.0.0.1", "127.0.0.1", 3389, AddressKind.Loopback)]
    [InlineData(" localhost:3390 ", "localhost:3390", 3390, AddressKind.Loopback)]
    [InlineData("100.101.102.103", "100.101.102.103", 3389, AddressKind.TailscaleIp)]
    [InlineData("100.128.0.1", "100.128.0.1", 3389, AddressKind.PublicIp)]
    [InlineData("billing-pc.tailnet.ts.net", "billing-pc.tailnet.ts.net", 3389, AddressKind.TailscaleName)]
    [InlineData("192.168.1.20:3389", "192.168.1.20:3389", 3389, AddressKind.PrivateLan)]
    [InlineData("[fd7a:115c:a1e0::1]:4000", "[fd7a:115c:a1e0::1]:4000", 4000, AddressKind.TailscaleIp)]
    [InlineData("fe80::1", "fe80::1", 3389, AddressKind.PrivateLan)]
    [InlineData("billing-pc", "billing-pc", 3389, AddressKind.HostName)]
    public void Addresses_parse_with_port_and_kind(string text, string shown, int port, AddressKind kind)
    {
        Assert.True(HostAddress.TryParse(text, out var address, out _));
        Assert.Equal(shown, address!.ToString());
        Assert.Equal(port, address.EffectivePort);
        Assert.Equal(kind, address.Kind);
    }

    [Theory]
    [InlineData("", "enter the address of the remote computer.")]
    [InlineData("pc:abc", "the port 'abc' must be a number from 1 to 65535.")]
    [InlineData("192.168.1", "'192.168.1' is not a valid computer name or IP address.")]
    [InlineData("[fd7a::1", "'[fd7a::1' is not a valid address: an IPv6 address in brackets looks like [fd7a:115c::1]:3389.")]
    public void Bad_addresses_are_refused_with_a_sentence(string text, string error)
    {
        Assert.False(HostAddress.TryParse(text, out _, out var why));
        Assert.Equal(error, why);
    }

    [Fact]
    public void Store_names_files_safely_and_imports_under_the_file_name()
    {
        // Surrounding spaces and the trailing dot are trimmed, and the slash becomes an
        // underscore.
        Assert.Equal("Shop_1 main", ConnectionStore.SafeName("  Shop/1 main. "));
        Assert.Equal("Enter a name for this connection.", Assert.Throws<ArgumentException>(() => ConnectionStore.SafeName(" .. ")).Message);
        // com1 is a reserved device name and is refused even with an extension.
        Assert.Contains("keeps for devices", Assert.Throws<ArgumentException>(() => ConnectionStore.SafeName("com1.txt")).Message);

        var store = new ConnectionStore(Path.Combine(_dir, "store"));
        Assert.Empty(store.ListNames());
        HostAddress.TryParse("127.0.0.1", out var address, out _);
        var created = ConnectionStore.CreateNew(address!);
        Assert.Null(created.PrinterRedirectionSetting);
        store.Save("zeta", created);
        var source = Path.Combine(_dir, "Alpha office.rdp");
        File.WriteAllText(source, "full address:s:localhost\r\n");
        // Import names the connection after the source file name, without its extension.
        Assert.Equal("Alpha office", store.Import(source));
        Assert.Equal(new[] { "Alpha office", "zeta" }, store.ListNames());
        Assert.Equal("localhost", store.Load("Alpha office").GetString("full address"));
        store.Delete("zeta");
        Assert.False(store.Exists("zeta"));
    }

    [Fact]
    public void Shared_folder_rules()
    {
        var file = new RdpFile();
        // A lowercase letter is stored upper-case, as D:\; in drivestoredirect.
        SharedFolder.Apply(file, 'd');
        Assert.Equal(@"D:\;", file.GetString("drivestoredirect"));
        Assert.Equal('D', SharedFolder.SharedDrive(file));
        Assert.Equal(@"D:\NortaLor Remote Files", SharedFolder.ClientFolder('D'));
        // * shares every drive, so no single drive is reported.
        file.SetString("drivestoredirect", "*");
        Assert.Null(SharedFolder.SharedDrive(file));
        Assert.True(SharedFolder.SharesMoreThanOneDrive(file));
        SharedFolder.Apply(file, null);
        Assert.Null(file.GetString("drivestoredirect"));
        Assert.False(SharedFolder.SharesMoreThanOneDrive(file));

        Assert.Equal(@"\\tsclient\E\NortaLor Remote Files", SharedFolder.FindClientFolder(p => p.StartsWith(@"\\tsclient\E")));
        Assert.Null(SharedFolder.FindClientFolder(_ => false));
        // Observed picks: Y when only X is listed and nothing is accepted, X when the predicate
        // accepts X, and null once X, Y, W, V, U and T are all listed.
        Assert.Equal('Y', SharedFolder.ChooseLetter(new[] { 'X' }, _ => false));
        Assert.Equal('X', SharedFolder.ChooseLetter(new[] { 'X', 'Y' }, l => l == 'X'));
        Assert.Null(SharedFolder.ChooseLetter("XYWVUT", _ => false));
    }
}

/*
 * Checks when a saved login must be forgotten: not when no user is saved or the file names none,
 * and not for the same account in another case or domain, but for a different account, or whenever
 * the file asks for the password each time.
 */
extern alias client;
using client::IxlaTec;
using IxlaTec.Core.Rdp;
using Xunit;

namespace IxlaTec.Tests.Client;

public class SavedLoginTests
{
    [Fact]
    public void Saved_login_is_forgotten_for_another_user_or_a_password_prompt()
    {
        var file = new RdpFile();
        Assert.Null(SavedLoginPolicy.ReasonToForget(file, null));
        Assert.Null(SavedLoginPolicy.ReasonToForget(file, "PC\\anyone"));
        file.SetString("username", "shop1");
        Assert.Null(SavedLoginPolicy.ReasonToForget(file, "BILLING\\SHOP1"));
        Assert.Equal("it was for 'BILLING\\shop2', not 'shop1'", SavedLoginPolicy.ReasonToForget(file, "BILLING\\shop2"));
        file.SetInt("prompt for credentials", 1);
        Assert.Equal("this connection asks for the password every time", SavedLoginPolicy.ReasonToForget(file, "BILLING\\SHOP1"));
    }
}

/*
 * Checks the server-side rules without a real machine. Registry-backed rules read from or write to
 * an in-memory MemoryRegistry. Service changes go through a recorder that keeps the order of
 * calls. Other rules are called directly with literal input, such as JSON status text, session
 * events, security descriptor strings and form values. Each test asserts what the rules return or
 * store, including how they treat case, duplicates, missing values and refused input.
 */
using IxlaTec.Core.Policy;
using IxlaTec.Core.Rdp;
using IxlaTec.Core.Server;
using IxlaTec.Core.SystemInfo;
using Microsoft.Win32;
using Xunit;

namespace IxlaTec.Tests.Core;

public class ServerRulesTests
{
    [Fact]
    public void Policy_prefers_group_policy_and_reports_what_it_could_not_read()
    {
        // Values go under "LocalMachine\" plus the key because the hive overload of
        // MemoryRegistry.GetValue joins the hive's enum name and the path with a backslash.
        var registry = new MemoryRegistry();
        // The policy key allows printers (0) while the RDP-Tcp listener blocks them (1);
        // ClientPrintersBlocked is expected false, so the policy value wins over the listener
        // value.
        registry.SetValue(@"LocalMachine\" + PrinterRedirectionPolicy.PolicyKey, "fDisableCpm", 0, RegistryValueKind.DWord);
        registry.SetValue(@"LocalMachine\" + PrinterRedirectionPolicy.ListenerKey, "fDisableCpm", 1, RegistryValueKind.DWord);
        // Stored as the string "1" rather than a DWord, yet ClientDrivesBlocked comes out true, so
        // a textual 1 counts as set.
        registry.SetValue(@"LocalMachine\" + PrinterRedirectionPolicy.ListenerKey, "fDisableCdm", "1", RegistryValueKind.String);
        // A ServiceDll path naming the wrapper's DLL is what makes RdpWrapperInstalled true.
        registry.SetValue(@"LocalMachine\" + PrinterRedirectionPolicy.TermServiceParametersKey, "ServiceDll", @"C:\Program Files\RDP Wrapper\rdpwrap.dll", RegistryValueKind.String);
        var policy = PrinterRedirectionPolicy.Read(registry);
        Assert.False(policy.ClientPrintersBlocked);
        Assert.True(policy.ClientDrivesBlocked);
        Assert.True(policy.RdpWrapperInstalled);
        // Nothing sets the Easy Print value, so true is what Read reports when that value is
        // absent.
        Assert.True(policy.EasyPrintFirst);
        // Settings that are absent appear in Describe as "not configured" rather than being left
        // out.
        Assert.Contains("Redirect only the default client printer: not configured", policy.Describe());

        // Every read throws UnauthorizedAccessException; Read has to record each failure and still
        // return a policy object.
        var denied = PrinterRedirectionPolicy.Read(new DenyingReader());
        // Thirteen read errors are expected in total (12 plus 1), and a value that could not be
        // read stays null instead of taking a default.
        Assert.Equal(12, denied.ReadErrors.Count - 1);
        Assert.Null(denied.PolicyDisableClientPrinters);
    }

    /// <summary>
    /// Reader whose every call throws, used to drive the error path of
    /// PrinterRedirectionPolicy.Read.
    /// </summary>
    private sealed class DenyingReader : IRegistryReader
    {
        public object? GetValue(RegistryHive hive, string keyPath, string valueName) => throw new UnauthorizedAccessException();
    }

    [Fact]
    public void Published_programs_are_validated_and_launch_through_the_launcher()
    {
        // Three faults at once: a space in the alias, a blank name and a path that is not
        // absolute; the existence callback returns true, so it adds no fourth.
        var problems = RemoteAppPublisher.Validate(new PublishedApp { Alias = "BUSY 21", Name = " ", Path = "busy.exe" }, _ => true);
        Assert.Equal(3, problems.Count);
        // With valid fields only the file-existence callback fails, giving exactly one message
        // that names the path.
        Assert.Equal(new[] { "Program not found: C:\\BUSY\\busy.exe" },
            RemoteAppPublisher.Validate(new PublishedApp { Alias = "BUSY", Name = "BUSY", Path = @"C:\BUSY\busy.exe" }, _ => false));
        // LaunchArguments and ParseLaunchTarget round-trip a path; the unquoted form on the next
        // line is not accepted and parses to null.
        Assert.Equal(@"C:\Tally\tally.exe", RemoteAppPublisher.ParseLaunchTarget(RemoteAppPublisher.LaunchArguments(@"C:\Tally\tally.exe")));
        Assert.Null(RemoteAppPublisher.ParseLaunchTarget("--launch C:\\x.exe"));
        // A main program file name matches, while a setup program does not.
        Assert.True(RemoteAppPublisher.IsBusyMainProgram("BusyWin20.exe"));
        Assert.False(RemoteAppPublisher.IsBusyMainProgram("BusySetup.exe"));

        var registry = new MemoryRegistry();
        var publisher = new RemoteAppPublisher(registry);
        // A fresh temp folder with empty files gives the launcher and the program real paths on
        // disk for Publish.
        var folder = Path.Combine(Path.GetTempPath(), "publish-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var launcher = Path.Combine(folder, "TorraRel.exe");
        var program = Path.Combine(folder, "tally.exe");
        File.WriteAllText(launcher, "");
        File.WriteAllText(program, "");
        // The registry entry points at the launcher, not at the program, with CommandLineSetting
        // Required; List still reports the program path and the start-in-folder flag back.
        publisher.Publish(new PublishedApp { Alias = "Tally", Name = "Tally", Path = program, StartInProgramFolder = true }, launcher);
        var key = RemoteAppPublisher.ApplicationsKey + @"\Tally";
        Assert.Equal(launcher, registry.GetValue(key, "Path"));
        Assert.Equal((int)CommandLineSetting.Required, registry.GetValue(key, "CommandLineSetting"));
        var listed = Assert.Single(publisher.List());
        Assert.Equal((program, true), (listed.Path, listed.StartInProgramFolder));
        // After a publish, the rule reports that only published programs may start.
        Assert.True(publisher.OnlyPublishedAppsAllowed);

        // The menu is registered as its own alias; ShowInTSWA is 0 for the ordinary entry and 1
        // for the menu.
        publisher.PublishMenu(launcher);
        Assert.Equal(new object?[] { 0, 1 }, new[] { key, RemoteAppPublisher.ApplicationsKey + @"\" + RemoteAppPublisher.MenuAlias }
            .Select(k => registry.GetValue(k, "ShowInTSWA")));
        // Both entries already point at this launcher, so none need retargeting; measured against
        // another path, the published entry and the menu both count, giving 2.
        Assert.Equal(0, publisher.LaunchersNeedingRetarget(launcher));
        Assert.Equal(2, publisher.LaunchersNeedingRetarget(program));
        // RetargetLaunchers returns the aliases it rewrote in no promised order, hence OrderBy on
        // both sides; a second call finds nothing left to change.
        Assert.Equal(new[] { "Tally", RemoteAppPublisher.MenuAlias }.OrderBy(a => a), publisher.RetargetLaunchers(program).OrderBy(a => a));
        Assert.Empty(publisher.RetargetLaunchers(program));
        // Unpublishing the program leaves only the menu entry, which List marks with IsMenu.
        publisher.Unpublish("Tally");
        Assert.True(Assert.Single(publisher.List()).IsMenu);
        // An alias containing a parent-folder segment is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => publisher.Unpublish(@"..\x"));
    }

    [Fact]
    public void Connection_file_opens_the_published_alias()
    {
        // The parsed address keeps its port, which comes back unchanged in "full address".
        HostAddress.TryParse("127.0.0.1:3390", out var address, out _);
        var menu = new PublishedApp { Alias = "NortaLorApps", Name = "NortaLor Apps", Path = "x", CommandLine = CommandLineSetting.Required, RequiredCommandLine = "--menu" };
        var rdp = RemoteAppPublisher.CreateConnectionFile(address!, menu, hostIsClientEdition: true);
        Assert.Equal("127.0.0.1:3390", rdp.GetString("full address"));
        // The program is named by its alias with the "||" prefix used for published RemoteApp
        // aliases in .rdp files.
        Assert.Equal("||NortaLorApps", rdp.GetString("remoteapplicationprogram"));
        Assert.Equal("--menu", rdp.GetString("remoteapplicationcmdline"));
        Assert.True(rdp.IsRemoteApp && rdp.AlwaysAskPassword && rdp.PrinterRedirectionSetting == true);
        // With NotAllowed no remoteapplicationcmdline line is written even though
        // RequiredCommandLine is still set; the with expression copies the record, changing only
        // that property.
        Assert.Null(RemoteAppPublisher.CreateConnectionFile(address!, menu with { CommandLine = CommandLineSetting.NotAllowed }, false).GetString("remoteapplicationcmdline"));
    }

    [Fact]
    public void App_menu_gives_own_list_then_default_then_everything()
    {
        var registry = new MemoryRegistry();
        var config = new AppMenuConfig(registry);
        // Two ordinary programs plus a menu entry, marked by its "--menu" command line, which
        // AppsFor leaves out.
        var apps = new[] { "BUSY", "Tally" }.Select(a => new PublishedApp { Alias = a, Name = a, Path = "x" })
            .Append(new PublishedApp { Alias = "Menu", Name = "Menu", Path = "x", RequiredCommandLine = "--menu" }).ToList();
        // With nothing configured, a user gets every published program except the menu.
        Assert.Equal(new[] { "BUSY", "Tally" }, config.AppsFor("shop1", apps).Select(a => a.Alias));
        // The default list "*" gets the same alias twice in different case; only the first
        // spelling is stored, as the registry check shows.
        config.Set("*", new[] { "tally", "TALLY" });
        // An empty array is an explicit list for shop1 that offers nothing, which differs from
        // having no entry.
        config.Set("shop1", Array.Empty<string>());
        Assert.Equal(new[] { "tally" }, (string[])registry.GetValue(AppMenuConfig.Key, "*")!);
        // shop2 has no entry and falls back to "*"; the stored "tally" still matches alias
        // "Tally", so alias matching ignores case.
        Assert.Equal(new[] { "Tally" }, config.AppsFor("shop2", apps).Select(a => a.Alias));
        // The user lookup also ignores case: SHOP1 finds shop1's empty list.
        Assert.Empty(config.AppsFor("SHOP1", apps));
        // Passing null removes shop1's own entry, so that user falls back to the default list.
        config.Set("shop1", null);
        Assert.Equal(new[] { "Tally" }, config.AppsFor("shop1", apps).Select(a => a.Alias));
        // A user name with a domain part is refused.
        Assert.Throws<ArgumentException>(() => config.Set(@"DOMAIN\shop1", null));
    }

    [Fact]
    public void Rds_steps_stop_early_and_block_what_depends_on_roles()
    {
        // On a client edition the list stops at a single Blocked step.
        Assert.Equal(StepState.Blocked, Assert.Single(RdsAdvisor.Steps(new RdsStatus { IsServer = false })).State);
        // A status carrying an error ends the list with the step that reports the failed read.
        Assert.Equal("Read server status", RdsAdvisor.Steps(new RdsStatus { IsServer = true, Error = "no PowerShell" }).Last().Title);

        // Only licensing is installed: the roles step is To do and the later steps that need the
        // roles are Blocked, five steps in all.
        var fresh = RdsAdvisor.Steps(RdsStatus.FromJson("{\"SessionHost\":false,\"Licensing\":true}", true));
        Assert.Equal(new[] { StepState.Done, StepState.Todo, StepState.Done, StepState.Blocked, StepState.Blocked }, fresh.Select(s => s.State).ToArray());
        Assert.Equal(StepAction.InstallRoles, fresh[1].Action);

        // Roles and a licence server are in place, and the key pack has Available 0 of Total 5
        // with all 5 issued.
        var ready = RdsStatus.FromJson("{\"SessionHost\":true,\"Licensing\":true,\"LicensingType\":4,\"LicenseServers\":\"SRV\",\"GraceDays\":10," +
                                       "\"KeyPacks\":{\"Product\":\"2022\",\"Model\":\"Per Device\",\"Total\":5,\"Available\":0,\"Issued\":5}}", true);
        // With the roles installed the list grows to at least six steps: steps[3] is Done, the CAL
        // step warns that none are left and offers the licensing manager, and steps[5] is Done.
        var steps = RdsAdvisor.Steps(ready);
        Assert.Equal(StepState.Done, steps[3].State);
        Assert.Equal(StepState.Warning, steps[4].State);
        Assert.Equal(StepAction.OpenLicensingManager, steps[4].Action);
        Assert.Contains("All CALs are in use", steps[4].Detail);
        Assert.Equal(StepState.Done, steps[5].State);
    }

    [Fact]
    public void Shared_accounts_need_two_places_and_a_takeover()
    {
        // A fixed instant lets the expected LastSeen be written exactly.
        var t = new DateTime(2026, 3, 1, 9, 0, 0);
        // shop1 signs in on the local screen, then the same account in other case appears on
        // session 2 from a network address, and an id-40 event with code 5 on that session carries
        // no user. shop2 also uses two places but on separate sessions with no such event, so only
        // shop1 is expected.
        var events = new[]
        {
            new SessionEvent(t, 21, "shop1", 2, "LOCAL", null),
            new SessionEvent(t.AddHours(1), 25, "SHOP1", 2, "100.64.0.9", null),
            new SessionEvent(t.AddHours(1), 40, "", 2, "", 5),
            new SessionEvent(t, 21, "shop2", 3, "LOCAL", null),
            new SessionEvent(t.AddHours(2), 21, "shop2", 4, "100.64.0.8", null),
        };
        var found = Assert.Single(SessionEvents.FindSharedAccounts(events));
        // The first spelling of the name is kept, the id-40 event counts as one takeover, and
        // LastSeen is shop1's latest event, one hour after t.
        Assert.Equal(("shop1", 1, t.AddHours(1)), (found.User, found.TakeOvers, found.LastSeen));
        // Places are listed in the order first seen.
        Assert.Equal(new[] { "LOCAL", "100.64.0.9" }, found.Places);
    }

    [Fact]
    public void Printer_block_adds_one_deny_first_and_allow_removes_it()
    {
        // A DACL with the PAI flags and two allow ACEs.
        const string sddl = "G:SYD:PAI(A;;LCSWSDRCWDWO;;;BA)(A;OIIO;GA;;;CO)";
        var blocked = PrinterAccess.Block(sddl);
        // Block inserts one deny ACE for SW, granted to the well-known Remote Desktop Users SID,
        // right after the flags and ahead of the allow ACEs.
        Assert.Equal("G:SYD:PAI(D;;SW;;;S-1-5-32-555)(A;;LCSWSDRCWDWO;;;BA)(A;OIIO;GA;;;CO)", blocked);
        // Blocking again adds no second deny ACE.
        Assert.Equal(blocked, PrinterAccess.Block(blocked));
        Assert.True(new HostPrinter("A4", "USB001", "HP", blocked).RemoteUsersBlocked);
        // Allow finds the deny ACE even in lower case and restores the exact original string.
        Assert.Equal(sddl, PrinterAccess.Allow(blocked.Replace("(D;;SW", "(d;;sw")));
        // A descriptor with no DACL part cannot be blocked and raises FormatException.
        Assert.Throws<FormatException>(() => PrinterAccess.Block("O:SY"));
        // Quote wraps the text in single quotes and doubles both the straight and the typographic
        // single quote.
        Assert.Equal("'it''s ‘‘q‘‘'", PrinterAccess.Quote("it's ‘q‘"));
        // A lone JSON object rather than an array still yields one printer; fields it lacks become
        // empty strings.
        var parsed = PrinterAccess.ParsePrinters("{\"Name\":\"A4\",\"Port\":\"USB001\"}");
        Assert.Equal(new HostPrinter("A4", "USB001", "", ""), Assert.Single(parsed));
        // Tuples are (driver, printer, time). "Bill" and "bill" merge into one entry with 2
        // failures under the first spelling; the PDF entry comes second, flagged as virtual.
        var failed = PrinterAccess.Summarize(new[] { ("PDF", "Microsoft Print to PDF", DateTime.Today), ("TVS", "Bill", DateTime.Today), ("TVS", "bill", DateTime.Today) });
        Assert.Equal(("Bill", 2, false), (failed[0].Printer, failed[0].Times, failed[0].IsVirtual));
        Assert.True(failed[1].IsVirtual);
    }

    [Fact]
    public void Host_changes_respect_group_policy_and_the_two_services()
    {
        var registry = new MemoryRegistry();
        var services = new RecordingServices();
        var host = new HostConfigurator(registry, services);
        // HostConfigurator takes the store without a hive, so these keys carry no "LocalMachine\"
        // prefix. With the policy at 1, the listener value may not be changed.
        registry.SetValue(PrinterRedirectionPolicy.PolicyKey, "fDisableCpm", 1, RegistryValueKind.DWord);
        Assert.Throws<InvalidOperationException>(() => host.AllowClientPrinters());
        registry.DeleteValue(PrinterRedirectionPolicy.PolicyKey, "fDisableCpm");
        // Once the policy value is gone, allowing writes 0 to the listener's fDisableCpm.
        host.AllowClientPrinters();
        Assert.Equal(0, registry.GetValue(PrinterRedirectionPolicy.ListenerKey, "fDisableCpm"));
        // The lower-case name is refused with ArgumentException, while the console tests start
        // "Spooler".
        Assert.Throws<ArgumentException>(() => host.EnsureServiceRunning("spooler", true));
        // automaticStart false maps to start type "demand", reported as Manual, and the start type
        // is set before the service is started.
        Assert.Equal("UmRdpService is set to Manual and started.", host.EnsureServiceRunning("UmRdpService", automaticStart: false));
        Assert.Equal(new[] { "UmRdpService=demand", "start UmRdpService" }, services.Calls);
    }

    [Fact]
    public void New_user_form_rules()
    {
        // A plain name and a matching password of at least 8 characters pass.
        Assert.Empty(LocalUserManager.ValidateNewUser("shop1", "Counter#2026", "Counter#2026"));
        // A trailing dot in the name, a short password and a mismatched confirmation give three
        // messages.
        Assert.Equal(3, LocalUserManager.ValidateNewUser("shop1.", "short", "other").Count);
        // An '@' in the name is one problem.
        Assert.Single(LocalUserManager.ValidateNewUser("a@b", "Counter#2026", "Counter#2026"));
        // The name is found inside the password regardless of case ("shop" in "myShop2026!").
        Assert.Equal(new[] { "Password must not contain the user name." }, LocalUserManager.ValidateNewUser("shop", "myShop2026!", "myShop2026!"));
        // A two-letter name inside the password is not reported.
        Assert.Empty(LocalUserManager.ValidateNewUser("al", "al2026al2026", "al2026al2026"));
    }

    /// <summary>
    /// Records each service call as a string in call order, so a test can assert the exact
    /// sequence.
    /// </summary>
    private sealed class RecordingServices : IServiceControl
    {
        public readonly List<string> Calls = new();
        public void SetStartType(string serviceName, string startType) => Calls.Add(serviceName + "=" + startType);
        public void Start(string serviceName) => Calls.Add("start " + serviceName);
    }
}

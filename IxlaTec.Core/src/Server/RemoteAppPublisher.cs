using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using IxlaTec.Core.Rdp;
using Microsoft.Win32;

namespace IxlaTec.Core.Server;

/// <summary>
/// Publishes apps so that TS WebAccess can list them. This writes
/// HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Terminal Server\TSAppAllowList
/// - the same values RemoteApp Manager writes. TS WebAccess enumerates that
/// registry and does not go through RemoteAppMgr.exe.
/// </summary>
public sealed partial class RemoteAppPublisher
{
    public const string AllowListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Terminal Server\TSAppAllowList";
    public const string ApplicationsKey = AllowListKey + @"\Applications";

    /// <summary>
    /// Registry alias (and remote command-line constant) of the published menu
    /// entry shown to remote users. Chosen not to look like any billing app.
    /// </summary>
    public const string MenuAlias = "NortaLorApps";

    /// <summary>Command-line switch on NortaLor Remote Server.exe that opens the menu.</summary>
    public const string MenuSwitch = "--menu";

    private IRegistryStore _registry;

    /// <summary>
    /// Command-line switch that launches one application with a clean
    /// environment. The full form is <c>--launch "&lt;exe path&gt;"</c> and lives in the
    /// registry's <c>RequiredCommandLine</c>; the program itself (which the RDP file
    /// replaces with a constant) is NortaLor Remote Server.exe.
    /// </summary>
    public const string LaunchSwitch = "--launch";

    /// <summary>
    /// Repoints every menu entry or program that was published while NortaLor
    /// Remote was installed under one person's profile. Windows checks the
    /// registry path before it allows a published program to run, and that
    /// path would no longer exist once that Windows user is removed.
    /// </summary>
    public IReadOnlyList<string> RetargetLaunchers(string launcherPath)
    {
        var changed = new List<string>();
        foreach (var alias in _registry.GetSubKeyNames(ApplicationsKey))
        {
            var key = ApplicationsKey + @"\" + alias;
            // A missing or non-string RequiredCommandLine reads as empty, which matches neither
            // the menu switch nor the launch pattern, so entries not made by this class are left
            // alone.
            var target = (_registry.GetValue(key, "RequiredCommandLine") as string ?? "").Trim();
            // Only entries carrying the menu switch or a well-formed --launch "<path>" command
            // line are treated as ours and repointed.
            var ours = target.Equals(MenuSwitch, StringComparison.OrdinalIgnoreCase)
                || ParseLaunchTarget(target) is not null;
            if (!ours) continue;
            // Entries already pointing at this launcher are skipped, so a second run changes
            // nothing and returns an empty list.
            if (string.Equals(_registry.GetValue(key, "Path") as string, launcherPath, StringComparison.OrdinalIgnoreCase)) continue;

            // Path and VPath are written together so the two never disagree about which executable
            // the entry runs.
            _registry.SetValue(key, "Path", launcherPath, RegistryValueKind.String);
            _registry.SetValue(key, "VPath", launcherPath, RegistryValueKind.String);
            // Only the menu entry takes its icon from the launcher; a launched program keeps the
            // icon of its own executable.
            if (target.Equals(MenuSwitch, StringComparison.OrdinalIgnoreCase))
                _registry.SetValue(key, "IconPath", launcherPath, RegistryValueKind.String);

            changed.Add(alias);
        }
        return changed;
    }

    /// <summary>How many entries or programs still point at a launcher other than this one.</summary>
    public int LaunchersNeedingRetarget(string launcherPath)
        => _registry.GetSubKeyNames(ApplicationsKey).Count(alias =>
        {
            var key = ApplicationsKey + @"\" + alias;
            var target = (_registry.GetValue(key, "RequiredCommandLine") as string ?? "").Trim();
            var ours = target.Equals(MenuSwitch, StringComparison.OrdinalIgnoreCase)
                || ParseLaunchTarget(target) is not null;
            // Uses the same "ours" test as RetargetLaunchers, so after a successful retarget with
            // the same path this count is zero.
            return ours && !string.Equals(_registry.GetValue(key, "Path") as string, launcherPath, StringComparison.OrdinalIgnoreCase);
        });

    /// <summary>
    /// Publishes the NortaLor Remote menu: a fixed entry that runs
    /// NortaLor Remote Server.exe with the menu switch, so the menu opens no
    /// matter which program was asked for. The full list is built on each user's
    /// machine and depends on which apps that user is allowed to use.
    /// </summary>
    public void PublishMenu(string launcherPath)
    {
        // Refuses a missing launcher or one under a user profile before any registry value is
        // written.
        var problem = LauncherProblem(launcherPath);
        if (problem is not null) throw new ArgumentException(problem);

        // Writes the enforcing value only when none exists, so an administrator's explicit 1 is
        // never overwritten here.
        if (_registry.GetValue(AllowListKey, "fDisabledAllowList") is null)
            _registry.SetValue(AllowListKey, "fDisabledAllowList", 0, RegistryValueKind.DWord);

        var key = ApplicationsKey + @"\" + MenuAlias;
        _registry.SetValue(key, "Name", "NortaLor Apps", RegistryValueKind.String);
        _registry.SetValue(key, "Path", launcherPath, RegistryValueKind.String);
        _registry.SetValue(key, "VPath", launcherPath, RegistryValueKind.String);
        // The shortcut's visible icon. Without this Windows labels the entry
        // "Sample application for RDS" and uses the server's default icon.
        _registry.SetValue(key, "IconPath", launcherPath, RegistryValueKind.String);
        _registry.SetValue(key, "IconIndex", 0, RegistryValueKind.DWord);
        // One puts the menu entry on the TS WebAccess tiles list: the published programs are
        // hidden there, so this is the entry remote users reach them through.
        _registry.SetValue(key, "ShowInTSWA", 1, RegistryValueKind.DWord);
        // Required forces every start of this alias to use exactly the menu switch, whatever the
        // client asks for.
        _registry.SetValue(key, "CommandLineSetting", (int)CommandLineSetting.Required, RegistryValueKind.DWord);
        _registry.SetValue(key, "RequiredCommandLine", MenuSwitch, RegistryValueKind.String);
    }

    public RemoteAppPublisher(IRegistryStore registry) => _registry = registry;

    /// <summary>
    /// True when Remote Desktop Services restricts sessions to published RemoteApp
    /// programs. Users can then launch only programs listed in the allow list;
    /// no desktop or other program is reachable.
    /// </summary>
    public bool OnlyPublishedAppsAllowed
    {
        get
        {
            // Absent or 0 = only published program names may start. 1 = any program.
            var v = _registry.GetValue(AllowListKey, "fDisabledAllowList");
            // Anything other than an integer, including a missing value or a string, counts as
            // enforced; only a nonzero int such as 1 lifts the restriction.
            return v is not int n || n == 0;
        }
    }

    /// <summary>
    /// Every RemoteApp the server publishes, ours and Microsoft's samples alike.
    /// <para>
    /// An entry started through NortaLor Remote's own <c>--launch "&lt;path&gt;"</c>
    /// switch is reported with the program it launches, not the launcher that the
    /// registry names as its path.
    /// </para>
    /// </summary>
    public IReadOnlyList<PublishedApp> List()
    {
        var list = new List<PublishedApp>();
        foreach (var alias in _registry.GetSubKeyNames(ApplicationsKey))
        {
            var key = ApplicationsKey + @"\" + alias;
            var path = _registry.GetValue(key, "Path") as string;
            // Entries with no Path are not listed at all.
            if (string.IsNullOrEmpty(path)) continue;

            var cmdline = _registry.GetValue(key, "RequiredCommandLine") as string ?? "";
            // A --launch entry is shown with its quoted target as Path, so it round-trips through
            // Publish with StartInProgramFolder set.
            var target = ParseLaunchTarget(cmdline);

            list.Add(target is not null
                ? new PublishedApp
                {
                    Alias = alias,
                    Name = _registry.GetValue(key, "Name") as string ?? alias,
                    Path = target,
                    StartInProgramFolder = true,
                }
                : new PublishedApp
                {
                    Alias = alias,
                    Name = _registry.GetValue(key, "Name") as string ?? alias,
                    Path = path,
                    CommandLine = _registry.GetValue(key, "CommandLineSetting") is int cl && Enum.IsDefined(typeof(CommandLineSetting), cl) ? (CommandLineSetting)cl : CommandLineSetting.NotAllowed,
                    RequiredCommandLine = cmdline,
                });
        }
        // Sorted by display name, ignoring case, so registry order never shows through.
        return list.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The checks an app must pass before it is published.
    /// <paramref name="fileExists"/> is injectable
    /// so the rules can be tested without touching the disk.
    /// </summary>
    public static IReadOnlyList<string> Validate(PublishedApp app, Func<string, bool>? fileExists = null)
    {
        fileExists ??= File.Exists;
        var problems = new List<string>();

        if (!AliasRegex().IsMatch(app.Alias))
            problems.Add("Short name must be 1-30 letters, digits or underscores (for example BUSY or TallyPrime).");
        if (string.IsNullOrWhiteSpace(app.Name))
            problems.Add("Enter a display name.");
        // The path check runs first; the file lookup happens only for a fully qualified .exe path,
        // so a bad path yields exactly one message.
        if (!app.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !Path.IsPathFullyQualified(app.Path))
            problems.Add("Program must be the full path of an .exe file.");
        else if (!fileExists(app.Path))
            problems.Add("Program not found: " + app.Path);
        if (app.CommandLine == CommandLineSetting.Required && string.IsNullOrWhiteSpace(app.RequiredCommandLine))
            problems.Add("Enter the required command line, or choose a different command-line option.");

        return problems;
    }

    /// <summary>
    /// The command line the published entry should carry: the launch switch
    /// followed by the quoted target.
    /// </summary>
    public static string LaunchArguments(string target) => LaunchSwitch + " \"" + target + "\"";

    /// <summary>The program a RemoteApp should launch, if the entry is a <c>--launch</c> one of ours.</summary>
    public static string? ParseLaunchTarget(string commandLine)
    {
        // The command line is trimmed first; the pattern is anchored at both ends, so extra
        // arguments or an unquoted path give null.
        var match = LaunchRegex().Match(commandLine.Trim());
        return match.Success ? match.Groups["path"].Value : null;
    }

    /// <summary>
    /// Why a program or menu entry cannot point at this launcher, or null when it can.
    /// <para>
    /// Windows will not start a published program whose path lies in a user profile,
    /// even for an administrator (Event 323). NortaLor Remote installed for one person
    /// lives in that person's <c>%LOCALAPPDATA%</c>, and is removed when that account
    /// is - so pointing an entry there would leave it uninstalled.
    /// </para>
    /// </summary>
    public static string? LauncherProblem(string launcherPath)
    {
        if (string.IsNullOrEmpty(launcherPath) || !File.Exists(launcherPath))
        {
            return "NortaLor Remote Server's launcher was not found.";
        }
        // The parent of the current user's profile folder, for example C:\Users, is taken as the
        // root of all profiles.
        var users = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        // The trailing separator keeps a sibling folder such as C:\UsersData from matching
        // C:\Users.
        if (users is not null && launcherPath.StartsWith(users + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return "NortaLor Remote Server is running from one person's profile (" + Path.GetDirectoryName(launcherPath) + "), so other users cannot run its launcher. Run it from its installed location (Install for all users, Program Files), then publish again.";
        }
        return null;
    }

    /// <param name="launcherPath">
    /// NortaLor Remote Server.exe. For an app started in its program folder this
    /// becomes the published <c>Path</c>, and the app's own program goes into the
    /// <c>--launch</c> command line.
    /// </param>
    public void Publish(PublishedApp app, string? launcherPath = null)
    {
        var problems = Validate(app).ToList();
        if (app.StartInProgramFolder)
        {
            // The launcher is checked only when the entry will run through it; a direct entry may
            // omit launcherPath.
            var problem = LauncherProblem(launcherPath);
            if (problem is not null) problems.Add(problem);
        }
        // All problems are reported together in one exception, and nothing is written when any
        // exist.
        if (problems.Count > 0) throw new ArgumentException(string.Join(" ", problems));

        if (_registry.GetValue(AllowListKey, "fDisabledAllowList") is null)
        {
            _registry.SetValue(AllowListKey, "fDisabledAllowList", 0, RegistryValueKind.DWord);
        }

        // ShowInTSWA=0 hides it from the TS WebAccess tiles list.
        var path = app.Path;
        var commandLine = app.CommandLine;
        var requiredCommandLine = app.RequiredCommandLine;
        if (app.StartInProgramFolder)
        {
            // The entry runs NortaLor Remote Server.exe rather than the program:
            //  - the cmdline MUST be CommandLineSetting=Required with that switch
            //    in RequiredCommandLine;
            //  - the switch is "--launch", not "/launch": the web server rejects
            //    any request whose URL path contains "/launch" as a malware
            //    signature (HTTP 404.0, Event ID 1310).
            // launcherPath is non-null here because LauncherProblem rejects a null or empty path.
            path = launcherPath!;
            commandLine = CommandLineSetting.Required;
            // The program's own path is carried in the command line, while Path names the
            // launcher.
            requiredCommandLine = LaunchArguments(app.Path);
        }

        var key = ApplicationsKey + @"\" + app.Alias;
        _registry.SetValue(key, "Name", app.Name, RegistryValueKind.String);
        _registry.SetValue(key, "Path", path, RegistryValueKind.String);
        // VPath became required when Windows 2012/Windows 8 introduced application folders.
        _registry.SetValue(key, "VPath", path, RegistryValueKind.String);
        // The tile's own icon, shown in the web client's application list.
        // Without it every published program gets Microsoft's generic RDS icon.
        _registry.SetValue(key, "IconPath", app.Path, RegistryValueKind.String);
        _registry.SetValue(key, "IconIndex", 0, RegistryValueKind.DWord);
        _registry.SetValue(key, "ShowInTSWA", 0, RegistryValueKind.DWord);
        _registry.SetValue(key, "CommandLineSetting", (int)commandLine, RegistryValueKind.DWord);
        _registry.SetValue(key, "RequiredCommandLine", requiredCommandLine, RegistryValueKind.String);
    }

    public void Unpublish(string alias)
    {
        // The alias is validated before deletion so a value containing a backslash cannot reach
        // another key under Applications.
        if (!AliasRegex().IsMatch(alias))
        {
            throw new ArgumentException("Invalid short name.", nameof(alias));
        }
        // Deletes the whole subkey tree for that alias.
        _registry.DeleteKeyTree(ApplicationsKey + @"\" + alias);
    }

    /// <summary>
    /// Ensures the allow list is enforced so users can launch only the apps already published here.
    /// This is off by default in a fresh RDS install; without it a user could still start anything.
    /// </summary>
    public void RestrictToPublishedApps()
        => _registry.SetValue(AllowListKey, "fDisabledAllowList", 0, RegistryValueKind.DWord);

    /// <param name="hostIsClientEdition">Windows 10/11 RDP client needs disableremoteappcapscheck to talk to Windows Server.</param>
    /// <summary>
    /// The .rdp a user needs to open this app straight from the RDP-Tcp listener.
    /// The address must be the name on the server's own certificate, since the
    /// server is required to authenticate before the session opens.
    /// </summary>
    public static RdpFile CreateConnectionFile(HostAddress address, PublishedApp app, bool hostIsClientEdition)
    {
        var rdp = new RdpFile();
        rdp.SetString("full address", address.ToString());
        // Setting 1 makes the client open a single published program instead of a full desktop.
        rdp.SetInt("remoteapplicationmode", 1);
        // RemoteApp Manager marks the program with a leading "||" so the RDP host
        // treats the rest as a published *alias*, not a raw file path. The alias is
        // the same value the RD Web page resolves through TSAppAllowList.
        rdp.SetString("remoteapplicationprogram", "||" + app.Alias);
        rdp.SetString("remoteapplicationname", app.Name);
        // The alternate shell carries the same alias.
        rdp.SetString("alternate shell", "||" + app.Alias);
        // The command line is sent only when the setting is Required; otherwise the entry's value
        // is not put in the file.
        if (app.CommandLine == CommandLineSetting.Required)
            rdp.SetString("remoteapplicationcmdline", app.RequiredCommandLine);
        if (hostIsClientEdition)
            rdp.SetInt("disableremoteappcapscheck", 1);
        rdp.SetInt("redirectprinters", 1);
        // Prompt so users with different passwords can sign in as themselves.
        rdp.SetInt("prompt for credentials", 1);
        rdp.SetInt("redirectclipboard", 1);
        // Level 2 warns the user when the server cannot be authenticated instead of connecting
        // silently.
        rdp.SetInt("authentication level", 2);
        return rdp;
    }

    public static IEnumerable<(string Name, string Alias, string Path)> SuggestBillingApps()
    {
        var drives = new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            // An unknown (empty) system folder has no root; GetPathRoot would throw for it here.
            (Environment.SystemDirectory.Length > 0 ? Path.GetPathRoot(Environment.SystemDirectory) : null) ?? @"C:\",
        }.Where(r => !string.IsNullOrEmpty(r)).Distinct(StringComparer.OrdinalIgnoreCase);

        // The same executable found by two roots is returned only once, compared ignoring case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in drives)
        {
            List<string> dirs;
            // A root that cannot be read must not abort the whole scan,
            // hence the per-root skip.
            try { dirs = Directory.EnumerateDirectories(root).Where(d => LooksLikeBillingFolder(Path.GetFileName(d))).ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }

            foreach (var dir in dirs)
            {
                // Only the top level of each matching folder is searched, not its subfolders.
                foreach (var exe in SafeFiles(dir))
                {
                    var name = Path.GetFileName(exe);
                    if (name.Equals("tally.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        // Results are produced lazily, so the disk is touched only as the caller
                        // enumerates.
                        if (seen.Add(exe)) yield return ("Tally Prime", "TallyPrime", exe);
                    }
                    else if (IsBusyMainProgram(name))
                    {
                        // Matches busy.exe, BusyWin.exe and BusyWin20.exe, but not names with any
                        // other text, such as a setup program.
                        if (seen.Add(exe)) yield return ("BUSY", "BUSY", exe);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Whether a file name is BUSY's main program. BUSY ships one program per
    /// release (BusyWin20.exe, BusyWin122.exe); its setup and upgrader share
    /// none of those prefixes, so nothing else gets published by mistake.
    /// </summary>
    public static bool IsBusyMainProgram(string fileName) => BusyMainRegex().IsMatch(fileName);

    static bool LooksLikeBillingFolder(string name)
        => name.Contains("tally", StringComparison.OrdinalIgnoreCase)
        || name.Contains("busy", StringComparison.OrdinalIgnoreCase);

    /// <summary>Executables in a directory, or none if it cannot be read.</summary>
    static IEnumerable<string> SafeFiles(string dir)
    {
        // The list is materialised inside the try so enumeration errors are caught here, not later
        // in the caller.
        try { return Directory.EnumerateFiles(dir, "*.exe", SearchOption.TopDirectoryOnly).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    private static readonly System.Text.RegularExpressions.Regex Alias = new(@"^[A-Za-z0-9_]{1,30}$");
    private static System.Text.RegularExpressions.Regex AliasRegex() => Alias;
    private static readonly System.Text.RegularExpressions.Regex BusyMain = new(@"^busy(win)?\d*\.exe$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static System.Text.RegularExpressions.Regex BusyMainRegex() => BusyMain;

    // The target is taken as whatever is quoted after the switch.
    private static readonly System.Text.RegularExpressions.Regex Launch = new("^" + LaunchSwitch + " \"(?<path>[^\"]+)\"$");
    private static System.Text.RegularExpressions.Regex LaunchRegex() => Launch;
}

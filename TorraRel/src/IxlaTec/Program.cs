/*
 * The entry point chooses a mode from the command line. The launch switch starts one published
 * program. The menu switch shows the per-user app menu. "--host-check" writes and shows a machine
 * report, and "--migrate" repoints published entries at this executable. With none of these, the
 * Server Console opens, relaunching elevated when needed. Launch and the menu share one sequence:
 * a log that starts with LogHeader, a LicenseRefusal check, MapClientFolder, and then
 * LauncherLog.Write. Exit codes carry results back to the caller; with ReportPidSwitch, Launch
 * returns the started process id or -1, which AppMenuForm.OpenAsync reads.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using IxlaTec.Core.Diagnostics;
using IxlaTec.Core.Licensing;
using IxlaTec.Core.Printing;
using IxlaTec.Core.Rdp;
using IxlaTec.Core.Server;
using IxlaTec.Core.SystemInfo;

namespace IxlaTec;

static class Program
{
    /// <summary>
    /// When this switch is on the command line, Launch's exit code is the started process id
    /// instead of a status code.
    /// </summary>
    internal const string ReportPidSwitch = "--report-pid";

    [STAThread]
    static int Main(string[] args)
    {
        // The launch and menu switches count only as the first argument, while "--host-check" and
        // "--migrate" match anywhere. The checks run in this order, so "--launch x --host-check"
        // launches. A missing path gives an empty target, which Launch rejects as not found.
        if (args.Length >= 1 && args[0].Equals(RemoteAppPublisher.LaunchSwitch, StringComparison.OrdinalIgnoreCase))
        {
            return Launch(args.Length >= 2 ? args[1] : string.Empty);
        }

        if (args.Length >= 1 && args[0].Equals(RemoteAppPublisher.MenuSwitch, StringComparison.OrdinalIgnoreCase))
        {
            return RunAppMenu();
        }

        if (args.Any(a => a.Equals("--host-check", StringComparison.OrdinalIgnoreCase)))
        {
            return RunHostCheck(args);
        }

        if (args.Any(a => a.Equals("--migrate", StringComparison.OrdinalIgnoreCase)))
        {
            return Migrate();
        }

        // Only the console mode initializes WinForms here; the other modes do it themselves just
        // before showing any UI.
        ApplicationConfiguration.Initialize();
        return RunServerConsole();
    }

    /// <summary>
    /// Installer's post-install step: rewrite the published programs that point at the previous
    /// install folder. Silent; exits 1 when the published programs could not be rewritten.
    /// </summary>
    static int Migrate()
    {
        // RetargetLaunchers returns the names of the entries it changed, and an audit line is
        // written only when there is at least one. Access, security and IO errors return 1; any
        // other exception is not caught.
        try
        {
            IReadOnlyList<string> moved = new RemoteAppPublisher(new LocalMachineRegistryStore())
                .RetargetLaunchers(Environment.ProcessPath!);
            if (moved.Count > 0)
            {
                new AuditLog().Write("Installer: published programs now use " + Environment.ProcessPath +
                    ": " + string.Join(", ", moved), "OK");
            }

            return 0;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return 1;
        }
    }

    /// <summary>
    /// The reason no program may start for this user, or null when one may.
    /// </summary>
    static string? LicenseRefusal(List<string> log)
    {
        LicenseStatus status;
        try
        {
            // The license is evaluated against today's date and this machine's identity, and any
            // read failure refuses the start with a message.
            status = new LicenseStore(new LocalMachineRegistryStore()).Evaluate(
                DateOnly.FromDateTime(DateTime.Today), MachineIdentity.Current());
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            log.Add("  license could not be read: " + ex.Message);
            return "NortaLor Remote Server could not check its license. " +
                "Ask your administrator to open the Server Console.";
        }

        if (!status.AllowsRemoteUse)
        {
            log.Add($"  REFUSED: {status.State} - {status.Message}");
            return status.Message + "\n\nPlease contact Pribedex Marketing.";
        }

        // In a local console session, no sessions are counted against the user limit.
        if (!SessionInfo.IsRemoteDesktopSession)
        {
            return null;
        }

        IReadOnlyList<UserSession> sessions;
        try
        {
            sessions = new WtsSessionManager().List();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception)
        {
            // If the session list cannot be read, the start is allowed instead of refused.
            return null;
        }

        (bool allow, int others) = LicenseEvaluator.CanStart(sessions, Environment.UserName, status.MaxUsers);
        // The log records how many other users were counted against the limit, whether the start
        // is allowed or not.
        log.Add($"  license {status.State}: {others} other user(s) connected, limit {status.MaxUsers}");
        if (allow)
        {
            return null;
        }

        log.Add("  REFUSED: user limit reached");
        return $"All {status.MaxUsers} user license(s) are in use right now " +
            $"({others} other user(s) connected).\n\nPlease try again later, " +
            "or ask Pribedex Marketing for more users.";
    }

    /// <summary>
    /// Writes the collected log before showing the message box. WinForms is initialized here
    /// because this path can run before any other UI setup. The result is exit code 4.
    /// </summary>
    static int Refuse(string message, List<string> log)
    {
        new LauncherLog().Write(Environment.UserName, log);
        ApplicationConfiguration.Initialize();
        MessageBox.Show(message, "NortaLor Remote", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return 4;
    }

    static int RunServerConsole()
    {
        // The Server Console needs permissions a normal user does not have.
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // A non-admin run starts a second copy with the "runas" verb, which raises the elevation
        // prompt. Declining the prompt throws Win32Exception. This copy returns 0 either way.
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
        {
            try
            {
                Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                });
            }
            catch (Win32Exception)
            {
                MessageBox.Show(
                    "The Server Console needs administrator rights. Sign in as an administrator, " +
                    "or click Yes when Windows asks for permission.",
                    "NortaLor Remote Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            return 0;
        }

        Application.Run(new Server.ServerConsoleForm());
        return 0;
    }

    /// <summary>
    /// Customer-facing program launch. A program missing from the record (stale link, renamed
    /// folder) must produce a clear message, not a Windows "cannot find" error.
    /// </summary>
    static int Launch(string target)
    {
        // The target must be a fully qualified path to an existing .exe; for example,
        // "notepad.exe" alone fails IsPathFullyQualified. A rejected target exits with 2.
        if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || !Path.IsPathFullyQualified(target)
            || !File.Exists(target))
        {
            ApplicationConfiguration.Initialize();
            MessageBox.Show(
                $"The program '{target}' was not found on this computer.\n\n" +
                "Ask the administrator to check it in NortaLor Remote Server > Published Apps.",
                "NortaLor Remote", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 2;
        }

        List<string> log = new() { LogHeader("starting " + target) };
        string? refusal = LicenseRefusal(log);
        if (refusal != null)
        {
            int refused = Refuse(refusal, log);
            // With ReportPidSwitch, a refusal returns -1 so the caller sees no process id;
            // otherwise the exit code is Refuse's 4.
            return Environment.GetCommandLineArgs().Any(a => a.Equals(ReportPidSwitch, StringComparison.OrdinalIgnoreCase))
                ? -1 : refused;
        }

        // The drive is mapped before the program starts, so the letter already exists when the
        // program opens.
        MapClientFolder(log);
        new LauncherLog().Write(Environment.UserName, log);

        int? programId = StartProgram(target);
        // With ReportPidSwitch, the exit code is the process id or -1; without it, 0 means started
        // and 3 means not started.
        return Environment.GetCommandLineArgs().Any(a => a.Equals(ReportPidSwitch, StringComparison.OrdinalIgnoreCase))
            ? programId ?? -1 : programId != null ? 0 : 3;
    }

    static int RunAppMenu()
    {
        List<string> log = new() { LogHeader("opening the App Menu") };
        string? refusal = LicenseRefusal(log);
        if (refusal != null)
        {
            return Refuse(refusal, log);
        }

        ApplicationConfiguration.Initialize();
        (char Letter, string Folder)? mapping = MapClientFolder(log);

        LocalMachineRegistryStore store = new();
        // The full published list is filtered down to the programs assigned to this user name.
        IReadOnlyList<PublishedApp> apps = new AppMenuConfig(store)
            .AppsFor(Environment.UserName, new RemoteAppPublisher(store).List());

        log.Add("  programs offered: " + (apps.Count == 0 ? "none" : string.Join(", ", apps.Select(a => a.Name))));
        new LauncherLog().Write(Environment.UserName, log);

        // The menu's status text depends on whether MapClientFolder returned a drive letter.
        string folderStatus = mapping is { } m
            ? $"Your files: drive {m.Letter}: in these programs = 'NortaLor Remote Files' on your PC."
            : "No shared folder: exports and PDFs stay on the remote computer. " +
              "(On your PC: Edit the connection and tick 'Share a folder...'.)";

        Application.Run(new AppMenuForm(apps, folderStatus));
        return 0;
    }

    /// <summary>
    /// Each log block begins with a timestamp, the user, the session id, whether it is a Remote
    /// Desktop session, the app version and the action.
    /// </summary>
    static string LogHeader(string what) =>
        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {Environment.UserName} session " +
        $"{Process.GetCurrentProcess().SessionId} " +
        $"({(SessionInfo.IsRemoteDesktopSession ? "Remote Desktop" : "local screen")}) - " +
        $"NortaLor Server {AppInfo.Version} {what}";

    /// <summary>Starts the program; returns its process id, or null when it could not be started.</summary>
    internal static int? StartProgram(string target)
    {
        // StartProgram keeps its own log, separate from the caller's, and writes it in finally so
        // both the success line and the failure line are saved.
        List<string> log = new();
        try
        {
            // Runs with the program's own folder as working directory.
            ProcessStartInfo info = new(target)
            {
                WorkingDirectory = Path.GetDirectoryName(target)!,
                UseShellExecute = true,
            };
            using Process? started = Process.Start(info);
            log.Add($"  {DateTime.Now:HH:mm:ss} started {target} in {Path.GetDirectoryName(target)} (process {started?.Id})");
            // With UseShellExecute, Process.Start can return null when no new process is started,
            // which gives a null id here. The using disposes only the Process object, not the
            // running program.
            return started?.Id;
        }
        catch (Win32Exception ex)
        {
            log.Add($"  {DateTime.Now:HH:mm:ss} FAILED to start {target}: {ex.Message}");
            MessageBox.Show(
                $"Could not start {target}:\n{ex.Message}",
                "NortaLor Remote", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        finally
        {
            new LauncherLog().Write(Environment.UserName, log);
        }
    }

    /// <summary>Maps the customer's shared folder to a free drive letter; returns the letter and folder, or null.</summary>
    static (char Letter, string Folder)? MapClientFolder(List<string> log)
    {
        try
        {
            // Drive mapping is done only in Remote Desktop sessions; a local session gets null.
            if (!SessionInfo.IsRemoteDesktopSession)
            {
                log.Add("  not a Remote Desktop session: no X: mapping");
                return null;
            }

            // The drives the client PC shares are found by probing paths with Directory.Exists,
            // and the result is logged.
            IReadOnlyList<char> drives = LauncherLog.VisibleClientDrives(System.IO.Directory.Exists);
            log.Add(drives.Count == 0
                ? "  customer PC shares NO drives (on the customer PC: Edit > tick 'Share a folder...', then log off and connect again)"
                : "  customer PC shares drive(s): " + string.Join(", ", drives));

            // A null folder means none of the shared drives holds the expected folder; the extra
            // log hint is added only when some drives are shared.
            string? folder = SharedFolder.FindClientFolder(System.IO.Directory.Exists);
            if (folder == null)
            {
                if (drives.Count > 0)
                {
                    log.Add("  folder 'NortaLor Remote Files' not found on those drives " +
                            "(Edit and Save the connection on the customer PC to create it)");
                }

                return null;
            }

            // The predicate tells ChooseLetter whether a used letter already points under
            // \\tsclient\, which is the client-share path. The log text below names X, Y, W, V, U
            // and T as the candidate letters.
            char? letter = SharedFolder.ChooseLetter(
                NetworkDrive.UsedLetters(),
                l => NetworkDrive.MappedTo(l) is { } target &&
                    target.StartsWith(@"\\tsclient\", StringComparison.OrdinalIgnoreCase));

            if (letter == null)
            {
                log.Add("  no free drive letter (X, Y, W, V, U, T all in use)");
                return null;
            }

            NetworkDrive.Map(letter.Value, folder);
            log.Add($"  {letter}: = {folder}");
            return (letter.Value, folder);
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        {
            log.Add("  mapping FAILED: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns the argument that follows the named switch. For example,
    /// ["--host-check","--out","D:\\r"] gives "D:\\r", while a switch in last position gives null.
    /// </summary>
    static string? Option(string[] args, string name)
    {
        int at = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    /// <summary>Collects the machine facts, writes them out and shows them.</summary>
    static int RunHostCheck(string[] args)
    {
        // The output folder defaults to the user's desktop when "--out" is missing or has no value
        // after it.
        string outDir = Option(args, "--out") ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        bool quiet = args.Any(a => a.Equals("--quiet", StringComparison.OrdinalIgnoreCase));

        HostSnapshot host = HostCollector.Collect(new WindowsPrinterSource(), new WindowsServiceProbe(),
            new WindowsRegistryReader());
        IReadOnlyList<Finding> findings = DiagnosticEngine.EvaluateHostOnly(host);
        string report = ReportWriter.BuildHost(host, findings);
        string json = HostSnapshotJson.Serialize(host);

        // Both files are written before any UI is shown, so "--quiet" runs still produce them. A
        // failure to create the folder or write a file is not caught.
        Directory.CreateDirectory(outDir);
        string txtPath = Path.Combine(outDir, ReportWriter.HostFileName);
        string jsonPath = Path.Combine(outDir, ReportWriter.HostJsonFileName);
        File.WriteAllText(txtPath, report);
        File.WriteAllText(jsonPath, json);

        if (quiet)
        {
            return 0;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new HostCheckForm(report, json, txtPath, jsonPath));
        return 0;
    }
}

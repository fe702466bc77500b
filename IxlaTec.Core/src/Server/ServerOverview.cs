using System.Diagnostics;
using System.ServiceProcess;
using IxlaTec.Core.Diagnostics;
using IxlaTec.Core.Policy;
using IxlaTec.Core.Printing;
using IxlaTec.Core.SystemInfo;

namespace IxlaTec.Core.Server;

/// <summary>
/// The interpreted picture the Server view shows: what the edition and its settings
/// mean for sharing the machine, instead of the raw registry values an integrator
/// would otherwise have to learn.
/// </summary>
public sealed record ServerOverview
{
    public required WindowsVersionInfo Windows { get; init; }
    public required HostSnapshot Host { get; init; }

    public bool RemoteDesktopEnabled { get; init; }
    public bool NetworkLevelAuthentication { get; init; }
    public int RdpPort { get; init; }
    public bool SingleSessionPerUser { get; init; }

    /// <summary>Null where it is not asked or cannot be answered: client editions, or a failed query.</summary>
    public bool? SessionHostRoleInstalled { get; init; }

    /// <summary>Whether the Connection Broker service exists on this machine.</summary>
    public bool ConnectionBrokerPresent { get; init; }

    /// <summary>True on any edition that is not Windows Server.</summary>
    public bool IsClientEdition => !Windows.IsServer;

    /// <summary>
    /// Only an explicit true from the host policy counts as RDP Wrapper; a missing policy is
    /// treated as not installed.
    /// </summary>
    public MultiUserMode Mode =>
        ClassifyMode(Windows, Host.Policy?.RdpWrapperInstalled == true, SessionHostRoleInstalled);

    /// <summary>
    /// Pure classification, extracted so the branching is testable on a machine that is
    /// not the server being described.
    /// </summary>
    public static MultiUserMode ClassifyMode(
        WindowsVersionInfo w, bool rdpWrapper, bool? sessionHostRole)
    {
        // Server is decided before RDP Wrapper, so a server with the wrapper is still classified
        // by its session host role alone. An unknown role (null) falls to admin sessions only.
        if (w.IsServer)
            return sessionHostRole == true
                ? MultiUserMode.RemoteDesktopServices
                : MultiUserMode.AdminSessionsOnly;

        if (rdpWrapper) return MultiUserMode.RdpWrapper;
        return w.IsHomeEdition ? MultiUserMode.CannotHost : MultiUserMode.SingleUser;
    }

    /// <summary>A sentence an integrator can say to a client without adding to it.</summary>
    public static string Describe(MultiUserMode mode) => mode switch
    {
        MultiUserMode.CannotHost =>
            "Windows Home cannot accept Remote Desktop connections.",
        MultiUserMode.SingleUser =>
            "One remote user at a time (Windows Pro). A second login disconnects the first.",
        MultiUserMode.RdpWrapper =>
            "Several users at once through RDP Wrapper. This is unofficial and may break after Windows updates; get a licence review before selling it to customers.",
        MultiUserMode.AdminSessionsOnly =>
            "Windows Server without the Remote Desktop Session Host role: at most 2 administrator sessions.",
        MultiUserMode.RemoteDesktopServices =>
            "Remote Desktop Services: several users at once. Each user or device needs an RDS CAL.",
        _ => mode.ToString(),
    };

    public static ServerOverview Collect()
    {
        var reg = new WindowsRegistryReader();
        // Any value that is not stored as an integer, or is absent, comes back null.
        int? Int(string key, string value) =>
            reg.GetValue(Microsoft.Win32.RegistryHive.LocalMachine, key, value) as int?;

        var host = HostCollector.Collect(new WindowsPrinterSource(), new WindowsServiceProbe(), reg);
        var windows = WindowsVersionInfo.Current();

        return new ServerOverview
        {
            Windows = windows,
            Host = host,
            RemoteDesktopEnabled = host.Policy?.RemoteDesktopDisabled == false,
            NetworkLevelAuthentication =
                Int(PrinterRedirectionPolicy.ListenerKey,
                    "UserAuthentication") == 1,
            RdpPort = Int(PrinterRedirectionPolicy.ListenerKey,
                          "PortNumber") ?? 3389,
            SingleSessionPerUser =
                Int(PrinterRedirectionPolicy.TerminalServerKey,
                    "fSingleSessionPerUser") != 0,
            SessionHostRoleInstalled = windows.IsServer ? QuerySessionHostRole() : null,
            ConnectionBrokerPresent = ServiceExists("Tssdis"),
        };
    }

    private static bool ServiceExists(string name)
    {
        try
        {
            // Constructing the controller does not touch the service; reading Status does, and it
            // throws InvalidOperationException when the service does not exist.
            using var probe = new ServiceController(name);
            _ = probe.Status;
            return true;
        }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Asks Get-WindowsFeature whether the Session Host role is installed. On failure
    /// the answer is "unknown", not "no", because a wrong "no" sends a client chasing a fix.
    /// </summary>
    private static bool? QuerySessionHostRole()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(
                "powershell.exe",
                "-NoProfile -NonInteractive -Command \"(Get-WindowsFeature RDS-RD-Server).Installed\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (process is null) return null;
            // Output is drained before waiting so a full pipe cannot block the child and turn
            // every run into a timeout.
            var read = process.StandardOutput.ReadToEndAsync();
            // Waits up to 15 seconds. Kill may fail if the process has already exited, and that is
            // ignored because the answer is unknown either way.
            if (!process.WaitForExit(15000)) { try { process.Kill(); } catch { } return null; }
            // Anything other than exactly True or False, such as an error text or an empty result,
            // stays unknown.
            return read.Result.Trim() switch { "True" => true, "False" => false, _ => null };
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return null;
        }
    }
}

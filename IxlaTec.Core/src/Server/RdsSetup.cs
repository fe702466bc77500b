using System.Text.Json;
using IxlaTec.Core.Policy;
using IxlaTec.Core.SystemInfo;
using Microsoft.Win32;

namespace IxlaTec.Core.Server;

/// <summary>
/// Drives Windows Remote Desktop Services: which components are installed (Server Manager's "Roles"), the
/// licensing mode and licence server (RD Session Host Configuration), and the CALs the licence server holds.
/// State is read through PowerShell and the Group Policy registry keys; setting it runs PowerShell.
/// </summary>
public sealed partial class RdsSetup
{
    /// <summary>
    /// One script gathers everything the GUI needs, as JSON.
    /// </summary>
    internal const string StatusScript =
        "$ErrorActionPreference = 'SilentlyContinue'\n" +
        "$o = [ordered]@{}\n" +
        "$cs = Get-CimInstance Win32_ComputerSystem\n" +
        "$o.PartOfDomain = [bool]$cs.PartOfDomain\n" +
        "$o.DomainRole = [int]$cs.DomainRole\n" +
        "if (Get-Command Get-WindowsFeature -ErrorAction SilentlyContinue) {\n" +
        "  $o.SessionHost = [bool](Get-WindowsFeature RDS-RD-Server).Installed\n" +
        "  $o.Licensing = [bool](Get-WindowsFeature RDS-Licensing).Installed\n" +
        "}\n" +
        "$ts = Get-CimInstance -Namespace root/cimv2/TerminalServices -ClassName Win32_TerminalServiceSetting\n" +
        "if ($ts) {\n" +
        "  $o.LicensingType = [int]$ts.LicensingType\n" +
        "  $o.LicenseServers = @((Invoke-CimMethod -InputObject $ts -MethodName GetSpecifiedLicenseServerList).SpecifiedLSList | Where-Object { $_ })\n" +
        "  $g = Invoke-CimMethod -InputObject $ts -MethodName GetGracePeriodDays\n" +
        "  if ($g -and $g.ReturnValue -eq 0) { $o.GraceDays = [int]$g.DaysLeft }\n" +
        "}\n" +
        "$o.KeyPacks = @(Get-CimInstance Win32_TSLicenseKeyPack | ForEach-Object {\n" +
        "  [ordered]@{ Product = [string]$_.ProductVersion; Model = [string]$_.TypeAndModel; Total = [int]$_.TotalLicenses; Available = [int]$_.AvailableLicenses; Issued = [int]$_.IssuedLicenses } })\n" +
        // A pending reboot means the roles' install is only half done and the server must restart first.
        "$o.RebootPending = (Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending') -or\n" +
        "                   (Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired')\n" +
        "$o | ConvertTo-Json -Depth 4 -Compress";

    /// <summary>
    /// Used only to read the Group Policy licensing values under HKLM.
    /// </summary>
    private readonly IRegistryReader registry;

    public RdsSetup(IRegistryReader registry) => this.registry = registry;

    public RdsStatus ReadStatus()
    {
        // Read before running PowerShell so even the error status reports whether this is a server
        // edition.
        bool isServer = WindowsVersionInfo.Current().IsServer;

        // Group Policy wins over the local settings, so a domain admin must be told that changing it here
        // will not stick.
        object? groupPolicyMode = registry.GetValue(RegistryHive.LocalMachine, PrinterRedirectionPolicy.PolicyKey, "LicensingMode");
        // Only the presence of each value is used: any value, whatever its content, counts as set
        // by Group Policy.
        object? groupPolicyServers = registry.GetValue(RegistryHive.LocalMachine, PrinterRedirectionPolicy.PolicyKey, "LicenseServers");

        var (exit, json, stderr) = PowerShell.Run(StatusScript, TimeSpan.FromSeconds(60));
        // The status script runs with errors silenced, so a non-zero exit or empty output means
        // PowerShell itself could not run or timed out.
        if (exit != 0 || string.IsNullOrWhiteSpace(json))
        {
            return new RdsStatus { IsServer = isServer, Error = "Could not read Remote Desktop Services status: " + Short(stderr) };
        }

        try
        {
            // The policy flags are added after parsing because they come from the registry, not
            // from the script's JSON.
            return RdsStatus.FromJson(json.Trim(), isServer) with
            {
                ModeSetByGroupPolicy = groupPolicyMode is not null,
                ServersSetByGroupPolicy = groupPolicyServers is not null,
            };
        }
        catch (JsonException)
        {
            return new RdsStatus { IsServer = isServer, Error = "Unexpected status output: " + Short(json) };
        }
    }

    /// <summary>
    /// Installs Remote Desktop Session Host and Remote Desktop Licensing together, as one operation.
    /// </summary>
    public string InstallRoles()
    {
        // Both roles go in one Install-WindowsFeature call; RestartNeeded is turned into a string
        // so its values can be compared by name.
        var (exit, json, stderr) = PowerShell.Run(
            "$r = Install-WindowsFeature RDS-RD-Server, RDS-Licensing -IncludeManagementTools; [ordered]@{ Success = [bool]$r.Success; Restart = [string]$r.RestartNeeded } | ConvertTo-Json -Compress",
            TimeSpan.FromMinutes(30));

        if (exit != 0)
        {
            throw new InvalidOperationException("Installing the roles failed: " + Short(stderr.Length > 0 ? stderr : json));
        }

        using var doc = JsonDocument.Parse(json.Trim());
        if (!doc.RootElement.GetProperty("Success").GetBoolean())
        {
            throw new InvalidOperationException("Windows reported that installing the roles did not succeed. See Server Manager for details.");
        }

        string restart = doc.RootElement.GetProperty("Restart").GetString() ?? "";
        // "Maybe" is treated like "Yes" so the user is still told to restart.
        return restart is "Yes" or "Maybe"
            ? "Remote Desktop Session Host and Licensing are installed. Restart the server to finish (button 'Restart server')."
            : "Remote Desktop Session Host and Licensing are installed.";
    }

    /// <summary>
    /// Sets the licensing mode and the licence server through the commands that write through WMI, which is
    /// what RD Session Host Configuration does too. Both calls return 0 on success.
    /// </summary>
    public string SetLicensing(RdsLicensingMode mode, string licenseServer)
    {
        if (mode == RdsLicensingMode.NotConfigured)
        {
            throw new ArgumentException("Choose Per Device or Per User.", nameof(mode));
        }
        // The name is pasted into a single-quoted PowerShell string, so only letters, digits, dots
        // and hyphens are allowed, up to 63 characters, starting with a letter or digit.
        if (!ServerNameRegex().IsMatch(licenseServer))
        {
            throw new ArgumentException("Licence server must be a computer name, e.g. BILLING-SERVER.", nameof(licenseServer));
        }

        // Win32_TerminalServiceSetting uses 2 for Per Device and 4 for Per User.
        int modeCode = mode == RdsLicensingMode.PerDevice ? 2 : 4;

        // ChangeMode and SetSpecifiedLicenseServerList are the respective methods of Win32_TerminalServiceSetting.
        var (exit, stdout, stderr) = PowerShell.Run(
            "$ErrorActionPreference = 'Stop'; $ts = Get-CimInstance -Namespace root/cimv2/TerminalServices -ClassName Win32_TerminalServiceSetting; " +
            $"$a = Invoke-CimMethod -InputObject $ts -MethodName ChangeMode -Arguments @{{ LicensingType = [uint32]{modeCode} }}; " +
            "$b = Invoke-CimMethod -InputObject $ts -MethodName SetSpecifiedLicenseServerList -Arguments @{ Servers = [string[]]@('" + licenseServer + "') }; " +
            "\"$($a.ReturnValue),$($b.ReturnValue)\"",
            TimeSpan.FromSeconds(60));

        // The script prints both return values as "a,b"; anything other than "0,0" means at least
        // one call failed.
        if (exit != 0 || stdout.Trim() != "0,0")
        {
            throw new InvalidOperationException("Windows did not accept the licensing settings: " + Short(stderr.Length > 0 ? stderr : stdout));
        }

        return $"Licensing mode set to {RdsAdvisor.Describe(mode)} with licence server {licenseServer}.";
    }

    /// <summary>
    /// Schedules a restart with a warning for signed-in users, and a reason string so it shows up in the Event
    /// Log as planned rather than as a crash. shutdown.exe rather than Stop-Computer because it can carry both.
    /// Returns a message for the GUI.
    /// </summary>
    public static string ScheduleRestart()
    {
        const int delaySeconds = 60;
        var psi = new System.Diagnostics.ProcessStartInfo(
            System.IO.Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
            $"/r /t {delaySeconds} /d p:4:2 /c \"NortaLor Remote: restarting to finish Remote Desktop Services setup. Save your work.\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        using var process = System.Diagnostics.Process.Start(psi)!;
        // Waits at most 10 seconds; shutdown.exe returns as soon as the restart is scheduled.
        process.WaitForExit(10_000);
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"Windows refused the restart (code {process.ExitCode}).");
        }
        return $"The server restarts in {delaySeconds} seconds. To cancel, run: shutdown /a";
    }

    /// <summary>
    /// Caps messages at 400 characters so long PowerShell errors stay readable in the GUI.
    /// </summary>
    private static string Short(string s) => s.Length <= 400 ? s.Trim() : s[..400] + "...";

    private static readonly System.Text.RegularExpressions.Regex ServerName = new("^[A-Za-z0-9][A-Za-z0-9.\\-]{0,62}$");
    private static System.Text.RegularExpressions.Regex ServerNameRegex() => ServerName;
}

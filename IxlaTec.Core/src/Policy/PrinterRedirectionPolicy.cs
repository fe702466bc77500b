/*
 * Gathers the registry values that govern Remote Desktop printer and drive redirection, connection
 * denial, Point and Print driver installation and the service DLL, and derives effective yes/no
 * answers from them. Read pulls each value through an IRegistryReader and records access-denied
 * failures in ReadErrors instead of throwing. Describe turns the raw values into log lines. Where
 * a policy value and a local value exist, the derived properties let the policy value win whenever
 * it is set.
 */
using Microsoft.Win32;
using IxlaTec.Core.SystemInfo;

namespace IxlaTec.Core.Policy;

/// <summary>
/// Effective state of the Remote Desktop Services printer-redirection
/// policy: the Group Policy settings under
/// HKLM\SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services, and the
/// RDP-Tcp listener's fDisableCpm / fDisableCdm.
/// </summary>
public sealed record PrinterRedirectionPolicy
{
    /// <summary>
    /// Paths are relative to the hive chosen at read time; PolicyKey is read under both HKLM and
    /// HKCU, the latter only for the per-user Easy Print setting.
    /// </summary>
    public const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services";
    public const string ListenerKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp";
    public const string TerminalServerKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
    public const string PointAndPrintKey = @"SOFTWARE\Policies\Microsoft\Windows NT\Printers\PointAndPrint";
    public const string TermServiceParametersKey = @"SYSTEM\CurrentControlSet\Services\TermService\Parameters";

    /// <summary>
    /// Each value is null when absent, unreadable or not convertible to an integer, so null means
    /// no setting was found rather than zero.
    /// </summary>
    public int? PolicyDisableClientPrinters { get; init; }
    public int? ListenerDisableClientPrinters { get; init; }
    public int? PolicyDisableDrives { get; init; }
    public int? ListenerDisableDrives { get; init; }
    public int? RedirectOnlyDefaultPrinter { get; init; }
    public int? EasyPrintFirstMachine { get; init; }
    public int? EasyPrintFirstUser { get; init; }
    public int? FallbackPrintDriver { get; init; }
    public int? ForceClientDefaultPrinter { get; init; }
    public int? DenyConnectionsPolicy { get; init; }
    public int? DenyConnectionsLocal { get; init; }
    public int? RestrictDriverInstallToAdmins { get; init; }
    public string? TermServiceDll { get; init; }
    public List<string> ReadErrors { get; init; } = new();

    /// <summary>
    /// The policy value wins only when present: policy null with listener 1 gives true, policy 0
    /// with listener 1 gives false.
    /// </summary>
    public bool ClientPrintersBlocked =>
        (PolicyDisableClientPrinters ?? ListenerDisableClientPrinters) == 1;
    public bool OnlyDefaultPrinter => RedirectOnlyDefaultPrinter == 1;
    public bool ClientDrivesBlocked =>
        (PolicyDisableDrives ?? ListenerDisableDrives) == 1;
    public bool RemoteDesktopDisabled =>
        (DenyConnectionsPolicy ?? DenyConnectionsLocal) == 1;
    /// <summary>
    /// A case-insensitive search for rdpwrap in the ServiceDll path; a null path gives false.
    /// </summary>
    public bool RdpWrapperInstalled =>
        TermServiceDll?.Contains("rdpwrap", StringComparison.OrdinalIgnoreCase) == true;
    /// <summary>
    /// The user value overrides the machine value, and an unset pair counts as true because null !=
    /// 0: both null gives true, user 0 with machine 1 gives false.
    /// </summary>
    public bool EasyPrintFirst =>
        (EasyPrintFirstUser ?? EasyPrintFirstMachine) != 0;

    public static PrinterRedirectionPolicy Read(IRegistryReader reg)
    {
        var errors = new List<string>();
        // Normalises a registry value to int: int as is, long narrowed with a cast, numeric string
        // parsed, anything else including a missing value becomes null. Only access denied is
        // caught and logged; any other exception from the reader escapes Read.
        int? Read(RegistryHive hive, string key, string value)
        {
            try
            {
                return reg.GetValue(hive, key, value) switch
                {
                    int i => i,
                    long l => (int)l,
                    string s when int.TryParse(s, out var i) => i,
                    _ => null,
                };
            }
            catch (UnauthorizedAccessException)
            {
                errors.Add($@"Access denied reading {hive}\{key}\{value}");
                return null;
            }
        }

        // ReadString is a local function declared after this return, which C# allows; both helpers
        // append to the same errors list, which becomes ReadErrors.
        return new PrinterRedirectionPolicy
        {
            PolicyDisableClientPrinters = Read(RegistryHive.LocalMachine, PolicyKey, "fDisableCpm"),
            ListenerDisableClientPrinters = Read(RegistryHive.LocalMachine, ListenerKey, "fDisableCpm"),
            RedirectOnlyDefaultPrinter = Read(RegistryHive.LocalMachine, PolicyKey, "RedirectOnlyDefaultClientPrinter"),
            PolicyDisableDrives = Read(RegistryHive.LocalMachine, PolicyKey, "fDisableCdm"),
            ListenerDisableDrives = Read(RegistryHive.LocalMachine, ListenerKey, "fDisableCdm"),
            EasyPrintFirstMachine = Read(RegistryHive.LocalMachine, PolicyKey, "UseUniversalPrinterDriverFirst"),
            EasyPrintFirstUser = Read(RegistryHive.CurrentUser, PolicyKey, "UseUniversalPrinterDriverFirst"),
            FallbackPrintDriver = Read(RegistryHive.LocalMachine, PolicyKey, "fPolicyFallbackPrintDriver"),
            ForceClientDefaultPrinter = Read(RegistryHive.LocalMachine, PolicyKey, "fForceClientLptDef"),
            DenyConnectionsPolicy = Read(RegistryHive.LocalMachine, PolicyKey, "fDenyTSConnections"),
            DenyConnectionsLocal = Read(RegistryHive.LocalMachine, TerminalServerKey, "fDenyTSConnections"),
            RestrictDriverInstallToAdmins = Read(RegistryHive.LocalMachine, PointAndPrintKey, "RestrictDriverInstallationToAdministrators"),
            TermServiceDll = ReadString(RegistryHive.LocalMachine, TermServiceParametersKey, "ServiceDll"),
            ReadErrors = errors,
        };

        // Takes the value's string form without conversion, so a non-string value still yields
        // text; used only for the service DLL path.
        string? ReadString(RegistryHive hive, string key, string value)
        {
            try { return reg.GetValue(hive, key, value)?.ToString(); }
            catch (UnauthorizedAccessException)
            {
                errors.Add($@"Access denied reading {hive}\{key}\{value}");
                return null;
            }
        }
    }

    /// <summary>Human-readable lines for log output.</summary>
    public IEnumerable<string> Describe()
    {
        // Lines show raw values, not the effective properties, so a null policy value reads as not
        // configured even when the listener value decides the outcome; nothing is produced until
        // the result is enumerated.
        yield return $"Do not allow client printer redirection (policy fDisableCpm): {Show(PolicyDisableClientPrinters)}";
        yield return $"RDP-Tcp listener fDisableCpm: {Show(ListenerDisableClientPrinters)}";
        yield return $"Redirect only the default client printer: {Show(RedirectOnlyDefaultPrinter)}";
        yield return $"Do not allow drive redirection (policy / listener fDisableCdm): {Show(PolicyDisableDrives)} / {Show(ListenerDisableDrives)}";
        yield return $"Use Easy Print driver first (computer / user): {Show(EasyPrintFirstMachine)} / {Show(EasyPrintFirstUser)}";
        yield return $"Fallback printer driver behaviour: {Show(FallbackPrintDriver)}";
        yield return $"Do not set client default printer as session default (fForceClientLptDef): {Show(ForceClientDefaultPrinter)}";
        yield return $"Remote Desktop connections denied (policy / local): {Show(DenyConnectionsPolicy)} / {Show(DenyConnectionsLocal)}";
        yield return $"Point and Print: restrict driver installation to administrators: {Show(RestrictDriverInstallToAdmins)}";
        yield return $"Remote Desktop Services ServiceDll: {TermServiceDll ?? "unknown"}";
        foreach (string error in ReadErrors) yield return "  " + error;


        // Null covers missing, unreadable and non-numeric values alike, all shown as not
        // configured.
        static string Show(int? v) => v?.ToString() ?? "not configured";
    }
}

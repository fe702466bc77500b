/*
 * Gathers the host-side snapshot: printers, three Remote Desktop related services, the printer
 * redirection policy from the registry and the termsrv.dll version. When the policy reports the
 * wrapper installed with a TermServiceDll path, the INI beside that DLL is checked for a section
 * matching the DLL's build and revision. RdpWrapIniSupportsTermsrv is true or false after a check,
 * and null when there is no INI, no DLL version, or a read failure.
 */
using System.Text.RegularExpressions;
using IxlaTec.Core.Policy;
using IxlaTec.Core.Printing;
using IxlaTec.Core.SystemInfo;

namespace IxlaTec.Core.Diagnostics;

public static class HostCollector
{
    public static HostSnapshot Collect(IPrinterSource printers, IServiceProbe services, IRegistryReader registry)
    {
        IReadOnlyList<LocalPrinter> list = Array.Empty<LocalPrinter>();
        string? printerError = null;
        try { list = printers.GetPrinters(); }
        catch (PrinterEnumerationException ex) { printerError = ex.Message; }

        var policy = PrinterRedirectionPolicy.Read(registry);

        var dllVersion = TermsrvVersion();
        string? iniPath = null;
        bool? iniSupports = null;
        if (policy.RdpWrapperInstalled && policy.TermServiceDll is not null)
        {
            // The INI sits next to the DLL that TermServiceDll points at.
            iniPath = Path.Combine(Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(policy.TermServiceDll)) ?? "", "rdpwrap.ini");
            // Read failures are swallowed, which leaves iniSupports null as "unknown" rather than
            // false.
            try
            {
                if (File.Exists(iniPath) && dllVersion is not null)
                    iniSupports = RdpWrapIniSupports(File.ReadAllText(iniPath), dllVersion);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        return new HostSnapshot
        {
            ComputerLabel = Environment.MachineName,
            Windows = WindowsVersionInfo.Current(),
            InRemoteSession = SessionInfo.IsRemoteDesktopSession,
            SessionName = SessionInfo.SessionName,
            Spooler = services.Query("Spooler"),
            RemoteDesktopService = services.Query("TermService"),
            PortRedirectorService = services.Query("UmRdpService"),
            Policy = policy,
            Printers = list,
            PrinterError = printerError,
            TermsrvVersion = dllVersion,
            RdpWrapIniPath = iniPath,
            RdpWrapIniSupportsTermsrv = iniSupports,
        };
    }

    /// <summary>
    /// rdpwrap.ini lists the termsrv.dll versions it supports as section names. The host's
    /// build and revision must both appear there for the wrapper to support this DLL.
    /// </summary>
    internal static bool RdpWrapIniSupports(string iniText, string termsrvVersion)
    {
        var parts = termsrvVersion.Split('.');
        // For "10.0.19041.1", parts[2] is 19041 and parts[3] is 1. A version with fewer than four
        // parts counts as unsupported.
        if (parts.Length < 4) return false;
        // Section names look like [major.minor.build.revision].
        var pattern = $@"^\[\d+\.\d+\.{Regex.Escape(parts[2])}\.{Regex.Escape(parts[3])}\]\s*$";
        // Multiline makes ^ and $ match on each line, so a line like [10.0.19041.1] matches with
        // any major and minor. Trailing whitespace such as a carriage return is allowed.
        return Regex.IsMatch(iniText, pattern, RegexOptions.Multiline);
    }

    /// <summary>termsrv.dll version as major.minor.build.revision.</summary>
    private static string? TermsrvVersion()
    {
        var path = Path.Combine(Environment.SystemDirectory, "termsrv.dll");
        // Returns null when the DLL is absent, which also skips the INI check in Collect.
        if (!File.Exists(path)) return null;
        var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
        // A build from 10240 on that reports 6.2 or later is read as 10.0.
        int major = v.FileMajorPart, minor = v.FileMinorPart;
        // Example: a file version of 6.3.19041.1 passes both tests and is reported as
        // 10.0.19041.1, while 6.3.9600.x is left unchanged.
        if (major == 6 && minor >= 2 && v.FileBuildPart >= 10240) { major = 10; minor = 0; }
        return $"{major}.{minor}.{v.FileBuildPart}.{v.FilePrivatePart}";
    }
}

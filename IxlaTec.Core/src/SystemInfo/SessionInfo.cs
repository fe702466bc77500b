using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace IxlaTec.Core.SystemInfo;

/// <summary>Detects whether the current process runs inside an RDP session.</summary>
[SupportedOSPlatform("windows")]
public static partial class SessionInfo
{
    /// <summary>
    /// The SM_REMOTESESSION index of GetSystemMetrics.
    /// </summary>
    private const int SmRemotesession = 0x1000;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>True when this process is a Remote Desktop Services (RDP) session.</summary>
    public static bool IsRemoteDesktopSession =>
        GetSystemMetrics(SmRemotesession) != 0;

    /// <summary>The session's name, e.g. "RDP-Tcp#7" or "Console".</summary>
    public static string SessionName =>
        Environment.GetEnvironmentVariable("SESSIONNAME") ?? "";
}

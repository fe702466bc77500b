using System.Reflection;

namespace IxlaTec.Core.Diagnostics;

/// <summary>
/// Version information for the build.
/// </summary>
public static class AppInfo
{
    /// <summary>Current release version, e.g. "1.5.0".</summary>
    public static string Version
        => typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}

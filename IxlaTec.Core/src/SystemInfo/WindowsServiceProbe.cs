using System.Runtime.Versioning;
using System.ServiceProcess;

namespace IxlaTec.Core.SystemInfo;

/// <summary>
/// Queries services through <see cref="ServiceController"/>. Windows-only by
/// nature (development happens in WSL, so the compiler flags these calls).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsServiceProbe : IServiceProbe
{
    /// <summary>
    /// Never throws for a missing service; it comes back as NotInstalled with start type "n/a".
    /// </summary>
    public ServiceStatus Query(string serviceName)
    {
        try
        {
            // The constructor does not touch the service; the Status read below is what throws for
            // an unknown name.
            using var controller = new ServiceController(serviceName);

            // ContinuePending and PausePending have no counterpart in our
            // enum and are reported as Unknown.
            var state = controller.Status switch
            {
                ServiceControllerStatus.Running => ServiceState.Running,
                ServiceControllerStatus.Stopped => ServiceState.Stopped,
                ServiceControllerStatus.StartPending => ServiceState.StartPending,
                ServiceControllerStatus.StopPending => ServiceState.StopPending,
                ServiceControllerStatus.Paused => ServiceState.Paused,
                _ => ServiceState.Unknown,
            };

            // StartType is stored as the enum's name, e.g. "Disabled", which is the text
            // IsDisabled compares against.
            return new ServiceStatus(
                serviceName,
                controller.DisplayName,
                state,
                controller.StartType.ToString());
        }
        catch (InvalidOperationException)
        {
            // ServiceController wraps "not found" in a plain
            // InvalidOperationException.
            return new ServiceStatus(serviceName, serviceName, ServiceState.NotInstalled, "n/a");
        }
    }
}

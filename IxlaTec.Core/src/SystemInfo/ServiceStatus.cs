namespace IxlaTec.Core.SystemInfo;

/// <summary>
/// A snapshot of one OS service, as the rest of the app sees it — decoupled
/// from <c>System.ServiceProcess.ServiceController</c>.
/// </summary>
public sealed record ServiceStatus(
    string ServiceName,
    string DisplayName,
    ServiceState State,
    string StartType)
{
    /// <summary>
    /// Only Running counts; StartPending, Paused and Unknown all report false.
    /// </summary>
    public bool IsRunning => State == ServiceState.Running;

    /// <summary>True if the service is configured to never start ("Disabled").</summary>
    public bool IsDisabled => string.Equals(StartType, "Disabled", StringComparison.OrdinalIgnoreCase);

    /// <summary>e.g. "Remote Desktop Services (TermService): Running, start type Manual".</summary>
    public override string ToString() => $"{DisplayName} ({ServiceName}): {State}, start type {StartType}";
}

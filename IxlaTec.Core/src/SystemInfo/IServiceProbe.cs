namespace IxlaTec.Core.SystemInfo;

/// <summary>Reports the live state of a Windows service.</summary>
public interface IServiceProbe
{
    /// <summary>Query a service by name.</summary>
    ServiceStatus Query(string serviceName);
}

/// <summary>States a Windows service can be observed in.</summary>
public enum ServiceState
{
    /// <summary>
    /// Members take implicit values in declaration order, so inserting one shifts every later
    /// number, including NotInstalled and Unknown.
    /// </summary>
    Running,
    Stopped,
    StartPending,
    StopPending,
    Paused,

    /// <summary>The service is not installed.</summary>
    NotInstalled,

    /// <summary>The state could not be determined.</summary>
    Unknown,
}

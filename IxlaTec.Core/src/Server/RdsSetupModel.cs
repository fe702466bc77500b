namespace IxlaTec.Core.Server;

/// <summary>
/// How the host supports more than one concurrent RDP user.
/// </summary>
public enum MultiUserMode
{
    /// <summary>None of the supported mechanisms is present yet - the host cannot take a second user.</summary>
    CannotHost,

    /// <summary>Only a single concurrent RDP session is possible.</summary>
    SingleUser,

    /// <summary>Multiple sessions provided by RDP Wrapper.</summary>
    RdpWrapper,

    /// <summary>Only administrators can hold concurrent sessions.</summary>
    AdminSessionsOnly,

    /// <summary>An installed Remote Desktop Session Host role (Server SKUs).</summary>
    RemoteDesktopServices,
}

/// <summary>
/// Per-user vs per-device RDS licensing configuration.
/// </summary>
public enum RdsLicensingMode
{
    /// <summary>Not configured - the RDS licensing grace period applies.</summary>
    NotConfigured,

    /// <summary>Per-device license mode.</summary>
    PerDevice,

    /// <summary>Per-user license mode.</summary>
    PerUser,
}

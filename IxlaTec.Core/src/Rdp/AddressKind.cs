namespace IxlaTec.Core.Rdp;

/// <summary>What kind of endpoint an RDP connection candidate dials.</summary>
public enum AddressKind
{
    /// <summary>127.0.0.1 / ::1 / localhost - only works if the RDP client is local.</summary>
    Loopback,

    /// <summary>A Tailscale IP address.</summary>
    TailscaleIp,

    /// <summary>A MagicDNS name ending in .ts.net.</summary>
    TailscaleName,

    /// <summary>An RFC1918 / link-local private LAN address.</summary>
    PrivateLan,

    /// <summary>A publicly routable IP address.</summary>
    PublicIp,

    /// <summary>Any other DNS hostname.</summary>
    HostName,
}

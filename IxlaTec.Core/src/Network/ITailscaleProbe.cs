namespace IxlaTec.Core.Network;

/// <summary>Reads the local Tailscale status.</summary>
public interface ITailscaleProbe
{
    /// <summary>
    /// Synchronous, so callers wait until the status read completes.
    /// </summary>
    TailscaleStatus Query();
}

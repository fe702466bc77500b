using IxlaTec.Core.Rdp;

namespace IxlaTec.Core.Network;

/// <summary>Checks whether the remote computer can be reached.</summary>
public interface IReachabilityProbe
{
    /// <summary>
    /// The timeout bounds a single check; the token allows the caller to cancel it sooner.
    /// </summary>
    Task<ReachabilityResult> CheckAsync(HostAddress address, TimeSpan timeout, CancellationToken ct = default);
}

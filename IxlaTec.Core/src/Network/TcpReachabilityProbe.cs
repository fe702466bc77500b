/*
 * Checks whether a host's Remote Desktop port accepts a TCP connection within a time limit.
 * Success, timeout and socket errors each become a ReachabilityResult with a readable explanation
 * and the elapsed time. Cancellation by the caller is not turned into a result and propagates.
 */
using System.Diagnostics;
using System.Net.Sockets;
using IxlaTec.Core.Rdp;

namespace IxlaTec.Core.Network;

/// <summary>
/// Elapsed is measured from the start of the check, so it is filled in on success and on failure
/// alike.
/// </summary>
public sealed record ReachabilityResult(bool Reachable, string Detail, TimeSpan Elapsed);

/// <summary>
/// Plain TCP connect against the Remote Desktop port: answers "can this
/// computer reach that one at all".
/// </summary>
public sealed class TcpReachabilityProbe : IReachabilityProbe
{
    public async Task<ReachabilityResult> CheckAsync(
        HostAddress address, TimeSpan timeout, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        // The linked source fires on either the caller's token or the timeout; the exception
        // filter below tells the two apart by checking only the caller's token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            using var client = new TcpClient();
            // A completed connect means something is listening on the port; the client is disposed
            // on return, so the connection is closed straight away.
            await client.ConnectAsync(address.Host, address.EffectivePort, cts.Token);
            return new ReachabilityResult(true,
                $"TCP port {address.EffectivePort} on {address.Host} accepted a connection.",
                sw.Elapsed);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the timeout fired; if the caller cancelled, the filter is false
            // and the exception escapes instead of becoming a failed result.
            return new ReachabilityResult(false,
                $"No answer from {address.Host}:{address.EffectivePort} within {timeout.TotalSeconds:0} s " +
                "(computer off, firewall, or wrong address).", sw.Elapsed);
        }
        catch (SocketException ex)
        {
            // Known socket error codes map to plain explanations; any other code falls back to the
            // exception's own message.
            string reason = ex.SocketErrorCode switch
            {
                SocketError.HostNotFound or SocketError.NoData => "the computer name could not be resolved",
                SocketError.ConnectionRefused => "the computer refused the connection (Remote Desktop not listening on this port)",
                SocketError.NetworkUnreachable or SocketError.HostUnreachable => "the network path to the computer is unavailable",
                SocketError.TimedOut => "the connection timed out",
                _ => ex.Message,
            };
            return new ReachabilityResult(false, $"Cannot reach {address.Host}:{address.EffectivePort}: {reason}.", sw.Elapsed);
        }
    }
}

/*
 * Parses a typed computer address into a host and an optional port, then classifies and reprints
 * it. TryParse splits off a port and accepts IP literals, keeping IPAddress's own text as the
 * host, or names that pass the label pattern. Any other input is reported as a sentence in error.
 * Kind sorts IPs by range and names by suffix without resolving anything, and ToString rebuilds
 * the full address text.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace IxlaTec.Core.Rdp;

/// <summary>
/// The computer a connection dials: an IP address or a name, with an optional port
/// (<c>host:3390</c>, <c>[fd7a::1]:3390</c>).
/// </summary>
public sealed class HostAddress
{
    private const int DefaultPort = 3389;

    /// <summary>
    /// The whole name is 1 to 253 characters; each label is 1 to 63 letters, digits or hyphens,
    /// neither starting nor ending with a hyphen; one trailing dot is allowed.
    /// </summary>
    private static readonly Regex HostNamePattern =
        new(@"^(?=.{1,253}$)([A-Za-z0-9]([A-Za-z0-9\-]{0,61}[A-Za-z0-9])?)(\.[A-Za-z0-9]([A-Za-z0-9\-]{0,61}[A-Za-z0-9])?)*\.?$");

    private HostAddress(string host, int? port, IPAddress? ip)
    {
        Host = host;
        Port = port;
        _ip = ip;
    }

    /// <summary>
    /// Set only for IP literals; for names it is null, and Kind then sorts by the text.
    /// </summary>
    private readonly IPAddress? _ip;

    public string Host { get; }

    /// <summary>The port written in the address, or null when none was.</summary>
    public int? Port { get; }

    public int EffectivePort => Port ?? DefaultPort;

    public AddressKind Kind => _ip is null ? NameKind(Host) : IpKind(_ip);

    /// <summary>The text for <c>full address</c>: IPv6 in brackets when a port follows.</summary>
    public override string ToString()
    {
        // fd7a::1 prints bare, but with port 3390 it prints as [fd7a::1]:3390, since its own
        // colons would otherwise swallow the port.
        var host = _ip?.AddressFamily == AddressFamily.InterNetworkV6 && Port is not null ? "[" + Host + "]" : Host;
        return Port is null ? host : host + ":" + Port.Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <param name="error">A sentence that reads after "Computer address: ".</param>
    public static bool TryParse(string? text, [NotNullWhen(true)] out HostAddress? address, [NotNullWhen(false)] out string? error)
    {
        address = null;
        var value = text?.Trim() ?? "";
        if (value.Length == 0)
        {
            error = "enter the address of the remote computer.";
            return false;
        }

        string host = value;
        string? portText = null;
        if (value.StartsWith("["))
        {
            var close = value.IndexOf(']');
            if (close < 0 || (close + 1 < value.Length && value[close + 1] != ':'))
            {
                error = $"'{value}' is not a valid address: an IPv6 address in brackets looks like [fd7a:115c::1]:3389.";
                return false;
            }
            // For "[fd7a::1]:3390" close is 8, so host is "fd7a::1" and portText is "3390";
            // "[fd7a::1]" has no port, and "[fd7a::1]:" has an empty one that fails below.
            host = value.Substring(1, close - 1);
            portText = close + 1 < value.Length ? value.Substring(close + 2) : null;
        }
        else if (value.Count(c => c == ':') == 1)
        {
            // Exactly one colon means host:port; a bare IPv6 address has several colons and stays
            // whole, with no port; "pc:" leaves an empty port that fails.
            host = value.Substring(0, value.IndexOf(':'));
            portText = value.Substring(value.IndexOf(':') + 1);
        }

        int? port = null;
        if (portText is not null)
        {
            // NumberStyles.None refuses signs and white space, so "+3390" fails, as do 0 and
            // 65536.
            if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var p) || p < 1 || p > 65535)
            {
                error = $"the port '{portText}' must be a number from 1 to 65535.";
                return false;
            }
            port = p;
        }

        // A name of digits and dots must be a whole IPv4 address, so "192.168.1" is refused
        // rather than looked up as a name.
        var looksNumeric = host.All(c => char.IsDigit(c) || c == '.');
        // IPAddress.TryParse also accepts short IPv4 forms with fewer dots; requiring exactly
        // three keeps those out of this branch.
        if (IPAddress.TryParse(host, out var ip) && (ip.AddressFamily == AddressFamily.InterNetworkV6 || host.Count(c => c == '.') == 3))
        {
            address = new HostAddress(ip.ToString(), port, ip);
        }
        else if (!looksNumeric && HostNamePattern.IsMatch(host))
        {
            // The trailing dot the pattern allows is dropped, so "pc." is stored as "pc".
            address = new HostAddress(host.TrimEnd('.'), port, null);
        }
        else
        {
            error = $"'{host}' is not a valid computer name or IP address.";
            return false;
        }

        error = null;
        return true;
    }

    private static AddressKind NameKind(string name) =>
        name.Equals("localhost", StringComparison.OrdinalIgnoreCase) ? AddressKind.Loopback
        : name.EndsWith(".ts.net", StringComparison.OrdinalIgnoreCase) ? AddressKind.TailscaleName
        : AddressKind.HostName;

    private static AddressKind IpKind(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip)) return AddressKind.Loopback;
        var b = ip.GetAddressBytes();
        // For 100.100.x.x the check gives 100 & 0xC0 = 64, a Tailscale IP; 100.128.x.x gives 128
        // and ends up public.
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            // Tailscale hands out 100.64.0.0/10 (carrier-grade NAT space).
            if (b[0] == 100 && (b[1] & 0xC0) == 64) return AddressKind.TailscaleIp;
            if (b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254))
                return AddressKind.PrivateLan;
            return AddressKind.PublicIp;
        }
        // Tailscale's IPv6 range is fd7a:115c:a1e0::/48; fc00::/7 and fe80::/10 are private.
        if (b[0] == 0xFD && b[1] == 0x7A && b[2] == 0x11 && b[3] == 0x5C && b[4] == 0xA1 && b[5] == 0xE0) return AddressKind.TailscaleIp;
        // Checked after the Tailscale prefix, which lies inside fc00::/7; the mask 0xFE covers
        // first bytes FC and FD, and fe80::/10 means FE followed by 80 to BF.
        if ((b[0] & 0xFE) == 0xFC || (b[0] == 0xFE && (b[1] & 0xC0) == 0x80)) return AddressKind.PrivateLan;
        return AddressKind.PublicIp;
    }
}

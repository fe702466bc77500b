/*
 * Immutable record of one peer: host name, DNS name, addresses and online flag.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace IxlaTec.Core.Network;

public sealed record TailscalePeer(
    string HostName, string DnsName, IReadOnlyList<string> Ips, bool Online);

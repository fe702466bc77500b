/*
 * Reports Tailscale's state by first asking the service probe about the "Tailscale" service, and
 * running the CLI's status --json only while that service runs. A missing service gives Installed
 * false, and a stopped one gives Installed true with no BackendState. A CLI that fails, times out
 * or prints unreadable JSON gives Error; otherwise Parse builds the snapshot. Summary turns these
 * cases into one line in that order. FindPeer matches an address by Tailscale IP, MagicDNS name
 * ignoring a trailing dot, host name, or the first label of the MagicDNS name.
 */
using System.Diagnostics;
using System.Text.Json;
using IxlaTec.Core.Rdp;
using IxlaTec.Core.SystemInfo;

namespace IxlaTec.Core.Network;

/// <summary>What Tailscale says about this computer and its peers.</summary>
public sealed record TailscaleStatus
{
    /// <summary>
    /// Parse always sets this; only the service probe's NotInstalled answer leaves it false.
    /// </summary>
    public bool Installed { get; init; }
    /// <summary>Tailscale is signed in and running (BackendState "Running").</summary>
    public bool Connected => BackendState == "Running";
    /// <summary>Tailscale's own state word (Running, Stopped, NeedsLogin...), when it could be read.</summary>
    public string? BackendState { get; init; }
    /// <summary>Why the status could not be read, when it could not.</summary>
    public string? Error { get; init; }
    public ServiceState ServiceState { get; init; } = ServiceState.Unknown;
    public IReadOnlyList<string> SelfIps { get; init; } = [];
    public IReadOnlyList<TailscalePeer> Peers { get; init; } = [];

    /// <summary>One line for the status grid and the report.</summary>
    public string Summary =>
        !Installed ? "Not installed"
        : Error is not null ? "Installed; status could not be read: " + Error
        : BackendState is null ? $"Installed; service {ServiceState}"
        : Connected ? "Connected" + (SelfIps.Count > 0 ? " (this PC: " + string.Join(", ", SelfIps) + ")" : "")
        : "Not connected (" + BackendState + ")";

    /// <summary>The peer the address points at: by Tailscale IP, MagicDNS name or host name.</summary>
    public TailscalePeer? FindPeer(HostAddress address) =>
        Peers.FirstOrDefault(p => p.Ips.Contains(address.Host, StringComparer.OrdinalIgnoreCase)
            || p.DnsName.TrimEnd('.').Equals(address.Host.TrimEnd('.'), StringComparison.OrdinalIgnoreCase)
            || p.HostName.Equals(address.Host, StringComparison.OrdinalIgnoreCase)
            || (p.DnsName.Length > 0 && p.DnsName.Split('.')[0].Equals(address.Host, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Reads the JSON of <c>tailscale status --json</c>.</summary>
    internal static TailscaleStatus Parse(string json, ServiceState serviceState)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var peers = new List<TailscalePeer>();
        // Peer is read as an object whose property names are ignored; a missing or non-object Peer
        // yields no peers.
        if (root.TryGetProperty("Peer", out var map) && map.ValueKind == JsonValueKind.Object)
        {
            foreach (var entry in map.EnumerateObject())
            {
                var p = entry.Value;
                // A peer is online only for a JSON true; false, null or an absent Online all count
                // as offline.
                peers.Add(new TailscalePeer(Text(p, "HostName"), Text(p, "DNSName"), Ips(p), p.TryGetProperty("Online", out var online) && online.ValueKind == JsonValueKind.True));
            }
        }
        // An absent BackendState becomes "" here rather than null, so a parsed status never takes
        // Summary's service-state branch.
        return new TailscaleStatus
        {
            Installed = true,
            ServiceState = serviceState,
            BackendState = Text(root, "BackendState"),
            SelfIps = root.TryGetProperty("Self", out var self) ? Ips(self) : [],
            Peers = peers,
        };

        static string Text(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        // Null entries become "" and are dropped; a non-string entry throws
        // InvalidOperationException, which Query turns into Error.
        static IReadOnlyList<string> Ips(JsonElement e) =>
            e.TryGetProperty("TailscaleIPs", out var ips) && ips.ValueKind == JsonValueKind.Array
                ? ips.EnumerateArray().Select(ip => ip.GetString() ?? "").Where(ip => ip.Length > 0).ToList()
                : [];
    }
}

/// <summary>Reads Tailscale's service and, while it runs, its CLI's <c>status --json</c>.</summary>
public sealed class TailscaleProbe : ITailscaleProbe
{
    private readonly IServiceProbe _services;

    public TailscaleProbe(IServiceProbe services) => _services = services;

    public TailscaleStatus Query()
    {
        var service = _services.Query("Tailscale");
        if (service.State == ServiceState.NotInstalled)
            return new TailscaleStatus { Installed = false, ServiceState = service.State };
        // A stopped service is not asked for status, so BackendState stays null and Summary shows
        // the service state.
        if (!service.IsRunning)
            return new TailscaleStatus { Installed = true, ServiceState = service.State };

        // If tailscale.exe is not at this path, Process.Start throws Win32Exception, which is
        // caught below.
        var cli = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe");
        try
        {
            using var process = Process.Start(new ProcessStartInfo(cli, "status --json")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            })!;
            // Output is read while the process runs, so a full output pipe cannot stall the child
            // while WaitForExit waits.
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(10000))
            {
                // Kill throws InvalidOperationException when the process exited in the meantime;
                // that case is ignored.
                try { process.Kill(); } catch (InvalidOperationException) { }
                return new TailscaleStatus { Installed = true, ServiceState = service.State, Error = "Tailscale did not answer within 10 s" };
            }
            // Output that is not JSON makes Parse throw JsonException, which becomes Error.
            return TailscaleStatus.Parse(output.Result, service.State);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or JsonException or InvalidOperationException)
        {
            return new TailscaleStatus { Installed = true, ServiceState = service.State, Error = ex.Message };
        }
    }
}

/*
 * Builds a client-side diagnostic snapshot in two steps. CollectLocal gathers the synchronous
 * facts: Windows version, spooler state, printers, the saved connection and whether mstsc.exe
 * exists. AddNetworkAsync then returns a copy with Tailscale state and reachability added.
 * CreateDefault wires the Windows probes and shares one service probe with the Tailscale probe.
 */
using IxlaTec.Core.Network;
using IxlaTec.Core.Printing;
using IxlaTec.Core.Rdp;
using IxlaTec.Core.SystemInfo;

namespace IxlaTec.Core.Diagnostics;

public sealed class ClientCollector
{
    private readonly IPrinterSource _printers;
    private readonly IServiceProbe _services;
    private readonly IReachabilityProbe _reachability;
    private readonly ITailscaleProbe _tailscale;

    public ClientCollector(IPrinterSource printers, IServiceProbe services, IReachabilityProbe reachability, ITailscaleProbe tailscale)
    {
        _printers = printers;
        _services = services;
        _reachability = reachability;
        _tailscale = tailscale;
    }

    public static ClientCollector CreateDefault()
    {
        var services = new WindowsServiceProbe();
        return new ClientCollector(new WindowsPrinterSource(), services, new TcpReachabilityProbe(), new TailscaleProbe(services));
    }

    public ClientSnapshot CollectLocal(string? connectionName, ConnectionStore store, bool sessionRunning, HostSnapshot? remote)
    {
        IReadOnlyList<LocalPrinter> printers = Array.Empty<LocalPrinter>();
        string? printerError = null;
        // Only PrinterEnumerationException is caught. The printer list then stays empty and the
        // message goes to PrinterError, while any other exception propagates.
        try { printers = _printers.GetPrinters(); }
        catch (PrinterEnumerationException ex) { printerError = ex.Message; }

        RdpFile? rdp = null;
        string? loadError = null;
        // With no connection name nothing is loaded, so Rdp and RdpLoadError both stay null.
        if (connectionName is not null)
        {
            try { rdp = store.Load(connectionName); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { loadError = ex.Message; }
        }

        return new ClientSnapshot
        {
            Windows = WindowsVersionInfo.Current(),
            Spooler = _services.Query("Spooler"),
            Printers = printers,
            PrinterError = printerError,
            ConnectionName = connectionName,
            Rdp = rdp,
            RdpLoadError = loadError,
            MstscAvailable = File.Exists(MstscLauncher.MstscPath),
            SessionRunning = sessionRunning,
            Remote = remote,
        };
    }

    /// <summary>
    /// Adds the network facts: Tailscale state and whether the host answers on its
    /// address right now.
    /// </summary>
    public async Task<ClientSnapshot> AddNetworkAsync(ClientSnapshot s, CancellationToken ct = default)
    {
        // Query runs on the thread pool, and the token only stops it if it is cancelled before the
        // work starts.
        var tailscale = await Task.Run(_tailscale.Query, ct);
        ReachabilityResult? reach = null;
        // Without an address no probe runs and Reachability stays null. Otherwise the check gets a
        // four-second timeout.
        if (s.Address is { } address)
            reach = await _reachability.CheckAsync(address, TimeSpan.FromSeconds(4), ct);
        return s with { Tailscale = tailscale, Reachability = reach };
    }
}

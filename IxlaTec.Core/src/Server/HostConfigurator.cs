using IxlaTec.Core.Policy;
using Microsoft.Win32;

namespace IxlaTec.Core.Server;

/// <summary>
/// Changes for the host this server runs on rather than for a published app:
/// whether its Print Spooler and the Remote Desktop UserMode Port Redirector
/// (<c>UmRdpService</c>) come up by themselves.
/// </summary>
public sealed class HostConfigurator
{
    private IRegistryStore _registry;
    private IServiceControl _services;
    public HostConfigurator(IRegistryStore registry, IServiceControl services) { _registry = registry; _services = services; }

    /// <summary>
    /// Allows users to print to their own printer from inside the session.
    /// <para>
    /// This is what makes a printed bill reach the <i>client's</i> printer and
    /// not the printer the server machine owns: <c>fDisableCpm = 0</c> on the
    /// RDP-Tcp listener allows client printer redirection. No driver is installed.
    /// </para>
    /// <para>
    /// Like <see cref="EnsureServiceRunning"/> this sets only what this product
    /// wants. Leaving it off is fail-closed, so the worst failure here is that
    /// printing still lands on the server. A Group Policy that denies client
    /// printer redirection takes precedence over the listener value, which is why
    /// it is checked first rather than assumed.
    /// </para>
    /// </summary>
    public string AllowClientPrinters()
    {
        // Group Policy takes precedence over the listener value. Check the policy
        // key and say so plainly when it is in force, rather than reporting a
        // success that changed nothing.
        if (_registry.GetValue(PrinterRedirectionPolicy.PolicyKey, "fDisableCpm") is int denied && denied == 1)
        {
            throw new System.InvalidOperationException(
                "Group Policy 'Do not allow client printer redirection' is Enabled, and " +
                "NortaLor Remote does not override Group Policy. Change it in gpedit.msc " +
                "(Computer Configuration > Administrative Templates > Windows Components > " +
                "Remote Desktop Services > Remote Desktop Session Host > Printer Redirection), " +
                "or ask the domain administrator.");
        }
        // Writes the listener value in HKLM; open sessions keep their old setting until they
        // reconnect.
        _registry.SetValue(PrinterRedirectionPolicy.ListenerKey, "fDisableCpm", 0, RegistryValueKind.DWord);
        return "Client printer redirection is allowed on the RDP-Tcp listener. Users must reconnect for it to take effect.";
    }

    /// <summary>
    /// Makes a service start by itself and starts it now, if it is not running.
    /// <para>
    /// Only Spooler and UmRdpService are accepted: that is checked here, so a
    /// hand-edited request cannot point this at another service. Unknown names
    /// are reported, never started.
    /// </para>
    /// <para>
    /// The start type is a host-wide setting, not a per-app option. UmRdpService
    /// is the Remote Desktop UserMode Port Redirector; the other candidates -
    /// TermService, SessionEnv - are not accepted here.
    /// </para>
    /// </summary>
    public string EnsureServiceRunning(string serviceName, bool automaticStart)
    {
        // The name match is case-sensitive, so "spooler" is rejected even though Windows would
        // accept it.
        if (serviceName != "Spooler" && serviceName != "UmRdpService")
        {
            throw new System.ArgumentException("Only the Print Spooler and the Remote Desktop UserMode Port Redirector can be changed here.", nameof(serviceName));
        }
        // "auto" and "demand" are sc.exe's names for Automatic and Manual start.
        _services.SetStartType(serviceName, automaticStart ? "auto" : "demand");
        // Start is called even when the start type is Manual, so the service is running afterward
        // either way.
        _services.Start(serviceName);
        return serviceName + " is set to " + (automaticStart ? "Automatic" : "Manual") + " and started.";
    }
}

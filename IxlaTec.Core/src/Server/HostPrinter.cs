namespace IxlaTec.Core.Server;

/// <summary>
/// A printer installed on this PC, as the Users tab sees it.
/// </summary>
public sealed record HostPrinter(string Name, string Port, string Driver, string PermissionSddl)
{
    /// <summary>
    /// Whether Remote Desktop Users are denied this printer. The security descriptor's deny
    /// ACE is the authoritative switch.
    /// </summary>
    public bool RemoteUsersBlocked => PrinterAccess.IsBlocked(PermissionSddl);
}

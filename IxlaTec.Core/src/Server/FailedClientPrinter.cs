namespace IxlaTec.Core.Server;

/// <summary>
/// A printer on a user's OWN PC the RD client tried to bring into its RDP session and
/// could not (TerminalServices-Printers event 1111), with how often and when last.
/// </summary>
public sealed record FailedClientPrinter(string Printer, string Driver, int Times, DateTime Last)
{
    /// <summary>
    /// Printers that come and go on every client by design (OneNote/PDF/XPS/fax/AnyDesk).
    /// </summary>
    public bool IsVirtual =>
        new[] { "onenote", "pdf", "xps", "fax", "anydesk", "virtual print" }
            .Any(h => Printer.Contains(h, StringComparison.OrdinalIgnoreCase) ||
                      Driver.Contains(h, StringComparison.OrdinalIgnoreCase));
}

namespace IxlaTec.Core.Printing;

/// <summary>Where printer information comes from. Kept as an interface so Core can be tested without a real spooler.</summary>
public interface IPrinterSource
{
    /// <summary>
    /// Returns a read-only list of the printers currently visible to the source.
    /// </summary>
    IReadOnlyList<LocalPrinter> GetPrinters();
}

namespace IxlaTec.Core.Printing;

/// <summary>Classifies a printer for driver-risk purposes.</summary>
public enum PrinterCategory
{
    /// <summary>Ordinary desktop printer.</summary>
    Standard,

    /// <summary>Thermal receipt printers (ESC/POS).</summary>
    ThermalReceipt,

    /// <summary>Barcode / label printers.</summary>
    BarcodeLabel,

    /// <summary>Virtual printers (Microsoft Print to PDF, OneNote, Fax etc.).</summary>
    Virtual,
}

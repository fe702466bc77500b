namespace IxlaTec.Core.Printing;

/// <summary>How a printer is attached.</summary>
public enum PrinterConnection
{
    /// <summary>A local printer attached to USB (USB001, USB002...).</summary>
    Usb,

    /// <summary>A TCP/IP printer (IP_...).</summary>
    Network,

    /// <summary>Another machine's printer shared over the network (\\server\printer).</summary>
    SharedFromAnotherPc,

    /// <summary>A local printer attached over LPT1/COM1.</summary>
    SerialOrParallel,

    /// <summary>Microsoft Print To PDF, OneNote, Fax etc.</summary>
    Virtual,

    /// <summary>A redirected printer from this computer (TS###) - only exists inside a live RDP session.</summary>
    RemoteDesktopRedirected,

    /// <summary>
    /// Used when a port fits none of the other kinds.
    /// </summary>
    Unknown,
}

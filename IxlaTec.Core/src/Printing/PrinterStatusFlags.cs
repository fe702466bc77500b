/*
 * Spooler status bits that are combined bitwise, since a printer can hold several at once.
 */
namespace IxlaTec.Core.Printing;

/// <summary>Spooler printer status bits (PRINTER_STATUS_*).</summary>
[Flags]
public enum PrinterStatusFlags : uint
{
    /// <summary>
    /// None is zero, the value when no bit is set. Paused with Offline gives 0x81.
    /// </summary>
    None = 0,
    Paused = 0x1,
    Error = 0x2,
    PendingDeletion = 0x4,
    PaperJam = 0x8,
    PaperOut = 0x10,
    ManualFeed = 0x20,
    PaperProblem = 0x40,
    Offline = 0x80,
    OutputBinFull = 0x800,
    NotAvailable = 0x1000,
    NoToner = 0x40000,
    UserIntervention = 0x100000,
    OutOfMemory = 0x200000,
    DoorOpen = 0x400000,
    DriverUpdateNeeded = 0x4000000,
}

/*
 * Works out, for each Windows printer, how it is connected, what kind of device it is and whether
 * its driver is a placeholder, and reads the printer list from the print spooler. GetPrinters asks
 * the spooler twice, first with an empty buffer to learn the size and then to fill it, and copies
 * each PRINTER_INFO_2 record into a LocalPrinter. ClassifyConnection judges from the port, name,
 * driver and network attribute. ClassifyCategory reads p.Connection, so that must already hold the
 * connection result, or virtual printers fall through to the name hints.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace IxlaTec.Core.Printing;

public static partial class PrinterClassifier
{
    // Generic thermal/receipt printer hints: if the name or driver contains any, it's a receipt printer.
    private static readonly string[] ThermalHints = new[]
    {
        // Marketing names
        "thermal", "receipt", "pos printer", "pos-80", "pos-58", "pos80", "pos58", "tvs rp", "tvs-e", "tvse", "rp 3", "rp3", "rp-3",
        // ESC/POS models and makers
        "tm-t", "tm-m", "tm-u", "epson tm", "80mm", "58mm", "3 inch", "3inch", "xprinter", "xp-", "rugtek", "posiflex",
        "bixolon srp", "star tsp", "citizen ct-", "hoin", "sewoo", "everycom",
    };

    // Barcode/label printers: Zebra, TSC, Godex, Honeywell/Datamax, SATO, Argox etc.
    private static readonly string[] LabelHints = new[]
    {
        "zebra", "zdesigner", "zd2", "zd4", "zd6", "gk420", "gc420", "tsc ", "tsc_", "tsc-", "ttp-", "te200", "te210", "te244",
        "da200", "godex", "honeywell pc", "intermec", "datamax", "sato", "argox", "citizen cl-", "label", "barcode", "bar code", "4barcode",
        "tvs lp", "lp 46",
    };

    // Virtual "printers" that never send paper.
    private static readonly string[] VirtualHints = new[]
    {
        "pdf", "xps", "onenote", "fax", "send to", "snagit", "document writer", "anydesk", "teamviewer",
    };

    public static PrinterConnection ClassifyConnection(LocalPrinter p)
    {
        // The trimmed port goes to the regexes; the upper-cased copy serves the prefix and exact
        // checks so they ignore case.
        var port = p.PortName.Trim();
        var portU = port.ToUpperInvariant();
        // Remote Desktop comes first, so a redirected printer is never reported as USB or network.
        // Port "TS001" matches, and so does a name like "Bill (redirected 3)" whatever its port.
        if (TsPortRegex().IsMatch(port) || RedirectedPrinterName.IsRedirected(p.Name))
        {
            return PrinterConnection.RemoteDesktopRedirected;
        }

        // Checked before the virtual test, so a USB printer whose driver name happens to contain
        // "pdf" or "fax" still counts as Usb.
        if (portU.StartsWith("USB") || portU.StartsWith("DOT4") || portU.StartsWith("ESDPRT"))
        {
            return PrinterConnection.Usb;
        }

        // Here the virtual hints are matched against the driver name only, case-insensitively;
        // ClassifyCategory matches name and driver together.
        if (portU is "PORTPROMPT:" or "FILE:" or "NUL:" or "XPSPORT:" or "SHRFAX:" or "NUL"
            || portU.StartsWith("PDF") || portU.StartsWith("NE0") || portU == "AD_PORT"
            || VirtualHints.Any(h => p.DriverName.Contains(h, StringComparison.OrdinalIgnoreCase)))
        {
            return PrinterConnection.Virtual;
        }

        if (portU.StartsWith("LPT") || portU.StartsWith("COM"))
        {
            return PrinterConnection.SerialOrParallel;
        }

        // A UNC name or port wins over the network test below, so a queue like \\server\Bill is
        // SharedFromAnotherPc even when the network attribute is set.
        if (p.Name.StartsWith(@"\\") || port.StartsWith(@"\\"))
        {
            return PrinterConnection.SharedFromAnotherPc;
        }

        if (portU.StartsWith("IP_") || portU.StartsWith("WSD") || portU.StartsWith("HTTP")
            || IpLikeRegex().IsMatch(port) || p.IsNetworkAttribute)
        {
            return PrinterConnection.Network;
        }

        // Reached by anything unmatched, including an empty port.
        return PrinterConnection.Unknown;
    }

    public static PrinterCategory ClassifyCategory(LocalPrinter p)
    {
        // Name and driver are joined and lower-cased once, and every hint is lower case, so plain
        // Contains is enough.
        var key = (p.Name + " " + p.DriverName).ToLowerInvariant();
        if (p.Connection == PrinterConnection.Virtual)
        {
            return PrinterCategory.Virtual;
        }

        // Label/barcode hints first: a Zebra printer should never be deduced as "Receipt / Bill thermal printer" even if its driver mentions thermal.
        if (LabelHints.Any(key.Contains))
        {
            return PrinterCategory.BarcodeLabel;
        }

        // "EPSON TM-T82" contains "tm-t" and becomes ThermalReceipt; "ZDesigner GK420d" was
        // already caught by "zdesigner" in the label pass.
        if (ThermalHints.Any(h => key.Contains(h)))
        {
            return PrinterCategory.ThermalReceipt;
        }

        // Anything without a hint, including an empty name and driver, is treated as an ordinary
        // printer.
        return PrinterCategory.Standard;
    }

    /// <summary>Plain-language problem with the installed driver, or <c>null</c> when the driver looks fine.</summary>
    public static string? DriverWarning(LocalPrinter p)
    {
        var driver = p.DriverName;
        // The checks run in order and the first match decides the message.
        if (string.IsNullOrWhiteSpace(driver))
        {
            return "Windows reports no driver for this printer.";
        }

        if (driver.Contains("Generic / Text Only", StringComparison.OrdinalIgnoreCase))
        {
            return "Uses the 'Generic / Text Only' driver. Graphics, logos and fonts will not print; receipt printers may still print plain text.";
        }

        if (driver.Contains("Point and Print compatibility", StringComparison.OrdinalIgnoreCase))
        {
            return "Uses Microsoft's placeholder Point and Print driver; the real manufacturer driver is not installed.";
        }

        if (driver.Contains("IPP Class Driver", StringComparison.OrdinalIgnoreCase)
            || driver.Contains("Microsoft PCL6 Class", StringComparison.OrdinalIgnoreCase)
            || driver.Contains("Microsoft PS Class", StringComparison.OrdinalIgnoreCase))
        {
            return "Uses a Microsoft class driver. A4 printing usually works; paper sizes and trays may be limited.";
        }

        // Null only means none of the listed placeholder drivers matched.
        return null;
    }

    /// <summary>
    /// Whole port must be TS plus at least three digits, any case.
    /// </summary>
    private static readonly Regex TsPort = new(@"^TS\d{3,}$", RegexOptions.IgnoreCase);
    private static Regex TsPortRegex() => TsPort;

    /// <summary>
    /// Four dot-separated groups of one to three digits with an optional "_number" tail; group
    /// values are not range-checked.
    /// </summary>
    private static readonly Regex IpLike = new(@"^\d{1,3}(\.\d{1,3}){3}(_\d+)?$");
    private static Regex IpLikeRegex() => IpLike;
}

/// <summary>Thrown when the printer list cannot be read from the operating system.</summary>
public sealed class PrinterEnumerationException : Exception
{
    /// <summary>
    /// The raw error code is kept so callers can react to specific failures, such as the spooler
    /// being stopped.
    /// </summary>
    public PrinterEnumerationException(string message, int win32Error)
        : base(message)
    {
        Win32Error = win32Error;
    }

    public int Win32Error { get; }
}

/// <summary>
/// Real printer enumeration through the Windows Print Spooler (winspool.drv), so the device list matches Windows
/// exactly, including redirected and UNC printers.
/// </summary>
public sealed class WindowsPrinterSource : IPrinterSource
{
    /// <summary>
    /// The two enum flags are OR-ed together so both local queues and connections to other
    /// machines' printers are listed.
    /// </summary>
    private const uint PRINTER_ENUM_LOCAL = 0x00000002;
    private const uint PRINTER_ENUM_CONNECTIONS = 0x00000004;

    /// <summary>
    /// Attribute bits tested against PRINTER_INFO_2.Attributes in GetPrinters.
    /// </summary>
    private const uint PRINTER_ATTRIBUTE_SHARED = 0x00000008;
    private const uint PRINTER_ATTRIBUTE_NETWORK = 0x00000010;
    private const uint PRINTER_ATTRIBUTE_WORK_OFFLINE = 0x00000400;

    private const int ERROR_INSUFFICIENT_BUFFER = 122;
    private const int RPC_S_SERVER_UNAVAILABLE = 1722;

    /// <summary>
    /// SetLastError makes Marshal.GetLastWin32Error meaningful after each call.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(uint flags, string? name, uint level, nint pPrinterEnum, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

    [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDefaultPrinter([Out] char[]? pszBuffer, ref uint pcchBuffer);

    public IReadOnlyList<LocalPrinter> GetPrinters()
    {
        // Null here means no default printer, so no entry gets IsDefault.
        var defaultName = GetDefaultPrinterName();

        // Probe call with no buffer: its return value is ignored; only the needed size and the
        // last error are used.
        EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 2, IntPtr.Zero, 0, out var needed, out _);
        var probeError = Marshal.GetLastWin32Error();

        // With a zero-byte buffer Windows either reports no printers at all (meaning success) or asks for more memory.
        if (needed == 0)
        {
            // Zero bytes needed with success or ERROR_INSUFFICIENT_BUFFER means no printers; any
            // other error is thrown.
            return probeError == 0 || probeError == ERROR_INSUFFICIENT_BUFFER
                ? Array.Empty<LocalPrinter>()
                : throw Fail(probeError);
        }

        // The block holds the record array plus the strings it points to, so each record must be
        // copied out before the finally frees it.
        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 2, buffer, needed, out _, out var returned))
            {
                throw Fail(Marshal.GetLastWin32Error());
            }

            // Records lie back to back. On 64-bit, 13 pointers × 8 plus 8 uints × 4 gives a
            // 136-byte stride, so the third record starts at buffer + 272.
            var stride = Marshal.SizeOf<PRINTER_INFO_2>();
            var printers = new List<LocalPrinter>((int)returned);
            for (var i = 0; i < returned; i++)
            {
                var info = Marshal.PtrToStructure<PRINTER_INFO_2>(buffer + (i * stride));
                // Null strings become "" so the classifiers can Trim and Contains without null
                // checks.
                var name = info.pPrinterName ?? "";
                printers.Add(new LocalPrinter
                {
                    Name = name,
                    DriverName = info.pDriverName ?? "",
                    PortName = info.pPortName ?? "",
                    IsDefault = string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase),
                    IsWorkOffline = (info.Attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) != 0,
                    IsNetworkAttribute = (info.Attributes & PRINTER_ATTRIBUTE_NETWORK) != 0,
                    IsShared = (info.Attributes & PRINTER_ATTRIBUTE_SHARED) != 0,
                    Status = (PrinterStatusFlags)info.Status,
                    QueuedJobs = (int)info.cJobs,
                });
            }

            return printers;
        }
        finally
        {
            // Runs on the throw path too, so the native buffer is always released.
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static PrinterEnumerationException Fail(int error)
    {
        // Win32Exception supplies the system's text for the code.
        var reason = new System.ComponentModel.Win32Exception(error).Message;
        // Error 1722 is the usual result when the spooler is not running, so it gets a clearer
        // message.
        var message = error == RPC_S_SERVER_UNAVAILABLE
            ? $"Windows could not list printers because the Print Spooler service is not running ({reason})."
            : $"Windows could not list printers: {reason} (error {error}).";
        return new PrinterEnumerationException(message, error);
    }

    private static string? GetDefaultPrinterName()
    {
        uint size = 0;
        // The probe sets size to the characters needed, including the terminating null; zero means
        // no default printer.
        GetDefaultPrinter(null, ref size);
        if (size == 0)
        {
            return null;
        }

        var buffer = new char[size];
        // After success, size counts the terminator, which is dropped: "Bill" gives size 5 and a
        // four-character string.
        return GetDefaultPrinter(buffer, ref size) ? new string(buffer, 0, (int)size - 1) : null;
    }

    // Mirrors the Win32 PRINTER_INFO_2 layout field by field, in the native order.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_2
    {
        public string? pServerName;
        public string? pPrinterName;
        public string? pShareName;
        public string? pPortName;
        public string? pDriverName;
        public string? pComment;
        public string? pLocation;
        /// <summary>
        /// Kept as a raw pointer only to preserve the native layout; it is never read.
        /// </summary>
        public nint pDevMode;
        public string? pSepFile;
        public string? pPrintProcessor;
        public string? pDatatype;
        public string? pParameters;
        public nint pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }
}

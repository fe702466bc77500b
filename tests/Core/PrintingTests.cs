/*
 * Checks how a LocalPrinter is classified from its name, port and driver, which driver warnings
 * and status texts it gets, and how redirected printer names are reduced back to the client's
 * printer name.
 */
using IxlaTec.Core.Printing;
using Xunit;

namespace IxlaTec.Tests.Core;

public class PrintingTests
{
    /// <summary>
    /// Builds a printer with a fixed ordinary driver, so only the varied field decides each result.
    /// </summary>
    private static LocalPrinter P(string name, string port, string driver = "HP LaserJet", bool network = false) =>
        new() { Name = name, PortName = port, DriverName = driver, IsNetworkAttribute = network };

    [Theory]
    [InlineData("Bill", "TS001", PrinterConnection.RemoteDesktopRedirected)]
    [InlineData("Bill (redirected 2)", "USB001", PrinterConnection.RemoteDesktopRedirected)]
    [InlineData("Bill", "TS01", PrinterConnection.Unknown)]
    [InlineData("Bill", "usb002", PrinterConnection.Usb)]
    [InlineData("Bill", "PORTPROMPT:", PrinterConnection.Virtual)]
    [InlineData("Bill", "COM1:", PrinterConnection.SerialOrParallel)]
    [InlineData(@"\\office\Bill", "Ne01:", PrinterConnection.Virtual)]
    [InlineData(@"\\office\Bill", "x", PrinterConnection.SharedFromAnotherPc)]
    [InlineData("Bill", "192.168.1.50_1", PrinterConnection.Network)]
    public void Connection_follows_port_and_name(string name, string port, PrinterConnection expected) =>
        Assert.Equal(expected, P(name, port).Connection);

    [Fact]
    public void Category_prefers_label_over_thermal_and_virtual_over_both()
    {
        // A name marking both label and thermal gives BarcodeLabel.
        Assert.Equal(PrinterCategory.BarcodeLabel, P("Zebra thermal", "USB001").Category);
        Assert.Equal(PrinterCategory.ThermalReceipt, P("POS-80 Receipt", "USB001", "Generic").Category);
        Assert.Equal(PrinterCategory.Virtual, P("Microsoft Print to PDF", "PORTPROMPT:", "Microsoft Print To PDF").Category);
        Assert.Equal(PrinterCategory.Standard, P("Office", "USB001").Category);
    }

    [Fact]
    public void Driver_warnings_and_status()
    {
        Assert.Equal("Windows reports no driver for this printer.", PrinterClassifier.DriverWarning(P("x", "USB001", " ")));
        Assert.Contains("Generic / Text Only", PrinterClassifier.DriverWarning(P("x", "USB001", "Generic / Text Only")));
        Assert.Null(PrinterClassifier.DriverWarning(P("x", "USB001")));

        var ready = P("x", "USB001");
        Assert.Equal("Ready", ready.StatusText);
        Assert.False(ready.HasProblemStatus);
        // An undefined flag bit is listed in hex after the known flag names.
        var jammed = ready with { Status = PrinterStatusFlags.PaperJam | (PrinterStatusFlags)0x2000 };
        Assert.True(jammed.HasProblemStatus);
        Assert.Equal("PaperJam, 0x2000", jammed.StatusText);
        var offline = ready with { IsWorkOffline = true };
        Assert.True(offline.HasProblemStatus);
        Assert.Equal("Use Printer Offline", offline.StatusText);
        // Manual feed alone is not a problem status.
        Assert.False((ready with { Status = PrinterStatusFlags.ManualFeed }).HasProblemStatus);
    }

    [Fact]
    public void Redirected_names_reduce_to_the_client_name()
    {
        Assert.Equal("Bill", RedirectedPrinterName.BaseName("Bill (redirected 3)"));
        // The in-session form yields its session number, while a plain name yields null.
        Assert.Equal("Bill", RedirectedPrinterName.BaseName("Bill (from LAPTOP) in session 3"));
        Assert.Equal(3, RedirectedPrinterName.SessionNumber("Bill (from LAPTOP) in session 3"));
        Assert.Null(RedirectedPrinterName.SessionNumber("Bill"));
        // FindCurrent locates the same printer under its new session suffix.
        Assert.Equal("Bill (redirected 7)", RedirectedPrinterName.FindCurrent("Bill (redirected 3)", new[] { "Other", "Bill (redirected 7)" }));
    }
}

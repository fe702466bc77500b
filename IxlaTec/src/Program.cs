/*
 * Picks one of three run modes from the command line, matching flags case-insensitively: a report
 * mode with no window, a printer-redirection form, or the main window. Report mode loads the
 * connection store and any saved host check, collects a local snapshot, adds network results,
 * evaluates diagnostics and writes the report file.
 */
using System;
using System.IO;
using System.Linq;
using IxlaTec.Core.Diagnostics;
using IxlaTec.Core.Rdp;

namespace IxlaTec;

static class Program
{
    // `--report` collects a client report entirely in-process and exits.
    [STAThread]
    static int Main(string[] args)
    {
        // Checked before ApplicationConfiguration.Initialize, so report mode never sets up
        // WinForms.
        if (args.Any(a => a.Equals("--report", StringComparison.OrdinalIgnoreCase)))
            return RunClientReport(args);

        ApplicationConfiguration.Initialize();
        if (args.Any(a => a.Equals("--printers", StringComparison.OrdinalIgnoreCase)))
        {
            var printerStore = new ConnectionStore(null);
            // Without a --connection value this falls back to the first stored name, or null when
            // the store is empty.
            var connection = Option(args, "--connection") ?? printerStore.ListNames().FirstOrDefault();
            System.Windows.Forms.Application.Run(new PrinterRedirectionForm(printerStore, connection, new SessionTracker()));
            return 0;
        }

        System.Windows.Forms.Application.Run(new MainForm());
        return 0;
    }

    static string? Option(string[] args, string name)
    {
        var index = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Returns the argument after the flag, so a trailing flag such as ["--out"] gives null.
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    static int RunClientReport(string[] args)
    {
        var outDir = Option(args, "--out") ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var connection = Option(args, "--connection");

        var store = new ConnectionStore(null);
        // An unknown name becomes null, so collection and the host-check load run with no
        // connection.
        if (connection != null && !store.Exists(connection)) connection = null;
        var collector = ClientCollector.CreateDefault();
        var snapshot = collector.CollectLocal(connection, store, sessionRunning: false, remote: RemoteCheckStore.Load(connection));
        // Main is synchronous, so the async network step is blocked on here.
        snapshot = collector.AddNetworkAsync(snapshot).GetAwaiter().GetResult();

        Directory.CreateDirectory(outDir);
        var text = ReportWriter.Build(snapshot, DiagnosticEngine.Evaluate(snapshot));
        File.WriteAllText(Path.Combine(outDir, ReportWriter.FileName), text);
        return 0;
    }
}

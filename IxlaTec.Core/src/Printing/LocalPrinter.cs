namespace IxlaTec.Core.Printing;

/// <summary>One printer as Windows lists it on this computer.</summary>
public sealed record LocalPrinter
{
    public string Name { get; init; } = "";
    public string DriverName { get; init; } = "";
    public string PortName { get; init; } = "";
    public bool IsDefault { get; init; }
    public bool IsWorkOffline { get; init; }
    public bool IsNetworkAttribute { get; init; }
    public bool IsShared { get; init; }
    public PrinterStatusFlags Status { get; init; }
    public int QueuedJobs { get; init; }

    /// <summary>How the printer is attached, worked out from its port and name.</summary>
    public PrinterConnection Connection => PrinterClassifier.ClassifyConnection(this);

    public PrinterCategory Category => PrinterClassifier.ClassifyCategory(this);

    public bool HasDriver => !string.IsNullOrWhiteSpace(DriverName);

    /// <summary>Status bits that mean the printer cannot print now, or 'Use Printer Offline'.</summary>
    public bool HasProblemStatus => IsWorkOffline || (Status & ProblemBits) != 0;

    /// <summary>The status in plain words, "Ready" when no bit is set.</summary>
    public string StatusText
    {
        get
        {
            var parts = new List<string>();
            var unnamed = Status;
            foreach (PrinterStatusFlags flag in Enum.GetValues(typeof(PrinterStatusFlags)))
            {
                if (flag == PrinterStatusFlags.None || (Status & flag) != flag) continue;
                parts.Add(flag.ToString());
                unnamed &= ~flag;
            }
            if (unnamed != 0) parts.Add($"0x{(uint)unnamed:X}");
            if (IsWorkOffline) parts.Add("Use Printer Offline");
            return parts.Count == 0 ? "Ready" : string.Join(", ", parts);
        }
    }

    private const PrinterStatusFlags ProblemBits =
        PrinterStatusFlags.Paused | PrinterStatusFlags.Error | PrinterStatusFlags.PaperJam | PrinterStatusFlags.PaperOut
        | PrinterStatusFlags.PaperProblem | PrinterStatusFlags.Offline | PrinterStatusFlags.OutputBinFull
        | PrinterStatusFlags.NotAvailable | PrinterStatusFlags.NoToner | PrinterStatusFlags.UserIntervention
        | PrinterStatusFlags.OutOfMemory | PrinterStatusFlags.DoorOpen | PrinterStatusFlags.DriverUpdateNeeded;
}

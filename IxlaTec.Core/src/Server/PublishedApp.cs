using Microsoft.Win32;

namespace IxlaTec.Core.Server;

/// <summary>One published application, as the clients will see it in their Start Menu.</summary>
public sealed record PublishedApp
{
    /// <summary>Internal name, e.g. "BUSY".</summary>
    public required string Alias { get; init; }
    /// <summary>Display name, e.g. "BUSY Accounting".</summary>
    public required string Name { get; init; }
    /// <summary>Program to start, absolute path, e.g. C:\BUSY\BUSY.EXE.</summary>
    public required string Path { get; init; }
    /// <summary>What RDS may append to the command line.</summary>
    public CommandLineSetting CommandLine { get; init; }
    /// <summary>The command line the application must be started with; "--menu" marks the menu launcher.</summary>
    public string RequiredCommandLine { get; init; } = "";
    /// <summary>
    /// Set means the program starts with its own folder as the working directory.
    /// </summary>
    public bool StartInProgramFolder { get; init; }

    /// <summary>True for the menu launcher itself.</summary>
    public bool IsMenu => RequiredCommandLine.Trim().Equals(RemoteAppPublisher.MenuSwitch, StringComparison.OrdinalIgnoreCase);
}

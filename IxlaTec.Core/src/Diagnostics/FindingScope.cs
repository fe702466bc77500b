namespace IxlaTec.Core.Diagnostics;

/// <summary>
/// Each finding names the computer or area it was checked on, so staff can see which side a finding
/// covers.
/// </summary>
public enum FindingScope
{
    /// <summary>About this (the customer's) PC.</summary>
    ThisPc,

    /// <summary>About the NortaLor Remote connection settings on this PC.</summary>
    ConnectionSettings,

    /// <summary>About the network / reachability.</summary>
    Network,

    /// <summary>About the remote computer.</summary>
    RemoteComputer,
}

/// <summary>
/// Printed in upper case in the report, e.g. "[WARNING]".
/// </summary>
public enum Severity
{
    /// <summary>
    /// Declared from least to most serious.
    /// </summary>
    Ok,
    Info,
    Warning,
    Problem,
}

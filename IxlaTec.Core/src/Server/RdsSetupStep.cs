namespace IxlaTec.Core.Server;

/// <summary>The state shown by a setup step's traffic light.</summary>
public enum StepState
{
    /// <summary>Green - the step is correctly in place.</summary>
    Done,

    /// <summary>Yellow - it still has to be done.</summary>
    Todo,

    /// <summary>Amber - configured, but not quite the recommendation.</summary>
    Warning,

    /// <summary>Red - a SKU limitation or missing prerequisite prevents it.</summary>
    Blocked,

    /// <summary>No light - the step does not apply to this environment.</summary>
    NotApplicable,
}

/// <summary>A button a step can offer for its one-click remediation.</summary>
public enum StepAction
{
    /// <summary>No button.</summary>
    None,

    /// <summary>Install the RD Session Host role and management tools.</summary>
    InstallRoles,

    /// <summary>Restart the machine to finish a role installation.</summary>
    Restart,

    /// <summary>Write the chosen licensing-mode policy value.</summary>
    SetLicensing,

    /// <summary>Open the Remote Desktop Licensing Manager console.</summary>
    OpenLicensingManager,
}

/*
 * Turns an RdsStatus snapshot into the ordered setup checklist for Remote Desktop Services. Steps
 * first checks three gates in turn: server edition, domain controller and a failed status read.
 * Each gate that fails adds a Blocked step and ends the list early. After that come roles,
 * restart, licensing mode, CALs and grace period. Missing roles or a pending restart block the
 * licensing and CAL steps and drop the grace step entirely.
 */
namespace IxlaTec.Core.Server;

public static class RdsAdvisor
{
    /// <summary>
    /// The setup checklist in order, each step stating what to do next. Pure function of the status.
    /// </summary>
    public static IReadOnlyList<SetupStep> Steps(RdsStatus s)
    {
        var steps = new List<SetupStep>();

        // On a client edition the checklist holds just this single step.
        if (!s.IsServer)
        {
            steps.Add(new SetupStep("Windows Server", StepState.Blocked,
                "This computer runs a client edition of Windows (10/11). Licensed multi-user Remote Desktop needs Windows " +
                "Server with Remote Desktop Services. Run this wizard on the Windows Server that will host BUSY / Tally.",
                StepAction.None));
            return steps;
        }
        steps.Add(new SetupStep("Windows Server", StepState.Done, "This computer runs Windows Server.", StepAction.None));

        // Reaching here means the list already holds the Done server step, so a domain controller
        // yields two steps.
        if (s.IsDomainController)
        {
            steps.Add(new SetupStep("Not a domain controller", StepState.Blocked,
                "Microsoft does not support the Remote Desktop Session Host role on a domain controller. " +
                "Use a separate server for BUSY / Tally.", StepAction.None));
            return steps;
        }

        // With an error the other status fields were never filled, so any later step built from
        // them would mislead.
        if (s.Error is not null)
        {
            steps.Add(new SetupStep("Read server status", StepState.Blocked, s.Error, StepAction.None));
            return steps;
        }

        // 1. The roles.
        bool rolesInstalled = s.SessionHostInstalled == true && s.LicensingInstalled == true;
        // A null (unknown) flag fails the == true test, so an unknown role counts as not
        // installed.
        steps.Add(rolesInstalled
            ? new SetupStep("Install Remote Desktop roles", StepState.Done, "Remote Desktop Session Host and Remote Desktop Licensing are installed.", StepAction.None)
            : new SetupStep("Install Remote Desktop roles", StepState.Todo,
                $"Session Host: {Yes(s.SessionHostInstalled)}, Licensing: {Yes(s.LicensingInstalled)}. Click 'Install roles'.", StepAction.InstallRoles));

        // 2. Restart, if the install asked for it.
        steps.Add(s.RebootPending
            ? new SetupStep("Restart", StepState.Todo, "Windows needs a restart to finish installing. Users connected now will be disconnected.", StepAction.Restart)
            : new SetupStep("Restart", StepState.Done, "No restart pending.", StepAction.None));

        // This flag gates steps 3 to 5, because licensing cannot be configured until the roles are
        // installed and active.
        bool blockedBeyond = !rolesInstalled || s.RebootPending;

        // 3. Licensing mode and licence server.
        bool modeSet = s.Mode != RdsLicensingMode.NotConfigured && s.LicenseServers.Count > 0;
        string modeDetail = !modeSet
            ? $"Mode: {Describe(s.Mode)}; licence server: {(s.LicenseServers.Count == 0 ? "not set" : string.Join(", ", s.LicenseServers))}. "
              + (s.PartOfDomain
                    ? "Choose the type of CALs you bought."
                    : "In a workgroup (no domain) use Per Device CALs: Per User CALs can only be tracked with Active Directory.")
            : $"Mode: {Describe(s.Mode)}; licence server: {string.Join(", ", s.LicenseServers)}.";
        // A GPO overrides the local settings, so say so when that's what set it.
        if (s.ModeSetByGroupPolicy || s.ServersSetByGroupPolicy)
        {
            // Either policy value alone triggers the note.
            modeDetail += " Set by Group Policy: change it in gpedit.msc or the domain GPO, not here.";
        }
        // No action is offered when Group Policy set the mode, since a local change would not
        // stick.
        steps.Add(new SetupStep("Set licensing mode and licence server",
            blockedBeyond ? StepState.Blocked : modeSet ? StepState.Done : StepState.Todo,
            blockedBeyond ? "Install the roles and restart first." : modeDetail,
            blockedBeyond || modeSet || s.ModeSetByGroupPolicy ? StepAction.None : StepAction.SetLicensing));

        // 4. CALs for that mode.
        var cals = s.PurchasedCals.ToList();
        string calDetail = cals.Count > 0
            ? string.Join("; ", cals.Select(p => $"{p.Model} ({p.Product}): {p.Issued} used of {p.Total}"))
            : "No purchased CALs found. Activate the licence server and install your RDS CALs in RD Licensing Manager.";
        StepState calState = blockedBeyond ? StepState.Blocked
            : cals.Count == 0 ? StepState.Todo
            : cals.Any(p => p.Mode != RdsLicensingMode.NotConfigured && s.Mode != RdsLicensingMode.NotConfigured && p.Mode != s.Mode) ? StepState.Warning
            : cals.Sum(p => p.Available) == 0 ? StepState.Warning
            : StepState.Done;
        if (calState == StepState.Warning)
        {
            // When a mismatch and zero free CALs hold together, only the all-in-use message is
            // shown.
            calDetail += cals.Sum(p => p.Available) == 0
                ? " All CALs are in use: new users or devices will be refused."
                : " The CAL type does not match the licensing mode (" + Describe(s.Mode) + ").";
        }
        // The licensing manager action stays available even when the step is Done.
        steps.Add(new SetupStep("Activate licence server and install CALs", calState,
            blockedBeyond ? "Install the roles and restart first." : calDetail,
            blockedBeyond ? StepAction.None : StepAction.OpenLicensingManager));

        // 5. The grace period: how long everyone can keep logging in while CALs are missing.
        // 14 days left is the warning line.
        if (!blockedBeyond)
        {
            int? days = s.GraceDaysLeft;
            steps.Add(new SetupStep("Grace period",
                cals.Count > 0 ? StepState.Done
                    : days is > 14 ? StepState.Todo
                    : StepState.Warning,
                cals.Count > 0 ? "CALs are installed; the grace period no longer matters."
                    : days is > 0 ? $"{days} day(s) left. After that, users cannot log in until CALs are installed."
                    : days is not null ? "The grace period has ended: only administrators can log in until CALs are installed."
                    : "Unknown.",
                StepAction.None));
        }

        return steps;
    }

    /// <summary>
    /// Any value other than the two modes, NotConfigured included, reads "not configured".
    /// </summary>
    public static string Describe(RdsLicensingMode mode) => mode switch
    {
        RdsLicensingMode.PerDevice => "Per Device",
        RdsLicensingMode.PerUser => "Per User",
        _ => "not configured",
    };

    /// <summary>
    /// Formats a tri-state flag where null means the status script could not tell.
    /// </summary>
    private static string Yes(bool? b) => b is null ? "unknown" : b.Value ? "installed" : "not installed";
}

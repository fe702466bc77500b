/*
 * Turns stored license data into a LicenseStatus, and decides whether a new remote session fits
 * the user limit. A stored key takes precedence: it is verified against the public key, matched to
 * this machine's ID, then checked for expiry. Only when there is no key does the trial start date
 * decide. Every state other than Licensed and Trial carries zero for both the user limit and the
 * days left.
 */
using IxlaTec.Core.Server;

namespace IxlaTec.Core.Licensing;

public static class LicenseEvaluator
{
    public const int TrialDays = 3;
    public const int TrialUsers = 1;
    public const int RenewalWarningDays = 15;

    public static LicenseStatus Evaluate(string? storedKey, DateOnly? trialStart, DateOnly today,
        string machineId, byte[] publicKey)
    {
        // A key that is present but invalid yields Invalid, with no fallback to the trial.
        if (!string.IsNullOrWhiteSpace(storedKey))
        {
            var data = LicenseKey.Verify(storedKey, publicKey, out var failure);
            if (data is null)
                return new LicenseStatus(LicenseState.Invalid, null, 0, 0, "The stored license key is not valid: " + failure);

            if (!MachineIdentity.Same(data.MachineId, machineId))
                return new LicenseStatus(LicenseState.WrongMachine, data, 0, 0,
                    $"This license is for another computer (Machine ID {data.MachineId}). This computer's Machine ID is {machineId}.");

            // left is 0 on the expiry day itself, which still counts as licensed.
            var left = data.ExpiresOn.DayNumber - today.DayNumber;
            if (left < 0)
                return new LicenseStatus(LicenseState.Expired, data, 0, 0,
                    $"The license expired on {data.ExpiresOn:dd-MMM-yyyy}. Contact Pribedex Marketing to renew.");

            var soon = left <= RenewalWarningDays ? $" Renew soon: {left} day(s) left." : "";
            return new LicenseStatus(LicenseState.Licensed, data, data.MaxConcurrentUsers, left,
                $"Licensed to {data.CustomerName} for {data.MaxConcurrentUsers} user(s) at a time, valid until {data.ExpiresOn:dd-MMM-yyyy}.{soon}");
        }

        if (trialStart is null)
            return new LicenseStatus(LicenseState.NotStarted, null, 0, 0,
                "NortaLor Remote Server is not activated. Open the Server Console to start the trial or enter a license key.");

        // For a trial started on the 1st, daysLeft is 3 on the 1st and 1 on the 3rd. On the 4th it
        // is 0, which ends the trial.
        var daysLeft = trialStart.Value.AddDays(TrialDays).DayNumber - today.DayNumber;
        if (daysLeft <= 0)
            return new LicenseStatus(LicenseState.TrialExpired, null, 0, 0,
                "The trial has ended. Enter a license key from Pribedex Marketing to continue.");

        return new LicenseStatus(LicenseState.Trial, null, TrialUsers, daysLeft,
            $"Trial: {daysLeft} day(s) left, {TrialUsers} user at a time. Enter a license key to continue after the trial.");
    }

    /// <summary>
    /// Counting rule: other remote users with an active session block the new connection.
    /// Users are matched by name, so one person with two open sessions counts once.
    /// </summary>
    public static (bool Allowed, int CurrentUsers) CanStart(IEnumerable<UserSession> sessions, string currentUser, int maxUsers)
    {
        var current = sessions.Where(s => s.State == SessionState.Active && s.IsRemote &&
                                          !s.Account.Equals(currentUser, StringComparison.OrdinalIgnoreCase))
            .Select(s => s.Account.ToLowerInvariant()).Distinct().Count();
        // Example: maxUsers 1 with one other active remote user gives 1 < 1, so the start is
        // refused. A limit of 0 never allows a start.
        return (current < maxUsers, current);
    }
}

/*
 * The states a license check can report, including first launch.
 */
namespace IxlaTec.Core.Licensing;

public enum LicenseState
{
    Licensed,
    Trial,
    TrialExpired,
    Expired,
    WrongMachine,
    Invalid,

    /// <summary>Never started (first launch).</summary>
    NotStarted,
}

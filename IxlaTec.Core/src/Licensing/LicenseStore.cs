using System.Globalization;
using IxlaTec.Core.Server;
using Microsoft.Win32;

namespace IxlaTec.Core.Licensing;

/// <summary>
/// Where the license state lives in the registry. The trial start date and the "latest day
/// we have seen" keep licensing clock-proof: a trial cannot be extended by setting the date back.
/// </summary>
public sealed class LicenseStore
{
    public const string Key = @"SOFTWARE\Pribedex Marketing\NortaLor Remote\License";

    private readonly IRegistryStore _registry;

    public LicenseStore(IRegistryStore registry) => _registry = registry;

    public string? StoredKey => _registry.GetValue(Key, "Key") as string;
    public DateOnly? TrialStart => ReadDate("TrialStart");
    public DateOnly? LastSeen => ReadDate("LastSeen");

    /// <summary>
    /// The key is normalized before it is saved, so StoredKey returns the normalized form rather
    /// than what the user typed.
    /// </summary>
    public void SaveKey(string key) => _registry.SetValue(Key, "Key", LicenseKey.Normalize(key), RegistryValueKind.String);
    public void RemoveKey() => _registry.DeleteValue(Key, "Key");

    public void EnsureTrialStarted(DateOnly today)
    {
        // The trial starts only once. A later call never moves the start date, so starting again
        // cannot restart the trial.
        if (TrialStart is null)
            _registry.SetValue(Key, "TrialStart", today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), RegistryValueKind.String);
    }

    /// <summary>Record the highest date the product has ever run on; a wound-back clock is ignored.</summary>
    public void RecordSeen(DateOnly today)
    {
        // The value only ever moves forward. An earlier clock leaves the stored date unchanged.
        if (LastSeen is null || today > LastSeen.Value)
            _registry.SetValue(Key, "LastSeen", today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), RegistryValueKind.String);
    }

    /// <summary>The wall clock never counts backwards for licensing decisions.</summary>
    public DateOnly EffectiveToday(DateOnly clock) =>
        LastSeen is { } seen && seen > clock ? seen : clock;

    /// <summary>
    /// EffectiveToday only reads LastSeen and never writes it, so RecordSeen must be called for the
    /// clock guard to advance.
    /// </summary>
    public LicenseStatus Evaluate(DateOnly clock, string machineId) =>
        LicenseEvaluator.Evaluate(StoredKey, TrialStart, EffectiveToday(clock), machineId, LicensePublicKey.Spki);

    /// <summary>
    /// A missing value, a non-string value or one not exactly in yyyy-MM-dd format all read as
    /// null. A bad TrialStart therefore looks like a trial that has not been started.
    /// </summary>
    private DateOnly? ReadDate(string name) =>
        _registry.GetValue(Key, name) is string s && DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;
}

namespace IxlaTec.Core.Licensing;

/// <summary>What a license key says: who it is for, on which computer, for how many users and how long.</summary>
public sealed record LicenseData
{
    public string Id { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public string Mobile { get; init; } = "";
    public string Email { get; init; } = "";
    public string MachineId { get; init; } = "";
    public int MaxConcurrentUsers { get; init; }
    public DateOnly IssuedOn { get; init; }
    public DateOnly ExpiresOn { get; init; }
}

/// <summary>The outcome of a license check. Failure states carry 0 users and 0 days.</summary>
public sealed record LicenseStatus(LicenseState State, LicenseData? License, int MaxUsers, int DaysLeft, string Message)
{
    /// <summary>Remote users may start programs under a valid license or a running trial.</summary>
    public bool AllowsRemoteUse => State is LicenseState.Licensed or LicenseState.Trial;
}

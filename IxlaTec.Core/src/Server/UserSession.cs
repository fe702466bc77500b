namespace IxlaTec.Core.Server;

/// <summary>One terminal-services session, as the Sessions tab and the user count see it.</summary>
public sealed record UserSession
{
    public int Id { get; init; }
    /// <summary>The Windows user signed in to the session; empty for a session without one.</summary>
    public string Account { get; init; } = "";
    public SessionState State { get; init; }
    /// <summary>The name of the customer's PC for a Remote Desktop session.</summary>
    public string ClientName { get; init; } = "";
    public DateTime? LogonTime { get; init; }
    public DateTime? LastInputTime { get; init; }
    public bool IsRemote { get; init; }
    /// <summary>The session this program runs in.</summary>
    public bool IsCurrent { get; init; }
}

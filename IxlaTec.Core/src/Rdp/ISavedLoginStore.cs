namespace IxlaTec.Core.Rdp;

/// <summary>Reads and clears the per-server "remember my credentials" list that MSTSC stores for the
/// current user.</summary>
public interface ISavedLoginStore
{
    /// <summary>The identity saved for <paramref name="host"/>, or
    /// <c>null</c> when MSTSC has nothing saved for that host on this device.</summary>
    string? GetSavedUser(string host);

    /// <summary>Prunes the remembered credentials for <paramref name="host"/>. Returns <c>true</c> when
    /// something was removed.</summary>
    bool Forget(string host);
}

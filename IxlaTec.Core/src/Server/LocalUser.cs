using System;

namespace IxlaTec.Core.Server;

/// <summary>A local Windows account, as shown by the User Manager area of the menu.</summary>
public sealed record LocalUser
{
    public required string Name { get; init; }
    public string FullName { get; init; } = "";
    public bool Enabled { get; init; }
    /// <summary>Member of Remote Desktop Users, and so allowed to open its published apps.</summary>
    public bool CanUseRemoteDesktop { get; init; }
    public bool IsAdministrator { get; init; }
    public bool IsBuiltIn { get; init; }
    public bool IsCurrentUser { get; init; }
    public DateTime? LastLogon { get; init; }

    /// <summary>
    /// Built-in (well-known RID under 1000 - Administrator, Guest,
    /// DefaultAccount, WDAGUtilityAccount) or the account running this menu.
    /// </summary>
    public bool IsProtected => IsBuiltIn || IsCurrentUser;
}

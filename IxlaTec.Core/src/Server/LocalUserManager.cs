using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

namespace IxlaTec.Core.Server;

/// <summary>
/// Lists and edits this PC's Windows accounts from the Users tab. Everything here sits on
/// top of <c>System.DirectoryServices.AccountManagement</c>, which drives the same
/// <c>NetUserAdd</c> / <c>SAM</c> / security-policy machinery that <c>net user</c> and
/// <c>lusrmgr.msc</c> use - no PowerShell scripts are generated to create users.
/// </summary>
/// <remarks>
/// Adding a member to the Remote Desktop Users group is what actually lets an account
/// sign in remotely.
/// </remarks>
public sealed class LocalUserManager : ILocalUserManager
{
    /// <summary>SID (not name, for localization) of the Remote Desktop Users group.</summary>
    public const string RemoteDesktopUsersSid = "S-1-5-32-555";
    /// <summary>SID (not name, for localization) of the Administrators group.</summary>
    public const string AdministratorsSid = "S-1-5-32-544";

    /// <summary>
    /// Each call opens its own machine context and disposes the groups and searcher, so nothing is
    /// held between refreshes of the list.
    /// </summary>
    public IReadOnlyList<LocalUser> List()
    {
        using var ctx = new PrincipalContext(ContextType.Machine);
        using var remoteDesktop = GroupPrincipal.FindByIdentity(ctx, IdentityType.Sid, RemoteDesktopUsersSid);
        using var administrators = GroupPrincipal.FindByIdentity(ctx, IdentityType.Sid, AdministratorsSid);

        // Membership is read once into SID sets, so each user is checked with a lookup instead of
        // one group query per account.
        var rdpMembers = MemberSids(remoteDesktop);
        var adminMembers = MemberSids(administrators);
        // The signed-in account's SID marks the current user; if there is no user SID, no account
        // is flagged.
        var currentSid = WindowsIdentity.GetCurrent().User?.Value;

        using var searcher = new PrincipalSearcher(new UserPrincipal(ctx));
        var users = new List<LocalUser>();
        foreach (UserPrincipal principal in searcher.FindAll().OfType<UserPrincipal>())
        {
            // Principals from FindAll are disposed one by one as the loop goes.
            using (principal)
            {
                var sid = principal.Sid?.Value ?? "";
                // The RID is the last dash-separated part of the SID: "...-500" gives 500
                // (built-in), "...-1001" gives 1001. An empty SID gives "", which fails to parse,
                // so IsBuiltIn is false.
                var rid = sid.Split('-').LastOrDefault();
                users.Add(new LocalUser
                {
                    Name = principal.SamAccountName ?? "",
                    FullName = principal.DisplayName ?? "",
                    Enabled = principal.Enabled == true,
                    CanUseRemoteDesktop = rdpMembers.Contains(sid),
                    IsAdministrator = adminMembers.Contains(sid),
                    // RIDs below 1000 are reserved for built-in principals.
                    IsBuiltIn = int.TryParse(rid, out var uid) && uid < 1000,
                    IsCurrentUser = sid == currentSid,
                    LastLogon = principal.LastLogon?.ToLocalTime(),
                });
            }
        }

        // Sorting is case-insensitive, so "bob" and "Bob" sort together.
        return users.OrderBy(u => u.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public void Create(string name, string fullName, string password, bool allowRemoteDesktop)
    {
        using var ctx = new PrincipalContext(ContextType.Machine);

        // Checking for an existing name first gives a readable message before anything is written.
        if (UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, name) is { } existing)
        {
            existing.Dispose();
            throw new InvalidOperationException($"A user named '{name}' already exists.");
        }

        using var user = new UserPrincipal(ctx, name, password, enabled: true)
        {
            DisplayName = fullName,
            UserCannotChangePassword = false,
            PasswordNeverExpires = false,
        };
        // The account must be saved before it can be given Remote Desktop access, because
        // SetRemoteDesktopAccess looks the user up again by name and throws if it is missing.
        user.Save();

        if (allowRemoteDesktop)
            SetRemoteDesktopAccess(name, allowed: true);
    }

    public void SetPassword(string name, string password)
    {
        using var ctx = new PrincipalContext(ContextType.Machine);
        using var user = Find(ctx, name);
        user.SetPassword(password);
        user.Save();
    }

    public void SetEnabled(string name, bool enabled)
    {
        using var ctx = new PrincipalContext(ContextType.Machine);
        using var user = Find(ctx, name);
        // Enabling passes a null action, so only disabling is guarded.
        GuardProtected(user, enabled ? null : "disable");
        user.Enabled = enabled;
        user.Save();
    }

    public void SetRemoteDesktopAccess(string name, bool allowed)
    {
        using var ctx = new PrincipalContext(ContextType.Machine);
        using var user = Find(ctx, name);
        using var group = GroupPrincipal.FindByIdentity(ctx, IdentityType.Sid, RemoteDesktopUsersSid)
                          ?? throw new InvalidOperationException("The Remote Desktop Users group was not found on this computer.");

        // The group is saved only when membership actually changes; asking for the state it
        // already has returns without writing.
        var isMember = group.Members.Contains(user);
        if (allowed && !isMember)
            group.Members.Add(user);
        else if (!allowed && isMember)
            group.Members.Remove(user);
        else
            return;

        group.Save();
    }

    public void Delete(string name)
    {
        using var ctx = new PrincipalContext(ContextType.Machine);
        using var user = Find(ctx, name);
        // The current and built-in accounts are refused before anything is deleted.
        GuardProtected(user, "delete");
        user.Delete();
    }

    private static UserPrincipal Find(PrincipalContext ctx, string name) =>
        UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, name)
        ?? throw new InvalidOperationException($"User '{name}' was not found.");

    /// <summary>Refuse to disable/delete the account we are signed in with, or a built-in one.</summary>
    private static void GuardProtected(UserPrincipal user, string? action)
    {
        // A null action means the operation needs no protection.
        if (action == null) return;

        var sid = user.Sid?.Value ?? "";
        if (sid == WindowsIdentity.GetCurrent().User?.Value)
            throw new InvalidOperationException($"You cannot {action} the account you are signed in with.");

        // This uses the same RID rule as List: below 1000 counts as built-in.
        if (int.TryParse(sid.Split('-').LastOrDefault(), out var rid) && rid < 1000)
            throw new InvalidOperationException($"NortaLor Remote does not {action} built-in Windows accounts.");
    }

    private static HashSet<string> MemberSids(GroupPrincipal? group)
    {
        var sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A missing group gives an empty set, so no account shows that membership.
        if (group == null) return sids;
        using var members = group.GetMembers().GetEnumerator();
        while (true)
        {
            try
            {
                // Each MoveNext steps past one member, also when resolving that member throws.
                if (!members.MoveNext()) break;
                using (var p = members.Current)
                    if (p.Sid != null) sids.Add(p.Sid.Value);
            }
            catch (PrincipalOperationException)
            {
                // A foreign-SID member we cannot translate right now is skipped; the members after
                // it still count.
            }
        }
        return sids;
    }

    /// <summary>
    /// Validates the NEW-user form before any account is touched. Returns human-readable
    /// problems; an empty list means it can be created.
    /// </summary>
    public static IReadOnlyList<string> ValidateNewUser(string name, string password, string confirm)
    {
        var problems = new List<string>();
        // A name is rejected if it is blank, longer than 20 characters, contains any listed
        // character, or ends with a dot.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 20 || name.IndexOfAny(@"""/\[]:;|=,+*?<>@".ToCharArray()) >= 0 || name.EndsWith('.'))
            problems.Add(@"User name must be 1-20 characters and must not contain "" / \ [ ] : ; | = , + * ? < > @.");

        // This check also rejects an empty password, which Remote Desktop sign-in needs.
        if (password.Length < 8)
            problems.Add("Password must be at least 8 characters (Remote Desktop does not allow empty passwords).");
        if (password != confirm)
            problems.Add("The two passwords do not match.");
        // Names shorter than 3 characters are not checked, so a name like "al" may appear inside
        // the password.
        if (password.Contains(name, StringComparison.OrdinalIgnoreCase) && name.Length >= 3)
            problems.Add("Password must not contain the user name.");

        return problems;
    }
}

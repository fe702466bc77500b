// Stand-in for System.DirectoryServices.AccountManagement off Windows: this machine has no Windows
// account database, so a machine PrincipalContext cannot be opened. The types exist so that the
// code that names them runs and reports that.
using System.Collections;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement;

/// <summary>
/// Only Machine exists in this stub; the real enum also has Domain and ApplicationDirectory.
/// </summary>
public enum ContextType
{
    Machine = 0,
}

public enum IdentityType
{
    SamAccountName = 0,
    Sid = 4,
}

public abstract class PrincipalException : SystemException
{
    protected PrincipalException(string message) : base(message) { }
}

public class PrincipalOperationException : PrincipalException
{
    public PrincipalOperationException(string message) : base(message) { }

    internal static PrincipalOperationException NoAccountDatabase() =>
        new("This computer has no Windows account database: local users cannot be read or changed here.");
}

public class PrincipalContext : IDisposable
{
    public PrincipalContext(ContextType contextType) => throw PrincipalOperationException.NoAccountDatabase();

    public void Dispose() { }
}

public abstract class Principal : IDisposable
{
    /// <summary>
    /// Always null in this stub, where the real Sid and SamAccountName give the account's values.
    /// </summary>
    public SecurityIdentifier? Sid => null;

    public string? SamAccountName => null;

    public string? DisplayName { get; set; }

    public void Save() => throw PrincipalOperationException.NoAccountDatabase();

    public void Delete() => throw PrincipalOperationException.NoAccountDatabase();

    public void Dispose() { }
}

public class UserPrincipal : Principal
{
    public UserPrincipal(PrincipalContext context) { }

    public UserPrincipal(PrincipalContext context, string samAccountName, string password, bool enabled) { }

    public bool? Enabled { get; set; }

    public DateTime? LastLogon => null;

    public bool UserCannotChangePassword { get; set; }

    public bool PasswordNeverExpires { get; set; }

    public void SetPassword(string newPassword) => throw PrincipalOperationException.NoAccountDatabase();

    public static UserPrincipal? FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
        throw PrincipalOperationException.NoAccountDatabase();
}

public class GroupPrincipal : Principal
{
    public PrincipalCollection Members => throw PrincipalOperationException.NoAccountDatabase();

    public PrincipalSearchResult<Principal> GetMembers() => throw PrincipalOperationException.NoAccountDatabase();

    public static GroupPrincipal? FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
        throw PrincipalOperationException.NoAccountDatabase();
}

public class PrincipalCollection
{
    /// <summary>
    /// Always false in this stub; the real collection checks whether the principal is a member.
    /// </summary>
    public bool Contains(Principal principal) => false;

    public void Add(Principal principal) => throw PrincipalOperationException.NoAccountDatabase();

    public bool Remove(Principal principal) => throw PrincipalOperationException.NoAccountDatabase();
}

public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
{
    public IEnumerator<T> GetEnumerator() => Enumerable.Empty<T>().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose() { }
}

public class PrincipalSearcher : IDisposable
{
    public PrincipalSearcher(Principal queryFilter) { }

    public PrincipalSearchResult<Principal> FindAll() => throw PrincipalOperationException.NoAccountDatabase();

    public void Dispose() { }
}

using System.Collections.Generic;

namespace IxlaTec.Core.Server;

/// <summary>
/// Abstraction over Windows local user and group administration.
/// </summary>
public interface ILocalUserManager
{
    IReadOnlyList<LocalUser> List();
    /// <summary>
    /// The signature accepts a null password. Remote-desktop access can be granted here at creation
    /// or changed later.
    /// </summary>
    void Create(string name, string fullName, string? password, bool allowRemoteDesktop);
    void SetPassword(string name, string password);
    void SetEnabled(string name, bool enabled);
    void SetRemoteDesktopAccess(string name, bool allowed);
    void Delete(string name);
}

using System.Collections.Generic;
using Microsoft.Win32;

namespace IxlaTec.Core.Server;

/// <summary>
/// Which published apps may each local user launch — the sponsored-department
/// model, only workgroup style: per-user allow lists. The server reads it,
/// AppMenu renders it, the installer never writes it (community manners:
/// customisations outlive upgrades).
///
/// Schema, deliberately boring, under HKLM\...\NortaLor Remote\AppMenu:
///   value name  = Windows user name (NetBIOS, no domain prefix), or "*" for the
///                 fallback — anyone without an entry of their own
///   value data  = REG_MULTI_SZ of app *aliases*, the same strings that go into
///                 the .rdp "remoteapplicationprogram"; an alias must also
///                 appear in nortalor-apps.json, or the app is not served at all
/// Absent key or no entry and no fallback → everyone sees every published app;
/// day one needs no configuration, exactly like AppMenu's empty bundle.
/// </summary>
public sealed class AppMenuConfig
{
    /// <summary>
    /// Value names are user names; see the schema above.
    /// </summary>
    public const string Key = @"SOFTWARE\Pribedex Marketing\NortaLor Remote\AppMenu";

    /// <summary>The user-name value data meaning "anyone without an entry of their own".</summary>
    public const string EveryoneElse = "*";

    private readonly IRegistryStore registry;

    public AppMenuConfig(IRegistryStore registry) => this.registry = registry;

    /// <summary>User → allowed aliases, "*" included. Empty when no config exists.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Assignments =>
        registry.GetValueNames(Key).Where(n => n.Length > 0).ToDictionary(
            n => n,
            n => (IReadOnlyList<string>)(registry.GetValue(Key, n) as string[] ?? []),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>What one user may see, given everything published. The server
    /// consults this when writing a session's resource file — not a last line
    /// of defence: a user who can run a program can usually run any program on
    /// the server, so assignments are for tidiness, not security.</summary>
    public IReadOnlyList<PublishedApp> AppsFor(string user, IEnumerable<PublishedApp> published)
    {
        // Menu-flagged apps (AppMenu itself) are never served — the launcher
        // is opened locally on the server, not published over RDP.
        var allApps = published.Where(a => !a.IsMenu).ToList();
        // Read once, so both lookups see the same registry snapshot.
        var assignments = Assignments;
        // A user's own entry wins over "*", even when it is empty; an empty list hides every app.
        var allowed = assignments.TryGetValue(user, out var own) ? own
            : assignments.TryGetValue(EveryoneElse, out var fallback) ? fallback
            : null;
        // With no entry and no fallback, all non-menu apps are returned.
        return allowed is null
            ? allApps
            : allApps.Where(a => allowed.Contains(a.Alias, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Allows <paramref name="user"/> exactly these aliases — "*" for the fallback,
    /// null removes the user's entry, falling back to the default.</summary>
    /// <remarks>The installer never writes it.</remarks>
    public void Set(string user, IEnumerable<string>? aliases)
    {
        // Backslash or slash would mean a domain-qualified name, which the schema does not allow.
        if (string.IsNullOrWhiteSpace(user) || user.IndexOfAny(['\\', '/']) >= 0)
        {
            throw new ArgumentException("Enter a local user name, e.g. shop1.", nameof(user));
        }
        if (aliases is null)
        {
            // Removing the entry makes the user fall back to "*", or to all apps.
            registry.DeleteValue(Key, user);
            return;
        }
        // Duplicates differing only in case are dropped; the first spelling is kept. An empty
        // sequence still writes an entry that hides everything.
        registry.SetValue(Key, user, aliases.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            RegistryValueKind.MultiString);
    }
}

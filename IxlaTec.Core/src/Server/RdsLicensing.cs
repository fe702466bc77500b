using System.Runtime.Versioning;
using Microsoft.Win32;

namespace IxlaTec.Core.Server;

/// <summary>One CAL pack as the license server reports it.</summary>
public sealed record CalPack(string Product, string Model, int Total, int Available, int Issued)
{
    /// <summary>Purchased packs are the ones that count toward compliance — not the
    /// built-in grace entries and not temporary keys.</summary>
    public bool IsPurchased =>
        !Model.Contains("Built-in", StringComparison.OrdinalIgnoreCase) &&
        !Model.Contains("Temporary", StringComparison.OrdinalIgnoreCase) &&
        Total > 0;

    /// <summary>The Model string names the mode.</summary>
    public RdsLicensingMode Mode =>
        Model.Contains("User",   StringComparison.OrdinalIgnoreCase) ? RdsLicensingMode.PerUser :
        Model.Contains("Device", StringComparison.OrdinalIgnoreCase) ? RdsLicensingMode.PerDevice :
                                                                       RdsLicensingMode.NotConfigured;
}

/// <summary>Snapshot of the licensing state read through the admin-tools host. Immutable —
/// an aggregate result, so it uses an init-only record.</summary>
public sealed record RdsStatus
{
    /// <summary>
    /// Taken from the caller, not from the JSON.
    /// </summary>
    public bool IsServer { get; init; }
    public bool IsDomainController { get; init; }
    public bool PartOfDomain { get; init; }
    /// <summary>
    /// Kept nullable so the assistant can distinguish a failed query from a role that is absent.
    /// </summary>
    public bool? SessionHostInstalled { get; init; }   // null = unknown
    public bool? LicensingInstalled { get; init; }     // null = unknown
    public bool RebootPending { get; init; }
    public RdsLicensingMode Mode { get; init; } = RdsLicensingMode.NotConfigured;
    /// <summary>
    /// Defaults are empty arrays, so callers can enumerate without null checks even when the JSON
    /// lacks these properties.
    /// </summary>
    public IReadOnlyList<string> LicenseServers { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Null means the host reported no number, not zero days left.
    /// </summary>
    public int? GraceDaysLeft { get; init; }
    public IReadOnlyList<CalPack> CalPacks { get; init; } = Array.Empty<CalPack>();
    /// <summary>Is the licensing mode pushed by Group Policy?</summary>
    public bool ModeSetByGroupPolicy { get; init; }
    /// <summary>Are the license servers pushed by Group Policy?</summary>
    public bool ServersSetByGroupPolicy { get; init; }
    /// <summary>
    /// Never set by FromJson; parsing failures surface as exceptions instead.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// This is re-evaluated on every enumeration; a pack counts only with Total above zero and no
    /// "Built-in" or "Temporary" in its Model.
    /// </summary>
    public IEnumerable<CalPack> PurchasedCals => CalPacks.Where(p => p.IsPurchased);

    /// <summary>Maps the Licensing feature's LicensingType: 2 = Per Device,
    /// 4/6 = Per User. 0 and anything else = not configured.</summary>
    public static RdsLicensingMode MapLicensingType(int? type) => type switch
    {
        2           => RdsLicensingMode.PerDevice,
        4 or 6      => RdsLicensingMode.PerUser,
        _           => RdsLicensingMode.NotConfigured,
    };

    /// <summary>Parses the admin-tools host's JSON. Every interpretation
    /// lives here in named helpers rather than in positional tables.</summary>
    public static RdsStatus FromJson(string json, bool isServer)
    {
        // Malformed JSON throws here rather than producing a status with Error set.
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var r = doc.RootElement;

        // Absent booleans fall back to false, except SessionHost and Licensing, which stay null so
        // "unknown" differs from "not installed".
        return new RdsStatus
        {
            IsServer = isServer,
            PartOfDomain = Bool(r, "PartOfDomain") ?? false,
            // DomainRole: 4 = primary DC, 5 = backup DC
            IsDomainController = Int(r, "DomainRole") is { } dr && dr >= 4,
            SessionHostInstalled = Bool(r, "SessionHost"),
            LicensingInstalled = Bool(r, "Licensing"),
            RebootPending = Bool(r, "RebootPending") ?? false,
            Mode = MapLicensingType(Int(r, "LicensingType")),
            LicenseServers = Arr(r, "LicenseServers")
                .Select(e => e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() ?? "" : "")
                .Where(s => s.Length > 0)
                .ToList(),
            GraceDaysLeft = Int(r, "GraceDays"),
            CalPacks = Arr(r, "KeyPacks").Where(p => p.ValueKind == System.Text.Json.JsonValueKind.Object)
                .Select(p => new CalPack(
                    p.TryGetProperty("Product", out var product) ? product.GetString() ?? "" : "",
                    p.TryGetProperty("Model", out var model) ? model.GetString() ?? "" : "",
                    p.TryGetProperty("Total", out var total) && total.ValueKind == System.Text.Json.JsonValueKind.Number ? total.GetInt32() : 0,
                    p.TryGetProperty("Available", out var available) && available.ValueKind == System.Text.Json.JsonValueKind.Number ? available.GetInt32() : 0,
                    p.TryGetProperty("Issued", out var issued) && issued.ValueKind == System.Text.Json.JsonValueKind.Number ? issued.GetInt32() : 0))
                .ToList(),
        };
    }

    // ---- helpers keep the parse above declarative ----
    private static bool? Bool(System.Text.Json.JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
            ? v.GetBoolean() : null;

    /// <summary>
    /// GetInt32 throws if the number has a fraction or falls outside the int range; only a missing
    /// or non-number property gives null.
    /// </summary>
    private static int? Int(System.Text.Json.JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.GetInt32() : null;

    /// <summary>
    /// A lone object or string is wrapped as a one-element sequence, so a single KeyPack still
    /// parses; a missing property or any other kind yields an empty sequence, never null.
    /// </summary>
    private static IEnumerable<System.Text.Json.JsonElement> Arr(System.Text.Json.JsonElement r, string name) =>
        r.TryGetProperty(name, out var v)
            ? (v.ValueKind == System.Text.Json.JsonValueKind.Array ? v.EnumerateArray()
               : v.ValueKind is System.Text.Json.JsonValueKind.Object or System.Text.Json.JsonValueKind.String
                   ? new[] { v } : Array.Empty<System.Text.Json.JsonElement>())
            : Array.Empty<System.Text.Json.JsonElement>();
}

using System.Text.RegularExpressions;

namespace IxlaTec.Core.Printing;

/// <summary>
/// Remote-Desktop redirected printer names. Windows numbers these printers per session — the same Bill printer shows
/// up as "Bill (redirected 3)" here and "Bill (from LAPTOP) in session 3" on the host — so the remembered name is
/// matched by base name rather than trusting the saved string to stay exact.
/// </summary>
public static partial class RedirectedPrinterName
{
    /// <summary>
    /// Matches either form: "Bill (redirected 3)" or "Bill (from LAPTOP) in session 3".
    /// </summary>
    public static bool IsRedirected(string name) =>
        RedirectedSuffix().IsMatch(name) || FromClientSuffix().IsMatch(name);

    /// <summary>The printer name without any redirection suffix — "Bill (redirected 3)" becomes "Bill".</summary>
    public static string BaseName(string name)
    {
        // The "(redirected n)" form is tried first. A name with neither suffix is returned
        // unchanged.
        var match = RedirectedSuffix().Match(name);
        if (match.Success)
        {
            return name[..match.Index].TrimEnd();
        }

        match = FromClientSuffix().Match(name);
        return match.Success ? name[..match.Index].TrimEnd() : name;
    }

    public static int? SessionNumber(string name)
    {
        // Returns 3 for both "Bill (redirected 3)" and "Bill (from LAPTOP) in session 3", and null
        // for a name with no suffix.
        var match = RedirectedSuffix().Match(name);
        if (match.Success)
        {
            return int.Parse(match.Groups["n"].Value);
        }

        match = FromClientSuffix().Match(name);
        return match.Success ? int.Parse(match.Groups["n"].Value) : null;
    }

    /// <summary>Do these refer to the same printer, ignoring which Remote Desktop session it was redirected in?</summary>
    public static bool SamePrinter(string a, string b) =>
        string.Equals(BaseName(a), BaseName(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Finds the printer Windows currently calls <paramref name="remembered"/> — the exact string first, otherwise a
    /// redirected printer with the same base name.
    /// </summary>
    public static string? FindCurrent(string remembered, IEnumerable<string> available) =>
        available.FirstOrDefault(n => string.Equals(n, remembered, StringComparison.OrdinalIgnoreCase))
        ?? available.FirstOrDefault(n => SamePrinter(n, remembered));

    private static readonly Regex Redirected = new(@"\s*\(redirected (?<n>\d+)\)\s*$", RegexOptions.IgnoreCase);
    private static Regex RedirectedSuffix() => Redirected;

    /// <summary>
    /// The client part may hold any characters except ")"; whitespace is required between ")" and
    /// "in session".
    /// </summary>
    private static readonly Regex FromClient = new(@"\s*\(from [^)]+\)\s+in session (?<n>\d+)\s*$", RegexOptions.IgnoreCase);
    private static Regex FromClientSuffix() => FromClient;
}

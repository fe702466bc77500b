/*
 * Supplies, inside the System namespaces, a date-only struct built on a DateTime cut to midnight.
 * It also adds a string.Replace overload that takes a StringComparison, and
 * Path.IsPathFullyQualified as a C# extension member. Each has only a small set of members.
 */
using System.Globalization;

namespace System
{
    /// <summary>A calendar date without a time.</summary>
    public readonly struct DateOnly : IEquatable<DateOnly>, IFormattable
    {
        private readonly DateTime _date;

        /// <summary>
        /// Dropping the time of day makes equality, hashing and order compare calendar days only.
        /// </summary>
        private DateOnly(DateTime date) => _date = date.Date;

        /// <summary>Days since 1 January 0001.</summary>
        public int DayNumber => (int)(_date.Ticks / TimeSpan.TicksPerDay);

        public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);

        public DateOnly AddDays(int value) => new(_date.AddDays(value));

        public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
        {
            var ok = DateTime.TryParseExact(s, format, provider, style, out var parsed);
            // On failure parsed is the default DateTime, so result has DayNumber 0; only the
            // return value tells success.
            result = new DateOnly(parsed);
            return ok;
        }

        /// <summary>
        /// A null format falls back to the provider's short date pattern.
        /// </summary>
        public string ToString(string? format, IFormatProvider? formatProvider) => _date.ToString(format ?? "d", formatProvider);

        public override string ToString() => ToString("d", CultureInfo.CurrentCulture);

        public bool Equals(DateOnly other) => _date == other._date;

        public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);

        public override int GetHashCode() => _date.GetHashCode();

        public static bool operator ==(DateOnly a, DateOnly b) => a._date == b._date;

        public static bool operator !=(DateOnly a, DateOnly b) => a._date != b._date;

        public static bool operator <(DateOnly a, DateOnly b) => a._date < b._date;

        public static bool operator >(DateOnly a, DateOnly b) => a._date > b._date;
    }

    public static class StringReplacePolyfill
    {
        /// <summary>Replaces every occurrence of <paramref name="oldValue"/>, compared as <paramref name="comparisonType"/> says.</summary>
        public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparisonType)
        {
            var result = new Text.StringBuilder();
            int start = 0, at;
            // Example with OrdinalIgnoreCase, replacing "b" by "x" in "A-b-B": matches at 2 and 4,
            // copying "A-" and then "-" between them, give "A-x-x". A null newValue deletes each
            // match.
            while ((at = text.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                result.Append(text, start, at - start).Append(newValue);
                start = at + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }
}

namespace System.IO
{
    public static class PathPolyfill
    {
        /// <summary>
        /// Adds static members reached as Path.IsPathFullyQualified: on Windows "C:\x" and
        /// "\\server\share" qualify, while the drive-relative "C:x" and the root-relative "\x" do
        /// not.
        /// </summary>
        extension(Path)
        {
            /// <summary>
            /// Whether the path is fixed to a drive or a share: a drive letter with a separator, or a
            /// UNC path; on a system whose separator is '/', a path rooted there.
            /// </summary>
            public static bool IsPathFullyQualified(string path) =>
                (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/')
                || (path.Length >= 2 && path[0] is '\\' or '/' && path[1] is '\\' or '/')
                || (Path.DirectorySeparatorChar == '/' && path.StartsWith("/"));
        }
    }
}

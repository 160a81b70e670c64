/*
 * Small text helpers for the labels a list row shows beside its title (proposer, voters): OneLine
 * makes server text safe for a single-line badge, and Utc reads a server timestamp for ordering.
 */
using System;
using System.Globalization;
using System.Text;

namespace GalsaTra
{
    internal static class RowBadges
    {
        /// <summary>Longest badge text kept; longer text is cut and ends with an ellipsis.</summary>
        internal const int MaxChars = 80;

        /// <summary>
        /// Trimmed, with every run of whitespace or control characters (line breaks included)
        /// turned into one space, and cut to MaxChars. Null gives "".
        /// </summary>
        internal static string OneLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            bool gap = false;
            foreach (char c in s)
            {
                if (char.IsWhiteSpace(c) || char.IsControl(c)) { gap = sb.Length > 0; continue; }
                if (gap) { sb.Append(' '); gap = false; }
                sb.Append(c);
            }
            string t = sb.ToString();
            if (t.Length > MaxChars) t = t.Substring(0, MaxChars - 1).TrimEnd() + "…";
            return t;
        }

        /// <summary>
        /// An ISO-8601 time as UTC (zone-less text is taken as UTC); DateTime.MinValue for empty or
        /// unreadable text, so rows without a time sort last when newest comes first.
        /// </summary>
        internal static DateTime Utc(string iso)
        {
            DateTime d;
            if (!string.IsNullOrWhiteSpace(iso) && DateTime.TryParse(iso.Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
                return DateTime.SpecifyKind(d, DateTimeKind.Utc);
            return DateTime.MinValue;
        }
    }
}

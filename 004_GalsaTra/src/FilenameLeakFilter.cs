/*
 * Rewrites a message before it is shown to a user, replacing one Windows drive-C path with a
 * placeholder and every run of 32 or more hex digits with [hash]. The path step runs first, then a
 * cheap scan decides whether the character-by-character hex rewrite is needed. Null or empty input
 * is returned as is, and any exception returns the original text.
 */
using System;
using System.Text;

namespace GalsaTra
{
    // Filter for user-facing strings (not internal logs): hides local absolute paths
    // and long hash-like values.
    //
    // Pattern matched: the first Windows absolute path "C:\" up to the next space,
    // and runs of 32 or more hex digits.
    public static class FilenameLeakFilter
    {
        public static string SanitizeForUserFacing(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            try
            {
                string r = text;
                // Windows absolute path: "C:\Users\..." -> "[file locale]".
                int idx = r.IndexOf("C:\\", StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    // The path ends at the next space or at the end of the text, so "saved
                    // C:\Users\me\a.txt ok" becomes "saved [file locale] ok".
                    int end = r.IndexOf(' ', idx);
                    if (end < 0) end = r.Length;
                    r = r.Substring(0, idx) + "[file locale]" + (end < r.Length ? r.Substring(end) : "");
                }
                // Runs of 32+ hex characters: replace with [hash].
                // Quick check first, then the rewrite.
                if (ContainsLongHex(r)) r = RedactLongHex(r);
                return r;
            }
            catch { return text; } // never break the caller
        }

        // Short-circuit: detect 32+ consecutive hex digits (covers md5/sha256 fragments)
        // before invoking the more expensive per-char sweep.
        private static bool ContainsLongHex(string s)
        {
            int run = 0;
            for (int i = 0; i < s.Length; i++)
            {
                // Decimal digits count as hex, so a 32-digit number is also treated as a hash.
                if (IsHex(s[i])) { run++; if (run >= 32) return true; }
                else run = 0;
            }
            return false;
        }

        private static string RedactLongHex(string s)
        {
            var sb = new StringBuilder();
            int run = 0; int runStart = -1;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (IsHex(c))
                {
                    // Hex characters are held back until the run ends, then written out either as
                    // [hash] or unchanged; a 31-character run survives, a 32-character one does
                    // not.
                    if (run == 0) runStart = i;
                    run++;
                }
                else
                {
                    if (run >= 32) sb.Append("[hash]");
                    else if (run > 0) sb.Append(s, runStart, run);
                    sb.Append(c);
                    run = 0; runStart = -1;
                }
            }
            // A run that reaches the end of the string is flushed here by the same rule.
            if (run >= 32) sb.Append("[hash]");
            else if (run > 0) sb.Append(s, runStart, run);
            return sb.ToString();
        }

        private static bool IsHex(char c)
        { return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'); }
    }
}

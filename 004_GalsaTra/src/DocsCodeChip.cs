/*
 * The core's test for the short codes that chats, plans and activity rows carry: four or six
 * characters from an alphabet without look-alikes (digits 2 to 9 and upper-case letters other than
 * I, L and O). The app's chips draw these codes; the core only keeps the ones that pass.
 */
using System.Text.RegularExpressions;

namespace GalsaTra
{
    internal static class DocsCodeChip
    {
        private static readonly Regex CodeRe = new Regex("^[2-9A-HJKMNP-Z]{4}(?:[2-9A-HJKMNP-Z]{2})?$", RegexOptions.CultureInvariant);

        /// <summary>True for a well-formed code; null, lower-case or padded text is refused.</summary>
        internal static bool IsCode(string s)
        {
            return s != null && CodeRe.IsMatch(s);
        }
    }
}

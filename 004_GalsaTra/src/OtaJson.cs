/*
 * A shallow JSON object reader for envelopes whose members are checked one level at a time.
 * ParseObject splits one object into its members; each member keeps a one-letter Kind ('s' string,
 * 'n' number, 'b' boolean, 'z' null, 'o' object, 'a' array) and a Text: the unescaped value for a
 * string, the literal for a number or boolean, and the raw JSON text for an object or array, so a
 * caller parses a nested object again only when it needs it. Str, Int and Obj read one member and
 * give null when it is absent or of another kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalsaTra
{
    internal static class OtaJson
    {
        /// <summary>One member value: its kind and its text (see the file header).</summary>
        internal sealed class Val
        {
            public char Kind;
            public string Text;
        }

        /// <summary>
        /// Members of the JSON object in <paramref name="json"/>, or null when the text is null, not
        /// an object, or malformed anywhere (nested values are checked too). A repeated key keeps
        /// its last value.
        /// </summary>
        internal static Dictionary<string, Val> ParseObject(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                int i = 0;
                SkipWs(json, ref i);
                if (i >= json.Length || json[i] != '{') return null;
                var d = new Dictionary<string, Val>(StringComparer.Ordinal);
                i++;
                SkipWs(json, ref i);
                if (json[i] == '}') { i++; }
                else
                {
                    while (true)
                    {
                        SkipWs(json, ref i);
                        if (json[i] != '"') return null;
                        string key = ReadString(json, ref i);
                        SkipWs(json, ref i);
                        if (json[i] != ':') return null;
                        i++;
                        SkipWs(json, ref i);
                        d[key] = ReadVal(json, ref i);
                        SkipWs(json, ref i);
                        if (json[i] == ',') { i++; continue; }
                        if (json[i] == '}') { i++; break; }
                        return null;
                    }
                }
                SkipWs(json, ref i);
                return i == json.Length ? d : null;
            }
            catch (FormatException) { return null; }
            catch (IndexOutOfRangeException) { return null; }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        /// <summary>The string member <paramref name="key"/>; null when absent or not a string.</summary>
        internal static string Str(Dictionary<string, Val> d, string key)
        {
            if (d == null || key == null || !d.TryGetValue(key, out var v) || v == null || v.Kind != 's') return null;
            return v.Text;
        }

        /// <summary>
        /// The whole-number member <paramref name="key"/>; null when absent, not a number, or not
        /// an integer that fits a long.
        /// </summary>
        internal static long? Int(Dictionary<string, Val> d, string key)
        {
            if (d == null || key == null || !d.TryGetValue(key, out var v) || v == null || v.Kind != 'n') return null;
            long n;
            if (long.TryParse(v.Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)) return n;
            return null;
        }

        /// <summary>The raw text of the object member <paramref name="key"/>; null when absent or not an object.</summary>
        internal static string Obj(Dictionary<string, Val> d, string key)
        {
            if (d == null || key == null || !d.TryGetValue(key, out var v) || v == null || v.Kind != 'o') return null;
            return v.Text;
        }

        private static Val ReadVal(string s, ref int i)
        {
            char c = s[i];
            if (c == '"') return new Val { Kind = 's', Text = ReadString(s, ref i) };
            if (c == '{' || c == '[')
            {
                int start = i;
                SkipComposite(s, ref i);
                return new Val { Kind = c == '{' ? 'o' : 'a', Text = s.Substring(start, i - start) };
            }
            if (Lit(s, ref i, "true")) return new Val { Kind = 'b', Text = "true" };
            if (Lit(s, ref i, "false")) return new Val { Kind = 'b', Text = "false" };
            if (Lit(s, ref i, "null")) return new Val { Kind = 'z', Text = "null" };
            return new Val { Kind = 'n', Text = ReadNumber(s, ref i) };
        }

        // Walks one object or array, checking its syntax, and leaves i just after it.
        private static void SkipComposite(string s, ref int i)
        {
            char open = s[i], close = open == '{' ? '}' : ']';
            i++;
            SkipWs(s, ref i);
            if (s[i] == close) { i++; return; }
            while (true)
            {
                SkipWs(s, ref i);
                if (open == '{')
                {
                    if (s[i] != '"') throw new FormatException("key");
                    ReadString(s, ref i);
                    SkipWs(s, ref i);
                    if (s[i] != ':') throw new FormatException(":");
                    i++;
                    SkipWs(s, ref i);
                }
                ReadVal(s, ref i);
                SkipWs(s, ref i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == close) { i++; return; }
                throw new FormatException("separator");
            }
        }

        private static bool Lit(string s, ref int i, string lit)
        {
            if (string.CompareOrdinal(s, i, lit, 0, lit.Length) != 0) return false;
            i += lit.Length;
            return true;
        }

        private static string ReadNumber(string s, ref int i)
        {
            int start = i;
            if (s[i] == '-') i++;
            if (i >= s.Length || !char.IsAsciiDigit(s[i])) throw new FormatException("number");
            while (i < s.Length && (char.IsAsciiDigit(s[i]) || s[i] == '.' || s[i] == 'e' || s[i] == 'E' || s[i] == '+' || s[i] == '-')) i++;
            string t = s.Substring(start, i - start);
            double d;
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) throw new FormatException("number");
            return t;
        }

        private static string ReadString(string s, ref int i)
        {
            i++; // opening quote
            var sb = new StringBuilder();
            while (true)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c < ' ') throw new FormatException("control character");
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: throw new FormatException("escape");
                }
            }
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
        }
    }
}

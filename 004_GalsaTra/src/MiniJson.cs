/*
 * The core's small JSON reader and writer. Parse turns text into Dictionary<string, object>,
 * List<object>, string, double, bool or null; the getters read one key of a parsed object and fall
 * back to a default when the key is absent or of another kind. Q writes a quoted JSON string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalsaTra
{
    internal static class MiniJson
    {
        /// <summary>Parses any JSON value; null when the text is not valid JSON.</summary>
        internal static object? Parse(string? json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                int i = 0;
                object? v = ReadValue(json, ref i);
                SkipWs(json, ref i);
                return i == json.Length ? v : null;
            }
            catch (FormatException) { return null; }
            catch (IndexOutOfRangeException) { return null; }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        /// <summary>Parses a JSON object; null when the text is not one.</summary>
        internal static Dictionary<string, object>? ParseObject(string? json) => Parse(json) as Dictionary<string, object>;

        internal static string Str(Dictionary<string, object>? d, string key)
        {
            if (d == null || !d.TryGetValue(key, out var o) || o == null) return "";
            if (o is string s) return s;
            if (o is double n) return n.ToString("R", CultureInfo.InvariantCulture);
            if (o is bool b) return b ? "true" : "false";
            return "";
        }

        internal static long Num(Dictionary<string, object>? d, string key, long def = 0)
        {
            if (d == null || !d.TryGetValue(key, out var o) || o == null) return def;
            if (o is double n) return (long)n;
            if (o is string s && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l)) return l;
            return def;
        }

        internal static Dictionary<string, object>? Obj(Dictionary<string, object>? d, string key)
            => d != null && d.TryGetValue(key, out var o) ? o as Dictionary<string, object> : null;

        internal static List<object>? Arr(Dictionary<string, object>? d, string key)
            => d != null && d.TryGetValue(key, out var o) ? o as List<object> : null;

        /// <summary>A JSON string literal, quotes included; null writes as "". The escaping is the
        /// executor client's.</summary>
        internal static string Q(string? s) => "\"" + AgentExecutorClient.Esc(s) + "\"";

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static object? ReadValue(string s, ref int i)
        {
            SkipWs(s, ref i);
            if (i >= s.Length) throw new FormatException();
            char c = s[i];
            if (c == '{') return ReadObject(s, ref i);
            if (c == '[') return ReadArray(s, ref i);
            if (c == '"') return ReadString(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (start == i) throw new FormatException();
            return double.Parse(s.AsSpan(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        private static Dictionary<string, object> ReadObject(string s, ref int i)
        {
            var d = new Dictionary<string, object>();
            i++;
            SkipWs(s, ref i);
            if (s[i] == '}') { i++; return d; }
            while (true)
            {
                SkipWs(s, ref i);
                if (s[i] != '"') throw new FormatException();
                string key = ReadString(s, ref i);
                SkipWs(s, ref i);
                if (s[i++] != ':') throw new FormatException();
                d[key] = ReadValue(s, ref i)!;
                SkipWs(s, ref i);
                char c = s[i++];
                if (c == '}') return d;
                if (c != ',') throw new FormatException();
            }
        }

        private static List<object> ReadArray(string s, ref int i)
        {
            var list = new List<object>();
            i++;
            SkipWs(s, ref i);
            if (s[i] == ']') { i++; return list; }
            while (true)
            {
                list.Add(ReadValue(s, ref i)!);
                SkipWs(s, ref i);
                char c = s[i++];
                if (c == ']') return list;
                if (c != ',') throw new FormatException();
            }
        }

        private static string ReadString(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (true)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)int.Parse(s.AsSpan(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); i += 4; break;
                    default: sb.Append(e); break;
                }
            }
        }

        /// <summary>
        /// The character that the four hex digits at s[at] stand for, as a \uXXXX escape writes it;
        /// false when fewer than four characters remain or they are not hex.
        /// </summary>
        internal static bool Hex4(string s, int at, out char c)
        {
            c = '\0';
            if (at + 4 > s.Length || !int.TryParse(s.AsSpan(at, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int v)) return false;
            c = (char)v;
            return true;
        }
    }
}

/*
 * Adjusts tool calls on their way to the local server and reshapes the answers on their way back,
 * working on raw JSON text and on the dictionaries and lists that MiniJson parses. Before a call
 * is sent, NormalizeIntegerArgs scans one JSON line and rewrites the integer arguments using
 * CanonicalInt, TooBigInt, IndexOfKey and ValueEnd, and EmptyIfMatchError refuses an empty
 * revision. A read_file line range is turned into a one-path read_many body by ReadFileSliceBody,
 * and the forwarded answer is turned back by ReadFileFromSlice. Other helpers build the answers
 * for a database read that got no answer, strip a continue_from cursor the server never received,
 * and replace an oversize answer with a saved-file summary whose head ToJson writes. The class
 * holds no mutable state other than one static int, so its methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    // Client-side adjustments of the MCP stdio bridge: integer arguments are normalized before they
    // are forwarded, a read_file line range is served through the read_many slice path, and an
    // oversize chat answer is replaced by a summary of the file it was saved to.
    internal static class AgentMcpDati
    {
        // The answer size the clients keep inline, in bytes of UTF-8.
        internal const int CLIENT_SAFE_BYTES = 45000;

        // Largest file that is read through the slice path (25 MB).
        internal const long SLICE_MAX_FILE_BYTES = 25 * 1024 * 1024;
        // Forward budget of a database read.
        internal const int DbReadForwardCapMs = 100 * 1000;
        // Added to the out_file note: the saved file's absolute path needs no cd.
        internal const string OutFileNoCdNote =
            " Use the absolute path above as it is: no cd into that folder is needed (a cd in your shell stays for your later commands, and GalsaTra never changes your working directory).";
        // How many entries of a list the chat head shows before it only counts the rest.
        internal const int NotFoundHeadMax = 20;
        // How many remote_path/local_path pairs the read_many hint spells out.
        internal const int ReadManyHintFiles = 10;

        // ---- integer-key normalization ------------------------------------------------------------
        // A JSON integer for an integer-typed key is left byte for byte. An integer-valued float
        // ("60000.0", "1e4") or a string whose whole trimmed content is such a number becomes the
        // canonical integer text. A value that is not a whole number, or does not fit in an int32,
        // is refused with an error that names the key and the value; nothing is sent then.

        // The JSON number shape with an optional fraction or exponent; double.TryParse alone would
        // also take forms a JSON validator refuses.
        private static readonly Regex NumRx = new Regex(@"^[+-]?[0-9]+(\.[0-9]+)?([eE][+-]?[0-9]+)?$");

        /// <summary>
        /// Returns the canonical int32 text of a JSON value, or null when the value is not a whole
        /// number inside the int32 range. Worked examples: "60000.0" gives "60000", "1e4" gives
        /// "10000", "\" 12 \"" gives "12", "012" gives "12", "-0" gives "0" and "1.5" gives null.
        /// </summary>
        internal static string CanonicalInt(string raw)
        {
            // A null input stays null, which NormalizeIntegerArgs then reports as not a whole
            // number.
            if (raw == null)
                return null;
            string t = raw.Trim();
            // A quoted value is unquoted first, then trimmed again.
            if (t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"')
                t = t.Substring(1, t.Length - 2).Trim();
            // The regex check runs before the parse so that forms such as "1,000", "0x10", ".5" or
            // "Infinity" are refused even if the parser could read them.
            if (!NumRx.IsMatch(t))
                return null;
            decimal v;
            // Parsing as decimal keeps the digits exact. A double would round a long value such as
            // 2147483647.0000001 to a whole number and let it through.
            if (!decimal.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return null;
            // Decimal equality ignores scale, so 60000.0 equals its truncation 60000. A value
            // outside the int32 range returns null here, and the caller uses TooBigInt to tell
            // this case apart from a fraction.
            if (v != decimal.Truncate(v) || v > int.MaxValue || v < int.MinValue)
                return null;
            // The cast to long is exact because the range was checked above, and the invariant
            // culture keeps the minus sign and the digits plain.
            return ((long)v).ToString(CultureInfo.InvariantCulture);
        }

        // Rewrites the integer keys of "params" -> "arguments" in one JSON line. Only keys at the
        // arguments object's own depth are looked at; nested values are skipped whole.
        internal static string NormalizeIntegerArgs(string tool, string line,
            Dictionary<string, HashSet<string>> intKeys, out string err)
        {
            // err is non-null only when the value is refused, and in that case the unchanged line
            // is returned. A caller must check err before it sends the line.
            err = null;
            HashSet<string> keys;
            // Nothing is done for a tool that has no integer keys, so every such call passes byte
            // for byte.
            if (line == null || intKeys == null || tool == null
                || !intKeys.TryGetValue(tool, out keys) || keys == null || keys.Count == 0)
                return line;
            // IndexOfKey returns the colon that follows "params", and "arguments" is searched from
            // that point on, so an "arguments" key that comes earlier in the line is never used.
            int p = IndexOfKey(line, "params", 0);
            if (p < 0)
                return line;
            int a = IndexOfKey(line, "arguments", p);
            if (a < 0)
                return line;
            // The scan begins at the first '{' after the arguments colon. An arguments value that
            // is not an object is left alone.
            int open = line.IndexOf('{', a);
            if (open < 0)
                return line;
            StringBuilder reb = new StringBuilder();
            int emitted = 0;      // line[0..emitted) has been copied into reb
            int depth = 0;        // depth 1 = a key of the arguments object itself; 2 and deeper = inside a value
            bool inStr = false, esc = false;
            string key = null;
            StringBuilder cur = new StringBuilder();
            // The scanner tracks string state and bracket depth itself. The key is the last string
            // that was closed, and a ',' or ':' that is not converted clears it.
            for (int i = open; i < line.Length; i++)
            {
                char c = line[i];
                // Inside a string every character, escaped ones included, goes into cur, so a key
                // that contains an escaped quote is compared without its backslash.
                if (inStr)
                {
                    if (esc)
                    {
                        cur.Append(c);
                        esc = false;
                        continue;
                    }
                    if (c == '\\')
                    {
                        esc = true;
                        continue;
                    }
                    if (c == '"')
                    {
                        inStr = false;
                        key = cur.ToString();
                        continue;
                    }
                    cur.Append(c);
                    continue;
                }
                if (c == '"')
                {
                    inStr = true;
                    cur.Length = 0;
                    continue;
                }
                // Opening a nested object or array clears the key, so a key at depth 2 or deeper
                // never reaches the conversion below.
                if (c == '{' || c == '[')
                {
                    depth++;
                    key = null;
                    continue;
                }
                // The closing brace that brings the depth back to 0 belongs to the arguments
                // object itself, and anything after it, such as an "id", is never looked at.
                if (c == '}' || c == ']')
                {
                    depth--;
                    key = null;
                    if (depth == 0)
                        break;     // whole arguments object read
                    continue;
                }
                // Conversion needs all four conditions: this is the colon, it is at the arguments
                // object's own depth, a key was just read, and that key is one of the tool's
                // integer keys.
                if (c != ':' || depth != 1 || key == null || !keys.Contains(key))
                {
                    if (c == ',' || c == ':')
                        key = null;
                    continue;
                }
                // The value of an integer key: convert it.
                int vs = i + 1;
                while (vs < line.Length && char.IsWhiteSpace(line[vs]))
                    vs++;
                // ValueEnd covers a quoted value with its escapes, a bracketed value or a bare
                // word. For `"timeout": "60000.0", ...` the value is the quoted text including its
                // quotes.
                int ve = ValueEnd(line, vs);
                // An empty value, for example at the very end of a cut line, is passed over
                // without any error.
                if (ve <= vs)
                {
                    key = null;
                    continue;
                }
                string val = line.Substring(vs, ve - vs);
                // A JSON null is sent unchanged, so the server can handle it as the argument being
                // left out.
                if (val != "null")
                {
                    string canon = CanonicalInt(val);
                    // A whole number outside the int32 range gets its own message. TooBigInt
                    // re-checks it because CanonicalInt returns null for both cases. For example
                    // "3000000000" reaches this branch, while "1.5" reaches the next one.
                    if (canon == null && TooBigInt(val))
                    {
                        // a whole number that does not fit an int32: refused, nothing is sent
                        err = tool + ": '" + key + "' is too large (got " + (val.Length > 40 ? val.Substring(0, 40) + "..." : val)
                            + "): the largest accepted is 2147483647. Nothing was sent.";
                        return line;
                    }
                    // Both error texts cut the echoed value to 40 characters so that a huge
                    // argument cannot bloat the message.
                    if (canon == null)
                    {
                        // not a whole number: refused, so it is never silently replaced by a default
                        err = tool + ": '" + key + "' must be a whole number, e.g. 12000 (got " + (val.Length > 40 ? val.Substring(0, 40) + "..." : val)
                            + "). A number written 12000.0 or as the string \"12000\" is accepted too (since 13.2.49.81). Nothing was sent.";
                        return line;
                    }
                    // Only a changed value is rewritten. The text between the last cut and the
                    // value is copied, then the canonical form is added, so a quoted "12000" goes
                    // out as the bare number 12000.
                    if (canon != val)
                    {
                        reb.Append(line, emitted, vs - emitted).Append(canon);
                        emitted = ve;
                    }
                }
                // The loop jumps past the value, so quotes and brackets inside it never touch
                // inStr, depth or key.
                i = ve - 1;     // the value is read; no colon inside it matters
                key = null;
            }
            // emitted grows above 0 on the first rewrite because a value always starts after the
            // arguments brace, so 0 means that nothing was changed.
            if (emitted == 0)
                return line;    // nothing to convert: the line goes out byte for byte
            // The tail after the last rewritten value, including the rest of the line after the
            // arguments object, is copied unchanged.
            reb.Append(line, emitted, line.Length - emitted);
            return reb.ToString();
        }

        // Refuses a call whose if_match is an empty string: it is not a revision. if_match null,
        // "absent" and any concrete hash pass.
        const string ERR_IF_MATCH_EMPTY_MARK = "ERR_IF_MATCH_EMPTY";

        /// <summary>
        /// Returns a ready error answer, or null when the call may go on. The quick substring test
        /// avoids running the regex on calls that never mention if_match.
        /// </summary>
        internal static string EmptyIfMatchError(string tool, string args)
        {
            if (string.IsNullOrEmpty(args) || args.IndexOf("\"if_match\"", StringComparison.Ordinal) < 0)
                return null;
            // The regex matches an if_match whose string holds nothing or only whitespace, such as
            // "if_match": "  ". It looks anywhere in the arguments text, not only at the top
            // level.
            if (!Regex.Match(args, "\"if_match\"\\s*:\\s*\"\\s*\"").Success)
                return null;
            return "{\"ok\":false,\"code\":\"" + ERR_IF_MATCH_EMPTY_MARK + "\",\"message\":" + MiniJson.Q(tool
                + ": an if_match is an EMPTY string, which is not a revision - nothing was sent. An empty or null"
                + " sha256 from stat / stat_many means the file was NOT hashed (over 2 MB, or the download failed:"
                + " see sha256_reason). Get the real hash with stat_many want_sha256:true (up to 100 MB) or the"
                + " file_sha256 of a read; pass \"absent\" for a file that must not exist yet; or leave if_match out"
                + " to rely on what your session already read.") + "}";
        }

        /// <summary>
        /// Uses the same unquoting and number shape as CanonicalInt. A value that is not a number
        /// returns false, so it is reported as "must be a whole number" instead of "too large".
        /// </summary>
        private static bool TooBigInt(string raw)
        {
            string t = (raw ?? "").Trim();
            if (t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"')
                t = t.Substring(1, t.Length - 2).Trim();
            if (!NumRx.IsMatch(t))
                return false;
            decimal v;
            // With NumberStyles.Float the decimal parse fails for an exponent beyond the decimal
            // range, such as "1e30". The shape was already checked, so that failure can only mean
            // the number is too large.
            if (!decimal.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return true;     // an exponent the decimal range refused: larger than any int32
            // "2.5e10" is whole and larger than int.MaxValue, so it returns true. "1e-5" is not
            // whole, so it returns false.
            return v == decimal.Truncate(v) && (v > int.MaxValue || v < int.MinValue);
        }
        /// <summary>
        /// Finds "key" followed, after optional whitespace, by a colon, and returns the index of
        /// that colon. A match that is not followed by a colon, such as a string value "params", is
        /// skipped by searching again from the next character.
        /// </summary>
        private static int IndexOfKey(string s, string key, int from)
        {
            int i = s.IndexOf("\"" + key + "\"", from, StringComparison.Ordinal);
            if (i < 0)
                return -1;
            // j points just past the closing quote: the start index, plus the key length, plus the
            // two quote characters.
            int j = i + key.Length + 2;
            while (j < s.Length && char.IsWhiteSpace(s[j]))
                j++;
            if (j >= s.Length || s[j] != ':')
                return IndexOfKey(s, key, i + 1);
            return j;
        }

        // The end of the JSON value starting at i: a string with its escapes, a bracketed value,
        // or a bare word up to the next separator.
        private static int ValueEnd(string s, int i)
        {
            // At or past the end of the text the end equals the start, which the caller treats as
            // an empty value.
            if (i >= s.Length)
                return i;
            int j;

            // A string ends after its closing quote, and an escaped quote does not end it. An
            // unterminated string runs to the end of the text.
            if (s[i] == '"')
            {
                bool esc = false;
                for (j = i + 1; j < s.Length; j++)
                {
                    if (esc)
                    {
                        esc = false;
                        continue;
                    }
                    if (s[j] == '\\')
                    {
                        esc = true;
                        continue;
                    }
                    if (s[j] == '"')
                        return j + 1;
                }
                return s.Length;
            }
            // Depth counting skips brackets inside strings, so the value {"a":"}"} ends after its
            // own closing brace and not inside the string.
            if (s[i] == '{' || s[i] == '[')
            {
                int depth = 0;
                bool inStr = false, esc = false;
                for (j = i; j < s.Length; j++)
                {
                    char c = s[j];
                    if (inStr)
                    {
                        if (esc)
                            esc = false;
                        else if (c == '\\')
                            esc = true;
                        else if (c == '"')
                            inStr = false;
                        continue;
                    }
                    if (c == '"')
                        inStr = true;
                    else if (c == '{' || c == '[')
                        depth++;
                    else if ((c == '}' || c == ']') && --depth == 0)
                        return j + 1;
                }
                return s.Length;
            }
            // A bare word such as 60000.0, true or null ends before a comma, a closing bracket or
            // whitespace.
            for (j = i; j < s.Length; j++)
            {
                char c = s[j];
                if (c == ',' || c == '}' || c == ']' || char.IsWhiteSpace(c))
                    break;
            }
            return j;
        }

        // The read_many request body for one line range of one file.
        internal static string ReadFileSliceBody(string gid, string pn, string path, int startLine,
            int endLine, int maxLineLen, bool noSha = false)
        {
            StringBuilder b = new StringBuilder("{");
            // want_sha256 is written first only when noSha is set. Otherwise the key is left out.
            if (noSha)
                b.Append("\"want_sha256\":false,");
            if (!string.IsNullOrEmpty(gid))
                b.Append("\"grant_id\":").Append(MiniJson.Q(gid)).Append(",");
            if (!string.IsNullOrEmpty(pn))
                b.Append("\"project_id\":").Append(MiniJson.Q(pn)).Append(",");
            // The slice_mode "lf" written here is checked again in the answer: an answer that does
            // not report "lf" is sent back to the caller as not fitting. A maxLineLen of 0 or less
            // falls back to 20000.
            b.Append("\"encoding\":\"utf8\",\"slice_mode\":\"lf\",\"max_total_inline_bytes\":400000").Append(",\"max_line_len\":")
                .Append(maxLineLen > 0 ? maxLineLen : 20000);
            b.Append(",\"paths\":[{\"path\":").Append(MiniJson.Q(path));
            // A negative line number leaves that end of the range out of the request.
            if (startLine >= 0)
                b.Append(",\"start_line\":").Append(startLine);
            if (endLine >= 0)
                b.Append(",\"end_line\":").Append(endLine);
            b.Append("}]}");
            return b.ToString();
        }

        // Converts the forwarded read_many answer for one path into a read_file answer. ok=false
        // leaves the forwarded answer as it is; indietro=true tells the caller that the file does
        // not fit the slice path and must be read another way.
        internal static string ReadFileFromSlice(string fwd, string path, out bool ok)
        {
            // Convenience overload for a caller that does not need to know whether the slice path
            // should be abandoned.
            bool indietro;
            return ReadFileFromSlice(fwd, path, out ok, out indietro);
        }
        /// <summary>
        /// ok is true only when a read_file answer was built. A server error turned into an error
        /// answer also leaves ok false, and indietro separates the case where the file must be read
        /// another way from the case where the answer is final.
        /// </summary>
        internal static string ReadFileFromSlice(string fwd, string path, out bool ok, out bool indietro)
        {
            ok = false;
            indietro = false;
            // An answer that cannot be parsed is returned as it came.
            Dictionary<string, object> root = MiniJson.ParseObject(fwd ?? "");
            if (root == null)
                return fwd;
            // The result list is taken from "data" when the answer wraps its payload there, and
            // from the top level otherwise.
            Dictionary<string, object> dd = MiniJson.Obj(root, "data") ?? root;
            List<object> rs = MiniJson.Arr(dd, "results");
            Dictionary<string, object> r = rs != null && rs.Count > 0
                ? rs[0] as Dictionary<string, object>
                : null;
            // An answer with no path result is explained as a time-out only when it carries a
            // non-empty continue_from.
            if (r == null)
            {
                // no path result at all: the time budget ran out (continue_from), or an unknown answer shape
                if (MiniJson.Str(dd, "continue_from") != "")
                    return "{\"ok\":false,\"code\":\"ERR_SERVER_TIME\",\"message\":" + MiniJson.Q(
                        "read_file " + path + ": the GalsaTra server ran out of its request time before reading this"
                        + " file. Nothing to undo (a read); retry once.") + "}";
                return fwd;
            }
            object okv;
            bool serverOk = r.TryGetValue("ok", out okv) && okv is bool && (bool)okv;
            string se = MiniJson.Str(r, "error");
            object hs;
            bool hashSkipped = r.TryGetValue("hash_skipped", out hs) && hs is bool && (bool)hs;
            // Falls back when the server skipped the file or found it too large, when a hashed
            // file is over SLICE_MAX_FILE_BYTES (26214400 bytes), when a successful result has no
            // text content, or when the answer does not confirm the lf slicing that line numbers
            // depend on.
            if (!serverOk && (se == "too_large" || se.StartsWith("skipped_", StringComparison.Ordinal))
                || !hashSkipped && MiniJson.Num(r, "file_size", 0) > SLICE_MAX_FILE_BYTES
                || serverOk && !r.ContainsKey("content") || MiniJson.Str(dd, "slice_mode") != "lf")
            {
                indietro = true;         // the file does not fit the slice path
                return fwd;
            }
            // A failed read becomes an error answer: "not_found" maps to ERR_FTP_RETR and every
            // other error maps to ERR_READ. The server hint is appended after " - " when one is
            // present.
            if (!serverOk)
                return "{\"ok\":false,\"code\":" + MiniJson.Q(se == "not_found" ? "ERR_FTP_RETR" : "ERR_READ") + ",\"message\":"
                    + MiniJson.Q("read_file " + path + ": " + (se == "" ? "not read" : se) + (MiniJson.Str(r, "hint") != "" ? " - " + MiniJson.Str(r, "hint") : ""))
                    + ",\"data\":{\"path\":" + MiniJson.Q(path) + ",\"error\":" + MiniJson.Q(se) + "}}";
            // The applied range comes from the server, and each number defaults to 0 when it is
            // missing.
            Dictionary<string, object> ra = MiniJson.Obj(r, "range_applied");
            long sl = MiniJson.Num(ra, "start_line", 0), el = MiniJson.Num(ra, "end_line", 0), tl = MiniJson.Num(ra, "total_lines", 0);
            Dictionary<string, object> hd = MiniJson.Obj(r, "head_read");
            string text = MiniJson.Str(r, "content");
            bool coo = r.ContainsKey("content_omitted");
            StringBuilder o = new StringBuilder("{\"ok\":true,\"data\":{\"op\":\"RETR\",\"path\":").Append(MiniJson.Q(path));
            o.Append(",\"served_via\":\"read_many slices (since 13.2.49.81 a read_file line range takes the read_many path, with the request time budget)\"");
            // size falls back to the length of the text when the server sent none, while
            // total_size and file_size default to -1.
            o.Append(",\"size\":").Append(MiniJson.Num(r, "size", text.Length));
            o.Append(",\"total_size\":").Append(MiniJson.Num(r, "file_size", -1));
            o.Append(",\"total_lines\":").Append(tl);
            // For sl 10, el 20 and tl 100, truncated, has_more_before and has_more_after are all
            // true and the range note says "next: start_line 21". For sl 1 and el equal to tl, all
            // three are false.
            o.Append(",\"truncated\":").Append(sl > 1 || el < tl ? "true" : "false");
            o.Append(",\"lines_truncated\":").Append(MiniJson.Num(r, "lines_truncated", 0));      // lines longer than max_line_len were cut
            o.Append(",\"is_range\":true,\"has_more_before\":").Append(sl > 1 ? "true" : "false");
            o.Append(",\"has_more_after\":").Append(el < tl ? "true" : "false");
            // When the server names no encoding, "base64" is reported.
            o.Append(",\"encoding\":").Append(MiniJson.Q(MiniJson.Str(r, "encoding") != "" ? MiniJson.Str(r, "encoding") : "base64"));
            if (coo)
                o.Append(",\"content_omitted\":true,\"hint\":").Append(MiniJson.Q(MiniJson.Str(r, "hint")));
            else if (r.ContainsKey("content"))
                o.Append(",\"content\":").Append(MiniJson.Q(text));
            else
                o.Append(",\"content_b64\":").Append(MiniJson.Q(MiniJson.Str(r, "content_b64")));
            // sha256 is always empty here. The hash of the whole file is in file_sha256, which is
            // null when hashing was skipped.
            o.Append(",\"sha256\":\"\"");
            o.Append(",\"file_sha256\":").Append(hashSkipped ? "null" : MiniJson.Q(MiniJson.Str(r, "file_sha256")));
            o.Append(",\"file_size\":").Append(MiniJson.Num(r, "file_size", -1));
            if (hashSkipped)
            {
                o.Append(",\"hash_skipped\":true,\"hash_skipped_reason\":").Append(MiniJson.Q(MiniJson.Str(r, "hash_skipped_reason")));
                if (hd != null)
                    o.Append(",\"head_read\":").Append(JsonOf(hd));
            }
            o.Append(",\"offset\":0,\"start_line\":").Append(sl).Append(",\"end_line\":").Append(el);
            if (MiniJson.Num(r, "lines_truncated", 0) > 0)
                o.Append(",\"note_lines_cut\":").Append(MiniJson.Q("lines over the max_line_len (default 20000 chars) were cut, marked in place:"
                    + " file_sha256 still describes the REAL file."));
            o.Append(",\"range_note\":").Append(MiniJson.Q("truncated:true here just means this is your REQUESTED slice,"
                + " not the whole file - it is NOT an error." + (el < tl ? " More follows (next: start_line " + (el + 1) + ")." : "")));
            if (MiniJson.Str(r, "range_note") != "")
                o.Append(",\"range_past_end\":").Append(MiniJson.Q(MiniJson.Str(r, "range_note")));
            // The session observation and the if_match to write with are forwarded from the server;
            // a hash-skipped read is never a baseline.
            string so = MiniJson.Str(r, "session_observation"), ifw = MiniJson.Str(r, "if_match_for_write");
            // A server that sends no if_match_for_write gets the file hash as the write revision,
            // but only when the file was hashed.
            if (ifw == "" && !hashSkipped)
                ifw = MiniJson.Str(r, "file_sha256");
            if (ifw != "" && !hashSkipped)
                o.Append(",\"if_match_for_write\":").Append(MiniJson.Q(ifw));
            // IndexOf(...) != 0 means that the text does not start with "not_recorded". A
            // hash-skipped read is always reported as not recorded, and a server text that already
            // says so is kept.
            if (hashSkipped && so.IndexOf("not_recorded", StringComparison.Ordinal) != 0)
                so = "not_recorded: a head read without the file hash (want_sha256:false) is never a"
                    + " baseline - read the whole file, or pass if_match from stat_many want_sha256,"
                    + " before you write it";
            // An empty observation from the server is filled with a default "not_recorded"
            // explanation.
            if (so == "")
                so = "not_recorded: partial or shortened read - pass its file_sha256 as if_match, or read"
                    + " the whole file (or stat_many want_sha256) before overwriting it";
            o.Append(",\"session_observation\":").Append(MiniJson.Q(so));
            // The same verdict as a bool plus a reason: forwarded when the server sent it, derived
            // from the session observation otherwise.
            bool baselineRecorded;
            object brv;
            bool haveBr = r.TryGetValue("baseline_recorded", out brv) && brv is bool;
            // Without a server flag the verdict comes from the observation text. "not_recorded..."
            // does not start with "recorded", so it counts as false.
            baselineRecorded = haveBr ? (bool)brv : so.StartsWith("recorded", StringComparison.Ordinal);
            string reason = MiniJson.Str(r, "baseline_reason");
            // The default reason depends on whether the observation reports that there was no live
            // session.
            if (!baselineRecorded && reason == "")
                reason = so.StartsWith("not_recorded: no live GalsaTra session", StringComparison.Ordinal)
                    ? "no live GalsaTra session on this request (read with your grant_id): pass if_match = if_match_for_write when you write"
                    : "this GalsaTra server does not record a baseline for this read (partial or shortened): pass if_match = if_match_for_write when you write";
            o.Append(",\"baseline_recorded\":").Append(baselineRecorded ? "true" : "false");
            if (!baselineRecorded)
                o.Append(",\"baseline_reason\":").Append(MiniJson.Q(reason));
            object cub;
            // changed_under_you is read from the answer's data object, not from the path result,
            // and it is copied only when it is an object.
            if (dd.TryGetValue("changed_under_you", out cub) && cub is Dictionary<string, object>)
                o.Append(",\"changed_under_you\":").Append(JsonOf(cub));
            o.Append("}}");
            ok = true;
            return o.ToString();
        }

        // When a cursor was sent but the server did not confirm receiving it, the stale
        // continue_from is removed from the answer and a note says the cursor was not delivered.
        internal static string CursorNotDelivered(string fwd, string sent)
        {
            // Nothing changes when no cursor was sent or the answer is empty.
            if (string.IsNullOrEmpty(sent) || string.IsNullOrEmpty(fwd))
                return fwd;
            // The server confirms that it received the cursor with this exact compact text. When
            // the text is present, the answer is left alone.
            if (fwd.IndexOf("\"continue_from_received\":true", StringComparison.Ordinal) >= 0)
                return fwd;
            // Removes every continue_from whose value starts with "c81.", together with one
            // trailing comma.
            string alive = Regex.Replace(fwd, "\"continue_from\":\"c81\\.[A-Za-z0-9_\\-]*\",?", "\u0001");
            // Removing a last key leaves a comma before '}', and that comma is removed here as
            // well.
            alive = Regex.Replace(alive, ",\\s*\u0001\\s*}", "}").Replace("\u0001", "");
            int braceL = alive.IndexOf('{');
            if (braceL < 0)
                return alive;
            // The note is inserted as the first key of the first object. The comma placed after it
            // keeps the JSON valid whenever that object still has other keys.
            return alive.Substring(0, braceL + 1) + "\"continue_from_not_delivered\":" + MiniJson.Q(
                "You sent continue_from, but it did not reach the GalsaTra server (the GalsaTra app on this PC is older than"
                + " this MCP server and drops it), so this answer started AGAIN from the beginning. Do NOT call again with"
                + " continue_from: it would go round in circles. Restart GalsaTra (tray icon > Exit, then open it) so both are"
                + " the same version, or narrow the paths.") + "," + alive.Substring(braceL + 1);
        }

        // The forward cap of a db_query: its query timeout (at most 25 s, 20 s by default) plus 45 s.
        internal static int DbQueryForwardCapMs(int queryTimeoutS)
        {
            // Worked values: a query timeout of 10 s gives 55000 ms, 60 s is capped at 25 s and
            // gives 70000 ms, and 0 or a negative value falls back to 20 s and gives 65000 ms.
            return ((queryTimeoutS > 0 ? Math.Min(25, queryTimeoutS) : 20) + 45) * 1000;
        }
        // The op of a read-only database bridge call, or null.
        internal static string DbReadOp(string path, string body)
        {
            // Only the database bridge path is considered, and the op is read from the top level
            // of the body.
            if (path != "/mcp/bridge/db")
                return null;
            string op = AgentControlBridge.TopLevelStr(body ?? "", "op");
            // Only an op that RemoteApi.IsReadOnlyDbOp accepts is returned, so a write is never
            // given the retryable answers below.
            if (!RemoteApi.IsReadOnlyDbOp(op))
                return null;
            return op;
        }
        // The answer for a database read that got no answer: either the wait ran out (st null or
        // Timeout) or the connection closed before the answer.
        internal static string DbReadNoAnswer(string path, string body, int waitedS, WebExceptionStatus? st)
        {
            // null tells the caller that this call is not a database read, so the caller must
            // handle the missing answer itself.
            string op = DbReadOp(path, body);
            if (op == null)
                return null;
            // A missing status counts as a wait that ran out. Any other status means the
            // connection closed first, and that status is named in the message.
            bool windowExpired = st == null || st.Value == WebExceptionStatus.Timeout;
            // A QUERY whose wait ran out gets the db_query answer that explains the
            // query_timeout_s + 45 s budget.
            if (op == "QUERY" && windowExpired)
                return DbQueryNoAnswerJson(waitedS);
            string code = op == "QUERY" ? "ERR_QUERY_NO_ANSWER" : "ERR_DB_NO_ANSWER";
            string what = windowExpired
                ? "GalsaTra on this PC took the call but gave no answer within " + waitedS + " s, so the wait was ended here."
                  + " Normally this takes seconds: GalsaTra may still be starting or signing in (right after the PC or the"
                  + " app restarted), or its cloud or the project's MySQL is not answering."
                : "the connection to GalsaTra on this PC closed after " + waitedS + " s, before the answer (" + st
                  + "): GalsaTra is probably restarting (an update, or a person closed it).";
            // Every answer from this method is marked retryable and carries the number of seconds
            // waited.
            return "{\"ok\":false,\"code\":\"" + code + "\",\"error\":\"" + code + "\",\"op\":" + MiniJson.Q(op)
                + ",\"retryable\":true,\"waited_s\":" + waitedS + ","
                + "\"message\":" + MiniJson.Q("Database read (" + op + "): " + what + " It is a READ: nothing to undo. Retry once in a" +
                " few seconds; if it repeats, db_connections with probe:true says which connection answers, and if that gets no" +
                " answer either a person must restart GalsaTra (tray icon > Exit, then open it).") + "}";
        }
        // The answer for a db_query whose wait ran out.
        internal static string DbQueryNoAnswerJson(int waitedS)
        {
            return "{\"ok\":false,\"code\":\"ERR_QUERY_NO_ANSWER\",\"error\":\"ERR_QUERY_NO_ANSWER\",\"retryable\":true,"
                + "\"message\":" + MiniJson.Q("db_query: no answer within " + waitedS + " s (query_timeout_s + 45 s for the trip,"
                + " the gateway and the result), so GalsaTra stopped waiting instead of hanging until your client's"
                + " limit. It is a READ: nothing to undo. Narrow it (WHERE, LIMIT; check with db_tables that every JOINed"
                + " table exists) or retry once; db_connections with probe:true says whether the connection answers.") + "}";
        }

        // --- out_file spill for oversize chat answers ---
        // The tools whose answers may be saved to a file.
        internal static readonly string[] OutFileTools = new string[] {
            "read_file", "read_many", "stat_many", "grep_files", "project_memory",
            "download_path", "fetch_url", "recent_changes", "get_planning", "db_query",
            "upload_path", "list_dir", "read_error_log"};

        internal static int DbReadCapMsForTest = 0;

        // What the agent gets instead of an oversize answer: the path and checksum of the file that
        // holds the whole answer, and a head with its first fields. firstKeys are shown first, in
        // their order, before HeadKeys.
        internal static string OutFileSummary(string fwd, string abs, int bytes, string sha, bool asked, string lifetime)
        {
            // Same as the full overload, with no keys put before HeadKeys.
            return OutFileSummary(fwd, abs, bytes, sha, asked, lifetime, null);
        }

        internal static string OutFileSummary(string fwd, string abs, int bytes, string sha,
            bool asked, string lifetime, string[] firstKeys)
        {
            Dictionary<string, object> root = MiniJson.ParseObject(fwd ?? "");
            // The head reads the fields of "data" when the answer wraps its payload there, and of
            // the top level otherwise. An answer that cannot be parsed gets no head at all.
            Dictionary<string, object> o = root == null ? null : (MiniJson.Obj(root, "data") ?? root);
            StringBuilder b = new StringBuilder("{\"ok\":true,\"saved_to_file\":true").Append(",\"out_file\":").Append(MiniJson.Q(abs));
            b.Append(",\"out_file_bytes\":").Append(bytes).Append(",\"out_file_sha256\":").Append(MiniJson.Q(sha ?? ""));
            b.Append(",\"out_file_note\":").Append(MiniJson.Q((asked
                ? "out_file:true: the WHOLE answer is in the file above (JSON, exactly as it would have come here). "
                : "This answer was " + bytes + " bytes, more than your client shows (~" + CLIENT_SAFE_BYTES
                + "), so GalsaTra saved the WHOLE answer in the file above (JSON, exactly as it would have come here) BEFORE your client"
                + " could refuse it. ")
                + "Read it with your own file tools; only its first fields are repeated below (a long note only by its key in the file),"
                + " and head.file_shape says where the data are in the file and with which keys (since 13.2.49.95)."
                + OutFileNoCdNote
                + (lifetime != null ? " " + lifetime : "")));
            if (o != null)
            {
                b.Append(",\"head\":{");
                bool first = true;
                // The prefix passed to AgentMcpCtx.HeadValue is "data." exactly when the fields
                // come from the data wrapper.
                string pf = root != null && MiniJson.Obj(root, "data") != null ? "data." : "";
                // The head order is firstKeys first, then every HeadKeys entry not yet listed.
                // Duplicates are dropped, so each key appears once.
                List<string> headKeys = new List<string>();
                if (firstKeys != null)
                    headKeys.AddRange(firstKeys);
                foreach (string k in HeadKeys)
                    if (!headKeys.Contains(k))
                        headKeys.Add(k);
                foreach (string k in headKeys)
                {
                    object v;
                    if (!o.TryGetValue(k, out v))
                        continue;
                    v = AgentMcpCtx.HeadValue(k, v, pf);
                    // If writing a value fails, the key is still shown, with an empty string as
                    // its value.
                    string js = MiniJson.Q("");
                    // A warnings list is cut to 3 entries and every other list to
                    // NotFoundHeadMax. Because ToJson passes the cap down, lists nested inside a
                    // value are cut in the same way.
                    try { js = ToJson(v, k == "warnings" ? 3 : (k == "not_found_paths" ? NotFoundHeadMax : NotFoundHeadMax)); }
                    catch { }
                    if (!first)
                        b.Append(",");
                    first = false;
                    b.Append(MiniJson.Q(k)).Append(":").Append(js);
                    // a trimmed list says how many were cut
                    List<object> nfp = k == "not_found_paths" ? v as List<object> : null;
                    // For 27 not-found paths the head shows 20 of them and
                    // "not_found_paths_more":7.
                    if (nfp != null && nfp.Count > NotFoundHeadMax)
                        b.Append(",\"not_found_paths_more\":").Append(nfp.Count - NotFoundHeadMax);
                }
                // The head gives only the length of results, so a large list never comes back into
                // the chat.
                List<object> rs = MiniJson.Arr(o, "results");
                if (rs != null)
                {
                    if (!first)
                        b.Append(",");
                    // the head only counts the results; the file holds all of them
                    b.Append("\"results_count\":").Append(rs.Count);
                    first = false;
                }
                // Where the data are in the file and with which keys. A failure here must never
                // cost the chat its answer.
                try
                {
                    // The file shape is built from the whole parsed answer, not only from its data
                    // part. Both the shape and the try around it leave out file_shape when it is
                    // empty or when building it fails.
                    Dictionary<string, object> shape = AgentMcpCtx.FileShape(root);
                    if (shape != null && shape.Count > 0)
                    {
                        if (!first)
                            b.Append(",");
                        b.Append("\"file_shape\":").Append(ToJson(shape, 100));
                    }
                }
                catch { }
                b.Append("}");
            }
            return b.Append("}").ToString();
        }

        /// <summary>
        /// Writes a whole value with lists cut at 1000 entries, which is used for objects copied
        /// into a read_file answer.
        /// </summary>
        internal static string JsonOf(object v)
        {
            return ToJson(v, 1000);
        }

        // Writes a parsed JSON value back as JSON; lists are cut after maxItems entries.
        private static string ToJson(object v, int maxItems)
        {
            // Supports null, string, bool, double, List<object> and Dictionary<string, object>.
            // Any other type is written as its quoted ToString text.
            if (v == null)
                return "null";
            if (v is string)
                return MiniJson.Q((string)v);
            if (v is bool)
                return (bool)v ? "true" : "false";
            if (v is double)
            {
                double d = (double)v;
                // An integer-valued double below 1e15 in size is written without a fraction, so
                // 42.0 becomes 42. Other doubles use the round-trip "R" format, so 0.5 stays 0.5.
                if (d == Math.Floor(d) && Math.Abs(d) < 1e15)
                    return ((long)d).ToString(CultureInfo.InvariantCulture);
                return d.ToString("R", CultureInfo.InvariantCulture);
            }
            List<object> list = v as List<object>;
            if (list != null)
            {
                StringBuilder b = new StringBuilder("[");
                // Entries after maxItems are dropped without a marker. The caller adds counts such
                // as not_found_paths_more when the reader needs them.
                for (int i = 0; i < list.Count && i < maxItems; i++)
                {
                    if (i > 0)
                        b.Append(",");
                    b.Append(ToJson(list[i], maxItems));
                }
                return b.Append("]").ToString();
            }
            Dictionary<string, object> obj = v as Dictionary<string, object>;
            if (obj != null)
            {
                StringBuilder b = new StringBuilder("{");
                bool first = true;
                // Keys are written in the dictionary's enumeration order.
                foreach (KeyValuePair<string, object> kv in obj)
                {
                    if (!first)
                        b.Append(",");
                    first = false;
                    b.Append(MiniJson.Q(kv.Key)).Append(":").Append(ToJson(kv.Value, maxItems));
                }
                return b.Append("}").ToString();
            }
            return MiniJson.Q(v.ToString());
        }

        // The data keys the chat head shows, in this order.
        static readonly string[] HeadKeys = new string[] { "op", "limits", "truncated", "not_checked",
            "not_checked_first", "not_checked_by_reason", "continue_from", "continue_hint", "complete",
            "over_cap", "files_scanned", "files_scanned_total", "total_matches", "total_matches_total",
            "files_with_matches", "counts_by_folder", "statted", "total", "not_found", "not_found_paths",
            "errors", "missing", "fetched", "total_bytes", "size", "total_size", "total_lines", "file_sha256",
            "sha256", "partial", "partial_reasons", "warnings", "name", "matched", "next_offset", "row_count", "db",
            "db_time_zone", "cells_truncated" };

        // The head keys of a download answer.
        internal static readonly string[] DownloadHeadKeys = new string[] { "saved", "requested",
            "not_saved_count", "saved_to_folder", "saved_to", "deleted_at_session_end", "saved_to_note",
            "folder_info", "auto_continued", "replaced_local_count", "redacted_count", "not_saved",
            "not_saved_local", "note" };
        // The head keys of an upload answer.
        internal static readonly string[] UploadHeadKeys = new string[] { "written", "skipped", "deferred",
            "failed", "total", "complete", "target_folder", "outside_planned_paths_files",
            "outside_planned_paths_note", "aborted", "all_or_nothing", "stage", "results_summary",
            "retry_paths", "continued_after_time_budget", "failed_path", "failed_error", "rolled_back",
            "rollback_failed", "folders_removed", "folders_left", "note" };

        // The head keys of a fetch_url answer.
        internal static readonly string[] FetchHeadKeys = new string[] { "url", "final_url", "status",
            "content_type", "body_bytes", "body_bytes_returned", "body_sha256", "find", "extract" };

        // The hint for a saved fetch_url answer that carries a body.
        internal static string FetchHint(string fwd)
        {
            // Returns null when the answer cannot be parsed or has no non-empty body, so that no
            // hint is added.
            Dictionary<string, object> root = MiniJson.ParseObject(fwd ?? "");
            Dictionary<string, object> o = root == null ? null : (MiniJson.Obj(root, "data") ?? root);
            if (o == null || MiniJson.Str(o, "body") == "")
                return null;
            return "The page is long: its text is in data.body of the saved file. To CHECK it you do not need the body: the same fetch_url"
                + " with find:\"<text>\" and headers_only:true searches the WHOLE page on the server and returns only the result here; a small"
                + " max_bytes (e.g. 4000) returns only its beginning.";
        }

        // The hint for a saved read_many answer: a ready download_path call for the paths that
        // were read, and a count of the files whose content was omitted.
        internal static string ReadManyHint(string fwd, string who)
        {
            // Returns null when the answer has no results list or no successful paths, so that no
            // hint is added.
            Dictionary<string, object> root = MiniJson.ParseObject(fwd ?? "");
            Dictionary<string, object> o = root == null ? null : (MiniJson.Obj(root, "data") ?? root);
            List<object> rs = o == null ? null : MiniJson.Arr(o, "results");
            if (rs == null)
                return null;
            List<string> ps = new List<string>();
            int omitted = 0;
            foreach (object x in rs)
            {
                Dictionary<string, object> r = x as Dictionary<string, object>;
                object okv;
                // Only results with "ok":true are counted and listed, which means failed paths
                // never end up in the suggested download call.
                if (r == null || !(r.TryGetValue("ok", out okv) && okv is bool && (bool)okv))
                    continue;
                if (r.TryGetValue("content_omitted", out okv) && okv is bool && (bool)okv)
                    omitted++;
                // Paths are trimmed, leading slashes are removed and duplicates are dropped, so
                // "/a.txt" and "a.txt" become one entry.
                string p = MiniJson.Str(r, "path").Trim().TrimStart('/');
                if (p != "" && !ps.Contains(p))
                    ps.Add(p);
            }
            if (ps.Count == 0)
                return null;
            // who is inserted as it stands between the opening brace and files, so it must already
            // be JSON key/value text.
            StringBuilder b = new StringBuilder("This saved file is the read_many ANSWER: each text is in data.results[].content. To get the FILES"
                + " THEMSELVES on disk in one call, with nothing to extract and the same secret placeholders as a read, call download_path INSTEAD of"
                + " read_many: {" + who + ", files:[");
            // Each path is used as both remote_path and local_path. Only the first
            // ReadManyHintFiles paths are written out: for 13 paths, 10 are listed and the text
            // adds "(and the other 3 in the same way)".
            for (int i = 0; i < ps.Count && i < ReadManyHintFiles; i++)
                b.Append(i > 0 ? "," : "").Append("{\"remote_path\":").Append(MiniJson.Q(ps[i])).Append(",\"local_path\":").Append(MiniJson.Q(ps[i])).Append("}");
            b.Append("]}");
            if (ps.Count > ReadManyHintFiles)
                b.Append(" (and the other " + (ps.Count - ReadManyHintFiles) + " in the same way)");
            b.Append(".");
            // The omitted count comes from the same ok results and is phrased in the singular for
            // one file.
            if (omitted > 0)
                b.Append(" " + omitted + (omitted == 1 ? " file has" : " files have")
                    + " content_omitted:true in the saved answer (the inline caps apply also with out_file): download_path, or read_many"
                    + " with max_inline_bytes:0 and out_file:true, gives them whole.");
            return b.ToString();
        }

        // Adds an out_file_note as the last key of the answer object.
        internal static string WithOutFileNote(string fwd, string note)
        {
            // The note is inserted before the last closing brace, so {"ok":true} becomes
            // {"ok":true,"out_file_note":"..."}. A text whose only '}' is at position 0, or that
            // has none, is returned unchanged.
            int i = (fwd ?? "").LastIndexOf('}');
            return i > 0 ? fwd.Substring(0, i) + ",\"out_file_note\":" + MiniJson.Q(note) + fwd.Substring(i) : fwd;
        }
    }
}

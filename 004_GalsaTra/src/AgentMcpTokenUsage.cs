/*
 * Validates an agent's self-reported token usage, keeps it per session key, and builds the JSON
 * fragments that a finish_session close carries, plus the text answered back to the agent. A small
 * parser (ParseRaw) turns raw token_usage text into dictionaries, Lst lists and Num raw numbers,
 * and Validate rewrites that into normalized JSON with a fixed key order. FinishStep decides per
 * call whether to send, send again, ask once or mark the usage not declared. OnOpened, OnCall and
 * CallsFragment keep a per-grant count of tool calls. All shared collections sit behind one lock,
 * Forget drops a closed grant's entries, and TakeAllPending empties the closes still waiting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra {
// What did this agent's token usage cost?
//
// No number behind this is measured. GalsaTra cannot count the tokens an agent spends, so
// what GalsaTra stores is what the agent REPORTS about them. Two kinds of data, never mixed:
//   - the agent's declaration (what it reports about itself): it arrives ONLY through
//     finish_session, as an optional token_usage argument. It is validated and never
//     turned into an estimate;
//   - galsatra_tool_calls: COUNTED by this GalsaTra client: how many GalsaTra tool calls the
//     agent made during the session, sent WITH the close. A count, not a token count:
//     galsatra_tool_calls.counted_by says where it comes from.
// The agent is ASKED for its usage once per session: the first close that carries no
// token_usage comes back with the request, and the next close without it goes through with
// the usage recorded as not declared.
internal static class AgentMcpTokenUsage
{
    /// <summary>
    /// Read without the lock, so it is volatile. When false, FinishStep never asks for usage, and
    /// CallsFragment always returns an empty string, so no count is sent.
    /// </summary>
    internal static volatile bool AskEnabled = true;

    /// <summary>
    /// Caps both the by_command rows accepted by Validate and the number of counts kept in _conti
    /// before OnOpened drops the others.
    /// </summary>
    internal const int MaxRows = 200;
    internal const int MaxTextBytes = 4000;
    /// <summary>
    /// Fifteen nines: the largest value IntRx can match, and the upper bound checked by WholeOk.
    /// </summary>
    internal const long MaxInt = 999999999999999L;
    internal const string Label = "declared by the agent";
    internal const string RequestedText = "NOT CLOSED - TOKEN_USAGE_REQUESTED: GalsaTra asks you, once, for this session's token usage AS YOUR OWN CLIENT REPORTS IT TO YOU. Call finish_session again with the same grant_id and the same fields, plus token_usage: {\"total\":{\"input\":<n>,\"output\":<n>,\"cache_read\":<n>,\"cache_write\":<n>},\"by_command\":[{\"command\":\"<tool or command>\",\"calls\":<n>,\"input\":<n>,\"output\":<n>,\"total\":<n>}],\"source\":\"<where the numbers come from>\"} (cache_read, cache_write, by_command and each row's numbers are optional; whole numbers >= 0). Only numbers your client actually shows you: never estimate, never invent, never derive them from sizes. If you do not know them, say so: token_usage: {\"total\":null,\"source\":\"not available\",\"unknown_reason\":\"<why>\"}. GalsaTra never estimates them. This is asked only once per session (by this GalsaTra MCP process: a restarted one asks again): calling finish_session again without token_usage closes the session with the usage recorded as not declared. If you end without calling finish_session again, GalsaTra closes the session for you when this GalsaTra MCP process ends (your client disconnects, exits or reloads the GalsaTra tools: a later finish_session then finds the session already closed), with the fields of this call and the usage recorded as not declared.";
    /// <summary>
    /// Value of the sent argument that makes AnswerText return its fixed "NOT sent" text before it
    /// reads any server data.
    /// </summary>
    internal const string SentNotMine = "not_this_agents";
    internal const string StepSend = "send";
    internal const string StepRequested = "requested";
    internal const string StepInvalid = "invalid";
    /// <summary>
    /// Sentinel for a JSON null. ParseRaw returns C# null only on a parse failure, so the two cases
    /// stay apart. IsNull treats both as null.
    /// </summary>
    static readonly object JNull = new object();
    /// <summary>
    /// Allows only 0 or up to 15 digits with no leading zero. For example, "007", "-1", "1.0" and
    /// "1e3" are all rejected, even though Val reads them as Num.
    /// </summary>
    static readonly Regex IntRx = new Regex("^(0|[1-9][0-9]{0,14})$");
    static readonly string[] TotalKeys = { "input", "output", "cache_read", "cache_write" };
    static readonly string[] RowNumKeys = { "calls", "input", "output", "total" };

    /// <summary>
    /// The single lock that guards _richiesto, _dichiarato, _pendente and _conti. Every read or
    /// write of them takes it.
    /// </summary>
    static readonly object _l = new object();
    /// <summary>
    /// Session keys that have already been sent the usage request once. Cap clears the whole set
    /// once it holds more than 500 keys.
    /// </summary>
    static readonly HashSet<string> _richiesto = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Per session key: the normalized token_usage JSON, then the character U+0001, then its
    /// status. FinishStep splits the entry at that character.
    /// </summary>
    static readonly Dictionary<string, string> _dichiarato = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Per key: an array of {key, grantId, body} for a close that was answered with the request and
    /// not repeated. SetPending writes it and TakeAllPending drains it.
    /// </summary>
    static readonly Dictionary<string, string[]> _pendente = new Dictionary<string, string[]>(StringComparer.Ordinal);
    /// <summary>
    /// Per local grant id, the tool-call count that OnOpened started. OnCall only adds to grants
    /// that already have an entry here.
    /// </summary>
    static readonly Dictionary<string, Conto> _conti = new Dictionary<string, Conto>(StringComparer.Ordinal);
    static readonly Regex NomeRx = new Regex("^[a-z0-9_]{1,64}$");
    /// <summary>
    /// Error codes that AnswerText treats as "refused before the session was closed" when there is
    /// no server_error.
    /// </summary>
    static readonly string[] BridgeRefusals = { "NEEDS_REPLY_PENDING", "FEEDBACK_REQUIRED", "ERR_MALFORMED_CALL", "ERR_TOKEN_USAGE_INVALID", "NO_GRANT", "NO_GRANT_ID", "NOT_REGISTERED_ON_SERVER", "ALREADY_CLOSED", "SESSION_HELD_BY_ANOTHER_AGENT" };

    /// <summary>
    /// Keeps a JSON number as its raw text, so WholeOk can check the exact digits without going
    /// through floating point.
    /// </summary>
    internal sealed class Num { public string Raw = ""; }
    /// <summary>
    /// A private subclass marks arrays built by this parser. Validate's "as Lst" check therefore
    /// only accepts lists produced by Val.
    /// </summary>
    sealed class Lst : List<object> { }
    /// <summary>
    /// One grant's count: calls per tool name, whether the count can be attributed to this grant
    /// alone, and the linked server session id.
    /// </summary>
    sealed class Conto
    {
        public readonly Dictionary<string, int> By = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Set to false as soon as a call may belong to another live grant. CallsFragment then
        /// sends nothing.
        /// </summary>
        public bool Certo = true;
        /// <summary>
        /// Empty when open_project's answer had no server_session_id. OnOpened only compares a
        /// non-empty value against other counts.
        /// </summary>
        public string Server = "";
    }

    /// <summary>
    /// Returns null on null input, on any FormatException or other exception from Val or Str, or
    /// when text other than whitespace follows the value.
    /// </summary>
    internal static object ParseRaw(string s)
    {
        if (s == null) return null;
        int i = 0;
        try
        {
            Ws(s, ref i);
            object v = Val(s, ref i);
            Ws(s, ref i);
            // Trailing text makes the whole parse fail. For example, "{} x" returns null instead
            // of an empty object.
            return i == s.Length ? v : null;
        }
        catch { return null; }
    }
    static void Ws(string s, ref int i)
    {
        while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++;
    }
    /// <summary>
    /// Recursive descent over one value, with i advanced past what it consumed. Objects, arrays and
    /// strings are strict, while numbers are only a run of the characters +-0123456789.eE.
    /// </summary>
    static object Val(string s, ref int i)
    {
        if (i >= s.Length) throw new FormatException();
        char c = s[i];
        if (c == '{')
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            i++; Ws(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return d; }
            for (;;)
            {
                Ws(s, ref i);
                if (i >= s.Length || s[i] != '"') throw new FormatException();
                string k = Str(s, ref i);
                Ws(s, ref i);
                if (i >= s.Length || s[i] != ':') throw new FormatException();
                i++; Ws(s, ref i);
                // With a duplicate key the later value overwrites the earlier one, so
                // {"a":1,"a":2} keeps 2.
                d[k] = Val(s, ref i);
                Ws(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                break;
            }
            if (i < s.Length && s[i] == '}') { i++; return d; }
            throw new FormatException();
        }
        if (c == '[')
        {
            var l = new Lst();
            i++; Ws(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return l; }
            for (;;)
            {
                Ws(s, ref i);
                l.Add(Val(s, ref i));
                Ws(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                break;
            }
            if (i < s.Length && s[i] == ']') { i++; return l; }
            throw new FormatException();
        }
        if (c == '"') return Str(s, ref i);
        // The literals are matched as prefixes with no check on the next character. "trueX" is
        // consumed as true, and the leftover text then fails the caller's next check.
        if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
        if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
        if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return JNull; }
        // Any run of sign, digit, dot or exponent characters becomes a Num. For example, "1.5e3"
        // and "--1" are accepted here, and whether the value is a whole number is left to WholeOk.
        int b = i;
        while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
        if (i == b) throw new FormatException();
        return new Num { Raw = s.Substring(b, i - b) };
    }
    /// <summary>
    /// Starts at the opening quote and returns once past the closing quote. An unterminated string
    /// throws, so ParseRaw returns null.
    /// </summary>
    static string Str(string s, ref int i)
    {
        var sb = new StringBuilder();
        i++;
        while (i < s.Length)
        {
            char c = s[i++];
            if (c == '"') return sb.ToString();
            if (c != '\\') { sb.Append(c); continue; }
            if (i >= s.Length) throw new FormatException();
            char e = s[i++];
            switch (e)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                // Four hex digits become one UTF-16 char. Invalid hex makes Convert throw, and the
                // exception is caught in ParseRaw.
                case 'u':
                    if (i + 4 > s.Length) throw new FormatException();
                    sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                    i += 4;
                    break;
                // Any other escaped character is kept as is, so \" gives a quote, \\ gives a
                // backslash and \/ gives a slash.
                default: sb.Append(e); break;
            }
        }
        throw new FormatException();
    }
    static bool IsNull(object v) { return v == null || v == JNull; }
    /// <summary>
    /// n is -1 on failure. Success needs a Num that IntRx matches and that parses under
    /// NumberStyles.None, so signs, spaces and decimals all fail.
    /// </summary>
    static bool WholeOk(object v, out long n)
    {
        n = -1;
        Num ns = v as Num;
        if (ns == null || !IntRx.IsMatch(ns.Raw)) return false;
        if (!long.TryParse(ns.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out n)) return false;
        return n >= 0 && n <= MaxInt;
    }
    static string Err(string where, string what)
    {
        return "ERR_TOKEN_USAGE_INVALID: token_usage" + where + " " + what + ". Nothing was closed: fix token_usage and call finish_session again with the same grant_id. Send only the numbers your own client reports to you, never an estimate; if you do not know them send {\"total\":null,\"source\":\"not available\",\"unknown_reason\":\"<why>\"}.";
    }
    // PHP trim() default characters: " \t\n\r\0\x0B".
    internal static readonly char[] PhpTrimChars = new[] { ' ', '\t', '\n', '\r', '\0', '\u000B' };
    /// <summary>
    /// Bounds an echoed unknown key to 40 characters, so an error message cannot grow with a long
    /// key.
    /// </summary>
    static string Cut(string k) { k = k ?? ""; return k.Length <= 40 ? k : k.Substring(0, 40); }
    internal static string TrimPhp(string v) { return (v ?? "").Trim(PhpTrimChars); }
    /// <summary>
    /// Refuses DEL (127) and all characters below 32. With multiRiga set, tab, LF and CR are still
    /// allowed, which is what unknown_reason uses. A null input counts as empty and returns false.
    /// </summary>
    internal static bool HasControl(string v, bool multiRiga)
    {
        string o = v ?? "";
        for (int i = 0; i < o.Length; i++)
        {
            char ch = o[i];
            if (ch == 127) return true;
            if (ch < 32 && (!multiRiga || (ch != '\t' && ch != '\n' && ch != '\r'))) return true;
        }
        return false;
    }

    // Normalized JSON for the server, keys in fixed order, or an error. status is
    // "declared" when a total or a by_command row is given, otherwise "unknown" (which then
    // needs an unknown_reason).
    internal static bool Validate(string raw, out string norm, out string err, out string status)
    {
        // Checks run in a fixed order and stop at the first problem, so err always names one
        // field. tl adds up the UTF-8 bytes of all free text, which is limited by MaxTextBytes at
        // the end.
        norm = null; err = null; status = "";
        object ov = ParseRaw(raw);
        var obj = ov as Dictionary<string, object>;
        // A parse failure, an array, a string or a number all land here, because only a Dictionary
        // counts as an object.
        if (obj == null) { err = Err("", "must be an object"); return false; }
        foreach (string k in obj.Keys)
            if (k != "total" && k != "by_command" && k != "source" && k != "unknown_reason")
            { err = Err("", "has an unknown field \"" + Cut(k) + "\" (allowed: total, by_command, source, unknown_reason)"); return false; }
        // total must be present even when unknown: a missing key is rejected, while an explicit
        // null is accepted.
        if (!obj.ContainsKey("total")) { err = Err(".total", "is required: an object {input, output, cache_read?, cache_write?}, or null if you do not know it"); return false; }
        int tl = 0;
        var o = new StringBuilder("{\"total\":");
        bool hasTotal = false;
        // Worked example: {"total":{"output":5,"input":3},"source":" client "} is rewritten with
        // input before output and the trimmed source, giving status "declared".
        if (IsNull(obj["total"])) o.Append("null");
        else
        {
            var tm = obj["total"] as Dictionary<string, object>;
            if (tm == null) { err = Err(".total", "must be an object {input, output, cache_read?, cache_write?} or null"); return false; }
            // An empty object is refused so that "no numbers" is always stated as total:null with
            // a reason.
            if (tm.Count == 0) { err = Err(".total", "is an empty object {}: if your client does not report the numbers send total:null with unknown_reason (why), otherwise {input, output, cache_read?, cache_write?}"); return false; }
            foreach (string k in tm.Keys) if (Array.IndexOf(TotalKeys, k) < 0) { err = Err(".total", "has an unknown field \"" + Cut(k) + "\" (allowed: input, output, cache_read, cache_write)"); return false; }
            o.Append("{");
            bool jl = true;
            foreach (string k in TotalKeys)
            {
                // input and output are required. The two cache keys are skipped when absent and
                // never written as zero.
                if (!tm.ContainsKey(k)) { if (k == "input" || k == "output") { err = Err(".total." + k, "is required"); return false; } continue; }
                long n; if (!WholeOk(tm[k], out n)) { err = Err(".total." + k, "must be a whole number >= 0"); return false; }
                // The number written out is n, the parsed long, not the raw text. The output is
                // therefore canonical decimal.
                if (!jl) o.Append(","); jl = false; o.Append("\"" + k + "\":" + n.ToString(CultureInfo.InvariantCulture));
            }
            o.Append("}"); hasTotal = true;
        }
        int rows = 0;
        object bcv; obj.TryGetValue("by_command", out bcv);
        if (!IsNull(bcv))
        {
            var rs = bcv as Lst;
            if (rs == null) { err = Err(".by_command", "must be a list of {command, calls?, input?, output?, total?}"); return false; }
            // The row limit is checked before any row is read, so an oversized list fails at once.
            if (rs.Count > MaxRows) { err = Err(".by_command", "has " + rs.Count + " rows: at most " + MaxRows); return false; }
            var rowsb = new StringBuilder();
            for (int i = 0; i < rs.Count; i++)
            {
                string at = ".by_command[" + i + "]";
                var rw = rs[i] as Dictionary<string, object>;
                if (rw == null) { err = Err(at, "must be an object {command, calls?, input?, output?, total?}"); return false; }
                foreach (string k in rw.Keys)
                    if (k != "command" && Array.IndexOf(RowNumKeys, k) < 0)
                    { err = Err(at, "has an unknown field \"" + Cut(k) + "\" (allowed: command, calls, input, output, total)"); return false; }
                object cv; rw.TryGetValue("command", out cv);
                string cmd = cv as string;
                if (cmd == null || TrimPhp(cmd).Length == 0) { err = Err(at + ".command", "is required: the name of the tool or command"); return false; }
                cmd = TrimPhp(cmd);
                if (HasControl(cmd, false)) { err = Err(at + ".command", "contains a control character"); return false; }
                // Only the command name counts toward the text limit, never the numeric fields.
                tl += Encoding.UTF8.GetByteCount(cmd);
                if (rows > 0) rowsb.Append(",");
                rowsb.Append("{\"command\":" + MiniJson.Q(cmd));
                int rn = 0;
                foreach (string k in RowNumKeys)
                {
                    if (!rw.ContainsKey(k)) continue;
                    long n; if (!WholeOk(rw[k], out n)) { err = Err(at + "." + k, "must be a whole number >= 0"); return false; }
                    rowsb.Append(",\"" + k + "\":" + n.ToString(CultureInfo.InvariantCulture)); rn++;
                }
                // A row with just a command name is refused: each row needs at least one of calls,
                // input, output or total.
                if (rn == 0) { err = Err(at, "has no number (give at least one of calls, input, output, total)"); return false; }
                rowsb.Append("}"); rows++;
            }
            // An empty by_command list is dropped from the output. With total:null it then needs
            // unknown_reason.
            if (rows > 0) o.Append(",\"by_command\":[" + rowsb.ToString() + "]");
        }
        object sv; obj.TryGetValue("source", out sv);
        string src = sv as string;
        if (src == null || TrimPhp(src).Length == 0) { err = Err(".source", "is required: where your numbers come from (for example the usage your client shows you), or \"not available\""); return false; }
        src = TrimPhp(src);
        if (HasControl(src, false)) { err = Err(".source", "contains a control character"); return false; }
        tl += Encoding.UTF8.GetByteCount(src);
        object rv; obj.TryGetValue("unknown_reason", out rv);
        // A missing or null unknown_reason becomes the empty string. Any other non-string, such as
        // a number, is refused.
        if (!IsNull(rv) && !(rv is string)) { err = Err(".unknown_reason", "must be a string"); return false; }
        string why = IsNull(rv) ? "" : TrimPhp((string)rv);
        if (HasControl(why, true)) { err = Err(".unknown_reason", "contains a control character"); return false; }
        tl += Encoding.UTF8.GetByteCount(why);
        // Example: {"total":null,"source":"not available"} fails here. Adding
        // "unknown_reason":"client hides it" passes, with status "unknown".
        if (!hasTotal && rows == 0 && why.Length == 0)
        { err = Err(".unknown_reason", "is required when total is null and by_command is empty: say why you do not know the numbers"); return false; }
        // Example: a 3000-byte source plus a 1200-byte unknown_reason gives 4200 bytes, which is
        // refused.
        if (tl > MaxTextBytes) { err = Err("", "has " + tl + " bytes of text (source, unknown_reason, command names): at most " + MaxTextBytes); return false; }
        o.Append(",\"source\":" + MiniJson.Q(src));
        if (why.Length > 0) o.Append(",\"unknown_reason\":" + MiniJson.Q(why));
        o.Append("}");
        norm = o.ToString();
        // Even when source is "not available", a total object or any row makes the status
        // "declared".
        status = (hasTotal || rows > 0) ? "declared" : "unknown";
        return true;
    }

    // For tests: clears all shared state.
    internal static void ResetForTest()
    {
        lock (_l) { _richiesto.Clear(); _dichiarato.Clear(); _conti.Clear(); _pendente.Clear(); }
    }

    // A close of this grant that was answered with the usage request and not repeated yet:
    // it is closed when this MCP process ends.
    internal static void SetPending(string key, string grantId, string corpoSenzaChiusura)
    {
        // Null arguments are stored as empty strings. A later SetPending for the same key replaces
        // the earlier entry.
        lock (_l) { _pendente[key ?? ""] = new[] { key ?? "", grantId ?? "", corpoSenzaChiusura ?? "" }; }
    }
    internal static void ClearPending(string key)
    { lock (_l) { _pendente.Remove(key ?? ""); } }
    internal static bool HasPendingForTest(string key)
    { lock (_l) { return _pendente.ContainsKey(key ?? ""); } }
    // Takes all pending closes and empties the list.
    internal static List<string[]> TakeAllPending()
    {
        // Copies the values and clears them under one lock, so each pending close is returned only
        // once.
        lock (_l) { var l = new List<string[]>(_pendente.Values); _pendente.Clear(); return l; }
    }

    // One finish_session step: a given token_usage is validated and kept for the session; a
    // kept one is sent again; otherwise the agent is asked once, and the next close goes
    // through as not declared.
    internal static string FinishStep(string key, string args, out string fragment, out string message, out string sent)
    {
        fragment = "";
        message = null;
        sent = "";
        // A null key is used as the empty string, so all callers without a key share one entry in
        // _richiesto and _dichiarato.
        key = key ?? "";
        string v = AgentMcpServer.TopLevelRaw(args ?? "", "token_usage");
        // An explicit token_usage:null is treated as absent, so it goes through the ask-once path
        // instead of being validated.
        if (v != null && v.Trim() == "null") v = null;
        if (v != null)
        {
            string norm, e, st;
            if (!Validate(v, out norm, out e, out st))
            { message = e; return StepInvalid; }
            // The normalized JSON never contains U+0001, because Validate refuses control
            // characters in every text it emits. The first U+0001 therefore always marks the start
            // of the status.
            lock (_l) { _dichiarato[key] = norm + "\x01" + st; Cap(); }
            fragment = ",\"token_usage\":" + norm;
            sent = st;
            return StepSend;
        }
        string keep;
        // A declaration kept from an earlier call is sent again, even if this call leaves it out.
        lock (_l) { _dichiarato.TryGetValue(key, out keep); }
        if (keep != null)
        {
            int sep = keep.IndexOf('\x01');
            fragment = ",\"token_usage\":" + keep.Substring(0, sep);
            sent = keep.Substring(sep + 1);
            return StepSend;
        }
        // With asking disabled, the close goes on with empty fragment and sent values, and nothing
        // is recorded as not declared.
        if (!AskEnabled) return StepSend;
        bool first;
        // HashSet.Add returns true only the first time for a key. The second close without
        // token_usage therefore falls through to not_declared.
        lock (_l) { first = _richiesto.Add(key); Cap(); }
        if (first) { message = RequestedText; return StepRequested; }
        fragment = ",\"token_usage_status\":\"not_declared\"";
        sent = "not_declared";
        return StepSend;
    }

    /// <summary>
    /// Runs inside callers' locks. When it clears whole collections, a session whose key was
    /// dropped may be asked again and loses its kept declaration.
    /// </summary>
    static void Cap()
    {
        if (_richiesto.Count > 500) _richiesto.Clear();
        if (_dichiarato.Count > 500) _dichiarato.Clear();
    }

    static string Nome(string tool)
    {
        // Tool names outside lowercase letters, digits and underscore, or longer than 64
        // characters, are all counted under "other".
        return NomeRx.IsMatch(tool ?? "") ? tool : "other";
    }

    // Counts a GalsaTra tool call for every live local grant that has a count; with more than
    // one live grant the call cannot be attributed, so the counts are no longer certain.
    internal static void OnCall(string tool, string[] liveLocalGrants)
    {
        if (liveLocalGrants == null || liveLocalGrants.Length == 0) return;
        string t = Nome(tool);
        lock (_l)
        {
            foreach (string g in liveLocalGrants)
            {
                Conto c;
                // Grants without a count entry, because OnOpened never started one for them, are
                // skipped instead of created.
                if (!_conti.TryGetValue(g ?? "", out c)) continue;
                int n;
                c.By.TryGetValue(t, out n);
                c.By[t] = n + 1;
                // Example: with live grants A and B, both get +1 for the call and both become
                // uncertain. CallsFragment then sends nothing for either.
                if (liveLocalGrants.Length > 1) c.Certo = false;
            }
        }
    }

    // open_project succeeded: starts the count of the local grant, linked to its server
    // session (grant_id and server_session_id in the forwarded answer).
    internal static void OnOpened(string fwd, string[] liveLocalGrants)
    {
        if (string.IsNullOrEmpty(fwd)) return;
        // Only ids of the form agt_ plus 32 lowercase hex digits are taken from the forwarded
        // answer. Without a grant_id nothing is counted.
        var gm = Regex.Match(fwd, "\"grant_id\"\\s*:\\s*\"(agt_[0-9a-f]{32})\"");
        var sm = Regex.Match(fwd, "\"server_session_id\"\\s*:\\s*\"(agt_[0-9a-f]{32})\"");
        if (!gm.Success) return;
        string local = gm.Groups[1].Value;
        string srv = sm.Success ? sm.Groups[1].Value : "";
        int n = liveLocalGrants == null ? 0 : liveLocalGrants.Length;
        lock (_l)
        {
            // A second open_project answer for the same grant does not reset its count.
            if (_conti.ContainsKey(local)) return;
            bool altro = false;
            // If another count already points at the same server session, this new count is marked
            // uncertain from the start.
            if (srv != "") foreach (Conto o in _conti.Values) if (o.Server == srv) altro = true;
            var nuovo = new Conto { Server = srv, Certo = !altro && n <= 1 };
            nuovo.By["open_project"] = 1;
            _conti[local] = nuovo;
            // Opening while other grants are live makes every existing live count uncertain as
            // well.
            if (n > 1) foreach (string g in liveLocalGrants)
                { Conto o; if (_conti.TryGetValue(g ?? "", out o)) o.Certo = false; }
            // Over the limit, every other count is dropped and only the new one is kept.
            if (_conti.Count > MaxRows)
            {
                foreach (string k in new List<string>(_conti.Keys))
                    if (k != local) _conti.Remove(k);
                return;
            }
        }
    }

    // The grant is closed: drops its count, its request, its declaration and its pending close.
    internal static void Forget(string localGrant)
    {
        lock (_l)
        {
            string k = localGrant ?? "";
            _conti.Remove(k);
            _richiesto.Remove(k);
            _dichiarato.Remove(k);
            _pendente.Remove(k);
        }
    }

    // The counted galsatra_tool_calls block sent with the close: empty if there is no count
    // or the count is not certain.
    internal static string CallsFragment(string localGrant)
    {
        lock (_l)
        {
            Conto c;
            // Nothing is sent when asking is disabled, when the grant has no count, or when the
            // count is uncertain.
            if (!AskEnabled || !_conti.TryGetValue(localGrant ?? "", out c) || !c.Certo) return "";
            var keys = new List<string>(c.By.Keys);
            // Ordinal order keeps the output stable. Example: {open_project:1, list_tasks:3} gives
            // total 4, with by_tool {"list_tasks":3,"open_project":1}.
            keys.Sort(StringComparer.Ordinal);
            var bt = new StringBuilder();
            int tot = 0;
            foreach (string k in keys)
            {
                if (bt.Length > 0) bt.Append(",");
                bt.Append(MiniJson.Q(k)).Append(":").Append(c.By[k]);
                tot += c.By[k];
            }
            return ",\"galsatra_tool_calls\":{\"counted_by\":\"galsatra_mcp_client\",\"total\":" + tot
                 + ",\"by_tool\":{" + bt + "}}";
        }
    }

    // Whether the count of this grant is exact.
    internal static bool CountIsCertain(string localGrant)
    {
        lock (_l) { Conto c; return _conti.TryGetValue(localGrant ?? "", out c) && c.Certo; }
    }

    // Checks a close at the bridge: a token_usage is validated, a "not_declared" status and a
    // galsatra_tool_calls object are passed on in fragment.
    // Returns null when the close may go on; otherwise the complete bridge error response JSON.
    internal static string BridgeCheck(string body, out string fragment)
    {
        fragment = "";
        // The same validation as in FinishStep runs on the full close body. An invalid token_usage
        // is refused with a retryable error and both closed flags false.
        string tu = AgentMcpServer.TopLevelRaw(body ?? "", "token_usage");
        if (tu != null && tu.Trim() != "null")
        {
            string norm, e, st;
            if (!Validate(tu, out norm, out e, out st))
                return "{\"ok\":false,\"outcome\":\"FAILED\",\"error\":\"ERR_TOKEN_USAGE_INVALID\",\"retryable\":true,\"local_session_closed\":false,\"cloud_session_closed\":false,\"reason\":" + MiniJson.Q(e) + "}";
            fragment += ",\"token_usage\":" + norm;
        }
        else if (AgentControlBridge.TopLevelStr(body ?? "", "token_usage_status") == "not_declared")
            fragment += ",\"token_usage_status\":\"not_declared\"";
        string sc = AgentMcpServer.TopLevelRaw(body ?? "", "galsatra_tool_calls");
        // galsatra_tool_calls is passed on as its own trimmed text, but only when it starts with
        // "{" and MiniJson.ParseObject accepts it.
        if (sc != null && sc.TrimStart().StartsWith("{", StringComparison.Ordinal) && MiniJson.ParseObject(sc) != null)
            fragment += ",\"galsatra_tool_calls\":" + sc.Trim();
        return null;
    }

    // ===== Reply: what the next answer to the agent says about this declaration. =====
    static string N(long v) { return v.ToString("#,0", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Returns a number only when the stored value is a double from 0 to MaxInt. NaN fails both
    /// comparisons, and a fraction is truncated.
    /// </summary>
    static long? L(Dictionary<string, object> d, string k)
    {
        object v;
        if (d == null || !d.TryGetValue(k, out v) || !(v is double)) return null;
        double f = (double)v;
        if (!(f >= 0) || !(f <= MaxInt)) return null;
        return (long)f;
    }
    internal static string AnswerText(string fwd, string sent, bool callsSent)
    {
        // Nothing was sent about tokens or tool calls, so the caller gets no usage text at all.
        if (string.IsNullOrEmpty(sent) && !callsSent) return null;
        var root = MiniJson.ParseObject(fwd ?? "");
        // The server's answer sits under "server", or else under "data".
        var srv = root == null ? null : MiniJson.Obj(root, "server") ?? MiniJson.Obj(root, "data");
        var tu = MiniJson.Obj(srv, "token_usage");
        var s = new StringBuilder("TOKEN USAGE (declared by the agent): ");
        // Example of number formatting through N: 1234567 input is shown as "1,234,567".
        if (sent == SentNotMine)
            return s.Append("NOT sent - this closes a session that this conversation did not run (not_this_agents), so the usage of your conversation does not belong to it and nothing about tokens is recorded for it.").ToString();
        if (tu == null)
        {
            string keep = sent == "not_declared" ? "" : " GalsaTra keeps your declaration for this session and sends it again with your next finish_session (repeating the same token_usage is fine too).";
            if (srv == null)
            {
                // No server answer: say why - refused by the server, refused before closing,
                // or never reached the server.
                var serr = root == null ? null : MiniJson.Obj(root, "server_error");
                // The HTTP code comes from server_error.http. When only an error code is present,
                // the message falls back to the top-level server_http.
                long shttp = serr == null ? 0 : MiniJson.Num(serr, "http", 0);
                string srvErr = root == null ? "" : MiniJson.Str(root, "error");
                long srwHttp = root == null ? 0 : MiniJson.Num(root, "server_http", 0);
                string scode = serr == null ? "" : AgentControlBridge.TopLevelStr(MiniJson.Str(serr, "body"), "code");
                // An HTTP status from the server, or an ERR_NOT_YOUR_SESSION error, counts as a
                // server refusal. The code shown prefers the code in the server's body over the
                // top-level error.
                if (shttp > 0 || srvErr == "ERR_NOT_YOUR_SESSION")
                    return s.Append((sent == "not_declared" ? "not declared, and " : "sent, but ")
                        + "the GalsaTra server refused this close (HTTP " + (shttp > 0 ? shttp : srwHttp)
                        + (scode != "" ? " " + scode : srvErr != "" ? " " + srvErr : "")
                        + "), so nothing about the usage is recorded." + keep).ToString();
                // Only an explicit boolean false counts. A missing or non-boolean
                // local_session_closed leaves this false.
                bool localNo = root != null && root.ContainsKey("local_session_closed") && root["local_session_closed"] is bool && !(bool)root["local_session_closed"];
                if (serr == null && (localNo || Array.IndexOf(BridgeRefusals, srvErr) >= 0))
                    return s.Append((sent == "not_declared" ? "not declared, and " : "sent, but ")
                        + "this close was refused before the session was closed ("
                        + (srvErr != "" ? srvErr : "refused") + "), so nothing about the usage is recorded yet." + keep).ToString();
                // When no refusal case matched, the close is taken as not having reached the
                // server.
                return s.Append(sent == "not_declared"
                    ? "not declared; this close did not reach the server, so nothing about it was recorded."
                    : "sent with this close, but the close did not reach the server, so it is NOT recorded: repeat finish_session with the same grant_id and the same token_usage.").ToString();
            }
            // The server answered without token_usage: a revoked session is reported as such, and
            // any other status as an unconfirmed declaration.
            if (MiniJson.Str(srv, "status") == "revoked")
                return s.Append("NOT recorded: this session had been REVOKED before it was closed, and the server records nothing more on a revoked session. GalsaTra never estimates it.").ToString();
            return s.Append("sent, but this GalsaTra server did not confirm it (an older server ignores it): it is NOT recorded. GalsaTra never estimates it.").ToString();
        }
        // Here the server confirmed the declaration. Its own status, total, top_commands and
        // source are shown, and not what this client sent.
        string status = MiniJson.Str(tu, "status");
        if (status == "not_declared")
            s.Append("not declared - recorded as not declared. GalsaTra never estimates it, so no number is shown.");
        else
        {
            // A reason is added in brackets only when the server returned a non-empty
            // unknown_reason.
            if (status == "unknown") s.Append("unknown to the agent").Append(MiniJson.Str(tu, "unknown_reason").Length > 0 ? " (" + MiniJson.Str(tu, "unknown_reason") + ")" : "").Append(".");
            var tot = MiniJson.Obj(tu, "total");
            if (tot != null)
                s.Append("total ").Append(L(tot, "input") != null ? N(L(tot, "input").Value) : "?").Append(" input / ").Append(L(tot, "output") != null ? N(L(tot, "output").Value) : "?").Append(" output")
                 .Append(L(tot, "cache_read") != null ? " / " + N(L(tot, "cache_read").Value) + " cache read" : "")
                 .Append(L(tot, "cache_write") != null ? " / " + N(L(tot, "cache_write").Value) + " cache write" : "")
                 .Append(".");
            else if (status != "unknown") s.Append("no total declared.");
            // Rows come from the server's top_commands. Each shows its total when there is one,
            // otherwise its input and output, plus its calls in singular or plural.
            var rows = MiniJson.Arr(tu, "top_commands");
            if (rows != null && rows.Count > 0)
            {
                s.Append(" Most expensive (as declared):");
                bool first = true;
                foreach (object o in rows)
                {
                    var rw = o as Dictionary<string, object>;
                    if (rw == null) continue;
                    s.Append(first ? " " : ", ").Append(MiniJson.Str(rw, "command")); first = false;
                    var parts = new List<string>();
                    if (L(rw, "total") != null) parts.Add(N(L(rw, "total").Value) + " total");
                    else { if (L(rw, "input") != null) parts.Add(N(L(rw, "input").Value) + " in"); if (L(rw, "output") != null) parts.Add(N(L(rw, "output").Value) + " out"); }
                    if (L(rw, "calls") != null) parts.Add(N(L(rw, "calls").Value) + (L(rw, "calls").Value == 1 ? " call" : " calls"));
                    if (parts.Count > 0) s.Append(" ").Append(string.Join(" / ", parts.ToArray()));
                }
                // The "in all" count is added only when the server reports more declared commands
                // than the rows listed.
                long declared = MiniJson.Num(tu, "commands_declared", 0);
                if (declared > rows.Count) s.Append(" (").Append(declared).Append(" commands declared in all)");
                s.Append(".");
            }
            string src = MiniJson.Str(tu, "source");
            if (src.Length > 0) s.Append(" Source: ").Append(src).Append(".");
            s.Append(" GalsaTra did not measure or estimate these numbers.");
        }
        // galsatra_tool_calls is not the agent's declaration: it is the count that this
        // GalsaTra client noted down.
        var sc = MiniJson.Obj(tu, "galsatra_tool_calls");
        // This block runs for every confirmed answer, including not_declared, whenever the server
        // returned a by_tool object.
        var st = MiniJson.Obj(sc, "by_tool");
        if (st != null)
        {
            var pairs = new List<KeyValuePair<string, long>>();
            foreach (var kv in st) if (kv.Value is double) pairs.Add(new KeyValuePair<string, long>(kv.Key, (long)(double)kv.Value));
            // Highest count first, with ties in ordinal name order. Example: {b:2, a:2, c:5} lists
            // c 5, a 2, b 2.
            pairs.Sort((a, b) => { if (b.Value == a.Value) return string.CompareOrdinal(a.Key, b.Key); return b.Value.CompareTo(a.Value); });
            var parts = new List<string>();
            foreach (var p in pairs) parts.Add(p.Key + " " + p.Value.ToString());
            s.Append("\nGALSATRA TOOL CALLS in this session (an exact count by this GalsaTra client, not tokens): ").Append(MiniJson.Num(sc, "total", 0)).Append(" - ").Append(string.Join(", ", parts.ToArray())).Append(".");
        }
        return s.ToString();
    }
}
}

/*
 * Filters JSON lines passing between a client and the coordination host, working mostly on raw
 * text. WithOwnSessionGrant reads params.arguments from a request. When no grant_id was passed but
 * OwnSingleGrantFor finds a grant for the project, it builds a note once per grant.
 * StripProxyLoginSafe uses a hand-written scanner to remove proxy login keys from every object
 * under a "grant" key, then checks the result and blanks any login values still matched.
 * FitOpenProjectAnswer parses an oversized project-opening answer, replaces duplicated or large
 * parts with references in a fixed order until it fits the byte limit, and reports what moved.
 * JsonStringEnd, JsonValueEnd and JsonText are the shared scanning and re-serialising helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace GalsaTra;

internal static partial class AgentMcpServer
{
    // ------------------------------------------------------------ own grant

    internal static string WithOwnSessionGrant(string line, out string note)
    {
        // Always returns line unchanged; the only output is note, which stays null unless every
        // step below succeeds. Any exception is swallowed and also leaves note null.
        note = null;
        try
        {
            // Takes the params object text, then the arguments object inside it. A request with no
            // arguments object, or one that already carries grant_id at its top level, gets no
            // note.
            string pars = BalancedAfter(line, "params", '{', '}');
            string args = pars != null ? BalancedAfter(pars, "arguments", '{', '}') : null;
            if (args == null || TopLevelRaw(args, "grant_id") != null) return line;
            // A missing project_name becomes an empty string. The trimmed name is used for the
            // lookup, but the untrimmed one goes into the note.
            string project = AgentControlBridge.TopLevelStr(args, "project_name") ?? "";
            string grant = OwnSingleGrantFor(project.Trim());
            if (grant == null) return line;
            // said once per grant
            lock (_notAttachedSaid)
            {
                // A grant already in the set returns here, so each grant is reported at most once
                // while it stays in the set.
                if (_notAttachedSaid.Contains(grant)) return line;
                // The set is emptied once it holds more than 2000 grants, which bounds its size;
                // after a clear, grants noted before can be noted again.
                if (_notAttachedSaid.Count > 2000) _notAttachedSaid.Clear();
                _notAttachedSaid.Add(grant);
            }
            string objective = "";
            DateTime opened = DateTime.MinValue;
            // Session fields are read under _sessLock. If several sessions share the grant, the
            // last one enumerated supplies objective and opened time. With no match, objective
            // stays empty and opened stays DateTime.MinValue.
            lock (_sessLock)
            {
                foreach (McpSess sess in _sessioni.Values)
                {
                    if (sess.LocalGrant == grant)
                    {
                        objective = sess.Objective ?? "";
                        opened = sess.Opened;
                    }
                }
            }
            note = NotAttachedNote(project, grant, opened, objective);
            return line;
        }
        catch
        {
            note = null;
            return line;
        }
    }

    // ---------------------------------------------------------- proxy login

    internal static string StripProxyLoginSafe(string fwd)
    {
        // Null here means no usable result, whether the stripper threw or returned nothing.
        string stripped = null;
        try
        {
            // A test hook, when set, replaces the real stripper, so tests can force a throw or a
            // bad result and reach the blanking path.
            Func<string, string> hook = StripProxyLoginHookForTest;
            stripped = hook != null ? hook(fwd) : StripProxyLogin(fwd);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, so no part of the line's content reaches the
            // log.
            McpDiag.Log("proxy login strip: " + ex.GetType().Name);
            stripped = null;
        }
        // The stripper's output is kept only if the leftover check finds no login value in it.
        // Otherwise blanking runs on that output, or on the original line if stripping gave null.
        if (stripped != null && !ProxyLoginLeft(stripped)) return stripped;
        // fail closed: blank whatever is still there
        string blanked = BlankProxyLogin(stripped ?? fwd);
        McpDiag.Log("proxy login strip: fail-closed (values blanked)");
        return blanked;
    }

    /// <summary>
    /// Password or username count as leftovers on their own, but a host counts only together with a
    /// port. Null input is checked as empty.
    /// </summary>
    internal static bool ProxyLoginLeft(string j)
    {
        string text = j ?? "";
        return _rxPw.IsMatch(text) || _rxUser.IsMatch(text) || (_rxHost.IsMatch(text) && _rxPort.IsMatch(text));
    }

    /// <summary>
    /// Replaces matched values with JSON null rather than removing keys, so the surrounding text
    /// keeps its shape. Port is blanked only when a host match is present, the same pairing
    /// ProxyLoginLeft uses.
    /// </summary>
    internal static string BlankProxyLogin(string j)
    {
        string text = j ?? "";
        text = _rxPw.Replace(text, "\"password\":null");
        text = _rxUser.Replace(text, "\"username\":null");
        if (_rxHost.IsMatch(text))
        {
            text = _rxHost.Replace(text, "\"host\":null");
            text = _rxPort.Replace(text, "\"port\":null");
        }
        return text;
    }

    /// <summary>
    /// Scans the text token by token instead of parsing it, so everything around grant objects is
    /// copied character for character. Any unterminated string or object makes it return the input
    /// untouched, leaving the leftover check in StripProxyLoginSafe to decide.
    /// </summary>
    internal static string StripProxyLogin(string fwd)
    {
        // No "grant" key text anywhere means there is nothing to strip.
        if (string.IsNullOrEmpty(fwd) || fwd.IndexOf("\"grant\"", StringComparison.Ordinal) < 0) return fwd;
        var sb = new StringBuilder(fwd.Length);
        int pos = 0;
        bool changed = false;
        while (pos < fwd.Length)
        {
            char ch = fwd[pos];
            // Characters outside strings are copied one at a time. Each string is copied whole, so
            // braces or quotes inside it are never taken as structure.
            if (ch != '"')
            {
                sb.Append(ch);
                pos++;
                continue;
            }
            int end = JsonStringEnd(fwd, pos);
            if (end < 0) return fwd;
            string token = fwd.Substring(pos, end - pos + 1);
            sb.Append(token);
            pos = end + 1;
            // Only a string exactly equal to "grant" starts a rewrite; whitespace may separate it
            // from the colon, and the colon from the value.
            if (token != "\"grant\"") continue;
            int colon = pos;
            while (colon < fwd.Length && char.IsWhiteSpace(fwd[colon])) colon++;
            if (colon >= fwd.Length || fwd[colon] != ':') continue;
            int open = colon + 1;
            while (open < fwd.Length && char.IsWhiteSpace(fwd[open])) open++;
            // A grant value that is not an object, such as null or a string, is left as it is.
            if (open >= fwd.Length || fwd[open] != '{') continue;
            int close = JsonValueEnd(fwd, open);
            if (close < 0) return fwd;
            string obj = fwd.Substring(open, close - open + 1);
            string dropped = DropObjectKeys(obj, ProxyLoginKeys);
            if (dropped == null) return fwd;
            // Marks a real change; if no grant object lost a key, the original string is returned
            // rather than the rebuilt copy.
            if (dropped != obj) changed = true;
            // Copies the colon and spacing between the key and the object, then the rewritten
            // object. The scan resumes after the object, so a grant key nested inside it is not
            // visited.
            sb.Append(fwd, pos, open - pos).Append(dropped);
            pos = close + 1;
        }
        if (!changed) return fwd;
        return sb.ToString();
    }

    /// <summary>
    /// Given the index of an opening quote, returns the index of the closing one, stepping over
    /// each backslash and the character after it; returns -1 when the string never closes. For the
    /// six characters "a\"b" starting at 0, the escaped quote at 3 is skipped and 5 is returned.
    /// </summary>
    private static int JsonStringEnd(string s, int at)
    {
        for (int i = at + 1; i < s.Length; i++)
        {
            if (s[i] == '\\') i++;
            else if (s[i] == '"') return i;
        }
        return -1;
    }

    /// <summary>
    /// Starting from an opening bracket at index at, returns the index that brings depth back to
    /// zero, counting braces and square brackets alike. Strings are stepped over with
    /// JsonStringEnd. Returns -1 when the text ends first or a string is unterminated.
    /// </summary>
    private static int JsonValueEnd(string s, int at)
    {
        int depth = 0;
        for (int i = at; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == '"')
            {
                i = JsonStringEnd(s, i);
                if (i < 0) return -1;
            }
            else if (ch == '{' || ch == '[')
            {
                depth++;
            }
            else if (ch == '}' || ch == ']')
            {
                depth--;
                if (depth == 0) return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Splits obj into its top-level members at commas of depth zero, then drops members whose key
    /// is in keys. Returns null when obj does not start with a brace, has an unterminated string,
    /// never closes, or has text after its closing brace; callers treat null as a parse failure.
    /// </summary>
    internal static string DropObjectKeys(string obj, string[] keys)
    {
        if (string.IsNullOrEmpty(obj) || obj[0] != '{') return null;
        var members = new List<string>();
        int depth = 0;
        int start = 1;
        bool closed = false;
        for (int i = 1; i < obj.Length; i++)
        {
            char ch = obj[i];
            if (ch == '"')
            {
                i = JsonStringEnd(obj, i);
                if (i < 0) return null;
            }
            else if (ch == '{' || ch == '[')
            {
                depth++;
            }
            else if (ch == '}' || ch == ']')
            {
                if (depth == 0)
                {
                    if (i != obj.Length - 1) return null;
                    members.Add(obj.Substring(start, i - start));
                    closed = true;
                    break;
                }
                depth--;
            }
            else if (ch == ',' && depth == 0)
            {
                // Commas inside nested objects, arrays or strings never split, because depth
                // counts brackets and strings are skipped whole.
                members.Add(obj.Substring(start, i - start));
                start = i + 1;
            }
        }
        if (!closed) return null;
        var kept = new List<string>();
        bool dropped = false;
        foreach (string member in members)
        {
            string m = member.Trim();
            // An empty member, as from {} or a trailing comma, is dropped without counting as a
            // removal.
            if (m == "") continue;
            if (m[0] == '"')
            {
                int keyEnd = JsonStringEnd(m, 0);
                // The key is compared as the raw characters between its quotes, with no
                // unescaping.
                if (keyEnd > 0 && Array.IndexOf(keys, m.Substring(1, keyEnd - 1)) >= 0)
                {
                    dropped = true;
                    continue;
                }
            }
            kept.Add(m);
        }
        // Returning obj itself when nothing matched lets the caller see no change. A rebuilt
        // object has its members trimmed and joined by single commas: with keys {"p"}, {"a": 1,
        // "p": 2} becomes {"a": 1}.
        if (!dropped) return obj;
        return "{" + string.Join(",", kept.ToArray()) + "}";
    }

    /// <summary>
    /// Inserts key with rawValue, written as given, as the first member of a JSON object, dropping
    /// leading whitespace. For {"b":2} with key a and raw value 1 the result is {"a":1,"b":2}; for
    /// {} it is {"a":1}. Text that is not an object of at least two characters is returned
    /// unchanged.
    /// </summary>
    internal static string WithTopField(string json, string key, string rawValue)
    {
        string trimmed = (json ?? "").TrimStart();
        if (trimmed.Length < 2 || trimmed[0] != '{') return json;
        string rest = trimmed.Substring(1).TrimStart();
        return "{" + MiniJson.Q(key) + ":" + rawValue + (rest.StartsWith("}", StringComparison.Ordinal) ? "" : ",") + rest;
    }

    /// <summary>
    /// Returns SynGetLightHintBytes whatever line holds.
    /// </summary>
    internal static int OpenClientReserveBytes(string line)
    {
        return SynGetLightHintBytes;
    }

    // ------------------------------------------------------------ answer size

    private static int Utf8Len(string s)
    {
        // Sizes are UTF-8 byte counts, not character counts; null and empty count as zero.
        if (string.IsNullOrEmpty(s)) return 0;
        return Encoding.UTF8.GetByteCount(s);
    }

    /// <summary>
    /// Re-serialises values produced by MiniJson: objects, lists, strings, booleans, null and
    /// doubles. Anything else is written as its ToString text in quotes. Every size measured below
    /// comes from this output, not from the original text.
    /// </summary>
    internal static string JsonText(object v)
    {
        if (v == null) return "null";
        if (v is string str) return MiniJson.Q(str);
        if (v is bool flag) return flag ? "true" : "false";
        if (v is double d)
        {
            // Whole doubles under 1e15 print without a decimal part, so 3.0 becomes 3 while 2.5
            // goes through the round-trip format. This is why counts added to reports as doubles
            // still print as integers.
            if (Math.Abs(d) < 1e15 && d == Math.Floor(d))
                return ((long)d).ToString(CultureInfo.InvariantCulture);
            return d.ToString("R", CultureInfo.InvariantCulture);
        }
        if (v is Dictionary<string, object> dict)
        {
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (KeyValuePair<string, object> kv in dict)
            {
                if (!first) sb.Append(",");
                first = false;
                sb.Append(MiniJson.Q(kv.Key)).Append(":").Append(JsonText(kv.Value));
            }
            return sb.Append("}").ToString();
        }
        if (v is List<object> list)
        {
            var sb = new StringBuilder("[");
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append(JsonText(list[i]));
            }
            return sb.Append("]").ToString();
        }
        return MiniJson.Q(v.ToString());
    }

    internal static string FitOpenProjectAnswer(string fwd, List<string> altri, bool rulesShownAbove, out string info)
    {
        // Wraps the single flag into an OpenShown with only RulesAbove set; its other members
        // stay as the parameterless constructor leaves them.
        return FitOpenProjectAnswer(fwd, altri, new OpenShown { RulesAbove = rulesShownAbove }, out info);
    }

    private static bool NotaLunga(string k)
    {
        // Keys counted as long notes: note, why_note, anything ending in _note or _notes,
        // note_openers, also_never_trimmed, and any key starting with headline_.
        return k == "note" || k == "why_note"
            || k.EndsWith("_note", StringComparison.Ordinal) || k.EndsWith("_notes", StringComparison.Ordinal)
            || k == "note_openers" || k == "also_never_trimmed"
            || k.StartsWith("headline_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Cuts s after the earliest ". ", ": " or "; " found before index 200, keeping the separator's
    /// first character; the search starts at index 40, or at 0 when s has 40 characters or fewer.
    /// Without such a cut, s longer than 200 characters is cut at 200, and shorter s is kept whole.
    /// " [shortened]" is appended to any non-empty input, so a 300-character note with ". " at 60
    /// becomes its first 61 characters plus the marker.
    /// </summary>
    internal static string FirstSentence(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        int cut = -1;
        foreach (string sep in new[] { ". ", ": ", "; " })
        {
            int p = s.IndexOf(sep, 40 < s.Length ? 40 : 0, StringComparison.Ordinal);
            if (p > 0 && p < 200 && (cut < 0 || p < cut)) cut = p;
        }
        return (cut > 0 ? s.Substring(0, cut + 1) : s.Length > 200 ? s.Substring(0, 200) : s) + " [shortened]";
    }

    private static int AccorciaNote(Dictionary<string, object> d, int prof, ref int bytes)
    {
        // Objects at nesting levels 0 to 4 are processed. Lists are not entered, so notes inside
        // arrays stay as they are.
        if (d == null || prof > 4) return 0;
        int count = 0;
        // Keys are copied to a list first, so d can be written during the loop.
        foreach (string key in new List<string>(d.Keys))
        {
            object value = d[key];
            if (value is string text)
            {
                // Only note-like keys whose text exceeds OpenNoteKeep bytes are cut, and bytes
                // gains the old size minus the new.
                if (NotaLunga(key) && Utf8Len(text) > OpenNoteKeep)
                {
                    string shortText = FirstSentence(text);
                    bytes += Utf8Len(text) - Utf8Len(shortText);
                    d[key] = shortText;
                    count++;
                }
            }
            else if (value is Dictionary<string, object> child)
            {
                count += AccorciaNote(child, prof + 1, ref bytes);
            }
        }
        return count;
    }

    internal static string FitOpenProjectAnswer(string fwd, List<string> altri, OpenShown sh, out string info)
    {
        info = "";
        // Empty input is returned with an empty info.
        if (string.IsNullOrEmpty(fwd)) return fwd;
        // A null OpenShown is treated as a default one.
        if (sh == null) sh = new OpenShown();
        // altri are other parts counted against the same budget, so their bytes are added to this
        // answer's size for every check below.
        int altriB = 0;
        if (altri != null)
            foreach (string other in altri) altriB += Utf8Len(other);
        int limite = 11400;
        int before = altriB + Utf8Len(fwd);
        // An answer already within limite goes back untouched, and info says so.
        if (before <= limite)
        {
            info = "ANSWER SIZE: " + before + " bytes, within the " + OPEN_ANSWER_MAX_BYTES
                + " this answer is kept under; nothing was moved by the client.";
            return fwd;
        }
        // Text that MiniJson cannot parse as an object is returned as it came.
        Dictionary<string, object> root = MiniJson.ParseObject(fwd);
        if (root == null)
        {
            info = "ANSWER SIZE: " + before + " bytes, above the " + OPEN_ANSWER_MAX_BYTES
                + " this answer is kept under, and it is not JSON: nothing could be moved.";
            return fwd;
        }
        // coordination is looked up under grant first, then at the root. data is context.data, or
        // context itself when it directly holds brief, memory or changelog. Either may stay null.
        var grant = MiniJson.Obj(root, "grant");
        var coord = MiniJson.Obj(grant ?? root, "coordination");
        if (coord == null && grant != null) coord = MiniJson.Obj(root, "coordination");
        var context = MiniJson.Obj(root, "context");
        var data = MiniJson.Obj(context, "data");
        if (data == null && context != null
            && (context.ContainsKey("brief") || context.ContainsKey("memory") || context.ContainsKey("changelog")))
            data = context;

        var spost = new List<object>();
        // misura re-serialises the whole root on every call, so each check sees every change made
        // so far, at the cost of a full serialisation each time.
        Func<int> misura = () => altriB + Utf8Len(JsonText(root));
        // moved records one relocated part with its byte saving and how to fetch it; zero or
        // negative savings are not recorded.
        Action<string, int, string> moved = (campo, bytes, come) =>
        {
            if (bytes > 0)
                spost.Add(new Dictionary<string, object> { { "field", campo }, { "bytes", (double)bytes }, { "fetch_with", come } });
        };
        var dupNomi = new List<string>();
        int dupB = 0;
        // duplicate pools parts that repeat the text blocks shown above into a single report
        // entry, added once the inventory step is done.
        Action<string, int> duplicate = (campo, bytes) =>
        {
            if (bytes > 0)
            {
                dupNomi.Add(campo);
                dupB += bytes;
            }
        };

        // what the text blocks above already say
        if (coord != null)
        {
            // The steps up to the inventory run whenever coordination exists and the matching flag
            // in sh is set, without checking the size first.
            var rules = MiniJson.Obj(coord, "rules");
            string rulesText = MiniJson.Str(rules, "text");
            // The rules text counts as the block shown above only if RulesAbove is set and the
            // text starts with that block's opening words. Only texts over 300 bytes are swapped
            // for the stub.
            bool rulesBlock = sh.RulesAbove && rulesText.StartsWith("RULES (always apply", StringComparison.Ordinal);
            if (rulesBlock && Utf8Len(rulesText) > 300)
            {
                string stub = "[the RULES text is the RULES block above, word for word: moved out of this JSON so the answer stays under "
                    + OPEN_ANSWER_MAX_BYTES + " bytes. get_environment returns every rule]";
                rules["text"] = stub;
                moved("grant.coordination.rules.text", Utf8Len(rulesText) - Utf8Len(stub), "the RULES block above; get_environment");
            }
            var ruleItems = MiniJson.Arr(rules, "items");
            // Rule items are replaced by a string only when the rules text passed that same check;
            // their full size is counted, not the net saving.
            if (rulesBlock && ruleItems != null && ruleItems.Count > 0)
            {
                int itemBytes = Utf8Len(JsonText(ruleItems));
                rules["items"] = "[every rule is in the RULES block above; get_environment returns them with their codes]";
                duplicate("rules.items", itemBytes);
            }
            var envRules = MiniJson.Obj(MiniJson.Obj(coord, "always_included"), "environment_rules");
            var envItems = MiniJson.Arr(envRules, "items");
            // Environment rule items depend on RulesAbove alone, with no check of the text.
            if (sh.RulesAbove && envItems != null && envItems.Count > 0)
            {
                int envBytes = Utf8Len(JsonText(envItems));
                envRules["items"] = "[the same rules as the RULES block above]";
                duplicate("always_included.environment_rules.items", envBytes);
            }
            var syn = MiniJson.Obj(coord, "syndication");
            // Syndication is slimmed when ANSWER FIRST or the SYNDICATION block is shown above.
            // needs_reply_topics is always cut to ids, while items and relevant_open are cut only
            // when the SYNDICATION block is shown.
            if (syn != null && (sh.AnswerFirstAbove || sh.SynBlockAbove))
            {
                int synBytes = Utf8Len(JsonText(syn));
                // idsOnly keeps conversation_id, question_id, short_code and priority from each
                // topic object; entries that are not objects are dropped, and a null list yields
                // an empty one.
                Func<List<object>, List<object>> idsOnly = list =>
                {
                    var kept = new List<object>();
                    if (list != null)
                    {
                        foreach (object o in list)
                        {
                            if (!(o is Dictionary<string, object> topic)) continue;
                            var slimTopic = new Dictionary<string, object>();
                            foreach (string key in new[] { "conversation_id", "question_id", "short_code", "priority" })
                                if (topic.ContainsKey(key)) slimTopic[key] = topic[key];
                            kept.Add(slimTopic);
                        }
                    }
                    return kept;
                };
                var slim = new Dictionary<string, object>();
                foreach (KeyValuePair<string, object> kv in syn)
                {
                    // answer_first is always dropped, and note only with the SYNDICATION block;
                    // every other key is copied as it is.
                    if (kv.Key == "needs_reply_topics"
                        || (sh.SynBlockAbove && (kv.Key == "items" || kv.Key == "relevant_open")))
                        slim[kv.Key] = idsOnly(kv.Value as List<object>);
                    else if (kv.Key != "answer_first" && !(sh.SynBlockAbove && kv.Key == "note"))
                        slim[kv.Key] = kv.Value;
                }
                // A texts_above key already present is kept.
                if (!slim.ContainsKey("texts_above"))
                    slim["texts_above"] = "the ANSWER FIRST / SYNDICATION blocks above carry these conversations in full; syndication_get <code> reads one";
                coord["syndication"] = slim;
                // The saving recorded is the size of the old syndication minus the slimmed one.
                duplicate("syndication (texts)", synBytes - Utf8Len(JsonText(slim)));
            }
            var ctxMode = MiniJson.Obj(coord, "context_mode");
            // With the context line shown above, note and read_everything are removed from
            // context_mode and the other keys kept; nothing changes if neither key exists.
            if (ctxMode != null && sh.CtxLineAbove)
            {
                int ctxBytes = 0;
                foreach (string key in new[] { "note", "read_everything" })
                    if (ctxMode.ContainsKey(key)) ctxBytes += Utf8Len(JsonText(ctxMode[key]));
                if (ctxBytes > 0)
                {
                    var rest = new Dictionary<string, object>();
                    foreach (KeyValuePair<string, object> kv in ctxMode)
                        if (kv.Key != "note" && kv.Key != "read_everything") rest[kv.Key] = kv.Value;
                    coord["context_mode"] = rest;
                    duplicate("context_mode.{note,read_everything}", ctxBytes);
                }
            }
            if (sh.LangAbove && coord.ContainsKey("content_language_note"))
            {
                int langBytes = Utf8Len(JsonText(coord["content_language_note"]));
                coord["content_language_note"] = "[the CONTENT LANGUAGE line above]";
                duplicate("content_language_note", langBytes - 34);
            }
            if (sh.DomainHeadAbove && coord.ContainsKey("domain_proof_headline"))
            {
                int headBytes = Utf8Len(JsonText(coord["domain_proof_headline"]));
                coord["domain_proof_headline"] = "[the line under SESSION OPEN above]";
                duplicate("domain_proof_headline", headBytes - 37);
            }
            var serverTrunc = MiniJson.Obj(coord, "truncated_by_reference");
            // A server's own truncation report keeps its other fields but loses its notes and
            // over_max_bytes, and its moved list is cut to field and fetch_with per item. The
            // saving is listed as moved, readable from the whole answer file.
            if (serverTrunc != null)
            {
                int truncBytes = Utf8Len(JsonText(serverTrunc));
                var lean = new Dictionary<string, object>();
                foreach (KeyValuePair<string, object> kv in serverTrunc)
                {
                    if (kv.Key == "note" || kv.Key == "lists_compacted_note" || kv.Key == "over_max_bytes") continue;
                    if (kv.Key == "moved" && kv.Value is List<object> movedList)
                    {
                        var fields = new List<object>();
                        foreach (object o in movedList)
                            if (o is Dictionary<string, object> item)
                                fields.Add(new Dictionary<string, object> { { "field", MiniJson.Str(item, "field") }, { "fetch_with", MiniJson.Str(item, "fetch_with") } });
                        lean[kv.Key] = fields;
                    }
                    else
                    {
                        lean[kv.Key] = kv.Value;
                    }
                }
                coord["truncated_by_reference"] = lean;
                moved("grant.coordination.truncated_by_reference (notes)", truncBytes - Utf8Len(JsonText(lean)), "whole_answer_file");
            }
        }

        // an empty inventory nobody asked for
        var inventory = MiniJson.Obj(data, "inventory");
        // The inventory is stubbed only when its note starts with omitted_for_size, both counts
        // are zero and it has no entries.
        if (inventory != null && MiniJson.Str(inventory, "note").StartsWith("omitted_for_size", StringComparison.Ordinal)
            && MiniJson.Num(inventory, "count", 0L) == 0L && MiniJson.Num(inventory, "contents_count", 0L) == 0L)
        {
            var entries = MiniJson.Arr(inventory, "entries");
            if (entries == null || entries.Count == 0)
            {
                int invBytes = Utf8Len(JsonText(inventory));
                var stub = new Dictionary<string, object>
                {
                    { "complete", false },
                    { "note", "not looked at: pass include_snapshot:true for an inventory; read_many and grep_files take a folder or a glob in ONE login" }
                };
                // The stub replaces it only if that saves more than 50 bytes.
                if (invBytes > Utf8Len(JsonText(stub)) + 50)
                {
                    data["inventory"] = stub;
                    moved("context.data.inventory (empty, not requested)", invBytes - Utf8Len(JsonText(stub)), "include_snapshot:true");
                }
            }
        }
        // All duplicates go into one entry naming each field, with their summed bytes.
        if (dupNomi.Count > 0)
            spost.Add(new Dictionary<string, object>
            {
                { "field", "grant.coordination: " + string.Join(", ", dupNomi.ToArray()) },
                { "bytes", (double)dupB },
                { "fetch_with", "the text blocks above say the same" }
            });

        // brief: section 1 out
        if (data != null && misura() > limite && !sh.Include.Contains("brief"))
        {
            // From here on, each step runs only while the answer is still over limite and its
            // section is not in sh.Include. The order is fixed: brief, memory, changelog, notes,
            // Compact, then the movable list.
            string brief = MiniJson.Str(data, "brief");
            int restAt = brief.IndexOf(BriefRestMarker, StringComparison.Ordinal);
            // A brief with no rest marker, or one that starts with it, stays whole.
            if (restAt > 0)
            {
                string withCard = AgentMcpBriefCards.BriefWithOpenCard(brief, sh.OpenCard, sh.CardsSection);
                // The OPEN-card version from BriefWithOpenCard is used when it exists and is
                // smaller; otherwise the section before the marker is swapped for a header naming
                // its size.
                if (withCard != null && Utf8Len(withCard) < Utf8Len(brief))
                {
                    data["brief"] = withCard;
                    moved("context.data.brief (section 1 -> OPEN card)", Utf8Len(brief) - Utf8Len(withCard), "project_memory name=BRIEF section=1");
                }
                else
                {
                    int firstBytes = Utf8Len(brief.Substring(0, restAt));
                    // Size is rounded up to whole KB: a 2500-byte first section reads as 3 KB.
                    int kb = (int)Math.Ceiling(firstBytes / 1024d);
                    data["brief"] = "## GalsaTra protocol brief - its first section (the mental model, " + kb
                        + " KB) is NOT included here, to keep open_project under " + OPEN_ANSWER_MAX_BYTES
                        + " bytes: project_memory name=BRIEF section=1 reads it when you need it.\n"
                        + brief.Substring(restAt + 1);
                    moved("context.data.brief (section 1)", firstBytes, "project_memory name=BRIEF section=1");
                }
            }
        }

        // memory: newest last, emptied from the end
        var memory = MiniJson.Arr(data, "memory");
        // Memory entries are emptied from the last one backward, one at a time, stopping as soon
        // as the answer fits. Entries that are not objects or have empty content are skipped.
        if (memory != null && misura() > limite && !sh.Include.Contains("memory"))
        {
            int emptied = 0;
            int memBytes = 0;
            for (int idx = memory.Count - 1; idx >= 0 && misura() > limite; idx--)
            {
                if (!(memory[idx] is Dictionary<string, object> entry)) continue;
                string content = MiniJson.Str(entry, "content");
                if (content.Length == 0) continue;
                memBytes += Utf8Len(content);
                emptied++;
                // Only content is cleared; the entry's other fields stay, and the two flags mark
                // it as moved.
                entry["content"] = null;
                entry["omitted"] = true;
                entry["moved_by_reference"] = true;
            }
            if (emptied > 0)
                spost.Add(new Dictionary<string, object>
                {
                    { "field", "context.data.memory[].content" },
                    { "entries", (double)emptied },
                    { "bytes", (double)memBytes },
                    { "fetch_with", "project_memory name=<entry name> (name and first_line stay here)" }
                });
        }

        if (data != null && misura() > limite && !sh.Include.Contains("changelog"))
        {
            string changelog = MiniJson.Str(data, "changelog");
            // A changelog of 200 bytes or less is left inline; the bytes recorded are its full
            // size, not the net saving.
            if (Utf8Len(changelog) > 200)
            {
                data["changelog"] = "[moved by reference to keep open_project under " + OPEN_ANSWER_MAX_BYTES
                    + " bytes: project_memory name=CHANGELOG returns it]";
                moved("context.data.changelog", Utf8Len(changelog), "project_memory name=CHANGELOG");
            }
        }

        if (coord != null && misura() > limite && !sh.Include.Contains("notes"))
        {
            int notesBytes = 0;
            // Shortens every long note found, without re-checking the size between notes.
            int shortened = AccorciaNote(coord, 0, ref notesBytes);
            if (shortened > 0)
                spost.Add(new Dictionary<string, object>
                {
                    { "field", "grant.coordination notes (\"note\", \"*_note\", \"headline_*\" over " + OpenNoteKeep + " bytes)" },
                    { "entries", (double)shortened },
                    { "bytes", (double)notesBytes },
                    { "fetch_with", "whole_answer_file" }
                });
        }

        // Compact gets the include set, a predicate telling whether the answer is still over the
        // limit, a size function and the moved callback, so its moves are measured and reported
        // like the ones here.
        AgentMcpOpen.Compact(coord, sh.Include, () => misura() > limite, v => Utf8Len(JsonText(v)), moved);

        if (coord != null && misura() > limite)
        {
            // Each movable entry holds a dotted path under coordination and its fetch_with text.
            // The loop stops once the answer fits, and a path whose section is in sh.Include is
            // skipped.
            foreach (string[] movable in OpenServerMovable)
            {
                if (misura() <= limite) break;
                if (sh.Include.Contains(AgentMcpOpen.SectionOf(movable[0]))) continue;
                string[] path = movable[0].Split('.');
                var node = coord;
                for (int p = 0; p < path.Length - 1 && node != null; p++) node = MiniJson.Obj(node, path[p]);
                string leaf = path[path.Length - 1];
                // Missing, null or string values are skipped, so a part already replaced by a stub
                // is not moved twice.
                if (node == null || !node.ContainsKey(leaf) || node[leaf] == null || node[leaf] is string) continue;
                // A project_program in DELTA mode stays inline.
                if (movable[0] == "team_brief.project_program"
                    && node[leaf] is Dictionary<string, object> program
                    && MiniJson.Str(program, "mode") == "DELTA") continue;
                int size = Utf8Len(JsonText(node[leaf]));
                // Parts under 300 bytes are left in place.
                if (size >= 300)
                {
                    node[leaf] = "[moved by reference: " + movable[1] + "]";
                    moved("grant.coordination." + movable[0], size, movable[1]);
                }
            }
        }

        // If nothing at all was moved, the original text is returned, not a re-serialisation.
        if (spost.Count == 0)
        {
            info = "ANSWER SIZE: " + before + " bytes, above the " + OPEN_ANSWER_MAX_BYTES
                + " this answer is kept under, and nothing more could be moved: what is left must stay inline.";
            return fwd;
        }
        string wholeFile = null;
        try
        {
            // SaveWhole receives the original, unshrunk text; a null delegate or a throw just
            // leaves the report without whole_answer_file.
            if (sh.SaveWhole != null) wholeFile = sh.SaveWhole(fwd);
        }
        catch
        {
            wholeFile = null;
        }
        // bytes_after starts at 0 and is filled in once the report is in place, because the report
        // itself adds to the size.
        var report = new Dictionary<string, object>
        {
            { "max_bytes", (double)OPEN_ANSWER_MAX_BYTES },
            { "bytes_before", (double)before },
            { "bytes_after", 0d },
            { "moved", spost }
        };
        if (wholeFile != null) report["whole_answer_file"] = wholeFile;
        report["note"] = "Moved BY REFERENCE, nothing lost (fetch_with" + (wholeFile != null ? "; all of it in whole_answer_file" : "")
            + "). Never moved: session, RULES, conversations waiting, the delta, overlaps, open risks, unfinished business.";
        // Without data, the report goes under coordination, or at the root when there is no
        // coordination.
        if (data == null)
        {
            if (coord != null) coord["client_truncated_by_reference"] = report;
            else root["client_truncated_by_reference"] = report;
        }
        else
        {
            // the report goes first in context.data
            var front = new Dictionary<string, object> { { "truncated_by_reference", report } };
            // A new dictionary is built with the report inserted first, followed by the other data
            // keys; a truncated_by_reference already in data is replaced by this report.
            foreach (KeyValuePair<string, object> kv in data)
                if (kv.Key != "truncated_by_reference") front[kv.Key] = kv.Value;
            // The new dictionary takes the place data came from: the whole context when data was
            // context itself, otherwise context.data.
            if (data == context) root["context"] = front;
            else context["data"] = front;
        }
        // measured twice: the count's own digits change the size
        int after = misura();
        report["bytes_after"] = (double)after;
        after = misura();
        report["bytes_after"] = (double)after;
        // The over_max_bytes message is added after the final count, so bytes_after does not
        // include it.
        if (after > limite) report["over_max_bytes"] = "Still above max_bytes: what is left must stay inline.";
        string result = JsonText(root);
        // The "now" figure is measured on the returned text plus altri.
        info = "ANSWER SIZE: " + before + " bytes before, " + (altriB + Utf8Len(result)) + " now (kept under "
            + OPEN_ANSWER_MAX_BYTES + "): " + spost.Count
            + " part(s) moved BY REFERENCE, see context.data.truncated_by_reference"
            + (wholeFile != null ? "; the whole answer is saved in " + wholeFile : "") + ".";
        return result;
    }
}

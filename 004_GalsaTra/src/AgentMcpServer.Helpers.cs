/*
 * The small text helpers the other pieces of the agent server call and that no piece held: the
 * light JSON scanners over a request line (method, raw id, arguments, balanced objects, top-level
 * keys), one-line and capped renderings, the session headers of a bridge answer, the pre-write
 * counters and summaries, the write-part splitting and merging of deferred writes, and the
 * syndication walkers. Each one is written from what its callers expect of it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    internal static partial class AgentMcpServer
    {
        // ---- request line scanners ------------------------------------------------------

        /// <summary>The "method" of a JSON-RPC line, or null.</summary>
        private static string JMethod(string line)
        {
            string m = TopLevelRaw(line ?? "", "method");
            if (m == null || m.Length < 2 || m[0] != '"') return null;
            return JStr("{\"m\":" + m + "}", "m");
        }

        /// <summary>The "id" of a JSON-RPC line as raw JSON text (a number or a quoted string), or
        /// null when the line carries no id (a notification).</summary>
        private static string JRawId(string line)
        {
            string id = TopLevelRaw(line ?? "", "id");
            if (id == null) return null;
            id = id.Trim();
            return id.Length == 0 || id == "null" ? null : id;
        }

        /// <summary>The params.arguments object of a tools/call line; the line itself when it has
        /// none, so a key search still reads the caller's own text.</summary>
        private static string _argOnly(string line)
        {
            if (string.IsNullOrEmpty(line)) return line;
            string p = BalancedAfter(line, "params", '{', '}');
            string a = p != null ? BalancedAfter(p, "arguments", '{', '}') : null;
            return a ?? line;
        }

        /// <summary>The balanced open..close text that follows the first "key": in s, or null.
        /// Strings inside are skipped, so brackets in values do not count.</summary>
        private static string BalancedAfter(string s, string key, char open, char close)
        {
            if (string.IsNullOrEmpty(s)) return null;
            int k = s.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return null;
            int i = k + key.Length + 2;
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            if (i >= s.Length || s[i] != ':') return null;
            i++;
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            if (i >= s.Length || s[i] != open) return null;
            int depth = 0; bool inStr = false, esc = false;
            for (int j = i; j < s.Length; j++)
            {
                char c = s[j];
                if (inStr) { if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') inStr = false; continue; }
                if (c == '"') { inStr = true; continue; }
                if (c == open) depth++;
                else if (c == close) { depth--; if (depth == 0) return s.Substring(i, j - i + 1); }
            }
            return null;
        }

        /// <summary>The keys of a JSON object's top level, in their order.</summary>
        internal static List<string> TopLevelKeys(string obj)
        {
            var keys = new List<string>();
            var o = MiniJson.ParseObject(obj ?? "");
            if (o != null) keys.AddRange(o.Keys);
            return keys;
        }

        /// <summary>obj with key set to an integer as its last member (an earlier one removed).</summary>
        private static string WithIntLast(string obj, string key, int value)
        {
            string o = AgentControlBridge.WithoutTopKeys(string.IsNullOrEmpty(obj) ? "{}" : obj, key).TrimEnd();
            if (!o.EndsWith("}", StringComparison.Ordinal)) return obj;
            string inner = o.Substring(0, o.Length - 1).TrimEnd();
            return inner + (inner.EndsWith("{", StringComparison.Ordinal) ? "" : ",") + "\"" + JEsc(key) + "\":" + value.ToString(CultureInfo.InvariantCulture) + "}";
        }

        /// <summary>The first non-empty string field among keys.</summary>
        private static string FirstField(string json, params string[] keys)
        {
            foreach (string k in keys) { string v = JStr(json ?? "", k); if (v != "") return v; }
            return "";
        }

        // ---- one-line renderings --------------------------------------------------------

        /// <summary>Whitespace runs become one space; cut at max with "...".</summary>
        private static string OneLine(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            bool space = false;
            foreach (char c in s)
            {
                if (c == '\r' || c == '\n' || c == '\t' || c == ' ') { if (!space && sb.Length > 0) sb.Append(' '); space = true; continue; }
                sb.Append(c); space = false;
            }
            string t = sb.ToString().Trim();
            return max > 3 && t.Length > max ? t.Substring(0, max - 3) + "..." : t;
        }

        /// <summary>A text cut to max characters ("..." marks the cut); null gives "".</summary>
        private static string Cap(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return max > 3 && s.Length > max ? s.Substring(0, max - 3) + "..." : s;
        }

        /// <summary>A syndication value on one line: control characters dropped, whitespace folded,
        /// cut at max.</summary>
        internal static string SynLineOf(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(char.IsControl(c) ? ' ' : c);
            return OneLine(sb.ToString(), max);
        }

        /// <summary>"CLASS n, CLASS m" of a per-class tally.</summary>
        private static string PerClasse(SortedDictionary<string, int> perClass)
        {
            var parts = new List<string>();
            if (perClass != null) foreach (var kv in perClass) parts.Add(kv.Key + " " + kv.Value);
            return string.Join(", ", parts.ToArray());
        }

        // ---- session headers of a bridge answer -----------------------------------------

        /// <summary>Seconds left to the session's deadline as the bridge reports it; -1 when absent.</summary>
        private static int SessionSecondsFrom(HttpWebResponse resp)
        {
            try
            {
                string v = resp?.Headers?[SessionSecondsHeader];
                return int.TryParse((v ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int s) ? s : -1;
            }
            catch { return -1; }
        }
        private static int SessionSecondsFrom(HttpResponseMessage resp)
        {
            try
            {
                if (resp != null && resp.Headers.TryGetValues(SessionSecondsHeader, out var vs))
                    foreach (string v in vs) if (int.TryParse((v ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int s)) return s;
            }
            catch { }
            return -1;
        }

        /// <summary>True when the bridge says the deadline is the absolute one.</summary>
        private static bool SessionHardCapFrom(HttpWebResponse resp)
        {
            try { return (resp?.Headers?[SessionHardCapHeader] ?? "").Trim() == "1"; } catch { return false; }
        }
        private static bool SessionHardCapFrom(HttpResponseMessage resp)
        {
            try
            {
                if (resp != null && resp.Headers.TryGetValues(SessionHardCapHeader, out var vs))
                    foreach (string v in vs) if ((v ?? "").Trim() == "1") return true;
            }
            catch { }
            return false;
        }

        // ---- pre-write ------------------------------------------------------------------

        /// <summary>Counts the findings of a pre-write answer: new ones (and those of them that do
        /// not hold the write), already known ones (and those written by this agent), per class.</summary>
        private static PreWriteConti CountPreWrite(string pr)
        {
            var c = new PreWriteConti();
            foreach (string f in SplitTopLevelObjects(ExtractJsonArray(pr ?? "", "findings")))
            {
                string cl = JStr(f, "class"); if (cl == "") cl = "OTHER";
                if (Regex.IsMatch(f, "\"new_to_you\"\\s*:\\s*true"))
                {
                    c.Nuovi++;
                    if (!Regex.IsMatch(f, "\"warn\"\\s*:\\s*true"))
                    {
                        c.NuoviNonFermano++;
                        c.NuoviNonFermanoPerClasse.TryGetValue(cl, out int n1); c.NuoviNonFermanoPerClasse[cl] = n1 + 1;
                    }
                }
                else
                {
                    c.Noti++;
                    if (Regex.IsMatch(f, "\"yours\"\\s*:\\s*true")) c.Tuoi++;
                    c.NotiPerClasse.TryGetValue(cl, out int n2); c.NotiPerClasse[cl] = n2 + 1;
                }
            }
            return c;
        }

        /// <summary>The headline of a pre-write answer: how many findings are new and how many of
        /// them hold the write.</summary>
        private static string PreWriteHeadline(string pr)
        {
            PreWriteConti c = CountPreWrite(pr);
            int holding = c.Nuovi - c.NuoviNonFermano;
            string nw = Regex.Match(pr ?? "", "\"new_warnings\"\\s*:\\s*(\\d+)").Groups[1].Value;
            var sb = new StringBuilder();
            sb.Append(c.Nuovi).Append(" new finding(s) about these files");
            if (holding > 0) sb.Append(", ").Append(holding).Append(" of them to read before writing");
            if (nw != "") sb.Append(" (new_warnings ").Append(nw).Append(")");
            if (c.Noti > 0) sb.Append("; ").Append(c.Noti).Append(" you already know (").Append(PerClasse(c.NotiPerClasse)).Append(")");
            return sb.ToString();
        }

        /// <summary>The findings of a pre-write answer, one line each (the new ones), followed by
        /// the planning digest and the syndication hints.</summary>
        private static string SummarizePreWrite(string pr)
        {
            var sb = new StringBuilder();
            foreach (string f in SplitTopLevelObjects(ExtractJsonArray(pr ?? "", "findings")))
            {
                if (!Regex.IsMatch(f, "\"new_to_you\"\\s*:\\s*true")) continue;
                sb.Append("- ").Append(JStr(f, "class"));
                if (Regex.IsMatch(f, "\"warn\"\\s*:\\s*true")) sb.Append(" (read before writing)");
                string paths = ExtractJsonArray(f, "paths");
                if (!string.IsNullOrEmpty(paths) && paths.Trim() != "[]") sb.Append(" paths=").Append(OneLine(paths, 300));
                string text = FirstField(f, "text");
                if (text != "") sb.Append(" : ").Append(OneLine(text, SCR95_LONG_LINE));
                string why = FirstField(f, "why");
                if (why != "") sb.Append(" | why: ").Append(OneLine(why, SCR95_LONG_LINE));
                sb.Append("\n");
            }
            string pdg = PlanEnvDigest(pr);
            if (pdg != null) sb.Append(pdg).Append("\n");
            string hints = SyndicationHints(pr, true);
            if (hints != null) sb.Append(hints).Append("\n");
            string dd = JStr(pr ?? "", "deep_dive");
            if (dd != "") sb.Append("Full detail: ").Append(dd);
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>The planning digest of a pre-write answer, for a write that goes ahead.</summary>
        private static string PlanEnvDigestForWrite(string pr) { return PlanEnvDigest(pr); }

        /// <summary>The note of a pre-write that does not stop the write: the new findings that
        /// never hold it, then the digest; null when there is nothing to say.</summary>
        private static string PreWriteNoStopNote(string pr, string digest)
        {
            PreWriteConti c = CountPreWrite(pr);
            string head = c.NuoviNonFermano > 0
                ? "GalsaTra pre-write: " + c.NuoviNonFermano + " new finding(s) about these files that do not hold this write (" + PerClasse(c.NuoviNonFermanoPerClasse) + "); the write went ahead."
                : null;
            if (head == null) return digest;
            return digest != null ? head + "\n" + digest : head;
        }

        /// <summary>The key of "these findings for this call": grant, tool, paths and the new findings' keys.</summary>
        private static string PreWriteHoldKey(string grantId, string tool, List<string> paths, string pr)
        {
            var sb = new StringBuilder();
            sb.Append(grantId ?? "").Append('\n').Append(tool ?? "").Append('\n');
            if (paths != null) { var p = new List<string>(paths); p.Sort(StringComparer.Ordinal); sb.Append(string.Join("|", p.ToArray())); }
            sb.Append('\n');
            foreach (string f in SplitTopLevelObjects(ExtractJsonArray(pr ?? "", "findings")))
                if (Regex.IsMatch(f, "\"new_to_you\"\\s*:\\s*true")) sb.Append(JStr(f, "key") != "" ? JStr(f, "key") : JStr(f, "class") + ":" + JStr(f, "text")).Append('\n');
            using (SHA256 h = SHA256.Create()) return Sha256Hex(h.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
        }

        /// <summary>The session key of a line: its grant_id, else the conversation's live session.</summary>
        private static string SessionKey(string line)
        {
            string gid = JStr(_argOnly(line) ?? "", "grant_id");
            if (gid != "") return gid;
            McpSess s = SessFor(line);
            return s != null ? s.LocalGrant : "";
        }

        /// <summary>Drops from a note the lines this session was already told; records the rest.</summary>
        private static string KnownLineOnce(string nota, string sessionKey)
        {
            if (string.IsNullOrEmpty(nota) || string.IsNullOrEmpty(sessionKey)) return nota;
            var kept = new List<string>();
            lock (_heldLock)
            {
                if (_knownSaid.Count > 5000) _knownSaid.Clear();
                foreach (string l in nota.Split('\n'))
                {
                    string k = sessionKey + "\n" + l;
                    if (l.Trim().Length > 0 && _knownSaid.ContainsKey(k)) continue;
                    if (l.Trim().Length > 0) _knownSaid[k] = sessionKey;
                    kept.Add(l);
                }
            }
            string r = string.Join("\n", kept.ToArray()).Trim('\n');
            return r.Length == 0 ? null : r;
        }

        /// <summary>The live answer in lines: other sessions and recent changes on the paths.</summary>
        private static string SummarizeLive(string lr)
        {
            var sb = new StringBuilder();
            foreach (string sess in SplitTopLevelObjects(ExtractJsonArray(lr ?? "", "sessions")))
            {
                sb.Append("- ").Append(JStr(sess, "session_ref"));
                string who = JStr(sess, "person"); if (who != "") sb.Append(" (").Append(who).Append(")");
                string obj = JStr(sess, "objective"); if (obj != "") sb.Append(" objective: ").Append(OneLine(obj, LIVE_LINE_TEXT));
                string paths = ExtractJsonArray(sess, "paths");
                if (!string.IsNullOrEmpty(paths)) sb.Append(" - paths: ").Append(OneLine(paths.Trim('[', ']').Replace("\"", ""), LIVE_LINE_PATHS));
                sb.Append("\n");
            }
            foreach (string ch in SplitTopLevelObjects(ExtractJsonArray(lr ?? "", "changes")))
            {
                sb.Append("- changed ").Append(JStr(ch, "path"));
                string by = JStr(ch, "by"); if (by != "") sb.Append(" by ").Append(by);
                string at = JStr(ch, "at_utc"); if (at != "") sb.Append(" at ").Append(at);
                sb.Append("\n");
            }
            string r = sb.ToString().TrimEnd('\n');
            return r.Length == 0 ? "nothing new." : r;
        }

        // ---- deferred and split writes ---------------------------------------------------

        /// <summary>The most the parts of one write request carry (the test seam shrinks it).</summary>
        internal static int WritePartCap { get { return WritePartCapForTest > 0 ? WritePartCapForTest : WritePartCapBytes; } }

        /// <summary>Splits a files[] array into parts whose encoded size stays under cap; an entry
        /// over cap alone goes to tooBig as {path, encoded bytes} (when a list is given).</summary>
        private static List<string> SplitWriteParts(string filesArr, int cap, List<string[]> tooBig)
        {
            var parts = new List<string>();
            var cur = new StringBuilder("["); long curBytes = 2; int curN = 0;
            foreach (string e in SplitTopLevelObjects(filesArr ?? "[]"))
            {
                long b = Encoding.UTF8.GetByteCount(e) + 1;
                if (b + 2 > cap)
                {
                    if (tooBig != null) tooBig.Add(new[] { AgentControlBridge.TopLevelStr(e, "path") ?? "", b.ToString(CultureInfo.InvariantCulture) });
                    continue;
                }
                if (curN > 0 && curBytes + b > cap) { parts.Add(cur.Append("]").ToString()); cur = new StringBuilder("["); curBytes = 2; curN = 0; }
                if (curN++ > 0) cur.Append(",");
                cur.Append(e); curBytes += b;
            }
            if (curN > 0) parts.Add(cur.Append("]").ToString());
            return parts;
        }

        /// <summary>The paths a write answer deferred for its time budget: retry_paths, else the
        /// results whose error is skipped_time_budget.</summary>
        private static List<string> DeferredTimeBudgetPaths(string answer)
        {
            var list = new List<string>();
            var root = MiniJson.ParseObject(answer ?? "");
            var data = MiniJson.Obj(root, "data") ?? root;
            var rp = MiniJson.Arr(data, "retry_paths");
            if (rp != null) { foreach (object o in rp) if (o is string s && s != "") list.Add(s); return list; }
            var res = MiniJson.Arr(data, "results");
            if (res != null)
                foreach (object o in res)
                    if (o is Dictionary<string, object> r && MiniJson.Str(r, "error").StartsWith("skipped_time_budget", StringComparison.Ordinal))
                        list.Add(MiniJson.Str(r, "path"));
            return list;
        }

        /// <summary>A path compared as the server does: forward slashes, no leading "./" or "/".</summary>
        private static string NormWp(string p)
        {
            string s = (p ?? "").Trim().Replace('\\', '/');
            while (s.StartsWith("./", StringComparison.Ordinal)) s = s.Substring(2);
            return s.TrimStart('/');
        }

        /// <summary>The entries of filesArr whose path is among paths, as a JSON array.</summary>
        private static string FilesForPaths(string filesArr, List<string> paths)
        {
            var want = new HashSet<string>(StringComparer.Ordinal);
            foreach (string p in paths ?? new List<string>()) want.Add(NormWp(p));
            var sb = new StringBuilder("["); int n = 0;
            foreach (string e in SplitTopLevelObjects(filesArr ?? "[]"))
                if (want.Contains(NormWp(AgentControlBridge.TopLevelStr(e, "path")))) { if (n++ > 0) sb.Append(","); sb.Append(e); }
            return sb.Append("]").ToString();
        }

        /// <summary>True for an answer that means nothing came back (outcome unknown, no bridge, timeout).</summary>
        private static bool IsNoAnswer(string answer)
        {
            if (string.IsNullOrEmpty(answer)) return true;
            string e = AgentControlBridge.TopLevelStr(answer, "error");
            return e == "OUTCOME_UNKNOWN" || e == "BRIDGE_UNREACHABLE" || e == "ASLEEP_DURING_CALL" || MiniJson.ParseObject(answer) == null;
        }

        /// <summary>Why another re-send round must not start: the call's own deadline is too near
        /// for one more request, or a Codex client would give up waiting first.</summary>
        private static string ContinueRoundRefusal(string clientName, double elapsedMs, double remainingMs)
        {
            if (IsCodexClient(clientName) && elapsedMs + ContinueRoundWorstMs > ContinueCodexCapMs)
                return "your client (Codex) stops waiting for a tool answer after about " + (ContinueCodexCapMs / 1000) + " s and one more request can take " + (ContinueRoundWorstMs / 1000) + " s";
            if (remainingMs < ContinueRoundWorstMs) return "this call's time budget is nearly used up (" + (int)(elapsedMs / 1000) + " s so far)";
            return null;
        }

        /// <summary>The merged answer of a first write and one re-sent part: counts added, the
        /// part's results replace the deferred entries of the same paths, retry_paths recomputed.</summary>
        private static string MergeContinuedWrite(string merged, string answer)
        {
            var a = MiniJson.ParseObject(merged ?? ""); var b = MiniJson.ParseObject(answer ?? "");
            if (a == null || b == null) return merged;
            var da = MiniJson.Obj(a, "data") ?? a; var db = MiniJson.Obj(b, "data") ?? b;
            var newRes = MiniJson.Arr(db, "results") ?? new List<object>();
            var byPath = new HashSet<string>(StringComparer.Ordinal);
            foreach (object o in newRes) if (o is Dictionary<string, object> r) byPath.Add(NormWp(MiniJson.Str(r, "path")));
            var res = new List<object>();
            foreach (object o in MiniJson.Arr(da, "results") ?? new List<object>())
                if (!(o is Dictionary<string, object> r) || !byPath.Contains(NormWp(MiniJson.Str(r, "path")))) res.Add(o);
            res.AddRange(newRes);
            da["results"] = res;
            da["written"] = (double)(MiniJson.Num(da, "written", 0) + MiniJson.Num(db, "written", 0));
            var retry = new List<object>();
            var stillA = MiniJson.Arr(da, "retry_paths");
            var stillB = MiniJson.Arr(db, "retry_paths");
            if (stillA != null || stillB != null)
            {
                if (stillA != null) foreach (object o in stillA) if (o is string s && !byPath.Contains(NormWp(s))) retry.Add(s);
                if (stillB != null) foreach (object o in stillB) if (o is string s) retry.Add(s);
                da["retry_paths"] = retry;
            }
            if (retry.Count == 0 && da.ContainsKey("complete")) da["complete"] = true;
            return AgentMcpDati.JsonOf(a);
        }

        /// <summary>A saved-download answer with the key (saved_to) first and the local path and
        /// grant it names.</summary>
        private static string SavedToFirst(string json, string localAbs, string grantId, string key)
        {
            string rest = AgentControlBridge.WithoutTopKeys(json ?? "{}", key).Trim();
            if (rest.Length < 2 || rest[0] != '{') return json;
            string inner = rest.Substring(1).TrimStart();
            return "{\"" + key + "\":" + MiniJson.Q(localAbs ?? "") + (string.IsNullOrEmpty(grantId) ? "" : ",\"saved_for_grant\":" + MiniJson.Q(grantId)) + (inner.StartsWith("}", StringComparison.Ordinal) ? "" : ",") + inner;
        }

        // ---- syndication -----------------------------------------------------------------

        /// <summary>True for the syndication tools whose op changes state (they carry a request_id).</summary>
        private static bool SyndicationToolChanges(string tool)
        {
            switch (tool)
            {
                case "syndication_post": case "syndication_ask": case "syndication_claim": case "syndication_cancel":
                case "syndication_edit_message": case "syndication_delete_message": case "syndication_request_clarification":
                case "syndication_answer": case "syndication_comment":
                    return true;
                default: return false;
            }
        }

        /// <summary>A fresh request_id: "rq_" and 24 hex digits.</summary>
        private static string NewSyndicationRequestId() { return "rq_" + Guid.NewGuid().ToString("N").Substring(0, 24); }

        /// <summary>A filtered syndication list (no boxes): one row per question.</summary>
        private static string SyndicationFilteredBlock(Dictionary<string, object> data)
        {
            var items = MiniJson.Arr(data, "questions") ?? MiniJson.Arr(data, "items") ?? new List<object>();
            var sb = new StringBuilder("SYNDICATION (" + SynPlural(items.Count, "question", "questions") + "):\n");
            foreach (object o in items) if (o is Dictionary<string, object> d) sb.Append("- ").Append(SynRow(d)).Append("\n");
            sb.Append("syndication_get <Q-id> opens a question with its project context.");
            return SynScrub(sb.ToString());
        }

        /// <summary>Collects the syndication hint lines of an answer: every "syndication_hint"
        /// string and every "syndication_hints" list, nested ones included; with onlyNew, only
        /// the objects not marked new_to_you:false.</summary>
        private static void SynWalk(object node, List<string> lines, bool onlyNew, int depth)
        {
            if (node == null || depth > 12) return;
            if (node is Dictionary<string, object> d)
            {
                if (onlyNew && d.TryGetValue("new_to_you", out object nt) && nt is bool b && !b) return;
                foreach (var kv in d)
                {
                    if (kv.Key == "syndication_hint" && kv.Value is string s && s.Trim() != "") { string l = SynLineOf(s, ONE_LINE_TEXT); if (!lines.Contains(l)) lines.Add(l); }
                    else if (kv.Key == "syndication_hints" && kv.Value is List<object> hl)
                    {
                        foreach (object h in hl)
                        {
                            if (h is string hs && hs.Trim() != "") { string l = SynLineOf(hs, ONE_LINE_TEXT); if (!lines.Contains(l)) lines.Add(l); }
                            else if (h is Dictionary<string, object> hd)
                            {
                                if (onlyNew && hd.TryGetValue("new_to_you", out object hn) && hn is bool hb && !hb) continue;
                                string t = MiniJson.Str(hd, "text"); if (t == "") t = MiniJson.Str(hd, "hint");
                                if (t != "") { string l = SynLineOf(t, ONE_LINE_TEXT); if (!lines.Contains(l)) lines.Add(l); }
                            }
                        }
                    }
                    else SynWalk(kv.Value, lines, onlyNew, depth + 1);
                }
            }
            else if (node is List<object> arr) foreach (object o in arr) SynWalk(o, lines, onlyNew, depth + 1);
        }

        // ---- misc ----------------------------------------------------------------------

        /// <summary>True for a download row whose content was keyed (secret values replaced by placeholders).</summary>
        internal static bool IsKeyed(string row)
        {
            return !string.IsNullOrEmpty(row) && (Regex.IsMatch(row, "\"keyed\"\\s*:\\s*true") || row.IndexOf("__GALSATRA_SECRET_", StringComparison.Ordinal) >= 0);
        }

        /// <summary>The environment a rules call targets: "" for the default (production),
        /// "STAGING" otherwise; anything unknown counts as the default.</summary>
        internal static string RulesTarget(string environment)
        {
            string e = (environment ?? "").Trim().ToUpperInvariant();
            return e == "STAGING" ? "STAGING" : "";
        }

        /// <summary>The fingerprint fields of a read row (sha256 and size of what the server sent).</summary>
        private static string FingerprintFields(string r)
        {
            string sha = JStr(r ?? "", "sha256");
            string size = TopLevelRaw(r ?? "", "size");
            return "\"remote_sha256\":" + MiniJson.Q(sha) + (size != null ? ",\"remote_size\":" + size : "");
        }

        /// <summary>Where a note goes in open_project's content: after its first item (the
        /// session block), else at the start.</summary>
        private static int AfterSessionBlock(string rpc, int contentStart)
        {
            if (contentStart >= rpc.Length || rpc[contentStart] != '{') return contentStart;
            int depth = 0; bool inStr = false, esc = false;
            for (int j = contentStart; j < rpc.Length; j++)
            {
                char c = rpc[j];
                if (inStr) { if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') inStr = false; continue; }
                if (c == '"') { inStr = true; continue; }
                if (c == '{') depth++;
                else if (c == '}') { depth--; if (depth == 0) { int k = j + 1; return k < rpc.Length && rpc[k] == ',' ? k + 1 : k; } }
            }
            return contentStart;
        }

        /// <summary>At the end of the stdio conversation, every session this conversation holds is
        /// detached on the bridge (the sessions stay open on the server until they end).</summary>
        private static void DetachAll()
        {
            string[] grants;
            lock (_sessLock) { var l = new List<string>(); foreach (var s in _sessioni.Values) if (!string.IsNullOrEmpty(s.LocalGrant)) l.Add(s.LocalGrant); grants = l.ToArray(); }
            foreach (string g in grants)
            {
                try { bool ok; Forward("POST", "/mcp/bridge/detach", "{\"grant_id\":\"" + JEsc(g) + "\"}", out ok); }
                catch (Exception e) { McpDiag.Ex("detach " + g, e); }
            }
        }

        // ---- overloads the short forms delegate to -------------------------------------------

        /// <summary>The note on the time a session has left: null from SessionNoteBelowSeconds up;
        /// with hardCap the deadline is the absolute one; under SessionFolderWarnSeconds the
        /// transfer folder's end is named too.</summary>
        internal static string SessionTimeNote(int secondsLeft, string folder, bool hardCap)
        {
            if (secondsLeft < 0 || secondsLeft >= SessionNoteBelowSeconds) return null;
            int min = secondsLeft / 60;
            string t = "SESSION TIME: " + (min > 0 ? "about " + min + " minute(s)" : secondsLeft + " s") + " left. "
                + (hardCap ? AgentControlBridge.HardCapNote
                           : "Every call extends the session; while you wait without calls, call keep_session_alive.");
            if (secondsLeft < SessionFolderWarnSeconds && !string.IsNullOrEmpty(folder))
                t += " Your transfer folder " + folder + " is deleted when the session ends: move out what you still need.";
            return t;
        }

        /// <summary>stat_many with compare_project: the same paths of two projects compared by
        /// sha256 (size when a side has no sha256). thereError, when set, says why the other
        /// project could not be read; extra is appended as raw members.</summary>
        internal static string CompareStatAcrossProjects(string here, string there, string hereName, string thereName, string thereError, string extra)
        {
            var sb = new StringBuilder("{\"ok\":true,\"compare_project\":" + MiniJson.Q(thereName ?? "") + ",\"project\":" + MiniJson.Q(hereName ?? ""));
            if (!string.IsNullOrEmpty(thereError))
                return sb.Append(",\"compared\":false,\"reason\":").Append(MiniJson.Q("the other project could not be read: " + thereError)).Append(extra ?? "").Append("}").ToString();
            Func<string, Dictionary<string, Dictionary<string, object>>> rows = body =>
            {
                var m = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
                var root = MiniJson.ParseObject(body ?? "");
                var data = MiniJson.Obj(root, "data") ?? root;
                foreach (object o in MiniJson.Arr(data, "results") ?? MiniJson.Arr(data, "files") ?? new List<object>())
                    if (o is Dictionary<string, object> r) { string p = NormWp(MiniJson.Str(r, "path")); if (p != "") m["/" + p] = r; }
                return m;
            };
            var h = rows(here); var th = rows(there);
            var same = new List<string>(); var diff = new List<string>(); var onlyHere = new List<string>(); var onlyThere = new List<string>();
            foreach (var kv in h)
            {
                Dictionary<string, object> o;
                bool hereAbsent = MiniJson.Str(kv.Value, "error") != "" || (kv.Value.TryGetValue("exists", out object ex) && ex is bool eb && !eb);
                if (!th.TryGetValue(kv.Key, out o) || MiniJson.Str(o, "error") != "" || (o.TryGetValue("exists", out object ex2) && ex2 is bool eb2 && !eb2))
                { if (!hereAbsent) onlyHere.Add(kv.Key); continue; }
                if (hereAbsent) { onlyThere.Add(kv.Key); continue; }
                string s1 = MiniJson.Str(kv.Value, "sha256"), s2 = MiniJson.Str(o, "sha256");
                bool eq = s1 != "" && s2 != "" ? s1 == s2 : MiniJson.Num(kv.Value, "size", -1) == MiniJson.Num(o, "size", -2);
                (eq ? same : diff).Add(kv.Key);
            }
            foreach (var kv in th) if (!h.ContainsKey(kv.Key) && MiniJson.Str(kv.Value, "error") == "") onlyThere.Add(kv.Key);
            Func<List<string>, string> arr = l => { var a = new StringBuilder("["); for (int i = 0; i < l.Count; i++) { if (i > 0) a.Append(","); a.Append(MiniJson.Q(l[i])); } return a.Append("]").ToString(); };
            sb.Append(",\"compared\":").Append(same.Count + diff.Count)
              .Append(",\"same\":").Append(arr(same)).Append(",\"different\":").Append(arr(diff))
              .Append(",\"only_here\":").Append(arr(onlyHere)).Append(",\"only_there\":").Append(arr(onlyThere))
              .Append(extra ?? "").Append("}");
            return sb.ToString();
        }
    }
}

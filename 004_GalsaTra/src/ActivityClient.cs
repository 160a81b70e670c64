/*
 * Turns the activity feed into typed rows and back into request criteria. Feed builds a URL from a
 * Query, fetches it on the calling thread and hands the response to ParseFeed. ParseFeed calls
 * ParseItem for each JSON object, and ParseItem fills one Item through the code, file, token and
 * syndication helpers in a fixed order. Filter holds the user's criteria: ToQuery turns them into
 * a server Query, Matches re-applies locally whatever the server did not, and Merge folds polled
 * rows into the held list. ParseEnd splits a session's free-text end-note into titled sections and
 * collects handoff paths. The remaining helpers build dropdown entries, display titles, and time,
 * size and period labels from held items and a clock value passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalsaTra
{
   /// <summary>
   /// Keeps no mutable state of its own: every method works from its arguments, the clock values
   /// passed in and the read-only tables declared at the end.
   /// </summary>
   internal static class ActivityClient
   {
      /// <summary>
      /// Length limit for a syndicated subject, applied through CutText, so a subject is at most
      /// this many characters including the trailing ellipsis.
      /// </summary>
      internal const int SubjectMax = 120;
      /// <summary>
      /// Title of a finished session row: LifecycleOnly compares the whole title with it, while
      /// DisplayTitle only needs it as a prefix and shows what follows.
      /// </summary>
      const string FinishedTitle = "Work session finished";
      internal const string Dropped = "-";

      /// <summary>
      /// ActorKindOf returns these values and Filter.ActorKind is compared against them;
      /// ActorChoices and ActorLabel use KindAgent to mark entries made for agents.
      /// </summary>
      internal const string KindAgent    = "agent";
      internal const string KindDeveloper= "developer";
      internal const string AllAgents = "All agents";
      internal const string AgentMarker = "agent";

      // Tool calls are shown only when this counter produced them.
      internal const string CountedBy   = "galsatra_mcp_client";

      // Token usage and per-tool call counts, each only when the server sent them.
      internal static void ParseTokens(Dictionary<string, object> o, Item it)
      {
         // A missing token block leaves Tokens as it was, and a missing or differently counted
         // tool-call block returns before ToolCalls and ToolCallsTotal are touched.
         if (o == null || it == null) return;
         var t = MiniJson.Obj(o, "token_usage");
         if (t != null)
         {
            var tk = new TokenUsage
            {
               Status = MiniJson.Str(t, "status"),
               Source = MiniJson.Str(t, "source"),
               UnknownReason = MiniJson.Str(t, "unknown_reason"),
            };
            var tot = MiniJson.Obj(t, "total");
            if (tot != null)
            {
               // Each total goes through Whole, so a negative, fractional, non-numeric or huge
               // value stays null and shows as unknown rather than as a wrong number.
               tk.In = Whole(tot, "input");
               tk.Out = Whole(tot, "output");
               tk.CacheRead = Whole(tot, "cache_read");
               tk.CacheWrite = Whole(tot, "cache_write");
            }
            var rows = MiniJson.Arr(t, "by_command");
            if (rows != null) foreach (var o2 in rows)
            {
               var d = o2 as Dictionary<string, object>;
               if (d == null) continue;
               var r = new TokenRow {
                  Command = MiniJson.Str(d, "command"),
                  Calls = Whole(d, "calls"), In = Whole(d, "input"),
                  Out = Whole(d, "output"), Total = Whole(d, "total"), };
               // A by-command row without a command name is dropped even when it carries numbers.
               if (r.Command.Length > 0) tk.Rows.Add(r);
            }
            // The usage block is kept only when it names a status, so a block with totals but no
            // status is discarded whole.
            if (tk.Status.Length > 0) it.Tokens = tk;
         }
         var calls = MiniJson.Obj(o, "galsatra_tool_calls");
         var byTool = MiniJson.Obj(calls, "by_tool");
         // Per-tool counts are taken only from the counter named by CountedBy; from any other
         // source, or with no by_tool object, the method returns here.
         if (byTool == null || MiniJson.Str(calls, "counted_by") != CountedBy) return;
         foreach (var kv in byTool)
         {
            // Tools whose count fails Whole are skipped. The others are appended rather than
            // replacing the list, so calling this twice for one item repeats them.
            var n = Whole(byTool, kv.Key);
            if (n != null) it.ToolCalls.Add(new KeyValuePair<string, long>(kv.Key, n.Value));
         }
         // Busiest tool first, with name order breaking ties: counts read 3, edit 5, apply 3 sort
         // to edit 5, apply 3, read 3.
         it.ToolCalls.Sort((a, b) =>
         {
            if (b.Value != a.Value) return b.Value.CompareTo(a.Value);
            return string.CompareOrdinal(a.Key, b.Key);
         });
         var tot2 = Whole(calls, "total");
         // Without a valid total the field becomes -1, meaning not counted, even when per-tool
         // rows were added above.
         it.ToolCallsTotal = tot2 != null ? tot2.Value : -1;
      }

      /// <summary>
      /// Accepts only a number stored as a double that is whole and in 0 to 1e15 exclusive: 12.0
      /// gives 12, while 12.5, -3, a string or an absent key give null.
      /// </summary>
      static long? Whole(Dictionary<string, object> d, string k)
      {
         object v;
         if (d == null || !d.TryGetValue(k, out v) || !(v is double)) return null;
         var n = (double)v;
         if (n < 0 || n >= 1e15 || n != Math.Floor(n)) return null;
         return (long)n;
      }

      // Blocking: call off the UI thread.
      internal static Page Feed(string bearer, string site, Query q)
      {
         // Any exception from the request is swallowed and leaves the response null, so a failure
         // shows only through what ParseFeed makes of it. A null query falls back to the Query
         // defaults.
         ApiResponse r = null;
         try { r = RemoteApi.GetJson(FeedUrl(site, q ?? new Query()), bearer, 20000); }
         catch { }
         return ParseFeed(r);
      }

      // The feed path with every non-empty criterion as a query parameter.
      internal static string FeedUrl(string site, Query q)
      {
         // The limit is clamped to 1..400, so 0 becomes 1 and 1000 becomes 400. The site is
         // escaped and may be empty; q itself must not be null.
         var sb = new StringBuilder("/coord/activity/feed.php?site_name=" +
            Uri.EscapeDataString(site ?? "") + "&limit=" +
            Math.Max(1, Math.Min(400, q.Limit)));
         // Values are trimmed before escaping, and whitespace-only values are left out entirely,
         // so a blank filter never reaches the server.
         Action<string, string> add = delegate (string k, string v) {
            if (!string.IsNullOrEmpty(v) && v.Trim().Length > 0)
               sb.Append('&').Append(k).Append('=').Append(Uri.EscapeDataString(v.Trim()));
         };
         // Parameters are appended in this fixed order, so the same criteria always produce the
         // same URL.
         add("view",       q.View);
         add("before_utc", q.BeforeUtc);
         add("since_utc",  q.SinceUtc);
         add("q",          q.Search);
         add("actor",      q.Actor);
         add("type",       q.Type);
         add("path",       q.Path);
         add("area",       q.Area);
         return sb.ToString();
      }

      internal static string TypeLabel(string t)
      {
         // Types and TypeLabels are parallel arrays, so "environment" reads as "Rules"; null or
         // any unlisted type gives "Other".
         int i = Array.IndexOf(Types, t ?? "");
         return i < 0 ? "Other" : TypeLabels[i];
      }

      // Blocking: call off the UI thread.
      internal static Page Feed(string bearer, string site, string beforeUtc, int limit)
         { return Feed(bearer, site, beforeUtc, limit, null); }

      /// <summary>
      /// Builds the URL directly rather than through FeedUrl: the limit is sent as given, no view
      /// or other filter is added, and only the search text is trimmed.
      /// </summary>
      internal static Page Feed(string bearer, string site, string beforeUtc,
                                int limit, string search)
      {
         var url = "/coord/activity/feed.php?site_name=" + Uri.EscapeDataString(site ?? "")
                 + "&limit=" + limit
                 + (string.IsNullOrEmpty(beforeUtc) ? "" : "&before_utc=" + Uri.EscapeDataString(beforeUtc))
                 + (string.IsNullOrEmpty(search) ? "" : "&q=" + Uri.EscapeDataString(search.Trim()));
         ApiResponse r = null;
         try { r = RemoteApi.GetJson(url, bearer, 20000); } catch { }
         return ParseFeed(r);
      }

      internal static Page ParseFeed(ApiResponse r)
      {
         // Ok becomes true only when WsJson.Data yields a data object; otherwise the page carries
         // the error text and no items. Rows that ParseItem rejects are skipped, so a page may
         // hold fewer items than were sent.
         var p = new Page();
         string err, code;
         var d = WsJson.Data(r, out err, out code);
         if (d == null) { p.Error = err; return p; }
         p.HasMore = WsJson.Bool(d, "has_more");
         // Kept as the raw string the server sent, without parsing.
         p.NextBefore = MiniJson.Str(d, "next_before_utc");
         p.Admin = WsJson.Bool(d, "admin");
         p.View= MiniJson.Str(d, "view");
         var items = MiniJson.Arr(d, "items");
         if (items != null) foreach (var o in items)
            { var it = ParseItem(o as Dictionary<string, object>); if (it != null) p.Items.Add(it); }
         p.Ok = true;
         return p;
      }

      internal static void ParseCodes(Dictionary<string, object> o, Item it)
      {
         // A row carries an entry code when its kind is "activity" or when it has a ref_short_code
         // key at all, even an empty one. For any other kind, the short code that ParseItem set
         // earlier is cleared.
         if (o == null || it == null) return;
         var kind = MiniJson.Str(o, "short_code_kind").Trim();
         var refc = MiniJson.Str(o, "ref_short_code").Trim();
         if (kind != "activity" && !o.ContainsKey("ref_short_code")) return;
         it.EntryCode = true;
         if (kind != "activity") it.ShortCode = "";
         // Only a reference that passes DocsCodeChip.IsCode is stored. Its kind falls back to
         // "plan" for anything other than "fact" or "question", so "FACT" becomes "fact" and
         // "note" becomes "plan".
         if (!DocsCodeChip.IsCode(refc)) return;
         it.RefCode = refc;
         var rk = MiniJson.Str(o, "ref_kind").Trim().ToLowerInvariant();
         it.RefKind = (rk == "fact" || rk == "question") ? rk : "plan";
      }

      internal static Item ParseItem(Dictionary<string, object> o)
      {
         if (o == null) return null;
         var it = new Item
         {
            Id = MiniJson.Str(o, "id"),
            Type = MiniJson.Str(o, "type"),
            ActorId = MiniJson.Str(o, "actor_id"),
            ActorType = MiniJson.Str(o, "actor_type"),
            Actor = MiniJson.Str(o, "actor"),
            Agent = MiniJson.Str(o, "agent"),
            Title = MiniJson.Str(o, "title"),
            Detail = MiniJson.Str(o, "detail"),
            Result = MiniJson.Str(o, "result"),
            Ref = MiniJson.Str(o, "ref"),
            TsUtc = WsJson.Utc(MiniJson.Str(o, "ts")),
            Areas = WsJson.Strs(o, "areas"),
         };
         it.PersonRef = MiniJson.Str(o, "person_ref");
         it.FullName = MiniJson.Str(o, "full_name");
         // The short code is set before ParseCodes runs, because ParseCodes may clear it again for
         // rows whose short_code_kind is not "activity".
         var code = MiniJson.Str(o, "short_code").Trim();
         if (DocsCodeChip.IsCode(code)) it.ShortCode = code;
         ParseCodes(o, it);
         ParseFiles(o, it);
         ParseTokens(o, it);
         // The count is never below the number of listed paths: files_total 3 with five paths
         // gives 5, and a missing total with two paths gives 2.
         it.FilesTotal = Math.Max(it.Files.Count, WsJson.NInt(o, "files_total") ?? 0);
         // Rows without an id or a title are rejected only after the helpers have run; ParseFeed
         // then leaves them out of the page.
         if (it.Id.Length == 0 || it.Title.Length == 0) return null;
         // A type the client predates would otherwise fall out of every lane.
         if (Array.IndexOf(Types, it.Type) < 0) it.Type = "system";
         // Runs after the type fallback but rereads the raw type, so a syndicated row with an
         // unknown type ends up "collaboration" rather than "system". It also replaces Detail,
         // which LifecycleOnly below then sees.
         ParseSyndication(it, o);
         var k = MiniJson.Str(o, "kind");
         if (k.Length > 0) it.Kind = k;
         object mv;
         // The server's meaningful flag wins when it is a boolean; otherwise system rows and
         // lifecycle-only rows count as not meaningful.
         it.Meaningful = o.TryGetValue("meaningful", out mv) && mv is bool
            ? (bool)mv : (it.Type != "system" && !LifecycleOnly(it));
         it.TsStartUtc = WsJson.Utc(MiniJson.Str(o, "ts_start"));
         it.TsEndUtc   = WsJson.Utc(MiniJson.Str(o, "ts_end"));
         it.Objective  = MiniJson.Str(o, "objective");
         it.Why        = MiniJson.Str(o, "why");
         it.Tests      = Refs(o, "tests");
         it.Planning   = Refs(o, "planning");
         it.Environment= Refs(o, "environment");
         // Session fields are read only when the row has a session object; otherwise SessionId and
         // EventIds keep their empty defaults.
         var s = MiniJson.Obj(o, "session");
         if (s != null)
         {
            it.SessionStatus = MiniJson.Str(s, "status");
            it.SessionId = MiniJson.Str(s, "id");
            it.EventIds = WsJson.Strs(s, "event_ids");
         }
         var life = MiniJson.Arr(o, "lifecycle");
         if (life != null) foreach (var x in life)
         {
            var l = x as Dictionary<string, object>;
            if (l == null) continue;
            var st = new Step { TsUtc = WsJson.Utc(MiniJson.Str(l, "ts")), Title = MiniJson.Str(l, "title"), };
            // Lifecycle steps without a title are skipped.
            if (st.Title.Length > 0) it.Lifecycle.Add(st);
         }
         // Cleared last because both were read from the row above; a syndicated row shows only its
         // subject.
         if (it.IsSyndication) { it.Why = ""; it.Objective = ""; }
         return it;
      }

      // Details are taken only for paths the file list names, one per path, so
      // a detail for a path the list does not show cannot appear.
      internal static void ParseFiles(Dictionary<string, object> o, Item it)
      {
         // Paths are appended from "files" before any detail is read, because the set of named
         // paths below is built from them.
         if (o == null || it == null) return;
         it.Files.AddRange(WsJson.Strs(o, "files"));
         var arr = MiniJson.Arr(o, "files_detail");
         if (arr == null) return;
         var named = new HashSet<string>(it.Files, StringComparer.Ordinal);
         foreach (var x in arr)
         {
            var d = x as Dictionary<string, object>;
            if (d == null) continue;
            var path = MiniJson.Str(d, "path");
            // The first detail for a path wins. Later details for the same path, details for paths
            // the list does not name, and details with an empty path are ignored.
            if (path.Length == 0 || !named.Contains(path) || it.FileDetails.ContainsKey(path)) continue;
            var f = new FileDetail {
               Change = ChangeLabel(MiniJson.Str(d, "op")),
               Size = Bytes(d, "size"),
               TsUtc = WsJson.Utc(MiniJson.Str(d, "ts")),
            };
            // A detail with no recognised change, no size and no time is not stored, so DetailOf
            // returns null for that path.
            if (f.Known) it.FileDetails[path] = f;
         }
      }

      /// <summary>
      /// Unlike Whole, fractions are truncated rather than rejected, so 1536.7 gives 1536. The
      /// negated comparisons also reject NaN, and values from 9e15 up give null.
      /// </summary>
      static long? Bytes(Dictionary<string, object> d, string k)
      {
         object v;
         if (d == null || !d.TryGetValue(k, out v) || !(v is double)) return null;
         var n = (double)v;
         if (!(n >= 0) || !(n < 9e15)) return null;
         return (long)n;
      }

      // One word per kind of change, however the row spelled it; anything else
      // is left blank rather than guessed at.
      internal static string ChangeLabel(string raw)
      {
         // Matching trims and ignores case: " Updated " gives "Modified", and "copy" gives "".
         switch ((raw ?? "").Trim().ToLowerInvariant())
         {
            case "modified": case "modify": case "update": case "edited":
            case "modification": case "updated": case "written":
            case "changed": case "write": case "edit": return "Modified";
            case "uploaded": case "create": case "upload": case "created":
            case "added": case "add": case "new": return "Added";
            case "delete": case "remove": case "deleted": case "removed": return "Deleted";
            case "rename": case "renamed": case "moved": case "move": return "Renamed";
            default: return "";
         }
      }

      internal static string SizeText(long? bytes)
      {
         // Null or negative gives "". Under 1024 bytes the exact count is shown. Kilobytes round
         // up, so 1025 bytes reads "2 KB". Megabytes and gigabytes show one decimal with a dot, so
         // 1572864 bytes reads "1.5 MB".
         if (bytes == null || bytes.Value < 0) return "";
         var b = bytes.Value;
         if (b < 1024) return b.ToString(System.Globalization.CultureInfo.InvariantCulture) + " B";
         if (b < 1024L * 1024) return ((b + 1023) / 1024).ToString(System.Globalization.CultureInfo.InvariantCulture) + " KB";
         if (b < 1024L * 1024 * 1024) return (b / (1024.0 * 1024)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
         return (b / (1024.0 * 1024 * 1024)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB";
      }

      // "Today 17:15" in local time.
      internal static string FileTimeText(DateTime utc, DateTime nowLocal)
      {
         // MinValue means no time and gives "". Days are compared in local time against the date
         // of nowLocal, so the caller must pass a local time. A time in another year shows the
         // year and no clock time.
         if (utc == DateTime.MinValue) return "";
         var local = utc.ToLocalTime();
         var day = local.Date;
         var today = nowLocal.Date;
         var hm = local.ToString("HH:mm", CultureInfo.InvariantCulture);
         if (day == today) return "Today " + hm;
         if (day == today.AddDays(-1)) return "Yesterday " + hm;
         return local.Year != today.Year
            ? local.ToString("d MMM yyyy", Sem.En)
            : local.ToString("d MMM", Sem.En) + " " + hm;
      }

      // The containing folder; "/" when there is none.
      internal static string FolderOf(string path)
      {
         // Backslashes count as separators, and a trailing slash is dropped first:
         // "src\app\Main.cs" gives "src/app", "a/b/" gives "a", and both "Main.cs" and "/Main.cs"
         // give "/".
         var p = (path ?? "").Trim().Replace('\\', '/').TrimEnd('/');
         var i = p.LastIndexOf('/');
         if (i < 0) return "/";
         var dir = p.Substring(0, i).TrimEnd('/');
         return dir.Length == 0 ? "/" : dir;
      }

      // A row with a well-formed question id is syndicated. Its subject comes
      // from the server when supplied, otherwise from the first line of the
      // detail, and replaces the detail.
      internal static void ParseSyndication(Item it, Dictionary<string, object> o)
      {
         if (it == null || o == null) return;
         // Session rows are never syndicated, whatever ids they carry.
         if (MiniJson.Str(o, "kind") == "session") return;
         var syn = MiniJson.Obj(o, "syndication");
         var qid = MiniJson.Str(o, "syndication_question_id").Trim();
         // The top-level question id wins over the one inside the syndication object. An id that
         // fails LooksLikeQuestionId leaves the row unsyndicated and unchanged.
         if (qid.Length == 0) qid = MiniJson.Str(syn, "question_id").Trim();
         if (!LooksLikeQuestionId(qid)) return;
         it.SyndicationQuestionId = qid;
         var subj = MiniJson.Str(o, "syndication_subject");
         // The subject is the first non-blank of syndication_subject, the object's subject, the
         // row's subject, then the first line of the detail. It is then collapsed to one line and
         // cut to SubjectMax.
         if (subj.Trim().Length == 0) subj = MiniJson.Str(syn, "subject");
         if (subj.Trim().Length == 0) subj = MiniJson.Str(o, "subject");
         if (subj.Trim().Length == 0) subj = FirstLineOf(it.Detail);
         it.SyndicationSubject = CutText(OneLine(subj), SubjectMax);
         it.Detail = it.SyndicationSubject;
         var t = MiniJson.Str(o, "type");
         // Only a raw type outside Types is rewritten; a listed type, including "system", is kept.
         if (Array.IndexOf(Types, t) < 0) it.Type = "collaboration";
      }

      // Letters, digits and - _ . : only, at most 64 characters.
      internal static bool LooksLikeQuestionId(string id)
      {
         // Only ASCII ranges are accepted, so accented letters or spaces make an id invalid, as do
         // an empty id and one longer than 64 characters.
         if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
         foreach (var ch in id)
         {
            if (ch >= 'A' && ch <= 'Z') continue;
            if (ch >= 'a' && ch <= 'z') continue;
            if (ch >= '0' && ch <= '9') continue;
            switch (ch)
            {
               case '-':
               case '_':
               case '.':
               case ':': continue;
               default: return false;
            }
         }
         return true;
      }

      static string FirstLineOf(string s)
      {
         // Carriage returns are removed before the search, so "Title\r\nbody" gives "Title".
         s = (s ?? "").Replace("\r", "").Trim();
         var nl = s.IndexOf('\n');
         return nl < 0 ? s : s.Substring(0, nl).Trim();
      }

      static string OneLine(string s)
      {
         var sb = new StringBuilder();
         var ws = false;
         foreach (var ch in (s ?? "").Trim())
         {
            // Each run of whitespace, including newlines and tabs, becomes a single space, so
            // "a\n\t b" gives "a b".
            if (char.IsWhiteSpace(ch)) { if (!ws) sb.Append(' '); ws = true; continue; }
            sb.Append(ch); ws = false;
         }
         return sb.ToString().Trim();
      }

      // Never splits a surrogate pair: a character at the cut must not come
      // out broken.
      internal static string CutText(string s, int max)
      {
         s = s ?? "";
         if (s.Length <= max) return s;
         // The ellipsis takes one of the max characters: with max 120, a 130-character text keeps
         // 119 characters plus "…". If the last kept character is a high surrogate it is dropped
         // as well, and trailing spaces go before the ellipsis is added.
         var cut = Math.Max(1, max - 1);
         if (char.IsHighSurrogate(s[cut - 1])) cut--;
         return s.Substring(0, cut).TrimEnd() + "…";
      }

      // The row's title minus the repeated subject.
      internal static string SyndicationTitle(Item it)
      {
         var t = (it == null ? "" : it.Title ?? "").Trim();
         if (it == null || !it.IsSyndication) return t;
         // A trailing ellipsis from CutText is removed, so a shortened subject still matches the
         // start of the full subject inside the title.
         var subj = it.SyndicationSubject.TrimEnd('…');
         if (subj.Length == 0) return t;
         foreach (var sep in new[] { ": ", " — ", " - ", " · " })
         {
            // The separator must follow at least one character. "Asked: How to deploy?" with the
            // subject "How to deploy?" gives "Asked", while a title that begins with the separator
            // stays whole.
            var i = t.IndexOf(sep + subj, StringComparison.Ordinal);
            if (i > 0) return t.Substring(0, i).Trim();
         }
         return t;
      }

      /// <summary>
      /// Entries that are not objects, or that have neither an id nor a title, are left out; a
      /// missing array yields an empty list.
      /// </summary>
      static List<Ref> Refs(Dictionary<string, object> o, string k)
      {
         var res = new List<Ref>();
         var arr = MiniJson.Arr(o, k);
         if (arr == null) return res;
         foreach (var x in arr)
         {
            var d = x as Dictionary<string, object>;
            if (d == null) continue;
            var r = new Ref { Id = MiniJson.Str(d, "id"), Title = MiniJson.Str(d, "title"),
               Status = MiniJson.Str(d, "status"), Scope = MiniJson.Str(d, "scope"), Result = MiniJson.Str(d, "result") };
            if (r.Title.Length > 0 || r.Id.Length > 0) res.Add(r);
         }
         return res;
      }

      // Poll results replace rows that carry an id already on screen, in their
      // place instead of twice, then keep the feed's own order: newest first,
      // id breaking a tie so two rows with one timestamp cannot swap around on
      // every poll.
      internal static void Merge(List<Item> held, List<Item> incoming)
      {
         // Both lists must be non-null. An incoming row replaces the held row with the same id at
         // that row's position. When two incoming rows share an id, the later one is kept.
         var at = new Dictionary<string, int>(StringComparer.Ordinal);
         for (var i = 0; i < held.Count; i++) at[held[i].Id] = i;
         foreach (var it in incoming)
         {
            int idx;
            if (at.TryGetValue(it.Id, out idx)) held[idx] = it;
            else { at[it.Id] = held.Count; held.Add(it); }
         }
         // Sorting happens after replacement, so a replaced row whose time changed moves to its
         // new place; rows with equal times fall back to descending ordinal id.
         held.Sort((a, b) =>
         {
            var c = b.TsUtc.CompareTo(a.TsUtc);
            return c != 0 ? c : string.CompareOrdinal(b.Id, a.Id);
         });
      }

      // One row against the criteria. days 0 means any time.
      internal static bool Matches(Item it, string query, string actor, string type, int days, DateTime nowUtc)
      {
         // An empty type hides system rows, "all" keeps every type, and any other value must equal
         // the row's type exactly.
         if (it == null) return false;
         if (!string.IsNullOrEmpty(actor) && !string.Equals(it.ActorKey, actor, StringComparison.OrdinalIgnoreCase))
            return false;
         if (string.IsNullOrEmpty(type)) { if (it.Type == "system") return false; }
         else if (type != "all" && it.Type != type) return false;
         if (days > 0)
         {
            // "Today" means this machine's today: a UTC cut would hide the
            // morning of anyone east of Greenwich.
            DateTime cut;
            // A days value of 1 cuts at this machine's local midnight converted to UTC. Larger
            // values cut a rolling window, so 7 keeps rows from the last 7 times 24 hours.
            if (days == 1) { var local = nowUtc.ToLocalTime(); local = local.Date; cut = local.ToUniversalTime(); }
            else cut = nowUtc.AddDays(-days);
            if (it.TsUtc < cut) return false;
         }
         var q = (query ?? "").Trim();
         if (q.Length == 0) return true;
         var sb = new StringBuilder();
         sb.Append(it.Title).Append('\n').Append(it.Detail).Append('\n').Append(it.Who).Append('\n')
           .Append(TypeLabel(it.Type)).Append('\n').Append(it.Ref).Append('\n').Append(it.Result);
         foreach (var f in it.Files) sb.Append('\n').Append(f);
         foreach (var a in it.Areas) sb.Append('\n').Append(a);
         var hay = sb.ToString();
         // Every space-separated word must appear somewhere, ignoring case: "deploy api" needs
         // both words, in any order and in any of the joined fields.
         foreach (var word in q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            if (hay.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0) return false;
         return true;
      }

      // The first file path every word of the query matched, or "" when none
      // did or nothing is typed.
      internal static string MatchedFile(Item it, string query)
      {
         // All words must match within a single path: for "api test", "src/api/test.cs" matches,
         // but a row listing only "api.cs" and "test.cs" yields "".
         if (it == null) return "";
         var words = (query ?? "").Split(
            new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
         if (words.Length == 0) return "";
         foreach (var f in it.Files)
         {
            var everyWord = true;
            foreach (var w in words)
               if (f.IndexOf(w, StringComparison.OrdinalIgnoreCase) < 0)
               { everyWord = false; break; }
            if (everyWord) return f;
         }
         return "";
      }

      // Actors with how many of the held rows they author, most active first,
      // case-insensitive by name.
      internal static List<KeyValuePair<string, int>> Actors(List<Item> items)
      {
         // Names that differ only in case share one count under the spelling seen first; equal
         // counts sort by name, ignoring case. The list must be non-null.
         var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
         var keys = new List<string>();
         foreach (var it in items)
         {
            var who = it.ActorKey;
            if (!counts.ContainsKey(who)) { counts[who] = 0; keys.Add(who); }
            counts[who]++;
         }
         var pairs = new List<KeyValuePair<string, int>>();
         foreach (var k in keys) pairs.Add(new KeyValuePair<string, int>(k, counts[k]));
         pairs.Sort((a, b) =>
         {
            var c = b.Value.CompareTo(a.Value);
            return c != 0 ? c : string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
         });
         return pairs;
      }

      // A session start, or a finished session with no files and no detail:
      // bookkeeping rather than work.
      internal static bool LifecycleOnly(Item it)
      {
         // A finished session whose files_total is above zero but which lists no paths still
         // counts as work, because FilesCount takes the larger of the two.
         if (it == null) return false;
         var t = (it.Title ?? "").Trim();
         if (t == "Work session started") return true;
         return t == FinishedTitle && it.FilesCount == 0
            && (it.Detail ?? "").Trim().Length == 0;
      }

      // What a row should read as. Syndication drops the repeated subject; a
      // finished session keeps only what follows its title.
      internal static string DisplayTitle(Item it)
      {
         if (it == null) return "";
         if (it.IsSyndication) return SyndicationTitle(it);
         var t = (it.Title ?? "").Trim();
         // "Work session finished: refactor parser" reads "refactor parser". The bare title reads
         // "Work session", or "Work session (no changes)" when FilesCount is zero.
         if (t.StartsWith(FinishedTitle, StringComparison.Ordinal))
         {
            var extra = t.Substring(FinishedTitle.Length)
               .TrimStart(':', ' ', '-', '—').Trim();
            if (extra.Length > 0) return extra;
            return it.FilesCount > 0 ? "Work session" : "Work session (no changes)";
         }
         return t;
      }

      // Heading words to section keys. "-" discards the section; keys other
      // than S, D, O and N become sections of their own.
      static readonly Dictionary<string, string> EndHeadings =
         new Dictionary<string, string>(StringComparer.Ordinal)
      {
         { "RESULT","S" },{ "RESULTS","S" },{ "SUMMARY","S" },{ "DONE","S" },
         { "OUTCOME","S" },{ "CHANGELOG","S" },
         { "DECISIONS","D" },{ "DECISION","D" },{ "KEY DECISIONS","D" },
         { "OPEN ITEMS","O" },{ "OPEN ITEM","O" },{ "OPEN QUESTIONS","O" },
         { "OPEN ISSUES","O" },
         { "NEXT ACTION","N" },{ "NEXT ACTIONS","N" },{ "NEXT STEP","N" },{ "NEXT STEPS","N" },
         { "DISCOVERIES","Discoveries" },{ "DISCOVERY","Discoveries" },{ "FINDINGS","Discoveries" },
         { "ABANDONED ATTEMPTS","Abandoned attempts" },{ "ABANDONED ATTEMPT","Abandoned attempts" },
         { "DEVIATIONS","Deviations" },{ "DEVIATION","Deviations" },
         { "RISKS","Risks" },{ "RISK","Risks" },{ "RISKS NOTED","Risks" },
         { "RISULTATO","S" },{ "RISULTATI","S" },{ "RIEPILOGO","S" },
         { "SINTESI","S" },{ "DECISIONI","D" },{ "DECISIONE","D" },
         { "PUNTI APERTI","O" },{ "PUNTO APERTO","O" },{ "QUESTIONI APERTE","O" },
         { "PROSSIMA AZIONE","N" },{ "PROSSIME AZIONI","N" },
         { "PROSSIMO PASSO","N" },{ "PROSSIMI PASSI","N" },
         { "SCOPERTE","Discoveries" },{ "TENTATIVI ABBANDONATI","Abandoned attempts" },
         { "DEVIAZIONI","Deviations" },{ "RISCHI","Risks" },
         { "FILES","-" },{ "FILES CHANGED","-" },{ "CHANGED FILES","-" },
         { "FILES TOUCHED","-" },{ "MODIFIED FILES","-" },
         { "TESTS","-" },{ "TEST","-" },{ "TESTS RUN","-" },{ "TEST RESULTS","-" },
         { "FILE MODIFICATI","-" },
      };

      // A heading line, optionally followed by a colon and the value on the
      // same line. A bullet is never a heading.
      internal static bool EndHeading(string line, out string key, out string rest)
      {
         // Leading #, *, _ and > markers go first. For "## 2. **Decisions:** chose X", the number
         // after the hashes is dropped, the caption "Decisions" folds to "DECISIONS" and maps to
         // "D", and rest becomes "chose X".
         key = ""; rest = "";
         var head = (line ?? "").Trim();
         if (head.StartsWith("* ", StringComparison.Ordinal)
            || head.StartsWith("- ", StringComparison.Ordinal)
            || head.StartsWith("+ ", StringComparison.Ordinal)
            || head.StartsWith("• ", StringComparison.Ordinal))
            return false;
         var hashed = head.StartsWith("#", StringComparison.Ordinal);
         while (head.Length > 0 && (head[0] == '#' || head[0] == '*'
            || head[0] == '_' || head[0] == '>'))
            head = head.Substring(1).TrimStart();
         if (hashed)
         {
            var digits = 0;
            while (digits < head.Length && digits < 3 && char.IsDigit(head[digits])) digits++;
            // Numbering is stripped only from lines that began with '#', so a plain list line such
            // as "1. Decisions" is never taken for a heading.
            if (digits > 0 && digits + 1 < head.Length && (head[digits] == '.' || head[digits] == ')')
               && head[digits + 1] == ' ')
               head = head.Substring(digits + 2).TrimStart().TrimStart('*', '_').TrimStart();
         }
         if (head.Length == 0) return false;
         var colon = head.IndexOf(':');
         var cap = colon >= 0 ? head.Substring(0, colon) : head;
         cap = cap.Trim().TrimEnd('*', '_').Trim();
         string suffix;
         cap = StripCountSuffix(cap, out suffix);
         var fold = string.Join(" ", cap.ToUpperInvariant()
            .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
         string mapped;
         // Captions fold to upper case with single spaces, so "next   steps" matches "NEXT STEPS";
         // a caption not in the table means the line is ordinary text.
         if (!EndHeadings.TryGetValue(fold, out mapped)) return false;
         // Without a colon, only the caption, its count and trailing emphasis markers may remain,
         // so "**Risks (2)**" is a heading and rest stays empty.
         if (colon >= 0) rest = head.Substring(colon + 1).Trim().TrimStart('*', '_').Trim();
         else if (head.Substring(Math.Min(head.Length, cap.Length + suffix.Length))
            .Trim().Trim('*', '_').Trim().Length > 0) return false;
         key = mapped;
         return true;
      }

      // Drops a trailing "(n)" count of up to three digits, so "CHANGES (3)"
      // is still a heading.
      static string StripCountSuffix(string head, out string suffix)
      {
         // "RISKS (12)" gives "RISKS" with suffix " (12)". Four digits, non-digits inside the
         // brackets, or a line that is only "(3)" are left unchanged. EndHeading uses the suffix
         // length to skip the count.
         suffix = "";
         var s = head ?? "";
         if (!s.EndsWith(")", StringComparison.Ordinal)) return s;
         var open = s.LastIndexOf('(');
         if (open <= 0) return s;
         var digits = s.Substring(open + 1, s.Length - open - 2);
         if (digits.Length == 0 || digits.Length > 3) return s;
         foreach (var ch in digits) if (!char.IsDigit(ch)) return s;
         var head2 = s.Substring(0, open).TrimEnd();
         suffix = s.Substring(head2.Length);
         return head2;
      }

      // The path after a prompt or handoff caption, or "" when the line has
      // none.
      internal static string HandoffRef(string line)
      {
         // Leading bullets, stars and quote marks are stripped. The caption before the first colon
         // must then be one of five names, ignoring case: "- Handoff: docs/next.md" gives
         // "docs/next.md", while "- Note: x" gives "".
         var head = (line ?? "").Trim();
         while (head.Length > 0 && (head[0] == '-' || head[0] == '*'
            || head[0] == '•' || head[0] == '>'))
            head = head.Substring(1).TrimStart();
         var colon = head.IndexOf(':');
         if (colon <= 0) return "";
         var cap = head.Substring(0, colon).Trim().Trim('*', '_').Trim();
         var key = cap.ToLowerInvariant();
         if (key != "prompt" && key != "handoff" && key != "handoff prompt"
            && key != "prompt file" && key != "handoff file") return "";
         return head.Substring(colon + 1).Trim().Trim('`', '*', '_').Trim();
      }

      internal static bool IsRefPath(string v)
      {
         // A value counts as a path only when it has no spaces and has a slash, a backslash or a
         // .md or .txt ending: "notes.md" and "docs/a" pass, while "v2" and "see later" fail.
         v = (v ?? "").Trim();
         if (v.Length == 0) return false;
         if (v.IndexOf(' ') >= 0) return false;
         return v.IndexOf('/') >= 0 || v.IndexOf('\\') >= 0
            || v.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
            || v.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
      }

      internal static string ExtractInlineRefs(string line, List<string> refs)
      {
         var src = line ?? "";
         // The colon check skips the regex for lines that cannot hold a caption. Each recognised
         // caption and path is cut from the text and its path added to refs once; a match whose
         // path fails IsRefPath stays as written.
         if (src.IndexOf(':') < 0) return src;
         var outS = InlineRef.Replace(src, delegate (System.Text.RegularExpressions.Match m) {
            var p = m.Groups["p"].Value.TrimEnd('.', ',', ';');
            if (!IsRefPath(p)) return m.Value;
            if (refs != null && !refs.Contains(p)) refs.Add(p);
            var t = m.Value.Trim();
            bool po = t.StartsWith("(", StringComparison.Ordinal);
            bool pc = t.EndsWith(")", StringComparison.Ordinal);
            // A match that took only one of its brackets gives that bracket back, so the
            // surrounding text stays balanced; a fully enclosed or bare match becomes a space.
            if (po && !pc) return "(";
            if (pc && !po) return ")";
            return " ";
         });
         if (outS == src) return src;
         // Doubled spaces then collapse and spaces before punctuation go, so "Done (handoff:
         // docs/h.md)." becomes "Done." and "docs/h.md" is added to refs.
         outS = System.Text.RegularExpressions.Regex.Replace(outS, "\\s{2,}", " ");
         outS = System.Text.RegularExpressions.Regex.Replace(outS, "\\s+([.,;:!?])", "$1").Trim();
         return outS;
      }

      /// <summary>
      /// The path is a run without spaces, backticks or brackets, optionally in backticks, and it
      /// must end at whitespace, a closing bracket or the end of the line. Longer caption names
      /// come first in the alternation, so "handoff prompt" is not read as "handoff". Trailing
      /// punctuation such as "notes.md." is captured here and trimmed by the evaluator.
      /// </summary>
      static readonly System.Text.RegularExpressions.Regex InlineRef =
         new System.Text.RegularExpressions.Regex(
            "\\(?\\s*\\b(?:handoff prompt|prompt file|handoff file|prompt|handoff)\\s*:"
            + "\\s*`?(?<p>[^\\s`()]+)`?(?=[\\s)]|$)\\s*\\)?",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

      // Heading, quote, bold and bullet markers at the start of a line.
      internal static string StripMarkdownLead(string line)
      {
         // Repeats for up to four rounds and stops at the first round that changes nothing,
         // because prefixes can hide one another: "> - **Fixed** cache" loses the quote and the
         // bullet in the first round and the bold markers in the second, giving "Fixed cache".
         var s = (line ?? "").Trim();
         for (var guard = 0; guard < 4; guard++)
         {
            var before = s;
            while (s.StartsWith("#", StringComparison.Ordinal)
               || s.StartsWith(">", StringComparison.Ordinal))
               s = s.Substring(1).TrimStart();
            foreach (var mark in new[] { "**", "__" })
            {
               if (!s.StartsWith(mark, StringComparison.Ordinal)) continue;
               s = s.Substring(2);
               var close = s.IndexOf(mark, StringComparison.Ordinal);
               // Only the first closing marker after the opening one is removed; an opening marker
               // with no closing one is simply dropped.
               if (close >= 0) s = s.Remove(close, 2);
               s = s.Trim();
            }
            bool b; s = StripBullet(s, out b);
            if (s == before) break;
         }
         return s;
      }

      // Removes one leading "- ", "* ", "• ", "+ " or "1. " marker and reports
      // whether there was one.
      internal static string StripBullet(string line, out bool bullet)
      {
         // Numbered markers allow one to three digits, then '.' or ')' and a space: "12) Fix"
         // gives "Fix", while "1234. x" and "-x" are not bullets.
         var s = (line ?? "").Trim();
         bullet = false;
         if (s.StartsWith("- ", StringComparison.Ordinal)
            || s.StartsWith("* ", StringComparison.Ordinal)
            || s.StartsWith("• ", StringComparison.Ordinal)
            || s.StartsWith("+ ", StringComparison.Ordinal))
         { bullet = true; return s.Substring(2).Trim(); }
         var i = 0;
         while (i < s.Length && i < 3 && char.IsDigit(s[i])) i++;
         if (i > 0 && i + 1 < s.Length && (s[i] == '.' || s[i] == ')')
            && s[i + 1] == ' ')
         { bullet = true; return s.Substring(i + 2).Trim(); }
         return s;
      }

      // Each bullet starts an item. When the section has any bullet, unmarked
      // lines continue the previous item; otherwise each line is an item.
      static List<string> EndItems(List<string> lines)
      {
         // Whether the section has any bullet is decided before items are built. A continuation
         // line before the first bullet still starts its own item. ["- A", "  more", "- B"] gives
         // "A more" and "B", while ["A", "B"] gives two items.
         var res = new List<string>();
         var any = false;
         foreach (var raw in lines)
         {
            bool b; StripBullet(raw, out b);
            if (b) { any = true; break; }
         }
         foreach (var raw in lines)
         {
            if (raw.Trim().Length == 0) continue;
            bool b;
            var txt = StripBullet(raw, out b);
            if (txt.Length == 0) continue;
            if (!b && any && res.Count > 0) res[res.Count - 1] = res[res.Count - 1] + " " + txt;
            else res.Add(txt);
         }
         return res;
      }

      internal static EndNotes ParseEnd(string text)
      {
         // Lines before the first heading go to the summary. Each heading switches the list that
         // later lines land in: "-" switches to a discard list, and captions without a fixed list
         // get their own, which is reused when the same caption returns.
         var en = new EndNotes();
         var lines = (text ?? "").Replace("\r", "").Split('\n');
         var summary = new List<string>();
         var dec = new List<string>();
         var opn = new List<string>();
         var nxt = new List<string>();
         var others = new List<KeyValuePair<string, List<string>>>();
         List<string> cur = summary;
         var discard = new List<string>();
         foreach (var raw in lines)
         {
            // Handoff caption lines are pulled out everywhere except inside the decisions section,
            // where they stay as decision text. A path is recorded once and its line is not added
            // to any section.
            if (!ReferenceEquals(cur, dec))
            {
               var h = HandoffRef(raw);
               if (h.Length > 0 && IsRefPath(h))
               {
                  if (!en.Handoff.Contains(h)) en.Handoff.Add(h);
                  continue;
               }
            }
            string key, rest;
            if (EndHeading(raw, out key, out rest))
            {
               // Any recognised heading, even one whose section is discarded, marks the note as
               // structured.
               en.Structured = true;
               if (key == "-") cur = discard;
               else if (key == "S") cur = summary;
               else if (key == "D") cur = dec;
               else if (key == "O") cur = opn;
               else if (key == "N") cur = nxt;
               else
               {
                  cur = null;
                  foreach (var kv in others) if (kv.Key == key) { cur = kv.Value; break; }
                  if (cur == null)
                  {
                     cur = new List<string>();
                     others.Add(new KeyValuePair<string, List<string>>(key, cur));
                  }
               }
               // Text after the colon on a heading line becomes the first line of that section;
               // only summary text has its inline references extracted.
               if (rest.Length > 0) cur.Add(ReferenceEquals(cur, summary)
                  ? ExtractInlineRefs(rest, en.Handoff) : rest);
            }
            else cur.Add(ReferenceEquals(cur, summary)
               ? ExtractInlineRefs(raw.TrimEnd(), en.Handoff) : raw.TrimEnd());
         }
         // Order kept, paragraphs kept: a blank line is a break.
         var sb = new StringBuilder();
         // Each summary line loses its markdown lead and goes on its own line. Blank lines add no
         // extra newline, so "a", "", "b" gives "a\nb".
         foreach (var raw in summary)
         {
            var s = StripMarkdownLead(raw);
            if (s.Length == 0)
            { if (sb.Length > 0 && sb[sb.Length - 1] != '\n') sb.Append('\n'); continue; }
            if (sb.Length > 0 && sb[sb.Length - 1] != '\n') sb.Append('\n');
            sb.Append(s);
         }
         en.Summary = sb.ToString().Trim();
         en.Decisions = EndItems(dec);
         en.OpenItems = EndItems(opn);
         en.NextAction= EndItems(nxt);
         // Other sections left with no items after EndItems are not reported; the rest keep the
         // order in which their headings first appeared.
         foreach (var kv in others)
         {
            var its = EndItems(kv.Value);
            if (its.Count > 0) en.Other.Add(new KeyValuePair<string, List<string>>(kv.Key, its));
         }
         return en;
      }

      // The query parameter the server expects: UTC, second resolution.
      internal static string Iso(DateTime utc)
         { return utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }

      // One item against the local criteria. Path and area are skipped when the
      // server already applied them, the text search likewise.
      internal static bool Matches(Item it, Filter f, bool textByServer, bool filtersByServer)
      {
         // The view "meaningful" keeps meaningful rows and "system" keeps the others; any other
         // view keeps both.
         if (it == null || f == null) return false;
         if (f.View == "meaningful" && !it.Meaningful) return false;
         if (f.View == "system" && it.Meaningful) return false;
         var actor = f.Actor ?? "";
         // An actor criterion matches the display name ignoring case, then the actor id ignoring
         // case, then the person ref exactly; any one of them is enough.
         if (actor.Length > 0 && !string.Equals(it.ActorKey, actor, StringComparison.OrdinalIgnoreCase))
         {
            if (it.ActorId.Length <= 0 || !string.Equals(it.ActorId, actor, StringComparison.OrdinalIgnoreCase))
            {
               if (it.PersonRef.Length <= 0
                  || !string.Equals(it.PersonRef, actor, StringComparison.Ordinal))
                  return false;
            }
         }
         if (actor.Length > 0)
         {
            var kind = f.ActorKind ?? "";
            // ActorKind narrows only when an actor is chosen too, so a kind chosen alone keeps
            // every row.
            if (kind.Length > 0 && ActorKindOf(it) != kind) return false;
         }
         var type = f.Type ?? "";
         if (type.Length > 0 && type != "all")
         {
            var found = false;
            // Type may list several types separated by commas, such as "code,planning"; entries
            // are trimmed and compared exactly.
            foreach (var x in type.Split(',')) if (x.Trim() == it.Type) { found = true; break; }
            if (!found) return false;
         }
         // SinceUtc is inclusive and BeforeUtc exclusive, which fits the midnight-to-midnight
         // window that DayRangeUtc produces.
         if (f.SinceUtc != DateTime.MinValue && it.TsUtc < f.SinceUtc) return false;
         if (f.BeforeUtc != DateTime.MinValue && it.TsUtc >= f.BeforeUtc) return false;
         if (!filtersByServer)
         {
            // Path must be a case-insensitive substring of some listed file; Area must equal one
            // of the row's areas whole, ignoring case.
            var path = (f.Path ?? "").Trim();
            if (path.Length > 0 && !it.Files.Exists(delegate (string x) { return x.IndexOf(path, StringComparison.OrdinalIgnoreCase) >= 0; })) return false;
            if ((f.Area ?? "").Length > 0 && !it.Areas.Exists(delegate (string a) { return string.Equals(a, f.Area, StringComparison.OrdinalIgnoreCase); })) return false;
         }
         var q = (f.Search ?? "").Trim();
         // With textByServer the search is left to the server. Otherwise every word must appear in
         // Haystack, which covers more fields than the other Matches overload does.
         if (q.Length == 0 || textByServer) return true;
         var hay = Haystack(it);
         foreach (var word in q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            if (hay.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0) return false;
         return true;
      }

      // Every text of a row the local search looks through.
      static string Haystack(Item it)
      {
         // DisplayTitle is added next to the raw title so words from either form match. Syndicated
         // rows also carry the words "Conversations" and "Syndication", so searching for those
         // finds them.
         var sb = new StringBuilder();
         sb.Append(it.Title).Append('\n').Append(DisplayTitle(it)).Append('\n').Append(it.Detail).Append('\n')
           .Append(it.Who).Append('\n').Append(TypeLabel(it.Type)).Append('\n').Append(it.Ref).Append('\n')
           .Append(it.Result).Append('\n').Append(it.Objective).Append('\n').Append(it.Why);
         foreach (var f in it.Files) sb.Append('\n').Append(f);
         foreach (var a in it.Areas) sb.Append('\n').Append(a);
         foreach (var r in it.Planning) sb.Append('\n').Append(r.Id).Append(' ').Append(r.Title);
         foreach (var r in it.Environment) sb.Append('\n').Append(r.Id).Append(' ').Append(r.Title);
         foreach (var r in it.Tests) sb.Append('\n').Append(r.Title);
         if (it.IsSyndication)
            sb.Append('\n').Append(it.SyndicationQuestionId).Append('\n').Append(it.SyndicationSubject)
              .Append("\nConversations\nSyndication");
         if (it.ShortCode.Length > 0) sb.Append('\n').Append(it.ShortCode);
         if (it.RefCode.Length > 0) sb.Append('\n').Append(it.RefCode);
         return sb.ToString();
      }

      // Distinct actor names of the held rows, the program itself last.
      internal static List<string> People(List<Item> items)
      {
         // Names are made distinct ignoring case, keeping the first spelling, and empty names are
         // skipped.
         var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
         var res = new List<string>();
         if (items != null) foreach (var it in items)
         {
            var who = it.ActorKey;
            if (who.Length > 0 && seen.Add(who)) res.Add(who);
         }
         res.Sort((a, b) =>
         {
            var c = (a == "GalsaTra" ? 1 : 0) - (b == "GalsaTra" ? 1 : 0);
            return c != 0 ? c : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
         });
         return res;
      }

      // KindAgent when an agent wrote the row, KindDeveloper for a person, ""
      // for the system.
      internal static string ActorKindOf(Item it)
      {
         // An agent name wins over the actor type, so a system row that names an agent still
         // counts as an agent's row.
         if (it == null) return "";
         if ((it.Agent ?? "").Length > 0) return KindAgent;
         return it.ActorType != "system" ? KindDeveloper : "";
      }

      /// <summary>
      /// Fields start as empty strings, empty lists and DateTime.MinValue, where MinValue means no
      /// time; ParseItem fills them from one feed object.
      /// </summary>
      internal sealed class Item
      {
         public string Id = "";
         public string Type = "";
         public string ActorId = "";
         public string ActorType = "";
         public string Actor = "";
         public string Agent = "";
         public string Title = "";
         public string Detail = "";
         public string Result = "";
         public string Ref = "";
         public DateTime TsUtc = DateTime.MinValue;
         public List<string> Files = new List<string>();
         public List<string> Areas = new List<string>();
         public int FilesTotal;
         /// <summary>
         /// A kind of "session" makes IsSession true; ParseItem replaces the default only with a
         /// non-empty kind.
         /// </summary>
         public string Kind = "event";
         public bool Meaningful = true;
         public bool EntryCode;
         public string ShortCode = "";
         public DateTime TsStartUtc = DateTime.MinValue;
         public DateTime TsEndUtc = DateTime.MinValue;
         public string Objective = "";
         public string Why = "";
         public string SessionStatus = "";
         public string SyndicationQuestionId = "";
         public string SyndicationSubject = "";
         /// <summary>
         /// True only after ParseSyndication has accepted a question id.
         /// </summary>
         internal bool IsSyndication { get { return SyndicationQuestionId.Length > 0; } }
         public List<Ref> Tests = new List<Ref>();
         public List<Ref> Planning = new List<Ref>();
         public List<Ref> Environment = new List<Ref>();
         public List<Step> Lifecycle = new List<Step>();
         public string SessionId = "";
         public List<string> EventIds = new List<string>();
         internal bool IsSession { get { return Kind == "session"; } }

         // The actor, then the agent working for them when there is one.
         internal string Who
         {
            get
            {
               // "Ann" with agent "helper" reads "Ann · helper".
               var p = ActorKey;
               return Agent.Length > 0 ? p + " · " + Agent : p;
            }
         }

         /// <summary>
         /// Rows without an actor name fall back to a fixed name for system rows and to "Someone"
         /// otherwise, passed through Sem.DisplayName. Actors, People, both Matches overloads and
         /// ActorChoices all key on this value.
         /// </summary>
         internal string ActorKey
            { get { return Sem.DisplayName(Actor.Length > 0 ? Actor : (ActorType == "system" ? "GalsaTra" : "Someone")); } }

         public string PersonRef = "";
         public string FullName = "";

         public string RefCode = "";
         public string RefKind = "";

         /// <summary>
         /// The larger of the two values, so a count reported beyond the listed paths still shows.
         /// </summary>
         internal int FilesCount { get { return Math.Max(FilesTotal, Files.Count); } }
         /// <summary>
         /// Keys are exact paths from Files, since ParseFiles stores details only for named paths.
         /// </summary>
         public Dictionary<string, FileDetail> FileDetails =
            new Dictionary<string, FileDetail>(StringComparer.Ordinal);

         public TokenUsage Tokens;

         // Calls per tool name. ToolCallsTotal stays -1 when nothing was
         // counted, so an uncounted session does not read as zero calls.
         public List<KeyValuePair<string, long>> ToolCalls = new List<KeyValuePair<string, long>>();
         public long ToolCallsTotal = -1;

         /// <summary>
         /// Returns null for a null path or for a path with no stored detail.
         /// </summary>
         internal FileDetail DetailOf(string path)
         {
            FileDetail f;
            return path != null && FileDetails.TryGetValue(path, out f) ? f : null;
         }
      }

      // What one session consumed. Blank numbers mean unknown, and Rows may be
      // empty outright.
      internal sealed class TokenRow
      {
         /// <summary>
         /// Command is never empty in rows that ParseTokens stores.
         /// </summary>
         public string Command = "";
         public long? Calls, In, Out, Total;
      }
      internal sealed class TokenUsage
      {
         public string Status = "";
         public string Source = "";
         public string UnknownReason = "";
         public long? In, Out, CacheRead, CacheWrite;
         public List<TokenRow> Rows = new List<TokenRow>();

         /// <summary>
         /// Cache counts alone do not count as a total.
         /// </summary>
         internal bool HasTotal { get { return In != null || Out != null; } }
      }

      // What one file did and how large it is now. Blank fields mean the
      // server could not name them, not that nothing happened.
      internal sealed class FileDetail
      {
         public string Change = "";
         public long? Size;
         public DateTime TsUtc = DateTime.MinValue;
         /// <summary>
         /// ParseFiles stores only details for which this holds.
         /// </summary>
         internal bool Known { get { return Change.Length > 0 || Size != null || TsUtc != DateTime.MinValue; } }
      }

      /// <summary>
      /// Refs keeps only entries that have an id or a title.
      /// </summary>
      internal sealed class Ref { public string Id = ""; public string Title = ""; public string Status = ""; public string Scope = ""; public string Result = ""; }
      internal sealed class Step { public DateTime TsUtc = DateTime.MinValue; public string Title = ""; }

      internal sealed class Page
      {
         /// <summary>
         /// When Ok is false, Error holds the message and Items stays empty.
         /// </summary>
         public bool Ok;
         public bool HasMore;
         public bool Admin;
         public string Error = "";
         public List<Item> Items = new List<Item>();
         public string NextBefore = "";
         public string View = "";
      }

      internal sealed class Query
      {
         /// <summary>
         /// View defaults to "meaningful" and Limit to 200. FeedUrl clamps Limit to 1..400 and
         /// omits blank strings. The time fields are strings in the form Iso writes.
         /// </summary>
         public string View = "meaningful";
         public string BeforeUtc = "";
         public string SinceUtc = "";
         public string Search = "";
         public string Actor = "";
         public string Type = "";
         public string Path = "";
         public string Area = "";
         public int Limit = 200;
      }

      // An end-note split into its sections. Structured is false for a
      // free-form body, which then shows as the body it always was.
      internal sealed class EndNotes
      {
         /// <summary>
         /// Handoff holds paths found anywhere except the decisions section, each once, in the
         /// order first seen.
         /// </summary>
         public bool Structured;
         public string Summary = "";
         public List<string> Decisions = new List<string>();
         public List<string> OpenItems = new List<string>();
         public List<string> NextAction = new List<string>();
         public List<KeyValuePair<string, List<string>>> Other = new List<KeyValuePair<string, List<string>>>();
         public List<string> Handoff = new List<string>();
         internal List<string> OtherOf(string caption)
         {
            // Captions are the mapped names, such as "Risks" or "Discoveries", not the heading
            // text; the result is null when the note has no such section.
            foreach (var kv in Other) if (kv.Key == caption) return kv.Value;
            return null;
         }
      }

      // One criteria snapshot.
      internal sealed class Filter
      {
         public string View = "meaningful";
         public string Search = "";
         public string Actor = "";
         public string Type = "";
         public string Path = "";
         // "" keeps every actor; KindAgent or KindDeveloper keeps one kind.
         public string ActorKind = "";
         public string Area = "";
         public DateTime SinceUtc = DateTime.MinValue;
         public DateTime BeforeUtc = DateTime.MinValue;

         internal bool Narrowed
         {
            get
            {
               // View is not counted, so the default view alone never reads as narrowed; a Type of
               // "all" likewise counts as no type.
               return (Search ?? "").Trim().Length > 0 || (Actor ?? "").Length > 0
                  || ((Type ?? "").Length > 0 && Type != "all")
                  || (Path ?? "").Trim().Length > 0 || (Area ?? "").Length > 0
                  || SinceUtc != DateTime.MinValue || BeforeUtc != DateTime.MinValue;
            }
         }

         internal Query ToQuery(int limit, string pageBeforeUtc)
         {
            // A Type of "all" becomes no type parameter, and SinceUtc is sent through Iso only
            // when it is set.
            var q = new Query { View = View };
            q.Search = (Search ?? "").Trim();
            q.Actor = Actor ?? "";
            q.Type = Type == "all" ? "" : (Type ?? "");
            q.Path = (Path ?? "").Trim();
            q.Area = Area ?? "";
            q.Limit = limit;
            if (SinceUtc != DateTime.MinValue) q.SinceUtc = ActivityClient.Iso(SinceUtc);
            var b = WsJson.Utc(pageBeforeUtc);
            var w = BeforeUtc;
            // The earlier of the page cursor and the window end is sent. The cursor goes as given,
            // while the window end is formatted by Iso when there is no cursor or the cursor lies
            // later. A cursor that WsJson.Utc turns into MinValue is ignored.
            if (b != DateTime.MinValue && (w == DateTime.MinValue || b < w)) q.BeforeUtc = pageBeforeUtc;
            else if (w != DateTime.MinValue) q.BeforeUtc = ActivityClient.Iso(w);
            return q;
         }
      }

      // An entry of the actors dropdown.
      internal sealed class ActorChoice
      {
         /// <summary>
         /// Actor is the value placed in Filter.Actor: the person ref when there is one, otherwise
         /// the display name. Tip holds a full name that differs from Label.
         /// </summary>
         public string Actor = "";
         public string Kind = "";
         public string Label = "";
         public string Ref = "";
         public string Tip = "";
      }

      // Distinct actors the filter dropdown offers, in the held items' own
      // spelling because that is what the server matches against.
      internal static List<ActorChoice> ActorChoices(List<Item> items)
      {
         // Entries are keyed by person ref when a row has one and by display name otherwise, so
         // rows with different spellings but one ref share a single entry.
         var res = new List<ActorChoice>();
         if (items == null) return res;
         var seen = new Dictionary<string, ActorChoice>(StringComparer.OrdinalIgnoreCase);
         var sortName = new Dictionary<ActorChoice, string>();
         foreach (var it in items)
         {
            if (it == null) continue;
            var key = it.ActorKey;
            var pr = it.PersonRef ?? "";
            // A row with no person ref, no actor name and a non-system actor type becomes an agent
            // entry labelled by its agent, or "An agent". All such rows share one entry under
            // their common ActorKey, labelled from the first of them.
            var unnamed = pr.Length == 0 && (it.Actor ?? "").Length == 0 && it.ActorType != "system";
            var k = pr.Length > 0 ? "ref:" + pr : "name:" + key;
            ActorChoice c;
            if (!seen.TryGetValue(k, out c))
            {
               c = unnamed
                  ? new ActorChoice { Actor = key, Kind = KindAgent, Label = (it.Agent ?? "").Length > 0 ? it.Agent : "An agent" }
                  : new ActorChoice { Actor = pr.Length > 0 ? pr : key, Kind = "", Label = key, Ref = pr };
               seen[k] = c;
               sortName[c] = key;
            }
            var full = Sem.DisplayName(it.FullName ?? "");
            // The tooltip takes the first full name that differs from the label, ignoring case;
            // later full names are ignored.
            if (c.Tip.Length == 0 && full.Length > 0
               && !string.Equals(full, c.Label, StringComparison.OrdinalIgnoreCase)) c.Tip = full;
         }
         // A name-only entry is dropped when an identified person carries the
         // same label; agent entries always stay.
         var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
         foreach (var c in seen.Values) if (c.Ref.Length > 0) named.Add(c.Label);
         foreach (var c in seen.Values)
            if (c.Ref.Length > 0 || c.Kind == KindAgent || !named.Contains(c.Label)) res.Add(c);
         res.Sort(delegate(ActorChoice a, ActorChoice b)
         {
            var ka = sortName[a]; var kb = sortName[b];
            // Entries whose display name is the one People also puts last sort after the others;
            // the rest sort by display name, then by label, ignoring case.
            var c0 = (ka == "GalsaTra" ? 1 : 0) - (kb == "GalsaTra" ? 1 : 0);
            if (c0 != 0) return c0;
            var c = string.Compare(ka, kb, StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : string.Compare(a.Label, b.Label,
               StringComparison.OrdinalIgnoreCase);
         });
         return res;
      }

      internal static string ActorLabel(string actor, string kind, string agentName)
      {
         actor = actor ?? "";
         // "Ann" with KindAgent gives "Ann (agent)". An empty actor or "Someone" gives the agent
         // name, or "An agent". Any other kind returns the actor unchanged, or "" for null.
         if (kind != KindAgent) return actor;
         if (actor.Length == 0 || actor == "Someone")
            return (agentName ?? "").Length > 0 ? agentName : "An agent";
         return actor + " (" + AgentMarker + ")";
      }

      internal static List<string> Areas(List<Item> items)
      {
         // Areas are trimmed, blank ones skipped, duplicates merged ignoring case with the first
         // spelling kept, and the result sorted ignoring case.
         var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
         var res = new List<string>();
         if (items != null) foreach (var it in items)
            foreach (var a in it.Areas)
               if (a.Trim().Length > 0 && seen.Add(a.Trim())) res.Add(a.Trim());
         res.Sort(StringComparer.OrdinalIgnoreCase);
         return res;
      }

      // The start of the window each period means, in UTC for the query.
      // Today follows this machine's day, which is what "today" means to the
      // person sitting here.
      internal static DateTime PeriodStart(int periodIndex, DateTime nowUtc)
      {
         // Index 0, or any index outside PeriodDays, gives MinValue, meaning no lower bound. Index
         // 1 gives local midnight in UTC, and indexes 2 and 3 give now minus 7 or 30 whole days.
         if (periodIndex <= 0 || periodIndex >= PeriodDays.Length) return DateTime.MinValue;
         var d = PeriodDays[periodIndex];
         if (d == 1) { var local = nowUtc.ToLocalTime(); local = local.Date; return local.ToUniversalTime(); }
         return nowUtc.AddDays(-d);
      }

      // A whole local day as a UTC range: since its midnight, before the next.
      internal static void DayRangeUtc(DateTime localDay, out DateTime sinceUtc, out DateTime beforeUtc)
      {
         // The day's Kind is forced to Local, so ToUniversalTime converts from this machine's zone
         // whatever Kind the caller passed. On a day with a clock change the window lasts 23 or 25
         // hours.
         var day = DateTime.SpecifyKind(localDay.Date, DateTimeKind.Local);
         sinceUtc = day.ToUniversalTime();
         beforeUtc = day.AddDays(1).ToUniversalTime();
      }

      // The same cut with a fixed offset (minutes east of UTC). A null offset
      // is the machine's zone.
      internal static void DayRangeUtc(DateTime day, int? offsetMin,
                                       out DateTime sinceUtc, out DateTime beforeUtc)
      {
         if (offsetMin == null) { DayRangeUtc(day, out sinceUtc, out beforeUtc); return; }
         // An offset of 120, two hours east, starts the window at 22:00 UTC on the previous day,
         // and it always lasts exactly 24 hours.
         var start = DateTime.SpecifyKind(day.Date, DateTimeKind.Utc)
            .AddMinutes(-offsetMin.Value);
         sinceUtc = start;
         beforeUtc = start.AddDays(1);
      }

      // What the window reads as on screen: one day, a day range, "Since" for
      // an open upper bound, "Before" for an open lower bound. Bounds within
      // an hour of midnight count as midnight.
      internal static string PeriodLabelFor(DateTime sinceUtc, DateTime beforeUtc)
      {
         var c = Sem.En;
         var hasSince = sinceUtc != DateTime.MinValue;
         var hasBefore = beforeUtc != DateTime.MinValue;
         // With neither bound set, the label is PeriodLabels[0], "Any time".
         if (!hasSince && !hasBefore) return PeriodLabels[0];
         var ds = hasSince ? sinceUtc.ToLocalTime() : DateTime.MinValue;
         var dt = hasBefore ? beforeUtc.ToLocalTime() : DateTime.MinValue;
         if (hasSince) ds = NearMidnight(ds);
         if (hasBefore) dt = NearMidnight(dt);
         // A single day shows as "ddd d MMM" when, after rounding, both bounds fall on midnights
         // exactly one day apart.
         if (hasSince && hasBefore && ds.TimeOfDay == TimeSpan.Zero
            && dt.TimeOfDay == TimeSpan.Zero && dt.Date == ds.Date.AddDays(1))
            return ds.ToString("ddd d MMM", c);
         if (hasSince && !hasBefore)
            return "Since " + ds.ToString("d MMM", c);
         if (!hasSince)
            return "Before " + dt.ToString("d MMM", c);
         // An upper bound at midnight is exclusive, so the range ends on the day before it: a
         // window from one midnight to the midnight three days later names its first and third
         // days.
         var endDay = dt.TimeOfDay == TimeSpan.Zero ? dt.Date.AddDays(-1) : dt.Date;
         return ds.ToString("d MMM", c) + " – " + endDay.ToString("d MMM", c);
      }

      static DateTime NearMidnight(DateTime local)
      {
         var t = local.TimeOfDay;
         // 00:30 rounds down to that day's midnight and 23:15 up to the next one; 01:00 itself
         // still rounds down, while 22:59 is kept as it is.
         if (t > TimeSpan.Zero && t <= TimeSpan.FromHours(1)) return local.Date;
         if (t >= TimeSpan.FromHours(23)) return local.Date.AddDays(1);
         return local;
      }

      internal static string When(DateTime utc, DateTime nowUtc)
      {
         if (utc == DateTime.MinValue) return "";
         var l = utc.ToLocalTime();
         var now = nowUtc.ToLocalTime();
         // Age is measured in UTC, so a time in the future reads "just now", and 59.9 minutes
         // reads "59 min ago". Past the first hour, local dates decide between Today and
         // Yesterday, and earlier years show the year without a clock time.
         var age = nowUtc - utc;
         if (age.TotalMinutes < 1) return "just now";
         if (age.TotalMinutes < 60) return ((int)age.TotalMinutes) + " min ago";
         if (l.Date == now.Date) return "Today " + l.ToString("HH:mm", CultureInfo.InvariantCulture);
         if (l.Date == now.Date.AddDays(-1)) return "Yesterday " + l.ToString("HH:mm", CultureInfo.InvariantCulture);
         return l.ToString(l.Year == now.Year ? "d MMM HH:mm" : "d MMM yyyy", Sem.En);
      }

      /// <summary>
      /// Types and TypeLabels are parallel, matched by position in TypeLabel; ParseItem maps any
      /// type not listed here to "system".
      /// </summary>
      internal static readonly string[] Types   = { "code", "planning", "environment", "deployments", "collaboration", "system" };
      internal static readonly string[] TypeLabels = { "Code", "Planning", "Rules", "Deployments", "Team", "System" };
      /// <summary>
      /// PeriodDays and PeriodLabels are parallel, matched by index in PeriodStart, and 0 days
      /// means no limit.
      /// </summary>
      internal static readonly int[]    PeriodDays = { 0, 1, 7, 30 };
      internal static readonly string[] PeriodLabels = { "Any time", "Today", "Last 7 days", "Last 30 days" };
   }
}

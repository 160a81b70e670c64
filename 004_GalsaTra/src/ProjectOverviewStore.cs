/*
 * Caches per-project overview counts from the server and words them as one-line status summaries.
 * It also fetches, words and checkpoints notices about project questions. Parse builds a map of
 * Info keyed by site name, and ReplaceAll or Set installs it under one lock. Get returns an entry
 * only while it is fresh, and Summary words it; MarkVisited and SetUnreadUpdates rewrite a single
 * entry between fetches. For notices, SinceFor picks the lower bound of a request, Parse reads the
 * reply, NextSince moves the bound forward, and LoadSince and SaveSince keep it per hashed account
 * in a small text file.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Text;
namespace GalsaTra {
    internal static class ProjectOverviewStore {
        internal const string Endpoint = "/coord/overview.php", VisitEndpoint = "/coord/visit.php", NoUpdatesWord = "No updates", NoUnreadWord = "No unread updates", Sep = " · ";
        /// <summary>
        /// Age limit in seconds (900). Get treats older entries as absent, so stale counts are
        /// never shown.
        /// </summary>
        internal const int MaxAgeSeconds = 15 * 60;
        /// <summary>
        /// Updates, Questions and CoworkingBadge use -1 for "not known", which is distinct from a
        /// real zero. Summary hides questions only when Solo is exactly true, so a null Solo
        /// behaves like false.
        /// </summary>
        internal sealed class Info { public int Updates = -1; public bool Capped; public bool SinceVisit = true; public int SinceDays; public int Questions = -1; public DateTime ReceivedUtc = DateTime.MinValue; public string LatestUtc = ""; public bool Unread; public bool? Solo; public int CoworkingBadge = -1;
            public DateTime LastActivityUtc = DateTime.MinValue;
            public Dictionary<string, int> Sections, Badges; public bool SectionsCapped, BadgesCapped; }
        static readonly object _lk = new object();
        /// <summary>
        /// Both maps are keyed by site name without regard to case and are only touched under _lk.
        /// _last is filled only by ReplaceAll, so Set, MarkVisited and SetUnreadUpdates leave
        /// activity times unchanged.
        /// </summary>
        static readonly Dictionary<string, Info> _m = new Dictionary<string, Info>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, DateTime> _last = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The null check matters because Dictionary.TryGetValue throws on a null key.
        /// </summary>
        internal static DateTime LastActivityUtc(string site) { lock (_lk) { DateTime d; return site != null && _last.TryGetValue(site, out d) ? d : DateTime.MinValue; } }
        internal static DateTime Newest(DateTime a, DateTime b) { return a >= b ? a : b; }
        /// <summary>
        /// Freshness example: received at 10:00:00 and asked at 10:15:01 gives 901 s, which is over
        /// 900, so null is returned. At exactly 900 s the entry is still returned. A null site is
        /// looked up as "" to avoid the null-key exception.
        /// </summary>
        internal static Info Get(string site, DateTime nowUtc) { lock (_lk) { Info i; if (!_m.TryGetValue(site ?? "", out i) || i == null) return null; if ((nowUtc - i.ReceivedUtc).TotalSeconds > MaxAgeSeconds) return null; return i; } }
        /// <summary>
        /// Passing a null Info removes the site's entry instead of storing null.
        /// </summary>
        internal static void Set(string site, Info i) { if (string.IsNullOrEmpty(site)) return; lock (_lk) { if (i == null) _m.Remove(site); else _m[site] = i; } }
        /// <summary>
        /// Swaps the whole cache, so sites missing from the new map disappear. _last gets only
        /// entries with a real activity time. A null map leaves both dictionaries empty.
        /// </summary>
        internal static void ReplaceAll(Dictionary<string, Info> all) { lock (_lk) { _m.Clear(); _last.Clear(); if (all != null) foreach (var kv in all) { _m[kv.Key] = kv.Value; if (kv.Value != null && kv.Value.LastActivityUtc > DateTime.MinValue) _last[kv.Key] = kv.Value.LastActivityUtc; } else return; } }
        internal static void Clear() { lock (_lk) { _m.Clear(); _last.Clear(); } }
        /// <summary>
        /// A visit zeroes a since-visit count but keeps -1 as -1, and it carries the question count
        /// over. ReceivedUtc becomes now, so the entry stays fresh for another 15 minutes. Fields
        /// not copied here take their defaults. Entries counted on an unread basis are left alone.
        /// </summary>
        internal static void MarkVisited(string site, DateTime nowUtc) { lock (_lk) { Info c; if (!_m.TryGetValue(site ?? "", out c) || c == null) return; if (c.Unread) return; _m[site] = new Info { Updates = c.Updates >= 0 ? 0 : -1, Capped = false, SinceVisit = true, SinceDays = 0, Questions = c.Questions, ReceivedUtc = nowUtc }; } }
        /// <summary>
        /// Counts are held at 99 and anything above sets Capped; for example, n = 150 stores 99
        /// with Capped, shown as "99+". An earlier ReceivedUtc is kept, so a local update does not
        /// extend freshness. The clock starts at now only when there was no earlier entry.
        /// </summary>
        internal static void SetUnreadUpdates(string site, int n, bool capped, DateTime nowUtc) { if (string.IsNullOrEmpty(site) || n < 0) return; lock (_lk) { Info e; _m.TryGetValue(site, out e); _m[site] = new Info { Updates = Math.Min(n, 99), Capped = capped || n > 99, SinceVisit = true, SinceDays = 0, Questions = e != null ? e.Questions : -1, ReceivedUtc = e != null && e.ReceivedUtc > DateTime.MinValue ? e.ReceivedUtc : nowUtc, Unread = true }; } }
        /// <summary>
        /// Returns null when the body is not a JSON object or has no projects array, which is
        /// distinct from an empty map.
        /// </summary>
        internal static Dictionary<string, Info> Parse(string raw, DateTime rxUtc) {
            Dictionary<string, object> o = MiniJson.ParseObject(raw ?? ""); if (o == null) return null;
            // The projects array may sit inside a "data" object or at the top level.
            List<object> list = MiniJson.Arr(MiniJson.Obj(o, "data") ?? o, "projects"); if (list == null) return null;
            var dict = new Dictionary<string, Info>(StringComparer.OrdinalIgnoreCase);
            // Entries that are not objects or have no site name are skipped. A later entry with
            // the same name, compared without case, overwrites an earlier one.
            foreach (object e in list) { var p = e as Dictionary<string, object>; if (p == null) continue; string name = MiniJson.Str(p, "site_name"); if (name.Length == 0) continue; var info = new Info { ReceivedUtc = rxUtc };
                // Clamped to the range -1..100000 before the int cast, so the cast cannot
                // overflow. For example, -5 becomes -1 and 250000 becomes 100000.
                info.Updates = (int)Math.Max(-1, Math.Min(100000, MiniJson.Num(p, "updates", -1)));
                info.Questions = (int)Math.Max(-1, Math.Min(100000, MiniJson.Num(p, "questions_waiting", -1)));
                // Only a JSON boolean true counts; a string "true" leaves Capped false.
                object cap; info.Capped = p.TryGetValue("updates_capped", out cap) && cap is bool && (bool)cap;
                info.SinceVisit = !p.TryGetValue("since_visit", out cap) || !(cap is bool) || (bool)cap; // absent = a pre-upgrade server, used to say "since your last visit"
                // Clamped to 0..365. A value of 0 makes Window fall back to seven days.
                info.SinceDays = (int)Math.Max(0, Math.Min(365, MiniJson.Num(p, "since_days", 0)));
                // An ordinal, case-sensitive match, so only "unread" exactly switches Summary to
                // unread wording.
                info.Unread = string.Equals(MiniJson.Str(p, "updates_basis"), "unread", StringComparison.Ordinal);
                info.LatestUtc = MiniJson.Str(p, "latest_update_utc");
                info.Solo = ConversationsGate.Flag(p);
                ParseSections(p, info); // absent on a pre-upgrade server: the map stays null
                info.LastActivityUtc = MainForm.ParseActUtc(MiniJson.Str(p, "last_activity_utc"));
                dict[name] = info; }
            return dict;
        }
        // Per-section unread counts and badge counts. A section without an unread count is skipped; a section
        // without a badge count uses its unread count as the badge.
        internal static void ParseSections(Dictionary<string, object> p, Info info) {
            // Without unread_sections, Sections and Badges stay null, which tells "not sent" apart
            // from "sent but empty".
            Dictionary<string, object> sec = MiniJson.Obj(p, "unread_sections"); if (sec == null || info == null) return;
            var folders = new Dictionary<string, int>(StringComparer.Ordinal);
            var badges = new Dictionary<string, int>(StringComparer.Ordinal);
            // Only section names listed in UnreadStore.Sections are read; other keys in the reply
            // are ignored.
            foreach (string key in UnreadStore.Sections) {
                Dictionary<string, object> e = MiniJson.Obj(sec, key); if (e == null) continue;
                // A negative unread count skips the section entirely, so neither map gets that
                // key.
                double self = MiniJson.Num(e, "unread", -1); if (self < 0) continue;
                folders[key] = (int)Math.Min(100000, self);
                if (WsJson.Bool(e, "capped")) info.SectionsCapped = true;
                double b = e.ContainsKey("badge") ? MiniJson.Num(e, "badge", -1) : -1;
                // A badge never exceeds its section's unread count. For example, unread 4 with
                // badge 9 stores 4.
                if (b >= 0) { badges[key] = (int)Math.Min(self, Math.Min(100000, b));
                    if (WsJson.Bool(e, "badge_capped")) info.BadgesCapped = true; }
                else { badges[key] = folders[key]; if (WsJson.Bool(e, "capped")) info.BadgesCapped = true; }
                // Only the "activity" section supplies CoworkingBadge, clamped between 0 and that
                // section's badge. For example, badge 3 with badge_coworking 5 gives 3. It stays
                // -1 when absent.
                if (key == "activity" && e.ContainsKey("badge_coworking"))
                    info.CoworkingBadge = (int)Math.Max(0, Math.Min(badges[key], MiniJson.Num(e, "badge_coworking", 0))); }
            info.Sections = folders; info.Badges = badges; }
        // "Alex is working now" · "Alex and Jo are working now" · "Alex and 2 others are working now" · null when nobody else is.
        internal static string WorkingSentence(List<string> others) {
            if (others == null || others.Count == 0) return null;
            if (others.Count == 1) return others[0] + " is working now";
            if (others.Count == 2) return others[0] + " and " + others[1] + " are working now";
            // Only the first name is shown. For example, four names give "Alex and 3 others are
            // working now".
            return others[0] + " and " + (others.Count - 1) + " others are working now"; }
        /// <summary>
        /// A SinceDays of 0 reads as "in the last 7 days".
        /// </summary>
        static string Window(Info i) { return i.SinceVisit ? "since your last visit" : ("in the last " + (i.SinceDays > 0 ? i.SinceDays : 7) + " days"); }
        internal static string Summary(Info i, List<string> workingOthers) {
            List<string> v = new List<string>();
            // Unread wording carries no time window. A capped count is always plural, so a capped
            // 1 reads "1+ unread updates".
            if (i != null && i.Updates > 0 && i.Unread) v.Add(i.Updates + (i.Capped ? "+" : "") + ((i.Updates == 1 && !i.Capped) ? " unread update" : " unread updates"));
            else if (i != null && i.Updates > 0) v.Add(i.Updates + (i.Capped ? "+" : "") + ((i.Updates == 1 && !i.Capped) ? " update " : " updates ") + Window(i));
            // A question count of -1 or 0 adds nothing.
            if (i != null && i.Questions > 0 && i.Solo != true) v.Add(i.Questions + (i.Questions == 1 ? " question" : " questions") + " waiting for an answer"); // solo: nobody is waiting on this user
            string w = WorkingSentence(workingOthers); if (w != null) v.Add(w);
            // Example: "3 updates since your last visit · 2 questions waiting for an answer · Alex
            // is working now".
            if (v.Count > 0) return string.Join(Sep, v.ToArray());
            // A zero count is spoken only when no other part was added. An unknown count (-1)
            // falls through to null.
            if (i != null && i.Updates == 0) return i.Unread ? NoUnreadWord : ("No updates " + Window(i));
            return null; // server is older, or the page did not answer: stay silent
        }
    }
    // Notices about project questions that were answered or need a clarification, fetched since a per-account
    // time kept on disk, and worded for a balloon.
    internal static class SyndicationNotices {
        internal const string KindAnswered = "ANSWERED", KindClarification = "NEEDS_CLARIFICATION", Endpoint = "/coord/syndication/notifications.php";
        /// <summary>
        /// ServerCap is the row limit NextSince compares Delivered against. MaxRows is how many
        /// detail lines a balloon lists.
        /// </summary>
        internal const int ServerCap = 20, SeedMinutes = 15, MaxAgeDays = 7, MaxSubject = 120, MaxRows = 3;
        public static Action<string, string> OpenThread;
        internal const string StoreHeader = "# GalsaTra - Syndication notices: the time of the last check, per account (no question text, no ids)";
        internal const string Dot = " · ";
        /// <summary>
        /// One Item type holds both question notices and project notices; a non-empty Section marks
        /// a project notice.
        /// </summary>
        internal sealed class Item {
            public string Site = "", QuestionId = "", Subject = "", Kind = KindAnswered, ByType = "", ByLabel = "", UtcRaw = "";
            public DateTime Utc = DateTime.MinValue;
            public int ProjectTotal;
            /// <summary>
            /// Project notices never count as clarifications, so Title counts them as answered.
            /// </summary>
            internal bool IsClarification { get { return !IsProject && Kind == KindClarification; } }
            public string Section = "", ItemId = "", ActivityId = "", Code = "", Headline = "", ServerKey = "", Category = "";
            /// <summary>
            /// ParseItem never sets Section, so every item it returns is a question notice.
            /// </summary>
            internal bool IsProject { get { return !string.IsNullOrEmpty(Section); } }
            internal string Key { get {
                // The raw time is part of the key, so the same question answered again at a new
                // time yields a new key. Site is lower-cased so case differences do not split a
                // key.
                if (!IsProject) return (Site ?? "").ToLowerInvariant() + "|" + QuestionId + "|" + Kind + "|" + UtcRaw;
                return (Site ?? "").ToLowerInvariant() + "|n|" + ServerKey; } }
        }
        internal enum Outcome { Retry, Ok, OldServer }
        /// <summary>
        /// Outcome defaults to Retry, so every early return in Parse means retry. Delivered counts
        /// every array entry, including ones ParseItem drops.
        /// </summary>
        internal sealed class Result { public Outcome Outcome = Outcome.Retry; public int Delivered; public List<Item> Items = new List<Item>(); public string NowRaw = ""; }
        internal static Result Parse(ApiResponse r) {
            Result res = new Result(); if (r == null) return res;
            // The old-server check runs before the status check; otherwise a 404 would be reported
            // as Retry.
            if (IsOldServer(r)) { res.Outcome = Outcome.OldServer; return res; }
            if (r.TransportError || r.HttpStatus < 200 || r.HttpStatus >= 300) return res;
            Dictionary<string, object> o = MiniJson.ParseObject(r.RawBody ?? ""); if (o == null) return res;
            // Only an explicit ok:false rejects the reply; a missing "ok" is accepted.
            object ok; if (o.TryGetValue("ok", out ok) && ok is bool && !(bool)ok) return res;
            Dictionary<string, object> data = MiniJson.Obj(o, "data") ?? o;
            List<object> list = MiniJson.Arr(data, "items");
            // Covers a reply that has a "data" object but puts "items" at the top level.
            if (list == null && MiniJson.Arr(o, "items") != null) { data = o; list = MiniJson.Arr(o, "items"); }
            // now_utc is read from the object holding the items, then from the top level.
            res.NowRaw = MiniJson.Str(data, "now_utc"); if (res.NowRaw.Length == 0) res.NowRaw = MiniJson.Str(o, "now_utc");
            // Delivered is counted before ParseItem can reject a row, so NextSince sees the
            // server's true row count.
            if (list != null) foreach (object e in list) { res.Delivered++; Item it = ParseItem(e as Dictionary<string, object>); if (it != null) res.Items.Add(it); }
            res.Outcome = Outcome.Ok; return res; }
        // A 404 means the server predates the notices endpoint. A transport-level 404 counts too, unless an HTTPAPI host answered it.
        internal static bool IsOldServer(ApiResponse r) {
            if (r == null) return false;
            // A transport error counts as an old server only for a not_control_plane host whose
            // own status was 404 and whose Server header lacks "HTTPAPI".
            if (r.TransportError) return r.TransportKind == "not_control_plane" && r.HostHttpStatus == 404 && (r.HostServer ?? "").IndexOf("HTTPAPI", StringComparison.OrdinalIgnoreCase) < 0;
            return r.HttpStatus == 404; }
        internal static Item ParseItem(Dictionary<string, object> o) {
            if (o == null) return null;
            string id = MiniJson.Str(o, "question_id").Trim(), kind = NormKind(MiniJson.Str(o, "kind"));
            if (id.Length == 0 || kind.Length == 0) return null; // an id is the row's whole identity; a missing kind is not ANSWERED by default
            // site_name is preferred, and "site" is the fallback.
            string site = MiniJson.Str(o, "site_name"); if (site.Length == 0) site = MiniJson.Str(o, "site");
            Item it = new Item { Site = site.Trim(), QuestionId = id, Subject = CleanSubject(MiniJson.Str(o, "subject")), Kind = kind, UtcRaw = MiniJson.Str(o, "utc").Trim() };
            it.Utc = WsJson.Utc(it.UtcRaw);
            Dictionary<string, object> by = MiniJson.Obj(o, "by");
            if (by != null) { it.ByType = MiniJson.Str(by, "type"); it.ByLabel = MiniJson.Str(by, "label"); }
            return it; }
        /// <summary>
        /// Example: " needs-clarification" becomes "NEEDS_CLARIFICATION". Unknown kinds return "",
        /// which ParseItem rejects.
        /// </summary>
        internal static string NormKind(string k) { string n = (k ?? "").Trim().ToUpperInvariant().Replace('-', '_').Replace(' ', '_');
            // INSUFFICIENT_PROJECT_EVIDENCE is worded as answered.
            if (n == KindAnswered || n == "ANSWER" || n == "INSUFFICIENT_PROJECT_EVIDENCE") return KindAnswered;
            if (n == KindClarification || n == "CLARIFICATION_REQUEST" || n == "CLARIFICATION_REQUESTED") return KindClarification;
            return ""; }
        // Untrusted text becomes plain balloon text: whitespace and control characters collapsed, length bounded.
        internal static string CleanSubject(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length); bool space = false;
            // A space is queued only once text exists and is written only before a later
            // character, so leading and trailing runs vanish. For example, "  a\t\nb  " becomes "a
            // b".
            foreach (char c in s) { if (char.IsWhiteSpace(c) || char.IsControl(c)) { if (sb.Length > 0) space = true; continue; }
                if (space) { sb.Append(' '); space = false; } sb.Append(c); }
            return Cut(sb.ToString(), MaxSubject); }
        // Never splits a surrogate pair.
        static string Cut(string t, int max) { if (t == null || t.Length <= max) return t ?? ""; int n = max - 1; if (n > 0 && char.IsHighSurrogate(t[n - 1])) n--; return t.Substring(0, n).TrimEnd() + "…"; }
        // One item reads naturally in its kind; a batch is counted by kind, so a mixed batch never claims one kind for all.
        internal static string Title(IList<Item> items) { int a = 0, q = 0;
            // Null items are skipped. Anything that is not a clarification counts as answered.
            if (items != null) foreach (Item it in items) if (it != null) { if (it.IsClarification) q++; else a++; }
            // Zero items also gets the singular "was answered" title.
            if (a + q <= 1) return q == 1 ? "Your project question needs a clarification" : "Your project question was answered";
            if (q == 0) return a + " project questions were answered";
            if (a == 0) return q + " project questions need a clarification";
            // Example: two answered and one clarification give "2 project questions were answered,
            // 1 needs a clarification".
            return (a == 1 ? "1 project question was answered" : a + " project questions were answered") + ", " + (q == 1 ? "1 needs a clarification" : q + " need a clarification"); }
        /// <summary>
        /// Project notices are worded by ProjectNotices. A question notice shows its subject, or
        /// its id when the subject is empty, prefixed by "Site: " when a site is known.
        /// </summary>
        internal static string Detail(Item it) { if (it == null) return ""; if (it.IsProject) return ProjectNotices.DetailOf(it); string tail = string.IsNullOrEmpty(it.Subject) ? (it.QuestionId ?? "") : it.Subject;
            return string.IsNullOrEmpty(it.Site) ? tail : it.Site + ": " + tail; }
        internal static string Line(Item it) { return Title(new List<Item> { it }) + Dot + Detail(it); }
        /// <summary>
        /// More(5) gives "and 2 more"; three or fewer items give "".
        /// </summary>
        internal static string More(int total) { int extra = total - MaxRows; return extra <= 0 ? "" : ("and " + extra + " more"); }
        // One detail per line for the first rows, then "and N more", bounded in length.
        internal static string BalloonText(IList<Item> items) {
            if (items == null || items.Count == 0) return "";
            var sb = new StringBuilder();
            // Example: five items give three detail lines, then "and 2 more".
            for (int i = 0; i < items.Count && i < MaxRows; i++) { if (i > 0) sb.Append('\n'); sb.Append(Detail(items[i])); }
            string more = More(items.Count); if (more.Length > 0) sb.Append('\n').Append(more);
            // The whole text is held to 250 characters. Cut keeps at most 249 and appends "…".
            return Cut(sb.ToString(), 250); }
        /// <summary>
        /// Quoted literals and the invariant culture keep the separators fixed under any culture.
        /// Fractional seconds are dropped.
        /// </summary>
        internal static string Iso(DateTime utc) { return utc.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture); }
        internal static bool ValidUtc(string s) {
            // Length and a character whitelist filter input before parsing. For example, lowercase
            // 'z' or a space fails.
            if (string.IsNullOrEmpty(s) || s.Length < 10 || s.Length > 40) return false;
            foreach (char c in s) if ((c < '0' || c > '9') && c != '-' && c != ':' && c != 'T' && c != 'Z' && c != '.' && c != '+') return false;
            return WsJson.Utc(s) != DateTime.MinValue; }
        // The first check has no history, so it asks from 15 minutes ago; a stored time older than seven days is
        // raised to that floor. A corrupt or missing value seeds fresh, never "since forever".
        internal static string SinceFor(string stored, DateTime nowUtc) {
            // Example: at 12:00:00Z with nothing stored, the request asks from 11:45:00Z.
            if (!ValidUtc(stored)) return Iso(nowUtc.AddMinutes(-SeedMinutes));
            DateTime stored_, floor = nowUtc.AddDays(-MaxAgeDays);
            // A stored time inside the seven-day window is returned as its own original string.
            return (stored_ = WsJson.Utc(stored)) < floor ? Iso(floor) : stored; }
        internal static string NextSince(string asked, Result r) { return NextSince(asked, r, ServerCap); }
        // Under the cap the server's now is the next lower bound; at the cap (or without a valid now) the newest
        // delivered row is, so rows past the cap are fetched next time. The bound never moves backward.
        internal static string NextSince(string asked, Result r, int serverCap) {
            // Retry and OldServer both keep the previous bound.
            if (r == null || r.Outcome != Outcome.Ok) return asked;
            // Example: 20 rows delivered with a cap of 20 ignores the server's now and falls back
            // to the newest row time.
            string nowNext = r.Delivered < serverCap && ValidUtc(r.NowRaw) ? r.NowRaw : "";
            if (nowNext.Length == 0) { DateTime best = DateTime.MinValue; foreach (Item it in r.Items) if (ValidUtc(it.UtcRaw) && it.Utc > best) { best = it.Utc; nowNext = it.UtcRaw; } }
            if (nowNext.Length == 0) return asked; // nothing usable: keep the ask so the next look retries this same window
            // Keeps the bound from moving backward when the candidate is earlier than the time
            // asked.
            if (ValidUtc(asked) && WsJson.Utc(nowNext) < WsJson.Utc(asked)) return asked;
            return nowNext; }
        // Per-user store: a line per account of KEY<tab>SINCE. The key is a hash of the account id; the value
        // written is a time, never row identity or message text.
        internal static string StorePath { get { return Path.Combine(AppPaths.BaseDir, "syndication_notices.txt"); } }
        internal static string UserKey(string userId) {
            if (string.IsNullOrEmpty(userId)) return "";
            using (var sha = System.Security.Cryptography.SHA256.Create()) {
                byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes("galsatra-syndication-notices|" + userId));
                // The key is the first eight bytes of the SHA-256 hash, written as 16 lowercase
                // hex digits, which matches what IsKey accepts.
                var sb = new StringBuilder(16); for (int i = 0; i < 8; i++) sb.Append(b[i].ToString("x2"));
                return sb.ToString(); } }
        // Only sixteen lowercase hex digits, as UserKey writes them, count as a key.
        static bool IsKey(string k) { if (k == null || k.Length != 16) return false; foreach (char c in k) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false; return true; }
        internal static string LoadSince(string file, string userId) {
            // An empty user id gives no key, so nothing is read.
            string k = UserKey(userId); if (k.Length == 0 || string.IsNullOrEmpty(file)) return "";
            string raw = Read(file); if (string.IsNullOrEmpty(raw)) return "";
            foreach (string line in raw.Split('\n')) { string t = line.Trim(); int tab = t.IndexOf('\t');
                // The first matching line wins. An invalid value returns "", which SinceFor turns
                // into a fresh 15-minute seed.
                if (t.Length != 0 && t[0] != '#' && tab > 0 && t.Substring(0, tab) == k) { string v = t.Substring(tab + 1).Trim(); return ValidUtc(v) ? v : ""; } }
            return ""; }
        /// <summary>
        /// Read failures become null, which the callers treat as an empty file.
        /// </summary>
        static string Read(string file) { try { return AppPaths.ReadOrNull(file); } catch { return null; } }
        // Keeps the seven most recent other accounts, then writes this account's time last.
        internal static bool SaveSince(string file, string userId, string since) {
            // An invalid time is refused before the file is touched.
            string k = UserKey(userId); if (k.Length == 0 || string.IsNullOrEmpty(file) || !ValidUtc(since)) return false;
            var rows = new List<string>();
            string raw = Read(file);
            if (!string.IsNullOrEmpty(raw)) foreach (string line in raw.Split('\n')) { string t = line.Trim(); int tab = t.IndexOf('\t');
                if (t.Length == 0 || t[0] == '#' || tab <= 0) continue;
                string key = t.Substring(0, tab), val = t.Substring(tab + 1).Trim();
                // Drops this account's old row, comments, malformed keys and invalid times.
                if (key != k && IsKey(key) && ValidUtc(val)) rows.Add(key + "\t" + val); }
            while (rows.Count > 7) rows.RemoveAt(0);
            // This account's row goes last. Because the trim above removes the earliest rows, the
            // file stays ordered by save time and holds at most eight rows.
            rows.Add(k + "\t" + since);
            var sb = new StringBuilder(StoreHeader).Append('\n');
            foreach (string row in rows) sb.Append(row).Append('\n');
            // Returns whatever WriteAtomic reports, and false if it throws.
            try { return AppPaths.WriteAtomic(file, sb.ToString()); } catch { return false; } }
    }
}

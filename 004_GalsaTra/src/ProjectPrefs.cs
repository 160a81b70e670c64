/*
 * Keeps each project's notification switches in a per-account cache that is filled from the
 * coordination server's answers, and falls back to the old local file and then to built-in
 * defaults. Reads go through Get, which also records every project looked at so that Tick can ask
 * for all of them in one rate-limited list request. Writes through SetMany change the cache at
 * once and notify listeners, then send one request against the cached revision. A server conflict
 * replaces the cache with the live state, while any other failure puts back the previous values.
 * Tick also carries each project's lines from the legacy file to the server once, and deletes them
 * locally after the server accepts them. All cache state sits under one lock and is dropped
 * whenever the signed-in user changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalsaTra
{
    // One set of preferences for a project, held by the server and shared by everyone who manages it
    //
    //   The clock locally is the monotonic one, as everywhere else in this client; the revision is the
    //   server's count of accepted writes and is what the server compares, on the wire and nowhere else
    internal static class ProjectPrefs
    {
        /// <summary>
        /// Key names as they appear in the server's settings object and in the legacy file; Keys
        /// lists every key ParseState and the legacy loader accept, and NotifyKeys is only the
        /// per-category subset.
        /// </summary>
        internal const string UnreadDot = "unread_dot", DriftAlerts = "env_drift_alerts", Notifications = "notifications";
        internal const string NotifyCoworking = "notify_coworking", NotifyPlanning = "notify_planning";
        internal const string NotifyContext = "notify_context", NotifyChats = "notify_chats";
        internal const string NotifyActivity = "notify_activity";
        internal static readonly string[] NotifyKeys = { NotifyCoworking, NotifyPlanning, NotifyContext, NotifyChats, NotifyActivity };
        internal static readonly string[] Keys = { Notifications, UnreadDot, DriftAlerts, NotifyCoworking, NotifyPlanning, NotifyContext, NotifyChats, NotifyActivity };

        internal const string Endpoint = "/coord/settings.php";

        /// <summary>
        /// Both are read on every use; a missing delegate, a null result or an exception is treated
        /// as an empty string, which for Bearer means standalone mode with no server calls.
        /// </summary>
        internal static Func<string> Bearer, User;
        // The host hands every change back to its UI thread with this. Unset, the handler runs wherever the
        // change arrived.
        internal static Action<Action> Marshal;

        /// <summary>
        /// The master switch falls back to the unread-dot switch, which falls back to true, so a
        /// project with neither stored reads as on.
        /// </summary>
        internal static bool NotificationsOn(string site) { return Get(site, Notifications, Get(site, UnreadDot, true)); }

        /// <summary>
        /// Every category defaults to on except activity.
        /// </summary>
        internal static bool NotifyDefault(string key) { return key != NotifyActivity; }

        /// <summary>
        /// Input is trimmed and lower-cased, so " Chats " maps to notify_chats; null, empty or
        /// unknown categories all land on notify_activity.
        /// </summary>
        internal static string NotifyKeyOf(string category)
        {
            switch ((category ?? "").Trim().ToLowerInvariant())
            {
                case "coworking": return NotifyCoworking;
                case "planning": return NotifyPlanning;
                case "context": return NotifyContext;
                case "chats": return NotifyChats;
                default: return NotifyActivity;
            }
        }

        // A master off forces every switch off, and a master on never leaves every switch off
        internal static Dictionary<string, bool> ResolveNotify(bool master, Func<string, bool?> chosen)
        {
            Dictionary<string, bool> r = new Dictionary<string, bool>(StringComparer.Ordinal);
            // With the master off, every category reads off whatever was chosen.
            if (!master) { foreach (string k in NotifyKeys) r[k] = false; return r; }
            bool any = false;
            foreach (string k in NotifyKeys)
            {
                bool? v = null;
                // A throwing chooser counts as "not chosen" for that key, so that key falls back
                // to its default.
                try { v = chosen == null ? null : chosen(k); }
                catch { v = null; }
                r[k] = v.HasValue ? v.Value : NotifyDefault(k);
                any |= r[k];
            }
            // Example: master on, every category explicitly off; the result is reset to defaults,
            // so four categories are on and activity stays off.
            if (!any) foreach (string k in NotifyKeys) r[k] = NotifyDefault(k);
            return r;
        }

        internal static Dictionary<string, bool> NotifyValues(string site)
        {
            // Each category read goes through Get, so merely drawing the switches records the
            // project for the next sweep.
            return ResolveNotify(NotificationsOn(site), k => Chosen(site, k));
        }

        /// <summary>
        /// Always indexes a key that ResolveNotify filled, because NotifyKeyOf only returns members
        /// of NotifyKeys.
        /// </summary>
        internal static bool NotifyOn(string site, string category) { return NotifyValues(site)[NotifyKeyOf(category)]; }

        // A category nobody has set reads as unchosen, so it follows the master and its own default
        internal static bool? Chosen(string site, string k)
        {
            // Reading twice with opposite defaults tells a stored value from none: if neither the
            // cache nor the legacy file holds the key, the two reads differ and the result is
            // null.
            bool fallback = Get(site, k, true);
            bool alternate = Get(site, k, false);
            return fallback != alternate ? null : fallback;
        }

        /// <summary>
        /// Builds the full write for one toggle: every category plus a master equal to the OR of
        /// them all.
        /// </summary>
        internal static Dictionary<string, bool> NotifyChanges(Dictionary<string, bool> now, string key, bool on)
        {
            Dictionary<string, bool> r = new Dictionary<string, bool>(StringComparer.Ordinal);
            bool master = false;
            foreach (string k in NotifyKeys)
            {
                bool v; if (now == null || !now.TryGetValue(k, out v)) v = NotifyDefault(k);
                if (k == key) v = on;
                // Example: only chats on and the user turns chats off; every value is now false,
                // so the master is written false as well.
                r[k] = v; master |= v;
            }
            r[Notifications] = master;
            return r;
        }

        internal static void SetNotify(string site, string key, bool on)
        {
            // Keys outside the category list are ignored, so the master can't be toggled through
            // this path.
            if (Array.IndexOf(NotifyKeys, key) < 0) return;
            SetMany(site, NotifyChanges(NotifyValues(site), key, on));
        }

        // A cached project: the server's revision, and the last answer's can-set flag so the switch can be
        // drawn off before anyone tries
        //   FromServer is the difference between "the project store is empty" and "no answer has come yet"
        internal sealed class Entry
        {
            /// <summary>
            /// Holds only keys the server reported as set, or values written locally; an absent key
            /// means Get falls through to the legacy file and then the default.
            /// </summary>
            public readonly Dictionary<string, bool> Values = new Dictionary<string, bool>(StringComparer.Ordinal);
            public bool FromServer;
            /// <summary>
            /// -1 means no revision is known yet; SetMany then reads the project before writing.
            /// </summary>
            public int Revision = -1;
            public bool CanChange = true;
            public string UpdatedBy = "", UpdatedUtc = "";
        }

        /// <summary>
        /// Guards _m, _asked, _user and _listedMs; Scope must only run while it is held.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, Entry> _m = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Projects read so far, which seed each sweep; case-insensitive like the list results.
        /// </summary>
        private static readonly HashSet<string> _asked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static string _user = "";
        /// <summary>
        /// MinValue means no list request has been sent for this user yet, so the next Tick sends
        /// one regardless of the interval.
        /// </summary>
        private static long _listedMs = long.MinValue;

        internal static event Action<string> Changed;

        /// <summary>
        /// Cache and legacy keys both go through this, so "Alpha " and "alpha" share one entry.
        /// </summary>
        private static string K(string site) { return (site ?? "").Trim().ToLowerInvariant(); }
        private static string BearerNow()
        {
            Func<string> f = Bearer; try { return f == null ? "" : (f() ?? ""); } catch { return ""; }
        }

        // A different account is a different user: its answers and revisions are its own, so whatever
        // the last one had cached goes, and the next frame is drawn from the fallback until they arrive
        private static void Scope()
        {
            Func<string> f = User; string u = "";
            try { u = f == null ? "" : (f() ?? ""); } catch { u = ""; }
            // Same account as last time, so the cache stays.
            if (u == _user) return;
            // Offline is cleared too, so a new account starts out editable until its own requests
            // fail.
            _user = u; _m.Clear(); _asked.Clear(); _listedMs = long.MinValue; Offline = false;
        }

        internal static void Clear()
        {
            // Unlike Scope this also forgets the user, so the next access rebuilds the scope from
            // the current User delegate.
            lock (_lock) { _m.Clear(); _asked.Clear(); _listedMs = long.MinValue; Offline = false; _user = ""; }
        }

        internal static Entry Of(string site)
        {
            lock (_lock) { Scope(); Entry e; return _m.TryGetValue(K(site), out e) ? e : null; }
        }

        internal static bool Get(string site, string k, bool def)
        {
            lock (_lock)
            {
                Scope();
                string ks = K(site);
                // Remembered, so Tick can ask for every project this client has ever looked at, not only the
                // one belonging to the tab that happens to be open right now. The cap keeps the request bounded
                if (ks.Length > 0 && !ks.StartsWith("~", StringComparison.Ordinal) && _asked.Count < 1000) _asked.Add(ks);
                Entry e; bool v;
                // A cached value wins even when the legacy file holds a different one.
                if (_m.TryGetValue(ks, out e) && e.Values.TryGetValue(k, out v)) return v;
            }
            // After the lock: the legacy file takes its own, so the two are never held across each other
            bool legacy;
            if (LegacyFile.TryGet(site, k, out legacy)) return legacy;
            return def;
        }

        // Whether the switch may be changed. Without an account there is nobody to ask and the answer is yes;
        // otherwise only a project the server has answered for, while online, and that allows it
        internal static bool Editable(string site)
        {
            // An empty bearer means no server is involved, so every switch is editable.
            if (BearerNow().Length == 0) return true;
            Entry e = Of(site);
            // A placeholder entry made by a local write has FromServer false, so the switch stays
            // locked until a real answer arrives.
            return !Offline && e != null && e.FromServer && e.CanChange;
        }

        internal static void Set(string site, string k, bool v)
        {
            SetMany(site, new Dictionary<string, bool>(StringComparer.Ordinal) { { k ?? "", v } });
        }

        // Every change in one request, under the one expected revision the server was shown, so a write
        // that landed since is refused whole
        internal static void SetMany(string site, Dictionary<string, bool> changes)
        {
            if (changes == null || changes.Count == 0) return;
            // Copied so the caller can reuse or change its dictionary while the background request
            // still reads this one.
            Dictionary<string, bool> ch = new Dictionary<string, bool>(changes, StringComparer.Ordinal);
            string bearer = BearerNow(), ks = K(site);
            int rev;
            Dictionary<string, bool?> before = new Dictionary<string, bool?>(StringComparer.Ordinal);
            lock (_lock)
            {
                Scope();
                Entry e; if (!_m.TryGetValue(ks, out e)) { e = new Entry(); _m[ks] = e; }
                foreach (KeyValuePair<string, bool> c in ch)
                {
                    // The prior value, or null when there was none, is kept for each key so that a
                    // failed write can be undone exactly.
                    bool p; before[c.Key] = e.Values.TryGetValue(c.Key, out p) ? p : null;
                    e.Values[c.Key] = c.Value;
                }
                // The revision is captured under the lock together with the optimistic values, so
                // the request is sent against what was cached when the change was made.
                rev = e.Revision;
            }
            // Listeners are told before any request, so the UI shows the new value at once.
            Fire(site);
            if (bearer.Length == 0) return; // a standalone host: this store needs no account
            // Counts requests sent; the sweep and Refresh add to it too.
            Requests++;
            Send(delegate
            {
                int expected = rev;
                if (expected < 0)
                {
                    // Nothing cached yet, so establish the revision before writing
                    ApiResponse g = Transport(Endpoint, GetBody(site), bearer);
                    // A successful read replaces the cached entry, including the optimistic
                    // values, with the server's; the write below still carries the changes.
                    if (ApplyResponse(site, g)) { Entry e = Of(site); expected = e != null ? e.Revision : -1; }
                }
                // With no revision even after the read, nothing is sent and r stays null, which
                // the failure path below treats as a transport failure.
                ApiResponse r = (expected >= 0) ? Transport(Endpoint, SetBody(site, ch, expected), bearer) : null;
                // Success only counts if the answer also parses into a settings state.
                if (r != null && r.Ok && ApplyResponse(site, r)) { Fire(site); return; }
                Entry now = Conflict(r);
                if (now != null)
                {
                    Apply(site, now); // the answer that says our write did not land carries the live value
                    try { FO.Log("PROJECT_SETTINGS_CONFLICT " + site + ": someone else changed the settings, the server's are shown"); }
                    catch { }
                    Fire(site);
                    return;
                }
                lock (_lock)
                {
                    Entry e;
                    if (_m.TryGetValue(ks, out e))
                    {
                        // The write did not happen and the answer did not say what is true now, so the value
                        // that failed is taken back rather than left to shadow the one the server still has
                        foreach (KeyValuePair<string, bool?> b in before)
                        {
                            // A key with no prior value is removed rather than set false, so Get
                            // falls back to the legacy file or the default again.
                            if (b.Value.HasValue) e.Values[b.Key] = b.Value.Value; else e.Values.Remove(b.Key);
                        }
                    }
                }
                // Only a missing answer or a transport error marks offline; a refusal from a
                // reachable server leaves Offline unchanged.
                if (r == null || r.TransportError) Offline = true;
                try { FO.Log("PROJECT_SETTINGS_NOT_SAVED " + site + " " + string.Join(",", new List<string>(ch.Keys).ToArray()) + " http=" + (r != null ? r.HttpStatus : 0)); }
                catch { }
                Fire(site);
            });
        }

        // A pull for the project in hand, outside the all-project sweep
        internal static void Refresh(string site)
        {
            string bearer = BearerNow();
            // Without an account or a project name there is nothing to ask.
            if (bearer.Length == 0 || string.IsNullOrEmpty(site)) return;
            Requests++;
            Send(delegate
            {
                ApiResponse r = Transport(Endpoint, GetBody(site), bearer);
                if (ApplyResponse(site, r)) { Fire(site); return; }
                // A refusal with no usable state changes nothing and fires nothing; only a
                // transport failure marks offline and notifies.
                if (r == null || r.TransportError) { Offline = true; Fire(site); }
            });
        }

        // The sweep: every project this client has asked about in one request. Rate-limited locally, and
        // anything it does not answer leaves the fallback in force
        // Extra sites are the ones the host hands in; the legacy file's projects are added so their values
        // can be carried over
        internal static void Tick(string bearer, System.Collections.Generic.IEnumerable<string> extraSites)
        {
            // The sweep runs synchronously on the caller's thread, unlike SetMany and Refresh,
            // which go through Send.
            if (string.IsNullOrEmpty(bearer)) return;
            List<string> sites = new List<string>();
            long now = MonoClock.NowMs;
            lock (_lock)
            {
                Scope();
                // Example: last list at 100000 ms, now 130000 ms; 30000 is below 60000, so nothing
                // is sent until 160000 ms.
                if (_listedMs != long.MinValue && now - _listedMs < RefreshEveryMs) return;
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // seen removes duplicates across recorded and host-supplied names before the list
                // is built.
                foreach (string s in _asked) if (seen.Add(s)) sites.Add(s);
                if (extraSites != null)
                    foreach (string s in extraSites)
                    {
                        string ks = K(s);
                        if (ks.Length > 0 && !ks.StartsWith("~", StringComparison.Ordinal) && seen.Add(ks)) sites.Add(ks);
                    }
            }
            // Read after the lock is released, since the legacy file has its own lock.
            foreach (string s in LegacyFile.Sites()) if (!sites.Contains(s)) sites.Add(s);
            // Names beyond the first 200 are dropped for this sweep; recorded projects come first,
            // then host extras, then legacy ones.
            if (sites.Count > ListMax) sites = sites.GetRange(0, ListMax); // the request's own cap, never exceeded
            if (sites.Count == 0) return;
            // The time is stamped before the request, so a failed sweep also waits the full
            // interval before the next try.
            lock (_lock) { _listedMs = now; }
            Requests++;
            ApiResponse r = Transport(Endpoint, ListBody(sites), bearer);
            Dictionary<string, Entry> rows = ParseList(r);
            // An unusable answer leaves every cached entry as it was; only a missing answer or a
            // transport error marks offline.
            if (rows == null) { if (r == null || r.TransportError) Offline = true; return; }
            Offline = false;
            // Each returned project replaces its cached entry whole; projects the list omits keep
            // whatever they had.
            foreach (KeyValuePair<string, Entry> row in rows) { Apply(row.Key, row.Value); Fire(row.Key); }
            // Carry every project that still has site-local values over, one at a time, and retain them if
            // the request cannot be written
            foreach (KeyValuePair<string, Entry> row in rows)
            {
                Dictionary<string, bool> offer = LegacyFile.Offer(row.Key);
                // A project whose answer forbids changes keeps its legacy lines, so they are
                // offered again on later sweeps.
                if (offer.Count == 0 || !row.Value.CanChange) continue;
                Requests++;
                ApiResponse w = Transport(Endpoint, MigrateBody(row.Key, offer, LegacyFile.WrittenUtc), bearer);
                if (w != null && w.Ok && ApplyResponse(row.Key, w))
                {
                    // Local lines are dropped only after the server accepted them and returned a
                    // readable state; a failure leaves them for the next sweep.
                    LegacyFile.Forget(row.Key);
                    try { FO.Log("PROJECT_SETTINGS_MIGRATED " + row.Key + " keys=" + offer.Count); }
                    catch { }
                    Fire(row.Key);
                }
            }
        }

        internal static string GetBody(string site)
        {
            // Example: site "alpha" gives {"action":"get","site_name":"alpha"} once MiniJson.Q has
            // quoted the name.
            return "{\"action\":\"get\",\"site_name\":" + MiniJson.Q(site ?? "") + "}";
        }

        internal static string SetBody(string site, string k, bool v, int rev)
        {
            // Example: alpha, notify_chats off, revision 3 gives
            // {"action":"set","site_name":"alpha","changes":{"notify_chats":false},"expected_revision":3}.
            return "{\"action\":\"set\",\"site_name\":" + MiniJson.Q(site ?? "") + ",\"changes\":{" + MiniJson.Q(k ?? "") + ":" + (v ? "true" : "false") + "},\"expected_revision\":" + rev.ToString(CultureInfo.InvariantCulture) + "}";
        }

        internal static string ListBody(List<string> sites)
        {
            StringBuilder sb = new StringBuilder("{\"action\":\"list\",\"sites\":[");
            // Names are written as given; Tick has already normalised them.
            for (int i = 0; i < sites.Count; i++) { if (i > 0) sb.Append(','); sb.Append(MiniJson.Q(sites[i])); }
            return sb.Append("]}").ToString();
        }

        // A single change takes the single-key shape. Two or more land as one request, so the server decides
        // them on one revision
        internal static string SetBody(string site, Dictionary<string, bool> changes, int rev)
        {
            // The one-entry case delegates to the single-key builder, which writes the same
            // changes object.
            if (changes != null && changes.Count == 1) foreach (KeyValuePair<string, bool> c in changes) return SetBody(site, c.Key, c.Value, rev);
            StringBuilder sb = new StringBuilder("{\"action\":\"set\",\"site_name\":" + MiniJson.Q(site ?? "") + ",\"changes\":{");
            bool first = true;
            if (changes != null) foreach (KeyValuePair<string, bool> c in changes)
                {
                    if (!first) sb.Append(','); first = false;
                    sb.Append(MiniJson.Q(c.Key ?? "")).Append(':').Append(c.Value ? "true" : "false");
                }
            // A null or empty map yields an empty changes object; SetMany never sends one, since
            // it returns early on no changes.
            return sb.Append("},\"expected_revision\":").Append(rev.ToString(CultureInfo.InvariantCulture)).Append('}').ToString();
        }

        // One project's locally-saved preferences, each dated with the legacy file's own write time
        internal static string MigrateBody(string site, Dictionary<string, bool> offer, string writtenUtc)
        {
            StringBuilder sb = new StringBuilder("{\"action\":\"migrate\",\"site_name\":" + MiniJson.Q(site ?? "") + ",\"local\":{");
            bool first = true;
            foreach (KeyValuePair<string, bool> k in offer)
            {
                if (!first) sb.Append(','); first = false;
                // Example:
                // {"action":"migrate","site_name":"alpha","local":{"notify_chats":{"value":true,"written_utc":"..."}}},
                // with every key carrying the same file-wide time.
                sb.Append(MiniJson.Q(k.Key)).Append(":{\"value\":").Append(k.Value ? "true" : "false")
                  .Append(",\"written_utc\":").Append(MiniJson.Q(writtenUtc ?? "")).Append('}');
            }
            return sb.Append("}}").ToString();
        }

        // One project's settings: the shape every endpoint in this file returns, read strictly
        //   A component that is missing or carries no boolean value is simply not in the result, so a server
        //   that has not yet given the choice a value and a client that cannot read one both fall back to the
        //   same built-in default. The revision is clamped into the host's int
        internal static Entry ParseState(Dictionary<string, object> d)
        {
            if (d == null) return null;
            Dictionary<string, object> s = MiniJson.Obj(d, "settings");
            // Null is returned here, so callers keep their cache instead of treating the project
            // as having no values.
            if (s == null) return null; // the project was not reachable for this account, not an empty project
            Entry e = new Entry();
            e.FromServer = true;
            // Example: a revision of -5 becomes 0, and 3000000000 becomes 2000000000.
            e.Revision = (int)Math.Max(0L, Math.Min(2000000000L, MiniJson.Num(d, "revision", 0)));
            e.CanChange = WsJson.Bool(d, "can_change");
            e.UpdatedBy = MiniJson.Str(d, "updated_by");
            e.UpdatedUtc = MiniJson.Str(d, "updated_at_utc");
            foreach (string k in Keys)
            {
                Dictionary<string, object> c = MiniJson.Obj(s, k);
                // Only a component flagged set and holding a real boolean is kept; a string "true"
                // is ignored.
                if (c == null || !WsJson.Bool(c, "set")) continue;
                object v; if (c.TryGetValue("value", out v) && v is bool) e.Values[k] = (bool)v;
            }
            return e;
        }

        // The sweep's shape: projects[], each carrying the same settings object beside its name
        //   Keyed by the site_name as sent; a missing site_name is skipped rather than filed under an empty key
        internal static Dictionary<string, Entry> ParseList(ApiResponse r)
        {
            if (r == null || !r.Ok) return null;
            string code, message;
            Dictionary<string, object> d = WsJson.Data(r, out code, out message);
            if (d == null) return null;
            List<object> list = MiniJson.Arr(d, "projects");
            if (list == null) return null; // an answer without the list is not a valid answer to this call
            // Case-insensitive, so rows differing only in case collapse to one, the later one
            // winning.
            Dictionary<string, Entry> rows = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            foreach (object o in list)
            {
                Dictionary<string, object> p = o as Dictionary<string, object>;
                if (p == null) continue;
                string site = MiniJson.Str(p, "site_name");
                Entry e = ParseState(p);
                // A row whose settings fail to parse is left out, so that project keeps its cache
                // and its legacy lines this sweep.
                if (site.Length > 0 && e != null) rows[site] = e;
            }
            return rows;
        }

        // A conflict carries the live state in the same shape the read returns, under the standard envelope
        internal static Entry Conflict(ApiResponse r)
        {
            // Only a 409 with the settings-changed code counts; any other refusal falls through to
            // the rollback in SetMany.
            if (r == null || r.HttpStatus != 409) return null;
            Dictionary<string, object> root = MiniJson.ParseObject(r.RawBody ?? "");
            if (root == null || MiniJson.Str(root, "code") != "ERR_SETTINGS_CHANGED") return null;
            // A missing data or current object gives null, which SetMany handles like any other
            // failure.
            return ParseState(MiniJson.Obj(MiniJson.Obj(root, "data"), "current"));
        }

        // Whatever the server answered replaces the cached entry for the project
        private static bool ApplyResponse(string site, ApiResponse r)
        {
            if (r == null || !r.Ok) return false;
            string code, message;
            Entry e = ParseState(WsJson.Data(r, out code, out message));
            if (e == null) return false;
            // Any parsed answer proves the server is reachable, so offline is cleared.
            Offline = false;
            Apply(site, e);
            return true;
        }

        internal static void Apply(string site, Entry e)
        {
            if (e == null) return;
            // The entry is replaced rather than merged, so optimistic values absent from the
            // answer vanish.
            lock (_lock) { Scope(); _m[K(site)] = e; }
        }

        internal static string BearerNowForHost() { return BearerNow(); }

        // For a host that reads an answer itself: the same apply and notify this class uses
        internal static bool ApplyResponseForHost(string site, ApiResponse r) { return ApplyResponse(site, r); }
        internal static void FireForHost(string site) { Fire(site); }

        private static void Fire(string site)
        {
            // The handler is copied once, so an unsubscribe during delivery cannot null it
            // mid-call.
            Action<string> h = Changed; if (h == null) return;
            Action run = delegate { try { h(site); } catch { } };
            Action<Action> m = Marshal;
            // Exceptions from the marshaller and from the handler are swallowed, so one failing
            // listener never breaks a request path.
            if (m != null) { try { m(run); } catch { } } else run();
        }

        private static void Send(Action work)
        {
            // Background false runs the work inline on the caller, which makes SetMany and Refresh
            // complete before they return.
            if (Background) System.Threading.ThreadPool.QueueUserWorkItem(_ => { try { work(); } catch { } });
            else { try { work(); } catch { } }
        }

        internal static Func<string, string, string, ApiResponse> Transport = (path, body, bearer) => RemoteApi.PostJson(path, body, bearer, 15000);
        internal static bool Background = true;
        /// <summary>
        /// Written from background work outside the lock; volatile so UI reads see the latest
        /// value.
        /// </summary>
        internal static volatile bool Offline;
        internal static int Requests;

        internal const int RefreshEveryMs = 60000;
        internal const int ListMax = 200;
        internal const string OfflineText = "Offline: this choice is shared by everyone who manages the project, so changing it needs the GalsaTra server.";

        // --- the site-local file these switches were once stored in, for its values to migrate from ----------
        //   Each project's lines are read until they have been carried to the server once, then dropped here
        internal static class LegacyFile
        {
            internal static string PathOverride;
            /// <summary>
            /// Empty when the file is absent, unreadable, or dated in or before 2000.
            /// </summary>
            private static string _written = ""; // the file's own last-write time, taken once, which is what a migrated value is dated with
            private static DateTime _mtime = DateTime.MinValue;
            /// <summary>
            /// Keyed "site|key", null until the first Load; Reset sets it back to null so the file
            /// is read again.
            /// </summary>
            private static Dictionary<string, bool> _lines;
            private static readonly object _lk = new object();
            private static string FilePath { get { return PathOverride ?? System.IO.Path.Combine(AppPaths.BaseDir, "project_prefs.txt"); } }

            internal static void Reset() { lock (_lk) { _lines = null; _written = ""; _mtime = DateTime.MinValue; } }
            private static void Load()
            {
                // The dictionary is assigned before reading, so a missing or failing file leaves
                // an empty set that is not retried until Reset.
                if (_lines != null) return;
                _lines = new Dictionary<string, bool>(StringComparer.Ordinal);
                try
                {
                    string path = FilePath;
                    string text = AppPaths.ReadOrNull(path); if (text == null) return;
                    try
                    {
                        _mtime = System.IO.File.GetLastWriteTimeUtc(path);
                        _written = _mtime.Year > 2000 ? _mtime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : "";
                    }
                    catch { _written = ""; }
                    foreach (string line in text.Split('\n'))
                    {
                        // The value follows the last '='; the key is the text between the last '|'
                        // before it and the '='.
                        string ln = line.Trim(); int eq = ln.LastIndexOf('='), bar = eq > 0 ? ln.LastIndexOf('|', eq) : -1;
                        if (eq <= 0 || bar <= 0) continue;
                        string k = ln.Substring(bar + 1, eq - bar - 1); if (Array.IndexOf(Keys, k) < 0) continue;
                        // Example: "alpha|notify_chats=1" stores true under "alpha|notify_chats";
                        // any value other than "1" reads false.
                        _lines[ln.Substring(0, eq)] = ln.Substring(eq + 1) == "1";
                    }
                }
                catch { }
            }
            internal static string WrittenUtc { get { lock (_lk) { Load(); return _written; } } }
            /// <summary>
            /// The site is normalised with K, so a stored line matches only when its site part is
            /// already trimmed and lower-case.
            /// </summary>
            internal static bool TryGet(string site, string k, out bool v) { lock (_lk) { Load(); return _lines.TryGetValue(K(site) + "|" + k, out v); } }
            internal static List<string> Sites()
            {
                List<string> r = new List<string>();
                lock (_lk)
                {
                    Load();
                    foreach (string k in _lines.Keys)
                    {
                        // Every stored key contains a '|', since Load skips lines without one, so
                        // the cut always finds it.
                        string s = k.Substring(0, k.LastIndexOf('|'));
                        if (!s.StartsWith("~", StringComparison.Ordinal) && !r.Contains(s)) r.Add(s);
                    }
                }
                return r;
            }
            internal static Dictionary<string, bool> Offer(string site)
            {
                Dictionary<string, bool> r = new Dictionary<string, bool>(StringComparer.Ordinal);
                lock (_lk)
                {
                    Load();
                    foreach (string k in Keys)
                    {
                        // Only known keys are offered; an empty result tells Tick there is nothing
                        // to migrate.
                        bool v; if (_lines.TryGetValue(K(site) + "|" + k, out v)) r[k] = v;
                    }
                }
                return r;
            }
            internal static void Forget(string site)
            {
                lock (_lk)
                {
                    Load();
                    string keep = K(site) + "|";
                    List<string> drop = new List<string>();
                    // The trailing '|' keeps site "alp" from also dropping lines belonging to
                    // "alpha".
                    foreach (string k in _lines.Keys) if (k.StartsWith(keep, StringComparison.Ordinal)) drop.Add(k);
                    foreach (string k in drop) _lines.Remove(k);
                    try
                    {
                        string path = FilePath;
                        if (_lines.Count == 0)
                        {
                            // With nothing left the file is deleted, so later loads find no legacy
                            // data.
                            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                            return;
                        }
                        StringBuilder sb = new StringBuilder();
                        foreach (KeyValuePair<string, bool> l in _lines) sb.Append(l.Key).Append('=').Append(l.Value ? "1" : "0").Append('\n');
                        AppPaths.WriteAtomic(path, sb.ToString());
                        // The file keeps its own date, so what is left still migrates with the time it was written
                        if (_mtime.Year > 2000)
                        {
                            // The original time is put back, so lines still waiting are dated as
                            // before when they migrate.
                            try { System.IO.File.SetLastWriteTimeUtc(path, _mtime); } catch { }
                        }
                    }
                    catch { }
                }
            }
        }
    }
}

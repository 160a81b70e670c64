/*
 * Polls a notices endpoint and turns new items into grouped desktop balloons. Start loads the
 * user's saved "since" value and polls at once. Tick either burns one backoff slot or polls again.
 * Poll captures its state under the lock, runs the fetch through the background callback and hands
 * the response to Apply through the post callback. Apply updates endpoint, backoff, dedupe and
 * since state under the lock, then filters, groups and shows balloons outside it. A generation
 * counter makes responses from an earlier Start/Stop cycle do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GalsaTra
{
    public sealed class ShellNoticePoller
    {
        public const string ConversationsLabel = "Chats";
        public const int LegacyIntervalMs = 60000;
        public const int MaxSkip = 15;
        public const int SeenCap = 500;
        public const int PersistEveryMinutes = 10;
        public const int StuckMinutes = 2;

        /// <summary>
        /// Every collaborator is injected so tests can replace network, threads, clock and
        /// preference lookups. The constructor supplies defaults for most of them.
        /// </summary>
        private readonly Func<string> _token, _user;
        private readonly Func<string, string, ApiResponse> _fetch;
        private readonly Action<List<ShellNotice>> _show;
        private readonly Action<Action> _post, _bg;
        private readonly Func<DateTime> _now;
        private readonly Func<string, bool> _notificationsOn, _conversationsShown;
        private readonly Func<string, string, bool> _categoryOn;
        private readonly string _store;
        private readonly object _lk = new object();
        /// <summary>
        /// Paired with _seenOrder as a bounded dedupe set: the queue keeps insertion order so the
        /// oldest keys can be evicted once SeenCap is passed.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<string> _seenOrder = new Queue<string>();

        private string _endpoint = "/coord/notifications.php";
        private readonly string _legacyEndpoint = "/coord/syndication/notifications.php";
        private Func<ApiResponse, SyndicationNotices.Result> _parse = ProjectNotices.Parse;
        private readonly Func<ApiResponse, SyndicationNotices.Result> _legacyParse = SyndicationNotices.Parse;
        static ShellNoticePoller()
        {
            ProjectNotices.ConversationsLabel = ConversationsLabel;
        }

        public bool OnLegacy { get; private set; }

        /// <summary>
        /// Passed to SyndicationNotices.NextSince when advancing _since. It drops to 20 once the
        /// legacy endpoint is in use.
        /// </summary>
        private int _cap = 1000000;
        private int _interval = 30000;

        /// <summary>
        /// _since is the cursor sent with each request. _saved is the last value written to the
        /// store, so Persist can skip unchanged writes.
        /// </summary>
        private string _since = "";
        private string _saved = "";
        private string _uid = "";
        private DateTime _savedAt = DateTime.MinValue;
        private DateTime _inFlightAt = DateTime.MinValue;
        private bool _running;
        private bool _off;
        private bool _inFlight;
        /// <summary>
        /// Bumped by Start and Stop. A poll records the value it started under, and its background
        /// work and Apply do nothing if it has changed since.
        /// </summary>
        private int _gen;
        private int _fails;
        private int _skip;

        public ShellNoticePoller(Func<string> token, Func<string> user,
            Action<List<ShellNotice>> show, Action<Action> post,
            Func<string, string, ApiResponse> fetch, Action<Action> bg,
            Func<DateTime> now, Func<string, bool> notificationsOn = null,
            Func<string, bool> conversationsShown = null, string store = null,
            Func<string, string, bool> categoryOn = null)
        {
            _token = token;
            _user = user;
            _show = show;
            // Without a post callback, Apply runs on the background thread that did the fetch.
            _post = post ?? (a => a());
            _fetch = fetch ?? ((path, tok) => RemoteApi.GetJson(path, tok, 15000));
            // The default runs work on the thread pool and swallows any exception, so a failed
            // poll cannot crash the process.
            _bg = bg ?? (a => ThreadPool.QueueUserWorkItem(_ => { try { a(); } catch { } }));
            _now = now ?? (() => DateTime.UtcNow);
            // Each preference lookup falls back to true when it throws, so a broken settings read
            // still lets notices through.
            _notificationsOn = notificationsOn ?? (s => { try { return ProjectPrefs.NotificationsOn(s); } catch { return true; } });
            _conversationsShown = conversationsShown ?? (s => { try { return ConversationsGate.Shown(s); } catch { return true; } });
            _categoryOn = categoryOn ?? ((s, c) => { try { return ProjectPrefs.NotifyOn(s, c); } catch { return true; } });
            _store = store ?? ProjectNotices.StorePath;
            LastPath = "";
        }

        public int IntervalMs { get { lock (_lk) return _interval; } }
        public string Endpoint { get { lock (_lk) return _endpoint; } }
        public bool Running { get { lock (_lk) return _running; } }
        public bool Off { get { lock (_lk) return _off; } }
        public string Since { get { lock (_lk) return _since; } }
        public int Requests { get; private set; }
        public string LastPath { get; private set; }

        public void Start()
        {
            lock (_lk)
            {
                // A new generation invalidates any poll still in flight from before this Start.
                _gen++;
                _running = true;
                _off = false;
                _inFlight = false;
                _fails = 0;
                _skip = 0;
                _seen.Clear();
                _seenOrder.Clear();
                string u = "";
                // A missing or throwing user callback leaves _uid empty, which later stops Persist
                // from writing anything.
                try { u = _user == null ? "" : (_user() ?? ""); } catch { }
                _uid = u;
                _saved = SyndicationNotices.LoadSince(_store, _uid);
                _since = _saved;
                _savedAt = _now();
            }
            // The first poll happens right away rather than waiting for a Tick.
            Poll();
        }

        public void Stop()
        {
            lock (_lk)
            {
                // Forced, so the latest cursor is written even if the ten-minute throttle would
                // skip it.
                if (_running) Persist(true);
                _gen++;
                _running = false;
                _inFlight = false;
                _seen.Clear();
                _seenOrder.Clear();
            }
        }

        public void Tick()
        {
            lock (_lk)
            {
                if (!_running || _off) return;
                // A backoff of N makes the next N Ticks return without a request.
                if (_skip > 0) { _skip--; return; }
            }
            Poll();
        }

        private void Poll()
        {
            string path, tok = "";
            string since;
            int gen;
            lock (_lk)
            {
                if (!_running || _off) return;
                // A poll already running blocks new ones. The block ends after StuckMinutes, so a
                // response that never arrives cannot stop polling for good.
                if (_inFlight && (_now() - _inFlightAt).TotalMinutes < StuckMinutes) return;
                try { tok = _token == null ? "" : (_token() ?? ""); } catch { }
                // Without a token, no request is made and _inFlight stays unchanged.
                if (tok.Length == 0) return;
                since = SyndicationNotices.SinceFor(_since, _now());
                path = _endpoint + "?since=" + Uri.EscapeDataString(since);
                // Captured here so the background work and Apply can tell whether a Stop or
                // restart happened meanwhile.
                gen = _gen;
                _inFlight = true;
                _inFlightAt = _now();
                Requests++;
                LastPath = path;
            }
            _bg(() =>
            {
                bool alive;
                // Checked again before the network call, to skip fetches that a Stop has already
                // made pointless.
                lock (_lk) alive = gen == _gen && _running;
                if (!alive) return;
                ApiResponse r = null;
                try { r = _fetch(path, tok); } catch { }
                // A fetch exception leaves r null, but Apply still runs, which clears _inFlight.
                try { _post(() => Apply(gen, since, r)); } catch { }
            });
        }

        private void Apply(int gen, string asked, ApiResponse r)
        {
            List<SyndicationNotices.Item> shown = null;
            bool reopoll = false;
            lock (_lk)
            {
                // Stale responses are dropped before they touch any state, including _inFlight.
                if (gen != _gen || !_running) return;
                _inFlight = false;
                var res = _parse(r);
                // The first OldServer result switches to the legacy endpoint and parser, with a
                // smaller cap and a 60000 ms interval. An OldServer result that arrives while
                // already on legacy turns polling off.
                if (res.Outcome == SyndicationNotices.Outcome.OldServer && !OnLegacy && _legacyParse != null)
                {
                    OnLegacy = true;
                    _endpoint = _legacyEndpoint;
                    _parse = _legacyParse;
                    _cap = 20;
                    _interval = LegacyIntervalMs;
                    try { FO.Log("PROJECT_NOTICES_LEGACY reason=old_server_404"); } catch { }
                    // The re-poll is done after the lock is released. _inFlight was already
                    // cleared, so it is not blocked.
                    reopoll = true;
                }
                else if (res.Outcome == SyndicationNotices.Outcome.OldServer)
                {
                    // Once _off is set, Tick and Poll do nothing until Start is called again.
                    _off = true;
                    try { FO.Log("SYNDICATION_NOTICES_OFF reason=old_server_404"); } catch { }
                    return;
                }
                else if (res.Outcome != SyndicationNotices.Outcome.Ok)
                {
                    _fails++;
                    // Backoff doubles per consecutive failure and is capped: fails 1, 2, 3, 4, 5
                    // give skips 1, 2, 4, 8, and then 15 instead of 16.
                    _skip = Math.Min(MaxSkip, 1 << Math.Min(4, _fails - 1));
                    return;
                }
                else
                {
                    _fails = 0;
                    _skip = 0;
                    shown = new List<SyndicationNotices.Item>();
                    // Remember runs first, so a chat item hidden by the conversations gate is
                    // still marked as seen and will not show later.
                    foreach (var n in res.Items)
                        if (Remember(n.Key) && (n.IsProject || _conversationsShown(n.Site)))
                            shown.Add(n);
                    // Re-word activity items whose server key appears among this response's session rows.
                    HashSet<string> keys = SessionKeys(r);
                    foreach (var x in shown)
                        if (x.Section == "activity" && keys.Contains(x.ServerKey ?? ""))
                            x.Headline = AppChatWords.FromServer("session", x.Headline);
                    // Present them newest-first.
                    shown = shown.OrderByDescending(x => x.Utc).ToList();
                    // The cursor advances from the value actually sent, not from the stored
                    // _since.
                    _since = SyndicationNotices.NextSince(asked, res, _cap);
                    // The write is forced only when something is shown. Otherwise the ten-minute
                    // throttle applies.
                    Persist(shown.Count > 0);
                }
            }
            // Nothing is shown for the old-server response. The legacy poll's own Apply will show
            // its results.
            if (reopoll) { Poll(); return; }
            if (shown == null || shown.Count == 0) return;
            // Preference filters run outside the lock, since they call back into user settings.
            shown = ProjectNotices.Filter(shown, _notificationsOn, _conversationsShown);
            shown = ProjectNotices.FilterByCategory(shown, _categoryOn, _conversationsShown);
            if (shown.Count == 0) return;
            try { NoteProjectNoticeSites(shown); } catch { }
            // Groups are drained from the queue one by one, and each group becomes one balloon
            // built from its newest item.
            var q = new ProjectNotices.BalloonQueue();
            q.Enqueue(ProjectNotices.Groups(shown));
            var balloons = new List<ShellNotice>();
            for (var g = q.Next(); g != null; g = q.Next())
            {
                var head = g.Newest;
                balloons.Add(new ShellNotice
                {
                    Title = ProjectNotices.GroupTitle(g), Text = ProjectNotices.GroupText(g),
                    Site = g.Summary ? "" : (g.Site ?? ""),
                    Section = head == null ? "" : (head.Section ?? ""), ItemId = head == null ? "" : (head.ItemId ?? ""),
                    QuestionId = head == null ? "" : (head.QuestionId ?? ""),
                    Items = g.Items.Count,
                    Kind = KindOf(g), ActivityId = head == null ? "" : (head.ActivityId ?? ""),
                });
            }
            try { FO.Log("SYNDICATION_NOTICES_SHOWN n=" + shown.Count + " groups=" + balloons.Count); } catch { }
            try { if (_show != null) _show(balloons); } catch { }
        }

        // Refreshes the live unread state once per project site that has a notice.
        private static void NoteProjectNoticeSites(List<SyndicationNotices.Item> items)
        {
            // Sites are compared without regard to case, and a null site counts as empty, so each
            // site is refreshed at most once.
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in items)
            {
                if (it == null || !it.IsProject || done.Contains(it.Site ?? "")) continue;
                done.Add(it.Site ?? "");
                try { UnreadStore.RefreshLive(it.Site); } catch { }
            }
        }

        // The keys (or ids, where no key is given) of this response's kind:"session" rows.
        internal static HashSet<string> SessionKeys(ApiResponse r)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // The items array may sit under a "data" object or at the top level. Any parse
                // failure yields an empty set.
                var data = MiniJson.ParseObject(r == null ? "" : (r.RawBody ?? ""));
                var root = data == null ? null : (MiniJson.Obj(data, "data") ?? data);
                var items = root == null ? null : MiniJson.Arr(root, "items");
                if (items == null) return keys;
                foreach (var o in items)
                {
                    var it = o as Dictionary<string, object>;
                    if (it == null || MiniJson.Str(it, "kind").Trim() != "session") continue;
                    var k = MiniJson.Str(it, "key").Trim();
                    // A row with neither key nor id adds nothing.
                    if (k.Length == 0) k = MiniJson.Str(it, "id").Trim();
                    if (k.Length > 0) keys.Add(k);
                }
            }
            catch { }
            return keys;
        }

        // A repeated key is not shown twice.
        private bool Remember(string key)
        {
            // Called only while _lock is held inside Apply, because _seen and _seenOrder are not
            // thread-safe.
            if (_seen.Contains(key)) return false;
            _seen.Add(key);
            _seenOrder.Enqueue(key);
            while (_seenOrder.Count > SeenCap) _seen.Remove(_seenOrder.Dequeue());
            return true;
        }

        private void Persist(bool force)
        {
            // Nothing is written without a user, for an invalid cursor, or when the cursor equals
            // what was last saved.
            if (_uid.Length == 0 || !SyndicationNotices.ValidUtc(_since) || _since == _saved) return;
            if (!force && (_now() - _savedAt).TotalMinutes < PersistEveryMinutes) return;
            // _saved and _savedAt change only on a successful save, so a failed write is tried
            // again on a later call.
            if (SyndicationNotices.SaveSince(_store, _uid, _since))
            {
                _saved = _since;
                _savedAt = _now();
            }
        }

        internal static string KindOf(ProjectNotices.Group g)
        {
            // Maps the group's click target to the Kind string on the balloon. Any other target
            // gives "item".
            switch (ProjectNotices.ClickOf(g))
            {
                case ProjectNotices.Click.Projects: return "projects";
                case ProjectNotices.Click.Project: return "project";
                case ProjectNotices.Click.Thread: return "thread";
                default: return "item";
            }
        }
    }
}

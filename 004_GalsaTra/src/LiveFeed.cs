/*
 * Polls one change endpoint per remote site and turns each reply into change notices for each
 * section. The host calls Tick on a timer. Tick reads the window state through Host, picks an
 * interval with IntervalFor and, once the due time has passed, hands off to Send. Send posts the
 * site and cursor through Transport and routes the reply to Done. Done updates the cursor, section
 * revisions, failure count and server hint, schedules the next due time and raises Changed for
 * each section that moved. Tick and Done share all of this state, and _inFlight keeps at most one
 * request outstanding.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GalsaTra
{
    // The change-tracking client. With Background set, requests run on the thread
    // pool and never freeze the screen. Polls /coord/live.php (once per interval,
    // never pushed to). Faster while the user works, slower while the window is idle,
    // minimised or hidden. Realtime bends to doubt: a failed pull keeps the previous
    // data and widens the interval instead of stopping. A bare 404 on the endpoint stops
    // the clock so the server change can be deployed on its own schedule.

    internal sealed class LiveFeed
    {
        internal const string Endpoint = "/coord/live.php";

        // The five sections, in payload order.
        internal static readonly string[] Sections = new string[] { "syndication", "planning", "environment", "activity", "unread" };
        internal const string Syndication = "syndication";
        internal const string Planning = "planning";
        internal const string Environment = "environment";
        internal const string Activity = "activity";
        internal const string Unread = "unread";

        // Intervals (ms). Idle backoff reaches 6 s by two minutes; away at 15 s.
        internal const int ActiveMs = 2500;
        internal const int IdleMs = 6000;
        internal const int AwayMs = 15000;
        internal const int BackgroundMs = 20000;
        /// <summary>
        /// These thresholds are compared with HostState.IdleMs: two and fifteen minutes without
        /// input.
        /// </summary>
        internal const int IdleAfterMs = 2 * 60 * 1000;
        internal const int AwayAfterMs = 15 * 60 * 1000;
        /// <summary>
        /// The least wait after a reply lands before the next send, even when the interval already
        /// ran out while the request was in the air.
        /// </summary>
        internal const int MinGapMs = 500;
        /// <summary>
        /// The failure backoff doubles per consecutive failure from this floor, up to ErrorMaxMs.
        /// </summary>
        internal const int ErrorMinMs = 5000;
        internal const int ErrorMaxMs = 60000;
        /// <summary>
        /// A server poll_ms hint can only slow polling, and no further than this cap.
        /// </summary>
        internal const int ServerHintMaxMs = 60000;

        // One change as an observer sees it. revision is the server's "rev" for that
        // section.
        internal sealed class Change
        {
            public string Site = "";
            public string Section = "";
            public string Revision = "";       // "" keeps the section's last known revision
            public System.Collections.Generic.List<string> Ids = new System.Collections.Generic.List<string>();
            public bool Complete = true;       // ids are complete enough for targeted repair
            public bool Meaningful = true;     // false: rev traffic with no user-visible change
        }

        // The state the host reads each tick.
        internal sealed class HostState
        {
            public bool Visible;       // MainWindow.IsVisible
            public bool Foreground;    // App.IsAppForeground()
            public bool Minimized;     // the window is iconic
            public long IdleMs;        // LiveIdle.Ms()
            public string Site = "";   // the remote site being worked on ("" for none)
        }

        /// <summary>
        /// Created on the first read of App, and every caller then shares that one instance.
        /// </summary>
        static LiveFeed _app;
        internal static LiveFeed App { get { return _app ?? (_app = new LiveFeed()); } }

        // raised on the kernel thread; observers marshal to their UI thread themselves.
        internal event Action<Change> Changed;
        // raised on the kernel thread whenever the syndication section changes for a site
        internal event Action<string, string> SyndicationChanged;

        // injectable surface (tests only)
        internal Func<string, string, string, ApiResponse> Transport = delegate(string path, string body, string bearer)
        {
            return RemoteApi.PostJson(path, body, bearer, 25000);
        };
        /// <summary>
        /// Returns the current sign-in proof; null or empty means no request is sent.
        /// </summary>
        internal Func<string> Bearer;
        /// <summary>
        /// Read at each Tick and after each reply; a Host that throws or is null counts as no
        /// window, which pauses polling.
        /// </summary>
        internal Func<HostState> Host;
        internal bool Background = true;           // false fires with no Marshal: fully synchronous
        /// <summary>
        /// With Background set, Done is handed to Marshal to run on the host's thread; without
        /// Marshal it runs directly on the pool thread.
        /// </summary>
        internal Action<Action> Marshal;

        /// <summary>
        /// The site that the cursor and revisions belong to; a different host site resets them in
        /// Tick.
        /// </summary>
        string _site = "";
        string _cursor = "";
        /// <summary>
        /// Holds the proof that drew a 401, so Tick stays silent until Bearer returns a different
        /// one.
        /// </summary>
        string _stopBearer = "";
        string _forbidden = ""; // site whose request was refused: wait until it changes
        /// <summary>
        /// Set in Send; cleared when Done starts or when a marshalling failure is caught.
        /// </summary>
        bool _inFlight;
        /// <summary>
        /// Set only by the bare 404 and cleared only by Reset.
        /// </summary>
        bool _off;
        /// <summary>
        /// Starts paused so the first visible tick goes through the wake path in Tick.
        /// </summary>
        bool _paused = true;
        /// <summary>
        /// Tick-clock time before which Tick will not send.
        /// </summary>
        long _nextDueMs;
        /// <summary>
        /// -1 until the first send; the wake path treats that as long overdue.
        /// </summary>
        long _lastSentMs = -1;
        /// <summary>
        /// MonoClock reading at send time; Done adds the real time elapsed to _lastSentMs to place
        /// the reply on the host's tick clock.
        /// </summary>
        long _sentRealMs;
        /// <summary>
        /// Consecutive failed pulls, which feed the backoff in IntervalFor.
        /// </summary>
        int _failures;
        /// <summary>
        /// The last positive poll_ms from the server, 0 when there is none.
        /// </summary>
        int _serverPollMs;
        readonly Dictionary<string, string> _revs = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Guards the state shared by Tick and Done.
        /// </summary>
        readonly object _gate = new object();

        // counters read by the telemetry export
        internal int Requests, Changes, Errors;
        internal long BytesIn, BytesOut;

        internal string Site { get { return _site; } }
        internal string Cursor { get { return _cursor; } }
        internal bool InFlight { get { return _inFlight; } }
        internal bool Off { get { return _off; } }
        internal int Failures { get { return _failures; } }
        internal long NextDueMs { get { return _nextDueMs; } }
        /// <summary>
        /// An unknown or null section gives "".
        /// </summary>
        internal string RevisionOf(string section) { string r; return _revs.TryGetValue(section ?? "", out r) ? r : ""; }

        /// <summary>
        /// Clears only the telemetry counters; feed state is untouched.
        /// </summary>
        internal void ResetCounters() { Requests = 0; Changes = 0; Errors = 0; BytesIn = 0; BytesOut = 0; }

        /// <summary>
        /// Leaves counters, _inFlight and the due time alone. With _site emptied, the next Tick
        /// that sees a non-empty host site takes the site-change branch and is due at once.
        /// </summary>
        internal void Reset()
        {
            _site = ""; _cursor = ""; _stopBearer = ""; _forbidden = ""; _off = false;
            _failures = 0; _serverPollMs = 0; _revs.Clear(); _paused = true;
        }

        // 0 reads as visible-and-active: non-Windows test builds never see a real idle
        // value, and visible-and-active is the fast side.
        internal int IntervalFor(HostState h)
        {
            // Returns -1, meaning paused, when the window is hidden, minimised or has no site.
            if (h == null || !h.Visible || h.Minimized || string.IsNullOrEmpty(h.Site)) return -1;
            // Example: a foreground window idle for 3 minutes gets 6000; a window in the
            // background gets 20000 whatever its idle time.
            int s = !h.Foreground ? BackgroundMs : h.IdleMs >= AwayAfterMs ? AwayMs : h.IdleMs >= IdleAfterMs ? IdleMs : ActiveMs;
            if (_serverPollMs > 0) s = Math.Max(s, Math.Min(ServerHintMaxMs, _serverPollMs));
            // The backoff is ErrorMinMs shifted by failures minus one, capped at a shift of 4.
            // Example: 3 failures give 5000 << 2 = 20000, which beats an active 2500. From the
            // fifth failure on, 80000 is capped to 60000.
            if (_failures > 0) s = Math.Max(s, Math.Min(ErrorMaxMs, ErrorMinMs << Math.Min(4, _failures - 1)));
            return s;
        }

        // The host's only entry: called on a plain timer. Sends at most one request;
        // returns at once.
        internal void Tick(long nowMs)
        {
            if (!Monitor.TryEnter(_gate)) return;
            try
            {
            HostState h = null;
            // A Host that throws is treated like no window, so the site reads as "" and the tick
            // pauses.
            try { h = Host != null ? Host() : null; } catch { h = null; }
            string site = h != null ? (h.Site ?? "") : "";

            if (!string.Equals(site, _site, StringComparison.OrdinalIgnoreCase))
            {
                // the site moved (or the window shut): the old stream and cursor mean
                // nothing here, and the first request for the new site is due at once
                _site = site; _cursor = ""; _revs.Clear(); _failures = 0; _serverPollMs = 0; _nextDueMs = nowMs;
                _forbidden = ""; // a fresh site may be exactly what this window can reach
            }
            int interval = IntervalFor(h);
            // Only the pause is recorded here; _nextDueMs is left as it was.
            if (interval < 0) { _paused = true; return; }
            // Example: the window is restored 10 s after the last send while three failures
            // stretch the interval to 20000. Because 10000 >= min(20000, 2500), the send is pulled
            // forward to now rather than waiting out the remaining 10 s.
            if (_paused)
            {
                _paused = false;
                // waking from minimised or hidden must not wait out a backoff stretched
                // while nobody could have been looking
                if (_lastSentMs < 0 || nowMs - _lastSentMs >= Math.Min(interval, ActiveMs))
                    _nextDueMs = Math.Min(_nextDueMs, nowMs);
            }
            // _inFlight keeps a single request outstanding; _off stops polling until Reset.
            if (_off || _inFlight || nowMs < _nextDueMs) return;
            // a rejection under one site must not read as one under another; the next
            // site gets its own attempt
            if (string.Equals(_forbidden, site, StringComparison.OrdinalIgnoreCase)) return;

            // An empty proof, or the one that last drew a 401, sends nothing and leaves the due
            // time unchanged, so each later tick checks again.
            string bearer = Bearer != null ? (Bearer() ?? "") : "";
            if (bearer.Length == 0 || bearer == _stopBearer) return;

            Send(site, bearer, nowMs);
            }
            finally { Monitor.Exit(_gate); }
        }

        void Send(string site, string bearer, long nowMs)
        {
            // Marked before queueing, so a tick that arrives before Done cannot send a second
            // request.
            _inFlight = true;
            _lastSentMs = nowMs;
            _sentRealMs = MonoClock.NowMs;
            Requests++;
            // The cursor field is left out while no cursor is held, as on the first pull for a
            // site.
            string body = "{\"site_name\":" + MiniJson.Q(site) + (_cursor.Length > 0 ? ",\"cursor\":" + MiniJson.Q(_cursor) : "") + "}";
            // Counts the body's string length.
            BytesOut += body.Length;
            // Captured now because Done needs to know whether this pull carried a cursor, and
            // _cursor may change before the reply returns.
            string cursorSent = _cursor;

            Action work = delegate
            {
                ApiResponse r = null;
                // A transport that throws becomes a null response, which Done treats as a failure.
                try { r = Transport(Endpoint, body, bearer); } catch { r = null; }
                Action apply = delegate { lock (_gate) Done(site, bearer, cursorSent, r); };
                // If Marshal throws, Done never runs, so _inFlight is cleared here to let later
                // ticks send again.
                if (Background && Marshal != null) { try { Marshal(apply); } catch { _inFlight = false; } }
                else apply();
            };
            // With Background off, the transport call and Done both run inside this Tick call.
            if (Background)
                ThreadPool.QueueUserWorkItem(delegate { try { work(); } catch { _inFlight = false; } });
            else
                work();
        }

        void Done(string site, string bearer, string cursorSent, ApiResponse r)
        {
            _inFlight = false;
            // Completion time on the host's tick clock: the send's tick time plus the real time
            // elapsed. Example: sent at tick 10000 with the reply 800 ms later gives 10800.
            long sentMs = _lastSentMs + Math.Max(0, MonoClock.NowMs - _sentRealMs);
            // A reply for a site the window has left is dropped without touching the new site's
            // cursor or revisions.
            if (!string.Equals(site, _site, StringComparison.OrdinalIgnoreCase))
            {
                _nextDueMs = sentMs; // the request was in the air when the site moved
                return;
            }
            // Body length in characters, counted for every reply, errors included.
            if (r != null) BytesIn += (r.RawBody ?? "").Length;

            var changes = new List<Change>();
            if (r != null && r.Ok)
            {
                Dictionary<string, object> top = MiniJson.ParseObject(r.RawBody ?? "");
                // Accepts the payload either wrapped in a "data" object or at top level; an
                // unparseable body counts as a failure.
                Dictionary<string, object> d = top != null ? (MiniJson.Obj(top, "data") ?? top) : null;
                if (d == null) { Fail(sentMs); return; }

                // Any well-formed reply ends the failure streak.
                _failures = 0;
                string cursor = MiniJson.Str(d, "cursor");
                int poll = (int)MiniJson.Num(d, "poll_ms", 0);
                // A missing or non-positive poll_ms clears any earlier hint.
                _serverPollMs = poll > 0 ? poll : 0;
                bool reset = WsJson.Bool(d, "reset");
                Dictionary<string, object> sects = MiniJson.Obj(d, "sections");
                var changed = new HashSet<string>(WsJson.Strs(d, "changed"), StringComparer.Ordinal);

                // revisions advance regardless of reset: a reset names no section, and
                // changed names none when nothing moved
                if (sects != null)
                    foreach (string sec in Sections)
                    {
                        Dictionary<string, object> so = MiniJson.Obj(sects, sec);
                        if (so == null) continue;
                        string rev = MiniJson.Str(so, "rev");
                        if (rev.Length > 0) _revs[sec] = rev;
                    }

                if (reset && cursorSent.Length > 0) // a cursorless pull has nothing to reset
                {
                    // A reset after a cursor reports every section with Complete false, so
                    // observers cannot rely on ids. Each section carries whatever revision was
                    // just recorded.
                    foreach (string sec in Sections)
                        changes.Add(new Change { Site = site, Section = sec, Revision = RevisionOf(sec),
                            Complete = false, Meaningful = true });
                }
                else if (!reset)
                {
                    // Only sections named in "changed" are reported, in Sections order. A listed
                    // section with no object of its own keeps empty ids and both flags true.
                    foreach (string sec in Sections)
                    {
                        if (!changed.Contains(sec)) continue;
                        var c = new Change { Site = site, Section = sec, Revision = RevisionOf(sec) };
                        Dictionary<string, object> so = sects != null ? MiniJson.Obj(sects, sec) : null;
                        if (so != null)
                        {
                            c.Ids = WsJson.Strs(so, "ids");
                            // An absent key defaults to true; a present one takes WsJson.Bool's
                            // reading.
                            c.Complete = !so.ContainsKey("complete") || WsJson.Bool(so, "complete");
                            c.Meaningful = !so.ContainsKey("meaningful") || WsJson.Bool(so, "meaningful");
                        }
                        changes.Add(c);
                    }
                }
                if (cursor.Length > 0) _cursor = cursor; // kept when the field is absent
            }
            else if (r != null && r.HttpStatus == 404 && !r.TransportError && LiveCodeOf(r).Length == 0)
            {
                // a 404 with no structured code is the old-server signal; a 404 from
                // the endpoint itself carries a code and is handled below
                _off = true;
                // From here Tick returns early on _off until Reset. The log call is guarded so a
                // logging failure cannot skip the scheduling below.
                try { FO.Log("LIVE_OLD_SERVER: live.php not on the server yet; pages refresh on their own timers"); } catch { }
            }
            else if (r != null && r.HttpStatus == 401)
            {
                _stopBearer = bearer; // until the user signs in again with a fresh proof
            }
            else if (r != null && (r.HttpStatus == 403 || r.HttpStatus == 404))
            {
                _forbidden = site; // not granted here; another site may still work
            }
            else
            {
                // Fail sets its own backoff schedule, so the normal scheduling below is skipped.
                Fail(sentMs);
                return;
            }

            // Counts from the send time, falling back to ActiveMs if the window is now paused, but
            // never sooner than MinGapMs after the reply. Example: sent at 10000 with interval
            // 2500 and the reply at 10800 gives max(12500, 11300) = 12500; a reply at 13000 gives
            // 13500.
            int next = IntervalFor(SafeHost());
            _nextDueMs = Math.Max(_lastSentMs + (next > 0 ? next : ActiveMs), sentMs + MinGapMs);
            // Observers run only after the schedule and cursor are updated, so a handler that
            // reads NextDueMs or Cursor sees the state after this reply.
            foreach (Change c in changes) Raise(c);
        }

        // the structured code of a failure envelope, "" for the host's own bare body
        static string LiveCodeOf(ApiResponse r)
        {
            // Any body that is not a JSON object, empty or null included, yields "".
            Dictionary<string, object> j = MiniJson.ParseObject((r != null ? (r.RawBody ?? "") : ""));
            return j != null ? MiniJson.Str(j, "code") : "";
        }

        /// <summary>
        /// Same guard as in Tick: a Host that throws reads as null, which IntervalFor treats as
        /// paused.
        /// </summary>
        HostState SafeHost() { try { return Host != null ? Host() : null; } catch { return null; } }

        void Fail(long now)
        {
            // Incremented before IntervalFor so the backoff already counts this failure. Example:
            // a first failure while active gives max(2500, 5000) = 5000 after the send.
            _failures++;
            Errors++;
            int next = IntervalFor(SafeHost()); // backoff applies on the next due calculation
            // While paused the fallback is ErrorMinMs; either way the next send is at least
            // MinGapMs after the failure landed.
            _nextDueMs = Math.Max(_lastSentMs + (next > 0 ? next : ErrorMinMs), now + MinGapMs);
        }

        void Raise(Change c)
        {
            // Counts every raised change, whether or not anyone is subscribed.
            Changes++;
            Action<Change> h = Changed;
            // Handler exceptions are swallowed so one observer cannot stop the rest of the batch
            // or the syndication event.
            if (h != null) { try { h(c); } catch { } }
            // Syndication changes are also announced with only the site and revision.
            if (c.Section == Syndication)
            {
                Action<string, string> bare = SyndicationChanged;
                if (bare != null) { try { bare(c.Site, c.Revision); } catch { } }
            }
        }
    }
}

/*
 * Holds one project's timeline items behind a lock and fills them from the service's event pages.
 * Start, RefreshAsync, RetryAsync and TryLoadOlder all go through FetchAndMergeAsync. That method
 * records success or failure in the status fields, drops events whose signature is already held,
 * sorts newest first and caps the list. On failure it either sets the banner flag or, when nothing
 * is held, inserts a synthetic alert item. Author names, read state and tabs are worked out on
 * demand from a snapshot and the service identity. Changed is raised after each load so the view
 * can re-read the properties.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Timeline
{
    // GalsaTra — Timeline model (split from TimelinePage, no behavior change)
    //
    // This class owns everything the timeline DECIDES: the cloud fetch and merge,
    // paging of older events, read/unread, events-by author tabs, and the
    // offline/fallback banner truth. It has NO Avalonia dependency.
    //
    // The banner / synthetic alert fires only when the fetch fails: HTTP or
    // transport error, a response that is not a timeline answer, or a 429 backoff.
    public sealed class TimelineModel
    {
        /// <summary>
        /// Number of events asked for per request. A page that parses at least this many events
        /// counts as full, so the next older cursor becomes its lowest Seq.
        /// </summary>
        private const int PageSize = 50;
        /// <summary>
        /// After a merge the sorted list is cut to this many entries, so the oldest are the ones
        /// dropped.
        /// </summary>
        private const int MaxItems = 5000;
        /// <summary>
        /// 60000 ms, a 60 s window after a 429 answer during which fetches are skipped rather than
        /// sent.
        /// </summary>
        private const double BackoffMs = 60000d;
        /// <summary>
        /// Stamped as GateName on synthetic items, so AuthorOf returns it and they group under
        /// their own tab.
        /// </summary>
        private const string LocalGateName = "(GalsaTra local)";

        private readonly ITimelineService _svc;
        private readonly string _site;
        /// <summary>
        /// Read once, before Start marks the site seen, so IsRead compares against the previous
        /// visit and not the current one.
        /// </summary>
        private readonly DateTime _previousLastSeenUtc;
        /// <summary>
        /// Guards only _items; the status fields below are written without it from background
        /// tasks.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Replaced, not only changed, when trimmed. Callers must read it under the lock or through
        /// Snapshot.
        /// </summary>
        private List<TimelineItem> _items = new List<TimelineItem>();

        private bool _cloudFetchOk;
        private string _cloudFetchErr;
        private DateTime _cloudFetchFailUtc = DateTime.MinValue;
        private DateTime _last429UntilUtc = DateTime.MinValue;
        private bool _showLocalFallbackBanner;
        /// <summary>
        /// Item count after the last fetch attempt. A value above zero means local data exists for
        /// the banner-versus-alert choice and for the diagnostic report.
        /// </summary>
        private int _localEventsCountAtLastFetch;
        /// <summary>
        /// Exclusive upper Seq for the next older page; 0 means no cursor is known, and
        /// TryLoadOlder then refuses.
        /// </summary>
        private long _nextBeforeSeq;
        private bool _hasMoreOlder = true;
        /// <summary>
        /// 0 or 1, set through Interlocked so only one older-page load runs at a time.
        /// </summary>
        private int _fetchingOlder;
        /// <summary>
        /// 0 or 1, set through Interlocked so overlapping refreshes are dropped instead of queued.
        /// </summary>
        private int _refreshInFlight;
        /// <summary>
        /// Stays false until the first load finishes, and Subtitle shows loading text until then.
        /// </summary>
        private bool _answered;
        /// <summary>
        /// Empty means no filter, i.e. the all-authors tab.
        /// </summary>
        private string _authorFilter = "";

        public event Action Changed;

        public TimelineModel(ITimelineService svc, string site)
        {
            _svc = svc ?? throw new ArgumentNullException("svc");
            _site = site ?? "";
            // If GetLastSeen throws, MinValue is kept, and IsRead then treats only the user's own
            // events as read.
            try { _previousLastSeenUtc = _svc.GetLastSeen(_site); }
            catch { _previousLastSeenUtc = DateTime.MinValue; }
        }

        public string Site { get { return _site; } }
        public ITimelineService Service { get { return _svc; } }
        public bool CloudFetchOk { get { return _cloudFetchOk; } }
        public string CloudFetchErr { get { return _cloudFetchErr; } }
        public DateTime CloudFetchFailUtc { get { return _cloudFetchFailUtc; } }
        public bool ShowLocalFallbackBanner { get { return _showLocalFallbackBanner; } }
        public bool HasMoreOlder { get { return _hasMoreOlder; } }
        public long NextBeforeSeq { get { return _nextBeforeSeq; } }
        public bool FetchingOlder { get { return _fetchingOlder != 0; } }
        public bool Answered { get { return _answered; } }
        public DateTime PreviousLastSeenUtc { get { return _previousLastSeenUtc; } }
        public string AuthorFilter { get { return _authorFilter; } }
        /// <summary>
        /// Null until Start runs; callers can await it to know when the first load has finished.
        /// </summary>
        public Task InitialLoad { get; private set; }

        public int Count
        {
            get { lock (_lock) { return _items.Count; } }
        }

        /// <summary>
        /// Copies under the lock so callers can iterate while a background fetch changes the list.
        /// </summary>
        public List<TimelineItem> Snapshot()
        {
            lock (_lock) { return new List<TimelineItem>(_items); }
        }

        public bool ShowActionButtons
        {
            // False before any fetch, because _cloudFetchErr is still null. True only after a
            // failed fetch left an error text.
            get { return !_cloudFetchOk && !string.IsNullOrEmpty(_cloudFetchErr); }
        }

        public string Subtitle
        {
            get
            {
                if (!_answered)
                    return TimelineText.LoadingSubtitle(_site);
                return TimelineText.Subtitle(_site, Count, _cloudFetchOk, _cloudFetchErr);
            }
        }

        public string EmptyMessage
        {
            get { return TimelineText.EmptyMessage(_cloudFetchOk, _cloudFetchErr, _cloudFetchFailUtc, _svc.UtcNow, _svc.LocalZone); }
        }

        public string BannerText
        {
            get { return TimelineText.OfflineBannerText(_cloudFetchErr, _cloudFetchFailUtc, _svc.UtcNow, _svc.LocalZone); }
        }

        /// <summary>
        /// Marks the site seen after the constructor has already captured the previous last-seen
        /// time, so items stay unread for this visit.
        /// </summary>
        public Task Start()
        {
            try { _svc.MarkSeen(_site); } catch { }
            try { _svc.Trace("ui.timeline", "timeline_opened", "site=" + _site); } catch { }
            // The first fetch runs on the thread pool so Build is not blocked. _answered is set
            // and Changed raised whether the fetch succeeded or threw.
            InitialLoad = Task.Run(async () =>
            {
                try
                {
                    await FetchAndMergeAsync(0L).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Trace("TIMELINE_CLOUD_FETCH_ERR", "site=" + _site + " ex=" + ex.Message);
                }
                // Runs after the fetch so its duplicate check sees the merged items.
                try { MaybeInjectProjectAlertFromRuntimeState(); } catch { }
                _answered = true;
                Raise();
            });
            return InitialLoad;
        }

        public async Task RefreshAsync()
        {
            // A second call while one refresh runs returns at once without waiting for it.
            if (Interlocked.CompareExchange(ref _refreshInFlight, 1, 0) != 0)
                return;
            try
            {
                await FetchAndMergeAsync(0L).ConfigureAwait(false);
                try { MaybeInjectProjectAlertFromRuntimeState(); } catch { }
                _answered = true;
                Raise();
            }
            catch
            {
            }
            finally
            {
                // Released in finally so a thrown fetch cannot leave refreshes blocked for good.
                Interlocked.Exchange(ref _refreshInFlight, 0);
            }
        }

        public bool TryLoadOlder()
        {
            // No cursor or no older data: nothing starts and false tells the caller no load began.
            if (!_hasMoreOlder || _nextBeforeSeq <= 0L)
                return false;
            if (Interlocked.CompareExchange(ref _fetchingOlder, 1, 0) != 0)
                return false;
            // The cursor is copied before the task starts, so this request keeps it even if a
            // concurrent fetch changes _nextBeforeSeq.
            long cursor = _nextBeforeSeq;
            // Not awaited. The method returns true at once, and the new items arrive through
            // Changed.
            Task.Run(async () =>
            {
                try
                {
                    await FetchAndMergeAsync(cursor).ConfigureAwait(false);
                    Raise();
                }
                catch (Exception ex)
                {
                    Trace("TIMELINE_LAZY_FETCH_ERR", "site=" + _site + " ex=" + ex.Message);
                }
                finally
                {
                    Interlocked.Exchange(ref _fetchingOlder, 0);
                }
            });
            return true;
        }

        public void SetAuthorFilter(string key)
        {
            key = key ?? "";
            // Case-insensitive match, so re-selecting the same tab with different casing does not
            // raise Changed.
            if (string.Equals(_authorFilter, key, StringComparison.OrdinalIgnoreCase))
                return;
            _authorFilter = key;
            Raise();
        }

        public long RetryBackoffSecondsLeft()
        {
            DateTime now = _svc.UtcNow;
            if (_last429UntilUtc > now)
            {
                // The cast truncates, and anything under one second is reported as 1. A positive
                // result therefore always means still blocked; for example, 0.4 s left returns 1.
                long secs = (long)(_last429UntilUtc - now).TotalSeconds;
                return secs >= 1L ? secs : 1L;
            }
            return 0L;
        }

        public async Task<bool> RetryAsync()
        {
            Trace("timeline_retry_requested", "site=" + _site + " previous_err=" + _cloudFetchErr);
            // During backoff the method returns false without a request, so a retry button cannot
            // bypass the 60 s window.
            if (RetryBackoffSecondsLeft() > 0L)
            {
                Trace("TIMELINE_RETRY_THROTTLED_429", "secs_left=" + RetryBackoffSecondsLeft().ToString());
                return false;
            }
            bool ok = false;
            try
            {
                await FetchAndMergeAsync(0L).ConfigureAwait(false);
                // Success is read from the status field the fetch sets, not from the number of
                // items added.
                ok = _cloudFetchOk;
            }
            catch
            {
            }
            Trace(ok ? "timeline_retry_completed" : "timeline_retry_failed", "site=" + _site + (ok ? "" : " err=" + _cloudFetchErr));
            _answered = true;
            Raise();
            return ok;
        }

        public List<TimelineItem> RenderList()
        {
            var list = new List<TimelineItem>();
            foreach (TimelineItem it in Snapshot())
            {
                // Legacy observe events are hidden even if already held, for example from before
                // they were filtered at merge.
                if (TimelineText.IsLegacyObserveEvent(it.EventName))
                    continue;
                // The filter compares against the same display name AuthorOf gives the tabs,
                // case-insensitively.
                if (_authorFilter.Length > 0 && !string.Equals(AuthorOf(it), _authorFilter, StringComparison.OrdinalIgnoreCase))
                    continue;
                list.Add(it);
            }
            return list;
        }

        public string AuthorOf(TimelineItem it)
        {
            // The checks run in order: an explicit GateName wins, then this machine's identity,
            // then the generic label for other gates.
            if (it == null)
                return "Unknown";
            if (!string.IsNullOrEmpty(it.GateName))
                return it.GateName.Trim();
            TimelineIdentity me = _svc.Identity ?? new TimelineIdentity();
            // An item with no Gate counts as this machine. Otherwise the gates must match
            // case-insensitively, and an identity without a Gate matches nothing.
            bool mine = string.IsNullOrEmpty(it.Gate)
                || (!string.IsNullOrEmpty(me.Gate) && string.Equals(it.Gate, me.Gate, StringComparison.OrdinalIgnoreCase));
            if (mine)
            {
                string name = (me.FirstName ?? "").Trim();
                // Falls back from first name to email to "You", so a blank profile still gives a
                // non-empty tab label.
                if (string.IsNullOrEmpty(name))
                    name = (me.Email ?? "").Trim();
                return !string.IsNullOrEmpty(name) ? name : "You";
            }
            return "Another PC";
        }

        public bool IsMine(TimelineItem it)
        {
            if (it == null)
                return false;
            TimelineIdentity me = _svc.Identity;
            // Matches on UserId with an ordinal compare, unlike AuthorOf, which uses Gate. An item
            // without a UserId is never mine.
            return !string.IsNullOrEmpty(it.UserId) && me != null && string.Equals(it.UserId, me.UserId, StringComparison.Ordinal);
        }

        public bool IsRead(TimelineItem it)
        {
            // MinValue means no earlier visit was recorded, so only the user's own events count as
            // read. Otherwise anything stamped at or before the last visit is read.
            return IsMine(it) || (_previousLastSeenUtc != DateTime.MinValue && it.TsUtc <= _previousLastSeenUtc);
        }

        public List<KeyValuePair<string, int>> Tabs()
        {
            List<TimelineItem> snap = Snapshot();
            // The leading "" entry is the all-authors tab. Its count is the whole snapshot, so it
            // does not apply the filtering that RenderList does.
            var tabs = new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>("", snap.Count) };
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            foreach (TimelineItem it in snap)
            {
                if (it == null)
                    continue;
                string author = AuthorOf(it);
                // The dictionary ignores case, so authors that differ only in casing share one tab
                // under the first-seen spelling.
                if (!counts.ContainsKey(author))
                {
                    counts[author] = 0;
                    order.Add(author);
                }
                counts[author]++;
            }
            var authors = new List<KeyValuePair<string, int>>();
            foreach (string author in order)
                authors.Add(new KeyValuePair<string, int>(author, counts[author]));
            // Sorts by count, highest first. List.Sort is not stable, so authors with equal counts
            // may not keep first-seen order.
            authors.Sort((x, y) => y.Value.CompareTo(x.Value));
            tabs.AddRange(authors);
            return tabs;
        }

        /// <summary>
        /// beforeSeq 0 asks for events newer than the highest Seq held; a positive beforeSeq asks
        /// for the page below that Seq. Returns how many new items were merged.
        /// </summary>
        public async Task<int> FetchAndMergeAsync(long beforeSeq)
        {
            DateTime now = _svc.UtcNow;
            // Inside the backoff window the method marks the state failed and keeps any existing
            // error text. It leaves the failure time and alerts unchanged and sends no request.
            if (_last429UntilUtc > now)
            {
                _cloudFetchOk = false;
                if (string.IsNullOrEmpty(_cloudFetchErr))
                    _cloudFetchErr = "HTTP 429 (backoff)";
                Trace("TIMELINE_CLOUD_FETCH_SKIP_BACKOFF", "until_utc=" + _last429UntilUtc.ToString("o"));
                _localEventsCountAtLastFetch = Count;
                return 0;
            }

            int added = 0;
            try
            {
                // Highest Seq held. It is 0 when the list is empty or holds only synthetic items,
                // which have no Seq.
                long maxSeq = 0L;
                lock (_lock)
                {
                    foreach (TimelineItem it in _items)
                    {
                        if (it.Seq > maxSeq)
                            maxSeq = it.Seq;
                    }
                }
                // Only the very first load with nothing held sets paging state during a
                // newest-first fetch; later refreshes leave the cursor alone.
                bool isInitial = beforeSeq == 0L && maxSeq == 0L;

                // While paging, the since-cursor is sent as 0 so only beforeSeq bounds the
                // request.
                TimelineHttpAnswer answer = await _svc.FetchEventsAsync(_site, beforeSeq > 0L ? 0L : maxSeq, beforeSeq, PageSize, CancellationToken.None).ConfigureAwait(false);
                // A fault answer is a transport failure: it is logged, marks the state failed
                // and raises the banner or alert.
                if (answer != null && answer.FaultMessage != null)
                {
                    Trace("TIMELINE_CLOUD_FETCH_EX", "site=" + _site + " ex=" + answer.FaultMessage);
                    _cloudFetchOk = false;
                    _cloudFetchErr = answer.FaultMessage;
                    _cloudFetchFailUtc = _svc.UtcNow;
                    InjectSyntheticDiagnosticAlert(_cloudFetchErr);
                    _localEventsCountAtLastFetch = Count;
                    return 0;
                }

                now = _svc.UtcNow;
                if (answer == null || !answer.Ok)
                {
                    int status = answer != null ? answer.HttpStatus : 0;
                    _cloudFetchOk = false;
                    // The error text is "HTTP <status>" when a status came back. Otherwise it is
                    // the transport error, or "UnknownError" when there was no answer at all.
                    _cloudFetchErr = status > 0 ? "HTTP " + status.ToString() : answer != null ? answer.TransportError : "UnknownError";
                    _cloudFetchFailUtc = now;
                    Trace("TIMELINE_CLOUD_FETCH_HTTP_ERR", "status=" + status.ToString());
                    if (status == 429)
                    {
                        // Only a 429 starts the backoff; other HTTP errors can be retried at once.
                        _last429UntilUtc = now.AddMilliseconds(BackoffMs);
                        Trace("TIMELINE_CLOUD_FETCH_429_BACKOFF_SET", "until_utc=" + _last429UntilUtc.ToString("o") + " duration_ms=" + 60000.ToString());
                    }
                    InjectSyntheticDiagnosticAlert(_cloudFetchErr);
                    return 0;
                }

                string body = answer.Body ?? "";
                // A non-null problem means the body is not a timeline answer. It is handled like
                // an HTTP failure but starts no backoff.
                string problem = TimelineText.TimelineAnswerProblem(body);
                if (problem != null)
                {
                    _cloudFetchOk = false;
                    _cloudFetchErr = problem;
                    _cloudFetchFailUtc = now;
                    Trace("TIMELINE_CLOUD_FETCH_NOT_GALSATRA", "site=" + _site + " why=" + problem);
                    InjectSyntheticDiagnosticAlert(_cloudFetchErr);
                    return 0;
                }

                _cloudFetchOk = true;
                _cloudFetchErr = "";
                // A good answer clears the error and the banner. The last failure time is kept.
                _showLocalFallbackBanner = false;

                // Starts with the signatures of held items. Each new signature is added too, so
                // duplicates within the same page are also dropped.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (TimelineItem it in Snapshot())
                    seen.Add(TimelineText.Signature(it));

                int parsed = 0;
                long minSeq = 0L;
                var fresh = new List<TimelineItem>();
                foreach (string json in TimelineText.SplitEvents(body))
                {
                    parsed++;
                    TimelineItem it = TimelineText.ParseCloudEventJson(json, now);
                    // The lowest Seq comes from every parsed event, including ones filtered out
                    // below, so the older cursor moves past hidden events.
                    if (it != null && it.Seq > 0L && (minSeq == 0L || it.Seq < minSeq))
                        minSeq = it.Seq;
                    if (it != null && TimelineText.IsUserFacingEvent(it.EventName) && !TimelineText.IsLegacyObserveEvent(it.EventName))
                    {
                        string sig = TimelineText.Signature(it);
                        if (!seen.Contains(sig))
                        {
                            fresh.Add(it);
                            seen.Add(sig);
                        }
                    }
                }

                // Paging state changes only on the first load or an older page, never on an
                // incremental refresh.
                if (isInitial || beforeSeq > 0L)
                {
                    long windowStart = TimelineText.ExtractLongField(body, "window_start_seq", -1L);
                    if (windowStart < 0L)
                    {
                        // No window_start_seq field means the server gave no window, so older
                        // loading stops.
                        _hasMoreOlder = false;
                    }
                    else if (parsed >= PageSize && minSeq > 0L)
                    {
                        // A full page moves the cursor to its lowest Seq; for example, 50 events
                        // with the lowest Seq 1200 give next_before 1200.
                        _nextBeforeSeq = minSeq;
                        _hasMoreOlder = true;
                    }
                    else
                    {
                        // A short page jumps to just above the window start. For example,
                        // window_start_seq 800 gives next_before 801 with more pages; a window
                        // start of 0 ends paging.
                        _nextBeforeSeq = windowStart + 1L;
                        _hasMoreOlder = windowStart > 0L;
                    }
                    Trace("TIMELINE_PAGE", "site=" + _site + " mode=" + (isInitial ? "initial" : "older") + " parsed=" + parsed.ToString() + " next_before=" + _nextBeforeSeq.ToString() + " has_more=" + _hasMoreOlder.ToString());
                }

                if (fresh.Count > 0)
                {
                    lock (_lock)
                    {
                        _items.AddRange(fresh);
                        _items.Sort((a, b) =>
                        {
                            // Newest timestamp first, with ties broken by higher Seq first, so
                            // rows keep their order across merges.
                            int cmp = DateTime.Compare(b.TsUtc, a.TsUtc);
                            return cmp == 0 ? b.Seq.CompareTo(a.Seq) : cmp;
                        });
                        if (_items.Count > MaxItems)
                            _items = _items.GetRange(0, MaxItems);
                    }
                    added = fresh.Count;
                }
                Trace("TIMELINE_CLOUD_FETCH", "site=" + _site + " fetched=" + (fresh.Count + seen.Count).ToString() + " added=" + added.ToString());
            }
            catch (Exception ex)
            {
                Trace("TIMELINE_CLOUD_FETCH_EX", "site=" + _site + " ex=" + ex.Message);
            }
            _localEventsCountAtLastFetch = Count;
            return added;
        }

        private void InjectSyntheticDiagnosticAlert(string errMsg)
        {
            try
            {
                // If items are held now or were at the last fetch, only the non-blocking banner is
                // shown. Once an alert is inserted Count is above zero, so later failures take
                // this branch instead of adding another alert.
                if (Count > 0 || _localEventsCountAtLastFetch > 0)
                {
                    _showLocalFallbackBanner = true;
                    Trace("timeline_cloud_fetch_failed", "site=" + _site + " err=" + errMsg + " local_events_count=" + Count.ToString() + " fallback_mode=banner_non_blocking");
                    return;
                }

                string localState = null;
                // A failed read still gives a placeholder text, so the alert is always built.
                try { localState = _svc.LocalStateSummary(_site); }
                catch { localState = "(error reading local state)"; }

                string text;
                // Found by substring, so both "HTTP 429" and the backoff text choose the
                // rate-limit wording.
                if ((errMsg ?? "").IndexOf("429", StringComparison.Ordinal) >= 0)
                {
                    long secs = 0L;
                    DateTime now = _svc.UtcNow;
                    if (_last429UntilUtc > now)
                        secs = (long)(_last429UntilUtc - now).TotalSeconds;
                    // Shows the seconds left in the backoff, or 60s when none is active.
                    text = "Cloud temporarily unreachable (rate limit). Retrying in " + (secs > 0L ? secs.ToString() + "s" : "60s") + ". GalsaTra keeps monitoring locally. Local state: " + (localState ?? "(unknown)") + ".";
                }
                else
                {
                    text = "Cloud log unreachable. GalsaTra keeps monitoring locally. Local state: " + (localState ?? "(unknown)") + ". Retrying automatically.";
                }

                var alert = new TimelineItem
                {
                    TsUtc = _svc.UtcNow,
                    EventClass = "diagnostic_alert",
                    EventName = "timeline_cloud_fetch_failed",
                    Component = "timeline",
                    PathRel = text,
                    Decision = "",
                    ReasonCode = "timeline_cloud_unreachable",
                    Result = ""
                };
                // Uses the local Gate when an identity exists, otherwise an empty string.
                alert.Gate = (_svc.Identity != null ? _svc.Identity.Gate : "") ?? "";
                alert.GateName = LocalGateName;
                lock (_lock)
                {
                    // Inserted at the top without sorting, and it has no Seq, so maxSeq and paging
                    // ignore it.
                    _items.Insert(0, alert);
                }
                Trace("timeline_cloud_fetch_failed", "site=" + _site + " err=" + errMsg + " fallback_local_state=" + localState);
            }
            catch
            {
            }
        }

        public bool MaybeInjectProjectAlertFromRuntimeState()
        {
            try
            {
                // A missing runtime state file shows up as null, and then no alert is added.
                string json = _svc.ReadRuntimeStateJson(_site);
                if (json == null)
                    return false;
                string primary = TimelineText.ExtractStr(json, "primary_state");
                if (!TimelineText.IsProjectProblemState(primary))
                    return false;
                // Only one runtime-state alert is ever held; any existing one stops a second.
                foreach (TimelineItem it in Snapshot())
                {
                    if (string.Equals(it.EventClass, "project_alert", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(it.EventName, "runtime_state_problem_observed", StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                string action = TimelineText.ExtractStr(json, "recommended_action");
                string text = "Local state: " + TimelineText.UserFacingPrimary(primary) + (string.IsNullOrEmpty(action) ? "" : ". Action: " + action);
                var alert = new TimelineItem
                {
                    TsUtc = _svc.UtcNow,
                    EventClass = "project_alert",
                    EventName = "runtime_state_problem_observed",
                    Component = "timeline",
                    PathRel = text,
                    ReasonCode = "timeline_project_alert_synthetic",
                    Result = primary
                };
                alert.Gate = (_svc.Identity != null ? _svc.Identity.Gate : "") ?? "";
                alert.GateName = LocalGateName;
                lock (_lock)
                {
                    _items.Insert(0, alert);
                }
                Trace("timeline_project_alert_synthetic", "site=" + _site + " primary_state=" + primary + " recommended_action=" + action);
                return true;
            }
            catch
            {
                // Any failure counts as "not inserted", so callers can ignore the result.
                return false;
            }
        }

        public string BuildDiagnostic()
        {
            var sb = new StringBuilder();
            DateTime now = _svc.UtcNow;
            sb.AppendLine("=== GalsaTra Timeline Diagnostic ===");
            sb.AppendLine("timestamp: " + now.ToString("o"));
            sb.AppendLine("site: " + _site);
            sb.AppendLine("cloud_error: " + (_cloudFetchErr ?? "(none)"));
            sb.AppendLine("cloud_fetch_ok: " + (_cloudFetchOk ? "True" : "False"));
            int count = Count;
            // Same test as the banner branch: local data exists now or did at the last fetch.
            bool localOk = count > 0 || _localEventsCountAtLastFetch > 0;
            sb.AppendLine("local_fallback_ok: " + (localOk ? "True" : "False"));
            sb.AppendLine("local_events_count: " + count.ToString());
            if (_last429UntilUtc > now)
            {
                long secs = (long)(_last429UntilUtc - now).TotalSeconds;
                sb.AppendLine("backoff_429_active: true");
                // Same one-second floor as RetryBackoffSecondsLeft, so an active backoff never
                // reports 0.
                sb.AppendLine("backoff_429_secs_left: " + (secs < 1L ? 1L : secs).ToString());
            }
            else
            {
                sb.AppendLine("backoff_429_active: false");
            }
            try
            {
                // A read failure becomes a line in the report instead of an exception, so the
                // report is always returned.
                string json = _svc.ReadRuntimeStateJson(_site);
                if (json != null)
                {
                    sb.AppendLine("primary_state: " + TimelineText.ExtractStr(json, "primary_state"));
                    sb.AppendLine("activity_state: " + TimelineText.ExtractStr(json, "activity_state"));
                    sb.AppendLine("scheduler_status: " + TimelineText.ExtractStr(json, "scheduler_status"));
                    sb.AppendLine("last_completed_cycle_id: " + TimelineText.ExtractStr(json, "last_completed_cycle_id"));
                    sb.AppendLine("last_correction_action: " + TimelineText.ExtractStr(json, "last_correction_action_code"));
                    sb.AppendLine("last_sync_completed_utc: " + TimelineText.ExtractStr(json, "last_sync_completed_utc"));
                }
                else
                {
                    sb.AppendLine("runtime_state.json: NOT FOUND");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("runtime_state read err: " + ex.Message);
            }
            TimelineIdentity me = _svc.Identity ?? new TimelineIdentity();
            // The raw gate is not written; it passes through SanitizeInstallId first.
            sb.AppendLine("install_id_hash: " + TimelineText.SanitizeInstallId(me.Gate));
            sb.AppendLine("galsatra_version: " + (string.IsNullOrEmpty(me.AppVersion) ? "(unknown)" : me.AppVersion));
            sb.AppendLine("=== End diagnostic ===");
            return sb.ToString();
        }

        private void Trace(string ev, string detail)
        {
            // Tracing errors are swallowed so logging cannot break a fetch or a retry.
            try { _svc.Trace("ui.timeline", ev, detail); } catch { }
        }

        private void Raise()
        {
            // Handlers run on the calling thread, a thread-pool thread after Start or
            // TryLoadOlder, and their exceptions are swallowed.
            try { Changed?.Invoke(); } catch { }
        }
    }
}

/*
 * Turns batches taken from WorkloadQueue into JSON bodies, posts them through the injected
 * transport delegate and passes the control plane's answers back to the queue. SendReports drains
 * up to four report batches per call, and SendCapacity sends at most one capacity batch. Each path
 * keeps its own failure count and next-attempt time, both set through Backoff from the injected
 * clock. Post is the single send point: it turns a throwing transport into a TransportError
 * result, fills in the elapsed time and records the latency that LatencyMs exposes.
 * ParseReportAnswer and ParseCapacityAnswer decode 200 answers into maps keyed by unit id or
 * request index, and a false result from either is handled like a failed send.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Text.Json;

namespace GalsaTra.App.Services.Workload
{
    /// <summary>
    /// Delivery of spooled work-unit reports and capacity samples to the control plane.
    /// The body is built from the spool records taken from WorkloadQueue.
    ///
    /// The two POSTs are independent: each keeps its own retry timer, so a 429 or a refused
    /// request on the report never stalls the capacity signal, and vice versa.
    ///
    /// Handles 413 split-and-retry, 429/5xx backoff and the mapping of unknown codes to HTTP_&lt;status&gt;.
    /// </summary>
    internal sealed class WorkloadSender
    {
        public const string ReportPath   = "/agent/work-units/report.php";
        public const string CapacityPath = "/agent/work-units/capacity.php";

        /// <summary>
        /// Limits passed to TakeReport on every round; only the unit count changes at run time,
        /// through _maxUnits, while the bucket and byte ceilings stay fixed.
        /// </summary>
        public const int MaxUnits       = 50;
        public const int MaxBuckets     = 400;
        /// <summary>
        /// Byte ceiling for one report batch: 480 * 1024 = 491,520.
        /// </summary>
        public const int MaxReportBytes = 480 * 1024;
        /// <summary>
        /// Upper bound on the samples taken from the queue for one capacity POST.
        /// </summary>
        public const int MaxSamples     = 20;
        /// <summary>
        /// Minimum gap between unforced capacity posts; force or a pending capability revision
        /// bypasses it.
        /// </summary>
        public static readonly TimeSpan CapacityEvery = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Per-request timeout in milliseconds, handed to the transport delegate on every POST.
        /// </summary>
        public const int TimeoutMs = 20000;

        private readonly WorkloadQueue _q;
        private readonly WorkloadTransport _t;
        private readonly Func<string> _bearer;
        private readonly Func<string> _inst;
        private readonly Func<DateTime> _now;

        /// <summary>
        /// Consecutive failure counts that drive Backoff; each is reset to zero only after a
        /// readable 200 answer on its own path.
        /// </summary>
        private int _reportFailures;
        private int _capacityFailures;
        private DateTime _reportRetryAt = DateTime.MinValue;
        private DateTime _capacityRetryAt = DateTime.MinValue;
        /// <summary>
        /// Time of the last capacity POST attempt, set whether or not it succeeded, and read by the
        /// CapacityEvery gate.
        /// </summary>
        private DateTime _lastCapacityUtc = DateTime.MinValue;

        // latency: elapsed time of the last answered POST, reported for up to 10 minutes.
        private double? _latency;
        private DateTime _latencyUtc;

        /// <summary>
        /// Posts counts every send attempt, PostFailures those that came back with no status or
        /// with a transport error, and ReportsAnswered the report answers that parsed and were
        /// handed to the queue.
        /// </summary>
        public int Posts;
        public int PostFailures;
        public int ReportsAnswered;
        /// <summary>
        /// Current unit cap for TakeReport. It starts at MaxUnits and is halved on each size
        /// refusal, never below 1.
        /// </summary>
        private int _maxUnits = MaxUnits;

        /// <summary>
        /// Guards only _latency and _latencyUtc. Post writes them on the sender thread, and
        /// LatencyMs reads them through the capacity sampler's callback on the profiler thread.
        /// </summary>
        private readonly object _lk = new object();
        /// <summary>
        /// Short text of the last report outcome; capacity passes never set it.
        /// </summary>
        public string LastOutcome = "";

        public WorkloadSender(
            WorkloadQueue q, WorkloadTransport transport,
            Func<string> bearer, Func<string> installationId, Func<DateTime> now)
        {
            _q = q; _t = transport; _bearer = bearer; _inst = installationId;
            // A null clock falls back to DateTime.UtcNow.
            _now = now ?? (() => DateTime.UtcNow);
        }

        public double? LatencyMs
        {
            get
            {
                // Stale latency is dropped: a value recorded 9 minutes ago is still returned, and
                // one recorded 11 minutes ago gives null.
                lock (_lk)
                    return _latency != null && _now() - _latencyUtc <= TimeSpan.FromMinutes(10)
                        ? _latency : null;
            }
        }

        public DateTime ReportRetryAt { get { return _reportRetryAt; } }
        public DateTime CapacityRetryAt { get { return _capacityRetryAt; } }

        /// <summary>
        /// Increments the failure count first, then waits 30 * 2^(failures-1) seconds, with the
        /// exponent capped at 5 and the wait capped at 600 s. Failures 1 to 5 give 30, 60, 120, 240
        /// and 480 s. From failure 6 on, the computed 960 is clipped to 600.
        /// </summary>
        private DateTime Backoff(ref int failures)
        {
            failures++;
            double s = Math.Min(600, 30 * Math.Pow(2, Math.Min(5, failures - 1)));
            return _now().AddSeconds(s);
        }

        private WorkloadHttpResult Post(string path, string body, string bearer)
        {
            WorkloadHttpResult res;
            var sw = Stopwatch.StartNew();
            // Any exception from the transport becomes a TransportError result, so callers only
            // ever deal with result objects.
            try { res = _t(path, body, bearer, TimeoutMs); }
            catch { res = new WorkloadHttpResult { TransportError = true }; }
            // Elapsed measured around the send when the transport does not report it,
            // so capacity is not fed a zero.
            if (res.ElapsedMs <= 0) res.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            // Posts counts every attempt; an attempt counts as failed here only when no status
            // came back, whatever the status code was.
            Posts++;
            // Latency is recorded for any answered request, including error statuses. It is
            // stamped with the clock so that LatencyMs can age it out.
            if (res.Status > 0 && !res.TransportError)
                lock (_lk) { _latency = res.ElapsedMs; _latencyUtc = _now(); }
            else PostFailures++;
            return res;
        }

        // A fresh report id per attempt, so a 413 retry with fewer units is sent as new content.
        private static string NewReportId() { return Wo.NewReportId(); }

        // ---------------- report ----------------

        /// <summary>One drain pass. Sends up to four batches until the spool is empty, the
        /// control plane asks us to stop, or the next-attempt time has not come.</summary>
        public int SendReports()
        {
            int posts = 0;
            // At most four batches per call bound the work done on one sender wake. Every exit
            // check runs again on each round, because HandleReport may have moved _reportRetryAt.
            for (int round = 0; round < 4; round++)
            {
                if (_now() < _reportRetryAt) break;
                // Credentials are read fresh on each round. A missing bearer, or an installation
                // id that is null or fails Wo.InstallIdRe, ends the pass before anything is taken
                // from the queue.
                var bearer = _bearer != null ? _bearer() : null;
                var inst = _inst != null ? _inst() : null;
                if (string.IsNullOrEmpty(bearer) || inst == null || !Wo.InstallIdRe.IsMatch(inst)) break;

                // A null batch means nothing could be taken within the limits, which ends the
                // pass.
                var batch = _q.TakeReport(_maxUnits, MaxBuckets, MaxReportBytes);
                if (batch == null) break;

                // A site name failing Wo.SiteRe (null is tested as empty) is refused locally with
                // ERR_LOCAL_SITE. No request is made, and the loop moves on to the next batch.
                if (!Wo.SiteRe.IsMatch(batch.Site ?? ""))
                {
                    _q.ReportRefused(batch, "ERR_LOCAL_SITE");
                    continue;
                }

                var body = ReportBody(batch, inst, NewReportId());
                var res = Post(ReportPath, body, bearer);
                posts++;
                // HandleReport returns false when this pass should stop; true lets the next round
                // take another batch at once.
                if (!HandleReport(batch, res)) break;
            }
            return posts;
        }

        /// <summary>
        /// Builds the body by hand. Site and installation id go through JsonSerializer.Serialize,
        /// so they are escaped and a null becomes JSON null. The report id and each unit and bucket
        /// Json string are inserted verbatim, so they must already be valid JSON text.
        /// </summary>
        internal static string ReportBody(WorkloadQueue.ReportBatch b, string inst, string reportId)
        {
            var sb = new StringBuilder(4096);
            sb.Append("{\"schema_version\":\"").Append("wo.v1").Append("\",\"site_name\":")
              .Append(JsonSerializer.Serialize(b.Site)).Append(",\"installation_id\":")
              .Append(JsonSerializer.Serialize(inst)).Append(",\"report_id\":\"").Append(reportId)
              .Append("\",\"units\":[");
            // Units and buckets keep the batch order, which matters because the index values in
            // the answer refer to positions in these arrays.
            for (int i = 0; i < b.Units.Count; i++) { if (i > 0) sb.Append(','); sb.Append(b.Units[i].Json); }
            sb.Append("],\"buckets\":[");
            for (int i = 0; i < b.Buckets.Count; i++) { if (i > 0) sb.Append(','); sb.Append(b.Buckets[i].Json); }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Applies one answer to the queue and the retry timer; true lets the caller send the next
        /// batch and false ends the pass. The order matters: a missing control plane and a missing
        /// status are ruled out before the body is read, and 200 is handled before the size and
        /// retry statuses.
        /// </summary>
        private bool HandleReport(WorkloadQueue.ReportBatch batch, WorkloadHttpResult res)
        {
            // A fixed one-hour wait that leaves the failure count alone; the batch is passed to
            // neither ReportAnswered nor ReportRefused.
            if (res.ControlPlaneMissing)
            {
                _reportRetryAt = _now().AddHours(1); LastOutcome = "report: not the control plane";
                return false;
            }
            if (res.TransportError || res.Status <= 0)
            {
                _reportRetryAt = Backoff(ref _reportFailures);
                LastOutcome = "report: no answer";
                return false;
            }

            // Read once here so that both the size check and the generic refusal can use the
            // top-level code from an error body.
            string code = TopCode(res.Body);

            if (res.Status == 200)
            {
                Dictionary<string, System.Collections.Generic.KeyValuePair<int, System.Collections.Generic.KeyValuePair<string, string>>> outcomes;
                Dictionary<int, string> bucketRej;
                // A 200 whose body does not parse is handled like a failed send: it gets backoff,
                // and the batch never reaches ReportAnswered.
                if (!ParseReportAnswer(res.Body, batch, out outcomes, out bucketRej))
                {
                    _reportRetryAt = Backoff(ref _reportFailures);
                    LastOutcome = "report: unreadable answer"; return false;
                }
                _q.ReportAnswered(batch, outcomes, bucketRej);
                // Only a reconciled answer resets the backoff sequence.
                _reportFailures = 0;
                ReportsAnswered++;
                LastOutcome = "report: answered";
                return true;
            }
            if (res.Status == 401)
            {
                // A 401 waits a flat five minutes and leaves the failure count alone, so the
                // bearer delegate is read again on the next attempt.
                _reportRetryAt = _now().AddMinutes(5);
                LastOutcome = "report: 401"; return false;
            }
            // 413, or any answer whose top-level code is ERR_BODY_TOO_LARGE: the control plane
            // has named the payload size as the problem, so halve the batch size.
            if (res.Status == 413 || code == "ERR_BODY_TOO_LARGE")
            {
                // Successive size refusals take the cap from 50 to 25, 12, 6, 3 and then 1;
                // Math.Max holds it at 1 from there on.
                _maxUnits = Math.Max(1, _maxUnits / 2);
                // The next-attempt time is not advanced; the next round sends a smaller
                // batch under a new report id.
                LastOutcome = "report: too large"; return true;
            }
            // Rate limiting and server errors share the report backoff sequence.
            if (res.Status == 429 || res.Status >= 500)
            {
                _reportRetryAt = Backoff(ref _reportFailures);
                LastOutcome = "report: " + res.Status; return false;
            }
            // Any other refusal is terminal for the whole batch (a 4xx cannot be fixed by waiting).
            _q.ReportRefused(batch, string.IsNullOrEmpty(code) ? "HTTP_" + res.Status : code);
            // A 404 whose body carries code ERR_X closes the batch as ERR_X, while a 404 with an
            // empty or non-JSON body closes it as HTTP_404. Returning true lets the next round go
            // on.
            LastOutcome = "report: refused " + res.Status; return true;
        }

        /// <summary>
        /// Returns the top-level string "code" of a JSON object body. It returns null for a
        /// non-JSON or non-object body and for a code that is not a string, and parse errors are
        /// swallowed.
        /// </summary>
        private static string TopCode(string body)
        {
            try
            {
                using (var d = JsonDocument.Parse(body ?? ""))
                {
                    JsonElement v;
                    if (d.RootElement.ValueKind == JsonValueKind.Object
                        && d.RootElement.TryGetProperty("code", out v)
                        && v.ValueKind == JsonValueKind.String)
                        return v.GetString();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 200 answer: read results[] by work_unit_id (entries need a string result and a
        /// numeric report_seq), and buckets_rejected by request index. The older top-level
        /// accepted/rejected envelope is converted into an equivalent per-unit result for
        /// every unit in the batch.
        /// </summary>
        internal static bool ParseReportAnswer(string body, WorkloadQueue.ReportBatch batch, out System.Collections.Generic.Dictionary<string, System.Collections.Generic.KeyValuePair<int, System.Collections.Generic.KeyValuePair<string, string>>> outcomes, out System.Collections.Generic.Dictionary<int, string> bucketRejected)
        {
            // Work unit ids are matched by exact ordinal characters.
            outcomes = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.KeyValuePair<int, System.Collections.Generic.KeyValuePair<string, string>>>(StringComparer.Ordinal);
            bucketRejected = new System.Collections.Generic.Dictionary<int, string>();
            try
            {
                using (var d = JsonDocument.Parse(body ?? ""))
                {
                    var root = d.RootElement;
                    if (root.ValueKind != JsonValueKind.Object) return false;
                    JsonElement data;
                    // Both answer shapes need an object under "data"; anything else returns false,
                    // so the caller backs off.
                    if (!root.TryGetProperty("data", out data) || data.ValueKind != JsonValueKind.Object) return false;

                    // Current response shape: per-unit results are the source of truth.
                    JsonElement results;
                    // Once a results array is present this shape wins, and the method returns true
                    // even if every entry was skipped and the map is empty.
                    if (data.TryGetProperty("results", out results) && results.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var el in results.EnumerateArray())
                        {
                            if (el.ValueKind != JsonValueKind.Object) continue;
                            var id = Str(el, "work_unit_id");
                            var result = Str(el, "result");
                            var code = Str(el, "code");
                            JsonElement seqEl;
                            int seq;
                            // An entry is kept only if it has a string work_unit_id, a string
                            // result and a report_seq that fits in Int32; its code may be null. A
                            // repeated id keeps the last entry.
                            if (id != null && result != null
                                && el.TryGetProperty("report_seq", out seqEl)
                                && seqEl.ValueKind == JsonValueKind.Number
                                && seqEl.TryGetInt32(out seq))
                                outcomes[id] = new System.Collections.Generic.KeyValuePair<int, System.Collections.Generic.KeyValuePair<string, string>>(seq, new System.Collections.Generic.KeyValuePair<string, string>(result, code));
                        }
                        JsonElement brej;
                        // buckets_rejected is optional. A missing code becomes REJECTED, and a
                        // repeated index keeps the last code.
                        if (data.TryGetProperty("buckets_rejected", out brej) && brej.ValueKind == JsonValueKind.Array)
                            foreach (var el in brej.EnumerateArray())
                            {
                                JsonElement iEl;
                                if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty("index", out iEl)) continue;
                                int i;
                                // JsonElement.TryGetInt32 throws when the index is not a JSON
                                // number, and the outer catch then turns the whole answer into
                                // false.
                                if (iEl.TryGetInt32(out i))
                                    bucketRejected[i] = Str(el, "code") ?? "REJECTED";
                            }
                        return true;
                    }

                    // Older accepted/rejected shape: every unit not listed in rejected[] by
                    // index counts as accepted.
                    JsonElement rej;
                    JsonElement acc;
                    // The older shape is recognised only when rejected is an array and accepted is
                    // present at all; the contents of accepted are never read.
                    if (data.TryGetProperty("rejected", out rej) && rej.ValueKind == JsonValueKind.Array
                        && data.TryGetProperty("accepted", out acc))
                    {
                        var rejectedIdx = new Dictionary<int, string>();
                        foreach (var el in rej.EnumerateArray())
                        {
                            JsonElement iEl;
                            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty("index", out iEl))
                                continue;
                            int i;
                            if (iEl.TryGetInt32(out i))
                                rejectedIdx[i] = Str(el, "code") ?? "REJECTED";
                        }

                        // Example: with three units and rejected [{index:1, code:E}], units 0 and
                        // 2 are ACCEPTED with a null code and unit 1 is REJECTED with E. Each unit
                        // keeps the Seq the batch already holds, and an index beyond the batch
                        // matches no unit.
                        for (int i = 0; i < batch.Units.Count; i++)
                        {
                            string code;
                            bool isRejected = rejectedIdx.TryGetValue(i, out code);
                            outcomes[batch.Units[i].Id] = new System.Collections.Generic.KeyValuePair<int, System.Collections.Generic.KeyValuePair<string, string>>(batch.Units[i].Seq, new System.Collections.Generic.KeyValuePair<string, string>(isRejected ? "REJECTED" : "ACCEPTED", isRejected ? code : null));
                        }

                        return true;
                    }

                    // Neither shape is present, so the answer counts as unreadable.
                    return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns a property only when it is a JSON string; a missing property or any other kind
        /// gives null.
        /// </summary>
        private static string Str(JsonElement o, string n)
        {
            JsonElement v;
            return o.TryGetProperty(n, out v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        // ---------------- capacity ----------------

        /// <summary>One capacity pass. Carries one capability revision (when one is pending)
        /// and up to MaxSamples samples.</summary>
        public bool SendCapacity(bool force)
        {
            // Returns false when no request was sent, and true once a POST was attempted, whatever
            // its outcome. A single clock reading drives the gate, the last-attempt stamp and the
            // fixed waits below.
            var now = _now();
            if (now < _capacityRetryAt) return false;
            // Example: a call two minutes after the last attempt sends only if force is set or a
            // capability is pending.
            if (!force && (now - _lastCapacityUtc) < CapacityEvery && !_q.CapabilityPending) return false;

            var bearer = _bearer != null ? _bearer() : null;
            var inst = _inst != null ? _inst() : null;
            if (string.IsNullOrEmpty(bearer) || inst == null || !Wo.InstallIdRe.IsMatch(inst)) return false;

            // A null batch means nothing to send; _lastCapacityUtc is not moved, so the next call
            // checks again.
            var batch = _q.TakeCapacity(MaxSamples);
            if (batch == null) return false;

            var sb = new StringBuilder(2048);
            sb.Append("{\"schema_version\":\"").Append("wo.v1").Append("\",\"installation_id\":")
              .Append(JsonSerializer.Serialize(inst)).Append(",\"report_id\":\"").Append(NewReportId()).Append("\"");
            // The capability is inserted as a raw JSON value, and the property is left out
            // entirely when it is null.
            if (batch.Capability != null) sb.Append(",\"capability\":").Append(batch.Capability);
            sb.Append(",\"samples\":[");
            for (int i = 0; i < batch.Samples.Count; i++) { if (i > 0) sb.Append(','); sb.Append(batch.Samples[i].Json); }
            sb.Append("]}");

            var res = Post(CapacityPath, sb.ToString(), bearer);
            // Stamped before the answer is checked, so a failed attempt still restarts the
            // five-minute gate.
            _lastCapacityUtc = now;

            if (res.ControlPlaneMissing)
            {
                _capacityRetryAt = now.AddHours(1);
                return true;
            }
            // Unlike the report path, a NotControlPlane answer here goes through backoff, while
            // ControlPlaneMissing waits a fixed hour.
            if (res.NotControlPlane)
            {
                _capacityRetryAt = Backoff(ref _capacityFailures);
                return true;
            }
            if (res.TransportError || res.Status <= 0)
            {
                _capacityRetryAt = Backoff(ref _capacityFailures);
                return true;
            }
            // The same flat five-minute wait for 401 as on the report path, with the failure count
            // untouched.
            if (res.Status == 401)
            {
                _capacityRetryAt = now.AddMinutes(5);
                return true;
            }
            if (res.Status == 429 || res.Status >= 500)
            {
                _capacityRetryAt = Backoff(ref _capacityFailures);
                return true;
            }
            if (res.Status != 200)
            {
                // Whole-request rejection: close every sample of this batch, and a pending
                // capability, as rejected with the top-level code.
                var rej = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.KeyValuePair<string, string>>();
                // Example: a 400 with no readable code closes every sample, keyed 0 to n-1 in the
                // order sent, as REJECTED with HTTP_400.
                var code = TopCode(res.Body) ?? "HTTP_" + res.Status;
                for (int i = 0; i < batch.Samples.Count; i++)
                    rej[i] = new System.Collections.Generic.KeyValuePair<string, string>("REJECTED", code);
                // The capability result is REJECTED only if this batch carried a capability; null
                // tells the queue that none was sent.
                _q.CapacityAnswered(batch, rej, batch.Capability != null ? "REJECTED" : null, code);
                return true;
            }
            Dictionary<int, System.Collections.Generic.KeyValuePair<string, string>> request;
            string cap, capCode;
            if (!ParseCapacityAnswer(res.Body, out request, out cap, out capCode))
            {
                // An unreadable answer closes nothing; retry after backoff.
                _capacityRetryAt = Backoff(ref _capacityFailures);
                return true;
            }
            // Reached only for a readable 200 answer.
            _capacityFailures = 0;

            // The queue receives results keyed by request index plus the capability result and
            // code; any of these may be absent.
            _q.CapacityAnswered(batch, request, cap, capCode);
            return true;
        }

        /// <summary>
        /// Reads data.samples by integer index, where a missing result becomes an empty string, and
        /// data.capability as either form. Both are optional, so an object "data" with neither
        /// still returns true with empty results. Only a non-object root or data, or a parse error,
        /// gives false.
        /// </summary>
        internal static bool ParseCapacityAnswer(string body,
            out Dictionary<int, System.Collections.Generic.KeyValuePair<string, string>> samples, out string capability, out string capabilityCode)
        {
            samples = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.KeyValuePair<string, string>>();
            capability = null; capabilityCode = null;
            try
            {
                using (var d = JsonDocument.Parse(body ?? ""))
                {
                    var root = d.RootElement;
                    if (root.ValueKind != JsonValueKind.Object) return false;
                    JsonElement data;
                    if (!root.TryGetProperty("data", out data) || data.ValueKind != JsonValueKind.Object) return false;
                    JsonElement arr;
                    if (data.TryGetProperty("samples", out arr) && arr.ValueKind == JsonValueKind.Array)
                        foreach (var el in arr.EnumerateArray())
                        {
                            JsonElement iEl;
                            int i;
                            // A non-number index makes TryGetInt32 throw here, and the catch below
                            // then returns false for the whole answer.
                            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty("index", out iEl) || !iEl.TryGetInt32(out i))
                                continue;
                            samples[i] = new System.Collections.Generic.KeyValuePair<string, string>(Str(el, "result") ?? "", Str(el, "code"));
                        }
                    JsonElement cEl;
                    if (data.TryGetProperty("capability", out cEl))
                    {
                        // The capability answer is either a bare string or an object
                        // { result, code }; read whichever is there and keep the code.
                        if (cEl.ValueKind == JsonValueKind.String) capability = cEl.GetString();
                        else if (cEl.ValueKind == JsonValueKind.Object)
                        {
                            capability = Str(cEl, "result");
                            capabilityCode = Str(cEl, "code");
                        }
                    }
                    return true;
                }
            }
            catch { return false; }
        }
    }
}

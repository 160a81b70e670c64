/*
 * Holds work-unit reports, their buckets, capacity samples and one capability document in memory
 * under one lock until answers settle them. Producers call Add, AddSample and SetCapability. A
 * sender takes a ReportBatch or CapacityBatch, posts it, then passes that same batch object back
 * to ReportAnswered, ReportRefused or CapacityAnswered, which remove only the items whose answer
 * is final. Every change sets a dirty flag, and SaveIfDirty serializes the state to JSON for an
 * IWorkloadQueueStore. Load rebuilds the state from those bytes and then prunes it by age and
 * size.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace GalsaTra.App.Services.Workload
{
    /// <summary>The flushable offline queue. Only the AUTHORITATIVE answer
    /// removes an item: ACCEPTED and ALREADY_APPLIED both settle it, STALE_REPORT and
    /// INVALID_TRANSITION discard before commit, and a REJECTED (a consumed nonce is dead;
    /// resending cannot help) is dropped and counted into the LOCAL rejected count by its code.
    /// A network failure keeps everything for the next tick; a refused batch is dropped and
    /// counted as rejected. Bounded by encoded bytes AND by age. FIFO per site.</summary>
    internal sealed class WorkloadQueue
    {
        /// <summary>
        /// Seq orders the revisions of one unit id: Add keeps the higher Seq, and an answer only
        /// settles the Seq that was sent.
        /// </summary>
        public sealed class UnitItem { public string Site, Id, Kind, Json; public int Seq; public DateTime CreatedUtc; }
        /// <summary>
        /// Buckets are kept apart from their unit under the same Id and can outlive it, for example
        /// after the unit has been accepted.
        /// </summary>
        public sealed class BucketItem { public string Site, Id, Json; public int Index; public DateTime CreatedUtc; }
        /// <summary>
        /// CapturedAt is the key AddSample uses to find duplicates, and CreatedUtc is the time the
        /// sample was queued, which the age limit uses.
        /// </summary>
        public sealed class SampleItem { public string CapturedAt, Json; public DateTime CreatedUtc; }

        /// <summary>
        /// Limit on the size estimated by SizeLocked, 5,242,880 bytes, which PruneLocked trims down
        /// to.
        /// </summary>
        public const long MaxBytes = 5 * 1024 * 1024;
        /// <summary>
        /// Items are removed once this much time has passed since their CreatedUtc, and entries of
        /// _known expire the same way.
        /// </summary>
        public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

        private readonly IWorkloadQueueStore _store;
        /// <summary>
        /// Clock for every CreatedUtc and age check; passing null falls back to DateTime.UtcNow.
        /// </summary>
        private readonly Func<DateTime> _now;
        /// <summary>
        /// Guards all state below; SizeLocked, PruneLocked, Serialize and Count assume the caller
        /// already holds it.
        /// </summary>
        private readonly object _lk = new object();

        /// <summary>
        /// Keyed by unit id, so at most one revision per id is pending.
        /// </summary>
        private readonly Dictionary<string, UnitItem> _units = new Dictionary<string, UnitItem>(StringComparer.Ordinal);
        /// <summary>
        /// Arrival order with no duplicate check; size trimming and batching both walk this order.
        /// </summary>
        private readonly List<BucketItem> _buckets = new List<BucketItem>();
        private readonly List<SampleItem> _samples = new List<SampleItem>();
        /// <summary>
        /// Unit ids answered ACCEPTED or ALREADY_APPLIED, with the answer time; this lets a bucket
        /// be batched after its unit has left _units.
        /// </summary>
        private readonly Dictionary<string, DateTime> _known = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// The latest capability document; _capAcked refers to this exact text.
        /// </summary>
        private string _cap;
        private bool _capAcked;
        /// <summary>
        /// Cleared by SaveIfDirty before it writes, and left false by Clear.
        /// </summary>
        private bool _dirty;

        // LOCAL counters (never wire fields): rejected units, rejected buckets, rejected samples,
        // of them quarantined by limits, the stale/invalid drops, and the code histogram.
        private int _rejectedUnits, _rejectedBuckets, _rejectedSamples, _droppedForLimits, _stale, _invalid;
        /// <summary>
        /// Keys are normalised by Count, so it stays limited to codes of 64 characters or fewer
        /// plus REJECTED.
        /// </summary>
        private readonly Dictionary<string, int> _rejectedCodes = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// The store may be null, in which case Load does nothing and SaveIfDirty returns false
        /// whenever there is something to save.
        /// </summary>
        public WorkloadQueue(IWorkloadQueueStore store, Func<DateTime> now)
        { _store = store; _now = now ?? (() => DateTime.UtcNow); }

        public int PendingUnits { get { lock (_lk) return _units.Count; } }
        public int PendingBuckets { get { lock (_lk) return _buckets.Count; } }
        public int PendingSamples { get { lock (_lk) return _samples.Count; } }
        /// <summary>
        /// True only when a document exists and no final answer for that text has arrived.
        /// </summary>
        public bool CapabilityPending { get { lock (_lk) return _cap != null && !_capAcked; } }
        public int RejectedUnits { get { lock (_lk) return _rejectedUnits; } }
        public int RejectedBuckets { get { lock (_lk) return _rejectedBuckets; } }
        public int RejectedSamples { get { lock (_lk) return _rejectedSamples; } }
        public int DroppedForLimits { get { lock (_lk) return _droppedForLimits; } }
        public int StaleOrInvalid { get { lock (_lk) return _stale + _invalid; } }

        /// <summary>
        /// Returns a copy, so callers can enumerate it without holding the lock.
        /// </summary>
        public Dictionary<string, int> RejectedCodes
        { get { lock (_lk) return new Dictionary<string, int>(_rejectedCodes); } }

        /// <summary>Nothing at all pending.</summary>
        public bool IsEmpty
        { get { lock (_lk) return _units.Count == 0 && _buckets.Count == 0 && _samples.Count == 0
                                       && (_cap == null || _capAcked); } }

        /// <summary>
        /// Returns the queued object itself, not a copy, or null when the id is not queued.
        /// </summary>
        public UnitItem PendingOf(string id)
        { lock (_lk) return _units.TryGetValue(id, out var u) ? u : null; }

        private void Count(string code)
        {
            // Empty codes and codes longer than 64 characters are all counted under REJECTED; a
            // 100-character code, for example, adds one to REJECTED.
            string key = string.IsNullOrEmpty(code) || code.Length > 64 ? "REJECTED" : code;
            _rejectedCodes.TryGetValue(key, out int c);
            _rejectedCodes[key] = c + 1;
        }

        public void Add(IEnumerable<WoOut> outs)
        {
            if (outs == null) return;
            lock (_lk)
            {
                var now = _now();
                // A unit replaces the queued entry only when its Seq is strictly higher, and it
                // keeps the first entry's CreatedUtc; so revision 2, added 23 hours after revision
                // 1, still expires one hour later.
                foreach (var o in outs)
                {
                    // Null entries and entries without Json are skipped without any count.
                    if (o == null || string.IsNullOrEmpty(o.Json)) continue;
                    // Every bucket is appended, even an identical one.
                    if (o.IsBucket)
                    { _buckets.Add(new BucketItem { Site = o.Site, Id = o.UnitId, Index = o.BucketIndex, Json = o.Json, CreatedUtc = now }); _dirty = true; continue; }
                    // A committing submission and its closing report are two different bytes
                    // under the one id; the later revision replaces the queued one.
                    if (!_units.TryGetValue(o.UnitId, out var cur) || cur.Seq < o.Seq)
                    { _units[o.UnitId] = new UnitItem { Site = o.Site, Id = o.UnitId, Kind = o.Kind, Seq = o.Seq, Json = o.Json, CreatedUtc = cur?.CreatedUtc ?? now }; _dirty = true; }
                }
                // Trimming runs once after the whole input is in, so items dropped here count into
                // DroppedForLimits.
                PruneLocked(now);
            }
        }

        public void AddSample(string capturedAt, string json)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(capturedAt)) return;
            lock (_lk)
            {
                // A second sample with the same CapturedAt is ignored even when its Json differs.
                foreach (var s in _samples) if (s.CapturedAt == capturedAt) return;
                _samples.Add(new SampleItem { CapturedAt = capturedAt, Json = json, CreatedUtc = _now() });
                _dirty = true;
                PruneLocked(_now());
            }
        }

        public void SetCapability(string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            // Setting the same text again keeps its acknowledged state; new text is pending until
            // CapacityAnswered settles it.
            lock (_lk) { if (json == _cap) return; _cap = json; _capAcked = false; _dirty = true; }
        }

        private void PruneLocked(DateTime now)
        {
            // Counts units, buckets and samples only, so DroppedForLimits includes age and size
            // removals but not expired _known entries.
            int before = _units.Count + _buckets.Count + _samples.Count;
            var old = new List<string>();
            // The comparison is strict, so an item exactly 24 hours old survives this pass; a
            // loaded item without a time has DateTime.MinValue and goes at once.
            foreach (var kv in _units) if (now - kv.Value.CreatedUtc > MaxAge) old.Add(kv.Key);
            foreach (string id in old) _units.Remove(id);
            _buckets.RemoveAll(b => now - b.CreatedUtc > MaxAge);
            _samples.RemoveAll(s => now - s.CreatedUtc > MaxAge);
            var knownOld = new List<string>();
            // Once an id expires here, a bucket whose unit is no longer queued can't be batched,
            // because TakeReport requires the unit or a _known entry.
            foreach (var kv in _known) if (now - kv.Value > MaxAge) knownOld.Add(kv.Key);
            foreach (string id in knownOld) _known.Remove(id);

            // The size includes the capability document, which trimming never removes.
            long size = SizeLocked();
            // Samples go first, then buckets, each list from its front (earliest added); each
            // removal subtracts its own estimate instead of recounting.
            while (size > MaxBytes && _samples.Count > 0) { size -= Bytes(_samples[0].Json); _samples.RemoveAt(0); }
            while (size > MaxBytes && _buckets.Count > 0) { size -= Bytes(_buckets[0].Json); _buckets.RemoveAt(0); }
            // Final units come off last; among equals the oldest goes first.
            while (size > MaxBytes && _units.Count > 0)
            {
                UnitItem drop = null;
                foreach (var u in _units.Values)
                    if (drop == null || (drop.Kind == "FINAL") && !(u.Kind == "FINAL") || (drop.Kind == "FINAL") == (u.Kind == "FINAL") && u.CreatedUtc < drop.CreatedUtc) drop = u;
                size -= Bytes(drop.Json);
                _units.Remove(drop.Id);
            }
            int after = _units.Count + _buckets.Count + _samples.Count;
            if (after < before) { _droppedForLimits += before - after; _dirty = true; }
        }

        /// <summary>
        /// Estimate per item: UTF-8 byte length plus a fixed 64, so a 100-character ASCII string
        /// counts 164 and null counts 0.
        /// </summary>
        private static long Bytes(string s) => s == null ? 0 : Encoding.UTF8.GetByteCount(s) + 64;

        private long SizeLocked()
        {
            long n = 0;
            foreach (var u in _units.Values) n += Bytes(u.Json);
            foreach (var b in _buckets) n += Bytes(b.Json);
            foreach (var s in _samples) n += Bytes(s.Json);
            if (_cap != null) n += Bytes(_cap);
            return n;
        }

        /// <summary>
        /// The same instance must be passed back to ReportAnswered or ReportRefused, which match
        /// items by id, Seq and reference.
        /// </summary>
        public sealed class ReportBatch
        {
            public string Site;
            public readonly List<UnitItem> Units = new List<UnitItem>();
            public readonly List<BucketItem> Buckets = new List<BucketItem>();
        }

        /// <summary>
        /// Leaves every item queued and returns null when nothing can be sent; only answers remove
        /// items.
        /// </summary>
        public ReportBatch TakeReport(int maxUnits, int maxBuckets, int maxBytes)
        {
            lock (_lk)
            {
                // The oldest site wins the batch; never mix two in one batch.
                string site = null;
                DateTime oldest = DateTime.MaxValue;
                // The site is that of the oldest queued unit; buckets choose the site only when no
                // units are queued, and then only buckets whose id is in _known.
                foreach (var u in _units.Values) if (u.CreatedUtc < oldest) { oldest = u.CreatedUtc; site = u.Site; }
                if (site == null)
                    foreach (var b in _buckets) if (_known.ContainsKey(b.Id) && b.CreatedUtc < oldest) { oldest = b.CreatedUtc; site = b.Site; }
                if (site == null) return null;

                var batch = new ReportBatch { Site = site };
                // The byte count starts at 512 before any item is added.
                long bytes = 512;
                var ids = new HashSet<string>(StringComparer.Ordinal);
                var sorted = new List<UnitItem>();
                foreach (var u in _units.Values) if (u.Site == site) sorted.Add(u);
                // Units go oldest first by CreatedUtc.
                sorted.Sort((x, y) => x.CreatedUtc.CompareTo(y.CreatedUtc));
                foreach (var u in sorted)
                {
                    if (batch.Units.Count >= maxUnits) break;
                    long sz = Bytes(u.Json);
                    // The first unit is always admitted: with maxBytes 1000 and a unit estimated
                    // at 900, 512 + 900 exceeds the limit but the unit is still sent alone.
                    if (bytes + sz > maxBytes && batch.Units.Count > 0) break;
                    batch.Units.Add(u); ids.Add(u.Id); bytes += sz;
                }
                // A bucket with no unit AND no known answer cannot open the pair yet.
                foreach (var b in _buckets)
                {
                    if (batch.Buckets.Count >= maxBuckets) break;
                    if (b.Site != site) continue;
                    // A bucket is eligible only if its unit is in this batch or already settled in
                    // _known.
                    if (!ids.Contains(b.Id) && !_known.ContainsKey(b.Id)) continue;
                    long sz = Bytes(b.Json);
                    // Unlike units, buckets have no first-item exception, and the first that
                    // doesn't fit ends the loop.
                    if (bytes + sz > maxBytes) break;
                    batch.Buckets.Add(b); bytes += sz;
                }
                return batch.Units.Count == 0 && batch.Buckets.Count == 0 ? null : batch;
            }
        }

        /// <summary>
        /// outcomes maps a unit id to (Seq, (outcome, code)), and bucketRejected maps a bucket's
        /// index in batch.Buckets to its error code.
        /// </summary>
        public void ReportAnswered(ReportBatch batch, Dictionary<string, KeyValuePair<int, KeyValuePair<string, string>>> outcomes,
                                   Dictionary<int, string> bucketRejected)
        {
            if (batch == null) return;
            lock (_lk)
            {
                var now = _now();
                var rejectedIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var u in batch.Units)
                {
                    // A missing answer, or an answer for a different Seq, leaves the unit queued
                    // for a later batch.
                    if (outcomes == null || !outcomes.TryGetValue(u.Id, out var oc) || oc.Key != u.Seq) continue;
                    string outcome = oc.Value.Key;
                    // Only the revision we sent may be forgotten.
                    bool same = _units.TryGetValue(u.Id, out var cur) && cur.Seq == u.Seq;
                    if (outcome == "ACCEPTED" || outcome == "ALREADY_APPLIED")
                    { _known[u.Id] = now; if (same) _units.Remove(u.Id); }
                    else if (outcome == "STALE_REPORT") { _stale++; if (same) _units.Remove(u.Id); }
                    else if (outcome == "INVALID_TRANSITION") { _invalid++; if (same) _units.Remove(u.Id); }
                    else if (outcome == "REJECTED")
                    { _rejectedUnits++; Count(oc.Value.Value); rejectedIds.Add(u.Id); if (same) _units.Remove(u.Id); }
                    else continue;
                    // Reached only for the four known outcomes; any other string leaves the unit
                    // queued.
                    _dirty = true;
                }
                for (int i = 0; i < batch.Buckets.Count; i++)
                {
                    var b = batch.Buckets[i];
                    string rc = null;
                    // A bucket with no entry here counts as settled and is removed without being
                    // counted.
                    bool had = bucketRejected != null && bucketRejected.TryGetValue(i, out rc);
                    // An ORPHAN bucket whose unit is still queued and was not REJECTED stays for
                    // the next batch; every other answered bucket is dropped.
                    if (had && rc == "ERR_WU_BUCKET_ORPHAN" && !rejectedIds.Contains(b.Id) && _units.ContainsKey(b.Id))
                        continue;
                    if (had) { _rejectedBuckets++; Count(rc); }
                    _buckets.Remove(b); _dirty = true;
                }
                // A rejected unit takes all its queued buckets with it, including ones outside
                // this batch, and these are not added to RejectedBuckets.
                if (rejectedIds.Count > 0) _buckets.RemoveAll(x => rejectedIds.Contains(x.Id));
            }
        }

        // An envelope refused as a whole: every item of the batch still queued is dropped and
        // counted as rejected under the one code.
        public void ReportRefused(ReportBatch batch, string code)
        {
            // Counts only units whose sent revision is still queued, and buckets still present; a
            // newer revision added since stays.
            if (batch == null) return;
            lock (_lk)
            {
                foreach (var u in batch.Units)
                    if (_units.TryGetValue(u.Id, out var cur) && cur.Seq == u.Seq)
                    { _units.Remove(u.Id); _rejectedUnits++; Count(code); }
                foreach (var b in batch.Buckets)
                    if (_buckets.Remove(b)) { _rejectedBuckets++; Count(code); }
                _dirty = true;
            }
        }

        public sealed class CapacityBatch
        {
            public string Capability;
            public readonly List<SampleItem> Samples = new List<SampleItem>();
        }

        /// <summary>
        /// Takes samples in queue order up to maxSamples and adds the capability text only while it
        /// is unacknowledged; nothing is removed here.
        /// </summary>
        public CapacityBatch TakeCapacity(int maxSamples)
        {
            lock (_lk)
            {
                var batch = new CapacityBatch();
                for (int i = 0; i < _samples.Count && batch.Samples.Count < maxSamples; i++)
                    batch.Samples.Add(_samples[i]);
                if (_cap != null && !_capAcked) batch.Capability = _cap;
                return batch.Samples.Count == 0 && batch.Capability == null ? null : batch;
            }
        }

        /// <summary>
        /// sampleResults maps an index in batch.Samples to (status, code); a sample with no entry
        /// or an unknown status stays queued.
        /// </summary>
        public void CapacityAnswered(CapacityBatch batch, Dictionary<int, KeyValuePair<string, string>> sampleResults,
                                     string capabilityResult, string capabilityCode)
        {
            if (batch == null) return;
            lock (_lk)
            {
                for (int i = 0; i < batch.Samples.Count; i++)
                {
                    if (sampleResults == null || !sampleResults.TryGetValue(i, out var r)) continue;
                    if (r.Key == "ACCEPTED" || r.Key == "ALREADY_APPLIED") { }
                    else if (r.Key == "REJECTED") { _rejectedSamples++; Count(r.Value); }
                    else continue;
                    _samples.Remove(batch.Samples[i]); _dirty = true;
                }
                // If SetCapability replaced the text after TakeCapacity, this answer is for the
                // old text, and the new one stays pending.
                if (batch.Capability != null && batch.Capability == _cap && capabilityResult != null)
                {
                    // A rejected capability goes only into the code histogram; no rejected counter
                    // covers it.
                    if (capabilityResult == "REJECTED") Count(capabilityCode);
                    // ACCEPTED and ALREADY_APPLIED both settle the current document; a rejected
                    // one is dropped, not resent.
                    _capAcked = true; _dirty = true;
                }
            }
        }

        /// <summary>Drops everything queued and the stored copy.</summary>
        public void Clear()
        {
            lock (_lk)
            {
                // Counters and the code histogram are kept.
                _units.Clear(); _buckets.Clear(); _samples.Clear(); _known.Clear();
                // With _dirty false, SaveIfDirty writes nothing until the next change.
                _cap = null; _capAcked = false; _dirty = false;
                try { _store?.Delete(); } catch { }
            }
        }

        /// <summary>
        /// Returns true when nothing was dirty, the file was deleted or the save succeeded; returns
        /// false without a store or on failure.
        /// </summary>
        public bool SaveIfDirty()
        {
            byte[] data;
            bool empty;
            lock (_lk)
            {
                if (!_dirty) return true;
                _dirty = false;
                // The same test as IsEmpty; an empty queue deletes the stored file instead of
                // writing one.
                empty = _units.Count == 0 && _buckets.Count == 0 && _samples.Count == 0 && (_cap == null || _capAcked);
                // The bytes are built under the lock, so the store call below runs without holding
                // _lk.
                data = empty ? null : Serialize();
            }
            if (_store == null) return false;
            try
            {
                if (empty || data == null) { _store.Delete(); return true; }
                return _store.Save(data);
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes format version 1 with short keys; the counters and histogram are not written, so
        /// they start at zero after Load.
        /// </summary>
        private byte[] Serialize()
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                w.WriteNumber("v", 1);
                w.WriteStartArray("units");
                foreach (var u in _units.Values)
                {
                    w.WriteStartObject();
                    w.WriteString("site", u.Site); w.WriteString("id", u.Id); w.WriteString("kind", u.Kind);
                    // The round-trip "o" format keeps the UTC kind, so T reads the same instant
                    // back.
                    w.WriteNumber("seq", u.Seq); w.WriteString("t", u.CreatedUtc.ToString("o"));
                    w.WriteString("j", u.Json);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteStartArray("buckets");
                foreach (var b in _buckets)
                {
                    w.WriteStartObject();
                    w.WriteString("site", b.Site); w.WriteString("id", b.Id); w.WriteNumber("i", b.Index);
                    w.WriteString("t", b.CreatedUtc.ToString("o")); w.WriteString("j", b.Json);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteStartArray("samples");
                foreach (var s in _samples)
                {
                    w.WriteStartObject();
                    w.WriteString("at", s.CapturedAt); w.WriteString("t", s.CreatedUtc.ToString("o"));
                    w.WriteString("j", s.Json);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteStartArray("known");
                // Persisting _known lets buckets of settled units still be sent after a restart.
                foreach (var kv in _known)
                {
                    w.WriteStartObject();
                    w.WriteString("id", kv.Key); w.WriteString("t", kv.Value.ToString("o"));
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                if (_cap != null) { w.WriteString("cap", _cap); w.WriteBoolean("cap_acked", _capAcked); }
                w.WriteEndObject();
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Merges into any state already queued instead of clearing it first; a loaded unit
        /// replaces a queued one with the same id.
        /// </summary>
        public void Load()
        {
            if (_store == null) return;
            byte[] data;
            // A store error is treated like no file.
            try { data = _store.Load(); } catch { data = null; }
            if (data == null) return;
            lock (_lk)
            {
                try
                {
                    // Any parse or shape error, such as a missing or non-integer seq, jumps to the
                    // catch, which empties the whole queue, earlier state included.
                    using var doc = JsonDocument.Parse(data);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("units", out var units))
                        foreach (var e in units.EnumerateArray())
                        {
                            var u = new UnitItem { Site = S(e, "site"), Id = S(e, "id"), Kind = S(e, "kind"),
                                Seq = e.GetProperty("seq").GetInt32(), Json = S(e, "j"), CreatedUtc = T(e) };
                            // A queue is untrusted disk content: structural validation at load.
                            if (Wo.WorkUnitIdRe.IsMatch(u.Id ?? "") && u.Json != null) _units[u.Id] = u;
                        }
                    if (root.TryGetProperty("buckets", out var buckets))
                        foreach (var e in buckets.EnumerateArray())
                            _buckets.Add(new BucketItem { Site = S(e, "site"), Id = S(e, "id"),
                                Index = e.GetProperty("i").GetInt32(), Json = S(e, "j"), CreatedUtc = T(e) });
                    if (root.TryGetProperty("samples", out var samples))
                        foreach (var e in samples.EnumerateArray())
                            _samples.Add(new SampleItem { CapturedAt = S(e, "at"), Json = S(e, "j"), CreatedUtc = T(e) });
                    if (root.TryGetProperty("known", out var known))
                        foreach (var e in known.EnumerateArray()) _known[S(e, "id")] = T(e);
                    if (root.TryGetProperty("cap", out var cap) && cap.ValueKind == JsonValueKind.String)
                    { _cap = cap.GetString(); _capAcked = root.TryGetProperty("cap_acked", out var ca) && ca.ValueKind == JsonValueKind.True; }
                }
                catch { _units.Clear(); _buckets.Clear(); _samples.Clear(); _known.Clear(); _cap = null; }
                // Age limits apply to the loaded times, so items queued more than 24 hours ago are
                // dropped and counted.
                PruneLocked(_now());
            }
        }

        private static string S(JsonElement x, string n)
            => x.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>
        /// A missing or unparsable time becomes DateTime.MinValue, which PruneLocked treats as
        /// expired.
        /// </summary>
        private static DateTime T(JsonElement x)
        {
            if (!DateTime.TryParse(S(x, "t"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d))
                return DateTime.MinValue;
            return d.ToUniversalTime();
        }
    }
}

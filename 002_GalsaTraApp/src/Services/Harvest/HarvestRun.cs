/*
 * Runs the archiving protocol against a JSON transport. The open call returns the snapshot id and
 * the batch numbers the server already holds. The scanner then streams occurrences, which are
 * grouped into numbered batches of up to 1000, and each batch may lead to chunked uploads of the
 * contents the server lists as needed. Every call goes through Call, which turns replies that are
 * not OK into HarvestServerException and repeats allowed refusals with waits that a stop can
 * interrupt. HarvestResume records confirmed batch digests, so an unchanged batch is not resent,
 * and a shared quota flag stops uploads once the server refuses on quota. The run ends with one or
 * two close calls that carry the totals gathered in Progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalsaTra.App.Services.Harvest;

/// <summary>
/// Drives one harvest against a transport. It opens a snapshot, sends the inventory in
/// batches and uploads in chunks the contents the server asks for. Then it closes the
/// snapshot with the declared totals.
/// 
/// The close is allowed 300000 ms. Every other call is allowed 120000 ms.
/// </summary>
public sealed class HarvestRun
{
    /// <summary>
    /// Counts every occurrence, including directory errors and links. A walk of 2500 entries goes
    /// out as batches 1, 2 and 3 holding 1000, 1000 and 500.
    /// </summary>
    public const int BatchSize = 1000;
    /// <summary>
    /// Passed explicitly to both close calls, since Call otherwise applies 120000 ms.
    /// </summary>
    public const int CloseTimeoutMs = 300_000;

    private readonly IHarvestTransport _t;
    private readonly HarvestScanner _scan;
    private readonly IReadOnlyList<HarvestVolume> _volumes;
    private readonly string _clientVersion;
    /// <summary>
    /// Supplies the wait between repeats. The length of its Waits caps how often a single call is
    /// repeated.
    /// </summary>
    private readonly HarvestRetry _retry;
    /// <summary>
    /// Holds which batch numbers of this snapshot were confirmed, and under which digest. It is
    /// begun after open and cleared after a successful close.
    /// </summary>
    private readonly HarvestResume _resume;
    public HarvestProgress Progress { get; } = new();

    public HarvestRun(IHarvestTransport t, HarvestScanner scan, IReadOnlyList<HarvestVolume> volumes,
                      string clientVersion, HarvestRetry? retry = null,
                      HarvestResume? resume = null)
    {
        // A null client version is sent as an empty string.
        _t = t; _scan = scan; _volumes = volumes; _clientVersion = clientVersion ?? "";
        _retry = retry ?? new HarvestRetry();
        _resume = resume ?? new HarvestResume(null);
    }

    /// <summary>Throws once the scanner reports a stop. Checked before every call and
    /// during every retry wait, so a stop is seen promptly.</summary>
    private void StopIfCancelled()
    {
        if (_scan.Stop()) throw new OperationCanceledException();
    }

    /// <summary>One call. A refusal that the retry policy allows is repeated after a wait,
    /// up to 40 retries per run.</summary>
    private JsonObject Call(JsonObject body, int timeoutMs = 120_000)
    {
        // Serialized once, so every repeat sends the same text.
        string json = body.ToJsonString();
        // The action name is passed to MayRepeat, so whether a refusal is repeated depends on
        // which action was refused.
        Progress.Step = body["action"]?.ToString() ?? "";
        // Counts repeats of this one call and indexes the wait schedule. Separately,
        // Progress.Retries caps the whole run at 40, so later calls get no repeats once that cap
        // is used up.
        int waited = 0;
        while (true)
        {
            StopIfCancelled();
            TimeSpan wait;
            // A refusal the filter rejects, or any other exception, leaves Call at once.
            try { return CallOnce(json, timeoutMs); }
            catch (HarvestServerException e) when (HarvestRetry.MayRepeat(Progress.Step, e)
                                                   && waited < HarvestRetry.Waits.Length
                                                   && Progress.Retries < 40)
            { Progress.Retries++; wait = _retry.WaitFor(waited, e.RetryAfterSeconds); }
            // The wait is taken one second at a time, so a stop is seen while waiting.
            var step = TimeSpan.FromSeconds(1);
            // Example: a 2.5 s wait sleeps 1 s, 1 s and 0.5 s, and then wait is negative and the
            // loop ends. A zero wait sleeps not at all.
            while (wait > TimeSpan.Zero)
            {
                StopIfCancelled();
                _retry.Sleep(wait < step ? wait : step);
                wait -= step;
            }
            waited++;
        }
    }

    private JsonObject CallOnce(string json, int timeoutMs)
    {
        HarvestHttp r = _t.Post(json, timeoutMs);
        JsonObject? o = null;
        // An empty body is read as an empty object. Invalid JSON, or JSON that is not an object,
        // leaves o null and is then treated as a refusal.
        try { o = JsonNode.Parse(string.IsNullOrEmpty(r.Body) ? "{}" : r.Body) as JsonObject; }
        catch { o = null; }
        // A 2xx reply still counts as a refusal unless its JSON carries ok equal to true.
        if (r.Status < 200 || r.Status >= 300 || o is null || o["ok"]?.GetValue<bool>() != true)
        {
            // The code falls back from code to error to the HTTP status. For example, a 503 with
            // an empty body yields HTTP_503.
            string code = o?["code"]?.ToString() ?? o?["error"]?.ToString() ?? ("HTTP_" + r.Status);
            // The server's requested wait is carried inside the body. It is 0 when absent.
            int retryAfter = 0;
            // A retry_after_seconds that is missing or not an integer becomes 0 instead of failing
            // the call.
            try { retryAfter = (o?["data"] as JsonObject)?["retry_after_seconds"]?.GetValue<int>() ?? 0; }
            catch { retryAfter = 0; }
            throw new HarvestServerException(r.Status, code, o?["message"]?.ToString() ?? "")
            { RetryAfterSeconds = retryAfter };
        }
        // A success reply without a data object gives an empty object, so callers' field lookups
        // return null instead of throwing.
        return o["data"] as JsonObject ?? new JsonObject();
    }

    /// <summary>Runs the whole protocol once. Returns the closure's result.</summary>
    public string Execute()
    {
        // Volume roots are anonymized before they are sent; the other fields are sent as the
        // volumes report them.
        var volumesArr = new JsonArray();
        foreach (var v in _volumes)
        {
            volumesArr.Add(new JsonObject
            {
                ["root"] = HarvestScanner.Anonymize(v.Root),
                ["drive_type"] = v.DriveType,
                ["file_system"] = v.FileSystem,
                ["policy"] = v.Policy,
            });
        }
        var open = Call(new JsonObject
        {
            ["action"] = "open",
            ["client_version"] = _clientVersion,
            ["volumes"] = volumesArr,
        });
        // A missing snapshot_id becomes an empty string, and every later call still carries it.
        string snap = open["snapshot_id"]?.ToString() ?? "";
        Progress.SnapshotId = snap;
        Progress.Phase = "scanning";
        // Sequence numbers the server already holds for this snapshot.
        var held = new HashSet<int>();
        // Entries that do not parse as integers are ignored.
        if (open["batches"] is JsonArray ba)
            foreach (JsonNode? n in ba)
                if (int.TryParse(n?.ToString(), out int k)) held.Add(k);
        // Must precede any batch, because SendBatchCore asks _resume whether a number was already
        // confirmed.
        _resume.Begin(snap, held);

        // Every occurrence's line digest, in walk order, feeds the manifest hash sent with close.
        var lines = new List<string>();
        var batch = new List<HarvestOccurrence>();
        // Flush pre-increments seq, so numbering starts at 1, and a batch whose send throws still
        // uses up its number.
        int seq = 0;
        // Set by SendBatchCore once an upload is refused with ERR_QUOTA, and shared by reference
        // across all later batches.
        bool quota = false;

        void Flush()
        {
            // An empty batch is not sent, so a walk with no entries sends no inventory from Flush.
            if (batch.Count == 0) return;
            int number = ++seq;
            SendBatch(snap, number, batch, ref quota);
            // Reached only when SendBatch returns. After a throw the items stay in batch, and the
            // finally below deletes their spools again.
            batch.Clear();
            Progress.Batches = seq;
        }

        try
        {
            // The callback runs for each entry in walk order and may send a batch midway, so stop
            // checks and retries happen during the walk.
            _scan.Scan(occ =>
            {
                lines.Add(occ.LineDigest);
                // Directory errors and links are counted apart from Occurrences and ByState, yet
                // they still travel in batches and in the manifest.
                if (occ.Kind == HarvestStates.KindDirError)
                {
                    Progress.DirErrors++;
                    if (occ.Error == HarvestPolicy.MacPrivacyProtected)
                        Progress.PrivacyNotOpened++;
                }
                else if (occ.Kind == HarvestStates.KindLink) Progress.LinksNotFollowed++;
                else { Progress.Occurrences++; Progress.ByState[occ.State]++; }
                batch.Add(occ);
                if (batch.Count >= BatchSize) Flush();
            }, _volumes);
            // A stop seen during the walk throws here, before the final partial batch is sent.
            StopIfCancelled();
            // Sends the remaining 1 to 999 entries, or nothing when the count was a multiple of
            // 1000.
            Flush();
            // Held numbers beyond this run's batches are emptied with empty batches, in order.
            foreach (int n in held.Where(x => x > seq).OrderBy(x => x))
            {
                // Example: with held numbers 1 to 5 and three batches sent now, 4 and then 5 go
                // out empty. Each one's confirmation is forgotten first.
                _resume.Forget(n);
                Call(new JsonObject { ["action"] = "inventory", ["snapshot_id"] = snap,
                                      ["seq"] = n, ["items"] = new JsonArray() });
                Progress.BatchesEmptied++;
            }
            Progress.FilesDiscovered = _scan.FilesDiscovered;
            Progress.FilesSilentlySkipped = _scan.FilesSilentlySkipped;
            // Copies each of the eight terms by name into Progress, and the close builds its terms
            // object from there.
            foreach (string t in HarvestTerms.All) Progress.Terms[t] = _scan.Terms[t];
            foreach (var v in _scan.VolumesUnavailable)
            {
                // TryGetValue leaves n at 0 for a drive type not seen yet, so the first one stores
                // 1.
                Progress.VolumesUnavailableByType.TryGetValue(v.DriveType, out int n);
                Progress.VolumesUnavailableByType[v.DriveType] = n + 1;
            }
        }
        finally
        {
            // Deletes the spools of occurrences still waiting in an unsent batch when the walk
            // stops or fails.
            foreach (var o in batch) Delete(o.SpoolPath);
        }

        Progress.Phase = "closing";
        var byState = new JsonObject();
        // Every state in HarvestStates.All is declared, including those at zero.
        foreach (string s in HarvestStates.All) byState[s] = Progress.ByState[s];
        var unavail = new JsonArray();
        foreach (var kv in Progress.VolumesUnavailableByType)
            unavail.Add(new JsonObject { ["drive_type"] = kv.Key, ["count"] = kv.Value });
        var terms = new JsonObject();
        foreach (string t in HarvestTerms.All) terms[t] = Progress.Terms[t];
        // Occurrences fills both occurrences and files_classified_later. The equation pairs the
        // discovered count with the per-term counts.
        var declared = new JsonObject
        {
            ["occurrences"] = Progress.Occurrences,
            ["dir_errors"] = Progress.DirErrors,
            ["links_not_followed"] = Progress.LinksNotFollowed,
            ["by_state"] = byState,
            // Final at once when the upload quota was exhausted.
            ["final"] = quota,
            ["harvest_exclusions"] = new JsonArray(HarvestPolicy.HARVEST_EXCLUSIONS.Select(x => (JsonNode)x).ToArray()),
            ["files_discovered"] = Progress.FilesDiscovered,
            ["files_classified_later"] = Progress.Occurrences,
            ["files_silently_skipped"] = Progress.FilesSilentlySkipped,
            ["equation"] = new JsonObject
            {
                ["discovered"] = Progress.FilesDiscovered,
                ["terms"] = terms,
            },
            ["volumes_unavailable"] = Progress.VolumesUnavailable,
            ["volumes_unavailable_by_type"] = unavail,
        };
        // The manifest hash covers every line digest in walk order, directory errors and links
        // included.
        var r = Call(new JsonObject
        {
            ["action"] = "close",
            ["snapshot_id"] = snap,
            ["declared"] = declared,
            ["manifest_sha256"] = HarvestScanner.ManifestHash(lines),
        }, CloseTimeoutMs);
        // A missing result becomes empty. That is not COMPLETE, so the second close below follows
        // unless the quota was hit.
        Progress.Result = r["result"]?.ToString() ?? "";
        // Problems come from the first close only; the second close does not update them.
        if (r["problems"] is JsonArray pr)
            Progress.Problem = string.Join(",", pr.Select(x => x?.ToString()));
        else
            Progress.Problem = "";

        // A close that did not come out COMPLETE is repeated once, declared final.
        if (Progress.Result != "COMPLETE" && !quota)
        {
            // Sends a copy of the declared object (the first request still holds it), so the second
            // close sends identical totals with final set to true.
            declared["final"] = true;
            var r2 = Call(new JsonObject
            {
                ["action"] = "close",
                ["snapshot_id"] = snap,
                ["declared"] = declared.DeepClone(),
                ["manifest_sha256"] = HarvestScanner.ManifestHash(lines),
            }, CloseTimeoutMs);
            // If the second reply has no result, the first one stands.
            Progress.Result = r2["result"]?.ToString() ?? Progress.Result;
        }

        // Reached only when every call succeeded; an exception anywhere leaves the resume record
        // uncleared.
        _resume.Clear();
        Progress.Phase = "done";
        return Progress.Result;
    }

    /// <summary>
    /// Sends one batch. Whatever happens on the way, every spool file the batch still
    /// names is deleted afterwards.
    /// </summary>
    private void SendBatch(string snap, int seq, List<HarvestOccurrence> items, ref bool quota)
    {
        // SendBatchCore deletes spools as it goes. This pass catches any it had not reached when
        // it skipped, returned or threw.
        try { SendBatchCore(snap, seq, items, ref quota); }
        finally { foreach (var it in items) Delete(it.SpoolPath); }
    }

    private void SendBatchCore(string snap, int seq, List<HarvestOccurrence> items, ref bool quota)
    {
        // Items are serialized in batch order, with their fields added by fixed rules, so the same
        // occurrences give the same text and the same digest.
        var itemsJson = new JsonArray();
        foreach (var it in items)
        {
            var o = new JsonObject { ["kind"] = it.Kind, ["path"] = it.Path };
            // Only files carry state, size, times, attributes, id and hints. Directory errors and
            // links send kind, path and any error.
            if (it.Kind == HarvestStates.KindFile)
            {
                o["state"] = it.State;
                o["size"] = it.Size;
                if (!string.IsNullOrEmpty(it.Sha256)) o["sha256"] = it.Sha256;
                // Times are written to whole seconds in the invariant culture, so neither the text
                // nor the batch digest depends on the machine's locale.
                if (it.MtimeUtc is DateTime m) o["mtime_utc"] = m.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
                if (it.CtimeUtc is DateTime c) o["ctime_utc"] = c.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
                o["attrs"] = it.Attributes;
                if (!string.IsNullOrEmpty(it.FileId)) o["file_id"] = it.FileId;
                if (it.ProjectHints is { Count: > 0 })
                    o["project_hints"] = new JsonArray(it.ProjectHints.Select(h =>
                        (JsonNode)new JsonObject { ["site"] = h.Site, ["reason"] = h.Reason }).ToArray());
            }
            if (!string.IsNullOrEmpty(it.Error)) o["error"] = it.Error;
            itemsJson.Add(o);
        }
        // The digest covers the exact items JSON, so any change to a field, hints included, makes
        // the batch count as changed.
        string digest = HarvestResume.Digest(itemsJson.ToJsonString());

        // Skips a batch confirmed under the same number and digest. Its spools are still deleted
        // by SendBatch.
        if (_resume.Confirmed(seq, digest))
        {
            // Already confirmed with identical content: nothing to send.
            Progress.BatchesSkipped++;
            return;
        }
        // Forgetting before the send means a failure partway through leaves no stale confirmation
        // behind.
        _resume.Forget(seq);                       // changed since: sent afresh
        // Cleared when any requested object could not be stored, and then the batch is not
        // recorded as confirmed.
        bool confirmed = true;

        var r = Call(new JsonObject
        {
            ["action"] = "inventory",
            ["snapshot_id"] = snap,
            ["seq"] = seq,
            ["items"] = itemsJson,
        });
        // Ordinal comparison: item hashes must match the need list exactly, including letter case.
        var needed = new HashSet<string>(StringComparer.Ordinal);
        if (r["need"] is JsonArray need)
            foreach (JsonNode? n in need)
            {
                // Entries that are not objects, or that lack a non-empty sha256, are ignored.
                var sha = (n as JsonObject)?["sha256"]?.ToString();
                if (!string.IsNullOrEmpty(sha)) needed.Add(sha!);
            }

        // One upload per distinct hash: identical content across the batch is one object.
        var pending = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var it in items)
        {
            // An item without a spool file has nothing to upload, even when the server needs its
            // hash.
            if (it.SpoolPath is null) continue;
            // Keeps the first spool for each needed hash and deletes duplicates and unneeded
            // spools at once. Example: three items sharing a needed hash give one upload and two
            // deletions.
            if (needed.Contains(it.Sha256) && !pending.ContainsKey(it.Sha256)) pending[it.Sha256] = it.SpoolPath;
            else Delete(it.SpoolPath);
        }
        foreach (var kv in pending)
        {
            // Once any upload has hit the quota, in this batch or an earlier one, the remaining
            // spools are deleted unsent.
            if (quota) { Delete(kv.Value); continue; }
            // A false return, meaning neither COMPLETE nor ALREADY_PRESENT after two attempts,
            // leaves the batch unconfirmed while the other objects continue.
            try { if (Upload(kv.Key, kv.Value)) Progress.UploadedObjects++; else confirmed = false; }
            catch (HarvestServerException e) when (e.Code == "ERR_QUOTA") { quota = true; }
            Delete(kv.Value);
        }
        // Confirmed only once every object the server asked for has been stored.
        if (confirmed && !quota) _resume.Confirm(seq, digest);
    }

    /// <returns><c>true</c> when the object is, as far as we know, in store.</returns>
    private bool Upload(string sha, string spool)
    {
        const int chunk = HarvestStates.ChunkBytes;
        // Size is measured once before reading. The chunk count and every chunk's size field use
        // that value.
        long size = new FileInfo(spool).Length;
        // Ceiling division with at least one chunk: 0 bytes gives one empty chunk, and 10 MiB in 4
        // MiB chunks gives chunks of 4, 4 and 2 MiB.
        int count = (int)Math.Max(1, (size + chunk - 1) / chunk);

        // One retry when the server reports a hash mismatch.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // Each attempt reopens the file, so a retry after HASH_MISMATCH starts again from
            // chunk 0.
            using var fs = new FileStream(spool, FileMode.Open, FileAccess.Read, FileShare.Read);
            var buf = new byte[chunk];
            string code = "";
            for (int i = 0; i < count; i++)
            {
                // The bytes expected for chunk i. For the last chunk of a 10 MiB object this is 10
                // minus 8, which is 2 MiB.
                int want = (int)Math.Min(chunk, size - (long)i * chunk);
                int got = 0;
                // Read may return fewer bytes than asked for, so it loops. A read of 0 stops
                // early, and the chunk is sent with what was read.
                while (got < want)
                {
                    int read = fs.Read(buf, got, want - got);
                    if (read <= 0) break;
                    got += read;
                }
                // Copied to an array of exact length, so the chunk hash and the base64 cover only
                // the bytes that were read.
                var part = new byte[got];
                Array.Copy(buf, part, got);
                string ch;
                using (var s = System.Security.Cryptography.SHA256.Create()) ch = HarvestScanner.Hex(s.ComputeHash(part));

                var r = Call(new JsonObject
                {
                    ["action"] = "chunk",
                    ["sha256"] = sha,
                    ["size"] = size,
                    ["chunk_index"] = i,
                    ["chunk_count"] = count,
                    ["chunk_sha256"] = ch,
                    ["data_b64"] = Convert.ToBase64String(part),
                });
                // Only the status of the last chunk's reply decides success below.
                code = r["status"]?.ToString() ?? "";
                // ALREADY_PRESENT on any chunk ends the upload as stored, without sending the
                // rest.
                if (code == "ALREADY_PRESENT") return true;
                // HASH_MISMATCH abandons this attempt; after the second attempt Upload returns
                // false.
                if (code == "HASH_MISMATCH") break;
                // Counts bytes per accepted chunk, so a repeated attempt adds its bytes again.
                Progress.UploadedBytes += got;
            }
            // Any final status other than COMPLETE leads to the next attempt, or to false after
            // the second.
            if (code == "COMPLETE") return true;
        }
        return false;
    }

    /// <summary>
    /// A null path is ignored and any delete failure is swallowed, so the repeated deletes in
    /// SendBatch and Execute cannot interrupt a run.
    /// </summary>
    private static void Delete(string? p) { try { if (p is not null) System.IO.File.Delete(p); } catch { } }
}

/// <summary>
/// A refusal from the server, with the code it was refused under.
/// </summary>
public sealed class HarvestServerException : Exception
{
    /// <summary>
    /// IsSuspended compares Code with this value exactly.
    /// </summary>
    public const string Suspended = "ERR_HARVEST_SUSPENDED";

    /// <summary>
    /// HTTP status of the reply. A 2xx here means the body refused or could not be read.
    /// </summary>
    public int Status { get; }
    public string Code { get; }

    /// <summary>How long the server asked to wait, in seconds, taken from inside the reply.
    /// <c>0</c> when it did not say.</summary>
    public int RetryAfterSeconds { get; set; }

    public bool IsSuspended => Code == Suspended;

    /// <summary>
    /// The message joins code and text; for example, ERR_QUOTA with an empty message gives
    /// "ERR_QUOTA: ".
    /// </summary>
    public HarvestServerException(int status, string code, string message)
        : base(code + ": " + message) { Status = status; Code = code; }
}

/*
 * Single entry point for galsatra: links. Deliver applies a prefix-and-length gate, then either
 * hands the URL to the registered sink or, before a sink exists, queues up to QueueCap entries.
 * SetSink installs the sink and drains the queue in arrival order. All shared state sits behind
 * one lock, while sink calls and logging of delivered links run outside it. Counters expose
 * delivered, dropped and queued totals.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra.App.Shell;

/// <summary>THE ONE galsatra:// ENTRY. Every delivery calls <see cref="Deliver"/>; the gate
/// here is routing-only, the sink the shell registered vets and acts.
///
/// Delivery before the shell hosts (<see cref="SetSink"/> not called yet) QUEUES — a
/// relaunch may hand over the URL before the window exists; dropped-on-boot would lose exactly
/// that path. The queue is CAPPED (floods are bounded).</summary>
public static class AppLinkEntry
{
    /// <summary>
    /// Matched case-insensitively with a colon appended, so "GALSATRA:x" passes. Because
    /// Scheme.Length + 1 is 9, a bare "galsatra:" fails the longer-than check.
    /// </summary>
    public const string Scheme = "galsatra";
    /// <summary>
    /// Compared against the untrimmed length, so surrounding whitespace counts toward the limit.
    /// </summary>
    public const int MaxUrl = 2048;   // longest URL accepted
    /// <summary>
    /// With eight links already waiting, the ninth pre-sink delivery is dropped and counted.
    /// </summary>
    public const int QueueCap = 8;    // pre-sink queue bound

    /// <summary>The sink the shell registered (<see cref="SetSink"/>): takes the PROTOCOL
    /// PAYLOAD only ("galsatra://signin?t=…"). Null until the shell hosts.</summary>
    private static Action<string> _sink;
    /// <summary>
    /// Guards the sink, the queue and both counters together.
    /// </summary>
    private static readonly object _lk = new();
    /// <summary>
    /// Each entry pairs the URL (key) with its origin tag (value), so the drain can log the origin.
    /// </summary>
    private static readonly Queue<KeyValuePair<string, string>> _queue = new();
    private static int _delivered, _dropped;         // observable counters (tests)

    public static int Queued { get { lock (_lk) return _queue.Count; } }
    public static int Delivered { get { lock (_lk) return _delivered; } }
    public static int Dropped { get { lock (_lk) return _dropped; } }
    public static bool HasSink { get { lock (_lk) return _sink is not null; } }

    /// <summary>Prefix check ONLY (routing) — protocol validity + claim vetting is the
    /// sink's. Over-long/foreign/empty-after-scheme → false (dropped on the floor; the
    /// sender never learns why).</summary>
    public static bool IsGalsaTraLink(string url) =>
        !string.IsNullOrEmpty(url)
        && url.Length <= MaxUrl
        && url.Trim() is var trimmed
        && trimmed.Length > Scheme.Length + 1
        && trimmed.StartsWith(Scheme + ":", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Deliver one URL (OS launch or entry RPC). Routing-only gate here; the
    /// sink (shell host) vets and acts. <paramref name="origin"/> is a short caller tag for
    /// the log line (process | assistant | os) — logged VERBATIM later, so callers pass
    /// literals.</summary>
    public static bool Deliver(string url, string origin)
    {
        // The sink is copied under the lock and invoked after it is released, so a slow sink does
        // not block other threads' deliveries.
        Action<string> sink;
        lock (_lk)
        {
            // url may be null here, hence the null-coalesced length in the log line.
            if (!IsGalsaTraLink(url)) { _dropped++; Log($"APP_LINK_DROPPED from={Safe(origin)} len={(url ?? "").Length}"); return false; }
            sink = _sink;
            if (sink is null)
            {
                if (_queue.Count >= QueueCap) { _dropped++; Log($"APP_LINK_DROPPED from={Safe(origin)} queue full"); return false; }
                _queue.Enqueue(new KeyValuePair<string, string>(url, origin));
                // Returns true for a queued link just as for a delivered one; callers cannot tell
                // the two apart.
                Log($"APP_LINK_QUEUED from={Safe(origin)} len={url.Length}");
                return true;
            }
            // Counted before the sink runs, so a throwing sink still counts as delivered.
            _delivered++;
        }
        Log($"APP_LINK from={Safe(origin)} len={url.Length}");   // length only — SECRET-HANDLING: never the query
        try { sink(url); } catch { /* a malformed payload must never tear the sender's pipe down */ }
        return true;
    }
    /// <summary>The shell registers its handler once it is up and hosting;
    /// everything that arrived before is delivered NOW, in order. Clearing with null re-arms
    /// queueing (test isolation).</summary>
    public static void SetSink(Action<string> sink)
    {
        List<KeyValuePair<string, string>> pending;
        // A null sink returns early without touching the queue, so anything already queued waits
        // for the next non-null sink. Otherwise the queue is copied and cleared, and the delivered
        // count rises by the batch size, all under the lock.
        lock (_lk) { _sink = sink; if (sink is null) return; pending = new(_queue); _queue.Clear(); _delivered += pending.Count; }
        // Delivered outside the lock in queue order; each sink exception is swallowed so one bad
        // entry does not stop the rest.
        foreach (var e in pending) { Log($"APP_LINK from={Safe(e.Value)} len={e.Key.Length} (queued)"); try { sink(e.Key); } catch { } }
    }

    internal static void ResetForTests() { lock (_lk) { _queue.Clear(); _sink = null; _delivered = _dropped = 0; } }

    /// <summary>
    /// Null or empty becomes "?"; longer tags are cut to their first 32 characters.
    /// </summary>
    private static string Safe(string origin) => string.IsNullOrEmpty(origin) ? "?" : (origin.Length <= 32 ? origin : origin.Substring(0, 32));
    private static void Log(string s) { try { FO.Log(s); } catch { } }
}

/*
 * Checks one file's timeline events in two ways. The first is whether each of four required
 * statuses appears at least once; the second is whether the non-empty timestamps never go
 * backwards in the order given. DiagnoseGaps repeats the status scan and names each missing
 * status, for logging next to IsChainComplete. The methods are independent and keep no state, and
 * grouping events by path is left to the caller.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// v13.2.1: Validazione semantica di una chain di TimelineEvent per
    /// confermare completezza + ordering.
    ///
    /// Chain canonica per un file:
    ///   detected → queued → uploading → uploaded → verified
    ///
    /// Cosa fa il validatore:
    ///   1. <see cref="IsChainComplete"/> — verifica che tutti i 4 stati
    ///      core (detected/queued/uploaded/verified) siano presenti
    ///      per il path. "uploading" è opzionale (transient).
    ///   2. <see cref="IsChainOrdered"/> — verifica che gli stati siano
    ///      in ordine cronologico (no chain "queued" prima di "detected").
    /// </summary>
    public static class TimelineValidator
    {
        /// <summary>
        /// Verifica che la chain abbia tutti gli stati core: detected,
        /// queued, uploaded, verified.
        /// </summary>
        public static bool IsChainComplete(IEnumerable<FileTimelineStore.TimelineEvent> eventsForPath)
        {
            // A null input counts as incomplete. An empty input also returns false, because no
            // flag gets set.
            if (eventsForPath == null) return false;
            bool hasDetected  = false;
            bool hasQueued    = false;
            bool hasUploaded  = false;
            bool hasVerified  = false;
            foreach (FileTimelineStore.TimelineEvent ev in eventsForPath)
            {
                if (ev == null) continue;
                // Statuses must match exactly, including case. Any other value, such as
                // "uploading" or null, sets nothing. Order and repeats make no difference here.
                switch (ev.Status)
                {
                    case "detected":  hasDetected = true; break;
                    case "queued":    hasQueued   = true; break;
                    case "uploaded":  hasUploaded = true; break;
                    case "verified":  hasVerified = true; break;
                }
            }
            return hasDetected && hasQueued && hasUploaded && hasVerified;
        }

        /// <summary>
        /// Verifica che la chain sia cronologicamente ordinata: ogni
        /// evento successivo deve avere DetectedUtc >= il precedente.
        /// </summary>
        public static bool IsChainOrdered(IEnumerable<FileTimelineStore.TimelineEvent> eventsForPath)
        {
            // Null or empty input counts as ordered, unlike IsChainComplete, where null fails.
            if (eventsForPath == null) return true;
            DateTime last = DateTime.MinValue;
            foreach (FileTimelineStore.TimelineEvent ev in eventsForPath)
            {
                if (ev == null) continue;
                DateTime t = ev.DetectedUtc;
                // Events without a timestamp neither fail the check nor move the baseline. For
                // 10:00, none, 09:59, the last event is still compared with 10:00, so the check
                // fails. Equal timestamps pass, and statuses play no part.
                if (t == DateTime.MinValue) continue;  // skip events senza timestamp
                if (t < last) return false;             // ordering violato
                last = t;
            }
            return true;
        }

        /// <summary>
        /// Diagnostica human-readable: lista gap trovati (stati mancanti).
        /// Utile per log diagnostici.
        /// </summary>
        public static List<string> DiagnoseGaps(IEnumerable<FileTimelineStore.TimelineEvent> eventsForPath)
        {
            List<string> gaps = new List<string>();
            // Null input yields the single marker "null_events" instead of four entries. An empty
            // sequence yields all four.
            if (eventsForPath == null) { gaps.Add("null_events"); return gaps; }
            bool hasDetected = false, hasQueued = false, hasUploaded = false, hasVerified = false;
            foreach (FileTimelineStore.TimelineEvent ev in eventsForPath)
            {
                if (ev == null) continue;
                switch (ev.Status)
                {
                    case "detected": hasDetected = true; break;
                    case "queued":   hasQueued = true; break;
                    case "uploaded": hasUploaded = true; break;
                    case "verified": hasVerified = true; break;
                }
            }
            // Gaps are listed in chain order. A complete chain gives an empty list, matching a
            // true result from IsChainComplete.
            if (!hasDetected) gaps.Add("missing_detected");
            if (!hasQueued)   gaps.Add("missing_queued");
            if (!hasUploaded) gaps.Add("missing_uploaded");
            if (!hasVerified) gaps.Add("missing_verified");
            return gaps;
        }
    }
}

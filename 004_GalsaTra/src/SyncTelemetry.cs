/*
 * Keeps an in-memory list of telemetry events, each holding a counter, site, detail and UTC time,
 * capped at MAX_EVENTS. Emit appends under the lock and logs the event. Report groups the kept
 * events by counter and site into sorted count lines, and Save writes that report into the folder
 * given to Init. Only counts reach the report; details and times stay in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsaTra
{
    // Lean canary: conta gli eventi significativi per contatore e sito e li
    // esporta in telemetry.tsv.

    public static class SyncTelemetry
    {
        private struct TelemetryEvent
        {
            public string Counter;
            public string Site;
            public string Detail;
            public long TicksUtc;
        }

        private static List<TelemetryEvent> _events = new List<TelemetryEvent>();
        private static string _exportDir;
        private static object _lock = new object();
        private const int MAX_EVENTS = 10000;

        public static void Init(string syncDir)
        {
            // Until Init receives a non-empty folder, Save does nothing.
            _exportDir = syncDir;
        }

        public static void Emit(string counter, string site, string detail = "")
        {
            lock (_lock)
            {
                // At the cap the oldest event is dropped, so counts in Report cover only the
                // latest 10000 events.
                if (_events.Count >= MAX_EVENTS)
                    _events.RemoveAt(0);
                _events.Add(new TelemetryEvent
                {
                    Counter = counter,
                    Site = site,
                    Detail = detail,
                    TicksUtc = DateTime.UtcNow.Ticks
                });
            }
            // Logged outside the lock; an empty detail leaves off the colon.
            FO.Log("TELEMETRY [" + site + "] " + counter + (detail != "" ? ": " + detail : ""));
        }

        public static string Report()
        {
            var sb = new StringBuilder();
            // The header line carries the current UTC time in round-trip ISO 8601 form.
            sb.AppendLine("#GalsaTra Telemetry " + DateTime.UtcNow.ToString("o"));
            var counts = new Dictionary<string, int>();
            lock (_lock)
            {
                foreach (var e in _events)
                {
                    // Counter and site are joined with | as the key, so each line reads
                    // counter|site, a tab, then the count.
                    string key = e.Counter + "|" + e.Site;
                    int c; counts.TryGetValue(key, out c);
                    counts[key] = c + 1;
                }
            }
            // Counts are gathered under the lock and formatted after it is released.
            foreach (var kv in System.Linq.Enumerable.OrderBy(counts, x => x.Key))
                sb.AppendLine(kv.Key + "\t" + kv.Value);
            return sb.ToString();
        }

        public static void Save()
        {
            if (String.IsNullOrEmpty(_exportDir)) return;
            try
            {
                if (!Directory.Exists(_exportDir)) Directory.CreateDirectory(_exportDir);
                // The file is overwritten on each save, and any I/O error is swallowed.
                File.WriteAllText(Path.Combine(_exportDir, "telemetry.tsv"),
                    Report(), Encoding.UTF8);
            }
            catch { }
        }
    }
}

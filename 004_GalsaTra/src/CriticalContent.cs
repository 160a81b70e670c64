/*
 * Decides whether a relative path holds critical content. Any CSV under a top-level db folder
 * always counts. Further prefix and suffix rows come from a tab-separated policy file named by
 * InitPolicyPath and read once per setting of the path. IsCritical loads the policy on first use
 * if InitPolicyPath has not, then tests the built-in rule and each policy row in turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsaTra
{
    // Critical-content safety net for transfer + verify + catastrophic guards.
    // Policy lives in a tab-separated file set through InitPolicyPath; missing
    // policy = built-in baseline only.

    public static class CriticalContent
    {
        // Loaded once via InitPolicyPath. Each policy row is kept as a
        // (prefix, suffix, class) tuple; the built-in pattern (“db/*.csv”)
        // always applies on top.
        static readonly List<PatternEntry> _extraPatterns = new List<PatternEntry>();

        // Cached lowercase copies of the curated prefixes and suffixes,
        // parallel to _extraPatterns. Filled in by LoadPolicyIfNeeded.
        static readonly List<string> _extraPrefixes = new List<string>();
        static readonly List<string> _extraSuffixes = new List<string>();

        /// <summary>
        /// Null until InitPolicyPath is called; loading then reads nothing, and only the built-in
        /// rule applies.
        /// </summary>
        static string _policyPath = null;
        static bool _policyLoaded = false;
        static readonly object _policyLock = new object();

        public static void InitPolicyPath(string path)
        {
            lock (_policyLock)
            {
                _policyPath = path;
                // Clearing the flag forces a fresh read of the new path under the same lock.
                _policyLoaded = false;
                LoadPolicyIfNeeded();
            }
        }

        static void LoadPolicyIfNeeded()
        {
            // Caller holds _policyLock.
            if (_policyLoaded) return;
            // Marked loaded before reading, so a missing or unreadable file is not retried on each
            // IsCritical call.
            _policyLoaded = true;
            if (String.IsNullOrEmpty(_policyPath) || !File.Exists(_policyPath)) return;
            try
            {
                foreach (string raw in File.ReadAllLines(_policyPath, Encoding.UTF8))
                {
                    if (String.IsNullOrEmpty(raw)) continue;
                    if (raw[0] == '#') continue;
                    // Row format: prefix, tab, suffix, tab, class name. Rows with fewer than three
                    // columns are skipped and extra columns are ignored. Example: config/ <tab>
                    // .json <tab> a class marks config/app.json.
                    string[] cols = raw.Split('\t');
                    if (cols.Length < 3) continue;
                    CriticalContentClass klass;
                    // A class name that does not parse as a CriticalContentClass member falls back
                    // to DeepVerifyIfTouched.
                    if (!Enum.TryParse<CriticalContentClass>(cols[2], out klass))
                        klass = CriticalContentClass.DeepVerifyIfTouched;
                    // Lowercase copies let IsCritical match a lowercased path with plain
                    // StartsWith and EndsWith.
                    _extraPrefixes.Add(cols[0].ToLowerInvariant());
                    _extraSuffixes.Add(cols[1].ToLowerInvariant());
                    _extraPatterns.Add(new PatternEntry { Prefix = cols[0], Suffix = cols[1], Klass = klass });
                }
            }
            catch
            {
                // Policy file unreadable: silent fallback (built-in baseline only).
            }
        }

        // Small + large transfer thresholds. <= StreamingThreshold uses the
        // whole-file path; > the threshold uses the streaming chunked path.
        public static int StreamingThreshold = 1024 * 1024; // 1 MiB, tunable

        // Case-insensitive match on relPath. The built-in pattern is
        // “any CSV under db/”. Curated patterns from the policy file are
        // OR'd on top.
        public static bool IsCritical(string relPath)
        {
            if (String.IsNullOrEmpty(relPath)) return false;
            // The check outside the lock skips the loading lock once loading is done; LoadPolicyIfNeeded
            // checks the flag again under the lock.
            if (!_policyLoaded)
            {
                lock (_policyLock) { LoadPolicyIfNeeded(); }
            }
            string norm = relPath.Replace('\\', '/');
            // The built-in rule needs db at the very start of the path and accepts any depth below
            // it: db/x/a.CSV matches, but /db/a.csv and data/db/a.csv do not.
            if (norm.StartsWith("db/", StringComparison.OrdinalIgnoreCase) &&
                norm.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                return true;
            string lower = norm.ToLowerInvariant();
            lock (_policyLock)
            {
                for (int i = 0; i < _extraPrefixes.Count; i++)
                {
                    string p = _extraPrefixes[i];
                    string s = _extraSuffixes[i];
                    // An empty prefix or suffix matches anything, so a row with both empty marks every
                    // path critical.
                    bool pOk = String.IsNullOrEmpty(p) || lower.StartsWith(p);
                    bool sOk = String.IsNullOrEmpty(s) || lower.EndsWith(s);
                    if (pOk && sOk) return true;
                }
            }
            return false;
        }

        // Per-policy row.
        private class PatternEntry
        {
            public string Prefix;
            public string Suffix;
            public CriticalContentClass Klass;
        }
    }
}

/*
 * Keeps recent remote file reads and stat replies in memory so repeated agent requests can be
 * answered without another round trip. Both maps are keyed first by project, ignoring case, then
 * by a NormPath-normalized path compared ordinally. TryServeFile hands out file entries for 8
 * seconds, TryGetCandidate and GetSha read them until 90 seconds, and their body lengths count
 * toward a global cap that evicts the oldest file entry first. Stat entries live 60 seconds and
 * are not counted. One lock guards all state, and each public method swallows exceptions as a
 * miss.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GalsaTra;

namespace GalsaTra
{
    /// <summary>
    /// Cross-call dedup for agent reads. Keyed (project, path); entries expire
    /// by age and the total cached body size is capped.
    /// </summary>
    internal static class AgentReadCache
    {
        /// <summary>
        /// One cached reply. Tick is the Environment.TickCount value at store time, and only its
        /// difference from the current count is ever used.
        /// </summary>
        private sealed class CE
        {
            public string Body;
            public string Sha256 = "";
            public string Encoding = "";
            public long Size;
            public int Tick;
        }

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, Dictionary<string, CE>> _files =
            new Dictionary<string, Dictionary<string, CE>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Dictionary<string, CE>> _stats =
            new Dictionary<string, Dictionary<string, CE>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sum of Body.Length over file entries only, counted in UTF-16 characters rather than
        /// encoded bytes. Every removal of a file entry must subtract its body, or the cap check
        /// drifts.
        /// </summary>
        private static long _approxBytes = 0;

        /// <summary>
        /// This limit is compared against the caller-reported size, not the body: 262144 is 256
        /// KiB. The global cap below, 67108864 or 64 MiB, is compared against _approxBytes.
        /// </summary>
        private const long MAX_FILE_BYTES = 262144;
        private const long GLOBAL_CAP_BYTES = 67108864;
        private const int TTL_FILE_MS = 90000;
        private const int TTL_STAT_MS = 60000;
        private const int SERVE_TRUST_MS = 8000;      // TTL cache trust window

        // monotonic-ish clock; ages only, never semantic
        private static int Now() { return Environment.TickCount; }
        /// <summary>
        /// Unchecked subtraction stays correct when TickCount wraps from int.MaxValue to
        /// int.MinValue: a tick of int.MaxValue - 1000 read at int.MinValue + 1000 gives 2001 ms.
        /// Real ages beyond about 24.8 days wrap around.
        /// </summary>
        private static int AgeMs(int tick) { return unchecked(Now() - tick); }

        private static string NormPath(string p)
        {
            if (p == null) return "/";
            p = p.Replace('\\', '/');
            // Trailing slashes are trimmed only past length 1. With the leading slash added below,
            // "a\b\" becomes "/a/b", and null, empty or "///" all become "/".
            if (p.Length > 1) p = p.TrimEnd('/');
            if (!p.StartsWith("/")) p = "/" + p;
            return p;
        }

        /// <summary>Parent directory of a site-relative path ("/a/b" -> "/a").
        /// Returns "/" for top-level files.</summary>
        private static string ParentDir(string p)
        {
            p = NormPath(p);
            int i = p.LastIndexOf('/');
            if (i > 0) return p.Substring(0, i);
            return "/";
        }

        internal static void StoreFileResponse(string proj, string path, string encoding,
            string body, string sha256, long size, bool truncated)
        {
            try
            {
                // Empty bodies, truncated reads and replies without a hash are never cached, so
                // anything stored can be served as a complete read.
                if (string.IsNullOrEmpty(proj) || string.IsNullOrEmpty(path) || string.IsNullOrEmpty(body)) return;
                if (truncated || string.IsNullOrEmpty(sha256)) return;
                // No fake oversized objects. Never synthesize a body
                // or hash; a body above the cap is simply never cached.
                if (size < 0 || size > MAX_FILE_BYTES) return;
                path = NormPath(path);
                lock (_lock)
                {
                    Dictionary<string, CE> m;
                    if (!_files.TryGetValue(proj, out m))
                    {
                        m = new Dictionary<string, CE>(StringComparer.Ordinal);
                        _files[proj] = m;
                    }
                    CE old;
                    // Replacing an entry first takes the old body's length off the total, so a
                    // re-read of the same path is not counted twice.
                    if (m.TryGetValue(path, out old) && old.Body != null) _approxBytes -= old.Body.Length;
                    m[path] = new CE { Body = body, Sha256 = sha256, Size = size, Encoding = encoding ?? "", Tick = Now() };
                    _approxBytes += body.Length;
                    // The new entry has age 0, so eviction removes older entries first and reaches
                    // this one only when nothing older is left.
                    EvictIfOverCapLocked();
                }
            }
            catch { /* cache must never break the bridge */ }
        }

        internal static void StoreStatResponse(string proj, string path, string body, string sha256)
        {
            try
            {
                if (string.IsNullOrEmpty(proj) || string.IsNullOrEmpty(path) || string.IsNullOrEmpty(body)) return;
                path = NormPath(path);
                lock (_lock)
                {
                    Dictionary<string, CE> m;
                    if (!_stats.TryGetValue(proj, out m))
                    {
                        m = new Dictionary<string, CE>(StringComparer.Ordinal);
                        _stats[proj] = m;
                    }
                    // Stat entries have no size check and are not added to _approxBytes, so the
                    // cap never evicts them. Only TTL expiry, invalidation or session end removes
                    // them. A missing hash is stored as empty.
                    m[path] = new CE { Body = body, Sha256 = sha256 ?? "", Encoding = "", Tick = Now() };
                }
            }
            catch { }
        }

        /// <summary>Entry at serve level. Fresh enough and positive enough:
        /// returns true with the body.</summary>
        internal static bool TryServeFile(string proj, string path, string encoding, out string body)
        {
            body = null;
            try
            {
                if (string.IsNullOrEmpty(proj) || string.IsNullOrEmpty(path)) return false;
                path = NormPath(path);
                lock (_lock)
                {
                    Dictionary<string, CE> m;
                    if (!_files.TryGetValue(proj, out m)) return false;
                    CE e;
                    if (!m.TryGetValue(path, out e)) return false;
                    // There are three age bands. Over 90000 ms the entry is removed and its bytes
                    // subtracted; between 8000 and 90000 ms it stays cached but is not served; at
                    // 8000 ms or less it can be served. An entry stored 20 s ago misses here yet
                    // still answers TryGetCandidate.
                    int age = AgeMs(e.Tick);
                    if (age > TTL_FILE_MS) { _approxBytes -= e.Body != null ? e.Body.Length : 0; m.Remove(path); return false; }
                    if (age > SERVE_TRUST_MS) return false;
                    // A null requested encoding matches an entry stored with a null or empty one,
                    // since both become empty. Otherwise the names must match, ignoring case.
                    if (!string.Equals(e.Encoding, encoding ?? "", StringComparison.OrdinalIgnoreCase)) return false;
                    if (string.IsNullOrEmpty(e.Sha256) || string.IsNullOrEmpty(e.Body)) return false;
                    body = e.Body;
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>Candidate body and hash, valid while the entry is within
        /// the file TTL.</summary>
        internal static bool TryGetCandidate(string proj, string path, string encoding, out string body, out string sha256)
        {
            body = null; sha256 = null;
            try
            {
                if (string.IsNullOrEmpty(proj) || string.IsNullOrEmpty(path)) return false;
                path = NormPath(path);
                lock (_lock)
                {
                    Dictionary<string, CE> m;
                    if (!_files.TryGetValue(proj, out m)) return false;
                    CE e;
                    if (!m.TryGetValue(path, out e)) return false;
                    // Unlike TryServeFile, this ignores the 8-second serve window and leaves an
                    // expired entry in place for SweepExpired to remove.
                    if (AgeMs(e.Tick) > TTL_FILE_MS) return false;
                    if (!string.Equals(e.Encoding, encoding ?? "", StringComparison.OrdinalIgnoreCase)) return false;
                    if (string.IsNullOrEmpty(e.Sha256) || string.IsNullOrEmpty(e.Body)) return false;
                    body = e.Body; sha256 = e.Sha256;
                    return true;
                }
            }
            catch { body = null; sha256 = null; return false; }
        }

        internal static bool TryServeStat(string proj, string path, out string body)
        {
            body = null;
            try
            {
                if (string.IsNullOrEmpty(proj) || string.IsNullOrEmpty(path)) return false;
                path = NormPath(path);
                lock (_lock)
                {
                    Dictionary<string, CE> m;
                    if (!_stats.TryGetValue(proj, out m)) return false;
                    CE e;
                    if (!m.TryGetValue(path, out e)) return false;
                    // Expired stat entries are removed on read. No byte adjustment is needed
                    // because stats never count toward the cap.
                    if (AgeMs(e.Tick) > TTL_STAT_MS) { m.Remove(path); return false; }
                    if (AgeMs(e.Tick) > SERVE_TRUST_MS) return false;
                    body = e.Body;
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the stored hash for an unexpired file entry without checking encoding or body.
        /// An empty string means there is no usable entry.
        /// </summary>
        internal static string GetSha(string proj, string path)
        {
            try
            {
                if (string.IsNullOrEmpty(proj) || string.IsNullOrEmpty(path)) return "";
                path = NormPath(path);
                lock (_lock)
                {
                    Dictionary<string, CE> m;
                    if (!_files.TryGetValue(proj, out m)) return "";
                    CE e;
                    if (!m.TryGetValue(path, out e)) return "";
                    if (AgeMs(e.Tick) > TTL_FILE_MS) return "";
                    return e.Sha256 ?? "";
                }
            }
            catch { return ""; }
        }

        internal static void Invalidate(string proj, string path)
        {
            try
            {
                if (string.IsNullOrEmpty(proj) || string.IsNullOrEmpty(path)) return;
                path = NormPath(path);
                lock (_lock)
                {
                    Dictionary<string, CE> m; Dictionary<string, CE> s;
                    CE e;
                    // Removes the path from both maps. A project dictionary emptied this way stays
                    // in place until SweepExpired drops it.
                    if (_files.TryGetValue(proj, out m) && m.TryGetValue(path, out e))
                    {
                        _approxBytes -= e.Body != null ? e.Body.Length : 0;
                        m.Remove(path);
                    }
                    if (_stats.TryGetValue(proj, out s)) s.Remove(path);
                }
            }
            catch { }
        }

        internal static void InvalidateMany(string proj, IEnumerable<string> paths)
        {
            if (paths == null) return;
            // Each path takes the lock separately, so another thread may read the cache between
            // two removals.
            foreach (var p in paths) Invalidate(proj, p);
        }

        internal static void InvalidateUnderPrefix(string proj, string prefix)
        {
            try
            {
                if (string.IsNullOrEmpty(proj) || string.IsNullOrEmpty(prefix)) return;
                string pre = NormPath(prefix);
                // The added slash keeps sibling names out: prefix "/a" removes "/a" and "/a/b" but
                // not "/ab".
                string withSlash = pre + "/";
                lock (_lock)
                {
                    Dictionary<string, CE> m; Dictionary<string, CE> s;
                    if (_files.TryGetValue(proj, out m))
                    {
                        // Matching keys are collected first because a Dictionary cannot be changed
                        // while it is being enumerated.
                        List<string> rm = new List<string>();
                        foreach (var k in m.Keys)
                            if (string.Equals(k, pre, StringComparison.Ordinal) || k.StartsWith(withSlash, StringComparison.Ordinal)) rm.Add(k);
                        foreach (var k in rm) { _approxBytes -= m[k].Body != null ? m[k].Body.Length : 0; m.Remove(k); }
                    }
                    if (_stats.TryGetValue(proj, out s))
                    {
                        List<string> rm = new List<string>();
                        foreach (var k in s.Keys)
                            if (string.Equals(k, pre, StringComparison.Ordinal) || k.StartsWith(withSlash, StringComparison.Ordinal)) rm.Add(k);
                        foreach (var k in rm) s.Remove(k);
                    }
                }
            }
            catch { }
        }

        internal static void OnSessionEnd(string proj, bool otherLiveGrantExists)
        {
            try
            {
                // When the caller reports another live grant, nothing is removed.
                if (string.IsNullOrEmpty(proj) || otherLiveGrantExists) return;
                lock (_lock)
                {
                    Dictionary<string, CE> m;
                    // Every body in the project is subtracted before the whole map is dropped, so
                    // _approxBytes still matches what remains.
                    if (_files.TryGetValue(proj, out m)) { foreach (var e in m.Values) _approxBytes -= e.Body != null ? e.Body.Length : 0; _files.Remove(proj); }
                    _stats.Remove(proj);
                }
            }
            catch { }
        }

        /// <summary>
        /// Drops file entries older than 90 s and stat entries older than 60 s, removes project
        /// maps left empty, then applies the cap again. This reaches entries that no caller asks
        /// for again.
        /// </summary>
        internal static void SweepExpired()
        {
            try
            {
                lock (_lock)
                {
                    List<string> projs = new List<string>();
                    foreach (var kv in _files)
                    {
                        List<string> rm = new List<string>();
                        foreach (var c in kv.Value)
                            if (AgeMs(c.Value.Tick) > TTL_FILE_MS) rm.Add(c.Key);
                        foreach (var k in rm) { _approxBytes -= kv.Value[k].Body != null ? kv.Value[k].Body.Length : 0; kv.Value.Remove(k); }
                        if (kv.Value.Count == 0) projs.Add(kv.Key);
                    }
                    foreach (var k in projs) _files.Remove(k);
                    List<string> sp = new List<string>();
                    foreach (var kv in _stats)
                    {
                        List<string> rm = new List<string>();
                        foreach (var c in kv.Value)
                            if (AgeMs(c.Value.Tick) > TTL_STAT_MS) rm.Add(c.Key);
                        foreach (var k in rm) kv.Value.Remove(k);
                        if (kv.Value.Count == 0) sp.Add(kv.Key);
                    }
                    foreach (var k in sp) _stats.Remove(k);
                    // Clamps any negative drift in the running total to zero before the cap check.
                    if (_approxBytes < 0) _approxBytes = 0;
                    EvictIfOverCapLocked();
                }
            }
            catch { }
        }

        /// <summary>
        /// Callers must already hold _lock. Each pass scans every file entry for the largest age
        /// and removes only that one, so freeing n entries costs n full scans. The guard bounds the
        /// loop at 100000 passes, and the loop stops early when no file entries remain. Project
        /// dictionaries emptied here stay until SweepExpired.
        /// </summary>
        private static void EvictIfOverCapLocked()
        {
            try
            {
                int guard = 0;
                while (_approxBytes > GLOBAL_CAP_BYTES && guard++ < 100000)
                {
                    string bestProj = null; string bestPath = null; int bestAge = int.MinValue; CE best = null;
                    foreach (var kv in _files)
                    {
                        foreach (var c in kv.Value)
                        {
                            int a = AgeMs(c.Value.Tick);
                            if (a > bestAge) { bestAge = a; bestProj = kv.Key; bestPath = c.Key; best = c.Value; }
                        }
                    }
                    if (bestProj == null) break;
                    _files[bestProj].Remove(bestPath);
                    _approxBytes -= best.Body != null ? best.Body.Length : 0;
                }
                if (_approxBytes < 0) _approxBytes = 0;
            }
            catch { }
        }

        // ── conservative JSON field helpers (no parsing dependency) ──
        internal static string FieldStr(string body, string key)
        {
            if (string.IsNullOrEmpty(body)) return "";
            try
            {
                // Finds the first "key": "value" pair anywhere in the text, nested objects
                // included. It returns the raw characters between the quotes with escapes left as
                // they are, so {"sha256":"ab\"c"} yields ab\"c.
                Match m = Regex.Match(body, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
                return m.Success ? m.Groups[1].Value : "";
            }
            catch { return ""; }
        }

        internal static long FieldLong(string body, string key)
        {
            if (string.IsNullOrEmpty(body)) return -1;
            try
            {
                Match m = Regex.Match(body, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?\\d+)");
                // A result of -1 means the key is absent, but a stored -1 reads the same. A number
                // too large for long throws in Parse and is caught, also giving -1. For "size":
                // 12.5 the match stops at the dot and returns 12.
                return m.Success ? long.Parse(m.Groups[1].Value) : -1;
            }
            catch { return -1; }
        }

        internal static bool BodyTruncated(string body)
        {
            // Looks only for the compact text "truncated":true anywhere in the body, with no space
            // around the colon.
            return !string.IsNullOrEmpty(body) && body.IndexOf("\"truncated\":true", StringComparison.Ordinal) >= 0;
        }
    }
}

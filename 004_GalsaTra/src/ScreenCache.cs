/*
 * Keeps an in-process cache of successful response bodies for a fixed set of read-only GET and
 * POST endpoints, with all shared state guarded by one lock. KeyOf decides whether a request may
 * be cached and builds its key from a hashed bearer, the method, the path and the body. Peek
 * serves a stored body unless it has sat idle too long. Accept runs on each real response: it
 * stores the body, answers a NOT_MODIFIED reply from the stored copy, or drops entries on 401, 403
 * or 404. Least-recently-used eviction keeps the entry count and the estimated bytes under their
 * limits, and ScreenCache wraps stored bodies as synthetic responses.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra
{
    internal static class CoreScreenCache
    {
        /// <summary>
        /// Bytes are estimated at two per body character, so 33554432 bytes allow about 16.7
        /// million characters across all entries.
        /// </summary>
        internal const long MaxBytes = 33554432;
        internal const int MaxEntries = 120;
        /// <summary>
        /// One body of at most 4194304 characters costs at most 8388608 bytes, so a new entry alone
        /// always fits under MaxBytes.
        /// </summary>
        internal const int MaxBodyChars = 4194304;
        internal const int IdleMinutes = 30;

        /// <summary>
        /// Guards _m, _bytes, _seq and every Entry's mutable fields.
        /// </summary>
        static readonly object _g = new object();
        static readonly Dictionary<string, Entry> _m =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        static long _bytes;
        /// <summary>
        /// Stamped on each store or hit; the lowest Seq marks the least recently used entry, and
        /// Trim evicts that one first.
        /// </summary>
        static long _seq;

        /// <summary>
        /// When false, KeyOf returns null, so nothing is served or stored.
        /// </summary>
        internal static bool Enabled = true;

        internal static int Unchanged;

        internal static int Count { get { lock (_g) return _m.Count; } }
        internal static long Bytes { get { lock (_g) return _bytes; } }

        static readonly string[] Gets = {
            "/coord/activity/feed.php", "/coord/activity/stats.php",
            "/coord/overview-brief.php", "/coord/syndication/chat.php",
            "/coord/syndication/suggestions.php", "/iam/members.php",
            "/coord/coworking/activity.php", "/coord/workload/census.php"
        };
        static readonly string[] Posts = {
            "/coord/program.php", "/coord/activity/summary.php",
            "/coord/overview.php", "/coord/context/agent-memory.php",
            "/coord/context/memory-cloud.php"
        };
        /// <summary>
        /// These are matched as raw substrings of the JSON body, so only the compact form without
        /// spaces counts.
        /// </summary>
        static readonly string[] ReadActions = { "\"action\":\"get\"", "\"action\":\"list\"" };

        internal static string KeyOf(string method, string path, string body,
                                     string bearer)
        {
            if (!Enabled || string.IsNullOrEmpty(path) ||
                string.IsNullOrEmpty(bearer) || AgentCapability.IsCapabilityToken(bearer))
                return null;
            // The query is stripped only for the list lookup; the key keeps the full path, so
            // different queries are cached separately.
            int q = path.IndexOf('?');
            string p = q >= 0 ? path.Substring(0, q) : path;
            if (method == "GET")
            {
                // For example, "/coord/activity/feed.php?action=rev&id=3" is on the list but
                // contains action=rev, so it is never cached.
                if (Array.IndexOf(Gets, p) < 0 ||
                    path.IndexOf("action=file", StringComparison.Ordinal) >= 0 ||
                    path.IndexOf("action=rev", StringComparison.Ordinal) >= 0)
                    return null;
            }
            else if (method == "POST")
            {
                if (Array.IndexOf(Posts, p) < 0) return null;
                // Summary and overview POSTs are cached whatever the body; the other listed POST
                // endpoints need a get or list action in the body.
                if (p != "/coord/activity/summary.php" &&
                    p != "/coord/overview.php")
                {
                    bool rd = false;
                    foreach (string a in ReadActions)
                        if ((body ?? "").IndexOf(a, StringComparison.Ordinal) >= 0) rd = true;
                    if (!rd) return null;
                }
            }
            else return null;
            // The key always begins with the 24-character bearer hash, and Accept relies on that
            // fixed prefix to recover the owner.
            return Sha(bearer) + "\n" + method + "\n" + path + "\n" + body;
        }

        static string Sha(string s)
        {
            // 24 hex characters are the first 12 bytes of the SHA-256 digest.
            using (SHA256 h = SHA256.Create())
                return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Substring(0, 24);
        }

        /// <summary>
        /// The query parameter wins, decoded and lowercased, so "x.php?site_name=My%20Site&amp;a=1"
        /// gives "my site". If decoding throws, the raw value is returned without lowercasing.
        /// </summary>
        internal static string SiteOf(string path, string body)
        {
            int i = (path ?? "").IndexOf("site_name=", StringComparison.Ordinal);
            if (i >= 0)
            {
                string v = path.Substring(i + 10);
                int e = v.IndexOf('&');
                if (e >= 0) v = v.Substring(0, e);
                try { return Uri.UnescapeDataString(v).ToLowerInvariant(); }
                catch { return v; }
            }
            // Otherwise the first of these JSON keys with a non-empty string value gives the site;
            // if none matches, the result is "".
            string[] keys = { "\"project\":\"", "\"site_name\":\"", "\"project_id\":\"" };
            foreach (string k in keys)
            {
                i = (body ?? "").IndexOf(k, StringComparison.Ordinal);
                if (i < 0) continue;
                int s = i + k.Length;
                int e = body.IndexOf('"', s);
                if (e > s) return body.Substring(s, e - s).ToLowerInvariant();
            }
            return "";
        }

        internal static string HashFor(string key)
        {
            // Returns "none" when the key is null or missing, or when the stored hash is empty.
            lock (_g)
                return key != null && _m.TryGetValue(key, out Entry e) && e.Hash.Length > 0
                    ? e.Hash : "none";
        }

        internal static string Peek(string method, string path, string body,
                                    string bearer)
        {
            string key = KeyOf(method, path, body, bearer);
            if (key == null) return null;
            lock (_g)
            {
                if (!_m.TryGetValue(key, out Entry e)) return null;
                // Idle time counts from the last use, not from storing: an entry last used 31
                // minutes ago is dropped, while one used exactly 30 minutes ago is still served.
                if ((DateTime.UtcNow - e.UsedUtc).TotalMinutes > IdleMinutes)
                {
                    Remove(key);
                    return null;
                }
                e.UsedUtc = DateTime.UtcNow;
                e.Seq = ++_seq;
                return e.Body;
            }
        }

        /// <summary>
        /// Returns false only when a NOT_MODIFIED reply cannot be matched to a stored entry with
        /// the same hash; every other outcome returns true.
        /// </summary>
        internal static bool Accept(string key, string sentHash, string path,
                                    string body, ApiResponse r)
        {
            if (key == null || r == null) return true;
            string site = SiteOf(path, body);
            string owner = key.Substring(0, 24);
            if (r.HttpStatus == 401 || r.HttpStatus == 403 || r.HttpStatus == 404)
            {
                // A 401 drops all of this owner's entries. A 403 or 404 drops the owner's entries
                // for this site and those without a site, or all of them if the site is empty.
                Forget(owner, r.HttpStatus == 401 ? null : site);
                return true;
            }
            // Other statuses and transport errors leave the cache untouched.
            if (r.HttpStatus != 200 || r.TransportError) return true;
            string b = r.RawBody ?? "";
            // The 300-character limit keeps a large payload that merely contains this text from
            // being taken for a NOT_MODIFIED reply.
            if (b.Length < 300 &&
                b.IndexOf("\"code\":\"NOT_MODIFIED\"", StringComparison.Ordinal) >= 0)
            {
                lock (_g)
                {
                    // If the entry was evicted or expired, or holds a different hash than the one
                    // sent, the stored body is not the confirmed version.
                    if (!_m.TryGetValue(key, out Entry e) || e.Hash != sentHash)
                        return false;
                    e.UsedUtc = DateTime.UtcNow;
                    e.Seq = ++_seq;
                    // r is rewritten in place; its HttpStatus and other fields keep the real
                    // reply's values.
                    r.RawBody = e.Body;
                    r.Code = "OK";
                    r.Message = "";
                    r.NotModified = true;
                    Unchanged++;
                }
                return true;
            }
            // An empty, oversized or non-ok body removes any old entry instead of storing it.
            if (b.Length == 0 || b.Length > MaxBodyChars ||
                b.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
            {
                lock (_g) Remove(key);
                return true;
            }
            lock (_g)
            {
                // Removing first subtracts the old body from _bytes; assigning straight over it
                // would count both bodies.
                Remove(key);
                _m[key] = new Entry {
                    Body = b, Hash = r.Hash ?? "", Site = site, Owner = owner,
                    UsedUtc = DateTime.UtcNow, Seq = ++_seq
                };
                // For example, a 1000-character body adds 2000 bytes.
                _bytes += 2L * b.Length;
                if (_m.Count > MaxEntries || _bytes > MaxBytes) Trim();
            }
            return true;
        }

        /// <summary>
        /// The caller must hold _g; this keeps _bytes in step with _m and ignores missing keys.
        /// </summary>
        static void Remove(string key)
        {
            if (_m.TryGetValue(key, out Entry e))
            {
                _bytes -= 2L * e.Body.Length;
                _m.Remove(key);
            }
        }

        static void Trim()
        {
            // caller holds _g
            var ks = new List<KeyValuePair<string, Entry>>(_m);
            // Removal happens over a snapshot sorted by Seq, oldest first, and stops once both
            // limits hold. The newest entry is removed only if the older entries cannot make room.
            ks.Sort((a, b) => a.Value.Seq.CompareTo(b.Value.Seq));
            foreach (var kv in ks)
            {
                if (_m.Count <= MaxEntries && _bytes <= MaxBytes) return;
                Remove(kv.Key);
            }
        }

        static void Forget(string owner, string site)
        {
            // Removal iterates over a copy because Remove changes _m. Entries with an empty Site
            // are dropped along with any named site.
            lock (_g)
                foreach (var kv in new List<KeyValuePair<string, Entry>>(_m))
                    if (kv.Value.Owner == owner &&
                        (site == null || site.Length == 0 ||
                         kv.Value.Site == site || kv.Value.Site.Length == 0))
                        Remove(kv.Key);
        }

        internal static void ForgetSite(string site)
        {
            // Lowercasing matches the lowercased values from SiteOf. This clears entries for every
            // owner, and an empty site does nothing.
            string s = (site ?? "").ToLowerInvariant();
            if (s.Length == 0) return;
            lock (_g)
                foreach (var kv in new List<KeyValuePair<string, Entry>>(_m))
                    if (kv.Value.Site == s || kv.Value.Site.Length == 0)
                        Remove(kv.Key);
        }

        internal static void Clear()
        {
            // _seq and Unchanged are not reset.
            lock (_g) { _m.Clear(); _bytes = 0; }
        }

        sealed class Entry
        {
            public string Body, Hash, Site, Owner;
            public DateTime UsedUtc;
            public long Seq;
        }
    }

    public static class ScreenCache
    {
        public static ApiResponse PeekGet(string path, string bearer)
        {
            // A null body joins the key as an empty string.
            return Of(CoreScreenCache.Peek("GET", path, null, bearer));
        }

        public static ApiResponse PeekPost(string path, string body, string bearer)
        {
            return Of(CoreScreenCache.Peek("POST", path, body, bearer));
        }

        public static void Clear() { CoreScreenCache.Clear(); }

        public static void ForgetSite(string site)
        {
            CoreScreenCache.ForgetSite(site);
        }

        static ApiResponse Of(string raw)
        {
            // A null raw means a miss. Otherwise the result is a synthetic 200 OK response with
            // FromCache set and no Hash.
            return raw == null ? null : new ApiResponse {
                Ok = true, Code = "OK", HttpStatus = 200, RawBody = raw, FromCache = true
            };
        }
    }
}

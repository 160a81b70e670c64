/*
 * Replaces identifying strings in telemetry with keyed hashes before they are uploaded. A 32-byte
 * per-install salt is loaded from disk once, or generated and saved, and then cached under a lock.
 * Every pseudonym is an HMAC-SHA256 keyed by that salt, so the same input always maps to the same
 * pseudonym on this install but to a different one on another install. ForKey walks a value tree
 * and uses each field's key to choose how to treat a string: hash it as a path, hash it as a site
 * name, or scrub machine and user names out of its text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    /// <summary>
    /// Pseidonīmi telemetrijai: identifikatori (sites, ceļi, mašīnas un
    /// lietotāja nosaukumi) pirms iziešanas no mašīnas tiek aizstāti ar
    /// HMAC-SHA256 pret šīs instalācijas salt ("h:" + 16 hex).
    /// </summary>
    public static class TelemetryPseudonym
    {
        /// <summary>
        /// Guards _salt so that concurrent first calls load or generate only one salt, and every
        /// hash in the process uses the same key.
        /// </summary>
        private static readonly object _lk = new object();
        private static byte[] _salt;

        // Testiem: ļauj iestatīt fiksētu salt.
        internal static void SetSaltForTest(byte[] salt)
        {
            lock (_lk) _salt = salt;
        }

        /// <summary>
        /// HMAC-SHA256 salt (32 baiti): glabājas BaseDir/telemetry_salt kā hex
        /// (atomic save); ja fails nav nolasāms, tiek ģenerēts jauns.
        /// </summary>
        private static byte[] Salt()
        {
            lock (_lk)
            {
                // Once set, the cached salt is returned without touching the disk, so a salt set
                // through SetSaltForTest takes precedence over the file.
                if (_salt != null) return _salt;
                byte[] s = null;
                string file = null;
                // If the base directory cannot be resolved, file stays null. A fresh salt is then
                // used for this process only and is never saved, so pseudonyms change on the next
                // start.
                try { file = Path.Combine(AppPaths.BaseDir, "telemetry_salt"); } catch { }
                try
                {
                    if (file != null && File.Exists(file))
                    {
                        string hex = File.ReadAllText(file).Trim();
                        // Only exactly 64 hex characters (32 bytes) are accepted. Any other
                        // length, or a bad hex pair (which throws into the catch), leads to a new
                        // salt.
                        if (hex.Length == 64)
                        {
                            s = new byte[32];
                            for (int i = 0; i < 32; i++)
                                s[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                        }
                    }
                }
                catch { s = null; }
                // A new random salt replaces one that is missing or unreadable, and writing it
                // back lets later runs reuse it. A failed write is ignored, so the salt then lasts
                // only for this run.
                if (s == null)
                {
                    s = new byte[32];
                    using (var rnd = new System.Security.Cryptography.RNGCryptoServiceProvider())
                        rnd.GetBytes(s);
                    try
                    {
                        if (file != null)
                        {
                            var sb = new System.Text.StringBuilder(64);
                            foreach (byte b in s) sb.Append(b.ToString("x2"));
                            AppPaths.WriteAtomic(file, sb.ToString());
                        }
                    }
                    catch { }
                }
                _salt = s;
                return _salt;
            }
        }

        /// <summary>HMAC-SHA256(salt, value) pirmie 16 hex simboli.</summary>
        public static string Hash16(string value)
        {
            // Salt() is called on every hash, so the first hash in the process triggers loading. A
            // null value hashes the same as an empty string.
            using (var h = new System.Security.Cryptography.HMACSHA256(Salt()))
            {
                byte[] d = h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value ?? ""));
                var sb = new System.Text.StringBuilder(16);
                // Only the first 8 digest bytes are kept, giving 16 lowercase hex characters; for
                // example, a digest starting 0x0a 0xff yields "0aff…".
                for (int i = 0; i < 8; i++) sb.Append(d[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Sites/žurnāla nosaukums → "h:" + 16 hex.</summary>
        public static string Site(string site)
        {
            if (string.IsNullOrEmpty(site)) return site;
            // Site names are trimmed and lowercased before hashing, so " Alpha " and "alpha" get
            // the same pseudonym. Null or empty input is returned unchanged.
            return "h:" + Hash16(site.Trim().ToLowerInvariant());
        }

        /// <summary>
        /// Faila/mapes ceļš → pseidonīms + TIKAI paplašinājums (lowercase).
        /// Paplašinājuma saglabāšana — apzināts kompromiss: faila tips
        /// operatīvi svarīgs, pilns ceļš — nē.
        /// </summary>
        public static string PathRel(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            // Backslashes become slashes before hashing, so "a\b.txt" and "a/b.txt" share a
            // pseudonym. Unlike Site, case is kept and the path is not trimmed.
            string p = path.Replace('\\', '/');
            string ext = "";
            int slash = p.LastIndexOf('/');
            string name = slash >= 0 ? p.Substring(slash + 1) : p;
            int dot = name.LastIndexOf('.');
            // The extension is kept only when the dot is not the first character of the name and
            // the extension is 1–8 characters long. For example, "Docs/Report.PDF" gets ".pdf",
            // "x.tar.gz" gets ".gz", ".gitignore" gets none, and "a.b-c" gets none because '-' is
            // not alphanumeric.
            if (dot > 0 && name.Length - dot - 1 >= 1 && name.Length - dot - 1 <= 8)
            {
                string e = name.Substring(dot + 1);
                bool alnum = true;
                foreach (char c in e)
                    if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')))
                    { alnum = false; break; }
                if (alnum) ext = "." + e.ToLowerInvariant();
            }
            return "h:" + Hash16(p) + ext;
        }

        /// <summary>
        /// Keys are matched case-insensitively; a string value under any of these keys is hashed
        /// with PathRel.
        /// </summary>
        private static readonly HashSet<string> _pathKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // ceļi / faili / vērtības
            "path", "path_rel", "rel_path", "relpath", "rel", "file", "filename", "file_name",
            "local_path", "remote_path", "full_path", "abs", "abs_path", "fo", "folder",
            "dir", "root", "ro", "old_path", "new_path", "from", "to"
        };

        /// <summary>
        /// A string value under any of these keys, including machine and user names, is hashed with
        /// Site.
        /// </summary>
        private static readonly HashSet<string> _siteKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "site", "site_name", "sitename", "project", "project_name", "host", "ho",
            "domain", "display_name", "gate", "gate_name", "machine", "machine_name",
            "workstation_name", "workstation_label", "user", "username", "user_name"
        };

        /// <summary>
        /// Topoloģija paliek; lapas: key bāzē ceļi → PathRel, sites → h:hash;
        /// citi stringi → tekstā ielīmēta mašīnas/lietotāja nosaukuma
        /// aizstāšana ar šīs instalācijas pseidonīmu.
        /// </summary>
        public static object ForKey(string key, object v, int depth)
        {
            if (v == null) return null;
            // Beyond depth 4 there is no further recursion: strings are only scrubbed, and
            // containers are returned as they are rather than rebuilt.
            if (depth > 4) return v is string s ? Scrub(s) : v;
            if (v is string sv)
            {
                // Path keys are checked before site keys. A null key is treated as "", which
                // matches neither set, so its string is only scrubbed.
                if (_pathKeys.Contains(key ?? "")) return PathRel(sv);
                if (_siteKeys.Contains(key ?? "")) return Site(sv);
                return Scrub(sv);
            }
            if (v is IDictionary d)
            {
                // Dictionaries are rebuilt as Dictionary<string, object> with stringified keys. A
                // null key becomes "", and keys with the same string form collapse to the last one
                // seen.
                var o = new Dictionary<string, object>();
                foreach (DictionaryEntry en in d)
                {
                    string k = en.Key?.ToString() ?? "";
                    o[k] = ForKey(k, en.Value, depth + 1);
                }
                return o;
            }
            if (v is IEnumerable e && !(v is string))
            {
                var l = new List<object>();
                // List items inherit the parent's key, so "files": ["a.txt", "b.txt"] hashes each
                // item as a path.
                foreach (var x in e) l.Add(ForKey(key, x, depth + 1));
                return l;
            }
            // Numbers, bools and other non-string scalars pass through unchanged.
            return v;
        }

        /// <summary>
        /// Aizstāj identitātes fragmentu (mašīnas vai Windows lietotājvārda)
        /// apakšvirknes ar šīs instalācijas pseidonīmu. Garākais tiek aizstāts
        /// pirmais; reģistrs netiek ņemts vērā.
        /// </summary>
        public static string Scrub(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            string r = s;
            foreach (var id in Identities())
            {
                // Names shorter than 3 characters are skipped, so very short fragments inside
                // ordinary text are not replaced.
                if (id.Length < 3) continue;
                if (r.IndexOf(id, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // The name is regex-escaped so that it matches literally. The replacement hashes
                // the lowercased name, so every casing of the name maps to one pseudonym.
                r = Regex.Replace(r, Regex.Escape(id), "h:" + Hash16(id.ToLowerInvariant()), RegexOptions.IgnoreCase);
            }
            return r;
        }

        private static IEnumerable<string> Identities()
        {
            // Vispirms garākā (aizstāšana pēc garuma).
            string mach = "", user = "";
            try { mach = Environment.MachineName ?? ""; } catch { }
            try { user = Environment.UserName ?? ""; } catch { }
            // The longer name goes first so that when one name contains the other, the whole
            // longer name is replaced. For example, with user "devbox1" and machine "devbox",
            // replacing the machine name first would leave a stray "1" after its pseudonym.
            if (user.Length > mach.Length) { yield return user; yield return mach; }
            else { yield return mach; yield return user; }
        }
    }
}

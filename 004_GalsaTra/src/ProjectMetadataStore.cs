/*
 * Derives a short project id from a site name, downloads that site's /favicon.ico over HTTPS and
 * stores the icon and a hand-built project.json on disk, so other processes can read them. It uses
 * two layouts: a flat cache of <project_id>.favicon.png under .sync/metadata, and a per-project
 * .sync folder under projects/<siteName> that holds project.json and favicon.ico. Every path comes
 * from a Resolve method that checks the result stays inside its parent folder. The read, write and
 * remove methods return null or false instead of throwing. PromoteToProjectMetadata ties the
 * second layout together in order: download, hash, write project.json, then write the icon.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// ADR-19.1.8 Phase A - project favicon/name metadata store.
    ///
    /// Goal: make the widget capable of rendering the project banner+icon
    /// WITHOUT requiring a live AG-10A /status round-trip. Two data channels
    /// are proposed by this helper:
    ///
    ///  1. INLINE channel - metadata travels in the WidgetSnapshot.Projects[]
    ///     field so the widget Host can render name + favicon offline. The
    ///     payload is opaque to Workspace/IPC, so no SEL frame changes are
    ///     needed.
    ///
    ///  2. CACHE channel - a project-id-keyed PNG file under
    ///     `.sync/metadata/<project_id>.favicon.png` that the widget can read
    ///     directly from disk when the banner region is visible. This avoids
    ///     a cross-process fetch for a static asset.
    ///
    /// The module is intentionally BEST-EFFORT and SAFE:
    ///  - forbidden content can be checked with AuditForbiddenContent;
    ///  - failures return null/false, never thrown;
    ///  - the file path is derived from the engine InstallRoot.
    /// </summary>
    public static class ProjectMetadataStore
    {
        /// <summary>Maximum inline favicon payload (bytes). Above this we
        /// drop the inline channel and rely on the cache channel only.</summary>
        public const int MAX_FAVICON_INLINE_BYTES = 64 * 1024;

        /// <summary>
        /// Plain mutable holder with no checks of its own; WriteCache needs ProjectId and non-empty
        /// FaviconBytes, and BuildSafePayload inlines FaviconBytes only up to the inline limit.
        /// </summary>
        public sealed class Entry
        {
            /// <summary>
            /// Becomes the cache file name, so ResolveCachePath rejects a value that would lead
            /// outside the metadata folder.
            /// </summary>
            public string ProjectId;       // stable, derived from site_name
            public string SiteName;        // public domain hint from cloud
            public string DisplayName;      // friendly operator label
            /// <summary>
            /// Not filled automatically; ComputeFaviconHash gives the 64-character lowercase hex
            /// form and null for empty bytes.
            /// </summary>
            public string FaviconHash;      // sha256 of bytes (for change detection)
            public string FaviconUrl;       // opaque safe URL (cloud-supplied)
            public byte[] FaviconBytes;     // raw ICO/PNG/WEBP; may be null
            /// <summary>
            /// BuildSafePayload formats this with a literal Z and does not convert it, so it must
            /// already hold UTC.
            /// </summary>
            public DateTime LastMetadataUpdateUtc;
        }

        /// <summary>Stable project id derived from site_name. Uses the first
        /// 8 bytes of a SHA-1 of the lowercased site_name. Returns null for
        /// null/empty input. The function is deterministic so widget + Host
        /// + engine agree on the same project_id without coordination.</summary>
        public static string DeriveProjectId(string siteName)
        {
            // Null or empty input gives null rather than a hash of the empty string.
            if (string.IsNullOrEmpty(siteName)) return null;
            using (var sha1 = SHA1.Create())
            {
                // Invariant lowercasing maps "Example.com" and "example.com" to the same id
                // whatever the machine's culture.
                var bytes = Encoding.UTF8.GetBytes(siteName.ToLowerInvariant());
                var hash = sha1.ComputeHash(bytes);
                // Take the first 8 bytes and hex-encode => 16 hex chars.
                var sb = new StringBuilder(16);
                // SHA-1 yields 20 bytes, so only the first bound stops the loop; each byte becomes
                // two lowercase hex digits (0x0a gives "0a"), 8 bytes giving exactly 16
                // characters.
                for (int i = 0; i < 8 && i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Returns SHA256 of <paramref name="bytes"/> hex-encoded.
        /// Empty or null input returns null.</summary>
        public static string ComputeFaviconHash(byte[] bytes)
        {
            // An empty array is treated like null so a zero-length download never gets a hash,
            // which PromoteToProjectMetadata uses as its success test.
            if (bytes == null || bytes.Length == 0) return null;
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(64);
                // 32 digest bytes at two lowercase hex digits each give 64 characters.
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Returns true when the bytes are small enough to be
        /// inlined inside the IPC snapshot without materially growing the
        /// wire payload. Anything bigger goes through the cache channel.</summary>
        public static bool IsInlineEligible(byte[] bytes)
        {
            // The upper bound is inclusive: 65,536 bytes is eligible and 65,537 is not; empty
            // arrays never are, so BuildSafePayload leaves the blob null for them.
            return bytes != null && bytes.Length > 0 && bytes.Length <= MAX_FAVICON_INLINE_BYTES;
        }

        /// <summary>Resolve the on-disk favicon path for a project_id under
        /// the engine InstallRoot. Returns null when install_root is not
        /// resolvable. The path is under `.sync/metadata/`.</summary>
        public static string ResolveCachePath(string installRoot, string projectId)
        {
            if (string.IsNullOrEmpty(installRoot) || string.IsNullOrEmpty(projectId)) return null;
            // Path.Combine discards earlier parts when a later part is rooted, so the combined
            // result is checked below rather than trusted.
            var metadataDir = Path.Combine(installRoot, ".sync", "metadata");
            var path = Path.Combine(metadataDir, projectId + ".favicon.png");
            // A projectId with separators or ".." segments, such as "../x", would resolve outside
            // .sync/metadata; this returns null, and every cache method treats null as failure.
            if (!IsInsideFolder(metadataDir, path)) return null;
            return path;
        }

        /// <summary>
        /// Normalizes both paths with GetFullPath and takes the relative path from base to target;
        /// the target counts as inside only when that relative path goes strictly deeper without
        /// being rooted. Any exception from a malformed path gives false.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            try
            {
                var rel = Path.GetRelativePath(Path.GetFullPath(baseDir), Path.GetFullPath(path));
                // "." means the folder itself, ".." its parent, and a rooted result a different
                // drive or root; none of these is a file inside the folder.
                if (rel == "." || rel == ".." || Path.IsPathRooted(rel)) return false;
                // Catches escapes such as "..\x"; the next check repeats this for the alternate
                // separator so the forward-slash form is caught as well.
                if (rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return false;
                if (rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>Write the favicon bytes to the per-customer cache. Returns
        /// the absolute path on success or null on failure. No-op when the
        /// entry has no bytes. The cache directory is created when
        /// missing.</summary>
        public static string WriteCache(string installRoot, Entry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.ProjectId)) return null;
            // An entry without bytes writes nothing and returns null, the same result as an IO
            // failure.
            if (entry.FaviconBytes == null || entry.FaviconBytes.Length == 0) return null;
            try
            {
                // Any bad path or IO exception inside this block ends in null rather than
                // propagating.
                var path = ResolveCachePath(installRoot, entry.ProjectId);
                if (path == null) return null;
                var dir = Path.GetDirectoryName(path);
                // CreateDirectory also creates missing parents such as .sync, so a fresh
                // installRoot works.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Overwrites any existing file for the same project, so a changed icon replaces
                // the old one.
                File.WriteAllBytes(path, entry.FaviconBytes);
                return path;
            }
            catch { return null; }
        }

        /// <summary>Read the favicon bytes from the per-customer cache. Returns
        /// null when the file is missing or unreadable.</summary>
        public static byte[] ReadCache(string installRoot, string projectId)
        {
            try
            {
                var path = ResolveCachePath(installRoot, projectId);
                // A missing file and an unresolvable path both give null, the same as a read
                // error.
                if (path == null || !File.Exists(path)) return null;
                return File.ReadAllBytes(path);
            }
            catch { return null; }
        }

        /// <summary>Remove a cached favicon. Returns true when something was
        /// removed, false on errors or when the file did not exist.</summary>
        public static bool RemoveCache(string installRoot, string projectId)
        {
            try
            {
                var path = ResolveCachePath(installRoot, projectId);
                if (path == null) return false;
                var removed = false;
                // True only when a file existed and Delete did not throw; a missing file gives
                // false and is not treated as an error.
                if (File.Exists(path)) { File.Delete(path); removed = true; }
                return removed;
            }
            catch { return false; }
        }

        /// <summary>Build a SAFE serialization-friendly view of an Entry.
        /// The returned object contains only opaque, non-secret fields.</summary>
        public static object BuildSafePayload(Entry e)
        {
            if (e == null) return null;
            string faviconB64 = null;
            // Base64 grows data by a third, so a 65,536-byte icon becomes 87,384 characters.
            if (IsInlineEligible(e.FaviconBytes))
                faviconB64 = Convert.ToBase64String(e.FaviconBytes);
            // Anonymous type with snake_case member names, which become the keys when serialized
            // by member name; the raw bytes appear only as the base64 blob.
            return new
            {
                project_id = e.ProjectId,
                site_name = e.SiteName,
                display_name = e.DisplayName,
                favicon_hash = e.FaviconHash,
                favicon_url = e.FaviconUrl,
                favicon_blob_b64 = faviconB64, // null when too large
                last_metadata_update_utc = e.LastMetadataUpdateUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
            };
        }

        /// <summary>Defensive check: an entry whose metadata contains local
        /// Windows paths, ftp URLs or password tokens is flagged. Returns the
        /// reason string when flagged or null when clean.</summary>
        public static string AuditForbiddenContent(Entry e)
        {
            // A null entry is reported as a finding, so callers treating null as "no finding"
            // reject it.
            if (e == null) return "entry_null";
            // Joining the fields with newlines and lowercasing once lets each substring test cover
            // all three fields case-insensitively, e.g. "C:\Users" in DisplayName matches "c:\";
            // the newline keeps a match from spanning two fields.
            var combined = ((e.SiteName ?? "") + "\n" + (e.DisplayName ?? "") + "\n" +
                            (e.FaviconUrl ?? "")).ToLowerInvariant();
            // Tests run in order and the first match wins, so a value with both a local path and
            // "password" reports only local_path_in_metadata.
            if (combined.Contains("c:\\") || combined.Contains("c:/")) return "local_path_in_metadata";
            if (combined.Contains("%appdata%") || combined.Contains("%localappdata%")) return "local_path_in_metadata";
            if (combined.Contains("ftp://") || combined.Contains("sftp://")) return "ftp_creds_in_metadata";
            // Plain substring test, so any word containing these letters, such as "passwords" in a
            // display name, is flagged.
            if (combined.Contains("password") || combined.Contains("passwd")) return "password_token_in_metadata";
            return null;
        }

        // ===================================================================
        // PHASE B (v13.2.50.9) - Physical metadata files in <project>\.sync\.
        //
        // Goal: make the project folder self-describing on disk. Every project
        // gets a `.sync\project.json` with safe-only metadata and the favicon
        // (when known) is physically stored as `.sync\favicon.ico` so future
        // widgets / Explorer / backup tools can pick it up without any engine
        // running.
        //
        // All operations are SAFE: missing favicon = warning, never fatal.
        // The post-cut entry point is PromoteToProjectMetadata().
        // ===================================================================

        /// <summary>Resolve the <project>\.sync directory for a project name.
        /// Returns null when installRoot or siteName is not resolvable.
        /// Does NOT create the directory.</summary>
        public static string ResolveProjectSyncDir(string installRoot, string siteName)
        {
            if (string.IsNullOrEmpty(installRoot) || string.IsNullOrEmpty(siteName)) return null;
            var projectsDir = Path.Combine(installRoot, "projects");
            // siteName becomes a folder name under projects; a name with separators or ".." is
            // caught by the containment check below.
            var projectDir = Path.Combine(projectsDir, siteName);
            if (!IsInsideFolder(projectsDir, projectDir)) return null;
            // The .sync folder is not created here; writers create it when they need it.
            return Path.Combine(projectDir, ".sync");
        }

        /// <summary>
        /// Returns null whenever ResolveProjectSyncDir does, that is for empty inputs or a siteName
        /// that leads outside projects.
        /// </summary>
        public static string ResolveProjectJsonPath(string installRoot, string siteName)
        {
            var dir = ResolveProjectSyncDir(installRoot, siteName);
            if (string.IsNullOrEmpty(dir)) return null;
            return Path.Combine(dir, "project.json");
        }

        /// <summary>
        /// Same null rule as ResolveProjectJsonPath; the file name is fixed as favicon.ico whatever
        /// the image format.
        /// </summary>
        public static string ResolveProjectFaviconPath(string installRoot, string siteName)
        {
            var dir = ResolveProjectSyncDir(installRoot, siteName);
            if (string.IsNullOrEmpty(dir)) return null;
            return Path.Combine(dir, "favicon.ico");
        }

        /// <summary>Write/update `<project>\.sync\project.json` in the safe
        /// metadata format. Idempotent: rewrites the file every call.
        /// Best-effort - errors are swallowed.
        /// Returns the absolute file path on success or null on failure.</summary>
        public static string WriteProjectJson(
            string installRoot,
            string siteName,
            string projectId,
            string displayName,
            string faviconHash,
            DateTime faviconUpdatedUtc)
        {
            try
            {
                // Both values come from the same resolver, so when path is non-null dir is too.
                var dir = ResolveProjectSyncDir(installRoot, siteName);
                var path = ResolveProjectJsonPath(installRoot, siteName);
                if (path == null) return null;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var json = new StringBuilder();
                json.Append("{\n");
                // Keys are written by hand with JsonEscape; null values become empty strings, so
                // every key is always present.
                json.Append("  \"project_id\": \"").Append(JsonEscape(projectId ?? "")).Append("\",\n");
                json.Append("  \"site_name\": \"").Append(JsonEscape(siteName ?? "")).Append("\",\n");
                // Falls back to siteName only when displayName is null; an empty displayName stays
                // empty.
                json.Append("  \"display_name\": \"").Append(JsonEscape(displayName ?? siteName ?? "")).Append("\",\n");
                // Always written as this fixed relative path, even when no favicon.ico exists, as
                // after a failed download in PromoteToProjectMetadata.
                json.Append("  \"favicon_path\": \".sync/favicon.ico\",\n");
                json.Append("  \"favicon_hash\": \"").Append(JsonEscape(faviconHash ?? "")).Append("\",\n");
                // DateTime.MinValue marks "no favicon" and becomes an empty string; other values
                // get a literal Z without conversion, so callers pass UTC.
                json.Append("  \"favicon_updated_at_utc\": \"")
                    .Append(faviconUpdatedUtc == DateTime.MinValue
                        ? ""
                        : faviconUpdatedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture))
                    .Append("\"\n");
                json.Append("}\n");
                // Success depends on AppPaths.WriteAtomic returning true; false becomes null.
                if (!AppPaths.WriteAtomic(path, json.ToString())) return null;
                return path;
            }
            catch { return null; }
        }

        /// <summary>Try to download the favicon from
        /// <c>https://&lt;siteName&gt;/favicon.ico</c> with a tight timeout.
        /// Returns the response bytes on success or null on any error /
        /// non-200 status. Responses larger than MAX_FAVICON_INLINE_BYTES
        /// return null.</summary>
        public static byte[] HttpFetchFaviconFromDomain(string siteName, int timeoutMs)
        {
            if (string.IsNullOrEmpty(siteName)) return null;
            try
            {
                // siteName goes straight into the URL, so it must be a bare host name; a malformed
                // URL throws and ends in null.
                var req = (HttpWebRequest)WebRequest.Create("https://" + siteName + "/favicon.ico");
                req.Method = "GET";
                // Zero or negative timeouts fall back to 5000 ms.
                req.Timeout = timeoutMs > 0 ? timeoutMs : 5000;
                req.AllowAutoRedirect = true;
                // The version part comes from the running assembly.
                req.UserAgent = "GalsaTra/" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // For 4xx and 5xx statuses GetResponse throws a WebException, which the catch
                // below turns into null; the OK check also rejects other success codes such as
                // 204.
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode != HttpStatusCode.OK) return null;
                    using (var stream = resp.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        var buf = new byte[8192];
                        int n;
                        while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                        {
                            ms.Write(buf, 0, n);
                            // Checked after each read of up to 8192 bytes, so a body of exactly
                            // 65,536 bytes passes and one byte more gives null, even when no
                            // Content-Length was sent.
                            if (ms.Length > MAX_FAVICON_INLINE_BYTES) return null; // safety cap
                        }
                        // An empty 200 response returns an empty array, which ComputeFaviconHash
                        // then turns into null.
                        return ms.ToArray();
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>Post-cut entry point. Attempts to download the favicon
        /// from the domain and, when successful, writes both
        /// `.sync\project.json` and `.sync\favicon.ico` next to each other.
        /// When the download fails, ONLY project.json is written (when not
        /// already present, no favicon.ico) - the project is still usable.
        /// No container files are created at the project root.
        ///
        /// Returns true only when favicon.ico was written; false on
        /// argument/IO error or when no favicon could be downloaded.</summary>
        public static bool PromoteToProjectMetadata(
            string installRoot,
            string siteName,
            string displayName,
            int httpTimeoutMs)
        {
            if (string.IsNullOrEmpty(installRoot) || string.IsNullOrEmpty(siteName))
                return false;
            // Non-null here because siteName was checked non-empty above.
            var projectId = DeriveProjectId(siteName);
            // Step 1: try direct download.
            var bytes = HttpFetchFaviconFromDomain(siteName, httpTimeoutMs);
            // hash is null for null or empty bytes, so the test below succeeds only for a
            // non-empty download.
            var hash = ComputeFaviconHash(bytes);
            if (bytes != null && !string.IsNullOrEmpty(hash))
            {
                // project.json is written before the icon and its result is ignored, so a true
                // return guarantees favicon.ico but not project.json.
                WriteProjectJson(installRoot, siteName, projectId, displayName, hash, DateTime.UtcNow);
                try
                {
                    var dir = ResolveProjectSyncDir(installRoot, siteName);
                    var path = ResolveProjectFaviconPath(installRoot, siteName);
                    // Only a siteName that leads outside projects can make this null.
                    if (path == null) return false;
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // Stores the raw downloaded bytes whatever their actual image format.
                    File.WriteAllBytes(path, bytes);
                    return true;
                }
                catch { return false; }
            }
            // Step 2: no favicon downloadable. Still write project.json so
            // the project is self-describing and the Host/widget knows
            // project_id / display_name.
            try
            {
                var pjson = ResolveProjectJsonPath(installRoot, siteName);
                // An existing project.json is left untouched, so a favicon_hash from an earlier
                // successful download survives a later failed one.
                if (pjson == null || !File.Exists(pjson))
                {
                    // The empty hash and MinValue produce empty favicon_hash and
                    // favicon_updated_at_utc values.
                    WriteProjectJson(installRoot, siteName, projectId, displayName, "", DateTime.MinValue);
                }
            }
            catch { /* swallow */ }
            // False here also follows a successful project.json write, so the result does not tell
            // whether metadata exists.
            return false;
        }

        /// <summary>Remove both <project>\.sync\project.json and
        /// <project>\.sync\favicon.ico when present. Returns true when at
        /// least one file was removed.</summary>
        public static bool RemoveProjectMetadata(string installRoot, string siteName)
        {
            // Two separate try blocks keep the deletions independent: a failure on project.json
            // does not stop removal of favicon.ico.
            bool removed = false;
            try
            {
                var p1 = ResolveProjectJsonPath(installRoot, siteName);
                if (p1 != null && File.Exists(p1)) { File.Delete(p1); removed = true; }
            }
            catch { /* swallow */ }
            try
            {
                var p2 = ResolveProjectFaviconPath(installRoot, siteName);
                if (p2 != null && File.Exists(p2)) { File.Delete(p2); removed = true; }
            }
            catch { /* swallow */ }
            return removed;
        }

        /// <summary>
        /// Escapes quote, backslash and control characters so a value can sit between quotes in
        /// project.json; all other characters, including non-ASCII, pass through unchanged.
        /// </summary>
        private static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                switch (ch)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}

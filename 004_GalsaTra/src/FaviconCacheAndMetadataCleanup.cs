/*
 * Keeps a per-site icon cache on disk under AppPaths.UserDataDir\cache\favicons, and clears a
 * removed project's local artifacts. RefreshIfStale throttles itself with a .lastcheck stamp,
 * hashes the current cached icon, then hands off to FetchAsync; the completion callback re-hashes
 * and fires onChanged only when the content really changed. FetchAsync allows one background fetch
 * per site at a time, through the shared _inFlight set, and skips sites whose .fetchfail marker is
 * under a day old. TryFetchHttpFavicon probes common icon paths over HTTPS and then HTTP, and
 * keeps the first body that decodes as an image. PurgeSiteMetadata is separate: it deletes
 * per-site files in CL.Dir, then marker files, metadata folders and a signed bootstrap file inside
 * the project folder.
 */
namespace GalsaTra
{
    public static class FaviconCacheService
    {
        // Ore di attesa dopo un fetch fallito prima di ritentare.
        public const double FailRetryHours = 24.0;

        /// <summary>
        /// Cartella della cache favicon per un sito.
        /// </summary>
        private static string CacheDirForSite(string siteName)
        {
            // A null site name becomes empty, so the path then ends at the favicons folder itself.
            // Every character that Path.GetInvalidFileNameChars reports for the current platform
            // becomes an underscore, so "site/x" turns into "site_x" and the name stays a single
            // folder level.
            string safe = siteName ?? "";
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            return System.IO.Path.Combine(AppPaths.UserDataDir, "cache", "favicons", safe);
        }


        /// <summary>Ritorna il path della favicon in cache se esiste, altrimenti null.</summary>
        public static string TryGetCached(string siteName)
        {
            string dir = CacheDirForSite(siteName);
            // A missing folder means nothing was ever cached for this site, so no file probes are
            // made.
            if (!System.IO.Directory.Exists(dir)) return null;
            // The .ico name is checked before .png, so when both exist the .ico wins. These are
            // the only two names TryFetchHttpFavicon writes, because every path it probes ends in
            // one of them.
            foreach (string ext in new string[] { "ico", "png" })
            {
                string path = System.IO.Path.Combine(dir, "favicon." + ext);
                if (System.IO.File.Exists(path)) return path;
            }
            return null;
        }

        /// <summary>In background: se l'ultimo controllo è più vecchio di maxAgeHours
        /// riscarica la favicon e chiama onChanged se il contenuto è cambiato.</summary>
        public static void RefreshIfStale(string siteName, SC sc, double maxAgeHours, System.Action onChanged)
        {
            // An empty name or a null sc gives no refresh and no callback. Everything after this
            // runs on a thread-pool thread, so the caller returns at once and onChanged is later
            // invoked off the calling thread.
            if (string.IsNullOrEmpty(siteName) || sc == null) return;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                try
                {
                    string dir = CacheDirForSite(siteName);
                    string stamp = System.IO.Path.Combine(dir, ".lastcheck");
                    try
                    {
                        // Staleness is measured from the stamp's last-write time, not from the
                        // icon file. With maxAgeHours 12 and a stamp written 5 hours ago, the
                        // method returns here and nothing is fetched; an error reading the stamp
                        // falls through to a refresh.
                        if (System.IO.File.Exists(stamp)
                            && (System.DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(stamp)).TotalHours < maxAgeHours) return;
                    }
                    catch { }
                    // The old hash is taken before fetching because a successful fetch overwrites
                    // the favicon file in place. An absent or unreadable file leaves oldHash
                    // empty, so any new icon then counts as changed.
                    string oldPath = TryGetCached(siteName);
                    string oldHash = "";
                    try
                    {
                        if (oldPath != null && System.IO.File.Exists(oldPath))
                            oldHash = ProjectMetadataStore.ComputeFaviconHash(System.IO.File.ReadAllBytes(oldPath)) ?? "";
                    }
                    catch { }
                    try
                    {
                        // The stamp is rewritten before the fetch starts, so the next maxAgeHours
                        // are skipped whatever the fetch outcome, and repeated calls do not each
                        // queue a fetch.
                        if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                        System.IO.File.WriteAllText(stamp, System.DateTime.UtcNow.ToString("o"));
                    }
                    catch { }
                    // The callback only runs when FetchAsync stores a new icon. If a fetch for the
                    // site is already in flight or the failure marker still blocks, it never fires
                    // and onChanged is not called.
                    FetchAsync(siteName, sc, delegate
                    {
                        try
                        {
                            string newPath = TryGetCached(siteName);
                            string newHash = (newPath == null || !System.IO.File.Exists(newPath))
                                ? ""
                                : ProjectMetadataStore.ComputeFaviconHash(System.IO.File.ReadAllBytes(newPath)) ?? "";
                            // An empty new hash never triggers onChanged. Hashes that differ only
                            // in letter case count as equal.
                            if (!string.IsNullOrEmpty(newHash) && !string.Equals(newHash, oldHash, System.StringComparison.OrdinalIgnoreCase))
                            {
                                try { FO.Log("FAVICON-AUTOUPDATE changed site=" + siteName); } catch { }
                                if (onChanged != null) onChanged();
                            }
                        }
                        catch { }
                    });
                }
                catch { }
            });
        }

        /// <summary>True se il marker di fallimento è recente (meno di FailRetryHours,
        /// con 6 minuti di tolleranza per un orologio avanti).</summary>
        internal static bool FailMarkerBlocks(System.DateTime markerUtc, System.DateTime nowUtc)
        {
            // DateTime.MinValue means no marker time is known, so it never blocks.
            if (markerUtc == System.DateTime.MinValue) return false;
            double ageHours = (nowUtc - markerUtc).TotalHours;
            // A negative age down to -0.1 hours still blocks. Worked cases with FailRetryHours at
            // 24: age 23 h blocks; age 24 h or more allows a retry; a marker 5 minutes ahead
            // (-0.083 h) blocks; a marker 10 minutes ahead (-0.167 h) allows a retry.
            return ageHours >= -0.1 && ageHours < FailRetryHours;
        }

        internal static bool IsDecodableImage(byte[] data)
        {
            // Null or empty data is rejected here, so CorePlatform.IsDecodableImage only ever sees
            // a non-empty buffer.
            if (data == null || data.Length == 0) return false;
            return CorePlatform.IsDecodableImage(data);
        }

        /// <summary>Scarica la favicon in background (una sola richiesta per sito alla volta).</summary>
        public static void FetchAsync(string siteName, SC sc, System.Action onSuccess)
        {
            // A null name uses the same key as an empty one. The set compares case-insensitively,
            // so names that differ only in case share one slot.
            string key = siteName ?? "";
            lock (_inFlight)
            {
                // A second request for a site already being fetched returns at once, without
                // queuing work or calling onSuccess.
                if (_inFlight.Contains(key)) return;
                _inFlight.Add(key);
            }
            System.Threading.ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                try
                {
                    string dir = CacheDirForSite(siteName);
                    if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                    string failMarker = System.IO.Path.Combine(dir, ".fetchfail");
                    try
                    {
                        // A recent .fetchfail marker ends the attempt before any network request.
                        // Returning here still runs the finally block, so the in-flight slot is
                        // freed.
                        if (System.IO.File.Exists(failMarker) && FailMarkerBlocks(System.IO.File.GetLastWriteTimeUtc(failMarker), System.DateTime.UtcNow)) return;
                    }
                    catch { }
                    if (TryFetchHttpFavicon(siteName, dir, sc))
                    {
                        // Success clears any failure marker, so later fetches are not held back.
                        try { if (System.IO.File.Exists(failMarker)) System.IO.File.Delete(failMarker); } catch { }
                        FO.Log("FAVICON-CACHE ok (https): " + siteName);
                        // onSuccess runs on this pool thread while the site is still in _inFlight,
                        // so a FetchAsync call made from inside it for the same site is ignored.
                        if (onSuccess != null) onSuccess();
                        return;
                    }
                    // Only a full miss over both schemes writes the marker. That marker then
                    // blocks further fetches for FailRetryHours from now.
                    try { System.IO.File.WriteAllText(failMarker, System.DateTime.UtcNow.ToString("o")); } catch { }
                    FO.Log("FAVICON-CACHE not found over HTTPS/HTTP: " + siteName + " (no FTP; next try in " + FailRetryHours.ToString() + " h)");
                }
                catch (System.Exception ex) { FO.Log("FAVICON-CACHE err: " + siteName + " → " + ex.Message); }
                finally
                {
                    // This runs on every exit path, including the early marker return and
                    // exceptions, so one failure never locks a site out of future fetches.
                    lock (_inFlight) { _inFlight.Remove(key); }
                }
            });
        }

        private static bool TryFetchHttpFavicon(string siteName, string cacheDir, SC sc)
        {
            // A name that yields no dotted host skips the network entirely and counts as a miss.
            string host = DeriveWebHost(siteName);
            if (string.IsNullOrEmpty(host)) return false;
            string[] paths = new string[] {
                "/favicon.ico", "/favicon.png", "/apple-touch-icon.png", "/apple-touch-icon-precomposed.png",
                "/assets/favicon.ico", "/images/favicon.ico", "/img/favicon.ico"
            };
            // Every path is tried over HTTPS before any path over HTTP, up to 14 requests in
            // order, each bounded by the 6-second timeouts below. The first acceptable image ends
            // the search.
            foreach (string scheme in new string[] { "https", "http" })
            {
                foreach (string rel in paths)
                {
                    string url = scheme + "://" + host + rel;
                    try
                    {
                        System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                        req.Method = "GET";
                        req.Timeout = 6000;
                        req.ReadWriteTimeout = 6000;
                        req.UserAgent = "GalsaTra/13";
                        req.AllowAutoRedirect = true;
                        req.MaximumAutomaticRedirections = 3;
                        // Error statuses make GetResponse throw a WebException, and the outer
                        // catch turns that into a move to the next URL. The status check below
                        // also skips any other non-200 success.
                        using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                        {
                            if (resp.StatusCode != System.Net.HttpStatusCode.OK) continue;
                            string ctype = (resp.ContentType ?? "").ToLowerInvariant();
                            // Types such as "image/png" or "image/x-icon" pass. A page served with
                            // another type is skipped before anything is written.
                            if (!ctype.StartsWith("image/") && !ctype.Contains("icon")) continue;
                            // Every listed path has an extension, so the target is always
                            // favicon.ico or favicon.png, the two names TryGetCached looks for.
                            string ext = System.IO.Path.GetExtension(rel);
                            if (string.IsNullOrEmpty(ext)) ext = ".ico";
                            string target = System.IO.Path.Combine(cacheDir, "favicon" + ext);
                            using (System.IO.Stream input = resp.GetResponseStream())
                            using (System.IO.FileStream output = System.IO.File.Create(target))
                            {
                                byte[] buf = new byte[8192];
                                int read;
                                long total = 0;
                                // Al massimo circa 1 MB.
                                while ((read = input.Read(buf, 0, buf.Length)) > 0)
                                {
                                    output.Write(buf, 0, read);
                                    total += read;
                                    // The size check runs after each write, so a larger body stops
                                    // with up to one extra buffer: at most 1048576 + 8191 bytes on
                                    // disk. The cut-off file still goes through the decode check
                                    // below.
                                    if (total > 1048576L) break;
                                }
                            }
                            System.IO.FileInfo fi = new System.IO.FileInfo(target);
                            // An empty body is not accepted, and the loop moves on to the next
                            // URL.
                            if (fi.Exists && fi.Length > 0)
                            {
                                bool ok = false;
                                try { ok = IsDecodableImage(System.IO.File.ReadAllBytes(target)); } catch { }
                                // A body that does not decode is deleted so TryGetCached never
                                // returns it, and the search continues.
                                if (!ok)
                                {
                                    try { System.IO.File.Delete(target); } catch { }
                                    continue;
                                }
                                FO.Log("FAVICON-HTTP hit: " + url + " (" + fi.Length + " bytes)");
                                // The hit URL is stored in sc.Favicon. A failure there does not
                                // undo the cached file or the true result.
                                try { if (sc != null) sc.Favicon = url; } catch { }
                                return true;
                            }
                        }
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>Host web dal nome sito: senza schema, percorso e prefisso "ftp.".
        /// Stringa vuota se non sembra un dominio.</summary>
        private static string DeriveWebHost(string siteName)
        {
            if (string.IsNullOrEmpty(siteName)) return "";
            // Trimming and lowercasing first makes the scheme and "ftp." checks case-insensitive.
            string host = siteName.Trim().ToLowerInvariant();
            if (host.StartsWith("http://")) host = host.Substring(7);
            else if (host.StartsWith("https://")) host = host.Substring(8);
            // Everything from the first slash, backslash, space or tab onward is dropped. Trace:
            // "FTP.Example.com/dir" → "ftp.example.com/dir" → "ftp.example.com" → "example.com".
            int cut = host.IndexOfAny(new char[] { '/', '\\', ' ', '\t' });
            if (cut >= 0) host = host.Substring(0, cut);
            if (host.StartsWith("ftp.")) host = host.Substring(4);
            // A name with no dot, such as "localhost", is treated as not a web host.
            if (!host.Contains(".")) return "";
            return host;
        }

        /// <summary>
        /// Site keys with a fetch queued or running. Every access locks on the set itself, which
        /// all FetchAsync callers share.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _inFlight = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    }

    public static class MetadataCleanupService
    {
        /// <summary>
        /// v12.0.6: pulizia coordinata di TUTTI gli artefatti locali che
        /// GalsaTra associa a un progetto quando questo viene rimosso dalla
        /// lista o cancellato dall'utente — crash log, sync log, idx, state
        /// remoto (cursor, pending_deploy, apply_ledger), E
        /// metadata locale del progetto (.galsatra* + .sync + AI bootstrap).
        ///
        /// L'obiettivo è che dopo una rimozione, la cartella residua del
        /// progetto sia materiale utente puro (lo stesso che l'utente ha
        /// aggiunto o generato fuori da GalsaTra), senza più file invisibili
        /// che GalsaTra ha lasciato dietro.
        ///
        /// I file non toccati: documenti utente, sorgenti generati, file
        /// custom aggiunti manualmente.
        /// </summary>
        public static void PurgeSiteMetadata(string siteName, string projectLocalFolder)
        {
            try
            {
                if (string.IsNullOrEmpty(CL.Dir) || !System.IO.Directory.Exists(CL.Dir)) return;
                // This uses the same underscore replacement as CacheDirForSite, so a site named
                // "a/b" maps to cl_a_b.txt and tl_a_b.idx in CL.Dir.
                string safe = siteName ?? "";
                foreach (char c in System.IO.Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
                string[] candidates = new string[] { "cl_" + safe + ".txt", "tl_" + safe + ".idx" };
                foreach (string fn in candidates)
                {
                    string p = System.IO.Path.Combine(CL.Dir, fn);
                    // Each file is deleted on its own; a failure is caught with its message and
                    // does not stop the others.
                    if (System.IO.File.Exists(p))
                    {
                        try { System.IO.File.Delete(p); FO.Log("CLEANUP: rimosso " + fn); }
                        catch (System.Exception ex) { FO.Log("CLEANUP err: " + fn + ": " + ex.Message); }
                    }
                }

                // v12.0.6: metadata locale del progetto, dove firma GalsaTra.
                if (!string.IsNullOrEmpty(projectLocalFolder) && System.IO.Directory.Exists(projectLocalFolder))
                {
                    // File .galsatra* + sidecar ledger + .sync/ legacy v9.
                    string[] localMarkers = {
                        ".galsatra_pending_deploy", ".galsatra_cursor",
                        ".galsatra_apply_ledger",
                        ".sync/pending_deploy.tsv", ".sync/cursor.txt",
                        ".sync/apply_ledger.tsv", ".sync/incident_state.tsv",
                        ".sync/state.tsv", ".sync/journal_cursor.txt"
                    };
                    // Individual files go first, including those inside .sync; the folder delete
                    // below then removes whatever is left there.
                    foreach (string m in localMarkers)
                    {
                        // The "/" in each list entry becomes a backslash before combining, so the
                        // .sync entries resolve to files inside the .sync subfolder.
                        string pm = System.IO.Path.Combine(projectLocalFolder, m.Replace('/', '\\'));
                        if (System.IO.File.Exists(pm))
                        {
                            try { System.IO.File.Delete(pm); FO.Log("CLEANUP: rimosso " + m + " da " + projectLocalFolder); }
                            catch { }
                        }
                    }
                    // Cartelle .sync e .galsatra di GalsaTra: rimosse interamente.
                    try
                    {
                        // Both metadata folders are removed recursively with all their content,
                        // including files that are not in the marker list.
                        string syncDir = System.IO.Path.Combine(projectLocalFolder, ".sync");
                        if (System.IO.Directory.Exists(syncDir))
                        {
                            // .sync è tradizione GalsaTra v9.x: rimuovila interamente.
                            try { System.IO.Directory.Delete(syncDir, true); FO.Log("CLEANUP: rimosso .sync da " + projectLocalFolder); }
                            catch (System.Exception ex) { FO.Log("CLEANUP .sync err: " + ex.Message); }
                        }
                    }
                    catch { }
                    try
                    {
                        string newDir = System.IO.Path.Combine(projectLocalFolder, ".galsatra");
                        if (System.IO.Directory.Exists(newDir))
                        {
                            try { System.IO.Directory.Delete(newDir, true); FO.Log("CLEANUP: rimosso .galsatra da " + projectLocalFolder); }
                            catch (System.Exception ex) { FO.Log("CLEANUP .galsatra err: " + ex.Message); }
                        }
                    }
                    catch { }
                    // CLAUDE.md AI bootstrap: rimuovilo solo se firmato GalsaTra.
                    try
                    {
                        string cMd = System.IO.Path.Combine(projectLocalFolder, "CLAUDE.md");
                        if (System.IO.File.Exists(cMd))
                        {
                            string head = "";
                            // Only the first 200 characters are read, and the signature must
                            // appear within them; a file that carries it further down is kept. A
                            // read failure leaves head empty, which also keeps the file.
                            try { using (System.IO.StreamReader sr = new System.IO.StreamReader(cMd)) { char[] buf = new char[200]; int n = sr.Read(buf, 0, 200); head = new string(buf, 0, System.Math.Max(0, n)); } } catch { }
                            if (head.IndexOf("GalsaTra-managed project:", System.StringComparison.Ordinal) >= 0)
                            {
                                try { System.IO.File.Delete(cMd); FO.Log("CLEANUP: rimosso CLAUDE.md (GalsaTra-authored) da " + projectLocalFolder); } catch { }
                            }
                            else
                            {
                                FO.Log("CLEANUP: CLAUDE.md NON rimosso (non GalsaTra-authored) in " + projectLocalFolder);
                            }
                        }
                    }
                    catch { }

                    // Se la cartella è dentro la radice projects\ ed è
                    // rimasta vuota dopo la pulizia, la rimuoviamo.
                    try
                    {
                        string projectsRoot = System.IO.Path.Combine(AppPaths.BaseDir, "projects");
                        string abs = System.IO.Path.GetFullPath(projectLocalFolder).TrimEnd('\\');
                        // The trailing backslash in the prefix makes a sibling such as projects2
                        // fail the match. The projects root itself never matches, so only folders
                        // strictly inside it qualify.
                        if (abs.StartsWith(System.IO.Path.GetFullPath(projectsRoot).TrimEnd('\\') + "\\", System.StringComparison.OrdinalIgnoreCase))
                        {
                            // This step runs after all the metadata removal, so a folder that held
                            // only those artifacts is now empty. The non-recursive delete fails on
                            // any folder that still has entries.
                            if (System.IO.Directory.GetFileSystemEntries(abs).Length == 0)
                            {
                                try { System.IO.Directory.Delete(abs, false); FO.Log("CLEANUP: rimossa cartella progetto vuota " + abs); }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }

                FO.Log("CLEANUP completato per progetto: " + siteName);
            }
            catch (System.Exception ex) { FO.Log("CLEANUP err globale: " + ex.Message); }
        }
    }
}

/*
 * Finds a site's favicon bytes and lists the folders of a remote FTP directory. CoreFavicons.Read
 * tries the favicon cache first. It then tries the first favicon.ico or favicon.png found in a
 * fixed list of folders under sc.Fo. Schedule starts at most one fetch and one refresh per site
 * while the process runs, tracked in two static sets guarded by one lock that ResetForTests
 * clears. CoreFtpFolders.List fills an SC from the connection arguments and gates on FO.TLS.
 * ListDetailed then sends an FTP LIST through FtpWebRequest and parses Unix-style and DOS-style
 * lines into sorted folder names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GalsaTra.App.Areas.Projects
{
    // -------------------------------------------------------------------------------------
    //  Seams
    // -------------------------------------------------------------------------------------

    // Favicon of a site: the cached file, or one found in the site's local folder; a fetch
    // or refresh is scheduled at most once per site per run. FetchOverride/RefreshOverride
    // replace FaviconCacheService.FetchAsync/RefreshIfStale (run synchronously); null
    // restores the real calls. ResetForTests clears the per-site sets and the hooks.
    public static class CoreFavicons
    {
        /// <summary>
        /// When a hook is set, Schedule calls it in place of the cache service, and the sandbox
        /// check is skipped.
        /// </summary>
        internal static Action<string, SC, Action> FetchOverride;
        internal static Action<string, SC, Action> RefreshOverride;

        /// <summary>
        /// Never throws: an empty site, no match, an empty file or any I/O error all give null. A
        /// failing cache lookup is treated like a cache miss.
        /// </summary>
        public static byte[] Read(string site, SC sc)
        {
            try
            {
                if (string.IsNullOrEmpty(site))
                    return null;
                string favPath = null;
                try
                {
                    favPath = FaviconCacheService.TryGetCached(site);
                }
                catch
                {
                    favPath = null;
                }
                if (favPath == null && sc != null && !string.IsNullOrEmpty(sc.Fo))
                {
                    // Folders are tried in SubDirs order and names in Names order, and the first
                    // existing file wins. For example, images/favicon.png is used only when sc.Fo
                    // and its .sync folder hold neither name.
                    foreach (string sub in SubDirs)
                    {
                        string dir = sub.Length == 0 ? sc.Fo : Path.Combine(sc.Fo, sub);
                        if (!Directory.Exists(dir))
                            continue;
                        foreach (string name in Names)
                        {
                            string candidate = Path.Combine(dir, name);
                            if (File.Exists(candidate))
                            {
                                favPath = candidate;
                                break;
                            }
                        }
                        if (favPath != null)
                            break;
                    }
                }
                if (favPath == null)
                    return null;
                byte[] data = File.ReadAllBytes(favPath);
                // An empty file counts as no favicon.
                return data.Length == 0 ? null : data;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// haveFavicon picks the refresh path and its set, otherwise the fetch path and its set.
        /// The two sets are separate, so one site can get one fetch and one refresh.
        /// </summary>
        public static void Schedule(string site, SC sc, bool haveFavicon, Action onChanged)
        {
            try
            {
                if (string.IsNullOrEmpty(site) || sc == null)
                    return;
                HashSet<string> scheduled = haveFavicon ? _refreshed : _fetched;
                // The site is marked before the call runs, so a failed or skipped attempt is not
                // repeated. Both sets ignore case, so "Example.com" and "example.com" count as one
                // site.
                lock (_lk)
                {
                    // one attempt per site per run: never retry-hammer a host without a favicon
                    if (!scheduled.Add(site))
                        return;
                }
                Action<string, SC, Action> hook = haveFavicon ? RefreshOverride : FetchOverride;
                if (hook != null)
                {
                    hook(site, sc, onChanged);
                    return;
                }
                // In sandbox mode the real services are skipped, but the site stays marked.
                if (AppPaths.IsSandboxMode)
                    return;
                if (haveFavicon)
                    FaviconCacheService.RefreshIfStale(site, sc, 24.0, onChanged);
                else
                    FaviconCacheService.FetchAsync(site, sc, onChanged);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears both sets under the lock and removes both hooks, so the next Schedule for any
        /// site runs again through the real services.
        /// </summary>
        internal static void ResetForTests()
        {
            lock (_lk)
            {
                _fetched.Clear();
                _refreshed.Clear();
            }
            FetchOverride = null;
            RefreshOverride = null;
        }

        private static readonly object _lk = new object();
        private static readonly HashSet<string> _fetched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _refreshed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly string[] Names = new string[] { "favicon.ico", "favicon.png" };
        /// <summary>
        /// The empty first entry makes Read look directly in sc.Fo before any sub-folder.
        /// </summary>
        private static readonly string[] SubDirs = new string[] { "", ".sync", "images", "img", "assets", "static", "public" };
    }

    // FTP folder browser: lists the sub-folder names of a remote directory.
    internal static class CoreFtpFolders
    {
        // Sorted sub-folder names of a directory; null when it cannot be listed.
        internal static List<string> List(string encryption, string host, int port,
                                          string user, string password, string path)
        {
            try
            {
                // The arguments go into a new SC with Pr set to "FTP" and En defaulting to "None".
                // When FO.TLS returns false the result is null.
                SC sc = new SC();
                sc.Pr = "FTP";
                sc.En = encryption ?? "None";
                sc.Ho = host;
                sc.Po = port;
                sc.Us = user;
                sc.Pa = password;
                sc.Ro = path;
                List<string> listing;
                if (!FO.TLS(sc, path, out listing))
                    return null;
                // A failed detailed listing comes back as an empty list, so callers get null only
                // from the gate or an exception.
                List<string> lines = ListDetailed(sc, path);
                return lines ?? new List<string>();
            }
            catch (Exception ex)
            {
                // The failure is logged with path and message; an error from the log call itself
                // is swallowed so null is still returned.
                try
                {
                    FO.Log("FTP_BROWSER_LIST_FAIL path=" + path + " ex=" + ex.Message);
                }
                catch
                {
                }
                return null;
            }
        }

        // Folder entries of a LIST: Unix lines starting with 'd' (the name follows the
        // eighth field) or DOS lines with <DIR>; "." and ".." are skipped.
        private static List<string> ListDetailed(SC sc, string path)
        {
            List<string> names = new List<string>();
            try
            {
                string url = "ftp://" + sc.Ho;
                if (sc.Po > 0 && sc.Po != 21)
                    url += ":" + sc.Po;
                if (!path.StartsWith("/"))
                    path = "/" + path;
                url += path;
                if (!url.EndsWith("/"))
                    url += "/";
                // Passive, binary mode with no keep-alive and a 15-second timeout, so each call
                // opens and closes its own connection.
                FtpWebRequest req = (FtpWebRequest)WebRequest.Create(url);
                req.Credentials = new NetworkCredential(sc.Us, sc.Pa);
                // Same rule as FO's requests: a blank or no-encryption label stays plain.
                req.EnableSsl = FO._EncryptionRequiresSsl(sc.En);
                req.Method = "LIST";
                req.UseBinary = true;
                req.UsePassive = true;
                req.KeepAlive = false;
                req.Timeout = 15000;
                using (FtpWebResponse resp = (FtpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (string.IsNullOrEmpty(line)) continue;
                        bool dir = false;
                        string name = null;
                        // A Unix-style line starting with 'd' is a folder. Eight
                        // whitespace-separated fields are skipped and the rest of the line is the
                        // name, so a name like "my dir" keeps its inner space.
                        if (line.Length > 0 && line[0] == 'd')
                        {
                            dir = true;
                            int i = 0, lim = line.Length, fields = 0;
                            while (i < lim && fields < 8)
                            {
                                while (i < lim && (line[i] == ' ' || line[i] == '\t')) i++;
                                while (i < lim && line[i] != ' ' && line[i] != '\t') i++;
                                fields++;
                            }
                            while (i < lim && (line[i] == ' ' || line[i] == '\t')) i++;
                            if (i < lim) name = line.Substring(i);
                        }
                        else if (line.IndexOf("<DIR>", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            dir = true;
                            int p = line.IndexOf("<DIR>", StringComparison.OrdinalIgnoreCase);
                            if (p + 5 < line.Length) name = line.Substring(p + 5).Trim();
                        }
                        // Entries with no name and the "." and ".." entries are dropped.
                        if (dir && !string.IsNullOrEmpty(name) && name != "." && name != "..")
                            names.Add(name);
                    }
                }
                // Names are sorted by ordinal comparison that ignores case.
                names.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Any failure, including one partway through reading, returns null rather than a
                // partial list.
                try { FO.Log("FTP_BROWSER_LIST_DETAIL_FAIL path=" + path + " ex=" + ex.Message); } catch { }
                return null;
            }
            return names;
        }

    }
}

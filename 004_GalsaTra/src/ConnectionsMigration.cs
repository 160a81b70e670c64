/*
 * Moves project connections that older versions kept in the local config (a site's Legacy block)
 * to the server. Besides config.txt, such blocks survive in the config's derived copies: the
 * dated config.txt.bak-* files and the signed-in account's hidden projects. DerivedLegacyOf
 * gathers those blocks per site, OfferJson writes one block as a connections offer (host, port,
 * user, folders and databases, never a password), and ScrubDerivedCopies drops the blocks of the
 * sites the server confirmed from the derived copies, once config.txt itself is clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsaTra
{
    internal static class ConnectionsMigration
    {
        /// <summary>Site → the Legacy blocks found for it in the derived copies (site names compare without case).</summary>
        internal static Dictionary<string, List<SC>> DerivedLegacyOf(string cfgFile, string baseDir, string uid)
        {
            var map = new Dictionary<string, List<SC>>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in DerivedFiles(cfgFile, baseDir, uid))
            {
                AC ac;
                try { ac = ReadConfig(file); } catch { continue; }
                if (ac == null || ac.Sites == null) continue;
                foreach (var kv in ac.Sites)
                {
                    if (string.IsNullOrEmpty(kv.Key) || kv.Value == null || kv.Value.Legacy == null) continue;
                    List<SC> l;
                    if (!map.TryGetValue(kv.Key, out l)) { l = new List<SC>(); map[kv.Key] = l; }
                    l.Add(kv.Value.Legacy);
                }
            }
            return map;
        }

        /// <summary>
        /// The offer body for ProjectConnectionsClient.Offer. A null legacy offers no connection,
        /// which still tells the server this computer has nothing left to migrate for the site.
        /// </summary>
        internal static string OfferJson(string site, string workstation, SC legacy, ProjectConnectionsClient.State state)
        {
            var b = new StringBuilder();
            b.Append("{\"action\":\"offer\",\"project\":").Append(MiniJson.Q(site ?? ""));
            b.Append(",\"workstation\":").Append(MiniJson.Q(workstation ?? ""));
            b.Append(",\"expected_revision\":").Append(state != null ? state.Revision : 0);
            if (legacy != null && !string.IsNullOrEmpty(legacy.Ho))
            {
                var h = new ProjectConnectionsClient.Hosting
                {
                    Protocol = legacy.Pr, Encryption = legacy.En, Host = legacy.Ho, Port = legacy.Po,
                    User = legacy.Us, RemoteRoot = legacy.Ro
                };
                b.Append(",\"hosting\":{").Append(ProjectConnectionsClient.HostingFields(h)).Append('}');
            }
            b.Append(",\"mysql\":[");
            bool first = true;
            if (legacy != null)
            {
                if (!string.IsNullOrEmpty(legacy.MyHo))
                {
                    AppendMySql(b, ref first, "primary", legacy.MyHo, legacy.MyPo, legacy.MyUs, legacy.MyDb, legacy.MyDbDef);
                }
                if (legacy.MyConns != null)
                    foreach (MyConn c in legacy.MyConns)
                        if (c != null && !string.IsNullOrEmpty(c.Ho))
                            AppendMySql(b, ref first, string.IsNullOrEmpty(c.OrigLabel) ? c.Label : c.OrigLabel, c.Ho, c.Po, c.Us, c.Db, c.DbDef);
            }
            b.Append("]}");
            return b.ToString();
        }

        /// <summary>Removes the confirmed sites' Legacy blocks from the derived copies; returns how many files changed.</summary>
        internal static int ScrubDerivedCopies(string cfgFile, string baseDir, string uid, List<string> confirmed)
        {
            if (confirmed == null || confirmed.Count == 0) return 0;
            var done = new HashSet<string>(confirmed, StringComparer.OrdinalIgnoreCase);
            int changed = 0;
            foreach (string file in DerivedFiles(cfgFile, baseDir, uid))
            {
                try
                {
                    AC ac = ReadConfig(file);
                    if (ac == null || ac.Sites == null) continue;
                    bool any = false;
                    foreach (var kv in ac.Sites)
                        if (kv.Value != null && kv.Value.Legacy != null && done.Contains(kv.Key)) { kv.Value.Legacy = null; any = true; }
                    if (!any) continue;
                    string tmp = file + ".tmp";
                    ZeroLocalState.WriteDurable(tmp, SJ.Ser(ac));
                    File.Replace(tmp, file, null);
                    changed++;
                }
                catch { }
            }
            return changed;
        }

        private static void AppendMySql(StringBuilder b, ref bool first, string id, string host, int port, string user, string dbs, string dbDefault)
        {
            var row = new ProjectConnectionsClient.MySql { ConnectionId = id ?? "", Label = id ?? "", Host = host ?? "", Port = port, User = user ?? "", DbDefault = dbDefault ?? "" };
            foreach (string d in (dbs ?? "").Split(','))
                if (d.Trim().Length > 0) row.DbNames.Add(d.Trim());
            if (!first) b.Append(',');
            first = false;
            b.Append("{\"connection_id\":").Append(MiniJson.Q(row.ConnectionId)).Append(",\"fields\":{")
             .Append(ProjectConnectionsClient.MySqlFields(row)).Append("}}");
        }

        // The dated .bak-* copies beside config.txt, then the account's hidden-projects file.
        private static List<string> DerivedFiles(string cfgFile, string baseDir, string uid)
        {
            var files = new List<string>();
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(cfgFile));
                foreach (string f in Directory.GetFiles(dir, Path.GetFileName(cfgFile) + ".bak-*"))
                    if (!f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) files.Add(f);
            }
            catch { }
            if (!string.IsNullOrEmpty(uid))
            {
                string hidden = HiddenProjects.FileOf(baseDir, uid);
                if (File.Exists(hidden)) files.Add(hidden);
            }
            return files;
        }

        private static AC ReadConfig(string file)
        {
            string text = File.ReadAllText(file, Encoding.UTF8);
            if (text.IndexOf('\uFFFD') >= 0 || !ZeroLocalState.LooksLikeCompleteConfig(text)) return null;
            return SJ.Des(text);
        }
    }
}

/*
 * Projects set aside when another account signs in on this computer. Each account's hidden
 * projects are kept as a configuration file of their own (the same format as config.txt, with
 * only those sites) in hidden_projects/<account key>.txt under the data folder, where the account
 * key is a hash of the user id, so no id shows in a file name. AccountIsolation hides the previous
 * account's sites there and takes the signing-in account's back; Remove drops restored sites once
 * config.txt holds them; ScrubSecrets applies the config's secret rule to every hidden file, as to
 * the config's other derived copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra
{
    internal static class HiddenProjects
    {
        private static readonly object _lk = new object();

        internal static string Dir(string baseDir) { return Path.Combine(baseDir ?? "", "hidden_projects"); }

        internal static string FileOf(string baseDir, string userId)
        {
            byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(userId ?? ""));
            return Path.Combine(Dir(baseDir), Convert.ToHexString(h, 0, 12).ToLowerInvariant() + ".txt");
        }

        /// <summary>The account's hidden sites (empty when none or unreadable).</summary>
        internal static Dictionary<string, SC> Of(string baseDir, string userId)
        {
            lock (_lk)
            {
                AC ac = Read(FileOf(baseDir, userId));
                return ac != null ? new Dictionary<string, SC>(ac.Sites, StringComparer.OrdinalIgnoreCase) : new Dictionary<string, SC>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Adds the sites to the account's hidden file (a site already there is replaced). Throws
        /// when the file cannot be written, so the caller keeps the sites in its config.
        /// </summary>
        internal static void Hide(string baseDir, string userId, Dictionary<string, SC> sites)
        {
            if (sites == null || sites.Count == 0) return;
            lock (_lk)
            {
                string file = FileOf(baseDir, userId);
                AC ac = Read(file) ?? new AC();
                foreach (var kv in sites) ac.Sites[kv.Key] = kv.Value;
                Write(file, ac);
            }
        }

        /// <summary>Drops the named sites from the account's hidden file; the file goes when empty.</summary>
        internal static void Remove(string baseDir, string userId, List<string> keys)
        {
            if (keys == null || keys.Count == 0) return;
            lock (_lk)
            {
                string file = FileOf(baseDir, userId);
                AC ac = Read(file);
                if (ac == null) return;
                bool changed = false;
                foreach (string k in keys)
                    if (k != null && ac.Sites.Remove(k)) changed = true;
                if (!changed) return;
                if (ac.Sites.Count == 0) File.Delete(file);
                else Write(file, ac);
            }
        }

        /// <summary>Applies the secret rule of today's config to every hidden file; returns how many changed.</summary>
        internal static int ScrubSecrets(string baseDir, AC today)
        {
            string dir = Dir(baseDir);
            if (!Directory.Exists(dir)) return 0;
            int changed = 0;
            lock (_lk)
            {
                foreach (string file in Directory.GetFiles(dir, "*.txt"))
                {
                    try { if (ZeroLocalState.ScrubSecretsInConfigFile(file, today)) changed++; }
                    catch { }
                }
            }
            return changed;
        }

        private static AC Read(string file)
        {
            if (!File.Exists(file)) return null;
            string text = File.ReadAllText(file, Encoding.UTF8);
            if (!ZeroLocalState.LooksLikeCompleteConfig(text)) return null;
            AC ac = SJ.Des(text);
            if (ac != null && ac.Sites == null) ac.Sites = new Dictionary<string, SC>();
            return ac;
        }

        private static void Write(string file, AC ac)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string tmp = file + ".tmp";
            ZeroLocalState.WriteDurable(tmp, SJ.Ser(ac));
            File.Move(tmp, file, true);
        }
    }
}

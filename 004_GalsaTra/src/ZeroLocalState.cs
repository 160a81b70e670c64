/*
 * Decides whether FTP and MySQL secrets may stay in the local configuration and strips the ones
 * that may not. It applies this to the live configuration, to older generations and to derived
 * .bak- copies, and it maps vault answers to password-field states, cues and texts. VaultHasFtp
 * feeds MayPersistFtpSecret, which both Purge and ApplySecretRuleToOldGeneration call, so live and
 * archived data follow the same rule. Every write goes through WriteDurable to a .tmp sibling that
 * then replaces or becomes the target. LooksLikeCompleteConfig gates every read, so a truncated
 * file is set aside or left alone rather than overwritten.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// Regole di storage zero: quali segreti possono restare su questo PC,
    /// purga delle copie locali, scrittura e recupero della configurazione
    /// e testi del campo password.
    /// </summary>
    internal static class ZeroLocalState
    {
        /// <summary>Testo mostrato quando il vault conserva la password ma non riesce a decifrarla.</summary>
        internal const string VaultUnreadableText
            = "The password in the GalsaTra vault cannot be read: type it again";

        /// <summary>
        /// Esiste la credenziale FTP di questo progetto,
        /// anche se la password e' nel vault e non su questo PC.
        /// </summary>
        internal static bool VaultHasFtp(string site, SC s)
        {
            // Resta FALSE se la configurazione non arriva.
            if (s == null) return false;
            // Solo l'ESISTENZA conta, non lo stato.
            if (!string.IsNullOrEmpty(s.CredentialId)) return true;
            // Il server ha scritto ServerManaged: credenziale gestita.
            if (s.CredentialStatus == "ServerManaged") return true;
            // Riscontro locale dall'indice del vault: nessuna chiamata di rete.
            try { if (!string.IsNullOrEmpty(ProjectAuthorityIndex.VaultCredentialId(site))) return true; }
            catch { /* index illeggibile: fallback resta FALSE */ }
            // Reached only when there is no CredentialId, no ServerManaged status and no index
            // entry, or when the index lookup threw.
            return false;
        }

        /// <summary>
        /// Persistenza di un segreto FTP ammessa solo per i file
        /// locali / cache: nessuna password puo' essere riscritta
        /// quando esiste un riscontro vault.
        /// </summary>
        internal static bool MayPersistFtpSecret(string site, SC s)
        {
            // With no site configuration there is nothing to judge, so persistence is refused.
            if (s == null) return false;
            // had is true when either PaEnc or Pa holds a value; either one counts as a stored FTP
            // secret.
            bool had = !string.IsNullOrEmpty(s.PaEnc) || !string.IsNullOrEmpty(s.Pa);
            // With no secret present the answer is false. Purge only calls this after checking for
            // a secret, while ApplySecretRuleToOldGeneration relies on the false result to blank
            // fields that are already empty.
            if (!had) return false;
            // Any vault evidence, including a CredentialId just linked by Purge, forbids a local
            // copy.
            if (VaultHasFtp(site, s)) return false;
            // Una password rifiutata dall'hosting (NeedsReauth) o revocata
            // dal server NON va ripersistita.
            if (s.CredentialStatus == "revoked"
                || s.CredentialStatus == "NeedsReauth") return false;
            // Only reached for a present secret with no vault evidence and a status that is
            // neither revoked nor NeedsReauth.
            return true;
        }

        /// <summary>
        /// Persistenza di un segreto MySQL: ammessa solo per una
        /// credenziale legacy SENZA CredId.
        /// </summary>
        internal static bool MayPersistMySqlSecret(string credId)
        {
            // An empty or null id marks a legacy credential that may keep its local secret. Any
            // non-empty id, for example "abc", is a vault reference, so the answer is false and
            // the caller clears the local copy.
            return string.IsNullOrEmpty(credId);
        }

        /// <summary>
        /// Purga delle copie locali.
        ///
        /// Regole:
        ///  - segreti MySQL con CredId valorizzato
        ///    (riferimento vault) -> vuoti;
        ///  - segreti FTP con riscontro vault -> vuoti;
        ///  - credenziali FTP revocate o da reinserire -> nessun segreto persistente;
        ///  - CredentialId / CredentialStatus derivati da riscontro
        ///    gia' posseduto;
        ///  - Pid allineato all'identita' canonica del progetto.
        /// </summary>
        internal static PurgeReport Purge(AC cfg)
        {
            // The report starts with all counters at zero and is returned as is for a null
            // configuration.
            PurgeReport rep = new PurgeReport();
            if (cfg == null || cfg.Sites == null) return rep;
            // Copia delle voci: i siti vengono modificati sul posto
            // mentre si itera.
            List<KeyValuePair<string, SC>> items;
            // If taking the snapshot throws, the empty report is returned and nothing is purged.
            try { items = new List<KeyValuePair<string, SC>>(cfg.Sites); }
            catch { return rep; }
            // The snapshot is a copy of the entries, but each SC object in it is shared with
            // cfg.Sites, so edits below land in the live configuration.
            foreach (KeyValuePair<string, SC> kv in items)
            {
                string site = kv.Key;
                SC s = kv.Value;
                if (s == null) continue;
                // This try covers one site, and a later catch skips it. A site that fails halfway
                // keeps whatever changes were already made, and the loop moves on to the next
                // site.
                try
                {
                    // -- CredentialId / CredentialStatus derivati dall'indice del vault
                    string credId = "";
                    // A failing index lookup is treated as having no vault id.
                    try { credId = ProjectAuthorityIndex.VaultCredentialId(site) ?? ""; } catch { }
                    // A link is added only when the site has none yet and is not revoked, so a
                    // revoked site never gains a vault link here.
                    if (string.IsNullOrEmpty(s.CredentialId) && credId != ""
                            && s.CredentialStatus != "revoked")
                    {
                        s.CredentialId = credId;
                        // ServerManaged survives the link. Any other status, for example empty or
                        // NeedsReauth, becomes AvailableCloud.
                        if (s.CredentialStatus != "ServerManaged")
                            s.CredentialStatus = "AvailableCloud";
                        rep.CredentialLinksSet++;
                    }
                    // -- segreti, nel sito e nella sua copia legacy
                    foreach (SC cur in new SC[] { s, s.Legacy })
                    {
                        // Legacy is often null, and the loop over { s, s.Legacy } has to skip that
                        // slot.
                        if (cur == null) continue;
                        if (!string.IsNullOrEmpty(cur.PaEnc) || !string.IsNullOrEmpty(cur.Pa))
                        {
                            // Runs after the linking step above. A CredentialId set there makes
                            // VaultHasFtp true, so the same pass clears the FTP secret of a site
                            // that was just linked.
                            if (!MayPersistFtpSecret(site, cur))
                            {
                                cur.PaEnc = "";
                                cur.Pa = "";
                                rep.FtpPurged++;
                                // Sites lists each site once, however many secrets were cleared in
                                // it.
                                if (!rep.Sites.Contains(site)) rep.Sites.Add(site);
                            }
                        }
                        if (!string.IsNullOrEmpty(cur.MyPaEnc) || !string.IsNullOrEmpty(cur.MyPa))
                        {
                            // The site-level MySQL secret is judged by MyCredId.
                            if (!MayPersistMySqlSecret(cur.MyCredId))
                            {
                                cur.MyPaEnc = ""; cur.MyPa = "";
                                rep.MySqlPurged++;
                                if (!rep.Sites.Contains(site)) rep.Sites.Add(site);
                            }
                        }
                        if (cur.MyConns != null)
                        {
                            // Each connection is judged by its own CredId, independently of the
                            // site-level MyCredId.
                            foreach (MyConn c in cur.MyConns)
                            {
                                if (c == null) continue;
                                if (!string.IsNullOrEmpty(c.PaEnc) || !string.IsNullOrEmpty(c.Pa))
                                {
                                    if (!MayPersistMySqlSecret(c.CredId))
                                    {
                                        c.PaEnc = ""; c.Pa = "";
                                        rep.MySqlPurged++;
                                        if (!rep.Sites.Contains(site)) rep.Sites.Add(site);
                                    }
                                }
                            }
                        }
                    }
                    // -- ServerManaged derivato dalla membership in cache
                    if (string.IsNullOrEmpty(s.PaEnc) && string.IsNullOrEmpty(s.Pa)
                            && string.IsNullOrEmpty(s.CredentialId)
                            && s.CredentialStatus != "ServerManaged"
                            && s.CredentialStatus != "revoked"
                            && s.CredentialStatus != "NeedsReauth")
                    {
                        // Reached only for a site left with no FTP secret, no vault link and no
                        // status that is already settled; membership decides whether it becomes
                        // ServerManaged.
                        bool memberOfProject = false;
                        // A failing cache lookup counts as not a member, and the status stays as
                        // it is.
                        try { memberOfProject = ProjectMembership.FindCached(site) != null; }
                        catch { }
                        if (memberOfProject)
                        {
                            s.CredentialStatus = "ServerManaged";
                            rep.CredentialLinksSet++;
                            if (!rep.Sites.Contains(site)) rep.Sites.Add(site);
                        }
                    }
                    // -- Pid canonico
                    string canonPid = "";
                    // An empty result or a thrown exception leaves Pid untouched.
                    try { canonPid = ProjectAuthorityIndex.CanonicalProjectId(site) ?? ""; }
                    catch { }
                    if (canonPid != "" && canonPid != s.Pid)
                    {
                        s.Pid = canonPid;
                        rep.PidsSet++;
                    }
                }
                catch { }
            }
            // The caller reads Changed to decide whether the configuration needs to be written
            // back.
            return rep;
        }

        /// <summary>
        /// Scrive la configurazione su un file temporaneo e poi lo sostituisce
        /// al file vero; infine ritira il vecchio config.txt.bak.
        /// </summary>
        internal static void WriteConfigAtomic(string cfgFile, string data)
        {
            // The temporary file sits next to the target, so File.Replace and File.Move work
            // within one directory and one volume.
            string tmp = cfgFile + ".tmp";
            WriteDurable(tmp, data);
            // File.Replace needs an existing destination, so a first write uses File.Move instead.
            // The null backup argument means no backup file is made.
            if (File.Exists(cfgFile))
                File.Replace(tmp, cfgFile, null);
            else
                File.Move(tmp, cfgFile);
            // Runs only after the new configuration is in place, and a failure here never undoes
            // that write. Only the exception type name is passed to FO.Log.
            try { RetireLegacyBak(cfgFile, data); }
            catch (Exception ex)
            {
                try { FO.Log("CONFIG legacy config.txt.bak left in place (error " + ex.GetType().Name + ")"); } catch { }
            }
        }

        /// <summary>Scrittura UTF-8 con BOM, write-through e flush su disco.</summary>
        internal static void WriteDurable(string path, string data)
        {
            // Passing true makes GetPreamble return the UTF-8 BOM. GetBytes never includes it,
            // which is why the preamble is written separately.
            UTF8Encoding enc = new UTF8Encoding(true);
            byte[] preamble = enc.GetPreamble();
            // Null data is written as an empty body, so the file holds just the BOM.
            byte[] body = enc.GetBytes(data ?? "");
            // FileMode.Create truncates an existing file, and FileShare.None keeps other openers
            // out during the write. WriteThrough plus Flush(true) push the bytes to disk before
            // the method returns.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                fs.Write(preamble, 0, preamble.Length);
                fs.Write(body, 0, body.Length);
                fs.Flush(true);
            }
        }

        /// <summary>
        /// Carica la configurazione. Se il file e' illeggibile come configurazione
        /// completa viene messo da parte (.corrupt-...) e si riparte da una
        /// configurazione vuota; null se non si puo' leggere o mettere da parte.
        /// </summary>
        internal static AC LoadConfigOrSetAside(string cfgFile, out string setAside)
        {
            // setAside stays empty unless the file really is moved aside.
            setAside = "";
            // A missing file is not an error: the caller gets a fresh empty configuration.
            if (!File.Exists(cfgFile)) return new AC();
            string text = null;
            // A read failure leaves text null, and the method later returns null without touching
            // the file.
            try { text = File.ReadAllText(cfgFile, Encoding.UTF8); }
            catch { text = null; }
            AC cfg = null;
            // Parsing is attempted only on text that passes the structural check, so a truncated
            // file never reaches SJ.Des.
            if (text != null && LooksLikeCompleteConfig(text))
            {
                try { cfg = SJ.Des(text); }
                catch { cfg = null; }
                // Success needs a non-null Sites; any other outcome falls through to setting the
                // file aside.
                if (cfg != null && cfg.Sites != null) return cfg;
            }
            // A file that could not even be read is not moved, because nothing is known about its
            // content.
            if (text == null) return null;
            // The name takes the form of the file name plus ".corrupt-yyyyMMdd-HHmmssZ" in UTC, in
            // the same folder as the configuration.
            string baseName = Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(cfgFile)),
                Path.GetFileName(cfgFile) + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "Z");
            string target = baseName;
            int n = 1;
            // If the name is taken, suffixes are tried in order: "~1", then "~2", and so on until
            // a free name is found.
            while (File.Exists(target))
            {
                target = baseName + "~" + n.ToString();
                n++;
            }
            // If the move fails, null is returned and the original file stays where it is, so the
            // caller does not write over it.
            try { File.Move(cfgFile, target); }
            catch (Exception ex)
            {
                try { FO.Log("CONFIG config.txt unreadable and could not be set aside (" + ex.GetType().Name + "): not overwritten"); } catch { }
                return null;
            }
            setAside = target;
            try { FO.Log("CONFIG config.txt unreadable (" + text.Length.ToString() + " chars): kept as " + Path.GetFileName(target) + ", starting from an empty configuration"); } catch { }
            // Only after a successful move does the caller start from an empty configuration.
            return new AC();
        }

        /// <summary>Applica le regole sui segreti alle copie .bak-* derivate; ritorna quante sono cambiate.</summary>
        internal static int ScrubDerivedBakCopies(string cfgFile, AC oggi)
        {
            // Counts only the files that were actually rewritten.
            int changed = 0;
            string dir = Path.GetDirectoryName(Path.GetFullPath(cfgFile));
            string prefix = Path.GetFileName(cfgFile) + ".bak-";
            // Matches every file whose name starts with the configuration name plus ".bak-", in
            // the configuration's folder. Leftover ".tmp" files are skipped.
            foreach (string file in Directory.GetFiles(dir, prefix + "*"))
            {
                if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                // A file that cannot be read or rewritten is skipped and not counted, and the rest
                // are still processed.
                try
                {
                    if (ScrubSecretsInConfigFile(file, oggi)) changed++;
                }
                catch { }
            }
            return changed;
        }

        /// <summary>
        /// Rewrites one archived configuration in place, and only when the secret rule actually
        /// removes something. It returns true exactly when the file was replaced.
        /// </summary>
        internal static bool ScrubSecretsInConfigFile(string path, AC oggi)
        {
            string text = File.ReadAllText(path, Encoding.UTF8);
            // ReadAllText turns invalid UTF-8 bytes into U+FFFD, so rewriting such text would lose
            // those bytes; the file is left as it is.
            if (text.IndexOf('\uFFFD') >= 0 || !LooksLikeCompleteConfig(text)) return false;
            AC cfg = SJ.Des(text);
            if (cfg == null || cfg.Sites == null) return false;
            string before = SecretFingerprint(cfg);
            // An empty fingerprint means no secrets are present, so there is nothing to remove.
            if (before.Length == 0) return false;
            ApplySecretRuleToOldGeneration(cfg, oggi);
            // Comparing fingerprints, not whole texts, means a file is rewritten only when a
            // secret field was emptied, never just because SJ.Ser formats differently.
            if (SecretFingerprint(cfg) == before) return false;
            string tmp = path + ".tmp";
            // Uses the same temporary-then-replace pattern as WriteConfigAtomic, so a crash leaves
            // either the old file or the new one.
            WriteDurable(tmp, SJ.Ser(cfg));
            File.Replace(tmp, path, null);
            return true;
        }

        /// <summary>
        /// Lists which sites and connections carry a secret, without the values. For example, site
        /// "a" with an FTP secret and a connection labelled "db" gives "a:ftp;a:c:db;".
        /// </summary>
        private static string SecretFingerprint(AC ac)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, SC> kv in ac.Sites)
            {
                SC s = kv.Value;
                if (s == null) continue;
                // When Legacy is present, the Legacy object is inspected instead of the site, the
                // same choice ApplySecretRuleToOldGeneration makes.
                s = s.Legacy ?? s;
                if (!string.IsNullOrEmpty(s.PaEnc) || !string.IsNullOrEmpty(s.Pa))
                    sb.Append(kv.Key).Append(":ftp;");
                if (!string.IsNullOrEmpty(s.MyPaEnc) || !string.IsNullOrEmpty(s.MyPa))
                    sb.Append(kv.Key).Append(":my;");
                if (s.MyConns != null)
                {
                    foreach (MyConn c in s.MyConns)
                    {
                        if (c == null) continue;
                        if (!string.IsNullOrEmpty(c.PaEnc) || !string.IsNullOrEmpty(c.Pa))
                            sb.Append(kv.Key).Append(":c:").Append(c.Label).Append(';');
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Ritira il vecchio config.txt.bak: ne fa una copia datata senza i segreti
        /// gia' nel vault, verifica che la copia rilegga ogni sito e solo allora
        /// cancella l'originale. Ritorna il percorso della copia, null se lasciato.
        /// </summary>
        internal static string RetireLegacyBak(string cfgFile, string currentConfigText)
        {
            // Always works on the file name plus ".bak", next to the configuration.
            string bak = cfgFile + ".bak";
            if (!File.Exists(bak)) return null;
            // A read error is not caught here; it propagates to the catch in WriteConfigAtomic.
            string text = File.ReadAllText(bak, Encoding.UTF8);
            string problem = null;
            AC old = null;
            if (text.IndexOf('\uFFFD') >= 0)
                problem = "not valid UTF-8";
            else if (!LooksLikeCompleteConfig(text))
                problem = "not a complete configuration (truncated or not JSON)";
            else
            {
                try { old = SJ.Des(text); }
                catch { old = null; }
                if (old == null || old.Sites == null)
                    problem = "SJ.Des could not read it";
            }
            // If any check failed, the .bak is kept, no copy is made and null is returned.
            if (problem != null)
            {
                try { FO.Log("CONFIG legacy config.txt.bak left in place: " + problem + " - no copy made, nothing deleted"); } catch { }
                return null;
            }
            // The current configuration is parsed from the text just written. If that fails,
            // current is null and only the old generation's own state decides which secrets go.
            AC current = null;
            try
            {
                if (!string.IsNullOrEmpty(currentConfigText))
                    current = SJ.Des(currentConfigText);
            }
            catch { current = null; }
            // Scrubs old in place; the serialized result is what gets compared with existing
            // copies and written.
            ApplySecretRuleToOldGeneration(old, current);
            string scrubbed = SJ.Ser(old);
            string dir = Path.GetDirectoryName(Path.GetFullPath(cfgFile));
            string prefix = Path.GetFileName(cfgFile) + ".bak-";
            string copy = null;
            // An existing copy with identical text is reused, so running again on the same .bak
            // does not create duplicates.
            foreach (string file in Directory.GetFiles(dir, prefix + "*"))
            {
                if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    if (File.ReadAllText(file, Encoding.UTF8) == scrubbed)
                    {
                        copy = file;
                        break;
                    }
                }
                catch { }
            }
            if (copy == null)
            {
                // The suffix comes from the .bak's last write time in UTC, so the same .bak always
                // maps to the same name, for example config.txt.bak-yyyyMMdd-HHmmssZ.
                DateTime written = File.GetLastWriteTimeUtc(bak);
                string target = Path.Combine(dir, prefix + written.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "Z");
                // An identical copy would have been found above, so an existing file with this
                // name has other content; it is never overwritten.
                if (File.Exists(target))
                {
                    try { FO.Log("CONFIG legacy config.txt.bak left in place: " + Path.GetFileName(target) + " already exists with other content"); } catch { }
                    return null;
                }
                // Writing to a .tmp and then moving it means a partial copy never carries the
                // final name.
                string tmp = target + ".tmp";
                File.WriteAllText(tmp, scrubbed, Encoding.UTF8);
                File.Move(tmp, target);
                copy = target;
            }
            AC readBack = null;
            try { readBack = SJ.Des(File.ReadAllText(copy, Encoding.UTF8)); }
            catch { readBack = null; }
            // Every site of the old generation must be present in the copy as read back from disk.
            // Otherwise the .bak is kept.
            foreach (string site in old.Sites.Keys)
            {
                if (readBack == null || readBack.Sites == null || !readBack.Sites.ContainsKey(site))
                {
                    try { FO.Log("CONFIG legacy config.txt.bak left in place: the copy " + Path.GetFileName(copy) + " does not read back every site"); } catch { }
                    return null;
                }
            }
            // Deleted only after a copy exists and has been verified.
            File.Delete(bak);
            try
            {
                FO.Log("CONFIG legacy config.txt.bak kept as " + Path.GetFileName(copy) + " ("
                    + old.Sites.Count.ToString() + " sites; secrets already in the vault removed, vault-pending ones kept)");
            }
            catch { }
            return copy;
        }

        /// <summary>
        /// Toglie da una generazione vecchia della configurazione i segreti che non
        /// possono restare, tenendo conto anche dello stato attuale (oggi).
        /// </summary>
        internal static void ApplySecretRuleToOldGeneration(AC vecchia, AC oggi)
        {
            // Changes vecchia in place; oggi is only read.
            if (vecchia == null || vecchia.Sites == null) return;
            foreach (KeyValuePair<string, SC> kv in vecchia.Sites)
            {
                string site = kv.Key;
                SC s = kv.Value;
                if (s == null) continue;
                // now stays null for a site that no longer exists today; that site is then judged
                // only by its old state.
                SC now = null;
                if (oggi != null && oggi.Sites != null)
                    oggi.Sites.TryGetValue(site, out now);
                // Both sides are compared through Legacy when it is present, so the rule applies
                // to the same layer that SecretFingerprint inspects.
                s = s.Legacy ?? s;
                if (now != null && now.Legacy != null)
                    now = now.Legacy;
                // The FTP secret goes if the old rule forbids it, or if today's entry shows vault
                // evidence or a revoked or NeedsReauth status. For example, an old Pa is cleared
                // when today's site has a CredentialId, even though the old entry has none.
                if (!MayPersistFtpSecret(site, s)
                    || (now != null && (VaultHasFtp(site, now) || now.CredentialStatus == "revoked" || now.CredentialStatus == "NeedsReauth")))
                {
                    s.PaEnc = "";
                    s.Pa = "";
                }
                // A non-empty MyCredId today means the MySQL password now lives in the vault, so
                // the old copy goes.
                if (!MayPersistMySqlSecret(s.MyCredId) || (now != null && !string.IsNullOrEmpty(now.MyCredId)))
                {
                    s.MyPaEnc = "";
                    s.MyPa = "";
                }
                if (s.MyConns != null)
                {
                    foreach (MyConn c in s.MyConns)
                    {
                        if (c == null) continue;
                        MyConn nowConn = null;
                        if (now != null && now.MyConns != null)
                        {
                            foreach (MyConn other in now.MyConns)
                            {
                                // Connections are matched by Label, and the first match wins. An
                                // old connection with no match today is judged only by its own
                                // CredId.
                                if (other != null && other.Label == c.Label)
                                {
                                    nowConn = other;
                                    break;
                                }
                            }
                        }
                        if (!MayPersistMySqlSecret(c.CredId) || (nowConn != null && !string.IsNullOrEmpty(nowConn.CredId)))
                        {
                            c.PaEnc = "";
                            c.Pa = "";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Il testo e' un oggetto JSON completo con "sites": parentesi bilanciate,
        /// stringhe chiuse e nulla dopo la chiusura.
        /// </summary>
        internal static bool LooksLikeCompleteConfig(string t)
        {
            // Null or empty text is never a configuration.
            if (string.IsNullOrEmpty(t)) return false;
            // Outer whitespace is trimmed first, then a leading BOM is removed.
            string s = t.Trim().TrimStart('\uFEFF');
            if (s.Length < 2 || s[0] != '{' || s[s.Length - 1] != '}') return false;
            // Only checks that the quoted word appears somewhere in the text, even inside a value;
            // it does not confirm a key named sites.
            if (s.IndexOf("\"sites\"", StringComparison.Ordinal) < 0) return false;
            int depth = 0;
            bool inString = false;
            bool escaped = false;
            // Braces and brackets inside string literals are ignored. An escaped quote, such as
            // \", does not end a string.
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (inString)
                {
                    if (escaped) escaped = false;
                    else if (ch == '\\') escaped = true;
                    else if (ch == '"') inString = false;
                }
                else if (ch == '"') inString = true;
                else if (ch == '{' || ch == '[') depth++;
                else if (ch == '}' || ch == ']')
                {
                    // Curly and square brackets share a single counter, so their kinds are not
                    // matched against each other.
                    depth--;
                    if (depth < 0) return false;
                    // Closing the outer object before the last character means text follows it.
                    // For example, {"sites":1}{} is rejected at the first closing brace.
                    if (depth == 0 && i != s.Length - 1) return false;
                }
            }
            // A truncated file usually ends with an open bracket or an unclosed string, and either
            // one fails here.
            return depth == 0 && !inString;
        }

        /// <summary>
        /// True for any non-empty value other than "member", ignoring case: "owner" gives true,
        /// "MEMBER" gives false, and null or empty gives false.
        /// </summary>
        internal static bool IsNonMemberAccess(string access)
        {
            return !string.IsNullOrEmpty(access)
                && !string.Equals(access, "member", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Dopo una revoca cancella la cartella .galsatra del progetto e le
        /// conoscenze in memoria dell'agente.
        /// </summary>
        internal static bool WipeRevokedProjectKnowledge(string site, SC s)
        {
            // The folder to wipe is built from s.Fo, so without it nothing is removed.
            if (s == null || string.IsNullOrEmpty(s.Fo)) return false;
            bool wiped = false;
            try
            {
                string dir = Path.Combine(s.Fo, ".galsatra");
                if (Directory.Exists(dir))
                {
                    // Recursive delete: the whole .galsatra tree under s.Fo is removed.
                    Directory.Delete(dir, true);
                    wiped = true;
                }
            }
            catch (Exception ex)
            {
                // A failed delete is only passed to FO.Log; the in-memory cleanup below still
                // runs.
                try { FO.Log("ZEROLOCAL wipe .galsatra failed site=" + site + " ex=" + ex.Message); } catch { }
            }
            // These two calls run whether or not a folder existed or was deleted.
            try { AgentReadCache.OnSessionEnd(site, false); } catch { }
            try { AgentCapability.DropProject(site); } catch { }
            if (wiped)
            {
                try { FO.Log("ZEROLOCAL project knowledge wiped after revocation site=" + site); } catch { }
            }
            // True only when the folder existed and its deletion succeeded.
            return wiped;
        }

        /// <summary>
        /// Gives the field state before any vault reply. A local plaintext wins; without one, a
        /// revoked or NeedsReauth status needs entry, and anything else shows Checking until
        /// PasswordFieldFromVault replaces it.
        /// </summary>
        internal static FtpPasswordField PasswordFieldFor(string site, SC s, string localPlain)
        {
            if (!string.IsNullOrEmpty(localPlain)) return FtpPasswordField.OnThisPc;
            if (s == null) return FtpPasswordField.None;
            if (s.CredentialStatus == "revoked" || s.CredentialStatus == "NeedsReauth")
                return FtpPasswordField.NeedsEntry;
            return FtpPasswordField.Checking;
        }

        /// <summary>
        /// This overload treats the stored password as readable.
        /// </summary>
        internal static FtpPasswordField PasswordFieldFromVault(bool reached, bool stored, bool canReveal, out VaultAnswer answer)
        {
            return PasswordFieldFromVault(reached, stored, false, canReveal, out answer);
        }

        /// <summary>
        /// Checks run in order: reachability, then presence, then readability, then reveal rights.
        /// An unreadable record reports NotStored, so the save logic asks for a new password. For
        /// example, reached, stored, readable but not revealable gives ServerManaged with answer
        /// Stored.
        /// </summary>
        internal static FtpPasswordField PasswordFieldFromVault(bool reached, bool stored, bool unreadable, bool canReveal, out VaultAnswer answer)
        {
            if (!reached)
            {
                answer = VaultAnswer.Unknown;
                return FtpPasswordField.VaultUnreachable;
            }
            if (!stored)
            {
                answer = VaultAnswer.NotStored;
                return FtpPasswordField.NeedsEntry;
            }
            if (unreadable)
            {
                answer = VaultAnswer.NotStored;
                return FtpPasswordField.VaultUnreadable;
            }
            answer = VaultAnswer.Stored;
            if (!canReveal) return FtpPasswordField.ServerManaged;
            return FtpPasswordField.InVault;
        }

        /// <summary>
        /// This overload treats the field as edited and the vault answer as unknown.
        /// </summary>
        internal static bool FtpPasswordForSave(string site, SC old, string ho, string us, string typed, out string toSave)
        {
            return FtpPasswordForSave(site, old, ho, us, typed, false, VaultAnswer.Unknown, out toSave);
        }

        /// <summary>
        /// Returns whether the save has a usable FTP password. toSave is non-empty only when
        /// something was typed; an empty toSave with true means the vault copy is kept.
        /// </summary>
        internal static bool FtpPasswordForSave(string site, SC old, string ho, string us, string typed, bool untouched, VaultAnswer answer, out string toSave)
        {
            toSave = "";
            bool keeps = KeepsVaultFtp(site, old, ho, us, answer);
            // An untouched field keeps the vault copy without looking at typed.
            if (untouched && keeps) return true;
            // Non-blank typed text wins, even over a valid vault copy.
            if (!string.IsNullOrWhiteSpace(typed))
            {
                toSave = typed;
                return true;
            }
            // With a blank field, the save is acceptable only if the vault copy stays valid. For
            // example, a changed host with an empty field gives false.
            return keeps;
        }

        internal static bool KeepsVaultFtp(string site, SC old, string ho, string us)
        {
            return KeepsVaultFtp(site, old, ho, us, VaultAnswer.Unknown);
        }

        /// <summary>La password nel vault resta valida solo se server e utente non cambiano.</summary>
        internal static bool KeepsVaultFtp(string site, SC old, string ho, string us, VaultAnswer answer)
        {
            // NotStored is final. An Unknown answer falls back to the local evidence in
            // VaultHasFtp.
            if (old == null || answer == VaultAnswer.NotStored) return false;
            if (answer != VaultAnswer.Stored && !VaultHasFtp(site, old)) return false;
            // Hosts are trimmed and compared ignoring case; users are trimmed and compared
            // exactly. So " Example.com" matches "example.com", but "User" does not match "user".
            if (string.Equals((old.Ho ?? "").Trim(), (ho ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                return string.Equals((old.Us ?? "").Trim(), (us ?? "").Trim(), StringComparison.Ordinal);
            return false;
        }

        /// <summary>
        /// "" = lascia invariata, null = nessuna password, altrimenti la password digitata.
        /// </summary>
        internal static string MySqlPasswordForSave(string typed, string original, bool isEdit, bool untouched, VaultAnswer answer)
        {
            // missing means there is no local original and the vault has confirmed it holds
            // nothing, so leaving the field unchanged would leave no password at all.
            bool missing = string.IsNullOrEmpty(original) && answer == VaultAnswer.NotStored;
            // An untouched edit keeps the current password, unless that password is missing.
            if (isEdit && untouched && !missing) return "";
            if (string.IsNullOrWhiteSpace(typed))
            {
                // A blank field means no password for a new entry or a missing one; in any other
                // edit it keeps the current one. Trace: isEdit true, untouched false, typed "",
                // original "x" gives "".
                if (!isEdit || missing) return null;
                return "";
            }
            // Retyping exactly the original value counts as unchanged.
            if (isEdit && typed == (original ?? "")) return "";
            return typed;
        }

        /// <summary>
        /// None and OnThisPc fall to the default and show no cue.
        /// </summary>
        internal static string PasswordFieldCue(FtpPasswordField f)
        {
            switch (f)
            {
                case FtpPasswordField.InVault:
                    return "Stored in the GalsaTra vault";
                case FtpPasswordField.ServerManaged:
                    return "Kept by the GalsaTra server";
                case FtpPasswordField.NeedsEntry:
                    return "Password needed: type it again";
                case FtpPasswordField.Checking:
                    return "Checking the GalsaTra vault...";
                case FtpPasswordField.VaultUnreachable:
                    return "Could not check the GalsaTra vault";
                case FtpPasswordField.VaultUnreadable:
                    return VaultUnreadableText;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Defaults to the FTP wording with no error detail.
        /// </summary>
        internal static string PasswordFieldExplanation(FtpPasswordField f)
        {
            return PasswordFieldExplanation(f, "FTP", "");
        }

        internal static string PasswordFieldExplanation(FtpPasswordField f, string what, string error)
        {
            // A null or empty what falls back to "FTP".
            string kind = string.IsNullOrEmpty(what) ? "FTP" : what;
            switch (f)
            {
                case FtpPasswordField.InVault:
                    return "The " + kind + " password of this project is in your GalsaTra vault, not on this PC. The eye shows it after GalsaTra sends a one-time code to your email.\n\nLeave the field as it is to keep the password in the vault unchanged (server and user must stay the same). Type a new password only if you want to replace it.";
                case FtpPasswordField.ServerManaged:
                    return "The " + kind + " password of this project is not on this PC, so there is nothing to show here. The GalsaTra server keeps the project credential and works with it on your behalf. GalsaTra shows a project password only to a project owner, and only one stored by a project owner.\n\nLeave the field empty to keep it unchanged (server and user must stay the same). Type a new password only if you want to replace it.";
                case FtpPasswordField.NeedsEntry:
                    return "GalsaTra has no usable " + kind + " password for this project: the vault does not have it, it was revoked or rejected by the hosting, or the copy on this PC cannot be read.\n\nType the password and save the project: GalsaTra stores it in your GalsaTra vault.";
                case FtpPasswordField.Checking:
                    return "GalsaTra is asking the vault whether it keeps the " + kind + " password of this project. Try again in a moment.";
                case FtpPasswordField.VaultUnreachable:
                    // The error text appears in parentheses only when it is non-empty.
                    return "GalsaTra could not check the vault" + (string.IsNullOrEmpty(error) ? "" : " (" + error + ")") + ", so it does not know whether the " + kind + " password of this project is there, and it shows nothing.\n\nLeaving the field empty changes nothing: whatever GalsaTra keeps stays as it is (server and user must stay the same). Type the password to replace it. Reopen the project when GalsaTra is online to see it.";
                case FtpPasswordField.VaultUnreadable:
                    return "The password in the GalsaTra vault cannot be read: type it again.\n\nThe GalsaTra vault keeps a record for the " + kind + " password of this project, but it cannot decrypt it: GalsaTra cannot show it, count its characters or work with it.\n\nType the password and save the project: GalsaTra stores it again in your GalsaTra vault.";
                default:
                    return "";
            }
        }

        internal static string RevealCodePrompt(string what, string maskedTo, bool sent, string note)
        {
            string kind = string.IsNullOrEmpty(what) ? "FTP" : what;
            // A null or empty masked address falls back to a generic phrase.
            string to = string.IsNullOrEmpty(maskedTo) ? "your account email" : maskedTo;
            // sent chooses between a newly sent code and one sent earlier that is still valid.
            string text = (sent
                    ? "GalsaTra sent a one-time code to " + to + "."
                    : "A code sent to " + to + " a moment ago is still valid.")
                + " Type it to show the " + kind + " password on this PC. For 10 minutes after that, GalsaTra on this PC shows project passwords without asking again.";
            // A note goes first, separated from the prompt by a blank line.
            if (!string.IsNullOrEmpty(note)) return note + "\n\n" + text;
            return text;
        }

        /// <summary>
        /// Purge fills these counters. Changed is true when any counter is above zero. Sites holds
        /// only the sites whose secrets were cleared or that became ServerManaged, each listed
        /// once.
        /// </summary>
        internal sealed class PurgeReport
        {
            public int FtpPurged;
            public int MySqlPurged;
            public int PidsSet;
            public int CredentialLinksSet;
            public bool Changed
            {
                get { return FtpPurged + MySqlPurged + PidsSet + CredentialLinksSet > 0; }
            }
            public List<string> Sites = new List<string>();
        }

        /// <summary>
        /// OnThisPc and None come only from PasswordFieldFor; the vault-based states come from
        /// PasswordFieldFromVault, except that PasswordFieldFor can also give NeedsEntry or
        /// Checking.
        /// </summary>
        internal enum FtpPasswordField
        {
            None = 0,
            OnThisPc = 1,
            InVault = 2,
            ServerManaged = 3,
            NeedsEntry = 4,
            Checking = 5,
            VaultUnreachable = 6,
            VaultUnreadable = 7,
        }

        /// <summary>
        /// Unknown means no vault reply was used. PasswordFieldFromVault also reports NotStored for
        /// a record it cannot decrypt.
        /// </summary>
        internal enum VaultAnswer
        {
            Unknown = 0,
            Stored = 1,
            NotStored = 2,
        }
    }
}

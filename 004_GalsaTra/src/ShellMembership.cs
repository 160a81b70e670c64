/*
 * Reacts on the workstation to the server's view of project membership and moves local credentials
 * toward the server. The membership checks and Purge wrap the authority index, the hydrator's role
 * table and the local-state purger, so any exception becomes a neutral answer instead of reaching
 * the caller. The two vault reconcilers take a snapshot of pending FTP or MySQL passwords under
 * VaultHost.CfgLock, push each one outside the lock, and relink the config entry only after the
 * server accepts it. Connection sync is three calls that share ConnSync items: ConnectionsPlan
 * picks member projects, ConnectionsNetwork reads and offers to the server, and ConnectionsFinish
 * writes results back and clears confirmed legacy copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace GalsaTra
{
    // ShellMembership — l'atto eseguibile del principio "il progetto vive nell'account live".
    //
    //   ProjectMembership    = VERITA'  (chi puo' parlare, su quali progetti, e' il SERVER)
    //   CloudProjectRegistryHydrator = il WITNESS (rileva la transizione)
    //   ShellMembership      = l'ATTO (reagisce: pulisce il locale, adotta i progetti)
    public static class ShellMembership
    {
        /// <summary> Il gancio reale. Lo collega la shell; null = nessuno ascolta. </summary>
        public static Action<CloudProjectRegistryHydrator.HydrateReport> Hook
        {
            // The property stores nothing of its own: it reads and writes the hydrator's static
            // OnMembershipApplied. Assigning a handler replaces whatever was there rather than
            // adding to it, and assigning null detaches it.
            get { return CloudProjectRegistryHydrator.OnMembershipApplied; }
            set { CloudProjectRegistryHydrator.OnMembershipApplied = value; }
        }

        // Accesso del server per il sito; "" quando sconosciuto o in errore.
        public static string AccessOf(string site)
        {
            // A null site is looked up as the empty string. Both a null answer and any exception
            // come back as "", so callers never get null from here.
            try { return ProjectAuthorityIndex.Access(site ?? "") ?? ""; }
            catch { return ""; }
        }

        /// <summary> Non-member secondo la tabella di accesso dei progetti. </summary>
        public static bool IsNonMember(string site)
        {
            // A failure while reading the access table gives false, so an error never classes a
            // site as non-member.
            try
            {
                return ZeroLocalState.IsNonMemberAccess(
                    ProjectAuthorityIndex.Access(site ?? ""));
            }
            catch { return false; }
        }

        /// <summary> Toglie dal locale cio' che il sito revocato aveva lasciato. </summary>
        public static bool WipeRevokedProjectKnowledge(string site, SC sc)
        {
            // Any exception from the local wipe is turned into false, so a caller cannot tell a
            // thrown error from a false result of the wipe itself.
            try { return ZeroLocalState.WipeRevokedProjectKnowledge(site, sc); }
            catch { return false; }
        }

        public static void InvalidateMembership()
        {
            try { ProjectMembership.Invalidate(); }
            catch { }
        }

        // -------- identita'+ruolo --------

        /// <summary> Vero se il server ha negato il sito oppure se il ruolo e' collaboratore. </summary>
        public static bool IsCollaboratorOn(string site)
        {
            try
            {
                // A server denial takes precedence: it counts as collaborator even when no role is
                // recorded for the site.
                if (MembersClient.IsDenied(site)) return true;
                string role = null;
                // ProjectRoles is a shared dictionary owned by the hydrator, so the lookup locks
                // on it. A missing entry leaves role null.
                lock (CloudProjectRegistryHydrator.ProjectRoles)
                {
                    CloudProjectRegistryHydrator.ProjectRoles.TryGetValue(site ?? "", out role);
                }
                // The comparison ignores case, so "Collaborator" also matches. A null role never
                // matches and yields false.
                return string.Equals(role, "collaborator", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>La pulizia di cio che e' del proprietario: credenziali, segreti,
        /// pid e i riferimenti al vault, piu' le copie derivate della config.</summary>
        public static PurgeResult Purge(AC cfg, string cfgFile, string baseDir, string why)
        {
            ZeroLocalState.PurgeReport rep;
            // If the core purge throws, nothing else runs and the caller gets null, which LogPurge
            // treats as nothing to report.
            try { rep = ZeroLocalState.Purge(cfg); }
            catch { return null; }
            var r = new PurgeResult();
            try
            {
                // The derived-copy scrub runs even when the core purge returned a null report. Its
                // count is the sum of both scrubbers' counts, one working from cfgFile and one
                // from baseDir.
                int scrubbed = ZeroLocalState.ScrubDerivedBakCopies(cfgFile, cfg)
                    + HiddenProjects.ScrubSecrets(baseDir, cfg);
                r.DerivedCopiesScrubbed = scrubbed;
                if (scrubbed > 0) FO.Log("ZEROLOCAL derived copies scrubbed why=" + why + " files=" + scrubbed);
            }
            catch { }
            // With no report, the result carries only the scrub count, and Changed stays false.
            if (rep == null) return r;
            r.Changed = rep.Changed;
            r.FtpPurged = rep.FtpPurged;
            r.MySqlPurged = rep.MySqlPurged;
            r.PidsSet = rep.PidsSet;
            r.CredentialLinksSet = rep.CredentialLinksSet;
            // Sites is copied into a new list so the result does not share the report's
            // collection.
            r.Sites = new List<string>(rep.Sites);
            return r;
        }
        public static void LogPurge(string why, PurgeResult r)
        {
            // A null result, as Purge returns when the core purge throws, logs nothing.
            if (r == null) return;
            try
            {
                // Sites are joined with "|", so sites a and b are logged as sites=[a|b].
                FO.Log("ZEROLOCAL purge why=" + why
                    + " ftp_purged=" + r.FtpPurged + " mysql_purged=" + r.MySqlPurged
                    + " pid_set=" + r.PidsSet + " vault_links=" + r.CredentialLinksSet
                    + " sites=[" + string.Join("|", r.Sites.ToArray()) + "]");
            }
            catch { }
        }

        static bool StillAlive(VaultHost h)
        {
            // A host without an Alive callback counts as alive. A callback that throws counts as
            // ended, which stops the reconcile loops.
            try { return h.Alive == null || h.Alive(); } catch { return false; }
        }

        static void Save(VaultHost h)
        {
            // A missing Save callback is skipped and a throwing one is ignored, so the in-memory
            // change stays even if persisting it fails.
            try { if (h.Save != null) h.Save(); } catch { }
        }

        /// <summary>VAULT_RECONCILE: scopre le credenziali gia salvate ma rimaste
        /// non-online e le rimanda al server. La credenziale resta locale se il server declina.</summary>
        public static int VaultReconcilePending(string bearer, VaultHost h)
        {
            // Counts only pushes that TryVaultStorePending reported as done, and that includes
            // entries found already linked to a vault credential.
            int done = 0;
            try
            {
                // Without a bearer, host or config there is nothing to push. The backoff check
                // sits in its own try so that a failure inside it does not block the pass.
                if (string.IsNullOrEmpty(bearer) || h == null || h.Cfg == null) return 0;
                try { if (Backoff429State.ShouldSkip()) return 0; } catch { }
                string live = null;
                // If the live user id cannot be read it stays null, and the account guard below
                // then lets the pass go on.
                try { live = h.LiveUserId != null ? h.LiveUserId() : null; } catch { }
                // Candidates are gathered under CfgLock into this snapshot, so the network calls
                // below run without holding the lock.
                var work = new List<KeyValuePair<string, SC>>();
                lock (h.CfgLock)
                {
                    if (h.Cfg.Sites == null) return 0;
                    // cfg legata a un altro account -> niente push al vault altrui.
                    if (!string.IsNullOrEmpty(h.Cfg.LastUserId) && !string.IsNullOrEmpty(live)
                        && !string.Equals(h.Cfg.LastUserId, live, StringComparison.Ordinal))
                    {
                        // The guard fires only when both ids are known and differ. With either one
                        // empty, the pass continues.
                        try { FO.Log("VAULT_RECONCILE_SKIP_ACCOUNT_MISMATCH"); } catch { }
                        return 0;
                    }
                    foreach (var kv in h.Cfg.Sites)
                    {
                        SC sc = kv.Value;
                        // A site qualifies only if its config says a vault push is pending and it
                        // has both host and user, fields the store call sends.
                        if (sc != null && sc.IsVaultPending() && !string.IsNullOrEmpty(sc.Ho) && !string.IsNullOrEmpty(sc.Us))
                            work.Add(kv);
                    }
                }
                if (work.Count == 0) return 0;
                FO.Log("VAULT_RECONCILE_START pending=" + work.Count);
                foreach (var kv in work)
                {
                    if (!StillAlive(h)) break;
                    string site = kv.Key; SC sc = kv.Value;
                    // Pending state is checked again under the lock because the entry may have
                    // changed since the snapshot was taken.
                    bool stillPending; lock (h.CfgLock) { stillPending = sc != null && sc.IsVaultPending(); }
                    if (!stillPending) continue;
                    // Un solo push per sito alla volta.
                    if (!AppLog.TryMarkVaultStoreInFlight(site)) continue;
                    try
                    {
                        // The retry gate is asked inside the try, so even when it says to skip,
                        // the finally still clears the in-flight mark taken just above.
                        if (!AppLog.ShouldRetryVaultStore(site, 4)) continue;
                        if (TryVaultStorePending(sc, site, bearer, h)) done++;
                    }
                    finally { AppLog.ClearVaultStoreInFlight(site); }
                    // Only sites that reached the push pause here; skipped sites move on at once.
                    // With the default PauseMs of 5000, three pushed sites add about 15 seconds,
                    // the pause after the last one included.
                    if (h.PauseMs > 0) try { System.Threading.Thread.Sleep(h.PauseMs); } catch { }
                }
                FO.Log("VAULT_RECONCILE_DONE pending=" + work.Count + " pushed=" + done);
            }
            catch (Exception ex) { try { FO.Log("VAULT_RECONCILE_EX ex=" + ex.Message); } catch { } }
            return done;
        }

        /// <summary>
        /// Pushes one site's FTP password to the vault. It returns true when the site ends up
        /// linked to a vault credential; false leaves the local password in place for a later pass.
        /// </summary>
        static bool TryVaultStorePending(SC sc, string site, string bearer, VaultHost h)
        {
            if (sc == null || string.IsNullOrEmpty(site) || string.IsNullOrEmpty(bearer)) return false;
            string enc, plain, host, user, ro; int port;
            // The fields are copied under CfgLock so decryption and the network call can use
            // stable values without holding the lock.
            lock (h.CfgLock)
            {
                // Nothing is stored when neither an encrypted nor a plain password is present.
                // This check comes before the link check, so a linked entry with no local password
                // returns false.
                if (string.IsNullOrEmpty(sc.PaEnc) && string.IsNullOrEmpty(sc.Pa)) return false;
                // Gia' collegata a una credenziale del vault: niente da salvare.
                if (!string.IsNullOrEmpty(sc.CredentialId)) return true;
                if (string.IsNullOrEmpty(sc.Ho) || string.IsNullOrEmpty(sc.Us)) return false;
                enc = sc.PaEnc; plain = sc.Pa; host = sc.Ho; user = sc.Us; port = sc.Po; ro = sc.Ro;
            }
            // The backoff is checked again here because time may have passed since the caller's
            // check, for example during the pause between sites.
            try { if (Backoff429State.ShouldSkip()) return false; } catch { }
            // The encrypted form takes priority; the plain field is used only when PaEnc is empty.
            string pw = string.IsNullOrEmpty(enc) ? plain : SecretStore.Decrypt(enc);
            // PaEnc presente ma non decifrabile su questo utente: mai salvare "" nel vault.
            if (!string.IsNullOrEmpty(enc) && string.IsNullOrEmpty(pw))
            {
                try { FO.Log("VAULT_STORE_DPAPI_FAIL site=" + site + " (undecryptable local blob)"); }
                catch { }
                bool markedDec = false;
                lock (h.CfgLock)
                {
                    SC scDec;
                    // The entry is looked up again by site rather than through sc. A revoked
                    // status is left as it is; any other status becomes NeedsReauth.
                    if (h.Cfg.Sites != null && h.Cfg.Sites.TryGetValue(site, out scDec)
                        && scDec != null && scDec.CredentialStatus != "revoked")
                    {
                        scDec.CredentialStatus = "NeedsReauth";
                        markedDec = true;
                    }
                }
                // Save runs outside the lock, and only when a status was actually changed.
                if (markedDec) Save(h);
                return false;
            }
            if (string.IsNullOrEmpty(pw))
            {
                try { FO.Log("VAULT_STORE_EMPTY_PLAIN site=" + site); }
                catch { }
                return false;
            }
            try
            {
                // The store call runs outside the lock. pw is dropped right after so this method
                // holds no plaintext once it is sent.
                var stRaw = CredentialVaultClient.Store(bearer, site, host, user, port, ro, pw);
                pw = null;
                if (stRaw != null && stRaw.Ok && !string.IsNullOrEmpty(stRaw.CredentialId))
                {
                    bool upd = false;
                    try
                    {
                        lock (h.CfgLock)
                        {
                            SC scLive;
                            // The result goes to the entry currently in h.Cfg.Sites for this site.
                            // The local password fields are emptied so the config keeps only the
                            // credential link.
                            if (h.Cfg.Sites != null && h.Cfg.Sites.TryGetValue(site, out scLive) && scLive != null)
                            {
                                scLive.CredentialId = stRaw.CredentialId;
                                scLive.CredentialStatus = "AvailableCloud";
                                scLive.CredentialVersion = stRaw.CredentialVersion;
                                scLive.PaEnc = "";
                                scLive.Pa = "";
                                upd = true;
                            }
                        }
                        if (upd) Save(h);
                        // Only the first 12 characters of the credential id are logged; a shorter
                        // id is logged whole.
                        string cid = stRaw.CredentialId.Length > 12 ? stRaw.CredentialId.Substring(0, 12) : stRaw.CredentialId;
                        FO.Log("VAULT_STORE_OK site=" + site + " credId=" + cid + " credv=" + stRaw.CredentialVersion);
                    }
                    catch (Exception e)
                    {
                        try { FO.Log("VAULT_STORE_UPDATE_CFG_ERR site=" + site + " ex=" + e.Message); }
                        catch { }
                    }
                    // True is returned even if updating the config threw, because the server has
                    // already accepted the credential.
                    return true;
                }
                // For this server code the entry is marked NotAProject and saved, and false is
                // returned as for any other failure.
                if (stRaw != null && stRaw.ServerCode == "ERR_CONTROL_PLANE_SITE")
                {
                    bool marked = false;
                    lock (h.CfgLock)
                    {
                        SC scCp;
                        if (h.Cfg.Sites != null && h.Cfg.Sites.TryGetValue(site, out scCp) && scCp != null)
                        {
                            scCp.CredentialStatus = "NotAProject";
                            marked = true;
                        }
                    }
                    if (marked) Save(h);
                    try { FO.Log("VAULT_STORE_NOT_A_PROJECT site=" + site + " (il server rifiuta il control plane come progetto: nessun altro tentativo)"); }
                    catch { }
                    return false;
                }
                // Any other outcome, including a null result, keeps the local password and leaves
                // the entry for a later pass.
                try { FO.Log("VAULT_STORE_RETRY_LATER site=" + site + " err=" + (stRaw != null ? stRaw.Error : "null")); }
                catch { }
                return false;
            }
            catch (Exception ex)
            {
                // An exception from the store or its handling also drops the plaintext reference
                // before logging.
                pw = null;
                try { FO.Log("VAULT_STORE_BG_EX site=" + site + " ex=" + ex.Message); }
                catch { }
                return false;
            }
        }

        /// <summary>VAULT_RECONCILE_MYSQL: invia al vault ogni password MySQL che non vi e'
        /// ancora (anchor + connessioni di progetto), solo per i siti con credenziale FTP
        /// online e consenso esplicito al gateway.</summary>
        public static int VaultReconcileMysqlPending(string bearer, VaultHost h)
        {
            // Counts one per MySQL password the vault accepted, so one site can add several: its
            // anchor plus each pending project connection.
            int done = 0;
            try
            {
                if (string.IsNullOrEmpty(bearer) || h == null || h.Cfg == null) return 0;
                try { if (Backoff429State.ShouldSkip()) return 0; } catch { }
                string live = null;
                try { live = h.LiveUserId != null ? h.LiveUserId() : null; } catch { }
                // Jobs are built under CfgLock into this map, keyed by site ignoring case.
                // Password fields are therefore read from one consistent config, and the network
                // phase needs no lock.
                var jobsBySite = new Dictionary<string, List<MyPendingJob>>(StringComparer.OrdinalIgnoreCase);
                List<KeyValuePair<string, SC>> work;
                int attesaFtp = 0, senzaConsenso = 0;
                lock (h.CfgLock)
                {
                    if (h.Cfg.Sites == null) return 0;
                    // This is the same account guard as the FTP pass: it skips only when both ids
                    // are known and differ.
                    if (!string.IsNullOrEmpty(h.Cfg.LastUserId) && !string.IsNullOrEmpty(live)
                        && !string.Equals(h.Cfg.LastUserId, live, StringComparison.Ordinal))
                    {
                        try { FO.Log("VAULT_DB_RECONCILE_SKIP_ACCOUNT_MISMATCH"); } catch { }
                        return 0;
                    }
                    // MysqlRepairerWork counts the sites held back, and those counts are logged
                    // after the lock is released.
                    work = MysqlRepairerWork(h.Cfg.Sites, out attesaFtp, out senzaConsenso);
                    foreach (var kv in work)
                        jobsBySite[kv.Key] = MysqlPendingJobs(kv.Value);
                }
                if (attesaFtp > 0) try { FO.Log("VAULT_DB_RECONCILE_WAIT_FTP sites=" + attesaFtp + " (il gateway si installa via FTP: prima la credenziale FTP nel vault)"); } catch { }
                if (senzaConsenso > 0) try { FO.Log("VAULT_DB_RECONCILE_NO_GATEWAY_CONSENT sites=" + senzaConsenso + " (store-db installa un PHP nella radice del sito del cliente: niente installazioni in background senza consenso esplicito)"); } catch { }
                if (work.Count == 0) return 0;
                FO.Log("VAULT_DB_RECONCILE_START sites=" + work.Count);
                int fail = 0;
                foreach (var kv in work)
                {
                    string site = kv.Key;
                    List<MyPendingJob> jobs;
                    // Every site in work was added to the map under the lock, so this skip only
                    // guards against a missing entry.
                    if (!jobsBySite.TryGetValue(site, out jobs)) { continue; }
                    foreach (var job in jobs)
                    {
                        // This break leaves only the current site's job loop. The next site's
                        // first job checks StillAlive again before doing anything.
                        if (!StillAlive(h)) break;
                        // The retry gate is keyed per connection as db:site:target, for example
                        // db:shop:primary for an anchor, so each connection of a site is gated
                        // separately.
                        if (!AppLog.ShouldRetryVaultStore("db:" + site + ":" + job.Target, 4)) continue;
                        // A plain password wins over the encrypted one. SafeDec returns "" for
                        // empty input or a decryption failure.
                        string pw = !string.IsNullOrEmpty(job.Pw) ? job.Pw : SafeDec(job.PwEnc);
                        if (string.IsNullOrEmpty(pw))
                        {
                            try { FO.Log("VAULT_DB_RECONCILE_SKIP_DECRYPT site=" + site + " conn=" + job.Target + " (la password salvata non si decifra su questa postazione: va reinserita)"); }
                            catch { }
                            continue;
                        }
                        CredentialVaultClient.StoreResult cr = null;
                        try
                        {
                            // The anchor job sends empty strings in the last two arguments, while
                            // a project connection sends its target in both. The list and the
                            // string before the password are always empty.
                            cr = CredentialVaultClient.StoreDb(bearer, site, job.Host, job.User, job.Port, new List<string>(), "", pw,
                                job.IsAnchor ? "" : job.Target, job.IsAnchor ? "" : job.Target);
                        }
                        catch (Exception ex) { try { FO.Log("VAULT_DB_RECONCILE_EX site=" + site + " conn=" + job.Target + " ex=" + ex.Message); } catch { } }
                        // The plaintext reference is cleared whether the call succeeded, failed or
                        // threw.
                        pw = null;
                        if (cr != null && cr.Ok && !string.IsNullOrEmpty(cr.CredentialId))
                        {
                            // Collegamento locale solo dopo l'Ok del server.
                            try
                            {
                                bool updDb = false;
                                lock (h.CfgLock)
                                {
                                    SC scd;
                                    // The result goes to the live entry found again by site. An
                                    // anchor sets MyCredId; a project connection sets CredId on
                                    // the first connection whose sanitized label, or user when the
                                    // label is empty, equals the target, ignoring case.
                                    if (h.Cfg.Sites != null && h.Cfg.Sites.TryGetValue(site, out scd) && scd != null)
                                    {
                                        if (job.IsAnchor)
                                        {
                                            scd.MyCredId = cr.CredentialId;
                                        }
                                        else if (scd.MyConns != null)
                                        {
                                            foreach (var mc in scd.MyConns)
                                            {
                                                if (mc != null && string.Equals(SanitizeId(!string.IsNullOrEmpty(mc.Label) ? mc.Label : mc.Us), job.Target, StringComparison.OrdinalIgnoreCase))
                                                { mc.CredId = cr.CredentialId; break; }
                                            }
                                        }
                                        updDb = true;
                                    }
                                }
                                if (updDb) Save(h);
                            }
                            catch (Exception e) { try { FO.Log("VAULT_DB_RECONCILE_CFG_ERR site=" + site + " conn=" + job.Target + " ex=" + e.Message); } catch { } }
                            // done counts the server's acceptance, so a config update that threw
                            // still counts as pushed.
                            done++;
                            try { FO.Log("VAULT_DB_RECONCILE_OK site=" + site + " conn=" + job.Target + " verified=" + cr.Verified + " via_gateway=" + cr.ViaGateway); }
                            catch { }
                        }
                        else
                        {
                            // A failure, including a thrown call that left cr null, only
                            // increments fail, and the job stays for a later pass.
                            fail++;
                            try { FO.Log("VAULT_DB_RECONCILE_RETRY_LATER site=" + site + " conn=" + job.Target + " err=" + (cr != null ? cr.Error : "null") + " code=" + (cr != null ? cr.ServerCode : "")); }
                            catch { }
                        }
                        if (h.PauseMs > 0) try { System.Threading.Thread.Sleep(h.PauseMs); } catch { }
                    }
                }
                FO.Log("VAULT_DB_RECONCILE_DONE messe=" + done + " fallite=" + fail);
            }
            catch (Exception ex) { try { FO.Log("VAULT_DB_RECONCILE_EX ex=" + ex.Message); } catch { } }
            return done;
        }

        /// <summary>
        /// Decryption for the MySQL pass never throws and never returns null, so callers only test
        /// for empty.
        /// </summary>
        static string SafeDec(string enc)
        {
            if (string.IsNullOrEmpty(enc)) return "";
            try { return SecretStore.Decrypt(enc) ?? ""; } catch { return ""; }
        }

        // Helper puri: input = cfg gia letta; output = esito.
        private enum EsitoMysql
        {
            NienteDaFare,   // nessuna password MySQL in attesa
            AspettaFtp,     // password in attesa ma credenziale FTP non online
            Procedi         // credenziale FTP online: si puo' procedere
        }

        /// <summary>Lista di lavoro del passaggio: i siti da processare, contando a parte
        /// quelli in attesa dell'FTP e quelli senza consenso al gateway.</summary>
        static List<KeyValuePair<string, SC>>
            MysqlRepairerWork(Dictionary<string, SC> sites,
                              out int attesaFtp, out int senzaConsenso)
        {
            // Sites are sorted in order. Nothing pending is skipped silently, an offline FTP
            // credential counts as waiting, and only sites that pass both are checked for gateway
            // consent. For example, one site with nothing pending, one waiting for FTP and one
            // ready without consent give an empty list, attesaFtp = 1 and senzaConsenso = 1.
            attesaFtp = 0; senzaConsenso = 0;
            var work = new List<KeyValuePair<string, SC>>();
            if (sites == null) return work;
            foreach (var kv in sites)
            {
                EsitoMysql e = DecidiMysql(kv.Value);
                if (e == EsitoMysql.NienteDaFare)
                    continue;
                if (e == EsitoMysql.AspettaFtp)
                { attesaFtp++; continue; }
                // Consent is checked only for sites whose FTP credential is already online. A site
                // missing both is counted under attesaFtp alone.
                if (kv.Value == null || !kv.Value.MyGwConsent)
                { senzaConsenso++; continue; }
                work.Add(kv);
            }
            return work;
        }

        /// <summary>Lo stato MySQL di un sito (zero I/O).</summary>
        private static EsitoMysql DecidiMysql(SC sc)
        {
            // A site with no pending MySQL password is NienteDaFare even when its FTP credential
            // is offline; FTP status matters only once something is pending.
            if (sc == null) return EsitoMysql.NienteDaFare;
            if (sc.MysqlVaultPendingCount() == 0) return EsitoMysql.NienteDaFare;
            if (!sc.FtpCredentialIsOnline()) return EsitoMysql.AspettaFtp;
            return EsitoMysql.Procedi;
        }

        /// <summary>I lavori MySQL pending di un sito, normalizzati (cfg -> struct):
        /// anchor (MyPass/MyPaEnc) + connessioni di progetto in attesa.</summary>
        static List<MyPendingJob> MysqlPendingJobs(SC sc)
        {
            var jobs = new List<MyPendingJob>();
            if (sc == null) return jobs;
            // The anchor becomes a job only if it has a password in either form, is not yet linked
            // through MyCredId, and has both host and user. Its target is always primary.
            if ((!string.IsNullOrEmpty(sc.MyPaEnc) || !string.IsNullOrEmpty(sc.MyPa))
                && string.IsNullOrEmpty(sc.MyCredId)
                && !string.IsNullOrEmpty(sc.MyHo) && !string.IsNullOrEmpty(sc.MyUs))
                jobs.Add(new MyPendingJob { Target = "primary", IsAnchor = true,
                                             Host = sc.MyHo, User = sc.MyUs,
                                             Port = sc.MyPo > 0 ? sc.MyPo : 3306,
                                             Pw = sc.MyPa, PwEnc = sc.MyPaEnc });
            // Connections are filtered by their own IsVaultPending. The target is the label, or
            // the user name when the label is empty, passed through SanitizeId.
            if (sc.MyConns != null)
                foreach (var mc in sc.MyConns)
                {
                    if (mc == null || !mc.IsVaultPending()) continue;
                    // A target that sanitizes to empty or to primary is dropped so it cannot
                    // collide with the anchor's target. A label such as Primary is dropped too,
                    // since sanitizing lowercases it.
                    string mysqlTarget = SanitizeId(!string.IsNullOrEmpty(mc.Label) ? mc.Label : mc.Us);
                    if (string.IsNullOrEmpty(mysqlTarget)
                        || string.Equals(mysqlTarget, "primary", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A port of zero or less falls back to 3306, as for the anchor.
                    jobs.Add(new MyPendingJob { Target = mysqlTarget, IsAnchor = false,
                                                 Host = mc.Ho, User = mc.Us,
                                                 Port = mc.Po > 0 ? mc.Po : 3306,
                                                 Pw = mc.Pa, PwEnc = mc.PaEnc });
                }
            return jobs;
        }

        /// <summary>Target stabile: minuscolo, max 40 caratteri, solo a-z 0-9 _ -.</summary>
        static string SanitizeId(string s)
        {
            // Input is trimmed and lowercased first. a-z, digits, underscore and hyphen are kept,
            // space and dot become a hyphen, and anything else is dropped. For example, " My
            // DB.Main! " becomes my-db-main, and "..x.." becomes --x-- before the edge hyphens are
            // trimmed to x.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();
            string low = s.Trim().ToLowerInvariant();
            foreach (char c in low)
            {
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-') sb.Append(c);
                else if (c == ' ' || c == '.') sb.Append('-');
            }
            string t = sb.ToString().Trim('-');
            // The cut to 40 happens after the hyphen trim, so a long value can still end in a
            // hyphen.
            if (t.Length > 40) t = t.Substring(0, 40);
            return t;
        }

        // ------------------------------------------------------------------
        // CONNECTIONS_SYNC: le connessioni di progetto lette dal server e,
        // dove la cfg ne porta ancora una copia legacy, offerte al server.
        // ------------------------------------------------------------------

        public static bool AnyLegacy(AC cfg)
        {
            // Returns true as soon as any site carries a Legacy copy. A null config, null sites or
            // an exception all give false.
            try
            {
                if (cfg != null && cfg.Sites != null)
                    foreach (var sc in cfg.Sites.Values)
                        if (sc != null && sc.Legacy != null) return true;
            }
            catch { }
            return false;
        }

        public static int ConnectionsKnown
        {
            get
            {
                // A failing store reads as zero known connections.
                try { return ProjectConnectionsStore.Count; }
                catch { return 0; }
            }
        }

        /// <summary>Un elemento per ogni progetto della cfg di cui si e' membro e non collaboratore.</summary>
        public static List<ConnSync> ConnectionsPlan(AC cfg)
        {
            // Never returns null; an exception midway returns the items gathered so far.
            var plan = new List<ConnSync>();
            try
            {
                if (cfg == null || cfg.Sites == null) return plan;
                // The loop runs over a copy of the sites, so the dictionary itself is not
                // enumerated while the membership lookups run.
                foreach (var kv in new List<KeyValuePair<string, SC>>(cfg.Sites))
                {
                    if (string.IsNullOrEmpty(kv.Key) || kv.Value == null) continue;
                    // Non-member and collaborator sites are left out, so no server read or offer
                    // is planned for them.
                    if (ZeroLocalState.IsNonMemberAccess(ProjectAuthorityIndex.Access(kv.Key))) continue;
                    if (IsCollaboratorOn(kv.Key)) continue;
                    // CfgLegacy remembers the exact Legacy object seen now. ConnectionsFinish
                    // clears the config's Legacy only if it is still that same object.
                    var item = new ConnSync { Site = kv.Key, CfgLegacy = kv.Value.Legacy };
                    if (kv.Value.Legacy != null) item.Legacies.Add(kv.Value.Legacy);
                    plan.Add(item);
                }
            }
            catch { }
            return plan;
        }

        /// <summary>Aggiunge le copie legacy derivate e sincronizza ogni elemento col server.</summary>
        public static void ConnectionsNetwork(string bearer, string uid, string cfgFile, string baseDir, List<ConnSync> items, Func<bool> alive = null)
        {
            // A null list does nothing. Sites found in the derived legacy copies are matched to
            // items ignoring case, and a new item is appended for a site not yet listed.
            if (items == null) return;
            try
            {
                // A failure while reading derived copies is swallowed, and the sync goes on with
                // the items already present.
                foreach (var kv in ConnectionsMigration.DerivedLegacyOf(cfgFile, baseDir, uid))
                {
                    ConnSync item = null;
                    foreach (var it in items)
                    {
                        if (string.Equals(it.Site, kv.Key, StringComparison.OrdinalIgnoreCase))
                        { item = it; break; }
                    }
                    if (item == null)
                    {
                        item = new ConnSync { Site = kv.Key };
                        items.Add(item);
                    }
                    item.Legacies.AddRange(kv.Value);
                }
            }
            catch { }
            string workstation = "";
            // If the workstation id cannot be read it stays empty, and offers are still sent.
            try { workstation = Workstation.Id; } catch { }
            foreach (var it in items)
            {
                // alive is asked before every item. An item for which it returns false or throws
                // is marked session_ended and gets no server call.
                if (alive != null)
                {
                    bool stillAlive;
                    try { stillAlive = alive(); } catch { stillAlive = false; }
                    if (!stillAlive) { it.Error = "session_ended"; continue; }
                }
                // An exception escaping the per-site sync is recorded as its type name, so one
                // failing site does not stop the rest.
                try { ConnectionsSyncOne(bearer, workstation, it); }
                catch (Exception ex) { it.Error = ex.GetType().Name; }
            }
        }

        static void ConnectionsSyncOne(string bearer, string workstation, ConnSync it)
        {
            // The server state is read first. Without it, the item records transport for a
            // transport failure or the server code otherwise, and nothing is offered.
            var got = ProjectConnectionsClient.Get(bearer, it.Site);
            if (!got.Ok || got.State == null)
            {
                it.Error = got.Transport ? "transport" : got.Code;
                return;
            }
            it.State = got.State;
            // Every legacy copy is offered. For planned items the config's own copy comes first,
            // followed by derived copies.
            var offers = new List<SC>(it.Legacies);
            if (offers.Count == 0)
            {
                // With no legacy copy, a site already migrated needs no offer and stays
                // unconfirmed. Otherwise a single null legacy is offered, so the server still
                // receives an offer for the site.
                if (got.State.Migrated) return;
                offers.Add(null);
            }
            foreach (var legacy in offers)
            {
                var res = ProjectConnectionsClient.Offer(bearer, ConnectionsMigration.OfferJson(it.Site, workstation, legacy, it.State));
                // The first failed offer stops the loop and leaves Confirmed false, even if
                // earlier offers were accepted.
                if (!res.Ok)
                {
                    it.Error = res.Transport ? "transport" : res.Code;
                    return;
                }
                // An accepted offer may return a newer state, and the next offer's JSON is built
                // from it.
                if (res.State != null) it.State = res.State;
                try
                {
                    FO.Log("CONNECTIONS_OFFER site=" + it.Site
                        + " adopted=[" + string.Join(",", res.Adopted.ToArray())
                        + "] ignored=[" + string.Join(",", res.Ignored.ToArray())
                        + "] orphaned=[" + string.Join(",", res.Orphaned.ToArray())
                        + "] migrated_now=" + res.MigratedNow);
                }
                catch { }
            }
            // Confirmed is set only after every offer has succeeded.
            it.Confirmed = true;
        }

        /// <summary>Applica alla cfg gli stati letti, toglie le copie legacy confermate e,
        /// se la config salvata risulta pulita, ripulisce le copie derivate.</summary>
        public static ConnFinish ConnectionsFinish(AC cfg, Action save, string cfgFile, string baseDir, string uid, string why, List<ConnSync> items)
        {
            // Never returns null; with no config, sites or items, all counts stay zero.
            var fin = new ConnFinish();
            try
            {
                if (cfg == null || cfg.Sites == null || items == null) return fin;
                foreach (var it in items)
                {
                    // An item with a state updates the store and the config; one without has its
                    // error recorded in the store instead.
                    if (it.State != null)
                    {
                        ApplyConnectionsState(cfg, it.Site, it.State);
                        fin.Read++;
                    }
                    else
                    {
                        ProjectConnectionsStore.MarkError(it.Site, it.Error);
                    }
                    // Only transport errors count as offline; server codes and session_ended do
                    // not.
                    if (it.Error == "transport") fin.Offline++;
                    if (it.Confirmed)
                    {
                        fin.Confirmed.Add(it.Site);
                        SC sc;
                        // The config's Legacy is cleared only if it is still the object the plan
                        // captured, so a copy replaced since then is kept.
                        if (cfg.Sites.TryGetValue(it.Site, out sc) && sc != null && sc.Legacy != null
                            && ReferenceEquals(sc.Legacy, it.CfgLegacy))
                            sc.Legacy = null;
                    }
                }
                if (fin.Confirmed.Count > 0)
                {
                    // Save failures are ignored here because the re-read below decides whether
                    // cleanup goes ahead.
                    try { if (save != null) save(); } catch { }
                    bool clean = false;
                    try
                    {
                        // The saved file is re-read, and derived copies are scrubbed only when no
                        // confirmed site still has a Legacy on disk. A failed save, read or parse
                        // leaves clean false and the derived copies untouched.
                        AC onDisk = SJ.Des(File.ReadAllText(cfgFile, Encoding.UTF8));
                        clean = onDisk != null && onDisk.Sites != null;
                        if (clean)
                        {
                            foreach (var site in fin.Confirmed)
                            {
                                SC sc;
                                if (onDisk.Sites.TryGetValue(site, out sc) && sc != null && sc.Legacy != null)
                                { clean = false; break; }
                            }
                        }
                    }
                    catch { clean = false; }
                    fin.ConfigClean = clean;
                    if (clean)
                    {
                        try { fin.DerivedCopiesScrubbed = ConnectionsMigration.ScrubDerivedCopies(cfgFile, baseDir, uid, fin.Confirmed); }
                        catch { }
                    }
                    FO.Log("CONNECTIONS_MIGRATED why=" + why
                        + " confirmed=[" + string.Join("|", fin.Confirmed.ToArray())
                        + "] config_clean=" + clean
                        + " derived_copies_scrubbed=" + fin.DerivedCopiesScrubbed);
                }
                // This summary is logged on every run past the null checks, whether or not
                // anything was confirmed.
                FO.Log("CONNECTIONS_SYNC why=" + why + " projects=" + items.Count + " read=" + fin.Read + " offline=" + fin.Offline);
            }
            catch (Exception ex) { try { FO.Log("CONNECTIONS_SYNC_ERR " + ex.Message); } catch { } }
            return fin;
        }

        static void ApplyConnectionsState(AC cfg, string site, ProjectConnectionsClient.State st)
        {
            // The state is stored even for a site no longer in the config, but it is applied to a
            // config entry only when that entry exists.
            if (string.IsNullOrEmpty(site) || st == null) return;
            ProjectConnectionsStore.Put(site, st);
            SC sc;
            if (cfg == null || cfg.Sites == null || !cfg.Sites.TryGetValue(site, out sc) || sc == null) return;
            ProjectConnectionsStore.ApplyToSite(sc, st);
        }

        /// <summary>
        /// Holds counts copied from the core purge report plus the derived scrub count. When the
        /// report was null, only DerivedCopiesScrubbed is set.
        /// </summary>
        public sealed class PurgeResult
        {
            public bool Changed;
            public int FtpPurged;
            public int MySqlPurged;
            public int PidsSet;
            public int CredentialLinksSet;
            public int DerivedCopiesScrubbed;
            public List<string> Sites = new List<string>();
        }

        /// <summary>
        /// Holds what the vault reconcilers need from their caller. Every read and write of Cfg in
        /// this class happens under CfgLock, so code touching the same config elsewhere must pass
        /// in the lock it uses; the default is a fresh private object.
        /// </summary>
        public sealed class VaultHost
        {
            public AC Cfg;
            public Action Save;
            public Func<string> LiveUserId;
            public Func<bool> Alive;
            public object CfgLock = new object();
            /// <summary>
            /// Milliseconds slept after each attempted push; zero or less turns the pause off.
            /// </summary>
            public int PauseMs = 5000;
        }

        /// <summary>
        /// One MySQL password to push, copied out of the config under the lock. IsAnchor chooses
        /// whether the result links to MyCredId or to a connection's CredId.
        /// </summary>
        sealed class MyPendingJob
        {
            public bool IsAnchor;
            public string Target = "";
            public string Host = "", User = "";
            public int Port = 3306;
            public string Pw = "";
            public string PwEnc = "";
        }

        /// <summary>
        /// Carries one site through plan, network and finish. CfgLegacy, State and Legacies are
        /// internal, so only this assembly fills them.
        /// </summary>
        public sealed class ConnSync
        {
            internal SC CfgLegacy;
            internal ProjectConnectionsClient.State State;
            public bool Confirmed;
            /// <summary>
            /// Read and LegacyCopies are computed from State and Legacies, so they always match
            /// them.
            /// </summary>
            public bool Read { get { return State != null; } }
            public int LegacyCopies { get { return Legacies.Count; } }
            public string Site = "";
            internal List<SC> Legacies = new List<SC>();
            public string Error = "";
        }

        /// <summary>
        /// Holds the totals of one ConnectionsFinish run. Confirmed lists the sites whose every
        /// offer succeeded.
        /// </summary>
        public sealed class ConnFinish
        {
            public int Read;
            public int Offline;
            public bool ConfigClean;
            public int DerivedCopiesScrubbed;
            public List<string> Confirmed = new List<string>();
        }
    }
}

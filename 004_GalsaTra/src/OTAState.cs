/*
 * Persists the updater's progress as one tab-separated line in ota_state.tsv under Dir and mirrors
 * it in static properties, so decisions survive a restart. Load must run after Dir is set, and
 * after MigrateLegacy if that is used, to refill the properties. Save, SaveBackoffState and
 * ResetBackoff change some properties and then rewrite the whole line through _WriteAll.
 * ShouldSkip uses the recorded version, phase and timestamp to decide whether a check for a remote
 * version should start another attempt. VerifyPostUpdate compares the running version with the
 * expected one after a restart.
 */
using System;
using System.IO;
using System.Text;

namespace GalsaTra
{
    // v9.3: aggiunto update Timestamp su every Save() + ShouldSkip riprova dopo timeout.

    public static class OTAState
    {
        /// <summary>
        /// Guards the properties and the file. C# lock is reentrant on the same thread, which the
        /// nested calls ShouldSkip, then Save, then _WriteAll rely on.
        /// </summary>
        private static readonly object _lk = new object();

        /// <summary>v11.1.11: directory ota dove persistere lo stato. Settable
        /// all'avvio: senza di lei lo stato andrebbe perso tra riavvi.
        /// Se non impostata, Load/Save non leggono ne' scrivono nulla.</summary>
        public static string Dir;

        /// <summary>
        /// Target version of the last recorded attempt, compared by exact string equality in
        /// ShouldSkip and VerifyPostUpdate.
        /// </summary>
        public static string LastVersion { get; private set; }
        /// <summary>
        /// The phases the code acts on are APPLYING, APPLIED, VERIFIED, PROBATION and FAILED; empty
        /// means nothing was loaded.
        /// </summary>
        public static string Phase { get; private set; }
        public static string Result { get; private set; }
        /// <summary>
        /// UTC ticks of the last Save. SaveBackoffState and ResetBackoff leave it unchanged, so the
        /// timed windows in ShouldSkip count only from the last phase change.
        /// </summary>
        public static long Timestamp { get; private set; }

        /// <summary>Failure counter + UTC time of the next allowed retry (for backoff).</summary>
        public static int ConsecutiveFailures { get; private set; }
        /// <summary>
        /// DateTime.MinValue means no pending backoff and is stored in the file as 0 ticks.
        /// </summary>
        public static DateTime BackoffNextRetryUtc { get; private set; }
        public static string LastFailureReason { get; private set; }

        /// <summary>Default persistence directory = AppPaths.BaseDir/ota.</summary>
        public static string DefaultDir() { return System.IO.Path.Combine(AppPaths.BaseDir, "ota"); }

        /// <summary>v11.1.11 B5: migra ota_state.tsv da una Dir legacy
        /// alla Dir corrente, se li' non esiste ancora. Idempotente.</summary>
        public static void MigrateLegacy(string legacyDir)
        {
            // Copies only when the new file is absent, so a repeated call never overwrites state
            // written since; any I/O error is swallowed.
            try
            {
                if (string.IsNullOrEmpty(Dir) || string.IsNullOrEmpty(legacyDir)) return;
                string oldPath = System.IO.Path.Combine(legacyDir, "ota_state.tsv");
                if (!System.IO.Directory.Exists(Dir)) System.IO.Directory.CreateDirectory(Dir);
                if (System.IO.File.Exists(oldPath) && !System.IO.File.Exists(FilePath))
                { System.IO.File.Copy(oldPath, FilePath); }
            }
            catch { }
        }
        /// <summary>
        /// Path.Combine throws on a null Dir, which is why each caller checks Dir before using
        /// this.
        /// </summary>
        private static string FilePath { get { return System.IO.Path.Combine(Dir, "ota_state.tsv"); } }

        public static void Load()
        {
            lock(_lk)
            {
            // Resets everything first, so a missing, unreadable or short file yields an empty
            // state rather than values from an earlier Load.
            LastVersion=""; Phase=""; Result=""; Timestamp=0; ConsecutiveFailures=0;
            BackoffNextRetryUtc = DateTime.MinValue; LastFailureReason = "";
            try
            {
                if (Dir == null || !System.IO.File.Exists(FilePath)) return;
                // Drops a leading byte-order mark and keeps only the first line.
                string line=System.IO.File.ReadAllText(FilePath, Encoding.UTF8).TrimStart('\uFEFF');
                int nl=line.IndexOfAny(new[]{'\r','\n'}); if(nl>=0) line=line.Substring(0,nl);
                string[] p=line.Split('\t');
                // Fewer than four fields leaves the defaults. Four to six fields restore version,
                // phase, result and timestamp but no backoff, so older four-field files still
                // load.
                if(p.Length>=4){
                    LastVersion=p[0]; Phase=p[1]; Result=p[2];
                    long v; if(long.TryParse(p[3],out v)) Timestamp=v;
                }
                // ── v9.5 backoff fields (optional, backwards-compatible) ──
                // Format: version \t phase \t result \t ts \t failures \t nextRetryTicks \t lastReason
                if(p.Length>=7){
                    int f; if(int.TryParse(p[4], out f)) ConsecutiveFailures=f;
                    // Zero, negative or unparseable ticks keep MinValue. Ticks outside DateTime's
                    // range throw in the constructor and also fall back to MinValue.
                    long r; if(long.TryParse(p[5], out r) && r > 0) {
                        try { BackoffNextRetryUtc = new DateTime(r, DateTimeKind.Utc); }
                        catch { BackoffNextRetryUtc = DateTime.MinValue; }
                    }
                    LastFailureReason = p[6] ?? "";
                }
            }catch{}
            } // lock
        }

        /// <summary>
        /// Stamps Timestamp with the current UTC ticks and rewrites the file, keeping the backoff
        /// fields. For example, Save("1.4.0","APPLYING","") opens the two-minute APPLYING window in
        /// ShouldSkip.
        /// </summary>
        public static void Save(string version, string phase, string result)
        {
            lock(_lk)
            {
            LastVersion=version; Phase=phase; Result=result;
            Timestamp=DateTime.UtcNow.Ticks;
            _WriteAll();
            } // lock
        }

        /// <summary>v9.5: write backoff metadata along with current version state.
        /// Backoff state survives PC kill / watchdog restart.</summary>
        public static void SaveBackoffState(int consecutiveFailures, DateTime nextRetryUtc, string reason)
        {
            // The caller supplies the deadline; nothing here derives a delay from the failure
            // count. A null reason is stored as empty.
            lock(_lk)
            {
            // Keep existing version/phase/result; only patch backoff fields.
            ConsecutiveFailures = consecutiveFailures;
            BackoffNextRetryUtc = nextRetryUtc;
            LastFailureReason = reason ?? "";
            _WriteAll();
            } // lock
        }

        /// <summary>v9.5: when OTA apply succeeds, reset failure counter (success!).</summary>
        public static void ResetBackoff()
        {
            // Clearing the deadline makes IsInBackoffWindow false and TimeUntilNextRetry zero at
            // once; the version and phase stay as recorded.
            lock(_lk)
            {
            ConsecutiveFailures = 0;
            BackoffNextRetryUtc = DateTime.MinValue;
            LastFailureReason = "";
            _WriteAll();
            } // lock
        }

        /// <summary>v9.5: true if the next retry deadline has not been reached yet.</summary>
        public static bool IsInBackoffWindow()
        {
            // MinValue, the reset value, is earlier than any current time, so with no backoff
            // recorded this returns false.
            return BackoffNextRetryUtc > DateTime.UtcNow;
        }

        /// <summary>v9.5: time to wait before next attempt. Retorna ZERO se backoff
        /// non attivo (no recent failure).</summary>
        public static TimeSpan TimeUntilNextRetry()
        {
            // With a deadline ten seconds ago the difference is -10 s and the result is zero;
            // MinValue also gives zero.
            TimeSpan d = BackoffNextRetryUtc - DateTime.UtcNow;
            return d < TimeSpan.Zero ? TimeSpan.Zero : d;
        }

        // v9.5: scrittura atomica (stessa logica di Save ma senza cambiare campi in-memory)
        private static void _WriteAll()
        {
            // Writes the seven fields in the order Load parses them and creates the directory on
            // demand. Exceptions are swallowed, so a failed write updates memory but not the file.
            lock(_lk)
            {
            try
            {
                if (Dir == null) return;
                if(!System.IO.Directory.Exists(Dir))System.IO.Directory.CreateDirectory(Dir);
                // MinValue becomes 0, which Load's r > 0 check turns back into MinValue.
                long nr = BackoffNextRetryUtc == DateTime.MinValue ? 0L : BackoffNextRetryUtc.Ticks;
                string content = LastVersion+"\t"+Phase+"\t"+Result+"\t"+Timestamp.ToString()
                    +"\t"+ConsecutiveFailures.ToString()+"\t"+nr.ToString()+"\t"+LastFailureReason;
                AppPaths.WriteAtomic(FilePath, content);
            }
            catch{}
            } // lock
        }

        /// <summary>
        /// A tick difference divided by 10000 gives milliseconds; a Timestamp set 90 s ago gives
        /// 90000. No timestamp, or one in the future, returns long.MaxValue, so every window counts
        /// as expired.
        /// </summary>
        private static long ElapsedMsSinceTimestamp()
        {
            if (Timestamp <= 0) return long.MaxValue;
            long elapsedMs = (DateTime.UtcNow.Ticks - Timestamp) / 10000L;
            return elapsedMs < 0 ? long.MaxValue : elapsedMs;
        }

        /// <summary>True = già fatto (o in corso), salta. False = anti-loop permette di tentare.</summary>
        /// <param name="remoteVersion">Versione remota target del check OTA corrente.</param>
        public static bool ShouldSkip(string remoteVersion)
        {
            // Order of checks: no recorded version, or a different target, means attempt. An
            // applied-like phase means skip only if the running version has reached the target.
            // FAILED and APPLYING mean skip while inside their window. Any other phase means
            // attempt.
            lock(_lk)
            {
            if (string.IsNullOrEmpty(LastVersion)) return false; // primo tentativo
            if (LastVersion != remoteVersion) return false;      // nuova versione → prova

            // v9.6 ANTI-LOOP FIX: stesso targetVersion, ma se la versione locale
            // è sotto quella attesa ignoriamo lo state APPLIED/VERIFIED/PROBATION e ritentiamo.
            if (Phase == "APPLIED" || Phase == "VERIFIED" || Phase == "PROBATION")
            {
                string local = SyncProtocol.CURRENT_GATE;
                // Local 2.1.0 against target 2.0.9 compares 1 and skips. Local 2.0.8 falls through
                // and records FAILED.
                if (OTAUtil.CompareVersions(local, remoteVersion) >= 0)
                {
                    return true; // OK: stato applicato e coerente
                }
                // Mismatch silente: stato dice APPLIED ma local è sotto. Azzeriamo
                // per ritentare con nuovo download.
                FO.Log("OTA ANTI-LOOP: stato " + Phase + " ma locale=" + local + " < atteso=" + remoteVersion + " → RESET, riprovo");
                // Saving FAILED restarts Timestamp, so later checks for this version skip for five
                // minutes, while this call returns false and lets the current check proceed.
                Save(remoteVersion, "FAILED", "version_mismatch_detected");
                return false;
            }
            // Timeout riprova: se il tentativo precedente e ancora nello stato
            // iniziale oltre la finestra OTA, va rieseguito invece di restare bloccato.
            if (Phase == "FAILED") return ElapsedMsSinceTimestamp() < 5*60*1000; // FAILED: aspetta massimo 5 minuti
            if (Phase == "APPLYING") return ElapsedMsSinceTimestamp() < 2*60*1000;   // in corso: aspetta massimo 2 minuti
            return false;
            } // lock
        }

        /// <summary>Call after restart to verify OTA applied correctly.</summary>
        public static bool VerifyPostUpdate(string expectedVersion)
        {
            // An empty running version would compare as equal in CompareVersions, so it is
            // recorded as FAILED explicitly.
            string localVer = SyncProtocol.CURRENT_GATE;
            if (string.IsNullOrEmpty(localVer))
            {
                FO.Log("OTA VERIFY: CURRENT_GATE empty, cannot verify -> FAILED");
                AppLog.OTA("OTA_VERIFY_POST_RESTART error=current_gate_empty expected=" + expectedVersion);
                Save(expectedVersion, "FAILED", "current_gate_empty");
                return false;
            }
            bool ok = OTAUtil.CompareVersions(localVer, expectedVersion) >= 0;
            FO.Log("OTA VERIFY: local=" + localVer + " expected>=" + expectedVersion + " → " + (ok ? "OK" : "MISMATCH"));
            AppLog.OTA("OTA_VERIFY_POST_RESTART local=" + localVer
                + " expected=" + expectedVersion + " result=" + (ok ? "ok" : "mismatch"));
            // PROBATION is entered only when this same version was recorded as APPLIED; otherwise
            // success returns without writing state. A failure while starting OtaProbation is
            // swallowed after the phase is already saved.
            if (ok && LastVersion == expectedVersion && Phase == "APPLIED")
            {
                // v12.7.108: Watchdog probation — .bak kept until healthy.
                Save(expectedVersion, "PROBATION", "started");
                try { OtaProbation.EnsureStarted(expectedVersion, DateTime.UtcNow); } catch { }
                AppLog.OTA("OTA_APPLY_END version=" + expectedVersion + " result=success phase=PROBATION (.bak kept until healthy)");
            }
            else if (!ok)
            {
                // A mismatch is only logged; the recorded state is left for ShouldSkip's version
                // check to reset.
                AppLog.OTA("OTA_APPLY_END version=" + expectedVersion + " result=fail reason=version_mismatch_after_restart local=" + localVer);
            }
            return ok;
        }
    }
}

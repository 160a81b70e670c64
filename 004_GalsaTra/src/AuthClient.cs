/*
 * Wraps the account service: each public method builds a JSON body by hand, sends it through
 * RemoteApi (with a bearer token where the call needs one), logs the result code and returns the
 * ApiResponse unchanged. A successful login turns the response into an AuthState. When remember-me
 * is on, that state is encrypted with SecretStore, written to auth.dat, then read back and
 * decrypted to prove it can be restored; the last verified state stays in memory so
 * EnsurePersisted can rewrite a vanished file. Restore runs the other way and reports its failures
 * through an outcome string and LastRestoreFailure. Every local sign-out goes through
 * ClearLocalSession, and auth events go to a daily diagnostics log. The string-scanning helpers at
 * the end match keys written with no space after the colon, the layout this class writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// v2.0 GUI Client — AuthClient static.
    ///
    /// Copre:
    ///   - auth.dat storage LOCALE cifrato DPAPI (AppData\Roaming\GalsaTra_v2\auth.dat)
    ///   - prefs.json remember_me_default GLOBALE
    ///   - Register/VerifyOtp/Login/Logout/Me
    ///   - Heartbeat/SaveConfig/LoadConfig
    ///
    /// Trasporto verso /galsatra-api/*.php con Bearer.
    /// </summary>
    public static class AuthClient
    {
        /// <summary>Tag schema auth che richiede ri-login.</summary>
        public const string REQUIRED_AUTH_SCHEMA = "2026-05-07-multisession";

        /// <summary>
        /// Step name of the last failed PersistAuthState on this thread: "", "empty", "encrypt",
        /// "write" or "exception". Because the field is per thread, the value
        /// PersistAuthStateVerified reads right after its own call cannot be overwritten by a
        /// persist running on another thread. On a thread that never persisted it is null, which
        /// the reader treats like empty.
        /// </summary>
        [ThreadStatic]
        private static string _persistStep;

        /// <summary>v2.19 HOTFIX: true se lo stato caricato da disco richiede un nuova login.</summary>
        public static bool NeedsReloginForAuthSchemaBump(AuthState state)
        {
            // A missing state needs no re-login, because there is nothing to restore.
            if (state == null) return false;
            // Surrounding whitespace is ignored. A state with no tag needs a new login, for
            // example a file saved before the tag was written, where the extractor returns an
            // empty string. So does any tag that differs from the current one by exact ordinal
            // comparison.
            string v = (state.AuthSchemaVersion ?? "").Trim();
            if (string.IsNullOrEmpty(v)) return true;
            if (!string.Equals(v, REQUIRED_AUTH_SCHEMA, StringComparison.Ordinal)) return true;
            return false;
        }

        // ---------------- prefs.json ----------------

        public static AuthPrefs LoadPrefs()
        {
            // A missing or unreadable prefs file gives default preferences, not an error.
            string raw = AppPaths.ReadOrNull(AppPaths.PrefsFile);
            AuthPrefs p = new AuthPrefs();
            if (raw == null)
                return p;
            try
            {
                // has_remember_me_default tells whether the JSON contained the key
                // (vs absent default false ambiguous). The value itself is
                // preserved in RememberMeDefault.
                p.HasRememberMeDefault = raw.IndexOf("\"remember_me_default\":", StringComparison.Ordinal) >= 0;
                // Missing keys leave the defaults in place: false for the flag and an empty string
                // for the e-mail.
                p.RememberMeDefault = _JsonExtractBool(raw, "remember_me_default");
                p.LastLoginEmail = _JsonExtractString(raw, "last_login_email");
                // Read as raw text up to the next comma or brace, so "schema_version":3 gives "3".
                // A quoted or absent value fails TryParse and keeps the AuthPrefs default.
                string sv = _JsonExtractRaw(raw, "schema_version");
                int sv2;
                if (int.TryParse(sv, out sv2))
                    p.SchemaVersion = sv2;
            }
            catch (Exception ex) { FO.Log("AUTH: LoadPrefs parse failed " + ex.Message); }
            return p;
        }

        public static bool SavePrefs(AuthPrefs prefs)
        {
            // A null argument is written as a fresh AuthPrefs, so the file always holds all three
            // keys.
            if (prefs == null) prefs = new AuthPrefs();
            // Written with no spaces after the colons; LoadPrefs relies on that exact form when it
            // checks whether remember_me_default is present.
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"schema_version\":").Append(prefs.SchemaVersion).Append(",");
            sb.Append("\"remember_me_default\":").Append(prefs.RememberMeDefault ? "true" : "false").Append(",");
            sb.Append("\"last_login_email\":\"").Append(_JsonEscape(prefs.LastLoginEmail ?? "")).Append("\"");
            sb.Append("}");
            // The result of the atomic write is the method's result; nothing is cached in memory.
            return AppPaths.WriteAtomic(AppPaths.PrefsFile, sb.ToString());
        }

        public static bool SetRememberMeDefault(bool value)
        {
            // Read-modify-write, so last_login_email and schema_version already on disk survive
            // the change of this one flag.
            AuthPrefs p = LoadPrefs();
            p.RememberMeDefault = value;
            return SavePrefs(p);
        }

        // ---------------- auth.dat ----------------

        /// <summary>
        /// G6 — motivo dell'ULTIMO PersistAuthStateVerified fallito. E' il testo che il caller
        /// mostra all'utente: "sessione non salvata" non aiutava nessuno a capire COSA
        /// andava rifatto.
        /// </summary>
        public static string LastPersistFailure { get { return _lastPersistFailure ?? ""; } }

        /// <summary>Perche' l'ultima TryRestoreSession non ha ripristinato la sessione.</summary>
        public static string LastRestoreFailure { get { return _lastRestoreFailure ?? ""; } }

        /// <summary>Spiega un fallimento con il suo step.</summary>
        private static string PersistFailureText(string step)
        {
            // Maps the step names recorded by PersistAuthState and by the verify phase to
            // user-facing text. "empty", "exception" and any unknown step fall through to the
            // generic sentence. SecretStoreDetail adds the store's own reason in parentheses when
            // it has one.
            string st = SecretStoreDetail ?? "";
            if (step == "encrypt")
                return "the secure storage of this computer refused to protect the session"
                       + (st.Length > 0 ? " (" + st + ")" : "");
            // The write failure names the full auth.dat path.
            if (step == "write")
                return "the file " + AppPaths.AuthDatFile + " could not be written";
            if (step == "verify")
                return "the saved session could not be read back"
                       + (st.Length > 0 ? " (" + st + ")" : "");
            return "the session could not be saved";
        }

        /// <summary>
        /// Salva auth.dat cifrato DPAPI. Ritorna true se OK.
        /// v2.1 schema (append last_auth_utc + timezone).
        /// </summary>
        public static bool PersistAuthState(AuthState state)
        {
            // G6 — memorizza lo step che ha fallito perche' il caller lo mostri all'utente.
            _persistStep = "";
            // A state without a token is never written. Its step "empty" ends up as the generic
            // failure text.
            if (state == null || string.IsNullOrEmpty(state.Token))
            {
                _persistStep = "empty";
                return false;
            }
            try
            {
                StringBuilder sb = new StringBuilder();
                // Fields are written in a fixed order with JSON escaping. TryRestoreSession reads
                // them back by key, so order does not matter there, but every key name must match
                // on both sides.
                sb.Append("{");
                sb.Append("\"user_id\":\"").Append(_JsonEscape(state.UserId)).Append("\",");
                sb.Append("\"first_name\":\"").Append(_JsonEscape(state.FirstName)).Append("\",");
                sb.Append("\"last_name\":\"").Append(_JsonEscape(state.LastName)).Append("\",");
                sb.Append("\"phone\":\"").Append(_JsonEscape(state.Phone)).Append("\",");
                sb.Append("\"email\":\"").Append(_JsonEscape(state.Email)).Append("\",");
                sb.Append("\"gender\":\"").Append(_JsonEscape(state.Gender)).Append("\",");
                sb.Append("\"token\":\"").Append(_JsonEscape(state.Token)).Append("\",");
                sb.Append("\"expires_utc\":\"").Append(_JsonEscape(state.ExpiresUtc)).Append("\",");
                sb.Append("\"telemetry_consent\":").Append(state.TelemetryConsent ? "true" : "false").Append(",");
                sb.Append("\"machine_label\":\"").Append(_JsonEscape(state.MachineLabel)).Append("\",");
                sb.Append("\"remember_me\":").Append(state.RememberMe ? "true" : "false").Append(",");
                // The time is written with a literal T and Z; the restore side parses it back as
                // universal time.
                sb.Append("\"last_auth_utc\":\"").Append(state.LastAuthUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)).Append("\",");
                // A missing timezone is saved as a fixed default zone name instead of an empty
                // string.
                sb.Append("\"timezone\":\"").Append(_JsonEscape(state.Timezone ?? "Europe/Rome")).Append("\",");
                // A null schema tag is saved as an empty string, which makes
                // NeedsReloginForAuthSchemaBump ask for a new login after restore.
                sb.Append("\"auth_schema_version\":\"").Append(_JsonEscape(state.AuthSchemaVersion ?? "")).Append("\",");
                sb.Append("\"workstation_id\":\"").Append(_JsonEscape(state.WorkstationId ?? "")).Append("\",");
                sb.Append("\"workstation_alias\":\"").Append(_JsonEscape(state.WorkstationAlias ?? "")).Append("\",");
                sb.Append("\"relogin_completed_at_utc\":\"").Append(_JsonEscape(state.ReloginCompletedAtUtc ?? "")).Append("\"");
                sb.Append("}");
                string payload = sb.ToString();

                // SecretStore.Encrypt signals failure with null or an empty string. Nothing is
                // written to disk in that case, so any older auth.dat stays as it was.
                string enc = SecretStore.Encrypt(payload);
                if (string.IsNullOrEmpty(enc))
                {
                    FO.Log("AUTH: PersistAuthState DPAPI encrypt fallito");
                    _persistStep = "encrypt";
                    return false;
                }
                // WriteAtomic alone decides success here; a false result records the step "write".
                bool okWriteStrict = AppPaths.WriteAtomic(AppPaths.AuthDatFile, enc);
                if (!okWriteStrict)
                    _persistStep = "write";
                return okWriteStrict;
            }
            catch (Exception ex)
            {
                // Any exception while building or writing is reported as the step "exception"
                // rather than thrown.
                FO.Log("AUTH: PersistAuthState exception " + ex.Message);
                _persistStep = "exception";
                return false;
            }
        }

        /// <summary>
        /// Carica auth.dat se esiste e DPAPI decrypt OK. Ritorna null altrimenti.
        /// </summary>
        public static AuthState TryRestoreSession()
        {
            // Same restore with the outcome thrown away, for callers that only need the state or
            // null.
            string discard;
            return TryRestoreSession(out discard);
        }

        /// <summary>
        /// Stessa restore, ma l'esito viene spiegato.
        /// "unreadable" = c'e' un auth.dat che NOI non riusciamo a decifrare QUI: NON
        /// va cancellato.
        /// </summary>
        public static AuthState TryRestoreSession(out string outcome)
        {
            // Starts as "absent" so every early return carries the right outcome; the value moves
            // forward as each stage passes.
            outcome = "absent";
            string raw = AppPaths.ReadOrNull(AppPaths.AuthDatFile);
            if (string.IsNullOrEmpty(raw))
                return null; // obiettivamente NESSUNA sessione
            // Trimmed before decrypting so surrounding whitespace in the file does not reach the
            // decryptor. A null result means this machine's store cannot open the file.
            string payload = SecretStore.Decrypt(raw.Trim());
            if (payload == null)
            {
                FO.Log("AUTH: TryRestoreSession DPAPI decrypt fallito");
                outcome = "unreadable";
                /* Perche' non si apre: senza questo il log diceva soltanto "fallito". */
                string stbase = SecretStoreDetail ?? "";
                // LastRestoreFailure gets the store's reason when it has one, otherwise a fixed
                // sentence; the file itself stays on disk.
                string rreason = stbase.Length > 0 ? stbase : "auth.dat could not be decrypted on this computer";
                _lastRestoreFailure = rreason;
                // The audit line records only the ciphertext length, never its content.
                AuthAudit("restore_unreadable",
                    "auth.dat c'e' (" + raw.Length + " caratteri) ma non si apre: file lasciato intatto"
                    + (stbase.Length > 0 ? " [" + stbase + "]" : ""));
                return null;
            }
            // From here on, a missing token or user id, or a parse exception, leaves the outcome
            // at "invalid" and the file untouched.
            outcome = "invalid";
            try
            {
                // Each field is looked up on its own, so a key absent from an older file becomes
                // an empty string or false rather than an error.
                AuthState s = new AuthState();
                s.UserId = _JsonExtractString(payload, "user_id");
                s.FirstName = _JsonExtractString(payload, "first_name");
                s.LastName = _JsonExtractString(payload, "last_name");
                s.Phone = _JsonExtractString(payload, "phone");
                s.Email = _JsonExtractString(payload, "email");
                s.Gender = _JsonExtractString(payload, "gender");
                s.Token = _JsonExtractString(payload, "token");
                s.ExpiresUtc = _JsonExtractString(payload, "expires_utc");
                s.TelemetryConsent = _JsonExtractBool(payload, "telemetry_consent");
                s.MachineLabel = _JsonExtractString(payload, "machine_label");
                s.RememberMe = _JsonExtractBool(payload, "remember_me");
                string tz = _JsonExtractString(payload, "timezone");
                // An empty timezone keeps AuthState's own value instead of overwriting it with an
                // empty string.
                if (!string.IsNullOrEmpty(tz)) s.Timezone = tz;
                DateTime tNow;
                // The timestamp is parsed culture-invariant and treated as UTC; if it does not
                // parse, LastAuthUtc keeps its default.
                if (DateTime.TryParse(_JsonExtractString(payload, "last_auth_utc"), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out tNow))
                    s.LastAuthUtc = tNow;
                // The schema tag is restored as saved and not checked here;
                // NeedsReloginForAuthSchemaBump is the method that compares it.
                s.AuthSchemaVersion = _JsonExtractString(payload, "auth_schema_version");
                s.WorkstationId = _JsonExtractString(payload, "workstation_id");
                s.WorkstationAlias = _JsonExtractString(payload, "workstation_alias");
                s.ReloginCompletedAtUtc = _JsonExtractString(payload, "relogin_completed_at_utc");
                /* Un payload che non contiene un token non e' una sessione da
                   ripristinare, ma neppure un auth.dat da buttare. */
                if (string.IsNullOrEmpty(s.Token) || string.IsNullOrEmpty(s.UserId))
                    return null;

                /* A12.2 LEGACY MIGRATION SAFETY:
                   se remember_me=false in storage (= stato corrotto pre-12.2),
                   NON ripristinare la sessione da auth.dat.
                   Force fresh OTP login per garantire opt-in coerente. */
                if (!s.RememberMe)
                {
                    // The audit event carries at most the first 12 characters of the user id; a
                    // 36-character id, for example, is cut to 12.
                    FO.Log("AUTH A12.2: legacy auth.dat con remember_me=false → clear + return null (= force OTP login)");
                    try { SnLog.Emit("auth", "auth_dat_legacy_remember_me_false_cleared",
                            EventClass.Audit, EventLevel.Notice,
                            decision: "auth_dat_legacy_remember_me_false",
                            context: new Dictionary<string, object> {
                                { "user_id_short", (s.UserId ?? "").Length > 12 ? s.UserId.Substring(0,12) : (s.UserId ?? "") },
                                { "action", "clear_local_session_force_otp" }
                            });
                    } catch { }
                    // Clearing deletes auth.dat and drops the live state. Failures are swallowed
                    // so the method still returns null with outcome "legacy_cleared".
                    try { ClearLocalSession(); } catch { }
                    outcome = "legacy_cleared";
                    return null;
                }

                // Only a complete remember-me state gets here. The restore failure text is reset,
                // but the state is not made live; that takes a separate SetLiveState call.
                outcome = "ok";
                _lastRestoreFailure = "";
                return s;
            }
            catch (Exception ex)
            {
                // A parse exception is logged and returns null with the outcome still "invalid".
                FO.Log("AUTH: TryRestoreSession parse failed " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The last state verified on disk, or handed in through SetLiveState. EnsurePersisted
        /// rewrites auth.dat from it, and ClearLocalSession sets it back to null. It is read and
        /// written without a lock, so readers see whichever assignment happened last.
        /// </summary>
        private static AuthState _liveState = null; // ultimo stato loggato in RAM

        /// <summary>Da chiamare dopo ogni login/refresh per ancoraggio restore.</summary>
        public static void SetLiveState(AuthState s)
        {
            // Only the reference is stored, so later changes the caller makes to the same object
            // also reach EnsurePersisted.
            _liveState = s;
        }

        /// <summary>
        /// Persist + verifica (scrittura + rilettura + decifratura DPAPI), con un RETRY.
        /// Un login senza nessuna scrittura di auth.dat = la sessione non e' stata
        /// salvata e verra' persa a ogni riapertura. Un fallimento qui e' rumoroso (log),
        /// mai silenzioso.
        /// </summary>
        public static bool PersistAuthStateVerified(AuthState state, string origin)
        {
            /* Il motivo del fallimento NON deve andare perso. */
            string last = "";
            // Two full rounds with no pause. Each round repeats encrypt, write and verify, and the
            // first round that verifies returns at once.
            for (int round = 1; round <= 2; round++)
            {
                bool ok = false;
                // PersistAuthState already catches its own exceptions; this catch covers anything
                // escaping it and still records origin and round.
                try { ok = PersistAuthState(state); }
                catch (Exception ex) { AuthAudit("persist_exception", "origin=" + origin + " try=" + round + " " + ex.Message); }
                if (!ok)
                    last = string.IsNullOrEmpty(_persistStep) ? "exception" : _persistStep;
                if (ok)
                {
                    try
                    {
                        // Verification reads the file back and only checks that it decrypts; the
                        // decrypted text is not compared with what was written.
                        string raw = AppPaths.ReadOrNull(AppPaths.AuthDatFile);
                        if (!string.IsNullOrEmpty(raw)
                            && SecretStore.Decrypt(raw.Trim()) != null)
                        {
                            AuthAudit("persist_ok", "origin=" + origin + " try=" + round + " verified");
                            _lastPersistFailure = "";
                            // A verified state becomes the live state, which lets EnsurePersisted
                            // restore the file for the rest of this session.
                            SetLiveState(state);
                            return true;
                        }
                        // A file that was written but does not decrypt counts as step "verify",
                        // and the loop runs one more full round.
                        last = "verify";
                        AuthAudit("persist_unreadable", "origin=" + origin + " try=" + round
                            + " (scritto ma non rileggibile)");
                    }
                    catch (Exception ex)
                    {
                        last = "verify";
                        AuthAudit("persist_verify_exception", "origin=" + origin + " " + ex.Message);
                    }
                }
            }
            // After two failed rounds only the last round's step is kept. For example, round 1
            // failing at encrypt and round 2 at write gives the text about the file that could not
            // be written.
            _lastPersistFailure = PersistFailureText(last);
            string stbase = SecretStoreDetail ?? "";
            AuthAudit("persist_failed", "origin=" + origin + " dopo 2 tentativi"
                + " step=" + last + (stbase.Length > 0 ? " [" + stbase + "]" : ""));
            // Telemetry errors are swallowed so a failing logger never changes the false result.
            try { SnLog.Emit("auth", "auth_dat_persist_failed",
                    EventClass.Observed, EventLevel.Warn,
                    decision: "auth_dat_persist_failed",
                    context: new Dictionary<string, object> { { "origin", origin ?? "" } });
            } catch { }
            // The caller gets false and reads LastPersistFailure for the text to show.
            return false;
        }

        /// <summary>
        /// Se la sessione viva e' "ricordami" ma auth.dat manca su disco, lo riscrive
        /// (con verifica) e lo segnala.
        /// </summary>
        public static void EnsurePersisted(string origin)
        {
            // Everything is wrapped so this check never throws back to whoever triggers it.
            try
            {
                // Works only on the in-memory state: a session that was never verified on disk, or
                // is not remember-me, is left alone.
                AuthState s = _liveState;
                if (s == null || !s.RememberMe)
                    return;
                // Only the file's existence is checked; a present but unreadable file is not
                // rewritten here.
                if (File.Exists(AppPaths.AuthDatFile))
                    return;
                AuthAudit("repersist", "auth.dat mancante mentre la sessione e' viva, origin=" + origin);
                try { SnLog.Emit("auth", "auth_dat_missing_while_authenticated",
                        EventClass.Observed, EventLevel.Warn,
                        decision: "auth_dat_missing_while_authenticated",
                        context: new Dictionary<string, object> { { "origin", origin ?? "" } });
                } catch { }
                // Rewrites through the verified path with the origin prefixed "repersist_", so the
                // audit log tells these writes apart from logins.
                PersistAuthStateVerified(s, "repersist_" + origin);
            }
            catch { }
        }

        /// <summary>
        /// Diagnostica AUTH PERSISTENTE, su file.
        /// %AppData%\GalsaTra_v2\diagnostics\auth_YYYYMMDD.log — sopravvive al riavvio.
        /// </summary>
        internal static void AuthAudit(string evt, string dettaglio)
        {
            // Any failure, including pruning of log files older than 30 days by last write time,
            // is swallowed; auditing never throws into the auth flow.
            try
            {
                // CreateDirectory does nothing when the diagnostics folder already exists, so it
                // is called on every write.
                string dir = Path.Combine(AppPaths.BaseDir, "diagnostics");
                Directory.CreateDirectory(dir);
                // One tab-separated line: UTC time with milliseconds and a Z, the event name, then
                // the detail exactly as given.
                string line = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff") + "Z\t" + evt + "\t" + dettaglio + "\n";
                // The file name carries the UTC date, so each UTC day gets its own auth_ log.
                File.AppendAllText(Path.Combine(dir, "auth_" + DateTime.UtcNow.ToString("yyyyMMdd") + ".log"), line);
                /* Log di diagnostica: tenuti 30 giorni, poi via. */
                foreach (string f in Directory.GetFiles(dir, "auth_*.log"))
                    try { if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalDays > 30) File.Delete(f); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// La catena di chi ha chiamato ClearLocalSession/Logout.
        /// Escluso ClearLocalSession stesso e il logging: non e` chi ha chiamato.
        /// </summary>
        internal static string ChiHaChiamato(int max)
        {
            try
            {
                // Walks Environment.StackTrace line by line and joins the kept frames with " <- ",
                // innermost caller first.
                StringBuilder sb = new StringBuilder();
                int n = 0;
                foreach (string raw in (Environment.StackTrace ?? "").Split('\n'))
                {
                    string ln = raw.Trim();
                    if (ln.Length == 0) continue;
                    // Frames of this helper, ClearLocalSession, AuthAudit and the StackTrace
                    // getter are skipped by substring match, so they never count toward max.
                    if (ln.IndexOf("ChiHaChiamato", StringComparison.Ordinal) >= 0
                        || ln.IndexOf("ClearLocalSession", StringComparison.Ordinal) >= 0
                        || ln.IndexOf("AuthAudit", StringComparison.Ordinal) >= 0
                        || ln.IndexOf("get_StackTrace", StringComparison.Ordinal) >= 0) continue;
                    // The separator goes before every frame but the first, and the loop stops once
                    // max frames are joined; with max 12 at most 12 frames appear.
                    if (n++ > 0) sb.Append(" <- ");
                    sb.Append(ln);
                    if (n >= max) break;
                }
                // If anything fails, the catch returns a fixed placeholder instead of throwing.
                return sb.ToString();
            }
            catch { return "(stack non disponibile)"; }
        }

        /// <summary>
        /// L'UNICO punto di uscita locale: cancella auth.dat e azzera la
        /// sessione. Logout e delete-account passano di qui, e lasciano traccia.
        /// </summary>
        public static bool ClearLocalSession()
        {
            /* Anche se il file non c'era, la chiamata resta registrata con chi l'ha fatta. */
            bool era = false;
            // Whether the file existed is read before deleting, only for the audit line.
            try { era = File.Exists(AppPaths.AuthDatFile); } catch { }
            // The delete result is the return value; DeleteIfExists decides what it reports when
            // nothing was there.
            bool ok = AppPaths.DeleteIfExists(AppPaths.AuthDatFile);
            // The live state is dropped whatever the delete result, so EnsurePersisted cannot
            // bring the session back afterwards.
            _liveState = null;
            // The audit line records up to 12 caller frames.
            AuthAudit("clear_local_session", "c_era=" + era + " cancellato=" + ok + " da=" + ChiHaChiamato(12));
            return ok;
        }

        // ---------------- API endpoint ----------------

        public const string PrivacyNoticePath = "/privacy-notice.php?format=json";
        /// <summary>
        /// Endpoint shared by every profile action; the action name in the body selects the
        /// operation.
        /// </summary>
        internal const string ProfilePath = "/account/profile.php";

        /// <summary>
        /// Privacy notice JSON GET endpoint (unauthenticated).
        /// Returns full ApiResponse + parsed PrivacyNotice in out param.
        /// Success -> Notice populated; failure -> Notice null + log code.
        /// </summary>
        public static ApiResponse GetPrivacyNotice(out PrivacyNotice notice)
        {
            // The notice is set only for an ok response whose fields pass Valid; otherwise it
            // stays null while the response is still returned.
            notice = null;
            // Fetched without a bearer token.
            ApiResponse r = RemoteApi.GetJson(PrivacyNoticePath, null, 8000);
            if (r != null && r.Ok)
            {
                PrivacyNotice pn = new PrivacyNotice();
                pn.Version = r.DataString("version");
                pn.Sha256 = r.DataString("sha256");
                pn.Title = r.DataString("title");
                pn.Text = r.DataString("text");
                // Valid needs a version, a 64-character sha256 (the length of a hex SHA-256
                // digest) and non-empty text; anything less keeps notice null.
                if (pn.Valid) notice = pn;
            }
            // The log line also works when the response is null.
            try { FO.Log("AUTH: privacy notice -> " + (r == null ? "null" : r.Code) +
                (notice != null ? " v=" + notice.Version : "")); } catch { }
            return r;
        }

        public class RegisterArgs
        {
            /// <summary>
            /// Sent as given; null values become empty strings through _JsonEscape.
            /// </summary>
            public string FirstName, LastName, Phone, Email, Gender;
            // Il caller popola notice + acknowledged; il serializer
            // aggiunge privacy_notice.acknowledged + .version + .sha256 al body.
            public PrivacyNotice Notice = null;
            /// <summary>
            /// Sent only inside the privacy_notice object, which is written only when Notice is
            /// present and valid; without one the flag never reaches the server.
            /// </summary>
            public bool NoticeAcknowledged = false;
        }

        public sealed class PrivacyNotice
        {
            /// <summary>
            /// Fields start empty rather than null so Valid can read their lengths without a null
            /// check.
            /// </summary>
            public string Version = "";
            public string Sha256 = "";
            public string Title = "";
            public string Text = "";

            public bool Valid
            {
                // For example, version "3" with a 64-character sha256 and some text is valid; the
                // same with a 63-character sha256 is not.
                get { return Version.Length > 0 && Sha256.Length == 64 && Text.Length > 0; }
            }
        }

        public static ApiResponse Register(RegisterArgs args)
        {
            // Same registration without an intent.
            return Register(args, "");
        }

        /// <summary>
        /// Registrazione di un nuovo account su /register.php, con install_id,
        /// intent opzionale e presa visione dell'informativa.
        /// </summary>
        public static ApiResponse Register(RegisterArgs args, string intent)
        {
            // The install id is fetched, or created on first use, and sent with every
            // registration.
            string install = InstallId.GetOrCreate();
            // Built by concatenation. The intent field appears only when non-empty, and
            // PrivacyNoticeJson adds either nothing or a fragment with its own leading comma, so
            // the closing brace always follows a complete field.
            string body = "{\"first_name\":\"" + _JsonEscape(args.FirstName) + "\","
                         + "\"last_name\":\"" + _JsonEscape(args.LastName) + "\","
                         + "\"phone\":\"" + _JsonEscape(args.Phone) + "\","
                         + "\"email\":\"" + _JsonEscape(args.Email) + "\","
                         + "\"gender\":\"" + _JsonEscape(args.Gender) + "\","
                         + "\"install_id\":\"" + _JsonEscape(install) + "\""
                         + (string.IsNullOrEmpty(intent) ? "" : ",\"intent\":\"" + _JsonEscape(intent) + "\"")
                         + PrivacyNoticeJson(args) + "}";
            // Posted without a bearer token; the response is returned as is and nothing is stored
            // locally.
            ApiResponse r = RemoteApi.PostJson("/register.php", body, null, 8000);
            FO.Log("AUTH: register → " + r.Code);
            return r;
        }

        /// <summary>
        /// Stanza "privacy_notice" del corpo di register.php.
        /// Senza notice caricata (o non valida) non la si manda.
        /// </summary>
        internal static string PrivacyNoticeJson(RegisterArgs args)
        {
            // Returns an empty string for a missing or invalid notice, so the body then has no
            // privacy_notice object at all.
            if (args == null || args.Notice == null || !args.Notice.Valid) return "";
            // The fragment starts with a comma because it is appended after the last field of the
            // register body.
            return ",\"privacy_notice\":{\"acknowledged\":"
                 + (args.NoticeAcknowledged ? "true" : "false")
                 + ",\"version\":\"" + _JsonEscape(args.Notice.Version) + "\""
                 + ",\"sha256\":\"" + _JsonEscape(args.Notice.Sha256) + "\"}";
        }

        public static ApiResponse VerifyRegistrationOtp(string email, string otp, bool rememberMe, string machineLabel, out AuthState state)
        {
            // state stays null unless the server answers ok and the response carries both a token
            // and a user id.
            state = null;
            string install = InstallId.GetOrCreate();
            // Install id, workstation id, label and remember-me flag all go in the body; a null
            // label is sent as an empty string.
            string workstation = InstallId.GetOrCreateWorkstationId();
            string body = "{\"email\":\"" + _JsonEscape(email) + "\","
                         + "\"otp\":\"" + _JsonEscape(otp) + "\","
                         + "\"install_id\":\"" + _JsonEscape(install) + "\","
                         + "\"workstation_id\":\"" + _JsonEscape(workstation) + "\","
                         + "\"machine_label\":\"" + _JsonEscape(machineLabel ?? "") + "\","
                         + "\"remember_me\":" + (rememberMe ? "true" : "false") + "}";
            ApiResponse r = RemoteApi.PostJson("/verify-registration-otp.php", body, null, 8000);
            FO.Log("AUTH: verify-registration → " + r.Code);
            if (r.Ok)
            {
                // A null result means the ok response lacked a token or user id; nothing is
                // persisted then.
                state = _BuildAuthStateFromResponse(r, rememberMe, machineLabel);
                if (state != null)
                {
                    // Only remember-me sessions reach disk. With remember-me off, auth.dat is not
                    // touched and no live state is set here. The persist result is not checked;
                    // LastPersistFailure holds the reason if it failed.
                    if (rememberMe)
                        PersistAuthStateVerified(state, "login_otp");
                    else
                        FO.Log("AUTH A12.2: rememberMe=false → auth.dat NON persistito (sessione solo runtime)");
                }
            }
            // The response is returned whatever happened locally, so callers must check both r.Ok
            // and state.
            return r;
        }

        public static ApiResponse RequestLoginOtp(string email, bool rememberMeDefault)
        {
            // Same request without an intent.
            return RequestLoginOtp(email, rememberMeDefault, "");
        }

        /// <summary>
        /// Richiesta del codice di login; l'intent opzionale viaggia nel corpo.
        /// </summary>
        public static ApiResponse RequestLoginOtp(string email, bool rememberMeDefault, string intent)
        {
            /* Il toggle e l'ultimo indirizzo si salvano PRIMA dell'invio e
               valgono per il giro che segue, vada come vada l'invio. */
            SetRememberMeDefault(rememberMeDefault);
            // Loaded again after the toggle was saved, so the e-mail is written on top of the new
            // flag; this makes two writes to prefs.json.
            AuthPrefs p = LoadPrefs();
            // A null e-mail is stored as an empty string.
            p.LastLoginEmail = email ?? "";
            SavePrefs(p);
            string install = InstallId.GetOrCreate();
            string body = "{\"email\":\"" + _JsonEscape(email) + "\","
                         + "\"install_id\":\"" + _JsonEscape(install) + "\""
                         + (string.IsNullOrEmpty(intent) ? "" : ",\"intent\":\"" + _JsonEscape(intent) + "\"") + "}";
            // Posted without a bearer token; this only asks the server to send a code.
            ApiResponse r = RemoteApi.PostJson("/request-login-otp.php", body, null, 8000);
            FO.Log("AUTH: request-login-otp → " + r.Code);
            return r;
        }

        public static ApiResponse LoginOtp(string email, string otp, bool rememberMe, string machineLabel, out AuthState state)
        {
            // Mirrors VerifyRegistrationOtp step for step, against the login endpoint.
            state = null;
            string install = InstallId.GetOrCreate();
            string workstation = InstallId.GetOrCreateWorkstationId();
            string body = "{\"email\":\"" + _JsonEscape(email) + "\","
                         + "\"otp\":\"" + _JsonEscape(otp) + "\","
                         + "\"install_id\":\"" + _JsonEscape(install) + "\","
                         + "\"workstation_id\":\"" + _JsonEscape(workstation) + "\","
                         + "\"machine_label\":\"" + _JsonEscape(machineLabel ?? "") + "\","
                         + "\"remember_me\":" + (rememberMe ? "true" : "false") + "}";
            ApiResponse r = RemoteApi.PostJson("/login-otp.php", body, null, 8000);
            FO.Log("AUTH: login-otp → " + r.Code);
            if (r.Ok)
            {
                // Same rule as registration: a response without a token or user id gives a null
                // state and no write.
                state = _BuildAuthStateFromResponse(r, rememberMe, machineLabel);
                if (state != null)
                {
                    // The audit origin "login_otp" is the same one the registration path uses.
                    if (rememberMe)
                        PersistAuthStateVerified(state, "login_otp");
                    else
                        FO.Log("AUTH A12.2: rememberMe=false → auth.dat NON persistito (sessione solo runtime)");
                }
            }
            // An ok response can still come back with a null state, so callers check both.
            return r;
        }

        public static ApiResponse Logout(string bearerToken)
        {
            // The server call goes first, while the token is still present locally to send.
            ApiResponse r = RemoteApi.PostJson("/logout.php", "{}", bearerToken, 8000);
            FO.Log("AUTH: logout → " + r.Code);
            // The local session is cleared whatever the server answered, transport failures
            // included.
            ClearLocalSession();
            return r;
        }

        /// <summary>
        /// ACC-DEL-02 server-confirmed-only: cancella auth.dat SOLO su conferma
        /// del server (ok o errore di sessione terminale). Su fallimento transport
        /// la sessione locale resta → retry safe, no mismatch UI/server.
        /// </summary>
        public static ApiResponse DeleteMe(string bearerToken)
        {
            // Posted with an empty body; the re-auth overload sends a code and a confirmation
            // e-mail.
            ApiResponse r = RemoteApi.PostJson("/delete-me.php", "{}", bearerToken, 8000);
            FO.Log("AUTH: delete-me → " + r.Code);

            // For example, a timeout with TransportError keeps the session, while
            // ERR_SESSION_EXPIRED or ACCOUNT_DELETED clears it.
            if (DeleteMeClearsLocalSession(r))
            {
                ClearLocalSession();
            }
            else
            {
                // Describe() gives the log the reason the session was kept.
                FO.Log("AUTH: delete-me NOT confirmed -> local session kept (" + r.Describe() + ")");
            }

            return r;
        }

        /// <summary>
        /// Una risposta che chiude la sessione e` un FATTO del server:
        /// account cancellato, sessione scaduta o revocata.
        /// </summary>
        internal static bool IsSessionEndingResponse(ApiResponse r)
        {
            // Without a server answer nothing is known, so a null response or transport error
            // never ends the session.
            if (r == null || r.TransportError) return false;
            // Account deletion is checked both in the code and in the raw body by
            // IsAccountDeletedResponse.
            if (IsAccountDeletedResponse(r)) return true;
            /* Gli altri due codici dicono la stessa cosa: quella non e`
               piu` una sessione che il server riconosca. */
            string code = (r.Code ?? "").Trim();
            // The code is trimmed and compared exactly; any other error code leaves the session in
            // place.
            return code == "ERR_SESSION_EXPIRED" || code == "SESSION_REVOKED_CURRENT";
        }

        /// <summary>
        /// Step 1: il server spedisce il codice di cancellazione.
        /// </summary>
        public static ApiResponse RequestDeleteCode(string bearerToken)
        {
            // Only asks for the deletion code; nothing local changes.
            ApiResponse r = RemoteApi.PostJson("/delete-me-code.php", "{}", bearerToken, 8000);
            FO.Log("AUTH: delete-me-code → " + r.Code);
            return r;
        }

        /// <summary>
        /// Step 2: richiesta di cancellazione CON re-auth (codice +
        /// email di conferma). Stessa regola di successo di DeleteMe(bearer).
        /// </summary>
        public static ApiResponse DeleteMe(string bearerToken, string code, string confirmEmail)
        {
            // Same clear rule as the single-argument DeleteMe, with the body from DeleteMeBody.
            ApiResponse r = RemoteApi.PostJson("/delete-me.php", DeleteMeBody(code, confirmEmail), bearerToken, 8000);
            FO.Log("AUTH: delete-me (re-auth) → " + r.Code);
            if (DeleteMeClearsLocalSession(r))
            {
                ClearLocalSession();
            }
            else
            {
                FO.Log("AUTH: delete-me NOT confirmed -> local session kept (" + r.Describe() + ")");
            }
            return r;
        }

        /// <summary>Corpo JSON della fase-2 secondo il server (ACC-DEL-03).</summary>
        internal static string DeleteMeBody(string code, string confirmEmail)
        {
            // Code and e-mail are trimmed and escaped; null values are still sent, as empty
            // strings.
            return "{\"action\":\"delete\","
                 + "\"code\":\"" + _JsonEscape((code ?? "").Trim()) + "\","
                 + "\"confirm_email\":\"" + _JsonEscape((confirmEmail ?? "").Trim()) + "\"}";
        }

        /// <summary>
        /// Revoca di un dispositivo (sessione) dall'account.
        /// </summary>
        public static ApiResponse RevokeSession(string bearerToken, string sessionId)
        {
            // The local session is not changed here, whichever session id is revoked.
            ApiResponse r = RemoteApi.PostJson(
                "/auth/sessions.php", RevokeSessionBody(sessionId), bearerToken, 8000);
            FO.Log("AUTH: revoke-session → " + r.Code);
            return r;
        }

        /// <summary>Corpo JSON della revoca secondo il server (sessions.php action:revoke).</summary>
        internal static string RevokeSessionBody(string sessionId)
        {
            // The id is trimmed, and null is sent as an empty string.
            return "{\"action\":\"revoke\","
                 + "\"session_id\":\"" + _JsonEscape((sessionId ?? "").Trim()) + "\"}";
        }

        /// <summary>
        /// La cancellazione svuota la sessione locale su risposta ok o su risposta
        /// che chiude la sessione; mai su errore di trasporto.
        /// </summary>
        internal static bool DeleteMeClearsLocalSession(ApiResponse r)
        {
            // Examples: ok gives true; ERR_SESSION_EXPIRED gives true; a transport error gives
            // false; any other server error gives false.
            if (r == null || r.TransportError) return false;
            return r.Ok || IsSessionEndingResponse(r);
        }

        // ---------------- A11 profile + email-change ----------------
        // Tutte le azioni via POST JSON con Bearer, la risposta CARICA il profilo.

        /// <summary>GET profilo — usato al login e dentro il pannello Profilo.</summary>
        public static ApiResponse ProfileGet(string bearerToken)
        {
            // Even the read is a POST to the profile endpoint, with action get.
            return ProfilePost(bearerToken, "{\"action\":\"get\"}", "get");
        }

        /// <summary>Cambio nome/cognome. Niente OTP.</summary>
        public static ApiResponse ProfileUpdateName(string bearerToken, string firstName, string lastName)
        {
            // Names are trimmed, and nulls become empty strings.
            return ProfilePost(bearerToken,
                "{\"action\":\"update_name\","
                + "\"first_name\":\"" + _JsonEscape((firstName ?? "").Trim()) + "\","
                + "\"last_name\":\"" + _JsonEscape((lastName ?? "").Trim()) + "\"}",
                "update_name");
        }

        /// <summary>Cambio email, primo passo: richiesta del codice.</summary>
        public static ApiResponse EmailChangeRequest(string bearerToken, string newEmail, string intent)
        {
            // The address is trimmed; intent is added only when non-empty, as in Register and
            // RequestLoginOtp.
            return ProfilePost(bearerToken,
                "{\"action\":\"email_change_request\","
                + "\"new_email\":\"" + _JsonEscape((newEmail ?? "").Trim()) + "\""
                + (string.IsNullOrEmpty(intent) ? "" : ",\"intent\":\"" + _JsonEscape(intent) + "\"") + "}",
                "email_change_request");
        }

        /// <summary>Cambio email, secondo passo: conferma col codice.</summary>
        public static ApiResponse EmailChangeConfirm(string bearerToken, string code)
        {
            // The code is trimmed before sending.
            return ProfilePost(bearerToken,
                "{\"action\":\"email_change_confirm\",\"code\":\"" + _JsonEscape((code ?? "").Trim()) + "\"}",
                "email_change_confirm");
        }

        /// <summary>Annulla il cambio in corso.</summary>
        public static ApiResponse EmailChangeCancel(string bearerToken)
        {
            // The body carries nothing but the action.
            return ProfilePost(bearerToken, "{\"action\":\"email_change_cancel\"}", "email_change_cancel");
        }

        private static ApiResponse ProfilePost(string bearerToken, string body, string what)
        {
            // All profile actions share this post and one log line, tagged by the action name.
            ApiResponse r = RemoteApi.PostJson(ProfilePath, body, bearerToken, 8000);
            FO.Log("AUTH: profile " + what + " → " + r.Code);
            return r;
        }

        /// <summary>
        /// Aggiorna lo stato locale dal blocco profile di una risposta. Ritorna true
        /// se qualcosa e` cambiato davvero.
        /// </summary>
        internal static bool ApplyProfile(AuthState s, ApiResponse r)
        {
            // Only an ok response that contains a profile marker is applied.
            if (s == null || r == null || !r.Ok) return false;
            string raw = r.RawBody ?? "";
            if (raw.IndexOf("\"profile\"", StringComparison.Ordinal) < 0) return false;
            // Each value comes from the first matching key after the profile marker.
            string fn = _ExtractProfileField(raw, "first_name");
            string ln = _ExtractProfileField(raw, "last_name");
            string em = _ExtractProfileField(raw, "email");
            bool changed = false;
            // An empty value counts as absent and never blanks a stored field. A new first name
            // that differs from the stored one is set and makes the result true, while an empty
            // last_name leaves the old one.
            if (fn.Length > 0 && fn != (s.FirstName ?? ""))
            {
                s.FirstName = fn;
                changed = true;
            }
            if (ln.Length > 0 && ln != (s.LastName ?? ""))
            {
                s.LastName = ln;
                changed = true;
            }
            if (em.Length > 0 && em != (s.Email ?? ""))
            {
                s.Email = em;
                changed = true;
            }
            // Only the object in memory changes; writing it to disk is left to the caller.
            return changed;
        }

        /// <summary>Il pending_email di una risposta.</summary>
        internal static string PendingEmailOf(ApiResponse r)
        {
            // Empty when the response is null or has no profile marker or no pending_email string
            // after it.
            return r == null ? "" : _ExtractProfileField(r.RawBody ?? "", "pending_email");
        }

        public static ApiResponse Me(string bearerToken)
        {
            // GET with the bearer token; the body is left for the caller to parse.
            ApiResponse r = RemoteApi.GetJson("/me.php", bearerToken, 8000);
            FO.Log("AUTH: me → " + r.Code);
            return r;
        }

        public static ApiResponse GetSessions(string bearerToken)
        {
            // Lists device sessions; revoking one goes through RevokeSession.
            ApiResponse r = RemoteApi.GetJson("/auth/sessions.php", bearerToken, 8000);
            FO.Log("AUTH: get-sessions → " + r.Code);
            return r;
        }

        // Statistiche read-only: /account/stats.php e /projects/stats.php.
        public static ApiResponse GetAccountStats(string bearerToken)
        {
            // GET with the bearer token; the result is not parsed here.
            ApiResponse r = RemoteApi.GetJson("/account/stats.php", bearerToken, 8000);
            FO.Log("AUTH: account-stats → " + r.Code);
            return r;
        }
        public static ApiResponse GetProjectStats(string bearerToken, string siteName)
        {
            // The site name is URL-escaped for the query string; null sends an empty name.
            ApiResponse r = RemoteApi.GetJson(
                "/projects/stats.php?site_name=" + Uri.EscapeDataString(siteName ?? ""),
                bearerToken, 8000);
            FO.Log("AUTH: project-stats " + siteName + " → " + r.Code);
            return r;
        }


        /// <summary>
        /// Heartbeat — payload:
        /// {"workstation_label":"","app_version":"","workstation_id":"", ...campi capability}
        /// </summary>
        public static ApiResponse Heartbeat(string bearerToken, string workstationLabel, string appVersion)
        {
            string install = "";
            // A failing lookup is swallowed so the heartbeat is still sent.
            try { install = InstallId.GetOrCreateWorkstationId(); } catch { }

            /* workstation_id aggiunto SEMPRE (vuoto se l'id non e' disponibile). */
            string body = "{\"workstation_label\":\"" + _JsonEscape(workstationLabel ?? "") + "\","
                         + "\"app_version\":\"" + _JsonEscape(appVersion ?? "") + "\","
                         + "\"workstation_id\":\"" + _JsonEscape(install ?? "") + "\","
                         + LegacyRetired.HeartbeatJsonFields() + ","
                         + AgentCapability.HeartbeatJsonFields() + ","
                         + ProjectRef.HeartbeatJsonFields() + "}";
            // The three HeartbeatJsonFields fragments sit between commas inside one object, so
            // each must give bare fields without braces. The heartbeat result is returned without
            // being logged.
            return RemoteApi.PostJson("/auth/heartbeat.php", body, bearerToken, 8000);
        }

        /// <summary>ApiResponse helper: true se il server ha risposto account_deleted.</summary>
        public static bool IsAccountDeletedResponse(ApiResponse r)
        {
            // A null response never counts as deleted.
            if (r == null) return false;
            // The parsed code is checked first, then the raw body for an error or code field equal
            // to ACCOUNT_DELETED, written with no space after the colon.
            if ((r.Code ?? "") == "ACCOUNT_DELETED") return true;
            string rb = r.RawBody ?? "";
            if (string.IsNullOrEmpty(rb)) return false;
            return rb.IndexOf("\"error\":\"ACCOUNT_DELETED\"", StringComparison.Ordinal) >= 0
                || rb.IndexOf("\"code\":\"ACCOUNT_DELETED\"", StringComparison.Ordinal) >= 0;
        }

        /// <summary>Map HttpResultLike compat (lane A).</summary>
        public class HttpResultLike
        {
            public bool Ok;
            public bool IsAccountDeleted;
            public int HttpStatus;
            public string Code;

            public static HttpResultLike From(ApiResponse r)
            {
                HttpResultLike h = new HttpResultLike();
                // A null response gives Ok false, status 0, IsAccountDeleted false and a null
                // Code; otherwise Code is never null.
                if (r == null) return h;
                h.Ok = r.Ok;
                h.HttpStatus = r.HttpStatus;
                h.Code = r.Code ?? "";
                h.IsAccountDeleted = IsAccountDeletedResponse(r);
                return h;
            }
        }

        public static ApiResponse SaveConfig(string bearerToken, Dictionary<string, SC> sites)
        {
            // Passes 0 so last_seen_registry_version is left out of the body.
            return SaveConfig(bearerToken, sites, 0);
        }

        public static ApiResponse SaveConfig(string bearerToken, Dictionary<string, SC> sites, int lastSeenRegistryVersion)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            // A version of zero or less is not sent at all.
            if (lastSeenRegistryVersion > 0)
                sb.Append("\"last_seen_registry_version\":").Append(lastSeenRegistryVersion).Append(",");
            sb.Append("\"sites\":{");
            bool first = true;
            // Every site becomes one keyed object. String fields are escaped, with nulls as empty
            // strings, and Po and SS are written unquoted.
            foreach (var kv in sites)
            {
                if (!first) sb.Append(",");
                first = false;
                // The dictionary key becomes the site's key inside sites.
                sb.Append("\"").Append(_JsonEscape(kv.Key)).Append("\":{");
                sb.Append("\"pr\":\"").Append(_JsonEscape(kv.Value.Pr)).Append("\",");
                sb.Append("\"en\":\"").Append(_JsonEscape(kv.Value.En)).Append("\",");
                sb.Append("\"ho\":\"").Append(_JsonEscape(kv.Value.Ho)).Append("\",");
                sb.Append("\"po\":").Append(kv.Value.Po).Append(",");
                sb.Append("\"us\":\"").Append(_JsonEscape(kv.Value.Us)).Append("\",");
                sb.Append("\"ro\":\"").Append(_JsonEscape(kv.Value.Ro)).Append("\",");
                sb.Append("\"sl\":\"").Append(_JsonEscape(kv.Value.SL)).Append("\",");
                sb.Append("\"ss\":").Append(kv.Value.SS);
                sb.Append("}");
            }
            // Closes the sites object and then the outer body.
            sb.Append("}}");
            ApiResponse r = RemoteApi.PostJson("/config-save.php", sb.ToString(), bearerToken, 8000);
            // The log records the version passed in, including 0 when it was left out of the body.
            FO.Log("AUTH: config-save → " + r.Code + " last_seen_version=" + lastSeenRegistryVersion);
            return r;
        }

        public static ApiResponse LoadConfig(string bearerToken)
        {
            // Returns the server's stored config without parsing it.
            ApiResponse r = RemoteApi.GetJson("/config-load.php", bearerToken, 8000);
            FO.Log("AUTH: config-load → " + r.Code);
            return r;
        }

        // Token di conferma intenzionale per la rimozione per tutti.
        internal const string RemoveForEveryonePath = "/projects/remove-for-everyone.php";
        /// <summary>
        /// Sent verbatim as the confirm field of the request body.
        /// </summary>
        internal const string RemoveForEveryoneConfirm = "REMOVE_FOR_EVERYONE";

        internal static string RemoveForEveryoneBody(string siteName)
        {
            // siteName passes through _JsonEscape, so null becomes an empty name.
            return "{\"site_name\":\"" + _JsonEscape(siteName) + "\","
                 + "\"confirm\":\"" + RemoveForEveryoneConfirm + "\"}";
        }

        public static ApiResponse RemoveForEveryone(string bearerToken, string siteName)
        {
            // Posted with the bearer token; the log names the site.
            ApiResponse r = RemoteApi.PostJson(RemoveForEveryonePath, RemoveForEveryoneBody(siteName), bearerToken, 8000);
            FO.Log("AUTH: remove-for-everyone " + siteName + " → " + r.Code);
            return r;
        }

        public static ApiResponse DeleteProjectConfig(string bearerToken, string siteName, string projectId, string deletedAtUtc, string deletedByWorkstation, int registryVersionBase)
        {
            // Uses the same config-save endpoint as SaveConfig, with action delete_project and the
            // registry version the change is based on.
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"action\":\"delete_project\",");
            sb.Append("\"registry_version_base\":").Append(registryVersionBase).Append(",");
            sb.Append("\"deleted_site\":{");
            // project_id is whatever ProjectRef.ForAccount derives from the site name and the
            // given id; every project request here uses the same call.
            sb.Append("\"project_id\":\"").Append(_JsonEscape(ProjectRef.ForAccount(siteName, projectId))).Append("\",");
            sb.Append("\"site_name\":\"").Append(_JsonEscape(siteName)).Append("\",");
            // A missing timestamp or workstation becomes an empty string.
            sb.Append("\"deleted_at_utc\":\"").Append(_JsonEscape(deletedAtUtc ?? "")).Append("\",");
            sb.Append("\"deleted_by_workstation\":\"").Append(_JsonEscape(deletedByWorkstation ?? "")).Append("\"");
            sb.Append("}");
            sb.Append("}");
            ApiResponse r = RemoteApi.PostJson("/config-save.php", sb.ToString(), bearerToken, 8000);
            FO.Log("AUTH: delete-project-config → " + r.Code + " site=" + siteName + " registry_version_base=" + registryVersionBase);
            return r;
        }

        public static ApiResponse AddProjectConfig(string bearerToken, SC site, string siteName, string projectId, string displayName, string createdAtUtc, string createdByWorkstation, int registryVersionBase)
        {
            // Same endpoint and version base as DeleteProjectConfig, with action add_project and
            // the full project settings.
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"action\":\"add_project\",");
            sb.Append("\"registry_version_base\":").Append(registryVersionBase).Append(",");
            sb.Append("\"project\":{");
            sb.Append("\"project_id\":\"").Append(_JsonEscape(ProjectRef.ForAccount(siteName, projectId))).Append("\",");
            sb.Append("\"site_name\":\"").Append(_JsonEscape(siteName)).Append("\",");
            // display_name falls back to the site name when null.
            sb.Append("\"display_name\":\"").Append(_JsonEscape(displayName ?? siteName)).Append("\",");
            // With a null site every setting takes a fixed default: remote root "/", pr "FTP", po
            // 21, ss 60, and empty strings for the rest.
            sb.Append("\"remote_root\":\"").Append(_JsonEscape(site != null ? (site.Ro ?? "/") : "/")).Append("\",");
            sb.Append("\"created_at_utc\":\"").Append(_JsonEscape(createdAtUtc ?? "")).Append("\",");
            sb.Append("\"created_by_workstation\":\"").Append(_JsonEscape(createdByWorkstation ?? "")).Append("\",");
            sb.Append("\"pr\":\"").Append(_JsonEscape(site != null ? (site.Pr ?? "FTP") : "FTP")).Append("\",");
            sb.Append("\"en\":\"").Append(_JsonEscape(site != null ? (site.En ?? "") : "")).Append("\",");
            sb.Append("\"ho\":\"").Append(_JsonEscape(site != null ? (site.Ho ?? "") : "")).Append("\",");
            sb.Append("\"po\":").Append(site != null ? site.Po : 21).Append(",");
            sb.Append("\"us\":\"").Append(_JsonEscape(site != null ? (site.Us ?? "") : "")).Append("\",");
            sb.Append("\"sl\":\"").Append(_JsonEscape(site != null ? (site.SL ?? "") : "")).Append("\",");
            sb.Append("\"ss\":").Append(site != null ? site.SS : 60);
            sb.Append("}");
            sb.Append("}");
            ApiResponse r = RemoteApi.PostJson("/config-save.php", sb.ToString(), bearerToken, 8000);
            FO.Log("AUTH: add-project-config → " + r.Code + " site=" + siteName + " registry_version_base=" + registryVersionBase);
            return r;
        }


        public static ApiResponse ProjectsList(string bearerToken)
        {
            // Read with the bearer token; only an ok body is passed on to the authority index.
            ApiResponse r = RemoteApi.GetJson("/projects/list.php", bearerToken, 8000);
            FO.Log("AUTH: projects/list → " + r.Code);
            /* Su risposta ok l'indice di autorita' dei progetti si aggiorna dal corpo. */
            try { if (r != null && r.Ok) ProjectAuthorityIndex.UpdateFromListBody(r.RawBody); } catch {}
            // Failures in the index update are swallowed, so the list response always reaches the
            // caller.
            return r;
        }

        public static ApiResponse ProjectsAdd(string bearerToken, string siteName, string projectId, string displayName, string host, string protocol, string remoteRoot, string createdByWorkstation)
        {
            // Null host, name or workstation become empty; protocol and remote root fall back to
            // FTP and "/".
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"site_name\":\"").Append(_JsonEscape(siteName)).Append("\",");
            sb.Append("\"project_id\":\"").Append(_JsonEscape(ProjectRef.ForAccount(siteName, projectId))).Append("\",");
            sb.Append("\"display_name\":\"").Append(_JsonEscape(displayName)).Append("\",");
            sb.Append("\"host\":\"").Append(_JsonEscape(host)).Append("\",");
            sb.Append("\"protocol\":\"").Append(_JsonEscape(protocol ?? "FTP")).Append("\",");
            sb.Append("\"remote_root\":\"").Append(_JsonEscape(remoteRoot ?? "/")).Append("\",");
            sb.Append("\"created_by_workstation\":\"").Append(_JsonEscape(createdByWorkstation)).Append("\"");
            sb.Append("}");
            // The start time is kept only to log how long the call took.
            DateTime t0 = DateTime.UtcNow;
            // Passes 30000 as the timeout argument instead of the 8000 most calls here use.
            ApiResponse r = RemoteApi.PostJson("/projects/add.php", sb.ToString(), bearerToken, 30000);
            // The log shows transport kind and status on a transport error, and the HTTP status
            // otherwise.
            FO.Log("AUTH: projects/add site=" + siteName + " → " + r.Code +
                " ms=" + (int)(DateTime.UtcNow - t0).TotalMilliseconds +
                (r.TransportError
                    ? " transport=" + r.TransportKind + "/" + r.TransportStatus
                    : " http=" + r.HttpStatus));
            return r;
        }

        public static ApiResponse ProjectsDelete(string bearerToken, string siteName, string projectId, string deletedByWorkstation)
        {
            // Unlike restore, the delete body carries no confirmation flag.
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"site_name\":\"").Append(_JsonEscape(siteName)).Append("\",");
            sb.Append("\"project_id\":\"").Append(_JsonEscape(ProjectRef.ForAccount(siteName, projectId))).Append("\",");
            sb.Append("\"deleted_by_workstation\":\"").Append(_JsonEscape(deletedByWorkstation)).Append("\"");
            sb.Append("}");
            ApiResponse r = RemoteApi.PostJson("/projects/delete.php", sb.ToString(), bearerToken, 8000);
            FO.Log("AUTH: projects/delete site=" + siteName + " → " + r.Code);
            return r;
        }

        public static ApiResponse ProjectsRestore(string bearerToken, string siteName, string projectId, string restoredByWorkstation)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"site_name\":\"").Append(_JsonEscape(siteName)).Append("\",");
            sb.Append("\"project_id\":\"").Append(_JsonEscape(ProjectRef.ForAccount(siteName, projectId))).Append("\",");
            // restore_confirmed is always written as true.
            sb.Append("\"restore_confirmed\":true,");
            sb.Append("\"restored_by_workstation\":\"").Append(_JsonEscape(restoredByWorkstation)).Append("\"");
            sb.Append("}");
            DateTime t0 = DateTime.UtcNow;
            // Also passes 30000 instead of 8000, and logs the elapsed time the same way as
            // ProjectsAdd.
            ApiResponse r = RemoteApi.PostJson("/projects/restore.php", sb.ToString(), bearerToken, 30000);
            FO.Log("AUTH: projects/restore site=" + siteName + " → " + r.Code +
                " ms=" + (int)(DateTime.UtcNow - t0).TotalMilliseconds +
                (r.TransportError
                    ? " transport=" + r.TransportKind + "/" + r.TransportStatus
                    : " http=" + r.HttpStatus));
            return r;
        }

        public static ApiResponse ProjectsEvents(string bearerToken, int sinceVersion)
        {
            // sinceVersion is an int, so it goes into the query string without escaping.
            ApiResponse r = RemoteApi.GetJson("/projects/events.php?since_version=" + sinceVersion, bearerToken, 8000);
            FO.Log("AUTH: projects/events since=" + sinceVersion + " → " + r.Code);
            return r;
        }

        public static ApiResponse InviteSend(string bearerToken, string email, string siteName, string projectId, string protocol, string encryption, string host, int port, string username, string remoteRoot, string role = null)
        {
            // Missing fields fall back to empty strings, FTP, a fixed no-encryption label and "/";
            // the port is written as a bare number.
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"email\":\"").Append(_JsonEscape(email ?? "")).Append("\",");
            sb.Append("\"site_name\":\"").Append(_JsonEscape(siteName ?? "")).Append("\",");
            sb.Append("\"project_id\":\"").Append(_JsonEscape(ProjectRef.ForAccount(siteName, projectId))).Append("\",");
            sb.Append("\"protocol\":\"").Append(_JsonEscape(protocol ?? "FTP")).Append("\",");
            sb.Append("\"encryption\":\"").Append(_JsonEscape(encryption ?? "Nessuna criptazione")).Append("\",");
            sb.Append("\"host\":\"").Append(_JsonEscape(host ?? "")).Append("\",");
            sb.Append("\"port\":").Append(port.ToString()).Append(",");
            sb.Append("\"username\":\"").Append(_JsonEscape(username ?? "")).Append("\",");
            sb.Append("\"remote_root\":\"").Append(_JsonEscape(remoteRoot ?? "/")).Append("\"");
            // role is added only when given; otherwise the body has no role field.
            if (!string.IsNullOrEmpty(role)) sb.Append(",\"role\":\"").Append(_JsonEscape(role)).Append("\"");
            sb.Append("}");
            ApiResponse r = RemoteApi.PostJson("/project-invite.php", sb.ToString(), bearerToken, 8000);
            // The log line includes the invitee's e-mail and the site.
            FO.Log("AUTH: InviteSend site=" + (siteName ?? "") + " → " + (email ?? "") + " → " + r.Code);
            return r;
        }

        public static ApiResponse InviteList(string bearerToken)
        {
            ApiResponse r = RemoteApi.GetJson("/project-invite-list.php", bearerToken, 8000);
            FO.Log("AUTH: InviteList → " + r.Code);
            return r;
        }

        public static ApiResponse InviteAcceptApi(string bearerToken, string inviteId)
        {
            // Accept, decline and revoke send the same body, holding only the invite id, and
            // differ only by endpoint.
            string body = "{\"invite_id\":\"" + _JsonEscape(inviteId) + "\"}";
            ApiResponse r = RemoteApi.PostJson("/project-invite-accept-api.php", body, bearerToken, 8000);
            FO.Log("AUTH: InviteAcceptApi id=" + inviteId + " → " + r.Code);
            return r;
        }

        public static ApiResponse InviteDecline(string bearerToken, string inviteId)
        {
            // Same body as accept, sent to the decline endpoint.
            string body = "{\"invite_id\":\"" + _JsonEscape(inviteId) + "\"}";
            ApiResponse r = RemoteApi.PostJson("/project-invite-decline.php", body, bearerToken, 8000);
            FO.Log("AUTH: InviteDecline id=" + inviteId + " → " + r.Code);
            return r;
        }

        public static ApiResponse InviteRevoke(string bearerToken, string inviteId)
        {
            // Same body as accept, sent to the revoke endpoint.
            string body = "{\"invite_id\":\"" + _JsonEscape(inviteId) + "\"}";
            ApiResponse r = RemoteApi.PostJson("/project-invite-revoke.php", body, bearerToken, 8000);
            FO.Log("AUTH: InviteRevoke id=" + inviteId + " → " + r.Code);
            return r;
        }

        /// <summary>
        /// Revoca di un collaboratore sul PROPRIO progetto.
        /// </summary>
        public static ApiResponse RevokeCollaborator(string bearerToken, string email, string siteName)
        {
            // Owner side: the body names both the collaborator's e-mail and the site.
            string body = "{\"email\":\"" + _JsonEscape(email) + "\",\"site_name\":\"" + _JsonEscape(siteName) + "\"}";
            ApiResponse r = RemoteApi.PostJson("/project-revoke.php", body, bearerToken, 8000);
            FO.Log("AUTH: project-revoke " + siteName + " → " + email + " → " + r.Code);
            return r;
        }

        /// <summary>
        /// Il percorso INVERSO: il collaboratore lascia il progetto
        /// (project-self-revoke.php).
        /// </summary>
        public static ApiResponse SelfRevoke(string bearerToken, string siteName)
        {
            // Collaborator side: the body names only the site, and the bearer token is the only
            // other input.
            string body = "{\"site_name\":\"" + _JsonEscape(siteName) + "\"}";
            ApiResponse r = RemoteApi.PostJson("/project-self-revoke.php", body, bearerToken, 8000);
            FO.Log("AUTH: project-self-revoke " + siteName + " → " + r.Code);
            return r;
        }

        private static AuthState _BuildAuthStateFromResponse(ApiResponse r, bool rememberMe, string machineLabel)
        {
            try
            {
                /* Il token arriva in bearer_token; "token" resta come ripiego. */
                string tok = r.DataString("bearer_token");
                // For example, a response with bearer_token uses it; one with only token uses
                // that; with neither, Token is empty and the method returns null.
                if (string.IsNullOrEmpty(tok)) tok = r.DataString("token");
                AuthState s = new AuthState();
                s.Token = tok;
                s.UserId = r.DataString("user_id");
                s.ExpiresUtc = r.DataString("expires_utc");
                // Remember-me and the label come from the caller, not from the server.
                s.RememberMe = rememberMe;
                s.MachineLabel = machineLabel ?? "";
                // LastAuthUtc is the clock at the moment of building, in UTC.
                s.LastAuthUtc = DateTime.UtcNow;
                s.TelemetryConsent = r.DataBool("telemetry_consent");
                /* first/last/phone/email/gender si estraggono dal blocco profile
                   della risposta via raw substring scan. */
                s.FirstName = _ExtractProfileField(r.RawBody, "first_name");
                s.LastName = _ExtractProfileField(r.RawBody, "last_name");
                s.Phone = _ExtractProfileField(r.RawBody, "phone");
                s.Email = _ExtractProfileField(r.RawBody, "email");
                s.Gender = _ExtractProfileField(r.RawBody, "gender");
                // New states carry the current schema tag, so NeedsReloginForAuthSchemaBump
                // returns false for them.
                s.AuthSchemaVersion = REQUIRED_AUTH_SCHEMA;
                // Workstation id and alias come from InstallId, and the re-login time is stamped
                // now in the same format used for last_auth_utc.
                s.WorkstationId = InstallId.GetOrCreateWorkstationId();
                s.WorkstationAlias = InstallId.GetWorkstationAlias();
                s.ReloginCompletedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                // Token and user id are both required; a state missing either is never returned.
                if (string.IsNullOrEmpty(s.Token) || string.IsNullOrEmpty(s.UserId))
                    return null;
                return s;
            }
            catch (Exception ex)
            {
                // Any exception gives null, which the login methods treat as no state.
                FO.Log("AUTH: _BuildAuthStateFromResponse exception " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Estrae un campo stringa dal blocco "profile":{...} di una risposta
        /// (login/verify/me), SENZA JSON library, stesso escape-handling di
        /// _JsonExtractString, piu' \/ e \uXXXX.
        /// </summary>
        private static string _ExtractProfileField(string raw, string key)
        {
            // Null or empty input gives an empty string, and so does a body without a profile
            // marker.
            if (string.IsNullOrEmpty(raw)) return "";
            int pi = raw.IndexOf("\"profile\"", StringComparison.Ordinal);
            if (pi < 0) return "";
            string needle = "\"" + key + "\":\"";
            // The search starts at the profile marker, so the same key earlier in the body is
            // skipped. The first match after the marker wins, even if it lies past the end of the
            // profile block.
            int i = raw.IndexOf(needle, pi, StringComparison.Ordinal);
            if (i < 0) return "";
            int e = i + needle.Length;
            StringBuilder sb = new StringBuilder();
            // Decodes the same four escapes as _JsonExtractString, plus \/ and \uXXXX. A backslash
            // before any other character is copied as is, so an escaped r stays as a backslash and
            // an r.
            for (int k = e; k < raw.Length; k++)
            {
                char c = raw[k];
                if (c == '\\' && k + 1 < raw.Length)
                {
                    char n = raw[k + 1];
                    if (n == '"') { sb.Append('"'); k++; continue; }
                    if (n == '\\') { sb.Append('\\'); k++; continue; }
                    if (n == 'n') { sb.Append('\n'); k++; continue; }
                    if (n == 't') { sb.Append('\t'); k++; continue; }
                    if (n == '/') { sb.Append('/'); k++; continue; }
                    if (n == 'u' && MiniJson.Hex4(raw, k + 2, out char hex)) { sb.Append(hex); k += 5; continue; }
                    sb.Append(c);
                    continue;
                }
                // An unescaped quote ends the value; a value that never closes gives an empty
                // result.
                if (c == '"') return sb.ToString();
                sb.Append(c);
            }
            return "";
        }

        // ---------------- JSON helpers (manual, no External deps) ----------------

        public static string _JsonEscape(string s)
        {
            // null becomes an empty string, so callers write "" instead of failing.
            if (s == null) return "";
            StringBuilder sb = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        private static string _JsonExtractString(string raw, string key)
        {
            // cerca "key":"value"
            string needle = "\"" + key + "\":\"";
            // Finds the first occurrence of the key directly followed by a quoted value. A space
            // after the colon, a number or a null value does not match and gives an empty string.
            int i = raw.IndexOf(needle, StringComparison.Ordinal);
            if (i < 0) return "";
            int s = i + needle.Length;
            StringBuilder sb = new StringBuilder();
            // Escapes are decoded only for quote, backslash, n and t; a backslash before anything
            // else is kept, followed by that character.
            for (int k = s; k < raw.Length; k++)
            {
                char c = raw[k];
                if (c == '\\' && k + 1 < raw.Length)
                {
                    char n = raw[k + 1];
                    if (n == '"') { sb.Append('"'); k++; continue; }
                    if (n == '\\') { sb.Append('\\'); k++; continue; }
                    if (n == 'n') { sb.Append('\n'); k++; continue; }
                    if (n == 't') { sb.Append('\t'); k++; continue; }
                    sb.Append(c);
                    continue;
                }
                // An unescaped quote closes the value; running off the end gives an empty string.
                if (c == '"') return sb.ToString();
                sb.Append(c);
            }
            return "";
        }

        private static bool _JsonExtractBool(string raw, string key)
        {
            string needle = "\"" + key + "\":";
            // Matches the first occurrence of the key followed by a colon; after it only spaces
            // and tabs are skipped.
            int i = raw.IndexOf(needle, StringComparison.Ordinal);
            if (i < 0) return false;
            int s = i + needle.Length;
            // skip whitespace
            while (s < raw.Length && (raw[s] == ' ' || raw[s] == '\t')) s++;
            // Only a lowercase true gives true; false, null, 1 or a missing key all give false.
            if (s + 4 <= raw.Length && raw.Substring(s, 4) == "true") return true;
            return false;
        }

        private static string _JsonExtractRaw(string raw, string key)
        {
            // Returns the raw text after the colon, up to a comma, closing brace or line break,
            // and trimmed. For example, "schema_version": 2} gives "2", and a missing key gives an
            // empty string.
            string needle = "\"" + key + "\":";
            int i = raw.IndexOf(needle, StringComparison.Ordinal);
            if (i < 0) return "";
            int s = i + needle.Length;
            while (s < raw.Length && (raw[s] == ' ' || raw[s] == '\t')) s++;
            StringBuilder sb = new StringBuilder();
            while (s < raw.Length && raw[s] != ',' && raw[s] != '}' && raw[s] != '\n' && raw[s] != '\r')
            {
                sb.Append(raw[s]);
                s++;
            }
            return sb.ToString().Trim();
        }

        /// <summary>G6 — motivo dell'ultimo salvataggio fallito.</summary>
        private static volatile string _lastPersistFailure = "";
        /// <summary>Motivo dell'ultimo ripristino fallito.</summary>
        private static volatile string _lastRestoreFailure = "";
        /// <summary>
        /// Perche' DPAPI non ha protetto o decifrato, quando e' successo (G6).
        /// </summary>
        internal static volatile string SecretStoreDetail = "";
    }
}

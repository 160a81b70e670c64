/*
 * Builds JSON event lines, appends them to a local newline-delimited queue file and posts them in
 * batches of up to 100 to an ingest endpoint, but only while initialized, consented and not
 * suspended. Init sets identity and consent, computes a machine hash, starts a 60-second flush
 * timer and prunes the queue. UpdateAuthState reacts to consent changes, and a revocation calls
 * SuspendAndClear, which deletes the queue. Emit sanitizes the message and context, appends under
 * _qLock and schedules Flush after 50 appends; Flush copies the queue text, prunes it, posts the
 * first batch, then re-reads the file so lines appended during the post survive. EmitCrash skips
 * the queue, throttles by exception signature and by a global rate, and posts a single
 * path-stripped event directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GalsaTra {
    /// <summary>
    /// Client di telemetria — invia eventi al backend server.
    /// Eventi accodati localmente e inviati in batch con flush automatico.
    /// Rispetta il consent utente (default: disabilitato).
    /// </summary>
    public static class TelemetryClient {
        /// <summary>
        /// _lock guards identity, consent, suspension and the enqueue counter, and _qLock guards
        /// the queue file. SuspendAndClear holds _lock while taking _qLock, and Flush takes the two
        /// locks one after the other without nesting them.
        /// </summary>
        static readonly object _lock = new object();
        static string _installId = "";
        static string _userId = "";
        static string _bearerToken = "";
        /// <summary>
        /// Set once when the type loads; Init replaces it only when it receives a non-empty
        /// appVersion.
        /// </summary>
        static string _appVersion = ResolveAppVersionFromAssembly();  // Fix 14B.1.3: letto dall'assembly

        // Legge _appVersion dall'assembly.
        // Fallback hardcoded se la versione non e' disponibile.
        static string ResolveAppVersionFromAssembly() {
            try {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                if (asm != null) {
                    Version v = asm.GetName().Version;
                    if (v != null) return v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString();
                }
            } catch { }
            return "13.2.42"; // fail-soft
        }
        static string _machineHash = "";
        static volatile bool _initialized = false;

        // Coda locale eventi
        static readonly object _qLock = new object();
        /// <summary>
        /// Checked only by _AppendToQueue, and only once the queue file is larger than 1 MiB.
        /// </summary>
        const int MAX_QUEUE_EVENTS = 5000;
        const int FLUSH_BATCH_MAX = 100;      // Max eventi per POST
        /// <summary>
        /// Counts appends since the counter was last zeroed by Flush or SuspendAndClear, not the
        /// number of lines in the queue.
        /// </summary>
        const int FLUSH_TRIGGER = 50;         // Trigger flush dopo N accodati
        const int FLUSH_INTERVAL_MS = 60000;  // Timer flush periodico 60s

        // Sanitizzazione
        const int MAX_MESSAGE_LEN = 2048;
        const int MAX_CONTEXT_LEN = 4096;
        /// <summary>
        /// Stays false until Init or UpdateAuthState sees TelemetryConsent, so Emit and Flush do
        /// nothing before then.
        /// </summary>
        static bool _consentEnabled = false;  // DEFAULT DISABILITATO
        /// <summary>
        /// PruneLines uses a cutoff of nowUtc minus this many days.
        /// </summary>
        const int QUEUE_TTL_DAYS = 7;         // Fix 14W-B: eventi piu vecchi di 7 giorni vengono potati
        /// <summary>
        /// Matches a whole-word keyword, then ':' or '=', then one run of non-space characters, so
        /// "token=abc123 ok" becomes "token=&lt;redacted&gt; ok". Text after the first whitespace
        /// is not touched.
        /// </summary>
        static readonly Regex[] _secretKeyPatterns = new Regex[] {
            new Regex(@"\b(password|pa_enc|otp|bearer|token|credential|secret|api[_-]?key)\b\s*[:=]\s*\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled)
        };

        // ------------------------------------------------------------
        // Contatore batch scartati per rejected_* (4xx HTTP reale),
        // consultabile dalla GUI/report admin.
        // ------------------------------------------------------------
        static long _discardedRejected = 0;
        /// <summary>
        /// Interlocked.Read keeps the 64-bit read atomic on 32-bit processes as well.
        /// </summary>
        public static long DiscardedRejectedCount { get { return Interlocked.Read(ref _discardedRejected); } }

        // ------------------------------------------------------------
        // Init + config
        // ------------------------------------------------------------
        /// <summary>Inizializza il client di telemetria.</summary>
        /// <param name="installId">Install ID del client</param>
        /// <param name="authState">Stato di autenticazione</param>
        /// <param name="appVersion">Versione app per telemetria (es. "12.5" o "12.5-muted"). Opzionale.</param>
        public static void Init(string installId, AuthState authState, string appVersion = null) {
            lock (_lock) {
                _installId = installId ?? "";
                _userId = authState != null ? authState.UserId : "";
                _bearerToken = authState != null ? authState.Token : "";
                _consentEnabled = authState != null && authState.TelemetryConsent;
                // Mirrors the consent flag onto SnLogCloudQueue.Enabled, and any exception from
                // that assignment is ignored.
                try { SnLogCloudQueue.Enabled = _consentEnabled; } catch {}
                if (!string.IsNullOrEmpty(appVersion)) _appVersion = appVersion;
                _machineHash = _ComputeMachineHash();
                _initialized = true;

                // Avvia timer flush periodico (solo se inizializzato una volta)
                if (_flushTimer == null) {
                    // The first tick comes after 60 s and then every 60 s; each tick runs
                    // _FlushTimerCallback on a thread-pool thread.
                    _flushTimer = new Timer(_FlushTimerCallback, null, FLUSH_INTERVAL_MS, FLUSH_INTERVAL_MS);
                }

                // Cleanup orfani tmp + prune coda all'avvio.
                // Best-effort, nessuna eccezione propagata.
                try {
                    string _queuePath = AppPaths.TelemetryQueueFile;
                    string _dir = Path.GetDirectoryName(_queuePath) ?? "";
                    string _qName = Path.GetFileName(_queuePath);
                    // Passes the queue's directory and file name. The returned count is logged
                    // only when it is positive.
                    int _removed = AppPaths.CleanupOrphanTmpFiles(_dir, _qName);
                    if (_removed > 0) FO.Log("TELEMETRY: startup cleanup orphan tmp files removed=" + _removed.ToString());
                } catch { }
                // Drops expired and "resolver." lines at startup so they are not sent later. This
                // call takes no _qLock, and its errors are ignored.
                try { PruneQueueFile(AppPaths.TelemetryQueueFile, DateTime.UtcNow); } catch { }

                // Only the first 12 characters of the install id go into this message.
                FO.Log("TELEMETRY: init install_id=" + (_installId.Length >= 12 ? _installId.Substring(0, 12) : _installId) + " consent=" + _consentEnabled);
            }
        }

        /// <summary>Aggiorna stato autenticazione (es. dopo login/refresh).</summary>
        public static void UpdateAuthState(AuthState authState) {
            lock (_lock) {
                _userId = authState != null ? authState.UserId : "";
                _bearerToken = authState != null ? authState.Token : "";
                bool newConsent = authState != null && authState.TelemetryConsent;
                try { SnLogCloudQueue.Enabled = newConsent; } catch {}
                // On revocation, SuspendAndClear runs before consent drops, so queued events are
                // deleted and never sent.
                if (_consentEnabled && !newConsent) {
                    // Quando il consenso e' revocato, svuota la coda locale
                    // e sospende nuovi accodamenti.
                    SuspendAndClear();
                    _consentEnabled = false;
                } else if (!_consentEnabled && newConsent) {
                    // Clearing _suspended here means a grant also works as a Resume.
                    _consentEnabled = true;
                    _suspended = false;
                    FO.Log("TELEMETRY: consent enabled, queue resumed");
                }
            }
        }

        /// <summary>Shutdown pulito: ferma timer.</summary>
        public static void Shutdown() {
            // After this, _initialized is false and Emit, Flush and EmitCrash return at once. The
            // queue file stays on disk, and a later Init starts a new timer.
            lock (_lock) {
                if (_flushTimer != null) {
                    _flushTimer.Dispose();
                    _flushTimer = null;
                }
                _initialized = false;
            }
        }

        /// <summary>
        /// Emit and Flush check this same pair of flags before doing any work.
        /// </summary>
        public static bool IsConsentEnabled { get { return _consentEnabled && !_suspended; } }

        // ------------------------------------------------------------
        // API pubbliche SuspendAndClear() e Resume().
        //
        // Scopo:
        //   quando il consenso telemetria è revocato, è necessario svuotare
        //   la coda locale dei tentativi pendenti e poi sospendere nuovi
        //   accodamenti fino a Resume() esplicito.  La coda viene svuotata
        //   e non spedita (no reinvio).
        // ------------------------------------------------------------
        static volatile bool _suspended = false;

        /// <summary>
        /// Svuota la coda locale e sospende nuovi accodamenti fino a Resume().
        /// </summary>
        public static void SuspendAndClear() {
            // Sets _suspended before deleting the file, and takes _qLock so the delete cannot land
            // in the middle of an append or a commit. It leaves _consentEnabled as it is. Zeroing
            // the counter keeps the next Emit after Resume from triggering an early flush.
            lock (_lock) {
                _suspended = true;
                lock (_qLock) {
                    AppPaths.DeleteIfExists(AppPaths.TelemetryQueueFile);
                }
                _enqueuedSinceLastFlush = 0;
                FO.Log("TELEMETRY: SuspendAndClear, coda locale svuotata");
            }
        }

        /// <summary>Riabilita l'accodamento dopo SuspendAndClear().</summary>
        public static void Resume() {
            // Re-enables queuing only. Events deleted by SuspendAndClear are not restored.
            lock (_lock) {
                _suspended = false;
                FO.Log("TELEMETRY: Resume");
            }
        }

        // ------------------------------------------------------------
        // Emit
        // ------------------------------------------------------------
        static Timer _flushTimer;
        /// <summary>
        /// Incremented by Emit and zeroed by Flush and by SuspendAndClear, always under _lock.
        /// </summary>
        static int _enqueuedSinceLastFlush = 0;

        /// <summary>Emette un evento di telemetria.</summary>
        public static void Emit(string eventType, string severity, string message, Dictionary<string, object> context = null) {
            // Emit returns without a trace when the client is not initialized, has no consent or
            // is suspended. Any later exception is logged and never thrown to the caller.
            if (!_initialized) return;
            if (!_consentEnabled || _suspended) return;

            try {
                string safeMsg = _SanitizeMessage(message);
                string safeCtx = _SanitizeContext(context);

                StringBuilder sb = new StringBuilder(256);
                sb.Append("{");
                // Second-resolution UTC timestamp. PruneLines finds this exact "ts":" prefix and
                // parses the value.
                sb.Append("\"ts\":\"").Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append("\",");
                sb.Append("\"install_id\":\"").Append(_installId).Append("\",");
                // The user_id field is left out entirely when the user id is empty.
                if (!string.IsNullOrEmpty(_userId)) sb.Append("\"user_id\":\"").Append(_userId).Append("\",");
                sb.Append("\"app_version\":\"").Append(_appVersion).Append("\",");
                sb.Append("\"machine_hash\":\"").Append(_machineHash).Append("\",");
                // A null event type is written as an empty string, and a null severity on the next
                // line becomes "info".
                sb.Append("\"event_type\":\"").Append(AuthClient._JsonEscape(eventType ?? "")).Append("\",");
                sb.Append("\"severity\":\"").Append(AuthClient._JsonEscape(severity ?? "info")).Append("\",");
                sb.Append("\"message\":\"").Append(AuthClient._JsonEscape(safeMsg)).Append("\"");
                // Context is left out when _SanitizeContext returns null, which happens for a null
                // or empty dictionary.
                if (safeCtx != null && safeCtx.Length > 0) {
                    sb.Append(",\"context\":").Append(safeCtx);
                }
                sb.Append("}");

                // Accoda su file coda locale
                _AppendToQueue(sb.ToString());

                // Trigger flush se superata soglia
                int enq;
                // The counter is read back inside the lock so each caller compares the value it
                // produced.
                lock (_lock) {
                    _enqueuedSinceLastFlush++;
                    enq = _enqueuedSinceLastFlush;
                }
                // Once the count reaches 50, every further Emit queues another Flush until one of
                // them zeroes the counter; concurrent Flush calls are then turned away by the lock
                // file.
                if (enq >= FLUSH_TRIGGER) {
                    // Runs on the thread pool so Emit does not wait on the network.
                    ThreadPool.QueueUserWorkItem(_ => Flush());
                }
            } catch (Exception ex) {
                FO.Log("TELEMETRY: Emit exception " + ex.Message);
            }
        }

        // ------------------------------------------------------------
        // Flush: legge coda, invia batch, svuota coda
        // ------------------------------------------------------------
        /// <summary>Flush manuale: invia eventi accodati al server.</summary>
        public static void Flush() {
            // Flush uses the same gate as Emit, so a suspended or unconsented client neither sends
            // nor rewrites the queue.
            if (!_initialized) return;
            if (!_consentEnabled || _suspended) return;

            // Lock file cross-process: un solo flush alla volta.
            string lockFile = AppPaths.TelemetryLockFile;
            FileStream lockStream = null;
            try {
                try {
                    // FileShare.None makes the open fail while another flush, in this process or
                    // another, holds the file. This call then returns without sending, and the
                    // finally block leaves the file alone because lockStream is null.
                    lockStream = new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                } catch { return; }

                string queuePath = AppPaths.TelemetryQueueFile;
                string originalText = null;

                // ---- Fase 1 (sotto _qLock): copia testuale della coda ----
                lock (_lock) { _enqueuedSinceLastFlush = 0; }
                // The copy is made under _qLock so it never contains a half-written append. If the
                // file is missing, or the read fails, Flush returns and leaves the queue
                // untouched.
                lock (_qLock) {
                    if (!File.Exists(queuePath)) return;
                    try {
                        // Copia testuale del contenuto della coda SENZA rimuoverla.
                        originalText = File.ReadAllText(queuePath, Encoding.UTF8);
                    } catch (Exception ex) {
                        FO.Log("TELEMETRY: Flush read failed " + ex.Message);
                        return;
                    }
                }

                // ---- Fase 2 (FUORI da qualunque lock): split, parsing ts, batch, POST ----
                // Pruning righe con ts > 7 giorni; righe con ts assente o non parsabile
                // vengono scartate.
                List<string> allLines = SplitQueueLines(originalText);
                // For example, 130 queued lines with 10 older than 7 days leave 120; the first 100
                // are sent and 20 are written back.
                allLines = PruneLines(allLines, DateTime.UtcNow);
                // Committing an empty remaining list removes the pruned lines but keeps any line
                // appended after the copy was taken.
                if (allLines.Count == 0) {
                    // coda svuotata dalla potatura: riscrittura atomica con merge conservativo (no loss)
                    lock (_qLock) { CommitFlushLocked(queuePath, originalText, allLines); }
                    return;
                }

                // Never more than 100 lines per POST; smaller queues go in a single batch.
                int batchSize = Math.Min(allLines.Count, FLUSH_BATCH_MAX);
                List<string> toSend = allLines.GetRange(0, batchSize);
                // NDJSON = righe separate da \n (stesso formato della coda su disco)
                string ndjson = string.Join("\n", toSend.ToArray()) + "\n";

                // The same path, bearer token and install id are used by EmitCrash; the 30000 is
                // passed through unchanged.
                ApiResponse resp = RemoteApi.PostNdjson("/logs/ingest.php", ndjson, _bearerToken, _installId, 30000);

                // On success, the first batchSize pruned lines leave the queue. Lines removed by
                // pruning are gone too, because the remaining list is built from the pruned list
                // and not from originalText.
                if (resp.Ok) {
                    // ---- Fase 3 OK: merge conservativo da stato FRESCO + riscrittura atomica ----
                    // Le righe successive a originalText (arrivate durante il POST) vengono
                    // preservate; le prime batchSize invece escono.
                    List<string> newRemaining = allLines.GetRange(batchSize, allLines.Count - batchSize);
                    // The re-read and the rewrite both happen under _qLock, so no append can land
                    // between them.
                    lock (_qLock) { CommitFlushLocked(queuePath, originalText, newRemaining); }
                    FO.Log("TELEMETRY: Flush ok, " + toSend.Count + " eventi inviati, " + newRemaining.Count + " in coda");
                    return;
                }

                // ---- Fase 3 FALLITO: classificazione strutturata (HttpStatus / TransportError) ----
                if (resp.TransportError) {
                    // transport error → coda invariata
                    FO.Log("TELEMETRY: Flush transport error → coda invariata");
                    return;
                }

                // A permanent rejection drops the batch exactly like a success, but it also adds
                // the dropped lines to the counter.
                if (IsRejectedForever(resp.HttpStatus)) {
                    // rejected_* (4xx HTTP reale): il batch viene abbandonato.
                    // Contatore consultabile da GUI/admin.
                    List<string> newRemaining = allLines.GetRange(batchSize, allLines.Count - batchSize);
                    lock (_qLock) { CommitFlushLocked(queuePath, originalText, newRemaining); }
                    Interlocked.Add(ref _discardedRejected, toSend.Count);
                    FO.Log("TELEMETRY: Flush rejected " + resp.HttpStatus + " " + resp.Code + " → lotto di " + toSend.Count + " scartato");
                    return;
                }

                // altro errore server (5xx/altro): coda invariata → ritenta al prossimo ciclo
                FO.Log("TELEMETRY: Flush server err " + resp.Code + " → coda invariata");
            } finally {
                // The lock file is closed and then deleted, but only by the call that opened it.
                if (lockStream != null) { try { lockStream.Close(); } catch {} AppPaths.DeleteIfExists(lockFile); }
            }
        }

        /// <summary>Divide il contenuto della coda in linee, eliminando righe vuote (non preserva le vuote).</summary>
        internal static List<string> SplitQueueLines(string text) {
            // Splits on '\n', trims a trailing '\r' and skips empty lines, so "a\r\n\nb" gives
            // ["a","b"]. Null or empty input gives an empty list.
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(text)) return result;
            string[] raw = text.Split('\n');
            foreach (string r in raw) {
                string line = r.TrimEnd('\r');
                if (line.Length > 0) result.Add(line);
            }
            return result;
        }

        /// <summary>
        /// Merge conservativo sotto _qLock: rilegge lo STATO FRESCO del file.
        /// Se la parte iniziale del fresco coincide con originalText (copia usata
        /// dal flush), le righe dopo originalText sono nuove (arrivate durante il
        /// POST) → si preservano dopo remaining.  Se il prefisso NON combacia
        /// (rotazione cap 5000/1MB o svuotamento) → si evita la
        /// sovrascrittura e si lascia il file com'è: le righe ordinarie vengono
        /// re-inviate al prossimo ciclo (duplicati possibili, mai perdita).
        /// </summary>
        internal static void CommitFlushLocked(string queuePath, string originalText, List<string> remaining) {
            // The caller must hold _qLock. A missing file counts as empty, and a read failure
            // returns without writing.
            string fresh = "";
            try {
                if (File.Exists(queuePath)) fresh = File.ReadAllText(queuePath, Encoding.UTF8);
            } catch { return; }
            string origSafe = originalText ?? "";
            // For example, with originalText "A\nB\n", fresh "A\nB\nC\n" and remaining ["B"], the
            // new file is "B\nC\n". If the file was deleted or trimmed from the front, the prefix
            // differs and nothing is written; a deleted queue therefore stays deleted.
            if (!fresh.StartsWith(origSafe, StringComparison.Ordinal)) {
                // rotazione/svuotamento intervenuto: writer winner, niente sovrascrittura
                FO.Log("TELEMETRY: la coda e' cambiata durante l'invio - lasciata com'e' " +
                       "(possibile reinvio, nessuna perdita)");
                return;
            }
            string newFromDuringPost = fresh.Substring(origSafe.Length);
            string finalText = (remaining == null || remaining.Count == 0)
                ? ""
                : string.Join("\n", remaining.ToArray()) + "\n";
            finalText = finalText + newFromDuringPost;
            // A result that is empty or only whitespace deletes the file instead of writing it.
            if (finalText.Trim().Length == 0) {
                AppPaths.DeleteIfExists(queuePath);
            } else {
                AppPaths.WriteAtomic(queuePath, finalText);
            }
        }

        /// <summary>
        /// True SOLO per 4xx reali non in whitelist transienti.  HttpStatus==0
        /// (trasporto) resta in coda e viene ritentato.
        /// </summary>
        internal static bool IsRejectedForever(int httpStatus) {
            // 400, 403, 404 and 413 return true. 401, 408, 429, status 0 from a transport error,
            // 3xx and 5xx return false and leave the batch queued.
            if (httpStatus < 400 || httpStatus >= 500) return false;
            if (httpStatus == 401 || httpStatus == 408 || httpStatus == 429) return false;
            return true;
        }

        /// <summary>
        /// Filtra e tiene solo le righe NDJSON della coda: scarta righe vuote,
        /// event_type che inizia con "resolver." (mai ai server) e
        /// ts dell'evento &gt; 7 giorni rispetto a nowUtc.  Righe con ts assente,
        /// malformato o non parsabile vengono scartate.
        /// </summary>
        internal static List<string> PruneLines(List<string> lines, DateTime nowUtc) {
            // A null list gives an empty list. Lines are kept in their original order.
            List<string> kept = new List<string>();
            if (lines == null) return kept;
            // Matches only the compact "event_type":"resolver. form that Emit writes; lines with
            // other spacing are not caught here.
            string ttlMarker = "\"event_type\":\"resolver.";
            DateTime cutoff = nowUtc.AddDays(-TelemetryClient.QUEUE_TTL_DAYS);
            foreach (string line in lines) {
                if (string.IsNullOrEmpty(line)) continue;
                if (line.IndexOf(ttlMarker, StringComparison.Ordinal) >= 0) continue; // engine ritirato, non ai server

                // estrai campo ts dalla riga (formato: "ts":"2026-05-01T10:00:00Z")
                int tsIdx = line.IndexOf("\"ts\":\"", StringComparison.Ordinal);
                if (tsIdx < 0) continue; // ts assente → scarta (policy: evento deve avere ts)

                // 6 is the length of the "ts":" prefix, so valStart is the first character of the
                // value.
                int valStart = tsIdx + 6;
                int valEnd = line.IndexOf('"', valStart);
                if (valEnd < 0) continue; // ts malformato → scarta

                string tsStr = line.Substring(valStart, valEnd - valStart);
                DateTime evTs;
                DateTimeStyles _ds = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
                // AssumeUniversal with AdjustToUniversal reads a value without a zone as UTC, and
                // a value ending in "Z" stays UTC.
                if (!DateTime.TryParse(tsStr, CultureInfo.InvariantCulture, _ds, out evTs)) continue; // ts non parsabile → scarta
                // For example, with now on the 10th at 12:00 the cutoff is the 3rd at 12:00, so an
                // event from the 3rd at 11:59 is dropped.
                if (evTs < cutoff) continue; // evento piu vecchio di QUEUE_TTL_DAYS → scarta

                kept.Add(line);
            }
            return kept;
        }

        /// <summary>
        /// Wrapper su PruneLines che riscrive atomicamente
        /// la coda telemetria in caso di vera pruning.  Esposto per smoke test.
        /// </summary>
        internal static void PruneQueueFile(string queuePath, DateTime nowUtc) {
            // This method takes no lock of its own. ReadAllLines splits on "\r\n", "\n" or "\r",
            // and the non-empty lines are then counted.
            if (string.IsNullOrEmpty(queuePath) || !File.Exists(queuePath)) return;
            string[] origLines = File.ReadAllLines(queuePath, Encoding.UTF8);
            // Conta righe non-vuote originali per capire se pruning ha cambiato qualcosa
            List<string> orig = new List<string>(origLines);
            List<string> kept = PruneLines(orig, nowUtc);
            int origCount = 0;
            foreach (string l in orig) { if (!string.IsNullOrEmpty(l)) origCount++; }
            // Equal counts mean nothing was dropped, so the file is not rewritten.
            if (kept.Count == origCount) return; // nulla da potare
            // If every line was dropped the file is deleted; otherwise the kept lines are written
            // back with WriteAtomic, each ending in "\n".
            if (kept.Count == 0) {
                AppPaths.DeleteIfExists(queuePath);
            } else {
                string joined = string.Join("\n", kept.ToArray()) + "\n";
                AppPaths.WriteAtomic(queuePath, joined);
            }
            FO.Log("TELEMETRY: coda potata " + origCount + " -> " + kept.Count + " eventi (scaduti o del motore ritirato)");
        }

        // ------------------------------------------------------------
        // Callback del timer di flush periodico.
        // ------------------------------------------------------------
        static void _FlushTimerCallback(object state) {
            // Every exception is swallowed so the timer callback never throws.
            try { Flush(); } catch {}
        }

        // ------------------------------------------------------------
        // Queue file locale
        // ------------------------------------------------------------
        static void _AppendToQueue(string jsonLine) {
            // Appends run under _qLock. The line cap is checked only when the file is over 1 MiB.
            // With 5000 or more lines, the oldest are dropped so that 4999 remain before the
            // append: 5200 lines give toRemove 201, keep 4999, and reach 5000 after the append.
            string path = AppPaths.TelemetryQueueFile;
            lock (_qLock) {
                try {
                    AppPaths.EnsureDir(Path.GetDirectoryName(path));
                    // Cap coda: se troppo grande, tronca in base al numero di righe (non al byte)
                    if (File.Exists(path)) {
                        FileInfo fi = new FileInfo(path);
                        // A file over 1 MiB with fewer than 5000 lines is not trimmed.
                        if (fi.Length > 1048576) {
                            try {
                                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                                if (lines.Length >= MAX_QUEUE_EVENTS) {
                                    // Rimuovi le piu vecchie eccedenti il cap
                                    int toRemove = lines.Length - MAX_QUEUE_EVENTS + 1;
                                    string[] kept = new string[lines.Length - toRemove];
                                    Array.Copy(lines, toRemove, kept, 0, kept.Length);
                                    AppPaths.WriteAtomic(path, string.Join("\n", kept) + "\n");
                                    FO.Log("TELEMETRY: queue overflow, dropped " + toRemove + " oldest events");
                                }
                            } catch {}
                        }
                    }
                    // Written as UTF-8 without a byte-order mark, so later appends do not add a
                    // BOM in the middle of the file.
                    File.AppendAllText(path, jsonLine + "\n", new UTF8Encoding(false));
                } catch (Exception ex) {
                    // If the append fails, the failure is logged and the event is lost.
                    FO.Log("TELEMETRY: append failed " + ex.Message);
                }
            }
        }

        // ------------------------------------------------------------
        // Sanitizzazione
        // ------------------------------------------------------------
        static string _SanitizeMessage(string msg) {
            // Truncates to 2048 characters first, then redacts, then replaces drive paths, so the
            // final length can differ from 2048. Null or empty input gives "".
            if (string.IsNullOrEmpty(msg)) return "";
            string result = msg;
            // Tronca
            if (result.Length > MAX_MESSAGE_LEN) result = result.Substring(0, MAX_MESSAGE_LEN);
            // Redact pattern password/otp/token
            foreach (Regex rx in _secretKeyPatterns) {
                result = rx.Replace(result, m => {
                    // Keeps the keyword and the first separator, so "api-key: xyz" becomes
                    // "api-key:<redacted>".
                    int colon = m.Value.IndexOfAny(new char[]{':', '='});
                    if (colon > 0) return m.Value.Substring(0, colon + 1) + "<redacted>";
                    return "<redacted>";
                });
            }
            // Strip path locali Windows (C:\Users\x\...)
            result = Regex.Replace(result, @"[A-Za-z]:\\[^\s""]*", "<local>");
            return result;
        }

        /// <summary>
        /// Null or empty gives null. Keys that are empty or forbidden are skipped, so a dictionary
        /// whose keys are all skipped gives "{}", and Emit still writes that. Output over 4096
        /// characters is cut to its first 4095 and a closing brace is added.
        /// </summary>
        static string _SanitizeContext(Dictionary<string, object> ctx) {
            if (ctx == null || ctx.Count == 0) return null;
            StringBuilder sb = new StringBuilder("{");
            bool first = true;
            foreach (KeyValuePair<string, object> kv in ctx) {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                if (_IsForbiddenKey(kv.Key)) continue;
                if (!first) sb.Append(",");
                first = false;
                sb.Append("\"").Append(AuthClient._JsonEscape(kv.Key)).Append("\":");
                sb.Append(_SerializeContextValue(kv.Value));
            }
            sb.Append("}");
            string result = sb.ToString();
            if (result.Length > MAX_CONTEXT_LEN) {
                result = result.Substring(0, MAX_CONTEXT_LEN - 1) + "}";
            }
            return result;
        }

        /// <summary>
        /// Matches substrings without regard to case, so "tokens_count" and "user_path" are
        /// dropped. "hash" matters only as a suffix ("FileHash" is dropped, "hashes" is kept), and
        /// "file" and "rel" only as the whole key.
        /// </summary>
        static bool _IsForbiddenKey(string key) {
            string lk = key.ToLowerInvariant();
            return lk.Contains("password") || lk.Contains("otp") || lk.Contains("token")
                || lk.Contains("bearer") || lk.Contains("secret") || lk.Contains("credential")
                || lk.Contains("api_key") || lk.Contains("apikey")
                || lk.Contains("path") || lk.EndsWith("hash") || lk == "file" || lk == "rel";
        }

        static string _SerializeContextValue(object v) {
            if (v == null) return "null";
            if (v is bool) return ((bool)v) ? "true" : "false";
            // bool, int, long, double and float are written unquoted through ToString. Every other
            // type, decimal included, becomes a sanitized, quoted string.
            if (v is int || v is long || v is double || v is float) return v.ToString();
            string s = v.ToString();
            return "\"" + AuthClient._JsonEscape(_SanitizeMessage(s)) + "\"";
        }

        // ------------------------------------------------------------
        // Crash report dai boundary: throttle e invio.
        // ------------------------------------------------------------
        public const int CrashMinIntervalSeconds = 60;
        public const int CrashSameKeyMinutes = 60;
        /// <summary>
        /// When set, EmitCrash hands the finished body to this delegate instead of posting it.
        /// </summary>
        internal static Action<string> CrashTransportForTest;
        static readonly object _crashLock = new object();
        /// <summary>
        /// Starts at MinValue so the first crash always passes the global interval check.
        /// </summary>
        static DateTime _lastCrashSentUtc = DateTime.MinValue;   // rate cap globale
        static readonly Dictionary<string, DateTime> _crashSeen =
            new Dictionary<string, DateTime>(StringComparer.Ordinal); // chiave -> ultimo invio
        /// <summary>
        /// Incremented for every crash the throttle refuses; ResetCrashThrottleForTest does not
        /// reset it.
        /// </summary>
        static long _crashSuppressed = 0;
        public static long CrashSuppressedCount { get { return Interlocked.Read(ref _crashSuppressed); } }

        /// <summary>
        /// Firma stabile = Type.FullName + SHA1(StackTrace grezzo).  Il
        /// messaggio resta fuori (porta valori/PII).  Null-safe.
        /// </summary>
        internal static string CrashKey(Exception ex) {
            // The key is the type's full name, '#', and the first 6 bytes of SHA-1 over the stack
            // trace as 12 hex characters. The message is left out, so identical stacks with
            // different messages share a key. An exception that was never thrown has no stack, so
            // all such exceptions of one type share the key of an empty stack.
            if (ex == null) return "null";
            string st = ex.StackTrace ?? "";
            using (SHA1 sha = SHA1.Create()) {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(st));
                StringBuilder sb = new StringBuilder(ex.GetType().FullName ?? "?");
                sb.Append('#');
                for (int i = 0; i < 6; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// true se l'invio è ammesso: stessa chiave mai più di una volta ogni
        /// CrashSameKeyMinutes e rate cap globale CrashMinIntervalSeconds.
        /// Il lock protegge la mappa e l'ultimo invio; l'invio stesso resta fuori.
        /// </summary>
        internal static bool ShouldSendCrash(string key, DateTime nowUtc) {
            // Checks the per-key window first, then the global interval, and changes state only
            // when both pass. For example, A is sent at 10:00, B at 10:00:30 is refused by the
            // global cap and not recorded, A at 10:30 is refused by the per-key window, and B at
            // 10:01 is sent. Once the map holds more than 256 keys it is cleared, which forgets
            // every per-key window.
            lock (_crashLock) {
                DateTime last;
                if (_crashSeen.TryGetValue(key ?? "", out last) &&
                    (nowUtc - last) < TimeSpan.FromMinutes(CrashSameKeyMinutes)) return false;
                if ((nowUtc - _lastCrashSentUtc) < TimeSpan.FromSeconds(CrashMinIntervalSeconds)) return false;
                if (_crashSeen.Count > 256) _crashSeen.Clear();   // guardia memoria
                _crashSeen[key ?? ""] = nowUtc;
                _lastCrashSentUtc = nowUtc;
                return true;
            }
        }

        /// <summary>SOLO per test: ripristina la throttle allo stato vergine.</summary>
        internal static void ResetCrashThrottleForTest() {
            // Clears the per-key map and the global timestamp only.
            lock (_crashLock) {
                _crashSeen.Clear();
                _lastCrashSentUtc = DateTime.MinValue;
            }
        }

        // ------------------------------------------------------------
        /// <summary>
        /// Segnala un'eccezione non gestita di un boundary.  NO-OP se
        /// non inizializzata o se scatta la throttle (conta in
        /// CrashSuppressedCount).  L'invio avviene in background.
        /// </summary>
        public static void EmitCrash(string source, Exception ex) {
            // Sends in the background, the same as passing false for blocking.
            EmitCrash(source, ex, false);
        }

        /// <summary>
        /// Overload con parametro blocking: se true l'invio è sincrono e
        /// ritorna solo a server risposto/timeout.  Stesso percorso e stessa
        /// throttle; blocking==false equivale a EmitCrash(source, ex).
        /// </summary>
        public static void EmitCrash(string source, Exception ex, bool blocking) {
            // Returns at once when the client is not initialized or the exception is null.
            if (!_initialized || ex == null) return;
            try {
                // The throttle runs before any string building. If the throttle itself throws, the
                // crash is dropped silently.
                if (!ShouldSendCrash(CrashKey(ex), DateTime.UtcNow)) {
                    Interlocked.Increment(ref _crashSuppressed);
                    return;   // soppresso SENZA toccare il server
                }
            } catch { return; }
            try {
                // The message is redacted and drive paths replaced first, then any remaining paths
                // and stack locations are stripped.
                string msg = _StripAnyPath(_SanitizeMessage(source + ": " + ex.GetType().Name + ": " + ex.Message));
                string stack = _StripAnyPath(_SanitizeMessage(ex.StackTrace ?? ""));
                // The stack is capped at 1024 characters after sanitizing.
                if (stack.Length > 1024) stack = stack.Substring(0, 1024);
                StringBuilder sb = new StringBuilder(512);
                sb.Append("{");
                sb.Append("\"ts\":\"").Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append("\",");
                sb.Append("\"install_id\":\"").Append(_installId).Append("\",");
                if (!string.IsNullOrEmpty(_userId)) sb.Append("\"user_id\":\"").Append(_userId).Append("\",");
                sb.Append("\"app_version\":\"").Append(_appVersion).Append("\",");
                // Unlike Emit, this body has no machine_hash field and does not go through the
                // queue, so a failed send is neither stored nor retried.
                sb.Append("\"event_type\":\"crash_report\",");
                sb.Append("\"severity\":\"error\",");
                sb.Append("\"message\":\"").Append(AuthClient._JsonEscape(msg)).Append("\",");
                sb.Append("\"context\":{\"stack\":\"").Append(AuthClient._JsonEscape(stack)).Append("\"}");
                sb.Append("}");
                string body = sb.ToString() + "\n";
                // Token and install id are copied now, so a later UpdateAuthState does not change
                // what this send uses.
                string bearer = _bearerToken;
                string inst = _installId;
                Action invia = delegate {
                    try {
                        // The hook is read into a local once, so it cannot change between the null
                        // check and the call.
                        Action<string> xt = CrashTransportForTest;
                        if (xt != null) xt(body);
                        else RemoteApi.PostNdjson("/logs/ingest.php", body, bearer, inst, 30000);
                    } catch { }
                };
                if (blocking) {
                    // Runs on the caller's thread; every exception is swallowed inside invia.
                    invia();      // avanti solo a server risposto/timeout
                } else {
                    ThreadPool.QueueUserWorkItem(_ => invia());
                }
            } catch { }
        }

        /// <summary>SOLO internal per test: toglie path a qualunque forma.</summary>
        internal static string _StripAnyPath(string s) {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            // stack .NET: " in <file>:line NN" / " in <file>:riga NN"
            s = Regex.Replace(s, @" in [^\r\n]*?:(line|riga) \d+", "");
            // percorso Windows C:\... o backslash UNC
            s = Regex.Replace(s, @"(?:[A-Za-z]:)?[\\/](?:[^\s\\/""']+[\\/])+[^\s\\/""']*", "<path>");
            return s;
        }

        /// <summary>SOLO internal per test.</summary>
        internal static string SanitizeContextForTest(Dictionary<string, object> ctx) {
            return _SanitizeContext(ctx);
        }

        /// <summary>
        /// SOLO internal per test: imposta lo stato interno senza passare da
        /// AuthState/Init e riabilita il toggle di sospensione.
        /// </summary>
        internal static void SetStateForTest(bool initialized, bool consent) {
            // Sets only these flags and clears _suspended; identity, the hash and the timer are
            // left untouched.
            lock (_lock) {
                _initialized = initialized;
                _consentEnabled = consent;
                _suspended = false;
            }
        }

        /// <summary>
        /// SHA-256 over the machine name, user name and a fixed suffix, with the first 8 bytes
        /// written as 16 hex characters. The same machine and user always give the same value, and
        /// any failure gives "unknown".
        /// </summary>
        static string _ComputeMachineHash() {
            try {
                string raw = Environment.MachineName + "|" + Environment.UserName + "|GalsaTra-12.5";
                using (SHA256 sha = SHA256.Create()) {
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < 8 && i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                    return sb.ToString();
                }
            } catch { return "unknown"; }
        }
    }
}

/*
 * Checks a signed release manifest, downloads the binary it names, and hands that binary to a
 * generated cmd.exe script that swaps the executable and then watches the new build. Check fetches
 * the manifest with retries, parses and verifies it, and turns it into a StartupOTAInfo result,
 * recording progress through OTAState and telemetry along the way. Download accepts only an info
 * that carries that verified manifest. It streams the file while hashing it and remembers the
 * manifest and temp path in two static fields. Apply accepts only that exact path and hash, so the
 * calls must run Check, then Download, then Apply in one process. LaunchProbationRollback and the
 * batch-encoding helpers serve the local rollback path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GalsaTra
{
    public static class StartupOTA
    {
        /// <summary>
        /// Per-request timeout for the manifest fetch, used for both the connect and the read-write
        /// limits, and reported in the diagnostic.
        /// </summary>
        private const int TIMEOUT_MS = 8000;
        /// <summary>
        /// Retries after the first attempt, so the loop makes at most three manifest requests
        /// (attempt 0, 1 and 2).
        /// </summary>
        private const int MAX_RETRIES_PER_ENDPOINT = 2;
        /// <summary>
        /// The first retry waits 1500 ms and the wait doubles each time, so the waits are 1500 ms
        /// before attempt 1 and 3000 ms before attempt 2.
        /// </summary>
        private const int BACKOFF_INITIAL_MS = 1500;

        /// <summary>
        /// Replaced on every Check that reaches the diagnostic step and on every RejectManifest, so
        /// it describes the most recent outcome only. It stays null until one of these runs.
        /// </summary>
        public static OtaDiagnostics.Diagnostic LastDiagnostic = null;
        /// <summary>
        /// Set only after a manifest envelope parses successfully. It uses the round-trip "o"
        /// format, and an empty string means no success yet in this process.
        /// </summary>
        public static string LastSuccessUtc = "";
        /// <summary>
        /// Stamped at the very start of every Check, before any network work, so it records
        /// attempts rather than successes.
        /// </summary>
        public static DateTime LastCheckUtc = DateTime.MinValue;

        /// <summary>
        /// Trims and lower-cases the input before matching, so " Security " gives Security. Null,
        /// empty and unrecognised values all fall back to Recommended rather than failing.
        /// </summary>
        public static UpdatePriority ParseUpdatePriority(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return UpdatePriority.Recommended;
            string s = raw.Trim().ToLowerInvariant();
            if (s == "optional") return UpdatePriority.Optional;
            if (s == "recommended") return UpdatePriority.Recommended;
            if (s == "important") return UpdatePriority.Important;
            if (s == "security") return UpdatePriority.Security;
            return UpdatePriority.Recommended;
        }

        /// <summary>
        /// Check firmato manifest-only (manifest.php).
        /// </summary>
        public static StartupOTAInfo Check()
        {
            var info = new StartupOTAInfo();
            // The running build's version comes from SyncProtocol.CURRENT_GATE. It is sent in the
            // manifest URL and User-Agent and used in every version comparison below.
            info.LocalVersion = SyncProtocol.CURRENT_GATE;
            LastCheckUtc = DateTime.UtcNow;
            FO.Log("STARTUP OTA: check avviato (manifest firmato), locale=" + info.LocalVersion);
            // Telemetry is wrapped in an empty catch so that a failing emitter can never stop the
            // update check. The same pattern recurs throughout this class.
            try { BridgeDiag.Emit("fleet_version_snapshot", new Dictionary<string, object> { { "local_version", info.LocalVersion ?? "" }, { "workstation_id", Workstation.Id }, { "bridge_session", BridgeSession.Id } }); } catch { }
            // RuntimeMode deve esistere prima del percorso di rifiuto: senza GnaUpdate=deferred il
            // rifiuto del manifest resterebbe invisibile al verify (e all'utente).
            if (!RuntimeMode.Initialized) { try { RuntimeMode.Init(false); } catch { } }
            // Loads persisted state before Phase and LastVersion are read below. Without this, the
            // APPLIED check would see stale in-memory values.
            OTAState.Load();
            // APPLIED is the phase Apply saves after launching the swap batch, so this branch runs
            // on the first start after an update. If verification succeeds, the check returns
            // UpToDate without contacting the server; if it fails, the normal manifest check
            // continues.
            if (OTAState.Phase == "APPLIED")
            {
                bool v = OTAState.VerifyPostUpdate(OTAState.LastVersion);
                FO.Log("STARTUP OTA: post-update verify → " + (v ? "SUCCESS (prova in corso)" : "FAIL"));
                if (v) { info.Result = OTAResult.UpToDate; return info; }
            }
            // Stabilita' della CONFIGURAZIONE VINCENTE: stesso giro, di nuovo sul main thread.
            try { OtaProbation.TryCommit(DateTime.UtcNow); } catch { }
            string body = null;
            int httpStatus = 0;
            string failExType = null, failExMsg = null;
            OtaDiagnostics.ErrorClass failClass = OtaDiagnostics.ErrorClass.None;
            // The URL carries the escaped install id and local version as query parameters, so the
            // server can choose a build for this installation.
            string url = ManifestRequestUrl(info.LocalVersion);

            // When the provider breaker is open, no request is sent and body stays null. The
            // method then falls into the error path with class HTTP_429, just as if the server had
            // answered 429.
            if (OtaProviderState.IsInCircuitBreaker(DateTime.UtcNow))
            {
                failClass = OtaDiagnostics.ErrorClass.HTTP_429;
                FO.Log("STARTUP OTA: breaker 429 aperto -> nessuna richiesta a manifest.php in questo giro");
            }
            else
            {
                // The |= adds TLS 1.2 to whatever protocols are already enabled instead of
                // replacing them.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                int backoff = BACKOFF_INITIAL_MS;
                for (int attempt = 0; attempt <= MAX_RETRIES_PER_ENDPOINT; attempt++)
                {
                    // The sleep happens before each retry, never before the first attempt, and
                    // doubles the wait afterwards, giving 1500 ms and then 3000 ms.
                    if (attempt > 0) { try { Thread.Sleep(backoff); } catch { } backoff *= 2; }
                    try
                    {
                        var req = (HttpWebRequest)WebRequest.Create(url);
                        req.Timeout = TIMEOUT_MS; req.ReadWriteTimeout = TIMEOUT_MS;
                        // Redirects are not followed, so a 3xx answer comes back as a normal
                        // response with a non-200 status and is treated as an invalid manifest
                        // below.
                        req.UserAgent = "GalsaTra/" + info.LocalVersion; req.AllowAutoRedirect = false;
                        // Bypasses any HTTP cache so that each check sees the server's current
                        // manifest.
                        req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                        using (var resp = (HttpWebResponse)req.GetResponse())
                        using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        {
                            httpStatus = (int)resp.StatusCode;
                            var raw = r.ReadToEnd();
                            // Only a 200 body is kept. Any other status returned without an
                            // exception marks the manifest invalid, and the loop then retries.
                            if (httpStatus == 200) body = raw;
                            else failClass = OtaDiagnostics.ErrorClass.MANIFEST_INVALID;
                        }
                    }
                    catch (WebException wex)
                    {
                        failExType = wex.GetType().Name; failExMsg = wex.Message;
                        // The exception class drives both the retry decision and the user-facing
                        // label. httpStatus is taken from the error response when one exists.
                        failClass = OtaDiagnostics.ClassifyWebException(wex);
                        var hr = wex.Response as HttpWebResponse;
                        if (hr != null) httpStatus = (int)hr.StatusCode;
                        OTAUtil.CloseQuietly(wex);
                        FO.Log("STARTUP OTA: manifest.php web_exception class=" + failClass + " http=" + httpStatus + " attempt=" + attempt);
                        // 404, 403 and 429 end the retries at once, because repeating the request
                        // within seconds would get the same answer. Timeouts, DNS, TLS and other
                        // failures use the remaining attempts.
                        if (failClass == OtaDiagnostics.ErrorClass.HTTP_404 || failClass == OtaDiagnostics.ErrorClass.HTTP_403 ||
                            failClass == OtaDiagnostics.ErrorClass.HTTP_429) break;
                    }
                    catch (Exception ex)
                    {
                        failExType = ex.GetType().Name; failExMsg = ex.Message;
                        failClass = OtaDiagnostics.ErrorClass.UNKNOWN;
                        FO.Log("STARTUP OTA: manifest.php exception type=" + failExType + " attempt=" + attempt);
                    }
                    // Stops retrying as soon as a 200 body has been read. Otherwise the loop runs
                    // until MAX_RETRIES_PER_ENDPOINT is used up.
                    if (body != null) break;
                }
            }

            // Decisione SOLO da manifest firmato. manifest.php irraggiungibile/invalido =
            // nessuna installazione (niente binario ricavato da HTTP).
            var env = body != null ? OtaTrust.ParseEnvelope(body) : null;
            // A body that arrived but does not parse into a valid envelope overrides the transport
            // class with MANIFEST_INVALID and keeps the parser's error as the message.
            if (env != null && !env.Ok) { failClass = OtaDiagnostics.ErrorClass.MANIFEST_INVALID; failExMsg = env.Error; }

            // The diagnostic is built for every outcome. Class is None whenever the envelope
            // parsed, even if a transport error was seen on an earlier attempt. DownloadUrl has
            // not been filled yet at this point, so TargetUrlExe is normally empty.
            var diag = new OtaDiagnostics.Diagnostic {
                CurrentVersion = info.LocalVersion,
                TargetUrlVersionPhp = "https://updates.example/api/ota/manifest.php",
                TargetUrlExe = info.DownloadUrl ?? "",
                HttpStatus = httpStatus,
                DnsOk = failClass != OtaDiagnostics.ErrorClass.DNS_FAIL,
                TlsOk = failClass != OtaDiagnostics.ErrorClass.TLS_FAIL,
                TimeoutMs = TIMEOUT_MS, ExceptionType = failExType ?? "",
                ExceptionMessageSanitized = OtaDiagnostics.SanitizeExceptionMessage(failExMsg ?? ""),
                LastSuccessUtc = LastSuccessUtc ?? "", FallbackAttempted = false, FallbackResult = "",
                Class = (env != null && env.Ok) ? OtaDiagnostics.ErrorClass.None : failClass,
                ClassHuman = OtaDiagnostics.HumanLabel((env != null && env.Ok) ? OtaDiagnostics.ErrorClass.None : failClass)
            };
            LastDiagnostic = diag;
            try { FO.Log(diag.ToLogLine()); } catch { }

            // Covers no body at all and a parse failure alike. Both return Result Error with a
            // user-facing message, and the provider error is recorded for the breaker's
            // bookkeeping.
            if (env == null || !env.Ok)
            {
                info.Result = OTAResult.Error;
                info.ErrorMessage = OtaDiagnostics.FormatUserFacingError(diag);
                try { OtaProviderState.RecordError(failClass.ToString(), DateTime.UtcNow); } catch { }
                try { BridgeDiag.Emit("ota_manifest_fetch_attempt", new Dictionary<string, object> { { "outcome", "fail" }, { "http_status", httpStatus }, { "class", failClass.ToString() } }); } catch { }
                try { SnLog.Emit("ota", "ota_check_unreachable", EventClass.Observed, EventLevel.Warn,
                    decision: "ota_server_unreachable", context: diag.ToContext()); } catch { }
                return info;
            }

            // Marks transport success as soon as a valid envelope exists, whether or not it offers
            // an update.
            LastSuccessUtc = DateTime.UtcNow.ToString("o");
            // Esito del giro col telefono di casa: trasporto ok, indipendente dal fatto
            // che ci sia un update da offrire (un manifest "niente da fare" resta trasporto ok).
            try { BridgeDiag.Emit("ota_manifest_fetch_attempt", new Dictionary<string, object> { { "outcome", "ok" }, { "http_status", httpStatus }, { "update", env.Update } }); } catch { }
            // update=false is a normal outcome: the install is reported UpToDate, and the
            // verified-manifest record gets the local version with empty minimum and hash.
            if (!env.Update)
            {
                // Nessun build firmato per questa install (installazione obsoleta e build
                // coperta, oppure canale fermo). Mai ripiego su HTTP.
                info.Result = OTAResult.UpToDate;
                info.CurrentVersion = info.LocalVersion;
                try { OtaProviderState.RecordVerifiedManifest(info.LocalVersion, "", "", DateTime.UtcNow); } catch { }
                FO.Log("STARTUP OTA: nessun rilascio firmato per questa installazione (update=false)");
                return info;
            }

            // Verification is given the local version, the last accepted serial and the current
            // clock. Any failure goes to RejectManifest, and no install fields are filled.
            var verified = OtaTrust.VerifyEnvelope(env, info.LocalVersion, OtaTrustState.LastAcceptedSerial, DateTime.UtcNow);
            if (!verified.Ok) { RejectManifest(info, "verify:" + verified.Reason, env.Kid); return info; }
            var m = verified.Manifest;
            // BAD_LOCAL: era gia' finita in rollback sullo stesso binario -> un rollback
            // ripetuto non ha piu' ne' l'effetto utente ne' l'applicazione dell'advisory.
            // Stesso momento e stessa fonte di verita' della soppressione in ota_diag_build.
            if (!m.Rollback && OtaTrustState.IsBadLocal(m.Version))
            {
                FO.Log("STARTUP OTA: v" + m.Version + " e' BAD_LOCAL su questo PC (rollback automatico precedente) -> non riproposta");
                info.Result = OTAResult.UpToDate; info.CurrentVersion = info.LocalVersion;
                info.HeldBackVersion = m.Version; info.HeldBackReason = "bad_local";
                return info;
            }
            // Copies the verified manifest into the result. Download later requires DownloadUrl
            // and Sha256 to still equal the manifest's own values, so callers must not edit them.
            info.Manifest = m; info.Kid = m.Kid; info.Serial = m.Serial; info.IsRollback = m.Rollback;
            info.ExpectedSize = m.Size;
            info.CurrentVersion = m.Version;
            info.MinimumVersion = m.MinVersion;
            info.DownloadUrl = m.Url;
            info.Sha256 = m.Sha256;
            info.ForceUpdate = m.Force;
            info.ReleaseNotes = m.Notes;
            // Priority is always Recommended on this path, whatever the manifest says. Side URLs
            // and cache-bust are cleared, so only the signed URL is ever used.
            info.Priority = UpdatePriority.Recommended;
            info.SidecarUrl = ""; info.SecondaryUrl = ""; info.ReleaseMetaUrl = "";
            info.PublishedAtUtc = m.IssuedUtc; info.CacheBust = "";
            FO.Log("STARTUP OTA: manifest FIRMATO ok kid=" + m.Kid + " serial=" + m.Serial + " v" + m.Version +
                " size=" + m.Size + " sha256=" + m.Sha256.Substring(0, 16) + "... rollback=" + m.Rollback +
                " force=" + m.Force + " url=" + m.Url);

            // Anti-loop globale (crash post-reboot / seconda istanza / tentativo recente).
            // UNA SOLA eccezione: il rollback firmato. Anti-loop governa un update che
            // stiamo provando; un rollback e' lo stop di sicurezza e va fatto anche se
            // quella versione e' stata appena tentata e scartata.
            if (OTAState.ShouldSkip(info.CurrentVersion) && !m.Rollback)
            {
                FO.Log("STARTUP OTA: SKIP anti-loop (v" + info.CurrentVersion + " già tentata, stato=" + OTAState.Phase + ")");
                info.Result = OTAResult.UpToDate;
                info.HeldBackVersion = m.Version; info.HeldBackReason = "anti_loop:" + OTAState.Phase;
                return info;
            }

            // ROLLBACK FIRMATO: l'artefatto e' un build precedente ed e' sempre obbligatorio.
            if (m.Rollback)
            {
                info.Result = OTAResult.UpdateRequired;
                FO.Log("STARTUP OTA: ROLLBACK FIRMATO verso v" + m.Version + " (locale " + info.LocalVersion + ")");
            }
            else if (m.MinVersion.Length > 0 && OTAUtil.CompareVersions(info.LocalVersion, m.MinVersion) < 0)
            { info.Result = OTAResult.UpdateRequired; FO.Log("STARTUP OTA: OBBLIGATORIO (locale " + info.LocalVersion + " < minimum " + m.MinVersion + ")"); }
            else
            { info.Result = m.Force ? OTAResult.UpdateRequired : OTAResult.UpdateAvailable; FO.Log("STARTUP OTA: " + (m.Force ? "FORZATO" : "disponibile") + " (locale " + info.LocalVersion + " < v" + m.Version + ")"); }
            // Build cercata davvero su questo PC: finestra persistita per non rifarlo dopo il riavvio.
            try { OtaProviderState.RecordVerifiedManifest(m.Version, m.MinVersion, m.Sha256, DateTime.UtcNow); } catch { }
            // Persists the target version with phase CHECK and the chosen result, so that later
            // runs can see what was offered.
            OTAState.Save(info.CurrentVersion, "CHECK", info.Result.ToString());
            return info;
        }

        /// <summary>
        /// If InstallId fails or returns null, the install parameter is sent empty rather than
        /// aborting the check. Both values are escaped with Uri.EscapeDataString.
        /// </summary>
        private static string ManifestRequestUrl(string localVersion)
        {
            string install = "";
            try { install = InstallId.GetOrCreate(); } catch { }
            return "https://updates.example/api/ota/manifest.php?install=" + Uri.EscapeDataString(install ?? "") +
                   "&current=" + Uri.EscapeDataString(localVersion ?? "");
        }

        /// <summary>
        /// Manifest firmato ma NON accettabile (firma, serial, sha256, ecc.). Sessione
        /// OTA e test ne escono SENZA installazione; il motivo va in telemetria.
        /// </summary>
        private static void RejectManifest(StartupOTAInfo info, string reason, string kid)
        {
            // Rejection leaves nothing applicable: Result becomes Error, and the FAILED state is
            // saved under the local version rather than the rejected one.
            FO.Log("STARTUP OTA: MANIFEST RIFIUTATO (" + reason + ") kid=" + kid + " -> nessuna installazione");
            AppLog.OTA("OTA_MANIFEST_REJECTED reason=" + reason + " kid=" + kid);
            info.Result = OTAResult.Error;
            // This diagnostic is built separately from the one in Check, with ExceptionType
            // "OtaVerify" and the verifier's reason as the message. It replaces LastDiagnostic.
            var diag = new OtaDiagnostics.Diagnostic {
                CurrentVersion = info.LocalVersion, TargetUrlVersionPhp = "https://updates.example/api/ota/manifest.php", TargetUrlExe = info.DownloadUrl ?? "",
                TimeoutMs = TIMEOUT_MS, ExceptionType = "OtaVerify", ExceptionMessageSanitized = reason,
                LastSuccessUtc = LastSuccessUtc ?? "", Class = OtaDiagnostics.ErrorClass.MANIFEST_INVALID,
                ClassHuman = OtaDiagnostics.HumanLabel(OtaDiagnostics.ErrorClass.MANIFEST_INVALID)
            };
            LastDiagnostic = diag;
            info.ErrorMessage = OtaDiagnostics.FormatUserFacingError(diag);
            try { OTAState.Save(info.LocalVersion, "FAILED", reason); } catch { }
            try { SnLog.Emit("ota", "ota_verify_failed", EventClass.Decided, EventLevel.Critical,
                    decision: "ota_manifest_verify_failed", result: "rejected",
                    context: new Dictionary<string, object> { { "reason", reason }, { "kid", kid ?? "" }, { "local_version", info.LocalVersion ?? "" } }); } catch { }
            // Counts the verification failure and sends a report at once. Errors in reporting are
            // swallowed so that the rejection itself always completes.
            try { OtaReport.CountOtaVerifyFailed(); OtaReport.SendNow(reason); } catch { }
        }

        public static string Download(StartupOTAInfo info, Action<int> progress)
        {
            // Opens a correlation session before logging, so every download log line can carry the
            // same id.
            var otaSessionId = CorrelationContext.BeginOtaSession();
            var manifest = info != null ? info.Manifest : null;
            var currentVersion = info != null ? (info.CurrentVersion ?? "") : "";
            AppLog.OTA("OTA_DOWNLOAD_START version=" + currentVersion + " url=" + (manifest != null ? manifest.Url : "") + " size_expected=" + (manifest != null ? manifest.Size : 0) + " ota_session_id=" + otaSessionId);
            // Clears the applicable download first, so a rejected or failed download can never
            // leave an earlier verified file available to Apply.
            _verifiedDownloadManifest = null; _verifiedDownloadPath = null;   // mai un download precedente valido da solo
            // Solo il manifest firmato da OTA_PUB_KEY autorizza un download.
            if (manifest == null || !OtaTrust.IsAllowedReleaseUrl(manifest.Url) ||
                info.DownloadUrl != manifest.Url ||
                !string.Equals(info.Sha256, manifest.Sha256, StringComparison.Ordinal))
            {
                FO.Log("STARTUP OTA DL: RIFIUTATO - nessun manifest firmato verificato per questo download");
                AppLog.OTA("OTA_DOWNLOAD_END version=" + currentVersion + " result=fail reason=unsigned_or_mismatched_info");
                OTAState.Save(currentVersion, "FAILED", "dl_unsigned");
                try { OtaReport.CountOtaVerifyFailed(); OtaReport.SendNow("dl_unsigned"); } catch { }
                return null;
            }
            SnLog.Emit("ota", "ota_download_started", EventClass.Executed, EventLevel.Info,
                decision: "ota_check_available",
                context: new Dictionary<string, object> { { "version", manifest.Version }, { "url", manifest.Url }, { "size", manifest.Size }, { "serial", manifest.Serial } });
            var dlSw = DateTime.UtcNow;
            string tempPath = null;
            try
            {
                OTAState.Save(currentVersion, "DOWNLOADING", "in_progress");
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                // The temp file sits next to the executable and is named from the manifest version
                // plus 8 random hex characters, for example _update_2.5.0_1a2b3c4d.exe. Each call
                // therefore gets a fresh path.
                tempPath = Path.Combine(AppRuntime.ExeDir, "_update_" + manifest.Version + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                string dlErr = null;
                // Three attempts, with waits of 2500 ms before the second and 5000 ms before the
                // third. A hash or size mismatch stops at once, because the same bytes would come
                // back.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    if (attempt > 0) { try { Thread.Sleep(2500 * attempt); } catch { } FO.Log("OTA_DL_RETRY attempt=" + (attempt + 1) + "/3"); }
                    dlErr = DownloadOnce(manifest, tempPath, info.LocalVersion, progress);
                    try { BridgeDiag.Emit("ota_download_attempt", new Dictionary<string, object> { { "attempt", attempt + 1 }, { "max", 3 }, { "url", manifest.Url }, { "outcome", dlErr == null ? "ok" : "fail" }, { "reason", dlErr ?? "" }, { "to_version", manifest.Version } }); } catch { }
                    if (dlErr == null || dlErr == "sha256_mismatch" || dlErr == "size_exceeded") break;   // mismatch noto: un retry non cambia nulla
                }
                // After a clean streaming pass, the finished file on disk is checked again against
                // the manifest, so the result reflects what was actually written.
                if (dlErr == null) dlErr = OtaTrust.CheckDownloadedFile(tempPath, manifest);
                long dlMs = (long)(DateTime.UtcNow - dlSw).TotalMilliseconds;
                if (dlErr != null)
                {
                    FO.Log("STARTUP OTA DL: RIFIUTATO (" + dlErr + ") - il binario non corrisponde al manifest firmato");
                    AppLog.OTA("OTA_DOWNLOAD_END version=" + currentVersion + " result=fail reason=" + dlErr + " duration_ms=" + dlMs);
                    // The temp file is deleted on every failure, which also removes the partial or
                    // empty file that DownloadOnce may leave behind.
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                    OTAState.Save(currentVersion, "FAILED", dlErr);
                    // Hash and size failures are logged at Error level and reported. Network and
                    // other failures are logged at Warn level and not counted as verification
                    // failures.
                    SnLog.Emit("ota", "ota_download_completed", EventClass.Failed, dlErr.Contains("sha256") || dlErr.Contains("size") ? EventLevel.Error : EventLevel.Warn,
                        decision: "ota_download_failed_hash", result: "failed", durationMs: dlMs,
                        context: new Dictionary<string, object> { { "version", currentVersion }, { "reason", dlErr } });
                    if (dlErr.Contains("sha256") || dlErr.Contains("size"))
                    { try { OtaReport.CountOtaVerifyFailed(); OtaReport.SendNow("dl_" + dlErr); } catch { } }
                    return null;
                }
                AppLog.OTA("OTA_DOWNLOAD_END version=" + currentVersion + " result=success bytes=" + manifest.Size + " sha256=" + manifest.Sha256.Substring(0, 16) + " duration_ms=" + dlMs);
                SnLog.Emit("ota", "ota_download_completed", EventClass.Verified, EventLevel.Info,
                    decision: "ota_download_success", result: "ok", durationMs: dlMs,
                    context: new Dictionary<string, object> { { "version", currentVersion }, { "bytes", manifest.Size }, { "sha256_prefix", manifest.Sha256.Substring(0, 16) }, { "signed_serial", manifest.Serial } });
                OTAState.Save(currentVersion, "DOWNLOADED", "size_sha_ok");
                // These two fields are the only input Apply trusts. They are set together, and
                // only after every check has passed.
                _verifiedDownloadManifest = manifest; _verifiedDownloadPath = tempPath;   // SOLO questo download e' applicabile
                return tempPath;
            }
            catch (Exception ex)
            {
                FO.Log("STARTUP OTA DL: errore → " + ex.Message);
                AppLog.OTA("OTA_DOWNLOAD_END version=" + currentVersion + " result=fail reason=exception msg=" + ex.Message);
                try { if (tempPath != null && File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                OTAState.Save(currentVersion, "FAILED", "dl_error: " + ex.Message);
                return null;
            }
        }

        /// <summary>Un tentativo di download; restituisce null se ok, altrimenti un codice di errore.</summary>
        private static string DownloadOnce(OtaManifest m, string tempPath, string localVersion, Action<int> progress)
        {
            try
            {
                // Each attempt starts from an empty file, so bytes from a failed earlier attempt
                // are never mixed into the hash.
                if (File.Exists(tempPath)) File.Delete(tempPath);
                var dlReq = (HttpWebRequest)WebRequest.Create(m.Url);
                // A 60-second limit applies both to getting the response and to each read,
                // allowing for large binaries on slow links.
                dlReq.Timeout = 60000; dlReq.ReadWriteTimeout = 60000;
                dlReq.UserAgent = "GalsaTra/" + localVersion;
                dlReq.AllowAutoRedirect = false;
                long downloaded = 0;
                // The output file is opened before the status is checked, so a non-200 answer
                // leaves an empty file. Download's cleanup deletes it.
                using (var sha = SHA256.Create())
                using (var dlResp = (HttpWebResponse)dlReq.GetResponse())
                using (var dlStream = dlResp.GetResponseStream())
                using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                {
                    // With redirects disabled, a 3xx answer arrives here and returns a code such
                    // as "http_302".
                    if (dlResp.StatusCode != HttpStatusCode.OK) return "http_" + (int)dlResp.StatusCode;
                    byte[] buffer = new byte[65536]; int read;
                    while ((read = dlStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        downloaded += read;
                        // The running total is checked before writing, so the file never grows
                        // past the signed size. For example, with Size 1,000,000, a read that
                        // brings the total to 1,000,001 stops with "size_exceeded".
                        if (downloaded > m.Size) return "size_exceeded";     // il manifest firmato dice quanto pesa il file
                        fs.Write(buffer, 0, read);
                        // Bytes are hashed in the same pass as they are written, so the file is
                        // never reread to compute the streaming hash.
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        // Progress is a whole percentage of the signed size. For example,
                        // 32,000,000 of 64,000,000 bytes reports 50.
                        if (progress != null) progress((int)((downloaded * 100) / m.Size));
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    var hashSb = new StringBuilder(64);
                    // Formats each hash byte as two lowercase hex digits, for example 0x0A becomes
                    // "0a", giving a 64-character string for the size and hash check.
                    foreach (byte b in sha.Hash) hashSb.Append(b.ToString("x2"));
                    // The checker's result is returned as is: null means the size and hash both
                    // match, and anything else is the error code.
                    return OtaTrust.CheckSizeAndSha(downloaded, hashSb.ToString(), m);
                }
            }
            catch (WebException wex) { var ret = "net_" + OtaDiagnostics.ClassifyWebException(wex); OTAUtil.CloseQuietly(wex); return ret; }
            catch (Exception ex) { return "error_" + ex.GetType().Name; }
        }

        /// <summary>
        /// Forwards to the two-argument overload with no expected hash. The trust check then
        /// compares an empty string against the manifest hash.
        /// </summary>
        public static bool Apply(string tempExePath) => Apply(tempExePath, null);

        public static bool Apply(string tempExePath, string expectedSha256)
        {
            AppLog.OTA("OTA_APPLY_START version=" + (OTAState.LastVersion ?? "?") + " temp=" + tempExePath + " sha256_expected=" + expectedSha256);
            // Anche l'apply rilegge lo stesso manifest firmato del download: nessun
            // parametro passato da un chiamante arbitrario puo' presentare un binario esterno
            // come OTA verificato, e il file e' lo stesso mai toccato dopo la verifica.
            var dlManifest = _verifiedDownloadManifest;
            // The caller's path must be exactly the last verified download path, ignoring case as
            // Windows paths do. Its hash, lower-cased, must equal the manifest hash, so a caller
            // may pass upper- or lower-case hex.
            if (dlManifest == null || string.IsNullOrEmpty(tempExePath) ||
                !string.Equals(tempExePath, _verifiedDownloadPath, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals((expectedSha256 ?? "").ToLowerInvariant(), dlManifest.Sha256, StringComparison.Ordinal))
            {
                FO.Log("STARTUP OTA APPLY: RIFIUTATO - il file non e' il download verificato del manifest firmato");
                AppLog.OTA("OTA_APPLY_END version=" + (OTAState.LastVersion ?? "?") + " result=fail reason=not_verified_download");
                OTAState.Save(OTAState.LastVersion, "FAILED", "apply_not_verified");
                return false;
            }
            // Rechecks the file on disk just before the swap. If the check fails, the file is
            // deleted and FAILED is recorded under the manifest version.
            var applyErr = OtaTrust.CheckDownloadedFile(tempExePath, dlManifest);
            if (applyErr != null)
            {
                FO.Log("STARTUP OTA APPLY: RIFIUTATO - ricontrollo prima dell'apply: " + applyErr);
                AppLog.OTA("OTA_APPLY_END version=" + dlManifest.Version + " result=fail reason=recheck_" + applyErr);
                try { File.Delete(tempExePath); } catch { }
                OTAState.Save(dlManifest.Version, "FAILED", "apply_recheck_" + applyErr);
                try { OtaReport.CountOtaVerifyFailed(); OtaReport.SendNow("apply_recheck_" + applyErr); } catch { }
                return false;
            }
            try
            {
                var currentExe = AppRuntime.ExePath;
                var appDir = Path.GetDirectoryName(currentExe);
                // The backup is the current path with ".bak" appended. The batch restores it both
                // on an apply failure and on a probation rollback.
                var backupExe = currentExe + ".bak";
                var updBat = Path.Combine(appDir, "_ota_apply.bat");
                var otaLog = Path.Combine(appDir, "ota_apply.log");
                int pid = Process.GetCurrentProcess().Id;
                // The verified file's size becomes a constant inside the script for the half-size
                // sanity check after the move.
                long tempSize = new FileInfo(tempExePath).Length;
                string expectedShaUpper = !string.IsNullOrEmpty(expectedSha256) ? expectedSha256.ToUpperInvariant() : "";
                AppLog.OTA("OTA_APPLY_PREP current=" + currentExe + " backup=" + backupExe + " pid_to_wait=" + pid + " temp_size=" + tempSize);
                // APPLYING with this process id is saved before the script exists, so an
                // interruption from here on is visible in the state file.
                OTAState.Save(OTAState.LastVersion, "APPLYING", "pid=" + pid);
                // Traccia dell'apply DOPO il Save di stato.
                OtaApplyTracer.Append(appDir, OtaApplyStage.ApplyBeginning, OtaApplyDecision.Proceeding,
                    "", "pid=" + pid + " size=" + tempSize);
                var sb = new StringBuilder();
                sb.AppendLine("@echo off");
                sb.AppendLine("title GalsaTra - Aggiornamento");
                sb.AppendLine("set OTA_LOG=\"" + otaLog + "\"");
                // The log path is quoted once in OTA_LOG, so every later ">> %OTA_LOG%" appends to
                // the same file even if the folder contains spaces.
                sb.AppendLine("echo. >> %OTA_LOG%");
                sb.AppendLine("echo ===== OTA APPLY START %DATE% %TIME% ===== >> %OTA_LOG%");
                sb.AppendLine("echo target_exe=" + Path.GetFileName(currentExe) + " >> %OTA_LOG%");
                sb.AppendLine("echo temp_exe=" + Path.GetFileName(tempExePath) + " >> %OTA_LOG%");
                sb.AppendLine("echo temp_size=" + tempSize + " >> %OTA_LOG%");
                sb.AppendLine("echo expected_sha256=" + expectedShaUpper + " >> %OTA_LOG%");
                sb.AppendLine("echo pid_to_wait=" + pid + " >> %OTA_LOG%");
                sb.AppendLine("echo  GalsaTra: aggiornamento in corso...");
                // Waits for this process to exit, polling once a second for up to 30 tries (about
                // 30 seconds). Then it continues regardless, and kills any remaining GalsaTra.exe
                // by image name.
                sb.AppendLine("set TRIES=0");
                sb.AppendLine(":WAIT_LOOP");
                sb.AppendLine("tasklist /FI \"PID eq " + pid + "\" 2>nul | find \"" + pid + "\" >nul");
                sb.AppendLine("if errorlevel 1 goto PROCESS_ENDED");
                sb.AppendLine("set /a TRIES+=1");
                sb.AppendLine("if %TRIES% GEQ 30 goto PROCESS_ENDED");
                sb.AppendLine("timeout /t 1 /nobreak >nul");
                sb.AppendLine("goto WAIT_LOOP");
                sb.AppendLine(":PROCESS_ENDED");
                sb.AppendLine("echo process_ended tries=%TRIES% >> %OTA_LOG%");
                sb.AppendLine("taskkill /F /IM GalsaTra.exe >nul 2>&1");
                sb.AppendLine("echo taskkill_galsatra errorlevel=%errorlevel% >> %OTA_LOG%");
                sb.AppendLine("timeout /t 2 /nobreak >nul");
                // If the verified temp file has vanished by the time the script runs, the script
                // stops before touching the current executable.
                sb.AppendLine("if not exist \"" + tempExePath + "\" (");
                sb.AppendLine("  echo ERRORE: file aggiornamento non trovato >> %OTA_LOG%");
                sb.AppendLine("  echo  ERRORE: file aggiornamento non trovato");
                sb.AppendLine("  timeout /t 5 /nobreak >nul");
                sb.AppendLine("  exit /b 1)");
                sb.AppendLine("echo cleanup_legacy_baks >> %OTA_LOG%");
                // Deletes earlier backups, including GalsaTra.exe.bak itself, so the move below
                // creates a fresh backup of the build being replaced.
                sb.AppendLine("for %%B in (\"" + appDir + "\\GalsaTra.exe.bak\" \"" + appDir + "\\GalsaTra.exe.bak.*\" \"" + appDir + "\\GalsaTra.exe.bak-*\") do (");
                sb.AppendLine("  if exist \"%%B\" del /f /q \"%%B\" >> %OTA_LOG% 2>&1");
                sb.AppendLine(")");
                // The move to backup is retried up to 5 times, with a kill and a one-second pause
                // each time, because the old executable may still be locked. After the fifth
                // failure it goes to ROLLBACK.
                sb.AppendLine("set BMOVE=0");
                sb.AppendLine(":BACKUP_MOVE");
                sb.AppendLine("if not exist \"" + currentExe + "\" goto BACKUP_DONE");
                sb.AppendLine("move /y \"" + currentExe + "\" \"" + backupExe + "\" >> %OTA_LOG% 2>&1");
                sb.AppendLine("if not errorlevel 1 goto BACKUP_DONE");
                sb.AppendLine("set /a BMOVE+=1");
                sb.AppendLine("echo backup_move_retry %BMOVE% >> %OTA_LOG%");
                sb.AppendLine("if %BMOVE% GEQ 5 ( echo ERRORE: backup move failed after retries >> %OTA_LOG% & goto ROLLBACK )");
                sb.AppendLine("taskkill /F /IM GalsaTra.exe >nul 2>&1");
                sb.AppendLine("timeout /t 1 /nobreak >nul");
                sb.AppendLine("goto BACKUP_MOVE");
                sb.AppendLine(":BACKUP_DONE");
                sb.AppendLine("echo backup_ok >> %OTA_LOG%");
                // Only after the backup exists does the verified file replace the executable. A
                // failed move, or a missing executable afterwards, goes to ROLLBACK.
                sb.AppendLine("move /y \"" + tempExePath + "\" \"" + currentExe + "\" >> %OTA_LOG% 2>&1");
                sb.AppendLine("if errorlevel 1 (");
                sb.AppendLine("  echo ERRORE: move temp->current failed errorlevel=%errorlevel% >> %OTA_LOG%");
                sb.AppendLine("  goto ROLLBACK");
                sb.AppendLine(")");
                sb.AppendLine("echo move_ok >> %OTA_LOG%");
                sb.AppendLine("if not exist \"" + currentExe + "\" (");
                sb.AppendLine("  echo ERRORE: currentExe missing after move >> %OTA_LOG%");
                sb.AppendLine("  goto ROLLBACK");
                sb.AppendLine(")");
                // %%~zA gives the moved file's size in bytes. It must be at least half of
                // tempSize; for a 40,000,000-byte file, anything below 20,000,000 rolls back.
                // Math.Max keeps the threshold at 1 or more.
                sb.AppendLine("for %%A in (\"" + currentExe + "\") do set NEW_SIZE=%%~zA");
                sb.AppendLine("echo post_move_size=%NEW_SIZE% expected=" + tempSize + " >> %OTA_LOG%");
                sb.AppendLine("if %NEW_SIZE% LSS " + Math.Max(1L, tempSize / 2) + " (");
                sb.AppendLine("  echo ERRORE: size check failed size=%NEW_SIZE% >> %OTA_LOG%");
                sb.AppendLine("  goto ROLLBACK");
                sb.AppendLine(")");
                // The script hash check is written only when an expected hash is known. It is
                // compared case-insensitively against the upper-cased expected value.
                if (!string.IsNullOrEmpty(expectedShaUpper))
                {
                    sb.AppendLine("echo computing_sha256 >> %OTA_LOG%");
                    sb.AppendLine("set ACTUAL_HASH=");
                    // certutil prints a header line containing a colon, the hash, and a CertUtil
                    // status line. The filters keep only lines with hex digits, and the first such
                    // line becomes ACTUAL_HASH.
                    sb.AppendLine("for /f \"tokens=*\" %%H in ('certutil -hashfile \"" + currentExe + "\" SHA256 ^| findstr /v \":\" ^| findstr /v \"CertUtil\" ^| findstr /r \"[0-9a-fA-F]\"') do (");
                    sb.AppendLine("  if not defined ACTUAL_HASH set ACTUAL_HASH=%%H");
                    sb.AppendLine(")");
                    // Removes spaces, since the hash may be printed in space-separated byte
                    // groups. An empty result after this counts as a parse failure and rolls back.
                    sb.AppendLine("set ACTUAL_HASH=%ACTUAL_HASH: =%");
                    sb.AppendLine("echo actual_sha256=%ACTUAL_HASH% >> %OTA_LOG%");
                    sb.AppendLine("echo expected_sha256=" + expectedShaUpper + " >> %OTA_LOG%");
                    sb.AppendLine("if \"%ACTUAL_HASH%\" == \"\" (");
                    sb.AppendLine("  echo ERRORE: hash_parse_failed actual_hash_empty >> %OTA_LOG%");
                    sb.AppendLine("  goto ROLLBACK");
                    sb.AppendLine(")");
                    sb.AppendLine("if /i \"%ACTUAL_HASH%\" NEQ \"" + expectedShaUpper + "\" (");
                    sb.AppendLine("  echo ERRORE: sha256_mismatch actual=%ACTUAL_HASH% expected=" + expectedShaUpper + " >> %OTA_LOG%");
                    sb.AppendLine("  goto ROLLBACK");
                    sb.AppendLine(")");
                    sb.AppendLine("echo sha256_verified_ok >> %OTA_LOG%");
                }
                sb.AppendLine("echo apply_success >> %OTA_LOG%");
                sb.AppendLine("echo  Aggiornamento completato.");
                sb.AppendLine("cd /d \"" + appDir + "\"");
                // start "" e' il lanciatore principale; i tiri successivi (powershell, explorer)
                // restano solo come RETE DI SICUREZZA nel caso che il primo non lasci l'app in esecuzione.
                sb.AppendLine("echo restart_attempt=1 >> %OTA_LOG%");
                // Cancellazione del PID pendente fatta dal batch stesso che lancia: il guard
                // della probation non puo' rileggere un PID lasciato dall'istanza precedente.
                sb.AppendLine("if exist \"" + OtaProbation.GuiPidPath + "\" del /f /q \"" + OtaProbation.GuiPidPath + "\" >nul 2>&1");
                // The primary launch. After 2 seconds the script checks by image name, and only if
                // no GalsaTra.exe is visible does it try PowerShell and then Explorer.
                sb.AppendLine("start \"\" \"" + currentExe + "\"");
                sb.AppendLine("timeout /t 2 /nobreak >nul");
                sb.AppendLine("tasklist /FI \"IMAGENAME eq GalsaTra.exe\" 2>nul | find /I \"GalsaTra.exe\" >nul");
                sb.AppendLine("if errorlevel 1 (");
                sb.AppendLine("  echo restart_attempt_1_no_process_visible_try_powershell >> %OTA_LOG%");
                // Single quotes in the path, including the typographic ones PowerShell also
                // accepts, are doubled because the path sits inside a PowerShell single-quoted
                // string.
                sb.AppendLine("  powershell -NoProfile -WindowStyle Hidden -Command \"Start-Process -FilePath '" + OrphanFsScanner.PsQuoted(currentExe) + "'\" >> %OTA_LOG% 2>&1");
                sb.AppendLine("  timeout /t 2 /nobreak >nul");
                sb.AppendLine("  tasklist /FI \"IMAGENAME eq GalsaTra.exe\" 2>nul | find /I \"GalsaTra.exe\" >nul");
                sb.AppendLine("  if errorlevel 1 (");
                sb.AppendLine("    echo restart_attempt_2_no_process_visible_try_explorer >> %OTA_LOG%");
                sb.AppendLine("    explorer \"" + currentExe + "\"");
                sb.AppendLine("    timeout /t 2 /nobreak >nul");
                sb.AppendLine("  ) else (");
                sb.AppendLine("    echo restart_powershell_ok >> %OTA_LOG%");
                sb.AppendLine("  )");
                sb.AppendLine(") else (");
                sb.AppendLine("  echo restart_start_ok >> %OTA_LOG%");
                sb.AppendLine(")");
                sb.AppendLine("echo ===== OTA APPLY END OK %DATE% %TIME% ===== >> %OTA_LOG%");
                // Da qui in poi il batch NON tocca mai il file di stato OTA: solo il watcher della probation.
                sb.Append(BuildProbationWatch(currentExe, backupExe, OtaProbation.FilePath,
                    Path.Combine(AppPaths.BaseDir, ".sync", "lifecycle.txt"), dlManifest.Version, OtaProbation.GuiPidPath));
                // %~f0 is the script's own full path, so the success path deletes the batch and
                // exits 0 before the ROLLBACK label. That label is reachable only through goto.
                sb.AppendLine("del /f \"%~f0\"");
                sb.AppendLine("exit /b 0");
                // ── ROLLBACK: se qualcosa va male, ripristina backup ──
                sb.AppendLine(":ROLLBACK");
                // On rollback, any half-moved executable is deleted, the backup is moved back and
                // the app restarted. If there is no backup, the script only logs that fact.
                sb.AppendLine("echo ROLLBACK_TRIGGERED >> %OTA_LOG%");
                sb.AppendLine("echo  ERRORE: apply fallito, ripristino backup...");
                sb.AppendLine("if exist \"" + backupExe + "\" (");
                sb.AppendLine("  if exist \"" + currentExe + "\" del /f \"" + currentExe + "\" >> %OTA_LOG% 2>&1");
                sb.AppendLine("  move /y \"" + backupExe + "\" \"" + currentExe + "\" >> %OTA_LOG% 2>&1");
                sb.AppendLine("  echo rollback_restore_attempted errorlevel=%errorlevel% >> %OTA_LOG%");
                sb.AppendLine("  echo  Backup ripristinato.");
                sb.AppendLine("  start \"\" \"" + currentExe + "\"");
                sb.AppendLine(") else (");
                sb.AppendLine("  echo rollback_no_backup_available >> %OTA_LOG%");
                sb.AppendLine(")");
                sb.AppendLine("timeout /t 2 /nobreak >nul");
                sb.AppendLine("echo ===== OTA APPLY END FAIL %DATE% %TIME% ===== >> %OTA_LOG%");
                sb.AppendLine("del /f \"%~f0\"");
                sb.AppendLine("exit /b 1");

                // Encodes the script for cmd.exe's code page before writing it. The probation and
                // trust pending markers are written only after the file exists.
                WriteBatchFile(updBat, sb.ToString());
                // Prima di spegnere l'app: la VERSIONE SOSTITUTA entra in probation solo qui.
                try { OtaProbation.WritePending(dlManifest.Version); } catch { }
                // Records the manifest serial and version as pending in the trust state, alongside
                // the probation marker written just before.
                try { OtaTrustState.SetPending(dlManifest.Serial, dlManifest.Version); } catch { }
                FO.Log("STARTUP OTA APPLY: batch → " + updBat + " (PID=" + pid + ", tempSize=" + tempSize + ", expectedSha=" + (expectedShaUpper.Length > 0 ? expectedShaUpper.Substring(0, 16) + "..." : "(none)") + ", log=" + otaLog + ")");
                AppLog.OTA("OTA_APPLY_BATCH_WRITTEN path=" + updBat + " log_path=" + otaLog);
                // Starts cmd.exe through the shell with a hidden window. The script must outlive
                // this process, because it waits for this PID before replacing the executable.
                var apProc = Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe", Arguments = "/c \"" + updBat + "\"", WorkingDirectory = appDir,
                    UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden
                });
                if (apProc == null)
                {
                    FO.Log("STARTUP OTA APPLY: Process.Start returned null — batch did not launch");
                    AppLog.OTA("OTA_APPLY_END version=" + (OTAState.LastVersion ?? "?") + " result=fail reason=process_start_null");
                    OTAState.Save(OTAState.LastVersion, "FAILED", "process_start_null");
                    return false;
                }
                // APPLIED with pending_verify is what makes the next Check run VerifyPostUpdate.
                // Returning true means the caller should exit so the script's wait can end.
                OTAState.Save(OTAState.LastVersion, "APPLIED", "pending_verify");
                FO.Log("STARTUP OTA APPLY: batch lanciato, uscita imminente pid=" + apProc.Id);
                AppLog.OTA("OTA_APPLY_BATCH_LAUNCHED version=" + (OTAState.LastVersion ?? "?") + " result=pending_restart pid=" + apProc.Id);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception while preparing or launching the script leaves the executable
                // untouched and records FAILED with the message. The apply trace is also written.
                FO.Log("STARTUP OTA APPLY: errore → " + ex.Message);
                AppLog.OTA("OTA_APPLY_END version=" + (OTAState.LastVersion ?? "?") + " result=fail reason=exception msg=" + ex.Message);
                OTAState.Save(OTAState.LastVersion, "FAILED", "apply_error: " + ex.Message);
                try { OtaApplyTracer.Append(AppRuntime.ExeDir, OtaApplyStage.ApplyBeginning, OtaApplyDecision.Failed, "apply_script_failed", "exception=" + ex.GetType().Name + " msg=" + ex.Message); } catch { }
                return false;
            }
        }

        // ── OEM codepage del comando per il batch on-disk (testo puro CoreOtaWin.BatchText) ──
        // cmd.exe legge i .bat nella OEM codepage della macchina (cp850, cp437...)
        // a prescindere dalla codepage attiva. Scrivere il file NEL DIALETTO OEM fa parlare cmd lo stesso
        // linguaggio della macchina: niente riga 1 mangiata e niente chcp onnipresente.
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern int GetOEMCP();

        /// <summary>Codepage OEM del comando: se non si riesce a leggerla, quella della cultura
        /// corrente e infine 437.</summary>
        internal static int OemCodePage()
        {
            // Prefers the system OEM code page, then the current culture's OEM code page, and
            // finally 437. A zero or negative answer from the system counts as unusable.
            try { int oem = GetOEMCP(); if (oem > 0) return oem; } catch { }
            try { return System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage; } catch { }
            return 437;
        }

        /// <summary>
        /// Codifica il batch nel dialetto OEM. Se il testo contiene caratteri fuori dalla codepage
        /// OEM corrente (cartella/exe non ASCII) o la codepage non e' utilizzabile, il batch viene
        /// scritto in UTF-8 senza BOM con "chcp 65001" inserito dopo la prima riga.
        /// </summary>
        internal static byte[] EncodeBatch(string text, int oemCodePage)
        {
            // cp850/cp437 non sono tra le codepage built-in di .NET senza il provider:
            // senza di esso GetEncoding lancia NotSupportedException anche quando il
            // testo e' pienamente rappresentabile.
            AppRuntime.EnsureCodePages();
            // The exception fallback makes any character the code page cannot hold throw, instead
            // of silently becoming '?'.
            try
            {
                return Encoding.GetEncoding(oemCodePage,
                    new EncoderExceptionFallback(), new DecoderExceptionFallback()).GetBytes(text);
            }
            catch (EncoderFallbackException) { /* caratteri ignoti -> degrado noto sotto */ }
            catch (ArgumentException) { /* codepage non lavorabile sul sistema -> degrado noto */ }
            catch (NotSupportedException) { /* idem */ }
            // Falling back to UTF-8 puts "chcp 65001 >nul" after the first line. For example,
            // "@echo off\r\nrest" becomes "@echo off\r\nchcp 65001 >nul\r\nrest", and text with no
            // newline gets the chcp line prepended.
            int nl = text.IndexOf('\n');
            string degraded = nl < 0
                ? "chcp 65001 >nul\r\n" + text
                : text.Substring(0, nl + 1) + "chcp 65001 >nul\r\n" + text.Substring(nl + 1);
            // The UTF-8 encoder is built without a BOM, since a BOM would be read as part of the
            // first command.
            return new UTF8Encoding(false).GetBytes(degraded);
        }

        internal static void WriteBatchFile(string path, string text)
        {
            // Passes the script through CoreOtaWin.BatchText, then encodes it with the detected
            // OEM code page, overwriting any existing file at the path.
            File.WriteAllBytes(path,
                EncodeBatch(CoreOtaWin.BatchText(text), OemCodePage()));
        }

        /// <summary>
        /// Scheletro CANONICO del watcher di probation, usato dallo script di apply. Passi di 5
        /// secondi fino a 240 giri; un "ok" nel file di probation provoca l'uscita definitiva.
        /// Segnali OSSERVATI: file di probation, tasklist, lifecycle.txt, contatore crash. Ogni
        /// uscita e' etichettata nel log (probation_passed, probation_watch_timeout_app_alive_no_rollback, ...).
        /// </summary>
        internal static string BuildProbationWatch(string currentExe, string backupExe, string probFile, string lifecyclePath, string version)
        { return BuildProbationWatch(currentExe, backupExe, probFile, lifecyclePath, version, null); }

        /// <summary>
        /// Each round waits 5 seconds, and 240 rounds give about 20 minutes, plus extra waits after
        /// relaunches. An "ok" line in the probation file passes, two counted crashes roll back,
        /// and timing out leaves the new build in place.
        /// </summary>
        internal static string BuildProbationWatch(string currentExe, string backupExe, string probFile, string lifecyclePath, string version, string guiPidFile)
        {
            var p = new System.Text.StringBuilder();
            p.AppendLine("set PROB_T=0");
            p.AppendLine("set PROB_C=0");
            p.AppendLine("echo probation_watch_start version=" + version + " >> %OTA_LOG%");
            p.AppendLine(":PROB_LOOP");
            p.AppendLine("timeout /t 5 /nobreak >nul");
            p.AppendLine("set /a PROB_T+=1");
            // PASSATA DI CHIUSURA PROVATA: la scrive da sola uscendo pulita. NIENTE FLAG UTENTE.
            p.AppendLine("findstr /b /c:\"ok\" \"" + probFile + "\" >nul 2>&1");
            p.AppendLine("if not errorlevel 1 goto PROB_PASSED");
            if (!string.IsNullOrEmpty(guiPidFile))
            {
                // PALETTO SUL PID del binario corrente: un'istanza di prova che si chiude
                // prima dello "ok" per un bug proprio non deve spegnere il rollback proprio
                // nell'unica finestra rimasta. Senza PID scritto resta il controllo sul nome immagine.
                p.AppendLine("set GUIPID=");
                // GUIPID is cleared every round before it is read, so a PID from an earlier round
                // or an earlier instance never carries over once the file is deleted.
                p.AppendLine("if exist \"" + guiPidFile + "\" set /p GUIPID=<\"" + guiPidFile + "\"");
                p.AppendLine("if defined GUIPID goto PROB_PIDCHK");
                p.AppendLine("tasklist /FI \"IMAGENAME eq GalsaTra.exe\" 2>nul | find /I \"GalsaTra.exe\" >nul");
                p.AppendLine("if not errorlevel 1 goto PROB_NEXT");
                p.AppendLine("goto PROB_DEAD");
                p.AppendLine(":PROB_PIDCHK");
                // The PID must belong to GalsaTra.exe as well. If the PID has been reused by
                // another program, that does not count as the app being alive.
                p.AppendLine("tasklist /FI \"PID eq %GUIPID%\" /FI \"IMAGENAME eq GalsaTra.exe\" 2>nul | find /I \"GalsaTra.exe\" >nul");
                p.AppendLine("if not errorlevel 1 goto PROB_NEXT");
                p.AppendLine(":PROB_DEAD");
            }
            else
            {
                p.AppendLine("tasklist /FI \"IMAGENAME eq GalsaTra.exe\" 2>nul | find /I \"GalsaTra.exe\" >nul");
                p.AppendLine("if not errorlevel 1 goto PROB_NEXT");
            }
            // A dead app counts as a crash unless the probation file starts with "started" and
            // lifecycle.txt starts with "clean_shutdown". Only with both present is it logged as a
            // user close, which ends the watch without rollback.
            p.AppendLine("findstr /b /c:\"started\" \"" + probFile + "\" >nul 2>&1");
            p.AppendLine("if errorlevel 1 goto PROB_CRASH");
            p.AppendLine("findstr /b /c:\"clean_shutdown\" \"" + lifecyclePath + "\" >nul 2>&1");
            p.AppendLine("if errorlevel 1 goto PROB_CRASH");
            p.AppendLine("echo probation_user_closed_app >> %OTA_LOG%");
            p.AppendLine("goto PROB_END");
            p.AppendLine(":PROB_CRASH");
            // The first crash relaunches the current build and waits 5 more seconds. The second
            // crash in the window goes to AUTO_ROLLBACK.
            p.AppendLine("set /a PROB_C+=1");
            p.AppendLine("echo probation_crash count=%PROB_C% >> %OTA_LOG%");
            p.AppendLine("if %PROB_C% GEQ " + 2 + " goto AUTO_ROLLBACK");
            if (!string.IsNullOrEmpty(guiPidFile))
                p.AppendLine("if exist \"" + guiPidFile + "\" del /f /q \"" + guiPidFile + "\" >nul 2>&1");
            p.AppendLine("start \"\" \"" + currentExe + "\"");
            p.AppendLine("timeout /t 5 /nobreak >nul");
            p.AppendLine(":PROB_NEXT");
            p.AppendLine("if %PROB_T% GEQ 240 goto PROB_TIMEOUT");
            p.AppendLine("goto PROB_LOOP");
            p.AppendLine(":PROB_PASSED");
            p.AppendLine("echo probation_passed >> %OTA_LOG%");
            p.AppendLine("goto PROB_END");
            p.AppendLine(":PROB_TIMEOUT");
            p.AppendLine("echo probation_watch_timeout_app_alive_no_rollback >> %OTA_LOG%");
            p.AppendLine("goto PROB_END");
            p.AppendLine(":AUTO_ROLLBACK");
            p.AppendLine("echo AUTO_ROLLBACK_TRIGGERED version=" + version + " >> %OTA_LOG%");
            p.AppendLine("taskkill /F /IM GalsaTra.exe >nul 2>&1");
            p.AppendLine("timeout /t 2 /nobreak >nul");
            // With no backup, or a failed move, the script logs the failure and ends the watch.
            // The current build is left as it is.
            p.AppendLine("if not exist \"" + backupExe + "\" goto AUTO_ROLLBACK_FAILED");
            p.AppendLine("move /y \"" + backupExe + "\" \"" + currentExe + "\" >> %OTA_LOG% 2>&1");
            p.AppendLine("if errorlevel 1 goto AUTO_ROLLBACK_FAILED");
            // The single > overwrites the probation file with "rolled_back" followed by the
            // version, and only after the backup has been moved back successfully.
            p.AppendLine(">\"" + probFile + "\" echo rolled_back " + version);
            p.AppendLine("echo auto_rollback_restored >> %OTA_LOG%");
            p.AppendLine("start \"\" \"" + currentExe + "\"");
            p.AppendLine("goto PROB_END");
            p.AppendLine(":AUTO_ROLLBACK_FAILED");
            p.AppendLine("echo auto_rollback_failed_no_backup_or_move >> %OTA_LOG%");
            p.AppendLine(":PROB_END");
            p.AppendLine("echo ===== OTA PROBATION WATCH END %DATE% %TIME% ===== >> %OTA_LOG%");
            return p.ToString();
        }

        /// <summary>
        /// Rollback di EMERGENZA locale (probation): 2 crash nella finestra sulla versione
        /// sostitutiva. Rialza il backup e scrive "rolled_back" nel file di probation; attende
        /// che IL SUO processo sia davvero uscito prima di spostare i file, per non incorrere
        /// in una sharing violation.
        /// </summary>
        public static bool LaunchProbationRollback(string version)
        {
            try
            {
                // Uses the same executable and ".bak" naming as Apply, and returns false at once
                // when no backup exists.
                string currentExe = AppRuntime.ExePath;
                string dir = Path.GetDirectoryName(currentExe);
                string backup = currentExe + ".bak";
                if (!File.Exists(backup)) return false;
                string ps1 = Path.Combine(dir, "_ota_rollback.bat");
                string otaLog = Path.Combine(dir, "ota_apply.log");
                int pid = Process.GetCurrentProcess().Id;
                var b = new System.Text.StringBuilder();
                b.AppendLine("@echo off");
                b.AppendLine("set OTA_LOG=\"" + otaLog + "\"");
                b.AppendLine("echo ===== OTA LOCAL ROLLBACK START %DATE% %TIME% version=" + version + " ===== >> %OTA_LOG%");
                b.AppendLine("set TRIES=0");
                b.AppendLine(":WAIT_LOOP");
                // Waits up to about 30 seconds for this process to exit before moving files, so
                // the caller is expected to exit after a true return.
                b.AppendLine("tasklist /FI \"PID eq " + pid + "\" 2>nul | find \"" + pid + "\" >nul");
                b.AppendLine("if errorlevel 1 goto GONE");
                b.AppendLine("set /a TRIES+=1");
                b.AppendLine("if %TRIES% GEQ 30 goto GONE");
                b.AppendLine("timeout /t 1 /nobreak >nul");
                b.AppendLine("goto WAIT_LOOP");
                b.AppendLine(":GONE");
                b.AppendLine("taskkill /F /IM GalsaTra.exe >nul 2>&1");
                b.AppendLine("timeout /t 2 /nobreak >nul");
                // On success, "rolled_back" and the version are written to the probation file and
                // the restored build is started. On failure, the current build is restarted
                // instead.
                b.AppendLine("move /y \"" + backup + "\" \"" + currentExe + "\" >> %OTA_LOG% 2>&1");
                b.AppendLine("if errorlevel 1 goto FAILED");
                b.AppendLine(">\"" + OtaProbation.FilePath + "\" echo rolled_back " + version);
                b.AppendLine("echo local_rollback_restored >> %OTA_LOG%");
                b.AppendLine("start \"\" \"" + currentExe + "\"");
                b.AppendLine("goto END");
                b.AppendLine(":FAILED");
                b.AppendLine("echo local_rollback_move_failed >> %OTA_LOG%");
                b.AppendLine("start \"\" \"" + currentExe + "\"");
                b.AppendLine(":END");
                b.AppendLine("del /f \"%~f0\"");
                WriteBatchFile(ps1, b.ToString());
                var p = Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe", Arguments = "/c \"" + ps1 + "\"", WorkingDirectory = dir,
                    UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden
                });
                if (p == null) return false;
                // True means only that cmd.exe was started. The outcome of the restore is written
                // to ota_apply.log by the script itself.
                AppLog.OTA("OTA_LOCAL_ROLLBACK_LAUNCHED version=" + version + " crashes>=" + 2);
                return true;
            }
            catch (Exception ex) { try { FO.Log("OTA LOCAL ROLLBACK: errore -> " + ex.Message); } catch { } return false; }
        }

        // Trust boundary: permesso solo il file scaricato e verificato da Download. Mai un
        // percorso arbitrario passato da una chiamata interna.
        private static OtaManifest _verifiedDownloadManifest;
        /// <summary>
        /// Process-wide pair written together only after a fully verified download, and cleared at
        /// the start of every Download. Apply reads both, so only the latest successful download
        /// can ever be applied.
        /// </summary>
        private static string _verifiedDownloadPath;
    }
}

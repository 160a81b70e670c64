/*
 * Turns a failed self-update check into an error class, a loggable diagnostic record and an
 * Italian user message, without doing any IO. ClassifyWebException, IsCdnPlaceholder and
 * IsManifestValid each judge one kind of failure. Diagnostic holds that class together with a
 * sanitized exception message and a body-prefix hash, and renders them through ToLogLine or
 * ToContext. FormatUserFacingError maps the class to a headline and always appends the primary
 * manual download page. It adds the secondary mirror only when ShouldSuggestSecondary allows it
 * and OverrideSecondary has accepted a URL, which is the only mutable state here.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    /// <summary>
    /// Helper puri (testabili, senza IO) per classificazione errori OTA e
    /// formattazione del trace diagnostico OTA.
    /// Evitano che le varianti di errore (DNS_FAIL/TLS_FAIL/HTTP_*) vengano
    /// collassate in un messaggio UI generico senza diagnostica operatore.
    /// </summary>
    public static class OtaDiagnostics
    {
        /// <summary>
        /// Pagina di download manuale di ultima istanza mostrata nella UI quando OTA fallisce.
        /// E' un failsafe operator-side, non un canale di auto-update.
        /// </summary>
        public const string ManualDownloadUrlPrimary = "https://www.galsatra.example/download.php";

        /// <summary>
        /// Alias di compat per consumer legacy. Sostituito
        /// dal formato esplicito <see cref="ManualDownloadUrlPrimary"/>/<see cref="ManualDownloadUrlSecondary"/>.
        /// </summary>
        [Obsolete("Use ManualDownloadUrlPrimary or ManualDownloadUrlSecondary explicitly.")]
        public const string ManualDownloadUrl = "https://www.galsatra.example/download.php";

        /// <summary>
        /// Source for Diagnostic.ClassHuman. UNKNOWN has no case of its own and, like any value
        /// outside the enum, gets the default label.
        /// </summary>
        public static string HumanLabel(ErrorClass ec)
        {
            switch (ec)
            {
                case ErrorClass.None:             return "Nessun errore";
                case ErrorClass.DNS_FAIL:         return "Risoluzione dominio fallita";
                case ErrorClass.TLS_FAIL:         return "Connessione sicura non riuscita";
                case ErrorClass.HTTP_429:         return "Server temporaneamente saturo (rate limit)";
                case ErrorClass.HTTP_403:         return "Accesso al server non autorizzato";
                case ErrorClass.HTTP_404:         return "Risorsa di aggiornamento non trovata";
                case ErrorClass.HTTP_500:         return "Errore lato server";
                case ErrorClass.TIMEOUT:          return "Connessione scaduta (timeout)";
                case ErrorClass.CDN_PLACEHOLDER:  return "Pagina temporanea CDN (warm-up)";
                case ErrorClass.MANIFEST_INVALID: return "Manifest di aggiornamento non valido";
                case ErrorClass.SHA_MISMATCH:     return "Verifica SHA-256 fallita";
                case ErrorClass.DOWNLOAD_BLOCKED: return "Download bloccato (antivirus / permessi)";
                default:                          return "Errore sconosciuto";
            }
        }

        /// <summary>
        /// Classifica un'eccezione WebException in una delle classi diagnostiche.
        /// Tollera HttpWebResponse null e Response null.
        /// </summary>
        public static ErrorClass ClassifyWebException(WebException wex)
        {
            // Transport statuses are checked before the response, so a timeout, DNS or TLS status
            // decides the class even if a response object is attached.
            if (wex == null) return ErrorClass.UNKNOWN;

            // Timeout espliciti (NetworkStream o pool request).
            if (wex.Status == WebExceptionStatus.Timeout) return ErrorClass.TIMEOUT;

            // DNS: NameResolutionFailure e' lo status canonico.
            if (wex.Status == WebExceptionStatus.NameResolutionFailure)
                return ErrorClass.DNS_FAIL;

            // TLS / certificato: TrustFailure (chain invalida, CA non fidata);
            // SecureChannelFailure (cifra non supportata dal server).
            if (wex.Status == WebExceptionStatus.TrustFailure
                || wex.Status == WebExceptionStatus.SecureChannelFailure)
                return ErrorClass.TLS_FAIL;

            // HTTP-level: StatusCode classes specifiche prima del generico.
            HttpWebResponse resp = wex.Response as HttpWebResponse;
            // Response is null for transport failures and may be a non-HTTP response type. In
            // either case only UNKNOWN can follow.
            if (resp != null)
            {
                int sc = (int)resp.StatusCode;
                if (sc == 429) return ErrorClass.HTTP_429;
                if (sc == 403) return ErrorClass.HTTP_403;
                if (sc == 404) return ErrorClass.HTTP_404;
                // Every 5xx code maps to HTTP_500. Other codes such as 400 or 401 fall through to
                // UNKNOWN.
                if (sc >= 500 && sc < 600) return ErrorClass.HTTP_500;
            }

            return ErrorClass.UNKNOWN;
        }

        /// <summary>
        /// CDN placeholder check: body ha segni distintivi del warm-up Aruba
        /// ("arubafont", "aruba-proxy") oppure e' una pagina HTML.
        /// Se uno qualunque compare nei primi 2 KB => CDN_PLACEHOLDER.
        /// </summary>
        public static bool IsCdnPlaceholder(string body)
        {
            if (string.IsNullOrEmpty(body)) return false;
            // Only the first 2048 characters are lowered and searched. For example, a 10
            // 000-character body whose first tag is at position 5 000 is not a placeholder.
            string low = body.Length > 2048 ? body.Substring(0, 2048) : body;
            low = low.ToLowerInvariant();
            if (low.IndexOf("arubafont", StringComparison.Ordinal) >= 0) return true;
            if (low.IndexOf("aruba-proxy", StringComparison.Ordinal) >= 0) return true;
            if (low.IndexOf("<!doctype html", StringComparison.Ordinal) >= 0) return true;
            // Any HTML start tag counts, not only the vendor markers, so an HTML error page from
            // any server gets the same result.
            if (low.IndexOf("<html", StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Validazione manifest.php response. Il manifest deve contenere
        /// `current_version`, `sha256` e `download_url`. Senza questi campi
        /// non c'è modo di aggiornare => MANIFEST_INVALID.
        /// Parsing semplice per non aggiungere dipendenze JSON parser:
        ///   il check verifica presenza delle chiavi top-level come stringhe
        ///   nel body.
        /// </summary>
        public static bool IsManifestValid(string body)
        {
            if (string.IsNullOrEmpty(body)) return false;
            // Only checks that the three quoted key names appear somewhere in the body,
            // case-sensitively. Their values, nesting level and overall JSON validity are not
            // examined.
            if (body.IndexOf("\"current_version\"", StringComparison.Ordinal) < 0) return false;
            // sha256 + download_url: entrambi devono essere presenti
            bool hasSha = body.IndexOf("\"sha256\"", StringComparison.Ordinal) >= 0;
            bool hasUrl = body.IndexOf("\"download_url\"", StringComparison.Ordinal) >= 0;
            if (!hasSha || !hasUrl) return false;
            return true;
        }

        /// <summary>
        /// Sanitize exception message: rimuove path locali, email, token-like
        /// stringhe >=24 char alfanumeriche. Truncate a 280 char per file log.
        /// PRIVACY: niente secret business-grade nel diag.jsonl.
        /// </summary>
        public static string SanitizeExceptionMessage(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";

            // Replacements run in this order: paths, emails, tokens, then truncation. The length
            // limit therefore applies to the redacted text. For example, C:\Users\x\a.txt failed
            // becomes <local_path> failed.
            string s = raw;

            // 1) Path locali Windows: C:\Users\..., D:\Projects\..., etc.
            s = Regex.Replace(s, @"[A-Za-z]:\\[\\\S]+", "<local_path>", RegexOptions.IgnoreCase);

            // 2) Email: user@example.com, foo.bar+tag@domain.tld
            s = Regex.Replace(s, @"[\w\.\-]+@[\w\.\-]+\.\w+", "<email>", RegexOptions.IgnoreCase);

            // 3) Token-like: stringhe >=24 char alfanumerici 'forti' (base64/hex).
            //    soglia abbassata da 32 a 24 char perche' hash e id
            //    piu' corti finivano in diag.jsonl.
            s = Regex.Replace(s, @"\b[A-Za-z0-9_\-]{24,}\b", "<token>");

            // 4) Truncate per evitare exception message gigantesche nel diag.jsonl
            const int MAX = 280;
            // The result can be 283 characters long: 280 kept plus three dots.
            if (s.Length > MAX) s = s.Substring(0, MAX) + "...";

            return s;
        }

        /// <summary>
        /// SHA1 dei primi 256 caratteri del body. Se Aruba serve placeholder, due
        /// retry hanno lo stesso hash => ne tracciamo la firma per diagnosi.
        /// Restituisce hash hex 8-char (lowercase) o string.Empty su errore.
        /// </summary>
        public static string ComputeBodyPrefixHash(string body)
        {
            // An empty body gives the same empty string as a hashing failure, so callers cannot
            // tell the two apart.
            if (string.IsNullOrEmpty(body)) return "";
            try
            {
                // The prefix is cut in UTF-16 characters before UTF-8 encoding, so 256 characters
                // can produce more than 256 bytes to hash.
                string prefix = body.Length > 256 ? body.Substring(0, 256) : body;
                using (System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(prefix);
                    byte[] hash = sha.ComputeHash(bytes);
                    StringBuilder sb = new StringBuilder(8);
                    // 4 byte = 8 hex char: sufficienti per distinguere le firme dei placeholder
                    for (int i = 0; i < 4 && i < hash.Length; i++)
                        sb.Append(hash[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Flat record of one failed check. ToContext and ToLogLine render its fields with nulls
        /// replaced by empty strings.
        /// </summary>
        public sealed class Diagnostic
        {
            public string CurrentVersion;
            public string TargetUrlVersionPhp;
            public string TargetUrlExe;
            public int HttpStatus;             // 0 = nessuna risposta HTTP
            public bool DnsOk;
            public bool TlsOk;
            public int TimeoutMs;
            public string ExceptionType;
            public string ExceptionMessageSanitized;
            public bool ProxyDetected;
            public string LastSuccessUtc;
            public string CdnBodyPrefixHash;
            public bool FallbackAttempted;
            public string FallbackResult;
            public ErrorClass Class;
            public string ClassHuman;

            /// <summary>
            /// Keys are fixed snake_case names, and Class is stored as its enum name, for example
            /// DNS_FAIL.
            /// </summary>
            public Dictionary<string, object> ToContext()
            {
                return new Dictionary<string, object>
                {
                    { "current_version",              CurrentVersion ?? "" },
                    { "target_url_version_php",       TargetUrlVersionPhp ?? "" },
                    { "target_url_exe",               TargetUrlExe ?? "" },
                    { "http_status",                  HttpStatus },
                    { "dns_ok",                       DnsOk },
                    { "tls_ok",                       TlsOk },
                    { "timeout_ms",                   TimeoutMs },
                    { "exception_type",               ExceptionType ?? "" },
                    { "exception_message_sanitized",  ExceptionMessageSanitized ?? "" },
                    { "proxy_detected",               ProxyDetected },
                    { "last_success_utc",             LastSuccessUtc ?? "" },
                    { "cdn_body_prefix_hash",         CdnBodyPrefixHash ?? "" },
                    { "fallback_attempted",           FallbackAttempted },
                    { "fallback_result",              FallbackResult ?? "" },
                    { "class",                        Class.ToString() },
                    { "class_human",                  ClassHuman ?? "" }
                };
            }

            /// <summary>
            /// Free-text fields that may contain spaces (class_human, ex_msg, fallback_result) are
            /// wrapped in quotes. Booleans print as True or False. TargetUrlExe appears only in
            /// ToContext.
            /// </summary>
            public string ToLogLine()
            {
                StringBuilder sb = new StringBuilder("OTA_DIAG");
                sb.Append(" class=").Append(Class);
                sb.Append(" class_human=\"").Append(ClassHuman ?? "").Append("\"");
                sb.Append(" current_version=").Append(CurrentVersion ?? "");
                sb.Append(" target=").Append(TargetUrlVersionPhp ?? "");
                sb.Append(" http=").Append(HttpStatus);
                sb.Append(" dns_ok=").Append(DnsOk);
                sb.Append(" tls_ok=").Append(TlsOk);
                sb.Append(" timeout_ms=").Append(TimeoutMs);
                sb.Append(" ex_type=").Append(ExceptionType ?? "");
                sb.Append(" ex_msg=\"").Append(ExceptionMessageSanitized ?? "").Append("\"");
                sb.Append(" proxy=").Append(ProxyDetected);
                sb.Append(" last_success=").Append(LastSuccessUtc ?? "");
                sb.Append(" cdn_body_hash=").Append(CdnBodyPrefixHash ?? "");
                sb.Append(" fallback_attempted=").Append(FallbackAttempted);
                sb.Append(" fallback_result=\"").Append(FallbackResult ?? "").Append("\"");
                return sb.ToString();
            }
        }

        // Lista manifest primario: unica fonte di verita'.
        public static readonly string[] ManifestEndpoints = new string[]
        {
            "https://www.galsatra.example/api/ota/manifest.php"
        };

        /// <summary>
        /// Mittente OTA fallback secondario; vuoto finche' non impostato
        /// tramite <see cref="OverrideSecondary"/>.
        /// </summary>
        private static string _secondaryUrl = "";
        /// <summary>
        /// Empty until OverrideSecondary accepts a URL. FormatUserFacingError treats an empty value
        /// as having no mirror.
        /// </summary>
        public static string ManualDownloadUrlSecondary { get { return _secondaryUrl; } }

        /// <summary>
        /// Allow-list compile-time degli host ammessi per il mirror secondario.
        /// </summary>
        public static readonly string[] PinnedMirrorHosts = new string[0];

        /// <summary>
        /// Requires an absolute https URL whose host equals one of PinnedMirrorHosts, ignoring
        /// case. Port and path are not checked here.
        /// </summary>
        public static bool IsPinnedMirror(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme != "https") return false;
            foreach (string h in PinnedMirrorHosts)
            {
                if (string.Equals(u.Host, h, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Override del secondario via remote config. Accetta solo un mirror PINNATO:
        ///  1. URL HTTPS (no http plaintext)
        ///  2. URL del dominio primario REJECTED (fallback DEVE essere out-of-domain),
        ///     salvo "galsatra-mirror"
        ///  3. URL deve finire con "/GalsaTra.exe"
        ///  4. Hostname deve essere in PinnedMirrorHosts
        /// Se rejected, _secondaryUrl resta invariato.
        /// </summary>
        public static bool OverrideSecondary(string newUrl)
        {
            // Every rejection returns false before _secondaryUrl is touched, so a rejected URL
            // never replaces an accepted one.
            if (string.IsNullOrWhiteSpace(newUrl)) return false;
            if (!newUrl.StartsWith("https://", StringComparison.Ordinal)) return false;
            // The domain and suffix checks use this lowercased copy, so an upper-case file name
            // also passes. The scheme check above runs on the original text and is case-sensitive.
            string low = newUrl.ToLowerInvariant();
            // Rifiuta il dominio primario per evitare loop: il fallback DEVE
            // essere INDIPENDENTE dal primario. Eccezione: `galsatra-mirror` per mirror canonico.
            if (low.Contains("galsatra.example") && !low.Contains("galsatra-mirror")) return false;
            // The suffix check needs the slash, so a URL whose file name merely ends in those
            // letters is rejected.
            if (!low.EndsWith("/galsatra.exe")) return false;
            // Pin hostname per ridurre attack surface supply chain.
            if (!IsPinnedMirror(newUrl)) return false;
            // Stored only after all four checks pass, keeping the caller's original casing.
            _secondaryUrl = newUrl;
            return true;
        }

        /// <summary>
        /// Decide se per una data ErrorClass vale la pena suggerire il mirror
        /// secondario.
        /// In linea: tutti gli errori NETWORK o SERVER lato primario => fallback OK.
        /// Esclusi: SHA_MISMATCH (file integrity violata, secondario non aiuta) e UNKNOWN.
        /// </summary>
        public static bool ShouldSuggestSecondary(ErrorClass cls)
        {
            // None also falls to the default and gets false.
            switch (cls)
            {
                case ErrorClass.DNS_FAIL:
                case ErrorClass.TLS_FAIL:
                case ErrorClass.HTTP_429:
                case ErrorClass.HTTP_403:
                case ErrorClass.HTTP_404:
                case ErrorClass.HTTP_500:
                case ErrorClass.TIMEOUT:
                case ErrorClass.CDN_PLACEHOLDER:
                case ErrorClass.MANIFEST_INVALID:
                case ErrorClass.DOWNLOAD_BLOCKED:
                    return true;
                case ErrorClass.SHA_MISMATCH:
                case ErrorClass.UNKNOWN:
                default:
                    return false;
            }
        }

        /// <summary>
        /// Messaggio user-facing sempre azionabile. Aggiunge sempre il fallback
        /// pubblico manuale dopo il messaggio specifico di errore.
        /// </summary>
        public static string FormatUserFacingError(Diagnostic d)
        {
            // A null diagnostic gets a short generic message without the download page.
            if (d == null) return "Errore di aggiornamento.";

            string headline;
            // UNKNOWN and None share the default headline.
            switch (d.Class)
            {
                case ErrorClass.DNS_FAIL:
                    headline = "Non riesco a risolvere l'indirizzo del server di aggiornamento.";
                    break;
                case ErrorClass.TLS_FAIL:
                    headline = "Connessione sicura al server di aggiornamento non riuscita.";
                    break;
                case ErrorClass.HTTP_429:
                    headline = "Il server di aggiornamento è temporaneamente saturo. Riprovo automaticamente.";
                    break;
                case ErrorClass.HTTP_403:
                    headline = "Il server di aggiornamento ha rifiutato la richiesta.";
                    break;
                case ErrorClass.HTTP_404:
                    headline = "Risorsa di aggiornamento non trovata sul server.";
                    break;
                case ErrorClass.HTTP_500:
                    headline = "Errore lato server di aggiornamento.";
                    break;
                case ErrorClass.TIMEOUT:
                    headline = "Connessione al server di aggiornamento scaduta.";
                    break;
                case ErrorClass.CDN_PLACEHOLDER:
                    headline = "Il server CDN ha restituito una pagina temporanea (warm-up). Riprovo automaticamente.";
                    break;
                case ErrorClass.MANIFEST_INVALID:
                    headline = "Il manifest di aggiornamento ricevuto non è valido.";
                    break;
                case ErrorClass.SHA_MISMATCH:
                    headline = "Verifica SHA-256 del download fallita. Aggiornamento bloccato per sicurezza.";
                    break;
                case ErrorClass.DOWNLOAD_BLOCKED:
                    headline = "Download bloccato (probabile antivirus o permessi).";
                    break;
                default:
                    headline = "Non riesco a contattare il server di aggiornamento.";
                    break;
            }

            // Ogni popup OTA suggerisce il pubblico manual fallback.
            string actionText = headline + "\n\nLa pagina Download dice se c'e' una versione da scaricare e, se c'e', ne mostra lo SHA-256:\n" + ManualDownloadUrlPrimary;
            // The primary page always follows the headline after a blank line. The mirror line is
            // added only for classes that ShouldSuggestSecondary accepts, and only once a
            // secondary URL is set, so a SHA_MISMATCH message never shows it.
            if (ShouldSuggestSecondary(d.Class) && !string.IsNullOrEmpty(ManualDownloadUrlSecondary))
            {
                actionText = actionText + "\nMirror secondario (non-Aruba): " + ManualDownloadUrlSecondary;
            }
            return actionText;
        }

        /// <summary>
        /// ClassifyWebException returns only TIMEOUT, DNS_FAIL, TLS_FAIL, the four HTTP classes and
        /// UNKNOWN. CDN_PLACEHOLDER, MANIFEST_INVALID, SHA_MISMATCH and DOWNLOAD_BLOCKED must be
        /// assigned by whoever fills a Diagnostic.
        /// </summary>
        public enum ErrorClass
        {
            None,
            DNS_FAIL,
            TLS_FAIL,
            HTTP_429,
            HTTP_403,
            HTTP_404,
            HTTP_500,
            TIMEOUT,
            CDN_PLACEHOLDER,
            MANIFEST_INVALID,
            SHA_MISMATCH,
            DOWNLOAD_BLOCKED,
            UNKNOWN
        }
    }
}

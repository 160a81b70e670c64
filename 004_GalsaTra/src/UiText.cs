/*
 * Holds every interface string in one static table keyed by string, where each entry is a two-slot
 * array with Italian at 0 and English at 1, filled by the static constructor before any member is
 * used. The first T(key) call loads the JSON language packs once and writes their values over the
 * built-ins, or adds keys the built-ins lack. Inside a Mac .app bundle the packs are read from the
 * bundle or straight from the embedded resources; elsewhere the embedded packs are first copied to
 * a languages folder beside the executable and then read back from disk. Lookups pick the slot
 * from LocaleDetector.Detect, fall back to the other language when that slot is empty, and fall
 * back to the key itself when the key is unknown. ReloadFromDisk repeats the load on top of the
 * current table, and FormatLastAdvancement builds a coarse age label from TickCount milliseconds.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /* Catalogo i18n IT/EN del prodotto.
     *
     * Le chiavi sono richiamate via T(key); il catalogo built-in puo' essere
     * sovrascritto dai language pack JSON (IT.json / EN.json).
     *
     * Stile chiavi: namespace.sub — es. "nav.projects", "modal.cancel".
     */
    public static class UiText
    {
        /* Catalogo: chiave → [IT, EN]
         * Indici: 0 = IT, 1 = EN. Anti-bug: nessun caso null
         * (fallback alla stessa chiave se entry assente). */
        private static readonly Dictionary<string, string[]> _catalog =
            new Dictionary<string, string[]>(StringComparer.Ordinal);

        /* I JSON delle lingue vengono letti una sola volta al primo T() e restano
         * nel catalogo. Per forzare il reload manuale (es. dopo OTA) usare
         * ReloadFromDisk(). */
        private static bool _jsonLoaded = false;
        /// <summary>
        /// The flag is set before loading, so a load that throws or finds nothing is not retried
        /// until ReloadFromDisk clears it. It also means a T call made during loading does not
        /// start a second load. A null exe directory becomes an empty string, which turns the
        /// languages folder into a relative path.
        /// </summary>
        public static void EnsureJsonLoaded()
        {
            if (_jsonLoaded) return;
            _jsonLoaded = true;
            try { LoadLanguagesFrom(AppRuntime.ExeDir ?? ""); }
            catch { }
        }

        /* Carica i file JSON lingue:
         *   bundle Mac: <bundle>/Contents/Resources/languages/ (o Contents/MacOS/languages/),
         *               con fallback al catalogo embedded
         *   altrove:    <exeDir>/languages/IT.json + EN.json, estratti dall'embedded
         *               se mancanti o diversi */
        public static void LoadLanguagesFrom(string exeDir)
        {
            try
            {
                // The bundle branch never writes files: each pack comes from the bundle when
                // present, else from the embedded resource. The desktop folder handling below is
                // skipped entirely.
                string bundle = MacBundleOf(exeDir);
                if (bundle != null)
                {
                    LoadBundleLanguage(bundle, "IT.json", "GalsaTra.languages.IT.json", LocaleDetector.LOCALE_IT);
                    LoadBundleLanguage(bundle, "EN.json", "GalsaTra.languages.EN.json", LocaleDetector.LOCALE_EN);
                    return;
                }
                string langDir = System.IO.Path.Combine(exeDir ?? "", "languages");
                // A failure to create the folder is ignored; the extraction and reads below then
                // fail quietly and the built-in strings stay in force.
                try { if (!System.IO.Directory.Exists(langDir)) System.IO.Directory.CreateDirectory(langDir); }
                catch { }
                // Extraction runs before the reads so the files read back match the embedded
                // packs. A pack edited on disk is rewritten from the embedded copy on every load
                // whenever its bytes differ.
                ExtractEmbeddedIfMissing("GalsaTra.languages.IT.json", System.IO.Path.Combine(langDir, "IT.json"));
                ExtractEmbeddedIfMissing("GalsaTra.languages.EN.json", System.IO.Path.Combine(langDir, "EN.json"));
                // A missing or unreadable file is skipped, leaving that language's built-in
                // strings unchanged.
                LoadOverridesFromFile(System.IO.Path.Combine(langDir, "IT.json"), LocaleDetector.LOCALE_IT);
                LoadOverridesFromFile(System.IO.Path.Combine(langDir, "EN.json"), LocaleDetector.LOCALE_EN);
            }
            catch { }
        }

        /// <summary>
        /// Returns the bundle root for an executable directory ending in Contents/MacOS inside a
        /// .app folder, else null. Example: "/opt/Tool.app/Contents/MacOS/" loses its trailing
        /// slash, matches the suffix, leaves "/opt/Tool.app", and its last segment "Tool.app"
        /// passes the name test, so that prefix is returned.
        /// </summary>
        public static string MacBundleOf(string exeDir)
        {
            /* path Mac in formato forward slash e terminante con .../Contents/MacOS.
               Niente backslash: un path Windows non e' mai un bundle Mac. */
            if (string.IsNullOrEmpty(exeDir) || exeDir.IndexOf('\\') >= 0) return null;
            string t = exeDir;
            while (t.Length > 1 && t[t.Length - 1] == '/') t = t.Substring(0, t.Length - 1);
            const string suffix = "/Contents/MacOS";
            if (!t.EndsWith(suffix, StringComparison.Ordinal)) return null;
            string bundle = t.Substring(0, t.Length - suffix.Length);
            string name = bundle.Substring(bundle.LastIndexOf('/') + 1);
            // A last segment of exactly ".app" (length 4) is rejected. The extension check ignores
            // case, so "Tool.APP" passes.
            if (name.Length <= 4 || !name.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return null;
            return bundle;
        }

        /// <summary>
        /// Returns the first existing candidate, checking Resources before MacOS, or null. The
        /// exists delegate lets callers probe paths without touching the disk; null means
        /// File.Exists, and a probe that throws counts as absent.
        /// </summary>
        public static string BundleLanguageFile(string bundle, string file, Func<string, bool> exists)
        {
            /* Path: <bundle>/Contents/Resources/languages/<file>, con
               retrocompatibilita' in Contents/MacOS/languages/<file>. */
            if (string.IsNullOrEmpty(bundle) || string.IsNullOrEmpty(file)) return null;
            if (exists == null) exists = System.IO.File.Exists;
            string[] base1 = new string[] { "/Contents/Resources/languages/", "/Contents/MacOS/languages/" };
            foreach (string b in base1)
            {
                string cand = bundle + b + file;
                try { if (exists(cand)) return cand; } catch { }
            }
            return null;
        }

        private static void LoadBundleLanguage(string bundle, string file, string resourceName, string locale)
        {
            // A pack found in the bundle wins outright. The embedded resource is used only when
            // neither candidate path exists, and if it is missing too, the built-ins stay.
            string p = BundleLanguageFile(bundle, file, null);
            if (p != null) { LoadOverridesFromFile(p, locale); return; }
            /* Fallback: catalogo embedded come risorsa, il bundle non ha il JSON. */
            byte[] res = EmbeddedBytes(resourceName);
            // A leading byte-order mark decodes to a character that ParseFlatJson skips while
            // scanning for the opening brace.
            if (res != null) LoadOverridesFromJson(System.Text.Encoding.UTF8.GetString(res), locale);
        }

        /// <summary>
        /// Returns the whole resource as bytes, or null when the resource name is unknown or
        /// reading throws.
        /// </summary>
        private static byte[] EmbeddedBytes(string resourceName)
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (var s = asm.GetManifestResourceStream(resourceName))
                {
                    if (s == null) return null;
                    using (var ms = new System.IO.MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Copies the embedded resource to targetPath unless the file already holds identical
        /// bytes. A missing resource means nothing is written. A read error on the existing file
        /// falls through to an overwrite attempt.
        /// </summary>
        private static void ExtractEmbeddedIfMissing(string resourceName, string targetPath)
        {
            if (string.IsNullOrEmpty(resourceName) || string.IsNullOrEmpty(targetPath)) return;
            try
            {
                byte[] payload = null;
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (var s = asm.GetManifestResourceStream(resourceName))
                {
                    if (s == null) return;
                    using (var ms = new System.IO.MemoryStream())
                    {
                        s.CopyTo(ms);
                        payload = ms.ToArray();
                    }
                }
                /* scrivi sempre l'embedded se diverso dal file corrente. */
                if (System.IO.File.Exists(targetPath))
                {
                    try
                    {
                        var existing = System.IO.File.ReadAllBytes(targetPath);
                        if (_BytesEqual(existing, payload)) return; /* identici, skip */
                    }
                    catch { }
                }
                // Any write error is swallowed by the outer catch, and the loader then reads
                // whatever file, if any, is on disk.
                System.IO.File.WriteAllBytes(targetPath, payload);
            }
            catch { /* best effort: il caller usa il fallback built-in se le risorse mancano */ }
        }

        /// <summary>
        /// Null on either side counts as different, so ExtractEmbeddedIfMissing writes rather than
        /// skips.
        /// </summary>
        private static bool _BytesEqual(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /* ReloadFromDisk pubblico chiamato dopo OTA per forzare il catalogo a
         * ricaricare i JSON aggiornati. Idempotente. */
        public static void ReloadFromDisk()
        {
            // Clearing the flag makes EnsureJsonLoaded run again. The packs are laid over the
            // current catalog without restoring the built-ins, so a key dropped from a pack keeps
            // its previously loaded text.
            _jsonLoaded = false;
            EnsureJsonLoaded();
        }

        /// <summary>
        /// The text is read as UTF-8; a missing or unreadable file leaves the catalog unchanged.
        /// </summary>
        private static void LoadOverridesFromFile(string path, string locale)
        {
            if (!System.IO.File.Exists(path)) return;
            string json;
            try { json = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8); }
            catch { return; }
            LoadOverridesFromJson(json, locale);
        }

        private static void LoadOverridesFromJson(string json, string locale)
        {
            /* Parse JSON minimal: estrai coppie "key":"val" (JSON flat dei language pack). */
            try
            {
                var dict = ParseFlatJson(json);
                if (dict == null) return;
                // Any locale other than "it" writes the English slot.
                int slot = (locale == LocaleDetector.LOCALE_IT) ? 0 : 1;
                foreach (var kv in dict)
                {
                    string[] vals;
                    if (_catalog.TryGetValue(kv.Key, out vals))
                    {
                        // Values from ParseFlatJson are never null, so an empty string in a pack
                        // does replace the entry. T then falls back to the other language for that
                        // key.
                        vals[slot] = kv.Value ?? vals[slot];
                    }
                    else
                    {
                        /* Nuova chiave dal JSON non ancora in embedded: aggiungi */
                        string[] newVals = new string[] { kv.Key, kv.Key };
                        // A key unknown to the built-ins gets the key text in the other slot. For
                        // example, {"x.y":"Ciao"} from IT.json yields ["Ciao", "x.y"] until
                        // EN.json supplies its own value.
                        newVals[slot] = kv.Value ?? kv.Key;
                        _catalog[kv.Key] = newVals;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Scanner for a flat object of string pairs. It skips to the first '{', then repeatedly
        /// reads a quoted key, skips colons and blanks, and stores the value only when it is a
        /// quoted string. Null is returned for empty input or when no brace is found, and duplicate
        /// keys keep the last value.
        /// </summary>
        private static Dictionary<string, string> ParseFlatJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            int i = 0; int n = json.Length;
            /* Salta { */
            while (i < n && json[i] != '{') i++;
            if (i >= n) return null;
            i++;
            while (i < n)
            {
                /* Salta whitespace e virgole */
                while (i < n && (json[i] == ' ' || json[i] == '\t' || json[i] == '\r' || json[i] == '\n' || json[i] == ',')) i++;
                // The first '}' met where a key could start ends the parse, so anything after it
                // is ignored, including content after a nested object's closing brace.
                if (i >= n || json[i] == '}') break;
                // Characters outside quotes, such as the digits of a numeric value, are stepped
                // over one at a time, so non-string values produce no entry.
                if (json[i] != '"') { i++; continue; }
                /* Parse key */
                i++;
                var key = new System.Text.StringBuilder();
                while (i < n && json[i] != '"')
                {
                    // In keys a backslash just takes the next character literally, without
                    // translating \n or \t.
                    if (json[i] == '\\' && i + 1 < n) { key.Append(json[i + 1]); i += 2; }
                    else { key.Append(json[i]); i++; }
                }
                // An unterminated key ends the parse; pairs already read are kept.
                if (i >= n) break;
                i++;
                /* Skip : whitespace */
                while (i < n && (json[i] == ':' || json[i] == ' ' || json[i] == '\t')) i++;
                /* Parse value */
                if (i < n && json[i] == '"')
                {
                    i++;
                    var val = new System.Text.StringBuilder();
                    while (i < n && json[i] != '"')
                    {
                        if (json[i] == '\\' && i + 1 < n)
                        {
                            char e = json[i + 1];
                            if (e == 'n') val.Append('\n');
                            else if (e == 'r') val.Append('\r');
                            else if (e == 't') val.Append('\t');
                            else if (e == '"') val.Append('"');
                            else if (e == '\\') val.Append('\\');
                            else if (e == '/') val.Append('/');
                            else val.Append(e);
                            i += 2;
                        }
                        else { val.Append(json[i]); i++; }
                    }
                    // Skips the closing quote. An unterminated value still stores what was read up
                    // to the end of the text.
                    if (i < n) i++;
                    result[key.ToString()] = val.ToString();
                }
            }
            return result;
        }

        /// <summary>
        /// Runs once before the first access to any UiText member, so the built-in entries are
        /// always in place before EnsureJsonLoaded lays the packs over them. Add assigns by key, so
        /// a repeated key would replace the earlier entry.
        /// </summary>
        static UiText()
        {
            /* ----- account.*, modal.*, common.* ----- */
            Add("account.current_session", "Sessione corrente", "Current session");
            Add("account.disconnect", "Disconnetti", "Disconnect");
            Add("account.support_id", "ID supporto", "Support ID");
            Add("account.report_bug", "Report a bug", "Report a bug");
            Add("account.other_sessions", "Altre sessioni attive", "Other active sessions");
            Add("account.online_dot", "Online", "Online");
            Add("account.offline_dot", "Offline", "Offline");
            Add("account.last_seen", "Ultimo accesso", "Last seen");
            Add("account.app_version", "Versione app", "App version");
            Add("account.delete_title", "Rimuovi account", "Delete account");
            Add("account.delete_subtitle", "Tutti i dati personali e le configurazioni esistenti verranno eliminate.",
                                            "All personal data and existing configurations will be removed.");
            Add("account.delete_button", "Elimina account", "Delete account");
            Add("account.profile_subtitle", "Il tuo profilo e le impostazioni GalsaTra.",
                                            "Your profile and GalsaTra settings.");
            Add("account.title", "Account", "Account");
            Add("account.session_revoked_msg", "Account eliminato. Questa sessione e' stata disconnessa.",
                                                "Account deleted. This session has been disconnected.");
            Add("account.logout", "Logout", "Logout");
            Add("account.actions_title", "Account", "Account");
            Add("account.actions_subtitle", "Gestisci la tua sessione corrente o elimina definitivamente l'account.",
                                             "Manage your current session or permanently delete your account.");
            Add("account.logout_confirm_title", "Logout", "Logout");
            Add("account.logout_confirm_body",
                "Vuoi disconnetterti da GalsaTra su questo PC? I tuoi progetti, le conversazioni e l'attività restano online nel tuo account. Su questo PC le sessioni aperte degli agenti AI si chiudono (revocate), gli agenti perdono l'accesso finché non rientri e le cartelle delle loro sessioni si cancellano. Qui restano solo le impostazioni e la diagnostica di GalsaTra, l'elenco dei tuoi progetti, la registrazione di GalsaTra nei tuoi client AI (Claude, Codex) e gli eventuali file che un agente ha lasciato nella cartella di scambio (agent_io).",
                "Do you want to logout from GalsaTra on this PC? Your projects, conversations and activity stay online in your account. On this PC the open sessions of the AI agents are closed (revoked), the agents lose access until you sign in again, and their session folders are deleted. What stays here is only GalsaTra's settings and diagnostics, the list of your projects, GalsaTra's registration in your AI clients (Claude, Codex), and any file an agent left in the exchange folder (agent_io).");
            Add("account.delete_confirm_title", "Eliminare l'account?", "Delete account?");
            Add("account.delete_confirm_body", "Tutti i tuoi dati personali e configurazioni verranno eliminati definitivamente. Questa operazione NON è reversibile.",
                                                "All your personal data and configurations will be permanently deleted. This operation is NOT reversible.");
            Add("modal.cancel", "Annulla", "Cancel");
            Add("modal.ok", "OK", "OK");
            Add("session.same_account_banner", "Stesso account attivo su piu' postazioni. GalsaTra registra l'attivita' di tutte su un'unica timeline.",
                                                "Same account is active on multiple workstations. GalsaTra records activity from all of them on one timeline.");
            Add("common.cancel", "Annulla", "Cancel");
            Add("common.confirm", "Conferma", "Confirm");
            Add("common.delete", "Elimina", "Delete");
            Add("common.save", "Salva", "Save");
            Add("common.close", "Close", "Close");
            Add("common.error", "Errore", "Error");
            Add("common.ok", "OK", "OK");
            Add("common.unknown", "Sconosciuto", "Unknown");

            Add("nav.projects", "Progetti", "Projects");
            Add("nav.new_project", "Nuovo progetto", "New project");
            Add("nav.account", "Account", "Account");
            Add("nav.report", "Report", "Report");
            Add("nav.help", "Aiuto e segnalazioni", "Help & feedback");
            Add("nav.collapse", "Riduci", "Collapse");
            Add("nav.expand", "Espandi la barra", "Expand sidebar");
            Add("nav.collapse_tip", "Riduci la barra", "Collapse sidebar");
            Add("nav.update_available", "aggiornamento disponibile", "update available");
            Add("nav.update", "Aggiornamento", "Update");
            Add("nav.updates", "Aggiornamenti", "Updates");
            Add("nav.timeline", "Activity", "Activity");

            Add("timeline.my_pc", "Mio PC", "This PC");
            Add("timeline.peer", "Collega", "Peer");
            Add("timeline.external", "Esterno", "External");
            Add("timeline.anonymous", "Anonimo", "Anonymous");
            Add("timeline.detected", "Rilevato", "Detected");
            Add("timeline.queued", "In coda", "Queued");
            Add("timeline.uploading", "Caricamento", "Uploading");
            Add("timeline.uploaded", "Caricato", "Uploaded");
            Add("timeline.verified", "Verificato", "Verified");
            Add("timeline.conflict", "Conflitto", "Conflict");
            Add("timeline.failed", "Errore", "Failed");
            Add("timeline.blocked", "Bloccato", "Blocked");

            /* ----- project.* (progetti) ----- */
            Add("project.title", "Progetti", "Projects");
            Add("project.new", "Nuovo progetto", "New project");
            Add("project.edit", "Modifica progetto", "Edit project");
            Add("project.delete", "Elimina progetto", "Delete project");
            Add("project.name", "Nome progetto", "Project name");
            Add("project.host", "Server", "Server");
            Add("project.port", "Porta", "Port");
            Add("project.user", "Utente", "User");
            Add("project.password", "Password", "Password");
            Add("project.local_folder", "Cartella locale", "Local folder");
            Add("project.remote_root", "Cartella remota", "Remote folder");
            Add("project.test_connection", "Verifica connessione", "Test connection");
            Add("project.save", "Salva progetto", "Save project");
            Add("project.update", "Aggiorna progetto", "Update project");
            Add("project.back", "Torna ai progetti", "Back to projects");
            Add("project.refresh_now", "Controlla adesso", "Check now");
            Add("project.restore_deleted", "Ripristina eliminati", "Restore deleted");

            /* ----- sync.* (stati sincronizzazione) ----- */
            Add("sync.in_progress", "Sincronizzazione in corso...", "Sync in progress...");
            Add("sync.complete", "Sincronizzazione completata", "Sync complete");
            Add("sync.idle", "In attesa", "Idle");
            Add("sync.paused", "In pausa", "Paused");
            Add("sync.error", "Errore di sincronizzazione", "Sync error");
            Add("sync.attention_required", "Serve decisione utente", "User decision required");

            /* ----- error.* (errori) ----- */
            Add("error.connection_failed", "Connessione fallita", "Connection failed");
            Add("error.invalid_credentials", "Credenziali non valide", "Invalid credentials");
            Add("error.timeout", "Timeout della richiesta", "Request timeout");
            Add("error.network", "Errore di rete", "Network error");
            Add("error.disk_full", "Spazio insufficiente sul disco", "Insufficient disk space");
            Add("error.permission_denied", "Permesso negato", "Permission denied");
            Add("error.unknown", "Errore sconosciuto", "Unknown error");
            Add("error.try_again", "Riprova", "Try again");

            /* ----- ota.* (aggiornamenti) ----- */
            Add("ota.update_available", "Aggiornamento disponibile", "Update available");
            Add("ota.installing", "Installazione in corso...", "Installing...");
            Add("ota.installed", "Aggiornamento installato", "Update installed");
            Add("ota.failed", "Aggiornamento fallito", "Update failed");
            Add("ota.restart_required", "Riavvio richiesto", "Restart required");
            Add("ota.checking", "Verifica aggiornamenti...", "Checking for updates...");
            Add("ota.up_to_date", "GalsaTra e' aggiornato", "GalsaTra is up to date");

            /* ----- update.page_* (Updates page) ----- */
            Add("update.page_title", "Aggiornamenti", "Updates");
            Add("update.page_subtitle", "Controlla e installa l'ultima versione disponibile.",
                "Check and install the latest version available.");
            Add("update.server_saturated_title",
                "Server aggiornamenti temporaneamente non disponibile",
                "Update server temporarily unavailable");
            Add("update.server_saturated_body",
                "Il server principale e' temporaneamente saturo. GalsaTra non puo' scaricare l'aggiornamento da questo canale.\n\nPuoi installare il pacchetto offline oppure scaricare dal mirror alternativo.\nServer principale verra' ritentato automaticamente dopo qualche minuto.",
                "The primary server is temporarily saturated. GalsaTra cannot download the update from this channel.\n\nYou can install the offline package or download from the alternate mirror.\nThe primary server will be retried automatically in a few minutes.");
            Add("update.server_unreachable_title",
                "Impossibile contattare il server di aggiornamento",
                "Cannot reach the update server");
            Add("update.install_offline", "Installa pacchetto offline", "Install offline package");
            Add("update.copy_diagnostic", "Copia diagnostica", "Copy diagnostic");
            Add("update.retry_later", "Riprova piu' tardi", "Try again later");
            Add("update.close", "Close", "Close");
            Add("update.check_again", "Controlla di nuovo", "Check again");

            /* ----- wizard.* (titoli e pulsanti wizard) ----- */
            Add("wizard.header_new", "Nuovo progetto", "New project");
            Add("wizard.header_edit", "Scheda progetto", "Project details");
            Add("wizard.header_invite_accepted", "Invito accettato", "Invite accepted");
            Add("wizard.flow_existing_header", "Osserva questo progetto", "Observe this project");
            Add("wizard.flow_new_header", "Osserva questo progetto", "Observe this project");
            Add("wizard.save_project", "Salva progetto", "Save project");
            Add("wizard.update_project", "Aggiorna progetto", "Update project");

            /* ----- login.* (schermata login) ----- */
            Add("login.title", "Accesso", "Sign in");
            Add("login.email", "Indirizzo email", "Email address");
            Add("login.send_code", "Invia codice", "Send code");
            Add("login.otp_label", "Codice di verifica", "Verification code");
            Add("login.verify", "Verifica", "Verify");
            Add("login.remember_me", "Ricordami su questo PC", "Remember me on this PC");
            Add("login.forgot", "Codice non ricevuto?", "Code not received?");

            /* ----- bug.* (bug reporter) ----- */
            Add("bug.title", "Segnala un problema", "Report a problem");
            Add("bug.description", "Descrizione del problema", "Problem description");
            Add("bug.send", "Invia segnalazione", "Send report");
            Add("bug.sent_ok", "Segnalazione inviata. Grazie!", "Report sent. Thank you!");
            Add("bug.send_failed", "Invio fallito. Riprova piu' tardi.", "Send failed. Please try again later.");

            /* ----- dialog.* (modali di conferma) ----- */
            Add("dialog.confirm_title", "Conferma", "Confirm");
            Add("dialog.warning_title", "Avviso", "Warning");
            Add("dialog.error_title", "Errore", "Error");
            Add("dialog.success_title", "Operazione riuscita", "Success");
            Add("dialog.cancel_changes", "Annulla modifiche", "Cancel changes");
            Add("dialog.discard_changes_q", "Vuoi annullare le modifiche non salvate?", "Discard unsaved changes?");
            Add("dialog.delete_q", "Sei sicuro di voler eliminare?", "Are you sure you want to delete?");
            Add("dialog.delete_irreversible", "Questa operazione non e' reversibile.", "This action cannot be undone.");

            /* ----- conflict.* (modal conflitti) ----- */
            Add("conflict.title", "Conflitto rilevato", "Conflict detected");
            Add("conflict.description", "Una versione piu' recente esiste sul server.", "A newer version exists on the server.");
            Add("conflict.keep_local", "Tieni la mia versione", "Keep mine");
            Add("conflict.keep_remote", "Tieni la versione del server", "Keep server version");
            Add("conflict.open_folder", "Apri cartella conflitto", "Open conflict folder");
            Add("conflict.defer", "Decidi piu' tardi", "Decide later");
            Add("conflict.review_required", "Revisione richiesta", "Review required");
            Add("conflict.staged", "Differenza registrata", "Difference recorded");
            Add("ai_merge.request", "Richiedi proposta merge", "Request merge proposal");
            Add("ai_merge.disabled", "Merge AI non disponibile", "AI merge unavailable");
            Add("ai_merge.secret_blocked", "File contiene possibili segreti, merge bloccato", "File contains possible secrets, merge blocked");

            /* ----- session.* (modal sessioni sullo stesso account) ----- */
            Add("session.peer_online", "Online", "Online");
            Add("session.peer_offline", "Offline", "Offline");
            Add("session.last_seen_now", "ora", "now");
            Add("session.no_peers", "Nessuna", "None");

            /* ----- warning.* ----- */
            Add("warning.unsaved_changes", "Hai modifiche non salvate", "You have unsaved changes");
            Add("warning.connection_lost", "Connessione persa", "Connection lost");
            Add("warning.connection_restored", "Connessione ripristinata", "Connection restored");
            Add("warning.session_expiring", "La sessione sta per scadere", "Session expiring soon");
            Add("account.phone", "Telefono", "Phone");

            /* ----- report.* (Segnalazione: feedback + screenshot) ----- */
            Add("report.title", "Segnalazione", "Report");
            Add("report.subtitle",
                "Racconta cosa e' successo in GalsaTra, o cosa cambieresti. Puoi allegare fino a 5 schermate.",
                "Tell us what happened in GalsaTra, or what you would change. You can attach up to 5 screenshots.");
            Add("report.description_label", "Descrizione", "Description");
            Add("report.attachments_label", "Schermate (facoltative)", "Screenshots (optional)");
            Add("report.drop_hint",
                "Trascina qui le schermate (PNG, JPG, GIF)\noppure clicca per sceglierle",
                "Drag screenshots here (PNG, JPG, GIF)\nor click to choose them");
            Add("report.upload_button", "Scegli le schermate", "Choose screenshots");
            Add("report.send_button", "Invia la segnalazione", "Send report");

            /* Indicatore "Ultimo avanzamento X giorni fa" in dashboard */
            Add("project.last_advancement_prefix", "Ultimo avanzamento", "Last advancement");
            Add("project.last_advancement_now", "ora", "now");
            // The {0} placeholders receive the count from FormatLastAdvancement through
            // string.Format. A pack value without {0} drops the number, and an unmatched brace in
            // a pack value makes string.Format throw.
            Add("project.last_advancement_seconds", "{0}s fa", "{0}s ago");
            Add("project.last_advancement_minutes", "{0}m fa", "{0}m ago");
            Add("project.last_advancement_hours", "{0}h fa", "{0}h ago");
            Add("project.last_advancement_days", "{0}g fa", "{0}d ago");
            Add("project.last_advancement_none", "Nessun avanzamento recente", "No recent advancement");
        }

        /* Helper formatta "Ultimo avanzamento X giorni fa" da un tick assoluto:
         * se lastSyncTick non valido o assente, restituisce "" (nessun indicatore). */
        public static string FormatLastAdvancement(long lastSyncTick)
        {
            // Zero or negative ticks mean no recorded activity and give an empty label.
            if (lastSyncTick <= 0) return "";
            string prefix = T("project.last_advancement_prefix");
            // Both values are TickCount milliseconds, and a negative age is clamped to zero so it
            // reads as "now". Example: lastSyncTick 1000 with TickCount 186000 gives 185000 ms,
            // 185 s, then 3 min, so the English text is "Last advancement: 3m ago".
            long ageMs = Environment.TickCount - lastSyncTick;
            if (ageMs < 0) ageMs = 0;
            long sec = ageMs / 1000;
            if (sec < 5) return prefix + ": " + T("project.last_advancement_now");
            if (sec < 60) return prefix + ": " + string.Format(T("project.last_advancement_seconds"), sec);
            // Each unit is floored: 119 s gives 1m, 1439 min gives 23h, and 47 h gives 1d.
            long min = sec / 60;
            if (min < 60) return prefix + ": " + string.Format(T("project.last_advancement_minutes"), min);
            long h = min / 60;
            if (h < 24) return prefix + ": " + string.Format(T("project.last_advancement_hours"), h);
            long d = h / 24;
            return prefix + ": " + string.Format(T("project.last_advancement_days"), d);
        }

        /// <summary>
        /// Null texts are stored as empty strings, so catalog entries never hold null elements.
        /// </summary>
        private static void Add(string key, string it, string en)
        {
            _catalog[key] = new[] { it ?? "", en ?? "" };
        }

        /* T(key): ritorna la stringa nella lingua corrente.
         * Se la chiave non esiste, ritorna la chiave stessa. */
        public static string T(string key)
        {
            // An empty or null key returns an empty string without loading packs.
            if (string.IsNullOrEmpty(key)) return "";
            // Loading happens here, after the static constructor has run, so pack values already
            // override the built-ins at the first lookup.
            EnsureJsonLoaded();
            string locale = LocaleDetector.Detect();
            string[] entry;
            if (!_catalog.TryGetValue(key, out entry) || entry == null) return key;
            int idx = (locale == LocaleDetector.LOCALE_IT) ? 0 : 1;
            string val = entry[idx];
            if (string.IsNullOrEmpty(val))
            {
                // An empty slot borrows the other language. If both are empty the result is the
                // empty string, not the key, because only null falls through to the key.
                val = (idx == 0) ? entry[1] : entry[0];
            }
            return val ?? key;
        }

        /* T(key, locale): forza lingua specifica. */
        public static string T(string key, string locale)
        {
            // Unlike T(key), this overload never triggers pack loading, so before the first T(key)
            // or ReloadFromDisk it returns built-in text. Any locale but "it", including null,
            // reads English.
            if (string.IsNullOrEmpty(key)) return "";
            string[] entry;
            if (!_catalog.TryGetValue(key, out entry) || entry == null) return key;
            int idx = (locale == LocaleDetector.LOCALE_IT) ? 0 : 1;
            string val = entry[idx];
            if (string.IsNullOrEmpty(val))
            {
                val = (idx == 0) ? entry[1] : entry[0];
            }
            return val ?? key;
        }

        /* Helpers per test che enumerano il catalogo. */
        public static IEnumerable<string> AllKeys() { return _catalog.Keys; }

        /// <summary>
        /// An entry without exactly two slots is reported by its bare key. Otherwise each empty
        /// slot adds a marked key; for example, an entry with no Italian text reports
        /// "x:missing_it".
        /// </summary>
        public static List<string> FindIncompleteKeys()
        {
            var missing = new List<string>();
            foreach (var kv in _catalog)
            {
                if (kv.Value == null || kv.Value.Length != 2)
                {
                    missing.Add(kv.Key);
                    continue;
                }
                if (string.IsNullOrEmpty(kv.Value[0]))
                    missing.Add(kv.Key + ":missing_it");
                if (string.IsNullOrEmpty(kv.Value[1]))
                    missing.Add(kv.Key + ":missing_en");
            }
            return missing;
        }

        /// <summary>
        /// Counts the built-in keys plus any new keys added by packs.
        /// </summary>
        public static int CatalogSize { get { return _catalog.Count; } }
    }
}

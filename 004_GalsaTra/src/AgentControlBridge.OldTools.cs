/*
 * Detects AI tool-worker conversations that call this bridge with an older tool build than the
 * installed assembly, and turns them into advice text and JSON fragments for the worker's replies.
 * It also builds reply fragments for long-wait keep-alive answers, for transfer files carried over
 * from an earlier session, and for denied entries added to a results array. The static
 * dictionaries are shared state, each locked on its own instance; the lock on _oldTools also
 * guards _portPid. NoteOldToolsRequest records a caller on each request, OldToolsConversations
 * prunes the records and returns the live callers, and OldToolsLine formats that list. The JSON
 * helpers work by searching the raw text, not by parsing it, and they extend an object by cutting
 * off its final brace or by returning a fragment that begins with a comma.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    /// <summary>
    /// Local control endpoint for the standalone Agent MCP worker.
    /// </summary>
    static partial class AgentControlBridge
    {
        static string _controlToken = "";
        static DateTime _startedUtc = DateTime.MinValue;
        /// <summary>
        /// One proxy per grant id, compared by ordinal key; StopProxyParked removes a proxy while
        /// holding the lock and stops it after releasing the lock.
        /// </summary>
        static readonly Dictionary<string, AgentFtpProxy> _proxies = new Dictionary<string, AgentFtpProxy>(StringComparer.Ordinal);
        static readonly Dictionary<string, int> _hbClose = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly Dictionary<string, KeyValuePair<string, DateTime>> _srvCheck =
            new Dictionary<string, KeyValuePair<string, DateTime>>(StringComparer.Ordinal);
        static readonly object _wakeLock = new object();
        static readonly Action<DateTime> _onResumed = new Action<DateTime>(OnResumed);
        /// <summary>
        /// Comparison ignores case, and the set holds accented and unaccented spellings side by
        /// side (perché, perche, perchè), so a word matches whether or not it is typed with the
        /// accent.
        /// </summary>
        static readonly HashSet<string> _itWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "il", "lo", "gli", "della", "dello", "delle", "degli", "dei", "nella", "nello", "negli", "sulla", "sullo",
            "dalla", "dallo", "perché", "perche", "perchè", "questo", "questa", "queste", "questi", "sono", "anche",
            "più", "piu", "già", "gia", "senza", "molto", "aggiungi", "aggiungere", "aggiunto", "aggiungo", "correggi",
            "correggere", "correzione", "corretto", "modifica", "modificare", "modifiche", "modificato", "sistemare",
            "sistemato", "migliorare", "migliorato", "rendere", "creare", "creato", "cancellare", "eliminare", "spostare",
            "caricare", "scaricare", "pagina", "pagine", "sito", "nuovo", "nuova", "nuove", "tutti", "tutte", "viene",
            "essere", "schermata", "pulsante", "bottone", "modulo", "carrello", "ordine", "prodotto", "prodotti",
            "utente", "accesso", "grazie", "adesso", "oppure", "quando", "funziona", "che", "una", "col", "prezzo",
            "prezzi", "sconto", "sconti", "risparmio", "cronologia", "variazioni", "variazione", "storico", "soglia",
            "ricerca", "errore", "errori", "campo", "campi", "cattura", "consolidato", "esteso", "insieme", "tramite",
            "mancante"
        };

        internal static readonly string[] LiveInvalidatingTypes = new string[] {
            "SOURCE_UPDATED", "OUT_OF_BAND_DRIFT", "FILE_CHANGED_ON_YOUR_PATHS"
        };
        /// <summary>
        /// OUT_OF_BAND_DRIFT is in this list and also in LiveInvalidatingTypes.
        /// </summary>
        internal static readonly string[] WriteSafetyCodes = new string[] {
            "BASELINE_REQUIRED", "STALE_CONTEXT", "OUT_OF_BAND_DRIFT", "WRITE_IN_PROGRESS", "LIVE_STATE_UNKNOWN",
            "CHANGED_UNDER_YOU", "PATH_HELD", "PENDING_DEPLOY", "NOTES_TOUCH_YOUR_CHANGE"
        };
        /// <summary>
        /// A complete reply object kept as one literal so it can be returned unchanged; transient
        /// true with retry_after_seconds 5 tells the caller to try again rather than give up.
        /// </summary>
        static readonly string MEMBERSHIP_UNAVAILABLE_JSON =
            "{\"ok\":false,\"error\":\"MEMBERSHIP_UNAVAILABLE\",\"transient\":true,\"retry_after_seconds\":5," +
            "\"reason\":\"GalsaTra could not read your project memberships from the control plane right now, so it " +
            "cannot tell which projects you can open. Nothing was done. Retry shortly.\"}";

        static readonly Dictionary<string, DateTime> _adoptNeg = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        static readonly Dictionary<string, OpenKey> _openKeys = new Dictionary<string, OpenKey>(StringComparer.Ordinal);
        internal static bool OfflineForTest = false;
        /// <summary>
        /// Extensions are stored without a leading dot.
        /// </summary>
        internal static readonly string[] AttachmentRefusedExt = new string[] {
            "exe", "dll", "com", "bat", "cmd", "msi", "scr", "ps1", "psm1", "vbs", "vbe", "js", "jse", "wsf", "wsh",
            "hta", "jar", "sh", "php", "php3", "php4", "php5", "phtml", "phar", "asp", "aspx", "ashx", "asmx", "cer",
            "cgi", "pl", "py", "rb", "lnk", "reg"
        };
        /// <summary>
        /// Every entry here is also in AttachmentRefusedExt; the binary formats (exe, dll, msi,
        /// jar, lnk and others) appear only in the refused list.
        /// </summary>
        internal static readonly string[] AttachmentSourceTextExt = new string[] {
            "ps1", "psm1", "vbs", "vbe", "js", "jse", "wsf", "wsh", "hta", "sh", "bat", "cmd", "reg", "php", "php3",
            "php4", "php5", "phtml", "asp", "aspx", "ashx", "asmx", "cgi", "pl", "py", "rb"
        };
        internal static readonly string[] ProjectActivityStringKeys = new string[] {
            "type", "period", "since_utc", "until_utc", "path", "area", "person", "q", "view", "before_utc", "fields"
        };
        static readonly Dictionary<string, FinishedGrant> _chiusi = new Dictionary<string, FinishedGrant>(StringComparer.Ordinal);

        /// <summary>
        /// Running totals for a delete walk; Bytes is a long so a large total does not overflow an
        /// int.
        /// </summary>
        internal sealed class DeleteSoFar
        {
            internal string WalkId = "";
            internal int SegmentsConfirmed;
            internal int DeletedFiles;
            internal int RemovedDirs;
            internal long Bytes;
        }

        sealed class OpenKey
        {
            public DateTime At;
            public string Key = "";
        }

        sealed class FinishedGrant
        {
            public DateTime AtUtc;
            public string ProjectId = "";
            public string CloudGrantId = "";
            public string AgentLabel = "";
        }

        internal sealed partial class KeepVersionsAcc
        {
            int _keptN;
            int _notN;
            int _would;
            int _wouldNotN;
            bool _seen;
            string _note;
        }

        /// <summary>
        /// A complete reply that names a human as the actor and relogin as the action, and says
        /// plainly that open_project cannot fix a missing user session.
        /// </summary>
        static readonly string NO_SESSION_JSON =
            "{\"ok\":false,\"error\":\"NO_SESSION\",\"session_ok\":false,\"action\":\"relogin\",\"actor\":\"human\"," +
            "\"hint\":\"GalsaTra has no active user session on this PC. If it just started it may still be signing " +
            "in - retry shortly; if it persists a HUMAN must sign in to GalsaTra in the app UI. " +
            "open_project cannot fix a missing user session - this is NOT a grant issue.\"}";

        internal static readonly System.Text.RegularExpressions.Regex AgentCallMarkupRx = new System.Text.RegularExpressions.Regex(@"</?changelog\s*>|</?feedback\s*>|<parameter\s+name\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        internal static readonly string[] EndContributionFields = new string[] {
            "suggest_planning", "suggest_environment", "refine_suggestions", "questions"
        };

        static readonly Dictionary<string, string> _childTools = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly Dictionary<string, string> _childToolsWhy = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly Dictionary<string, PromptBeatState> _promptBeat = new Dictionary<string, PromptBeatState>(StringComparer.Ordinal);
        static readonly Dictionary<string, DateTime> _hardDeadline = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed as "pid|version", the same form the removal in OldToolsConversations rebuilds; the
        /// lock on this dictionary also guards _portPid.
        /// </summary>
        static readonly Dictionary<string, OldToolsCaller> _oldTools = new Dictionary<string, OldToolsCaller>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a caller's remote port to the pid found for it and the time of that lookup, so
        /// later requests from the same connection skip the pid lookup for up to 10 minutes.
        /// </summary>
        static readonly Dictionary<int, KeyValuePair<int, DateTime>> _portPid = new Dictionary<int, KeyValuePair<int, DateTime>>();
        /// <summary>
        /// A caller not seen for longer than this is dropped by OldToolsConversations, even while
        /// its process still runs.
        /// </summary>
        internal static readonly TimeSpan OldToolsKeep = TimeSpan.FromHours(12);
        /// <summary>
        /// Each row is a release version and a comma-separated list of tool.parameter names. A row
        /// with an empty version holds parameters newer than the last listed release, and
        /// KnownNewParamsText treats them as arriving in the installed version.
        /// </summary>
        internal static readonly string[][] KnownNewParams = new string[][] {
            new string[] { "13.2.49.83",
                "download_path.files_from, download_path.out_file, download_path.summary_only, list_dir.count_only, preflight.history, stat_many.folder, stat_many.recursive, upload_path.all_or_nothing, upload_path.files_from" },
            new string[] { "13.2.49.84",
                "delete_path.discard_cache, delete_path.discard_reason, download_path.continue_from, download_path.folder, download_path.name_glob, download_path.recursive, fetch_url.follow_redirects, fetch_url.out_file, fetch_url.timeout_s, grep_files.max_matches_per_file, grep_files.only_matching, inspect_data.include_personal, move_files.files_from, read_error_log.contains_any, read_error_log.exclude, read_error_log.extract, read_error_log.levels, read_error_log.list_only, read_error_log.since_utc, recent_changes.out_file, recent_changes.summary_only, stat_many.inventory, stat_many.max_files, syndication_ask.needs_reply, syndication_edit_message.needs_reply, syndication_get.not_replying, syndication_get.out_file, verify_domain.force" },
            new string[] { "",
                "compare_file.files, coworking_propose_task.depends_on, coworking_propose_task.estimate, coworking_propose_task.grant_id, coworking_propose_task.instructions, coworking_propose_task.kind, coworking_propose_task.max_minutes, coworking_propose_task.max_turns, coworking_propose_task.mode, coworking_propose_task.needs, coworking_propose_task.objective, coworking_propose_task.paths, coworking_propose_task.project_name, coworking_propose_task.provider, coworking_propose_task.task_id, coworking_propose_task.title, coworking_propose_task.to, coworking_propose_task.toolchains, coworking_task_status.grant_id, coworking_task_status.project_name, coworking_task_status.task_id, coworking_task_status.wait_seconds, coworking_propose_task.delivery, coworking_propose_task.task_class, coworking_propose_task.priority, coworking_propose_task.context, coworking_propose_task.workstation, coworking_propose_task.due_at, coworking_task_update.grant_id, coworking_task_update.assignment_id, coworking_task_update.action, coworking_task_update.note, coworking_task_update.result, coworking_propose_task.recipe, coworking_propose_task.files, db_exec.chunk_rows, db_exec.rows, db_query.out_file, delete_path.record_baseline, download_path.exclude_globs, fetch_url.accept_encoding, fetch_url.extract, fetch_url.production_ok, fetch_url.production_reason, fetch_url.urls, file_versions.compact, get_environment.retired, get_planning.out_file, grep_files.code_only, grep_files.compact, grep_files.count_values, grep_files.every_match, grep_files.files_without_match, grep_files.include_assets, grep_files.skip_old_versions, keep_session_alive.minutes, keep_session_alive.reason, open_project.mode, open_project.tasks, read_error_log.artifact_ref, read_error_log.extract_with_source, read_error_log.group_messages, read_error_log.limit_bytes, read_error_log.log_timezone, read_error_log.offset, read_error_log.tail_bytes, read_error_log.walk_project, read_many.code_only, recent_changes.by_session, recent_changes.grant_id, recent_changes.not_mine, restore_version.dry_run, stat.want_sha256, stat_many.exclude_globs, syndication_ask.source_as_text, syndication_get.project_name, syndication_post.source_as_text, team_update.corrects, update_intent.task_updates, update_intent.tasks, upload_path.keep_all_versions, upload_path.out_file, write_file.keep_all_versions, write_file.truncate, write_files.keep_all_versions, list_projects.compact, syndication_list.not_replying, syndication_list.period_by, syndication_search.period_by, append_file.ack_findings, bump_number.ack_findings, copy_file.ack_findings, delete_path.ack_findings, edit_file.ack_findings, edit_files.ack_findings, move_files.ack_findings, restore_version.ack_findings, touch_file.ack_findings, upload_path.ack_findings, write_file.ack_findings, write_files.ack_findings, finish_session.close_unused_session, list_dir.out_file, upload_path.list_sha256, stat_many.compare_continue_from, syndication_ask.related_to, syndication_post.split, fetch_url.extract_max, fetch_url.page_meta, edit_file.expect_final_sha256, share_note.action, share_note.content, share_note.grant_id, share_note.project_name, share_note.proposal_id, share_note.title, edit_file.all_findings, edit_files.all_findings, php_symbols.local_dir, grep_files.environment, list_dir.environment, download_path.list_sha256, file_versions.allow_redacted, read_error_log.max_line_len, read_error_log.out_file, read_file.want_sha256, read_many.want_sha256, grep_files.queries, grep_files.block, open_project.include, file_versions.paths, file_versions.saves, upload_path.lint, write_files.lint, list_projects.coworking, open_project.grant_id" }
        };

        // ----- helpers -----

        static void NoteOldToolsRequest(HttpListenerRequest rq)
        {
            // Without a version header, or when the installed build is not newer than the caller's
            // build, nothing is recorded.
            string ver = McpChildVersion(rq != null && rq.Headers != null ? rq.Headers["X-Galsatra-Mcp-Version"] : null);
            if (ver == null || !AgentMcpServer.IsNewerVersion(BuildVersion(), ver)) return;
            var now = DateTime.UtcNow;
            int port = 0;
            // Reading the endpoint can throw; the port then stays 0, which turns off the port
            // cache for this request.
            try { port = rq.RemoteEndPoint != null ? rq.RemoteEndPoint.Port : 0; } catch { }
            int pid = -1;
            lock (_oldTools)
            {
                KeyValuePair<int, DateTime> seen;
                // A cached pid is trusted for only 10 minutes, because a port can later belong to
                // a different process.
                if (port > 0 && _portPid.TryGetValue(port, out seen) && (now - seen.Value).TotalMinutes < 10)
                    pid = seen.Key;
            }
            if (pid <= 0)
            {
                pid = CallerPidOf(rq);
                if (pid > 0 && port > 0)
                {
                    lock (_oldTools)
                    {
                        // Past 500 ports the whole cache is cleared instead of evicting single
                        // entries, which keeps its size bounded.
                        if (_portPid.Count > 500) _portPid.Clear();
                        _portPid[port] = new KeyValuePair<int, DateTime>(pid, now);
                    }
                }
            }
            // With no pid the caller cannot be told apart from others, so nothing is stored.
            if (pid <= 0) return;
            lock (_oldTools)
            {
                OldToolsEntry(pid, ver, now);
            }
        }

        /// <summary>
        /// Reports whether a process id still runs: a test hook replaces the check when set, and
        /// any exception from the lookup, such as when no process has that id, counts as not
        /// running.
        /// </summary>
        static bool PidAlive(int pid)
        {
            var hook = PidAliveHookForTest;
            if (hook != null) return hook(pid);
            try
            {
                using (var p = Process.GetProcessById(pid)) return !p.HasExited;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the callers whose tool build is still older than the installed one, in two
        /// phases. Under the lock it drops entries not seen for 12 hours, or whose version the
        /// installed build no longer exceeds, and copies the rest. Process checks then run outside
        /// the lock, and dead callers are removed one by one. The result is sorted with the
        /// earliest first-seen first.
        /// </summary>
        internal static List<OldToolsCaller> OldToolsConversations(DateTime nowUtc)
        {
            string installed = BuildVersion();
            var copies = new List<OldToolsCaller>();
            lock (_oldTools)
            {
                var gone = new List<string>();
                foreach (var kv in _oldTools)
                {
                    var c = kv.Value;
                    if (nowUtc - c.LastUtc > OldToolsKeep || !AgentMcpServer.IsNewerVersion(installed, c.Version))
                        gone.Add(kv.Key);
                    else
                        copies.Add(new OldToolsCaller { Pid = c.Pid, Version = c.Version, Runtime = c.Runtime, Project = c.Project,
                            FirstUtc = c.FirstUtc, LastUtc = c.LastUtc, ToldFull = c.ToldFull, Opens = c.Opens });
                }
                foreach (var key in gone) _oldTools.Remove(key);
            }
            var alive = new List<OldToolsCaller>();
            foreach (var c in copies)
            {
                if (PidAlive(c.Pid)) alive.Add(c);
                else
                {
                    lock (_oldTools) { _oldTools.Remove(c.Pid.ToString() + "|" + c.Version); }
                }
            }
            alive.Sort((a, b) => a.FirstUtc.CompareTo(b.FirstUtc));
            return alive;
        }

        /// <summary>
        /// Codex is checked first, so a runtime string naming both clients gets "Codex". Any other
        /// non-empty runtime is returned in its original case, and null or empty gives "an AI
        /// client".
        /// </summary>
        static string ClientLabel(string rt)
        {
            string low = (rt ?? "").ToLowerInvariant();
            if (low.IndexOf("codex", StringComparison.Ordinal) >= 0) return "Codex";
            if (low.IndexOf("claude", StringComparison.Ordinal) >= 0) return "Claude Code";
            if (low != "") return rt;
            return "an AI client";
        }

        internal static string OldToolsLine(List<OldToolsCaller> l, string installed)
        {
            if (l == null || l.Count == 0) return null;
            var byVersion = new SortedDictionary<string, List<OldToolsCaller>>(StringComparer.Ordinal);
            foreach (var c in l)
            {
                List<OldToolsCaller> list;
                if (!byVersion.TryGetValue(c.Version, out list))
                {
                    list = new List<OldToolsCaller>();
                    byVersion[c.Version] = list;
                }
                list.Add(c);
            }
            var groups = new List<string>();
            foreach (var g in byVersion)
            {
                var clients = new SortedDictionary<string, int>(StringComparer.Ordinal);
                // MaxValue is the starting point, so the first caller's FirstUtc always replaces
                // it.
                var since = DateTime.MaxValue;
                foreach (var c in g.Value)
                {
                    string label = ClientLabel(c.Runtime);
                    int n;
                    clients.TryGetValue(label, out n);
                    clients[label] = n + 1;
                    if (c.FirstUtc < since) since = c.FirstUtc;
                }
                var counts = new List<string>();
                foreach (var p in clients) counts.Add(p.Key + " " + p.Value.ToString());
                groups.Add(g.Value.Count.ToString() + " with tools " + g.Key + " (" + string.Join(", ", counts.ToArray()) +
                    "; since " + since.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture) + " UTC)");
            }
            // Picks the singular wording for a single caller and the counted plural for more.
            return (l.Count == 1 ? "1 AI conversation still uses" : l.Count.ToString() + " AI conversations still use") +
                " older GalsaTra tools than the installed " + installed + ": " + string.Join("; ", groups.ToArray()) +
                ". They keep working, without the tools added since. To give them the current tools: in Claude Code /mcp, " +
                "choose galsatra, Reconnect; in Codex open a new conversation.";
        }

        /// <summary>
        /// Returns a fragment that starts with a comma, for insertion into an existing object.
        /// blocking is always false, reconnect_helps appears only when its value is known, and
        /// said_before appears only when true.
        /// </summary>
        internal static string ToolsOutdatedJson(string sua, string mia, bool? reconnectHelps, bool saidBefore)
        {
            return ",\"tools_outdated\":{\"client\":" + MiniJson.Q(sua ?? "") + ",\"server\":" + MiniJson.Q(mia ?? "") +
                ",\"blocking\":false" +
                (reconnectHelps.HasValue ? ",\"reconnect_helps\":" + (reconnectHelps.Value ? "true" : "false") : "") +
                (saidBefore ? ",\"said_before\":true" : "") + "}";
        }

        internal static string StaleShortJson(string sua, string mia, DateTime toldUtc)
        {
            // Only a Local time is converted; a Utc or Unspecified value is written out unchanged
            // with a Z suffix.
            if (toldUtc.Kind == DateTimeKind.Local) toldUtc = toldUtc.ToUniversalTime();
            // said_at_utc is left out when toldUtc is DateTime.MinValue, meaning no time is known.
            return ToolsOutdatedJson(sua, mia, null, true) +
                ",\"tools_diff\":{\"your_build\":" + MiniJson.Q(sua) + ",\"installed_build\":" + MiniJson.Q(mia) +
                ",\"said_before\":true" +
                (toldUtc > DateTime.MinValue
                    ? ",\"said_at_utc\":\"" + toldUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "\""
                    : "") + "}";
        }

        internal static string KnownNewParamsText(string sua, string mia)
        {
            var found = new List<string>();
            foreach (var row in KnownNewParams)
            {
                if (string.IsNullOrEmpty(row[1])) continue;
                string ver = row[0] == "" ? mia : row[0];
                // Unversioned rows bypass this check, because their version is the installed one
                // itself.
                if (row[0] != "" && AgentMcpServer.IsNewerVersion(ver, mia)) continue;
                if (string.IsNullOrEmpty(sua) || AgentMcpServer.IsNewerVersion(ver, sua))
                    found.Add(ver + ": " + row[1]);
            }
            // Returns an empty string, not null, when there is nothing to list, so callers can
            // concatenate the result directly.
            if (found.Count == 0) return "";
            return "At least these parameters arrived after your build (a fixed list of the last releases): " +
                string.Join("; ", found.ToArray()) + ". ";
        }

        /// <summary>
        /// True for a grant marked expired, or still marked active past its ExpiresUtc; null and
        /// any other status give false.
        /// </summary>
        internal static bool ExpiredNotEnded(AgentGrant g)
        {
            return g != null && (g.Status == "expired" || (g.Status == "active" && DateTime.UtcNow >= g.ExpiresUtc));
        }

        /// <summary>
        /// Removes the grant's proxy under the lock and stops it outside the lock, ignoring
        /// failures. The transfer folder is parked even when no proxy was registered, and a failure
        /// to park is ignored.
        /// </summary>
        static void StopProxyParked(string grantId, string projectId)
        {
            if (string.IsNullOrEmpty(grantId)) return;
            AgentFtpProxy proxy = null;
            lock (_proxies)
            {
                if (_proxies.TryGetValue(grantId, out proxy)) _proxies.Remove(grantId);
            }
            if (proxy != null)
            {
                try { proxy.Stop(); } catch { }
                FO.Log("AGENTBRIDGE proxy stopped grant=" + grantId + " (expired: its transfer folder stays " +
                    ((int)AgentIo.IdleLimit.TotalMinutes).ToString() + " min for this conversation's next session)");
            }
            try { AgentIo.ParkExpiredSession(grantId, projectId, DateTime.UtcNow); } catch { }
        }

        /// <summary>
        /// Reports files carried over from an earlier grant into grant g, or returns "" when
        /// nothing was carried over. recFrom must be "agt_" followed by 32 lowercase hex digits and
        /// must differ from g. A still-live old grant counts only when it has the same cloud grant
        /// and project ("continued"). A known grant that is not live must be expired but not ended,
        /// and on the same project. An unknown id is tried as "expired" with known set to false.
        /// </summary>
        internal static string AgentIoRecoveredJson(string recFrom, AgentGrant g)
        {
            if (g == null || string.IsNullOrEmpty(recFrom) || !Regex.IsMatch(recFrom, "^agt_[0-9a-f]{32}$") || recFrom == g.GrantId)
                return "";
            var old = AgentGrantStore.Get(recFrom);
            string how;
            bool known;
            if (old != null && old.IsLive)
            {
                // The project ids are compared ignoring case, but cloud grant ids must match
                // exactly.
                if (string.IsNullOrEmpty(old.CloudGrantId) || old.CloudGrantId != g.CloudGrantId ||
                    !string.Equals(old.ProjectId, g.ProjectId, StringComparison.OrdinalIgnoreCase))
                    return "";
                how = "continued";
                known = true;
            }
            else if (old != null)
            {
                if (!ExpiredNotEnded(old) || !string.Equals(old.ProjectId, g.ProjectId, StringComparison.OrdinalIgnoreCase))
                    return "";
                how = "expired";
                known = true;
            }
            else
            {
                how = "expired";
                known = false;
            }
            int files;
            List<string> examples;
            string folder, detail;
            // The fragment needs a successful recovery that moved at least one file.
            if (!AgentIo.RecoverSessionFolder(recFrom, g.GrantId, g.ProjectId, known, out files, out examples, out folder, out detail) || files <= 0)
                return "";
            try
            {
                FO.Log("AGENTBRIDGE transfer folder carried over: " + files.ToString() + " file(s) from grant=" + recFrom +
                    " to grant=" + g.GrantId + " (" + how + ")");
            }
            catch { }
            // old_folder_left is reported when the earlier session's folder still exists after the
            // move.
            bool oldLeft = false;
            try
            {
                string dir = AgentIo.SessionDir(recFrom);
                oldLeft = dir != null && Directory.Exists(dir);
            }
            catch { }
            var sb = new StringBuilder(",\"agent_io_recovered\":{\"files\":").Append(files)
                .Append(",\"from_grant_id\":").Append(MiniJson.Q(recFrom))
                .Append(",\"how\":").Append(MiniJson.Q(how))
                .Append(",\"folder\":").Append(MiniJson.Q(folder ?? ""))
                .Append(oldLeft ? ",\"old_folder_left\":true" : "")
                .Append(",\"examples\":[");
            // At most five example names are included, however many files moved.
            for (int i = 0; i < examples.Count && i < 5; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(MiniJson.Q(examples[i]));
            }
            return sb.Append("]}").ToString();
        }

        /// <summary>
        /// Returns an error message for an invalid long-wait request, or null when it is valid. The
        /// raw top-level minutes text is read from the body. When minutes is absent or null, the
        /// request is valid unless a reason was given alone. NumberStyles.None rejects "-5", "+5",
        /// " 5" and "5.0", and the value must also equal kmin. Example: minutes 30 with an
        /// 18-character reason gives null.
        /// </summary>
        internal static string KeepAliveWaitError(string body, int kmin, string kwhy)
        {
            var raw = AgentMcpServer.TopLevelRaw(body ?? "", "minutes");
            if (raw == null || raw == "null")
            {
                if ((kwhy ?? "") == "") return null;
                return "reason goes with minutes: pass minutes (1 to 120) for one long wait, or leave both out.";
            }
            int m;
            if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out m) || m < 1 || m > 120 || m != kmin)
                return "minutes must be a whole number from 1 to 120 (a long wait, at most twice per session).";
            // When kwhy is null the first test is already true, so kwhy.Length is never read on a
            // null value.
            if ((kwhy ?? "").Length < 10 || kwhy.Length > 300)
                return "a long wait needs reason: what you are waiting for (10 to 300 characters).";
            return null;
        }

        /// <summary>Text inside an object value, nested braces included: ObjTextAfter("{prefetch:{turn},...}","prefetch") = "{turn}".</summary>
        static string ObjTextAfter(string j, string key)
        {
            if (string.IsNullOrEmpty(j)) return null;
            // Only the first occurrence of the key anywhere in the text is found, even a nested
            // one, and there must be no whitespace between the colon and the brace.
            int i = j.IndexOf("\"" + key + "\":{", StringComparison.Ordinal);
            if (i < 0) return null;
            // The key plus two quotes and a colon is key.Length + 3 characters, so start points at
            // the opening brace, which the loop counts as depth 1.
            int start = i + key.Length + 3, depth = 0;
            bool inStr = false, esc = false;
            for (int k = start; k < j.Length; k++)
            {
                char ch = j[k];
                // Characters inside strings, escaped quotes included, are skipped so braces in
                // values do not change the depth.
                if (inStr) { if (esc) esc = false; else if (ch == '\\') esc = true; else if (ch == '"') inStr = false; continue; }
                if (ch == '"') { inStr = true; continue; }
                if (ch == '{') depth++;
                else if (ch == '}') { depth--; if (depth == 0) return j.Substring(start, k - start + 1); }
            }
            // Unbalanced braces give null rather than a partial object.
            return null;
        }

        /// <summary>keep_session_alive long-wait answer: the server's declared_wait (the server keeps the
        /// session alive until its until_utc) plus attempts left; with no wait asked for, a wait
        /// declared earlier for the session still shows itself.</summary>
        internal static string KeepAliveWaitAnswer(string json, int kmin, string beat, string raw)
        {
            // A reply that does not end with a closing brace is passed through unchanged, because
            // the fragments are added by cutting that brace off.
            if (string.IsNullOrEmpty(json) || !json.EndsWith("}", StringComparison.Ordinal)) return json;
            var wait = ObjTextAfter(raw, "declared_wait");
            bool recorded = (raw ?? "").IndexOf("\"declared_wait_recorded\":true", StringComparison.Ordinal) >= 0;
            string refused = JStr(raw ?? "", "declared_wait_refused");
            // With no wait asked for and none declared earlier, nothing is added.
            if (kmin <= 0 && wait == null) return json;
            string note;
            // The notes are tried in order: an earlier wait, a recorded wait, a refusal text from
            // the server, the server not being reached, and an older server. beat values other
            // than "extended" or "not_extended" count as not reached and are shown in the text.
            if (kmin <= 0)
                note = "A long wait declared earlier for this session: until its until_utc the GalsaTra server " +
                    "keeps extending the session even without calls (never past the absolute deadline).";
            else if (wait != null && recorded)
                note = "LONG WAIT RECORDED: until " + JStr(wait, "until_utc") + " the GalsaTra server keeps " +
                    "extending this session even without calls (never past the absolute deadline" +
                    (wait.IndexOf("\"capped_by_absolute_deadline\":true", StringComparison.Ordinal) >= 0
                        ? ", which here comes first" : "") +
                    "). After that the 45-minute rule applies again: any call renews it.";
            else if (refused != "")
                note = refused;
            else if (beat != "extended" && beat != "not_extended")
                note = "The long wait could NOT be declared now: the GalsaTra server was not reached (" + beat +
                    "). Call keep_session_alive with minutes again in a minute; " +
                    "until then the 45-minute rule applies.";
            else
                note = "This GalsaTra server does not record long waits yet (an older server): nothing was " +
                    "declared and the 45-minute rule still applies - while you wait, call " +
                    "keep_session_alive at least every 30 minutes.";
            // Copies the reply without its final brace, appends the fields, and closes it again.
            var sb = new StringBuilder(json.Substring(0, json.Length - 1));
            if (wait != null) sb.Append(",\"declared_wait\":").Append(wait);
            // Only a count of one or two digits is copied across.
            var leftM = System.Text.RegularExpressions.Regex.Match(raw ?? "", @"""declared_waits_left""\s*:\s*([0-9]{1,2})\b");
            if (leftM.Success) sb.Append(",\"declared_waits_left\":").Append(leftM.Groups[1].Value);
            // The recorded flag is written only when minutes were asked for, and is true only when
            // the server returned both a declared_wait object and the recorded flag.
            if (kmin > 0) sb.Append(",\"declared_wait_recorded\":").Append(wait != null && recorded ? "true" : "false");
            sb.Append(",\"declared_wait_note\":").Append(MiniJson.Q(note)).Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Adds the denied entries at the front of the first "results" array. A comma follows them
        /// only when the array already has items, after skipping whitespace: "results":[] becomes
        /// "results":[D] and "results":[{...}] becomes "results":[D,{...}]. The text is returned
        /// unchanged when there is no such array or nothing is denied.
        /// </summary>
        static string SpliceDeniedIntoResults(string raw, List<string> denied)
        {
            if (denied == null || denied.Count == 0 || string.IsNullOrEmpty(raw)) return raw;
            int at = raw.IndexOf("\"results\":[", StringComparison.Ordinal);
            if (at < 0) return raw;
            int open = at + "\"results\":[".Length;
            int k = open;
            while (k < raw.Length && (raw[k] == ' ' || raw[k] == '\n' || raw[k] == '\r' || raw[k] == '\t')) k++;
            bool hasItems = k < raw.Length && raw[k] != ']';
            return raw.Substring(0, open) + DeniedResultsFragment(denied) + (hasItems ? "," : "") + raw.Substring(open);
        }
    }
}

/*
 * Stages each detected sync conflict as a folder under .sync/conflicts/<conflict_id>/ in the
 * project, holding up to three content files and a meta.json record, and lets later code read that
 * record back or change only its resolution fields. Stage refuses new folders once the site
 * already has MAX_CONFLICTS_PER_SITE of them, and logs that refusal at most once per site every
 * five minutes through a shared, locked dictionary. meta.json is written and read by a small
 * hand-written JSON writer and parser that share one fixed key set and layout, so SerializeMeta,
 * DeserializeMeta, AppendStr, EscapeJson and ExtractStr must change together. Every public entry
 * point reports failure by returning null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// [Protocol v6] Per-conflict staging — disk artifact layout under
    ///   &lt;projectFolder&gt;/.sync/conflicts/&lt;conflict_id&gt;/
    ///     meta.json                 — structured conflict identity and resolution state
    ///     base                      — common ancestor content
    ///     local_candidate           — bytes this client planned to upload
    ///     remote_current            — current committed remote content
    /// 
    /// v6 scope: emit-only. Detection points call Stage() after computing
    /// the four inputs from existing visibility reads. The files are written
    /// BEFORE any mutation that would resolve the conflict (i.e. before the
    /// existing wins-write or preserve-local path that rewrites remote_store/
    /// or .sync/conflict_copies/). v5 behavior is preserved — staging is
    /// purely informational and never feeds back into the decision.
    /// 
    /// Cap: `MAX_CONFLICTS_PER_SITE = 500` — guards against pathological
    /// repeated-detection scenarios. When the cap is hit, we DO NOT delete
    /// user files — we stop creating new machine-managed copies, log loudly,
    /// and leave the user copy in remote_store.
    /// </summary>
    public static class ConflictStagingStore
    {
        /// <summary>
        /// Metadata packaged at staging time. All fields are nullable so
        /// callers can populate what they have without scaffolding the
        /// entire schema for every callsite. Empty strings round-trip as
        /// "" not null in serialized JSON.
        /// </summary>
        public sealed class ConflictMeta
        {
            /// <summary>
            /// Stays "1" unless a loaded meta.json carries another value; DeserializeMeta also
            /// falls back to "1" when the key is absent.
            /// </summary>
            public string SchemaVersion;
            public string ConflictId;
            public string Site;
            public string RelativePath;
            public string Operation;

            // Content hashes (lowercase hex SHA-256, no prefix)
            public string PreviousRemoteHash;
            public string BaseHash;
            public string LocalCandidateHash;
            public string RemoteCurrentHash;
            public string MergedCandidateHash;

            // Written-by identity (which workstation triggered this conflict)
            public string LocalWriterWorkstationId;
            public string LocalWriterWorkstationName;
            public string RemoteWriterWorkstationId;
            public string RemoteWriterWorkstationName;
            public string RemoteWriterSourceType;

            // Detection context
            public DateTime StagedAtUtc;
            public string StagedReason;

            // v8 merge attempt audit (nullable until first attempt)
            public int MergeAttemptCount;
            public string LastMergeStatus;
            public string LastMergeClassificationReason;
            public DateTime LastMergeAttemptedAtUtc;
            public string LastMergeBrokerRequestId;

            // Resolution state — initial "open"; transitions on user action.
            public string ResolutionStatus;
            public DateTime ResolutionDecidedAtUtc;
            public string ResolutionDecidedByUserLabel;

            /// <summary>
            /// Every string starts as "" and every date as DateTime.MinValue, so SerializeMeta
            /// never meets null and each key is always written.
            /// </summary>
            public ConflictMeta()
            {
                SchemaVersion = "1";
                ConflictId = "";
                Site = "";
                RelativePath = "";
                Operation = "";
                PreviousRemoteHash = "";
                BaseHash = "";
                LocalCandidateHash = "";
                RemoteCurrentHash = "";
                MergedCandidateHash = "";
                LocalWriterWorkstationId = "";
                LocalWriterWorkstationName = "";
                RemoteWriterWorkstationId = "";
                RemoteWriterWorkstationName = "";
                RemoteWriterSourceType = "";
                // DateTime.MinValue marks an unset time: FormatDate writes it as "" and ParseDate
                // turns "" back into MinValue, so unset dates round-trip.
                StagedAtUtc               = DateTime.MinValue;
                StagedReason              = "";
                MergeAttemptCount         = 0;
                LastMergeStatus           = "";
                LastMergeClassificationReason = "";
                LastMergeAttemptedAtUtc   = DateTime.MinValue;
                LastMergeBrokerRequestId  = "";
                // A new record starts "open"; UpdateResolution later moves it to "user_keep_local"
                // or "user_keep_remote", or back to "open".
                ResolutionStatus          = "open";
                ResolutionDecidedAtUtc    = DateTime.MinValue;
                ResolutionDecidedByUserLabel = "";
            }
        }

        /// <summary>
        /// Result of Stage and Load: the folder name plus the parsed or staged meta. Stage returns
        /// the same ConflictMeta instance the caller passed in, not a copy.
        /// </summary>
        public sealed class StagedConflict
        {
            /// <summary>Stable identifier (also the folder name under .sync/conflicts/).</summary>
            public string ConflictId;
            /// <summary>Populated meta used at staging time.</summary>
            public ConflictMeta Meta;
        }

        /// <summary>
        /// Cap log-helper state — keyed by projectFolder path
        /// (case-insensitive). Each entry holds the last time a
        /// CONFLICT_STAGE_CAP_REACHED audit line was emitted for that site.
        /// Both the FO log line and the SnLog event are emitted at most once
        /// per site per 5-minute window to prevent log flooding when the cap
        /// is saturated.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _conflictCapLastWarned
            = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards every read and write of _conflictCapLastWarned, since Stage can run on several
        /// threads for the same site.
        /// </summary>
        private static readonly object _conflictCapLock = new object();

        /// <summary>
        /// Stage one conflict. Idempotent on conflict_id — if the directory
        /// already exists, files are overwritten (cheap since inputs should
        /// be byte-identical for the same conflict_id; if they differ
        /// something upstream changed and overwriting matches "now" semantics).
        /// </summary>
        public static StagedConflict Stage(
            string projectFolder,
            ConflictMeta meta,
            byte[] baseContent,
            byte[] localCandidateContent,
            byte[] remoteCurrentContent)
        {
            // Without a project folder no path can be built, and without meta there is nothing to
            // write, so both cases return null before touching the disk.
            if (string.IsNullOrEmpty(projectFolder) || meta == null)
                return null;

            // Cap check — if THIS site has MAX_CONFLICTS_PER_SITE or more
            // staged conflicts already, we STOP staging and DO NOT delete any
            // user file. The user-copy stays in remote_store.
            //
            // Log-spam guard: when a single site saturates the cap and the
            // remote keeps emitting more conflicts, only the first occurrence
            // per site per 5-minute window is logged and emitted.
            try {
                // The cap counts every subfolder of .sync/conflicts, including folders that hold
                // no meta.json.
                string conflictsRoot = Path.Combine(projectFolder, ".sync", "conflicts");
                int existing = 0;
                if (Directory.Exists(conflictsRoot))
                {
                    // Counting stops once it passes the cap, so a site with thousands of folders
                    // costs at most 501 steps. For example, 500 folders give existing = 500, and
                    // 2000 folders stop at existing = 501.
                    foreach (string d in Directory.EnumerateDirectories(conflictsRoot))
                    {
                        existing++;
                        if (existing > MAX_CONFLICTS_PER_SITE) break;
                    }
                }
                // At exactly 500 folders the cap is already reached, so a site holds at most 500
                // staged conflicts from this method.
                if (existing >= MAX_CONFLICTS_PER_SITE)
                {
                    // Throttle to once per site per 5 min.
                    bool shouldFoLog = false;
                    // The check and the update of the last-warned time happen under one lock, so
                    // two threads hitting the cap together cannot both log.
                    lock (_conflictCapLock) {
                        DateTime lastWarned;
                        // Logs on the first cap hit for a site, or when at least five minutes have
                        // passed; the key is the full projectFolder string, compared
                        // case-insensitively.
                        if (!_conflictCapLastWarned.TryGetValue(projectFolder, out lastWarned)
                            || (DateTime.UtcNow - lastWarned).TotalMinutes >= 5) {
                            _conflictCapLastWarned[projectFolder] = DateTime.UtcNow;
                            shouldFoLog = true;
                        }
                    }
                    if (shouldFoLog) {
                        // Each log call has its own empty catch, so a failing logger never changes
                        // the result; Stage still returns null below.
                        try { FO.Log("CONFLICT_STAGE_CAP_REACHED site=" + Path.GetFileName(projectFolder) +
                            " existing=" + existing + " cap=" + MAX_CONFLICTS_PER_SITE +
                            " staged_reason=" + (meta.StagedReason ?? "") +
                            " rel=" + (meta.RelativePath ?? "") +
                            " → SKIP further staging until conflicts pruned"); } catch {}
                        // The JSONL audit channel gets the same throttled event.
                        try { SnLog.Emit("safety", "conflict_stage_cap_reached",
                            EventClass.Decided, EventLevel.Error, null, null,
                            "conflict_stage_cap_reached", null, 0,
                            new Dictionary<string, object> {
                                { "site_folder",       Path.GetFileName(projectFolder) ?? "" },
                                { "existing_conflicts", existing },
                                { "cap",               MAX_CONFLICTS_PER_SITE },
                                { "skipped_reason",    meta.StagedReason ?? "" },
                                { "skipped_path",      meta.RelativePath ?? "" },
                                { "action_required",   "user_must_run_baseline_rebuild_or_clear_conflicts" }
                            }); } catch {}
                    }
                    // Returning null here is the same result as an I/O failure, so callers cannot
                    // tell a cap refusal from a write error by the return value alone.
                    return null;
                }
            } catch { /* cap check best-effort */ }

            // Generate a stable ID if caller didn't supply one.
            // 16 hex chars is enough for ~2^32 birthday-bound collisions —
            // well above any realistic per-site conflict count.
            if (string.IsNullOrEmpty(meta.ConflictId))
                meta.ConflictId = "conflict_" +
                    Guid.NewGuid().ToString("N").Substring(0, 16);

            // The caller-supplied ConflictId, or the generated one ("conflict_" plus the first 16
            // of the 32 hex digits of a new Guid), is used as-is as the folder name.
            string dir = Path.Combine(projectFolder, ".sync", "conflicts", meta.ConflictId);
            try {
                // CreateDirectory succeeds when the folder already exists, which is what lets a
                // repeated conflict_id overwrite its earlier files.
                Directory.CreateDirectory(dir);
            } catch {
                return null;
            }

            try {
                // A null array skips that file, so an earlier file of the same name from a
                // previous staging of this conflict_id stays in place.
                if (baseContent != null)
                    File.WriteAllBytes(Path.Combine(dir, "base"), baseContent);
                if (localCandidateContent != null)
                    File.WriteAllBytes(Path.Combine(dir, "local_candidate"), localCandidateContent);
                if (remoteCurrentContent != null)
                    File.WriteAllBytes(Path.Combine(dir, "remote_current"), remoteCurrentContent);
                // meta.json is written last, so if a content write throws, the folder has no
                // meta.json and Load returns null for it, though it still counts toward the cap.
                File.WriteAllText(Path.Combine(dir, "meta.json"),
                    SerializeMeta(meta), Encoding.UTF8);
            } catch {
                return null;
            }
            // Meta here is the caller's object, with ConflictId filled in when it was empty.
            return new StagedConflict {
                ConflictId = meta.ConflictId,
                Meta = meta,
            };
        }

        /// <summary>
        /// Read meta.json back from disk.
        /// </summary>
        public static StagedConflict Load(string projectFolder, string conflictId)
        {
            // Either missing argument returns null, just like a conflict that is not on disk.
            if (string.IsNullOrEmpty(projectFolder) || string.IsNullOrEmpty(conflictId))
                return null;
            string dir = Path.Combine(projectFolder, ".sync", "conflicts", conflictId);
            string metaPath = Path.Combine(dir, "meta.json");
            // A folder without meta.json is reported as not found, even when content files exist.
            if (!File.Exists(metaPath)) return null;
            try {
                // ConflictId comes from the argument rather than the parsed meta, so it always
                // matches the folder that was read.
                ConflictMeta m = DeserializeMeta(File.ReadAllText(metaPath, Encoding.UTF8));
                return new StagedConflict { ConflictId = conflictId, Meta = m };
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Update an existing conflict's resolution_status field. Allowed
        /// values for `status` are "user_keep_local" and "user_keep_remote"
        /// (recorded with the decision time and user label) and
        /// "user_deferred" (puts the conflict back to "open"); any other
        /// value returns null without touching the file. On success the
        /// function preserves every other meta field, rewrites the JSON,
        /// and returns the updated meta. Returns null on any I/O error.
        /// </summary>
        public static ConflictMeta UpdateResolution(string projectFolder, string conflictId,
                                                    string status, string userLabel)
        {
            // Guard checks mirror Load: either empty argument, a missing meta.json or an
            // unreadable file all return null.
            if (string.IsNullOrEmpty(projectFolder) || string.IsNullOrEmpty(conflictId))
                return null;
            string dir = Path.Combine(projectFolder, ".sync", "conflicts", conflictId);
            string metaPath = Path.Combine(dir, "meta.json");
            if (!File.Exists(metaPath)) return null;
            ConflictMeta m;
            // The whole record is parsed first, so the rewrite below keeps every field the parser
            // recognises.
            try { m = DeserializeMeta(File.ReadAllText(metaPath, Encoding.UTF8)); }
            catch { return null; }
            // DeserializeMeta always builds a new object, so this check only matters if that
            // method changes.
            if (m == null) return null;
            // Deferring resets the status to "open" but leaves any earlier decision time and user
            // label in the file.
            if (status == "user_deferred") {
                m.ResolutionStatus = "open";
            } else if (status == "user_keep_local" || status == "user_keep_remote") {
                m.ResolutionStatus = status;
                m.ResolutionDecidedAtUtc = DateTime.UtcNow;
                m.ResolutionDecidedByUserLabel = userLabel ?? "";
            } else {
                // Any other status, including null, returns before the write, so meta.json is left
                // untouched.
                return null;
            }
            try {
                // The file is rewritten in full from the parsed record, not patched in place.
                File.WriteAllText(metaPath, SerializeMeta(m), Encoding.UTF8);
                return m;
            } catch { return null; }
        }

        /// <summary>
        /// Per-site limit on conflict folders; Stage checks it with &gt;=, so the 500th existing
        /// folder already blocks a new one.
        /// </summary>
        public const int MAX_CONFLICTS_PER_SITE = 500;

        // ── JSON serialization (hand-rolled, avoids pulling in a JSON lib) ──

        private static string SerializeMeta(ConflictMeta m)
        {
            // Single-line JSON; jq-friendly; stable key ordering.
            StringBuilder sb = new StringBuilder(1024);
            // Keys are emitted in a fixed order and every value except merge_attempt_count is a
            // quoted string; ExtractStr depends on that exact "key":"value" shape with no spaces.
            sb.Append("{");
            AppendStr(sb, "schema_version",                m.SchemaVersion);     sb.Append(",");
            AppendStr(sb, "conflict_id",                   m.ConflictId);        sb.Append(",");
            AppendStr(sb, "site",                          m.Site);              sb.Append(",");
            AppendStr(sb, "relative_path",                 m.RelativePath);      sb.Append(",");
            AppendStr(sb, "operation",                     m.Operation);         sb.Append(",");
            AppendStr(sb, "previous_remote_hash",          m.PreviousRemoteHash); sb.Append(",");
            AppendStr(sb, "base_hash",                     m.BaseHash);          sb.Append(",");
            AppendStr(sb, "local_candidate_hash",          m.LocalCandidateHash); sb.Append(",");
            AppendStr(sb, "remote_current_hash",           m.RemoteCurrentHash); sb.Append(",");
            AppendStr(sb, "merged_candidate_hash",         m.MergedCandidateHash); sb.Append(",");
            AppendStr(sb, "local_writer_workstation_id",   m.LocalWriterWorkstationId); sb.Append(",");
            AppendStr(sb, "local_writer_workstation_name", m.LocalWriterWorkstationName); sb.Append(",");
            AppendStr(sb, "remote_writer_workstation_id",  m.RemoteWriterWorkstationId); sb.Append(",");
            AppendStr(sb, "remote_writer_workstation_name",m.RemoteWriterWorkstationName); sb.Append(",");
            AppendStr(sb, "remote_writer_source_type",     m.RemoteWriterSourceType); sb.Append(",");
            AppendStr(sb, "staged_at_utc",                 FormatDate(m.StagedAtUtc)); sb.Append(",");
            AppendStr(sb, "staged_reason",                 m.StagedReason);      sb.Append(",");
            // v8 merge attempt audit
            sb.Append("\"merge_attempt_count\":").Append(m.MergeAttemptCount).Append(",");
            // merge_attempt_count above is a bare number, not a quoted string, which is why
            // DeserializeMeta needs its own numeric scan for it.
            AppendStr(sb, "last_merge_status",           m.LastMergeStatus);         sb.Append(",");
            AppendStr(sb, "last_merge_classification_reason", m.LastMergeClassificationReason); sb.Append(",");
            AppendStr(sb, "last_merge_attempted_at_utc", FormatDate(m.LastMergeAttemptedAtUtc)); sb.Append(",");
            AppendStr(sb, "last_merge_broker_request_id", m.LastMergeBrokerRequestId); sb.Append(",");
            // The last three fields get their separators on their own lines, but the result is the
            // same single-line object.
            AppendStr(sb, "resolution_status",             m.ResolutionStatus);
            sb.Append(",");
            AppendStr(sb, "resolution_decided_at_utc",     FormatDate(m.ResolutionDecidedAtUtc));
            sb.Append(",");
            AppendStr(sb, "resolution_decided_by_user_label", m.ResolutionDecidedByUserLabel);
            // No trailing newline; the file is one JSON object on a single line.
            sb.Append("}");
            return sb.ToString();
        }

        private static ConflictMeta DeserializeMeta(string json)
        {
            // Starting from a default ConflictMeta means any key missing from the file keeps its
            // constructor default.
            ConflictMeta m = new ConflictMeta();
            // Tiny ad-hoc parser — we hand-wrote the JSON, so we can rely on
            // a fixed shape. No JsonDocument dependency.
            m.SchemaVersion                = ExtractStr(json, "schema_version") ?? "1";
            // Each key is located by its first occurrence anywhere in the text, so order in the
            // file does not matter but duplicate keys are not detected.
            m.ConflictId                   = ExtractStr(json, "conflict_id") ?? "";
            m.Site                         = ExtractStr(json, "site") ?? "";
            m.RelativePath                 = ExtractStr(json, "relative_path") ?? "";
            m.Operation                    = ExtractStr(json, "operation") ?? "";
            m.PreviousRemoteHash           = ExtractStr(json, "previous_remote_hash") ?? "";
            m.BaseHash                     = ExtractStr(json, "base_hash") ?? "";
            m.LocalCandidateHash           = ExtractStr(json, "local_candidate_hash") ?? "";
            m.RemoteCurrentHash            = ExtractStr(json, "remote_current_hash") ?? "";
            m.MergedCandidateHash          = ExtractStr(json, "merged_candidate_hash") ?? "";
            m.LocalWriterWorkstationId     = ExtractStr(json, "local_writer_workstation_id") ?? "";
            m.LocalWriterWorkstationName   = ExtractStr(json, "local_writer_workstation_name") ?? "";
            m.RemoteWriterWorkstationId    = ExtractStr(json, "remote_writer_workstation_id") ?? "";
            m.RemoteWriterWorkstationName  = ExtractStr(json, "remote_writer_workstation_name") ?? "";
            m.RemoteWriterSourceType       = ExtractStr(json, "remote_writer_source_type") ?? "";
            m.StagedAtUtc                  = ParseDate(ExtractStr(json, "staged_at_utc"));
            m.StagedReason                 = ExtractStr(json, "staged_reason") ?? "";
            // v8 merge attempt counter — accepts a quoted value, otherwise
            // scans the bare number written after the key.
            int mac; if (!int.TryParse(ExtractStr(json, "merge_attempt_count"), out mac)) { int _ix = json.IndexOf("\"merge_attempt_count\":", StringComparison.Ordinal); if (_ix >= 0) { int _vs = _ix + "\"merge_attempt_count\":".Length; System.Text.StringBuilder _sb = new System.Text.StringBuilder(); for (int _i = _vs; _i < json.Length; _i++) { char _c = json[_i]; if (char.IsDigit(_c) || _c == '-') _sb.Append(_c); else if (_sb.Length > 0) break; } int.TryParse(_sb.ToString(), out mac); } }
            // mac is 0 when the key is absent or no digits follow it, because a failed
            // int.TryParse sets its out value to 0. For example, "merge_attempt_count":3, yields
            // 3, since ExtractStr finds no quote after the colon and the digit scan stops at the
            // comma.
            m.MergeAttemptCount            = mac;
            m.LastMergeStatus              = ExtractStr(json, "last_merge_status") ?? "";
            m.LastMergeClassificationReason= ExtractStr(json, "last_merge_classification_reason") ?? "";
            m.LastMergeAttemptedAtUtc      = ParseDate(ExtractStr(json, "last_merge_attempted_at_utc"));
            m.LastMergeBrokerRequestId     = ExtractStr(json, "last_merge_broker_request_id") ?? "";
            // A missing status is read as "open", matching a newly built record.
            m.ResolutionStatus             = ExtractStr(json, "resolution_status") ?? "open";
            m.ResolutionDecidedAtUtc       = ParseDate(ExtractStr(json, "resolution_decided_at_utc"));
            m.ResolutionDecidedByUserLabel = ExtractStr(json, "resolution_decided_by_user_label") ?? "";
            return m;
        }

        /// <summary>
        /// Writes one "key":"value" pair; the key is not escaped, so it must be a plain identifier
        /// like those used above.
        /// </summary>
        private static void AppendStr(StringBuilder sb, string k, string v)
        {
            // A null value is written as "", so null and empty strings read back the same.
            sb.Append('"').Append(k).Append("\":\"").Append(EscapeJson(v ?? "")).Append('"');
        }

        /// <summary>
        /// Only these three characters are escaped, so tabs and other control characters are
        /// written raw, and any carriage return is lost on a round trip.
        /// </summary>
        private static string EscapeJson(string s)
        {
            // Backslash, quote and newline are escaped; carriage returns are dropped.
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "");
        }

        /// <summary>
        /// Returns the unescaped string value for key, or null when the key is absent, when its
        /// value is not a quoted string, or when the closing quote is never found.
        /// </summary>
        private static string ExtractStr(string json, string key)
        {
            // The marker includes the opening quote of the value, so a bare number such as
            // merge_attempt_count never matches.
            string marker = "\"" + key + "\":\"";
            int ix = json.IndexOf(marker, StringComparison.Ordinal);
            if (ix < 0) return null;
            StringBuilder sb = new StringBuilder();
            // An escaped quote is consumed by the backslash branch, so only an unescaped quote
            // ends the value.
            for (int i = ix + marker.Length; i < json.Length; i++) {
                char c = json[i];
                if (c == '"') return sb.ToString();
                // Only \n is turned back into a newline; any other escaped character, such as \\
                // or \", is kept as the character itself.
                if (c == '\\' && i + 1 < json.Length) {
                    c = json[++i];
                    if (c == 'n') c = '\n';
                }
                sb.Append(c);
            }
            // Reached when the text ends before a closing quote, so a cut-off file yields null and
            // the caller's default.
            return null;
        }

        /// <summary>
        /// Writes seven fractional digits with a Z suffix, so ParseDate with RoundtripKind reads it
        /// back as the same UTC tick value.
        /// </summary>
        private static string FormatDate(DateTime dt)
        {
            // MinValue means unset and is stored as "" rather than as a year-1 timestamp.
            if (dt == DateTime.MinValue) return "";
            return dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any empty or unparseable text becomes DateTime.MinValue, the same sentinel the
        /// constructor uses, so a bad date never throws.
        /// </summary>
        private static DateTime ParseDate(string s)
        {
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            DateTime dt;
            // RoundtripKind keeps the Z suffix as DateTimeKind.Utc instead of converting to local
            // time.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out dt)) return dt;
            return DateTime.MinValue;
        }
    }
}

/*
 * Keeps two identifiers in process-wide static caches: a random install id stored in
 * AppPaths.InstallIdFile, and a workstation id hashed from the machine name, system drive and
 * current user, stored as workstation.id under AppPaths.BaseDir. Both getters use double-checked
 * locking on the type, so the file is read or created once per process and later calls return the
 * cached string. A stored value that fails its format check is replaced, not trusted.
 * DetectAndReportMachineDrift calls both getters, compares them with the last values in
 * install.id.owner.json, reports any change and, when an environment variable opts in, writes a
 * new install id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra
{
    /// <summary>ADR-13/14 install_id helper.
    ///
    /// install_id is the non-personal cross-install identifier used for:
    ///   - hiding "Open this site in a browser" when the user is on the
    ///     same install that generated a password;
    ///   - associating a queued password entry with a specific install.
    ///
    /// It does NOT equal machine/PC/user identity. It is a random non-secret
    /// GUID generated on first use and persisted under
    /// <c>&lt;SYNC_BACKUP_ROOT&gt;\.sync\install.id</c> (or
    /// <c>app.data_root</c> override).
    ///
    /// Thread-safe: a static lock guards the first read/create.
    /// </summary>
    public static class InstallId
    {
        /// <summary>
        /// A generated install id is this prefix plus a 32-digit N-format GUID, which IsValid
        /// accepts.
        /// </summary>
        private const string PREFIX = "inst_";
        // ADR-14.5: workstation_id stabile cross-versione, persistito in
        // <base>\workstation.id.
        // Formato: "ws_" + 32 hex chars (SHA256[:16] del seed deterministico
        // MachineName + drive di sistema + SID utente Windows).
        // Hex SHA256 e' [0-9a-f]; il prefisso indica la versione del formato
        // per future migrazioni.
        private const string WS_PREFIX = "ws_";
        /// <summary>
        /// Read without the lock on the fast path and set only inside it; _ResetCache clears both.
        /// </summary>
        private static string _cached;
        private static string _cachedWorkstationId;

        /// <summary>Reads the persisted install_id, creating it on first
        /// invocation. Returns a stable string that the calling process can
        /// embed in its log line, in the SEL ack, in the IPC_OUT projects[]
        /// block etc.</summary>
        public static string GetOrCreate()
        {
            if (_cached != null) return _cached;
            // Locks on the type object; _ResetCache takes the same lock, so a reset can't
            // interleave with creation.
            lock (typeof(InstallId))
            {
                // Rechecked under the lock so two threads that both missed the cache don't create
                // two different ids.
                if (_cached != null) return _cached;
                var path = AppPaths.InstallIdFile;
                var existing = AppPaths.ReadOrNull(path);
                if (existing != null)
                {
                    // Trimming drops whitespace or a trailing newline before validation.
                    existing = existing.Trim();
                    if (IsValid(existing))
                    {
                        _cached = existing;
                        return _cached;
                    }
                    // An invalid file falls through to regeneration and is overwritten, so its old
                    // content is lost.
                    FO.Log("InstallId: file esistente non valido, rigenero");
                }
                _cached = PREFIX + Guid.NewGuid().ToString("N");
                // The WriteAtomic result is ignored: the new id is cached and used for this
                // process even if the write failed.
                AppPaths.WriteAtomic(path, _cached);
                // Includes only the first 12 characters: the 5-character prefix and 7 GUID digits.
                FO.Log("InstallId: nuovo install_id generato " + _cached.Substring(0, 12) + "...");
                return _cached;
            }
        }

        /// <summary>ADR-14.5: workstation_id deterministic per machine and
        /// user.</summary>
        public static string GetOrCreateWorkstationId()
        {
            if (_cachedWorkstationId != null) return _cachedWorkstationId;
            lock (typeof(InstallId))
            {
                if (_cachedWorkstationId != null) return _cachedWorkstationId;
                // A null BaseDir becomes an empty string, leaving the relative path
                // "workstation.id", which resolves against the current directory.
                var path = System.IO.Path.Combine(AppPaths.BaseDir ?? "", "workstation.id");
                var existing = AppPaths.ReadOrNull(path);
                if (existing != null)
                {
                    existing = existing.Trim();
                    // Only ws_ plus 32 lowercase hex digits passes; anything else, even an
                    // uppercase copy, is recomputed.
                    if (IsValidWorkstation(existing))
                    {
                        _cachedWorkstationId = existing;
                        return _cachedWorkstationId;
                    }
                    // Legacy v31/v32 random id? invalidate e rigenera DETERMINISTIC
                }
                // Because the value is derived, recomputing it for the same machine, drive and
                // user gives the same id.
                _cachedWorkstationId = ComputeDeterministicWorkstationId();
                // Write failures are ignored; the computed value is still returned and is
                // recomputed by the next process.
                try { AppPaths.WriteAtomic(path, _cachedWorkstationId); } catch { }
                FO.Log("InstallId: workstation_id deterministic generato " + _cachedWorkstationId +
                       " (machine=" + Environment.MachineName + ")");
                return _cachedWorkstationId;
            }
        }

        /// <summary>Compute deterministic workstation_id from OS-derived
        /// inputs: MachineName, system drive name + root creation time and
        /// the Windows user SID (fallback: user name). The result is
        /// "ws_" + first 16 bytes of SHA256 of the seed, hex-encoded.</summary>
        private static string ComputeDeterministicWorkstationId()
        {
            // Each input defaults to empty and is filled in its own try, so a failing source drops
            // out of the seed without aborting.
            string machineName = "";
            string driveSerial = "";
            string userSid = "";
            try { machineName = Environment.MachineName ?? ""; } catch { }
            try {
                // Root of the system folder, e.g. "C:\" on Windows; if the system folder path is
                // empty, the drive part stays empty.
                var base0 = System.IO.Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                if (!string.IsNullOrEmpty(base0))
                {
                    var dInfo = new System.IO.DriveInfo(base0);
                    // Drive part is the drive name plus its root folder's creation time in ticks,
                    // written as uppercase hex.
                    try { driveSerial = dInfo.Name + "|" + dInfo.RootDirectory.CreationTimeUtc.Ticks.ToString("X"); } catch { }
                }
            } catch { }
            try {
                // On other platforms this throw reaches the catch, which uses the user name
                // instead of a SID.
                if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
                var ident = System.Security.Principal.WindowsIdentity.GetCurrent();
                if (ident != null && ident.User != null) userSid = ident.User.Value ?? "";
            } catch { try { userSid = Environment.UserName ?? ""; } catch { } }
            // Pipe separators keep the fields apart, e.g. "PC1", "C:\|<ticks>" and a SID give
            // "PC1|C:\|<ticks>|<SID>".
            var seed = machineName + "|" + driveSerial + "|" + userSid;
            var seedBytes = Encoding.UTF8.GetBytes(seed);
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(seedBytes);
                // Capacity is the prefix plus 32 hex digits, the exact length IsValidWorkstation
                // demands.
                var sb = new StringBuilder(WS_PREFIX, WS_PREFIX.Length + 32);
                // Uses 16 of SHA-256's 32 bytes; two lowercase digits each give 32 characters.
                for (int i = 0; i < 16; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>User-facing workstation alias: Environment.MachineName.
        /// Returns "" if not resolvable.</summary>
        public static string GetWorkstationAlias()
        {
            try { return Environment.MachineName ?? ""; }
            catch { return ""; }
        }

        /// <summary>Test seam: forzatura reset cache. NOT for production use.</summary>
        public static void _ResetCache()
        {
            // Clears under the getters' lock; the next call rereads the files, so a new install.id
            // on disk takes effect.
            lock (typeof(InstallId))
            {
                _cached = null;
                _cachedWorkstationId = null;
            }
        }

        /// <summary>Heuristica di validita': prefisso "inst_" + 20..40 chars
        /// alfanumerici.</summary>
        public static bool IsValid(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            if (!id.StartsWith(PREFIX, StringComparison.Ordinal)) return false;
            var rest = id.Substring(PREFIX.Length);
            // The generator's 32 GUID digits fall inside the 20 to 40 range; only ASCII letters
            // and digits of either case are accepted.
            if (rest.Length < 20 || rest.Length > 40) return false;
            foreach (var c in rest)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')))
                    return false;
            }
            return true;
        }

        /// <summary>ADR-14.5 (v31/v32): valida ws_ format (ws_ + 32 hex).</summary>
        public static bool IsValidWorkstation(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            if (!id.StartsWith(WS_PREFIX, StringComparison.Ordinal)) return false;
            var rest = id.Substring(WS_PREFIX.Length);
            // Exactly 32 lowercase hex digits, the form ComputeDeterministicWorkstationId
            // produces.
            if (rest.Length != 32) return false;
            foreach (var c in rest)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            }
            return true;
        }

        // ============================================================
        // ADR-14.5 v2: install_id_owner.json + machine drift detect.
        // ============================================================
        // install_id immutabile nella teoria (first PC generator, poi
        // ereditato). Ma in pratica potrebbe capitare uno dei tre scenari:
        //   1. wipe manuale + rebuild su `.sync\install.id`
        //   2. VM/container che preserva root .sync cross-replica
        //   3. multi-presence: stesso PC su due profili diversi
        //
        // Ogni avvio persistiamo `<base>\install.id.owner.json` con
        // machine + ws_id (first/last). Al RE-RUN rileviamo se machine o
        // ws_id sono cambiati. Drift logged con INSTALL_ID_MACHINE_DRIFT_DETECTED.
        // (Guardrail: zero data loss, auto-heal SENZA wipe, solo log + hint.)

        public sealed class MachineDriftReport
        {
            /// <summary>
            /// Set when either the machine name or the workstation id differs from the stored last
            /// values.
            /// </summary>
            public bool DriftDetected;
            /// <summary>
            /// Old* fields come from machine_last and ws_last in the stored file and stay empty on
            /// the first run.
            /// </summary>
            public string OldMachineName = "";
            public string OldWsId = "";
            public string NewMachineName = "";
            public string NewWsId = "";
            /// <summary>
            /// FirstSeenUtc is copied from the file as stored, not parsed; new timestamps are
            /// written in round-trip "o" format.
            /// </summary>
            public string FirstSeenUtc = "";
            public string LastSeenUtc = "";
        }

        /// <summary>v13.2.32 ADR-14.5 drift detect: reads
        /// <c>&lt;base&gt;\install.id.owner.json</c>, compares machine_name
        /// + ws_id against what the current OS/user reports. Returns a
        /// MachineDriftReport. Logs INSTALL_ID_MACHINE_DRIFT_DETECTED when
        /// the file exists but machine differs.
        ///
        /// NO DATA LOSS GUARD: this is purely an informational marker. The
        /// authoritative install_id is still the one in install.id; the
        /// owner.json is just a breadcrumb for later investigation
        /// (double PC / restored VM / cross-user duplication).
        /// Emits SEL event "install_id_machine_drift_detected" with
        /// drift reason + remediation_hint.</summary>
        public static MachineDriftReport DetectAndReportMachineDrift()
        {
            // The report is returned even when an exception stops the method partway, with
            // whatever fields were set by then.
            var r = new MachineDriftReport();
            try
            {
                // Creates install.id on first use, before the owner file is written.
                var iid = GetOrCreate();
                var machineName = "";
                try { machineName = Environment.MachineName ?? ""; } catch { }
                var wsId = "";
                // If the workstation getter throws, wsId stays empty, which turns off the
                // workstation comparison below.
                try { wsId = GetOrCreateWorkstationId() ?? ""; } catch { }
                r.NewMachineName = machineName;
                r.NewWsId = wsId;
                var ownerPath = System.IO.Path.Combine(AppPaths.BaseDir ?? "", "install.id.owner.json");
                var nowUtc = DateTime.UtcNow.ToString("o");
                var existing = AppPaths.ReadOrNull(ownerPath);
                // A missing or empty file counts as the first sighting: first and last fields all
                // get the current values and no drift is possible.
                if (string.IsNullOrEmpty(existing))
                {
                    // First PC (canonical baseline): seed owner.json with self.
                    var bootstrapJson =
                        "{\"install_id\":\"" + JsonEsc(iid) + "\"" +
                        ",\"machine_first\":\"" + JsonEsc(machineName) + "\"" +
                        ",\"ws_first\":\"" + JsonEsc(wsId) + "\"" +
                        ",\"machine_last\":\"" + JsonEsc(machineName) + "\"" +
                        ",\"ws_last\":\"" + JsonEsc(wsId) + "\"" +
                        ",\"first_seen_utc\":\"" + nowUtc + "\"" +
                        ",\"last_seen_utc\":\"" + nowUtc + "\"" +
                        "}";
                    try { AppPaths.WriteAtomic(ownerPath, bootstrapJson); } catch { }
                    try { FO.Log("INSTALL_ID_OWNER_BASELINE machine=" + machineName + " ws=" + wsId); } catch { }
                    r.FirstSeenUtc = nowUtc;
                    r.LastSeenUtc = nowUtc;
                    return r;
                }
                // File exists: compare
                var oldMachineLast = ExtractJsonString(existing, "machine_last");
                var oldWsLast = ExtractJsonString(existing, "ws_last");
                var oldFirstSeen = ExtractJsonString(existing, "first_seen_utc");
                r.OldMachineName = oldMachineLast;
                r.OldWsId = oldWsLast;
                r.FirstSeenUtc = oldFirstSeen;
                r.LastSeenUtc = nowUtc;
                // Drift needs both old and new names non-empty, so a blank value on either side
                // never counts as a change; case is ignored.
                bool drift = !string.IsNullOrEmpty(oldMachineLast) && !string.IsNullOrEmpty(machineName)
                    && !string.Equals(oldMachineLast, machineName, StringComparison.OrdinalIgnoreCase);
                // case-insensitive: Windows hostnames are case-insensitive.
                bool wsDrift = !string.IsNullOrEmpty(oldWsLast) && !string.IsNullOrEmpty(wsId)
                    && !string.Equals(oldWsLast, wsId, StringComparison.OrdinalIgnoreCase);
                // wsDrift redundant check of the machine_drift case (ws_id follows machine),
                // but keeps the drift marker explicit for operator.
                if (drift || wsDrift)
                {
                    // E.g. stored machine_last "PC-A" and current "PC-B": DriftDetected true,
                    // OldMachineName "PC-A", NewMachineName "PC-B".
                    r.DriftDetected = true;
                    try { FO.Log("INSTALL_ID_MACHINE_DRIFT_DETECTED install_id=" + iid
                                 + " old_machine=" + oldMachineLast + " new_machine=" + machineName
                                 + " old_ws=" + oldWsLast + " new_ws=" + wsId); } catch { }
                    try { SnLog.Emit("system", "install_id_machine_drift_detected",
                            EventClass.Decided, EventLevel.Warn,
                            null, null, "install_id_observed_on_multiple_machines", null, 0,
                            new Dictionary<string, object>
                            {
                                { "install_id", iid ?? "" },
                                { "old_machine_name", oldMachineLast ?? "" },
                                { "new_machine_name", machineName ?? "" },
                                { "old_ws_id", oldWsLast ?? "" },
                                { "new_ws_id", wsId ?? "" },
                                { "first_seen_utc", oldFirstSeen ?? "" },
                                { "drift_at_utc", nowUtc },
                                { "remediation_hint", "consider_regenerating_install_id_or_investigating_roaming_profile_or_vm_clone" },
                            }); } catch { }
                    // Self-heal opt-in: if GALSATRA_AUTO_HEAL_INSTALL_ID=1 is set
                    // in env, regenerate install_id.
                    // CAUTION: regen install_id IS destructive cross-user pair.
                    // With the env unset this path never fires - just log.
                    bool autoHeal = false;
                    // Only the exact value "1" turns regeneration on; "true" or "yes" do not.
                    try { autoHeal = (System.Environment.GetEnvironmentVariable("GALSATRA_AUTO_HEAL_INSTALL_ID") == "1"); } catch { }
                    if (autoHeal)
                    {
                        try {
                            var oldIid = iid;
                            var newIid = InstallId.PREFIX + Guid.NewGuid().ToString("N");
                            // Writes to the same file GetOrCreate reads; clearing the caches
                            // afterwards makes the next call reread it, and also clears the
                            // workstation cache.
                            AppPaths.WriteAtomic(AppPaths.InstallIdFile, newIid);
                            _ResetCache();
                            try { FO.Log("INSTALL_ID_AUTO_HEALED old=" + oldIid + " new=" + newIid); } catch { }
                            try { SnLog.Emit("system", "install_id_auto_healed",
                                EventClass.Executed, EventLevel.Warn,
                                null, null, "install_id_regenerated_after_machine_drift", null, 0,
                                new Dictionary<string, object>
                                {
                                    { "old_install_id", oldIid ?? "" },
                                    { "new_install_id", newIid ?? "" },
                                    { "machine_name", machineName ?? "" },
                                }); } catch { }
                            // Updating iid makes the refreshed owner file below record the new id.
                            iid = newIid;
                        } catch (Exception healE) { try { FO.Log("INSTALL_ID_AUTO_HEAL_ERR ex=" + healE.Message); } catch { } }
                    }
                }
                // Refresh owner.json with latest observation (FORWARD-only update).
                var updatedJson =
                    "{\"install_id\":\"" + JsonEsc(iid) + "\"" +
                    ",\"machine_first\":\"" + JsonEsc(ExtractJsonString(existing, "machine_first")) + "\"" +
                    ",\"ws_first\":\"" + JsonEsc(ExtractJsonString(existing, "ws_first")) + "\"" +
                    ",\"machine_last\":\"" + JsonEsc(machineName) + "\"" +
                    ",\"ws_last\":\"" + JsonEsc(wsId) + "\"" +
                    ",\"first_seen_utc\":\"" + (string.IsNullOrEmpty(oldFirstSeen) ? nowUtc : JsonEsc(oldFirstSeen)) + "\"" +
                    ",\"last_seen_utc\":\"" + nowUtc + "\"" +
                    (r.DriftDetected ? ",\"last_drift_utc\":\"" + nowUtc + "\"" : "") +
                    "}";
                // Keeps machine_first, ws_first and first_seen_utc from the old file, replaces the
                // last values with the current ones and adds last_drift_utc only when drift was
                // found this run; the next run therefore compares against this machine, so a move
                // is reported once.
                try { AppPaths.WriteAtomic(ownerPath, updatedJson); } catch { }
            }
            catch (Exception ex)
            {
                // Any exception stops the check without rethrowing; the partly filled report is
                // still returned.
                try { FO.Log("INSTALL_ID_DRIFT_DETECT_ERR ex=" + ex.Message); } catch { }
            }
            return r;
        }

        /// <summary>Escape a string for embedding in JSON (minimal escaping:
        /// <c>"</c> <c>\\</c> <c>\n</c> <c>\r</c> <c>\t</c>).</summary>
        private static string JsonEsc(string s)
        {
            // Same escaping as JsonEscape above, except that control characters use uppercase hex
            // digits.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 4);
            foreach (var ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u" + ((int)ch).ToString("X4"));
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>Trivial 1-level JSON string extractor for small owner.json
        /// files. Does NOT support nested objects or arrays. Only pulls
        /// a top-level string value with the given key.</summary>
        private static string ExtractJsonString(string json, string key)
        {
            // Empty input or key gives an empty string, the same result as a missing key.
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return "";
            try
            {
                // The needle has no whitespace after the colon, matching the compact form JsonEsc
                // output is written in; a pretty-printed file would not match and yields an empty
                // string.
                var needle = "\"" + key + "\":\"";
                var idx = json.IndexOf(needle, StringComparison.Ordinal);
                if (idx < 0) return "";
                var start = idx + needle.Length;
                var sb = new StringBuilder();
                while (start < json.Length)
                {
                    var ch = json[start];
                    // A backslash in the last position falls through and is appended as is.
                    if (ch == '\\' && start + 1 < json.Length)
                    {
                        var esc = json[start + 1];
                        if (esc == 'n') sb.Append('\n');
                        else if (esc == 'r') sb.Append('\r');
                        else if (esc == 't') sb.Append('\t');
                        else if (esc == '"') sb.Append('"');
                        else if (esc == '\\') sb.Append('\\');
                        else sb.Append(esc);
                        start += 2;
                        continue;
                    }
                    // An unescaped quote ends the value; without one, the rest of the text is
                    // returned.
                    if (ch == '"') break;
                    sb.Append(ch);
                    start++;
                }
                return sb.ToString();
            }
            catch { return ""; }
        }
    }
}

/*
 * Decides whether the update modal may pop up, and records the user's responses in a small JSON
 * file under the base directory's .sync folder. Load and Save hand-read and hand-write that file
 * with fixed keys. Decide combines the loaded state, the available version, the caller's clock and
 * the process-wide in-session flag into a GateDecision carrying a reason code. The Record methods
 * write the state: RecordShown keeps any snooze and only stamps the prompt time, while
 * RecordSnooze and RecordApplied overwrite the whole state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace GalsaTra
{
    // Spec: docs/superpowers/specs/2026-08-13-update-prompt-gate-design.md §1
    // Decides whether the one-click update MODAL should appear on the dashboard/sidebar,
    // separately from the red-dot INDICATOR (which stays on as long as an update exists for
    // the user's channel). Pure logic + atomic IO.
    public static class UpdatePromptGate
    {
        public const int DEFAULT_SNOOZE_MINUTES = 60;
        public const string FILE_NAME = "update_prompt_gate.json";

        // In-session, non-persistent: true while the update modal window is open so the next
        // heartbeat cannot pop it a second time. Owned by GalsaTraDesktop (SetUpdatePromptVisible).
        static volatile bool _promptVisible = false;

        // In-session, non-persistent: true once the user snoozes "until restart" in this process,
        // so a stored open-ended snooze only holds for the process that recorded it.
        static volatile bool _snoozedUntilRestart = false;

        /// <summary>
        /// The flag is volatile, so a value set on one thread is seen by Decide on another. It is
        /// never persisted, so each process starts with the modal marked not visible.
        /// </summary>
        public static bool IsPromptVisible() { return _promptVisible; }
        public static void SetPromptVisible(bool v) { _promptVisible = v; }

        /// <summary>
        /// A null or empty override falls back to AppPaths.BaseDir. The file always sits in a .sync
        /// subfolder of the chosen base.
        /// </summary>
        public static string ResolvePath(string baseDirOverride)
        {
            string baseDir = !string.IsNullOrEmpty(baseDirOverride) ? baseDirOverride : AppPaths.BaseDir;
            return Path.Combine(Path.Combine(baseDir, ".sync"), FILE_NAME);
        }

        public static GateState Load(string baseDirOverride)
        {
            try
            {
                string path = ResolvePath(baseDirOverride);
                // Every failure path (missing file, empty file or read error) yields a default
                // state with null strings and MinValue dates. Decide treats that state as never
                // prompted and never snoozed.
                if (!File.Exists(path)) return new GateState();
                string raw = File.ReadAllText(path);
                if (string.IsNullOrEmpty(raw)) return new GateState();
                GateState s = new GateState();
                // Keys missing from the file read back as empty strings, and empty or unparsable
                // dates as MinValue, so a partly written file still loads.
                s.SnoozedVersion = JsonExtractString(raw, "snoozed_version");
                s.DismissedBy = JsonExtractString(raw, "dismissed_by");
                s.LastPromptUtc = ParseDate(JsonExtractString(raw, "last_prompt_utc"));
                s.SnoozeUntilUtc = ParseDate(JsonExtractString(raw, "snooze_until_utc"));
                return s;
            }
            catch { return new GateState(); }
        }

        // Same atomic pattern as LocalInventoryStore.Save: tmp -> Flush(true) -> File.Replace.
        public static bool Save(string baseDirOverride, GateState state)
        {
            // A null state writes nothing and reports failure.
            if (state == null) return false;
            try
            {
                string path = ResolvePath(baseDirOverride);
                string dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                // Keys are written without whitespace in exactly the quoted key-colon-quote form
                // that JsonExtractString searches for. Load depends on this layout.
                StringBuilder sb = new StringBuilder();
                sb.Append("{");
                sb.Append("\"snoozed_version\":\"").Append(JsonEsc(state.SnoozedVersion ?? ""))
                  .Append("\",");
                // MinValue dates are stored as empty strings and come back as MinValue through
                // ParseDate.
                sb.Append("\"last_prompt_utc\":\"").Append(FormatDate(state.LastPromptUtc))
                  .Append("\",");
                sb.Append("\"snooze_until_utc\":\"").Append(FormatDate(state.SnoozeUntilUtc))
                  .Append("\",");
                sb.Append("\"dismissed_by\":\"").Append(JsonEsc(state.DismissedBy ?? ""))
                  .Append("\"");
                sb.Append("}");

                string tmp = path + ".tmp";
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write,
                           FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    byte[] b = Encoding.UTF8.GetBytes(sb.ToString());
                    fs.Write(b, 0, b.Length);
                    fs.Flush(true);
                }
                // File.Replace needs an existing destination, so the first save moves the temp
                // file into place instead.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                return true;
            }
            catch { return false; }
        }

        // Pure decision. `nowUtc` is passed explicitly (testability). Callers are responsible
        // for enforcing the cold-boot delay before calling this first time.
        public static GateDecision Decide(GateState state, string availableVersion, DateTime nowUtc)
        {
            GateDecision d = new GateDecision();
            // The red dot depends only on whether a version is available, independent of every
            // modal rule below.
            d.ShowRedDot = !string.IsNullOrEmpty(availableVersion);

            if (state == null || string.IsNullOrEmpty(availableVersion))
            {
                // Without state the modal shows whenever a version exists. This branch is decided
                // before the in-session flag is read.
                d.ShouldShowModal = !string.IsNullOrEmpty(availableVersion);
                d.ReasonCode = "no_state_or_no_version";
                return d;
            }

            // Layer 1: in-session dedup — modal window already open (non-persistent flag)
            if (_promptVisible)
            {
                d.ShouldShowModal = false;
                d.ReasonCode = "modal_already_visible_in_session";
                return d;
            }

            // Layer 2: global cooldown from the last prompt (any version)
            if (state.LastPromptUtc != DateTime.MinValue
                && nowUtc < state.LastPromptUtc.AddMinutes(DEFAULT_SNOOZE_MINUTES))
            {
                // The cooldown is checked before the newer-version rule, so even a newer release
                // waits it out. Example: with the last prompt at 10:00, now 10:30 hides the modal,
                // and now 11:00 falls through because 11:00 is not before 11:00.
                d.ShouldShowModal = false;
                d.ReasonCode = "global_cooldown_active";
                return d;
            }

            // Newer version closes an active snooze for that snoozed version
            if (!string.IsNullOrEmpty(state.SnoozedVersion)
                && CompareVersions(availableVersion, state.SnoozedVersion) > 0)
            {
                // Example: with '2.3' snoozed and '2.4' available, the modal shows even while
                // SnoozeUntilUtc is still in the future. An available '2.3' or older falls through
                // to the timer below.
                d.ShouldShowModal = true;
                d.ReasonCode = "newer_version_overrides_snooze";
                return d;
            }

            // Same version snoozed and timer still running
            if (state.SnoozeUntilUtc != DateTime.MinValue && nowUtc < state.SnoozeUntilUtc
                && (state.SnoozeUntilUtc.Year < DateTime.MaxValue.Year || _snoozedUntilRestart))
            {
                // This timer governs any available version that is not newer than the snoozed one.
                d.ShouldShowModal = false;
                d.ReasonCode = "snooze_active";
                return d;
            }

            // This is reached when no cooldown, newer version or running timer applies, including
            // when SnoozeUntilUtc is MinValue.
            d.ShouldShowModal = true;
            d.ReasonCode = "snooze_expired_or_none";
            return d;
        }

        // minutes == -1 ⇒ "until_restart": snooze_until = DateTime.MaxValue, cleared by Apply
        // or restart.
        public static bool RecordSnooze(string baseDirOverride, string version, string dismissedBy,
                                        DateTime nowUtc, int snoozeMinutes)
        {
            DateTime snoozeUntil;
            // Negative minutes mean no end time. Zero is replaced by the default, so now 12:00
            // with 0 gives 13:00, and with 15 gives 12:15.
            if (snoozeMinutes < 0)
            {
                snoozeUntil = DateTime.MaxValue;
                _snoozedUntilRestart = true;
            }
            else
            {
                if (snoozeMinutes == 0) snoozeMinutes = DEFAULT_SNOOZE_MINUTES;
                snoozeUntil = nowUtc.AddMinutes(snoozeMinutes);
            }

            // A fresh state replaces whatever was stored. LastPromptUtc is also set to now, so the
            // global cooldown starts together with the snooze.
            GateState state = new GateState();
            state.SnoozedVersion = version ?? "";
            state.LastPromptUtc = nowUtc;
            state.SnoozeUntilUtc = snoozeUntil;
            state.DismissedBy = dismissedBy ?? "snooze";
            return Save(baseDirOverride, state);
        }

        public static bool RecordShown(string baseDirOverride, DateTime nowUtc)
        {
            // Loading first keeps an existing snooze and its version. Only the prompt time
            // changes, which starts the global cooldown.
            GateState state = Load(baseDirOverride);
            state.LastPromptUtc = nowUtc;
            return Save(baseDirOverride, state);
        }

        public static bool RecordApplied(string baseDirOverride, string version, DateTime nowUtc)
        {
            // This clears the snooze entirely. LastPromptUtc is still set to now, so Decide's
            // cooldown hides the modal for the next DEFAULT_SNOOZE_MINUTES.
            GateState state = new GateState();
            state.SnoozedVersion = "";
            state.LastPromptUtc = nowUtc;
            state.SnoozeUntilUtc = DateTime.MinValue;
            state.DismissedBy = "applied";
            return Save(baseDirOverride, state);
        }

        // Dot-separated numeric comparison only (a < b ⇒ -1, equal ⇒ 0, a > b ⇒ +1).
        public static int CompareVersions(string a, string b)
        {
            if (a == null) a = "";
            if (b == null) b = "";
            string[] pa = a.Split('.');
            string[] pb = b.Split('.');
            // Missing segments and segments that fail to parse count as 0. So '1.10' vs '1.9'
            // gives +1 because 10 > 9, '1.2' equals '1.2.0', and '2.0-beta' equals '2.0' because
            // '0-beta' does not parse.
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = 0, y = 0;
                if (i < pa.Length) int.TryParse(pa[i], out x);
                if (i < pb.Length) int.TryParse(pb[i], out y);
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        // ---------- private helpers ----------

        static string FormatDate(DateTime dt)
        {
            // Only seconds precision is kept, so sub-second parts are lost on save.
            if (dt == DateTime.MinValue) return "";
            return dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ",
                CultureInfo.InvariantCulture);
        }

        static DateTime ParseDate(string s)
        {
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            DateTime dt;
            // With the trailing 'Z' that FormatDate writes, RoundtripKind yields a value of Utc
            // kind.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out dt)) return dt;
            return DateTime.MinValue;
        }

        static string JsonExtractString(string raw, string key)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // Only the first occurrence of the key is read, and the value ends at the first
            // unescaped quote.
            string pat = "\"" + key + "\":\"";
            int idx = raw.IndexOf(pat, StringComparison.Ordinal);
            if (idx < 0) return "";
            int i = idx + pat.Length;
            StringBuilder sb = new StringBuilder();
            for (; i < raw.Length; i++)
            {
                char c = raw[i];
                // A backslash copies the next character literally, which undoes JsonEsc's escaping
                // of backslashes and quotes.
                if (c == '\\' && i + 1 < raw.Length) { sb.Append(raw[i + 1]); i++; continue; }
                if (c == '"') break;
                sb.Append(c);
            }
            return sb.ToString();
        }

        static string JsonEsc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        public sealed class GateState
        {
            // Latest version the user postponed; cleared on Apply or restart.
            public string SnoozedVersion;

            // Any modal show or snooze record carries this timestamp (60 min cooldown layer 2).
            public DateTime LastPromptUtc;

            /// <summary>
            /// MinValue means no running snooze. A future value hides the modal for any version not
            /// newer than SnoozedVersion.
            /// </summary>
            public DateTime SnoozeUntilUtc;
            /// <summary>
            /// RecordSnooze writes the caller's value, or 'snooze' when it is null, and
            /// RecordApplied writes 'applied'. Decide never reads this field.
            /// </summary>
            public string DismissedBy;

            public GateState()
            {
            }

            public bool IsValid() { return true; }
        }

        public sealed class GateDecision
        {
            // True ⇒ the shell should raise the modal window.
            public bool ShouldShowModal;

            // Reason code for audit/telemetry (e.g. "snooze_active", "newer_version_overrides_snooze").
            public string ReasonCode;

            // True ⇒ keep or show the red dot regardless of modal decision (available != "").
            public bool ShowRedDot;
        }
    }
}

/*
 * Records once, from remote configuration, whether journal-first sync is enabled, and reports the
 * matching mode label.
 */
namespace GalsaTra
{
    /// <summary>
    /// Modalità di sincronizzazione: JOURNAL_FIRST se abilitata dalla configurazione,
    /// altrimenti LEGACY_SCAN.
    /// </summary>
    public static class RuntimeMode
    {
        public static bool JournalFirstEnabled;
        public static bool Initialized;

        /// <summary>
        /// Sets Initialized so callers can tell an explicit false apart from the unset default,
        /// then logs the chosen mode.
        /// </summary>
        public static void Init(bool enabled)
        {
            JournalFirstEnabled = enabled;
            Initialized = true;
            FO.Log("SYNC_MODE=" + (enabled ? "JOURNAL_FIRST" : "LEGACY_SCAN") + " (init from remote config)");
        }

        public static string ModeLabel()
        {
            if (!JournalFirstEnabled) return "LEGACY_SCAN";
            return "JOURNAL_FIRST";
        }
    }
}

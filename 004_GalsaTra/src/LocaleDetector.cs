/*
 * Decides the interface language that UiText reads on every lookup. A non-empty test override wins
 * and is lowercased; otherwise the answer is always English. UserPref is stored here but Detect
 * never reads it.
 */
using System;

namespace GalsaTra
{
    /* (i18n) Locale runtime detect.
     *
     * Locale string canonica: "it" o "en" (lowercase, no region, no underscore).
     * Se OverrideLocaleForTest e' impostato vince lui, altrimenti "en".
     */
    public static class LocaleDetector
    {
        public const string LOCALE_IT = "it";
        public const string LOCALE_EN = "en";

        /* Override per test e forzatura manuale. */
        public static string OverrideLocaleForTest = null;

        /* User preference da settings.json. "auto" = default. */
        public static string UserPref = "auto";

        /* Detect attuale come stringa lowercase.
         * Cache-free: chiamato ad ogni render UI.
         */
        public static string Detect()
        {
            /* 1. Override: usato da tests */
            if (!string.IsNullOrEmpty(OverrideLocaleForTest))
            {
                // Any override value passes through. "IT" becomes "it", while "de" is returned as
                // "de", and UiText then reads the English slot for it.
                return OverrideLocaleForTest.ToLowerInvariant();
            }

            return LOCALE_EN;
        }

        /* Backward-compat helper (legacy bool API) */
        public static bool IsItalian()
        {
            return false;
        }
    }
}

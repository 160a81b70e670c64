/*
 * Formats dates in three shapes: a local dd/MM/yyyy HH:mm display form, an ISO round-trip UTC
 * form, and compact UTC stamps whose text order matches time order. The Now helpers read the UTC
 * clock at each call. UtcToLocalForUser converts a stored timestamp for display.
 */
using System;

namespace GalsaTra
{
    /// <summary>
    /// CTO-AF-28 §3.1/§3.5: helper canonici per formattazione date.
    /// ZERO occorrenze di `yyyy-MM-ddTHH:mm:ssZ` o `yyyy-MM-dd HH:mm` letterali ammesse fuori da questa classe.
    ///
    /// Forme usate:
    ///   - Forma A `dd/MM/yyyy HH:mm`: UI, email, listing fix (badge IN ATTESA, DerivedAt cards, NextRun).
    ///   - Forma K ISO round-trip UTC (`o`): correlation trail (forensico).
    ///   - Forma M `yyyyMMddHHmmss` 14 char: filesystem (backup .bak files, backup zip server, temp output).
    /// </summary>
    public static class DateFmt
    {
        /// <summary>Forma A user-facing locale: `dd/MM/yyyy HH:mm` da now UTC convertito local.</summary>
        public static string NowLocalForUser() => DateTime.UtcNow.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

        /// <summary>Forma K ISO round-trip UTC (correlation trail, audit forensico).</summary>
        public static string NowUtcIso() => DateTime.UtcNow.ToString("o");

        /// <summary>Forma M file timestamp (production default compact, alfabetico=cronologico).</summary>
        public static string NowUtcCompact() => DateTime.UtcNow.ToString("yyyyMMddHHmmss");

        /// <summary>Forma M file timestamp giorno-only (sparse, es. _debug-dump-YYYYMMDD.txt).</summary>
        public static string NowUtcDayCompact() => DateTime.UtcNow.ToString("yyyyMMdd");

        /// <summary>UTC -> local user display `dd/MM/yyyy HH:mm`. Guard MinValue (CLASSE-STATE-01).</summary>
        public static string UtcToLocalForUser(DateTime utc)
        {
            // MinValue stands for "no date" and gives an empty string before any time-zone
            // handling.
            if (utc == DateTime.MinValue) return "";
            // An Unspecified value is labelled UTC, so it is shifted to local time as a UTC value.
            // A Local value passes through ToLocalTime unchanged.
            if (utc.Kind == DateTimeKind.Unspecified) utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            // In this custom pattern, '/' and ':' are the current culture's date and time
            // separators, so the output can differ between machines.
            return utc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        }
    }
}

/*
 * Keeps, per site name, only the most recent authorized or rejected decision in memory and formats
 * it as a one-line status next to the site. Record replaces the entry under a lock, and Headline
 * reads it under the same lock.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// Grant Activity: l'ultima decisione (autorizzata o rifiutata) del
    /// replicator per ogni sito assegnato, da mostrare a fianco dello stato
    /// del sito.
    /// </summary>
    internal static class GrantActivityStore
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Keys compare case-insensitively, so "SiteA" and "sitea" share one entry. Each write
        /// replaces it, and no history is kept.
        /// </summary>
        private static readonly Dictionary<string, Rec> _last = new Dictionary<string, Rec>(StringComparer.OrdinalIgnoreCase);

        private sealed class Rec
        {
            public DateTime Utc;          // ora della registrazione (UTC)
            public string Author;         // username dell'autore, invariato
            public string Op;             // operazione
            public string Paths;          // percorsi coinvolti
            public string Outcome;        // "authorized" oppure "rejected" (solo questi)
            public string Reason;         // motivo, per i rifiuti
        }

        /// <summary>
        /// Registra l'ultima riga di Grant Activity di un sito.
        /// </summary>
        internal static void Record(string siteName, string author, string operation, string paths, string outcome, string reason)
        {
            // A null or empty site name is dropped without any record.
            if (string.IsNullOrEmpty(siteName)) return;
            // An empty author becomes GalsaTra user and an empty operation becomes ?. Any outcome
            // other than exactly "authorized", including case variants and null, is stored as
            // rejected.
            Rec r = new Rec {
                Utc     = DateTime.UtcNow,
                Author  = string.IsNullOrEmpty(author) ? "GalsaTra user" : author,
                Op      = string.IsNullOrEmpty(operation) ? "?" : operation,  // MKDIR / RMDIR / MV / RM / ATTRIB
                Paths   = paths ?? "",
                Outcome = (outcome == "authorized") ? "authorized" : "rejected",
                Reason  = reason ?? ""
            };
            // The record is built outside the lock, which covers only the dictionary write.
            lock (_lock) { _last[siteName] = r; }
        }

        private static string TypeLabel(string op)
        {
            // Upper-cases with the invariant culture, so the result does not depend on the user's
            // locale.
            if (!string.IsNullOrEmpty(op)) return op.ToUpperInvariant();
            return "?";
        }

        /// <summary>
        /// La riga da mettere accanto a un sito assegnato, oppure null se non
        /// c'e' stato alcun evento su quel sito: "✓" + dato se autorizzato,
        /// "✗" + dato + motivo se rifiutato.
        /// </summary>
        internal static string Headline(string siteName)
        {
            if (string.IsNullOrEmpty(siteName)) return null;
            Rec r;
            lock (_lock) { _last.TryGetValue(siteName, out r); }
            if (r == null) return null;
            // Example: Op MV with Paths A/B gives "MV A/B". If rejected with reason quota, the
            // result is "✗ MV A/B (rejected: quota)"; with no reason it is "✗ MV A/B (rejected)".
            string x = r.Op + (string.IsNullOrEmpty(r.Paths) ? "" : " " + r.Paths);
            if (r.Outcome == "authorized")
                return "✓ " + x;                      // "✓ MKDIR Entities/X"
            string why = string.IsNullOrEmpty(r.Reason) ? "" : ": " + r.Reason;
            return "✗ " + x + " (rejected" + why + ")";
        }
    }
}

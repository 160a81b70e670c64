/*
 * Creates correlation ids for sync attempts: "cor_" plus the first 12 hex digits of a new GUID.
 */
using System;
using System.Collections.Concurrent;

namespace GalsaTra
{
    // v13.1.6 Fase1: Diagnostics Spine helpers.
    // Componenti puri, senza dipendenze UI/expensive, chiamabili da SyncRunner
    // e dai test senza rompere Avalonia. Forniscono:
    //   - correlation_id per attempt di sync (tag tutti i log dell'attempt)
    internal static class DiagSpine
    {
        public static string NewCorrId()
        {
            try
            {
                return "cor_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            }
            catch
            {
                // Every failed generation returns this same constant, so those attempts share one
                // id.
                return "cor_unknown";
            }
        }
    }
}

/*
 * Holds the outcome of a cloud-drive check: which provider was found, which source it was inferred
 * from, its root, and the ready-made warning texts.
 */
using Microsoft.Win32;

namespace GalsaTra
{
    /// <summary>
    /// Esito della detection: il provider rilevato (se c'e') + i testi pronti per l'avviso.
    /// Quando nessun client e' attivo, Provider resta None e IsDetected e' false.
    /// </summary>
    public class CloudDriveDetection
    {
        public CloudDriveProvider Provider = CloudDriveProvider.None;
        /// <summary>
        /// Derived from Provider, so setting Provider to any value other than None is enough to
        /// mark a detection.
        /// </summary>
        public bool IsDetected => Provider != CloudDriveProvider.None;

        // Codice di provenienza (log/telemetria): da quale fonte abbiamo inferito il provider.
        public string ReasonCode = "";
        // Root reale scoperta; vuoto se non rilevato.
        public string DetectedRoot = "";

        // Testi gia' tradotti del dialog/toast, nella lingua in config.
        public string WarningTitle = "";
        public string WarningText = "";
        public string WarningBadge = "";
        public string WarningAction = "";
    }
}

/*
 * Keeps one persisted on/off flag that, when on, makes Resolve return ResolverMode.FullSafe
 * whatever mode is configured. The flag is read from a text file on first use after Init and
 * written back on every change, and all access goes through _lock.
 */
using System;
using System.IO;

namespace GalsaTra
{
    /// <summary>
    /// LE Escape Hatch — force_full_safe mode persistente.
    /// Sblocco emergenza: se il mode configurato produce
    /// stati bloccanti inattesi, utente può forzare mode FULL_SAFE
    /// persistente finchè non viene esplicitamente rimosso.
    /// </summary>
    public static class LEEscapeHatch
    {
        private static readonly object _lock = new object();
        private static string _persistPath;
        private static bool _forceFullSafe = false;
        /// <summary>
        /// Reset to false by Init so the next read reloads from the new path, and set true before
        /// reading so a missing or failing file is not retried.
        /// </summary>
        private static bool _loaded = false;

        public static void Init(string persistPath)
        {
            lock (_lock)
            {
                _persistPath = persistPath;
                _loaded = false;
                LoadIfNeeded();
            }
        }

        private static void LoadIfNeeded()
        {
            if (_loaded) return;
            _loaded = true;
            if (string.IsNullOrEmpty(_persistPath)) return;
            try
            {
                if (File.Exists(_persistPath))
                {
                    var content = File.ReadAllText(_persistPath).Trim();
                    // Only 1 or true in any case, after trimming, turn the flag on. A missing file
                    // leaves the current in-memory value as it was instead of clearing it.
                    _forceFullSafe = (content == "1" || content.Equals("true", StringComparison.OrdinalIgnoreCase));
                }
            }
            catch { }
        }

        /// <summary>True se utente ha forzato il mode FULL_SAFE escape hatch.</summary>
        public static bool IsForceFullSafe()
        {
            lock (_lock)
            {
                LoadIfNeeded();
                return _forceFullSafe;
            }
        }

        /// <summary>Imposta escape hatch on/off. Effetto immediato + persistente.</summary>
        public static void SetForceFullSafe(bool on)
        {
            lock (_lock)
            {
                LoadIfNeeded();
                // The in-memory value changes even when the file write fails, so the switch holds
                // for this process but may not survive a restart.
                _forceFullSafe = on;
                try
                {
                    if (!string.IsNullOrEmpty(_persistPath))
                    {
                        string dir = Path.GetDirectoryName(_persistPath);
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        File.WriteAllText(_persistPath, on ? "1" : "0");
                    }
                }
                catch { }
                try { FO.Log("LE_ESCAPE_HATCH forceFullSafe=" + on); } catch { }
            }
        }

        /// <summary>Resolver: se escape hatch ON → FULL_SAFE forzato, ignora configured mode.</summary>
        public static ResolverMode Resolve(ResolverMode configured)
        {
            if (IsForceFullSafe()) return ResolverMode.FullSafe;
            return configured;
        }
    }
}

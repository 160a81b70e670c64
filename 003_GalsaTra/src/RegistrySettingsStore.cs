/*
 * Stores string settings as REG_SZ values under HKEY_CURRENT_USER. Every key path first goes
 * through P, which adds the optional prefix. Reads and deletes swallow errors, while SetString
 * lets registry exceptions reach the caller.
 */
using System;
using System.Runtime.Versioning;

using Microsoft.Win32;

namespace GalsaTra
{
    /// <summary>
    /// Windows <see cref="ISettingsStore"/> over HKEY_CURRENT_USER.
    /// <list type="bullet">
    /// <item><description>values are stored verbatim as REG_SZ.</description></item>
    /// <item><description>only write when the value differs.</description></item>
    /// <item><description>create the key if needed; absent value/key reads as null.</description></item>
    /// </list>
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class RegistrySettingsStore : ISettingsStore
    {
        private readonly string _prefix;
        public RegistrySettingsStore() : this("") { }
        /// <summary>
        /// The prefix gets exactly one trailing backslash, so "Software\App\" and "Software\App"
        /// both become "Software\App\" and P can append a path directly.
        /// </summary>
        public RegistrySettingsStore(string prefix) { _prefix = String.IsNullOrEmpty(prefix) ? "" : prefix.TrimEnd('\\') + "\\"; }

        public string BackendName { get { return "registry-hkcu"; } }

        /// <summary>
        /// Null becomes empty and outer backslashes are trimmed, so an empty path maps to the
        /// prefix alone.
        /// </summary>
        private string P(string keyPath) { return _prefix + (keyPath ?? "").Trim('\\'); }

        /// <summary>Returns null when the value or key is absent.</summary>
        public string GetString(string keyPath, string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(P(keyPath)))
                    return k == null ? null : k.GetValue(name ?? "") as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Write only when different; creates the key when it does not exist. An empty value is written
        /// as an empty REG_SZ. Returns true iff this call changed the value, false when the value was
        /// already equal or nothing was written.
        /// </summary>
        public bool SetString(string keyPath, string name, string value)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(P(keyPath)))
            {
                if (k == null) return false;                 // nothing written
                string cur = k.GetValue(name ?? "") as string;
                // A missing value or a non-string value counts as different and is overwritten; a
                // null value is compared and stored as empty.
                if (cur != null) { if (String.Equals(cur, value ?? "", StringComparison.Ordinal)) return false; } // same value: no write
                k.SetValue(name ?? "", value ?? "", RegistryValueKind.String);
                return true;                                 // value changed
            }
        }

        /// <summary>A missing key or value is a no-op, not an exception.</summary>
        public void DeleteValue(string keyPath, string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(P(keyPath), true))
                    if (k != null) k.DeleteValue(name ?? "", false);   // throwOnMissingValue=false
            }
            catch { }
        }

        /// <summary>
        /// Removes the key and all its subkeys. Deleting an already-absent key is a no-op.
        /// Refuses an empty or all-backslash key path.
        /// </summary>
        public void DeleteTree(string keyPath)
        {
            // The check looks at the path before the prefix is added, so an empty path is refused
            // even when a prefix is set, and this call never deletes the prefix key itself.
            if (String.IsNullOrEmpty((keyPath ?? "").Trim('\\'))) throw new ArgumentException("empty key path", "keyPath");
            try { Registry.CurrentUser.DeleteSubKeyTree(P(keyPath), false); }   // throwOnMissingSubKey=false: NO-OP when absent
            catch { }
        }
    }
}

/*
 * Keeps stored passwords as Base64 DPAPI blobs bound to the current Windows user, while still
 * reading older entries that hold the password in plain text. Encrypt and Decrypt are the two
 * halves of one round trip. GetPassword reads PaEnc through Decrypt and falls back to Pa.
 * MigrateSite moves Pa into PaEnc through Encrypt and empties Pa only after encryption succeeded.
 * The two snapshot-token members only record the call under their own name.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace GalsaTra
{
    /// <summary>
    /// Password storage via Windows Data Protection API.
    ///
    /// Why DPAPI: GalsaTra.sites.json is stored on disk in a user-readable
    /// location. Storing plaintext FTP passwords there is a credential leak
    /// waiting to happen — anyone with a copy of the file gets full FTP
    /// access to every site.
    ///
    /// DPAPI ties the ciphertext to the current Windows user account
    /// (DataProtectionScope.CurrentUser). Decryption requires
    /// Win-account-level access — which an attacker on a different machine
    /// cannot obtain.
    ///
    /// Compatibility: SiteConfig.PaEnc is an additive field. Existing
    /// GalsaTra.sites.json files without PaEnc have Pa (cleartext) which
    /// still works via the GetPassword fallback. New saves prefer PaEnc.
    /// </summary>
    public static class SecretStore
    {
        // ---------- Token Snapshot PHP (SC) ----------

        /// <summary>
        /// Retired snapshot token lookup: counts the call and always
        /// returns null.
        /// </summary>
        internal static string GetSnapshotToken(SC site)
        {
            // The site argument is never read; the call is recorded under this method's name
            // before the null return.
            LegacyRetired.CountSnapshotPhpCall("SecretStore.GetSnapshotToken");
            return null;
        }

        /// <summary>
        /// Retired snapshot token setter: bookkeeping no-op, nothing is
        /// persisted.
        /// </summary>
        internal static void SetSnapshotToken(SC site, string token)
        {
            LegacyRetired.CountSnapshotPhpCall("SecretStore.SetSnapshotToken");
        }

        /// <summary>
        /// Encrypt a UTF-8 string with DPAPI (CurrentUser scope).
        /// Output is Base64 of the protected bytes; safe to embed in JSON.
        /// Returns empty string if input is null/empty (preserves "no password").
        /// </summary>
        public static string Encrypt(string clearText)
        {
            // Null and empty both map to "", the same value a DPAPI failure yields below, so the
            // result alone cannot tell "no password" from a failed encryption.
            if (string.IsNullOrEmpty(clearText)) return "";
            try
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(clearText);
                // The optional entropy is null, so only the user scope binds the blob; Decrypt
                // also passes null, and the two must match for Unprotect to succeed.
                byte[] protectedBytes = ProtectedData.Protect(
                    bytes, null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(protectedBytes);
            }
            catch
            {
                // DPAPI failure (non-Windows host, missing user profile),
                // return empty so the caller can fall back to cleartext.
                return "";
            }
        }

        /// <summary>
        /// Decrypt a Base64 DPAPI blob back to the original string.
        /// Returns null on any decryption failure (wrong user, corrupted
        /// blob, missing DPAPI service); caller decides what fallback to
        /// use. Empty input returns null (not empty) so "absent" is
        /// distinguishable from "empty password".
        /// </summary>
        public static string Decrypt(string base64Encrypted)
        {
            if (string.IsNullOrEmpty(base64Encrypted)) return null;
            try
            {
                // Text that is not valid Base64 throws here and lands in the catch, so malformed
                // text and a blob from another user both give null.
                byte[] protectedBytes = Convert.FromBase64String(base64Encrypted);
                byte[] clearBytes = ProtectedData.Unprotect(
                    protectedBytes, null, DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(clearBytes);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Helper for code that needs the cleartext password.
        /// 1) Try PaEnc (DPAPI-encrypted) — preferred path.
        /// 2) If decryption fails, log it and fall back to Pa (legacy
        ///    cleartext field) for migration.
        /// Use this from FtpClient/HttpClient instead of `site.Pa` directly.
        /// </summary>
        public static string GetPassword(SC site)
        {
            // Example: if PaEnc holds a blob from another Windows account, Decrypt fails, the log
            // line is written and Pa is returned as is. If PaEnc is empty, no decryption or
            // logging happens at all.
            if (!string.IsNullOrEmpty(site.PaEnc))
            {
                string clear = Decrypt(site.PaEnc);
                if (clear != null) return clear;
                // Decryption failed — try legacy field.
                FO.Log($"CONFIG: decrypt password fallito per {site.Ho}, uso fallback chiaro");
            }
            // Pa is returned unchecked, so after a successful MigrateSite has emptied Pa, a failed
            // decrypt yields an empty string here.
            return site.Pa;
        }

        /// <summary>
        /// Migrate a SiteConfig from cleartext Pa to encrypted PaEnc.
        /// No-op if PaEnc already set or Pa empty. After migration, Pa is
        /// cleared so subsequent saves don't write it back to disk.
        ///
        /// Caller is responsible for calling SiteConfig.Save() to persist.
        /// </summary>
        public static void MigrateSite(SC site)
        {
            if (string.IsNullOrEmpty(site.Pa)) return;       // nothing to migrate
            if (!string.IsNullOrEmpty(site.PaEnc)) return;   // already encrypted
            // If Encrypt fails it returns "", so PaEnc stays empty and Pa keeps the password; the
            // next call retries because the PaEnc guard above still passes.
            site.PaEnc = Encrypt(site.Pa);
            if (!string.IsNullOrEmpty(site.PaEnc))
            {
                site.Pa = "";
                FO.Log($"CONFIG: password migrata a DPAPI per {site.Ho}");
            }
        }
    }
}

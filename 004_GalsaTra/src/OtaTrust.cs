/*
 * The trust boundary of the Windows updater. ParseEnvelope reads manifest.php's answer: update
 * (bool), and when an update is offered the signing key id, the manifest bytes in base64 and their
 * signature. VerifyEnvelope accepts a manifest only when a trusted key signed exactly those bytes
 * and the signed fields hold: format and platform, expiry, a serial above the last accepted one, a
 * version newer than the running one (older only for a signed rollback), a 64-hex sha256, a size
 * within bounds and a release URL under the allowed prefix. CheckSizeAndSha and CheckDownloadedFile
 * hold a downloaded binary to the signed size and hash. TrustedKeys maps key ids to RSA public keys
 * in XML form; VerifySignature checks an RSA PKCS#1 SHA-256 signature, 2048 bits at least. The
 * same pair serves the macOS updater's options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    /// <summary>The signed fields of one release, as VerifyEnvelope accepted them.</summary>
    public sealed class OtaManifest
    {
        public string Kid = "", Version = "", MinVersion = "", Url = "", Sha256 = "", Notes = "",
               IssuedUtc = "", Channel = "";
        public long Serial, Size;
        public bool Force, Rollback;
        public DateTime ExpiresUtc;
    }

    public static class OtaTrust
    {
        public const string ManifestFormat = "galsatra-ota-win-manifest-v1";
        public const string ManifestPlatform = "win";
        /// <summary>Every signed release URL must start with this prefix.</summary>
        public const string AllowedReleasePrefix = "https://updates.example/ota/releases/win/";
        public const long MaxPackageBytes = 1024L * 1024 * 1024;
        private const int MaxManifestBytes = 65536;
        private const int MinKeyBits = 2048;

        private static readonly Regex V4 = new Regex(@"^\d{1,5}\.\d{1,5}\.\d{1,5}(\.\d{1,6})?$", RegexOptions.CultureInvariant);
        private static readonly Regex Hex64 = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Key id to RSA public key (XML). The first commit ships no release key, so the map is
        /// empty and every manifest is refused with unknown_kid: no update is ever installed
        /// unsigned.
        /// </summary>
        public static IReadOnlyDictionary<string, string> TrustedKeys { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>(public key XML, signed bytes, signature) → true only for a valid signature.</summary>
        public static readonly Func<string, byte[], byte[], bool> VerifySignature =
            (key, data, sig) => CoreOtaSignature.VerifyPkcs1Sha256(key, data, sig, MinKeyBits);

        public sealed class Envelope
        {
            public bool Ok;
            public string Error = "";
            public bool Update;
            public string Kid = "", ManifestB64 = "", SigB64 = "";
        }

        public sealed class Verified
        {
            public bool Ok;
            public string Reason = "";
            public OtaManifest Manifest;
        }

        /// <summary>
        /// Reads manifest.php's body. Ok is false (with Error) for a body that is not a JSON object,
        /// lacks a boolean update, or offers an update without kid, manifest_b64 and sig_b64.
        /// </summary>
        public static Envelope ParseEnvelope(string body)
        {
            var e = new Envelope();
            var root = OtaJson.ParseObject((body ?? "").Trim());
            if (root == null) { e.Error = "envelope_not_json"; return e; }
            OtaJson.Val up;
            if (!root.TryGetValue("update", out up) || up == null || up.Kind != 'b') { e.Error = "envelope_update_missing"; return e; }
            e.Update = up.Text == "true";
            e.Kid = OtaJson.Str(root, "kid") ?? "";
            e.ManifestB64 = OtaJson.Str(root, "manifest_b64") ?? "";
            e.SigB64 = OtaJson.Str(root, "sig_b64") ?? "";
            if (e.Update && (e.Kid.Length == 0 || e.ManifestB64.Length == 0 || e.SigB64.Length == 0))
            { e.Error = "envelope_incomplete"; return e; }
            e.Ok = true;
            return e;
        }

        public static Verified VerifyEnvelope(Envelope env, string localVersion, long lastAcceptedSerial, DateTime nowUtc)
        {
            if (env == null || !env.Ok || !env.Update) return Fail("no_signed_offer");
            string key;
            if (env.Kid.Length == 0 || !TrustedKeys.TryGetValue(env.Kid, out key)) return Fail("unknown_kid");

            byte[] bytes, sig;
            try { bytes = Convert.FromBase64String(env.ManifestB64); sig = Convert.FromBase64String(env.SigB64); }
            catch (FormatException) { return Fail("manifest_b64_invalid"); }
            if (bytes.Length == 0 || bytes.Length > MaxManifestBytes) return Fail("manifest_size");

            // The signature covers the raw bytes and is checked before they are decoded or parsed.
            bool sigOk;
            try { sigOk = sig.Length != 0 && VerifySignature(key, bytes, sig); }
            catch (System.Security.Cryptography.CryptographicException) { sigOk = false; }
            if (!sigOk) return Fail("bad_signature");

            string text;
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { return Fail("manifest_not_utf8"); }
            var d = OtaJson.ParseObject(text.Trim());
            if (d == null) return Fail("manifest_malformed");

            if (OtaJson.Str(d, "format") != ManifestFormat) return Fail("wrong_format");
            if (OtaJson.Str(d, "platform") != ManifestPlatform) return Fail("wrong_platform");
            var m = new OtaManifest { Kid = env.Kid };
            if (!TryUtc(OtaJson.Str(d, "expires_utc"), out m.ExpiresUtc)) return Fail("expires_invalid");
            if (m.ExpiresUtc <= nowUtc) return Fail("expired");
            m.IssuedUtc = OtaJson.Str(d, "issued_utc") ?? "";
            DateTime issued;
            if (TryUtc(m.IssuedUtc, out issued) && issued > nowUtc.AddDays(1)) return Fail("issued_in_future");
            long? serial = OtaJson.Int(d, "serial");
            if (!serial.HasValue || serial.Value <= 0) return Fail("serial_invalid");
            m.Serial = serial.Value;
            if (m.Serial <= lastAcceptedSerial) return Fail("replayed_serial");
            if (!Bool(d, "force", out m.Force) || !Bool(d, "rollback", out m.Rollback)) return Fail("manifest_malformed");
            m.Version = OtaJson.Str(d, "version") ?? "";
            if (!V4.IsMatch(m.Version)) return Fail("version_invalid");
            int cmp = OTAUtil.CompareVersions(m.Version, localVersion ?? "");
            // A signed rollback names an older build on purpose; anything else must be newer.
            if (m.Rollback ? cmp >= 0 : cmp <= 0) return Fail(m.Rollback ? "rollback_not_older" : "not_newer");
            m.MinVersion = OtaJson.Str(d, "min_version") ?? "";
            if (m.MinVersion.Length > 0 && !V4.IsMatch(m.MinVersion)) return Fail("min_version_invalid");
            m.Sha256 = OtaJson.Str(d, "sha256") ?? "";
            if (!Hex64.IsMatch(m.Sha256)) return Fail("sha256_invalid");
            long? size = OtaJson.Int(d, "size");
            if (!size.HasValue || size.Value <= 0 || size.Value > MaxPackageBytes) return Fail("size_invalid");
            m.Size = size.Value;
            m.Url = OtaJson.Str(d, "url") ?? "";
            if (!IsAllowedReleaseUrl(m.Url)) return Fail("url_not_allowed");
            m.Notes = OtaJson.Str(d, "notes") ?? "";
            m.Channel = OtaJson.Str(d, "channel") ?? "";
            return new Verified { Ok = true, Manifest = m };
        }

        /// <summary>
        /// True for an https URL under AllowedReleasePrefix naming one .exe file, with no query,
        /// fragment, further folder or dot segment.
        /// </summary>
        public static bool IsAllowedReleaseUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || !url.StartsWith(AllowedReleasePrefix, StringComparison.Ordinal)) return false;
            string name = url.Substring(AllowedReleasePrefix.Length);
            return Regex.IsMatch(name, @"^[A-Za-z0-9_-][A-Za-z0-9._-]*\.exe$", RegexOptions.CultureInvariant)
                && !name.Contains("..");
        }

        /// <summary>Null when the bytes counted and their hash match the manifest, else the failing check.</summary>
        public static string CheckSizeAndSha(long size, string sha256Hex, OtaManifest m)
        {
            if (m == null) return "no_manifest";
            if (size != m.Size) return "size_mismatch";
            if (!string.Equals((sha256Hex ?? "").ToLowerInvariant(), m.Sha256, StringComparison.Ordinal)) return "sha256_mismatch";
            return null;
        }

        /// <summary>Hashes the file on disk again and holds it to the manifest; null when it matches.</summary>
        public static string CheckDownloadedFile(string path, OtaManifest m)
        {
            if (m == null) return "no_manifest";
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "file_missing";
            try { return CheckSizeAndSha(new FileInfo(path).Length, OTAUtil.ComputeSHA256(path), m); }
            catch (IOException) { return "file_unreadable"; }
            catch (UnauthorizedAccessException) { return "file_unreadable"; }
        }

        private static Verified Fail(string reason) => new Verified { Ok = false, Reason = reason };

        private static bool TryUtc(string s, out DateTime utc)
        {
            return DateTime.TryParse(s ?? "", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc) && !string.IsNullOrEmpty(s);
        }

        // A missing member counts as false; a present one must be a JSON boolean.
        private static bool Bool(Dictionary<string, OtaJson.Val> d, string key, out bool value)
        {
            value = false;
            OtaJson.Val v;
            if (!d.TryGetValue(key, out v) || v == null) return true;
            if (v.Kind != 'b') return false;
            value = v.Text == "true";
            return true;
        }
    }
}

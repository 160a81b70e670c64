/*
 * Holds the updater's configuration and the data it passes around: a release manifest, an update
 * offer that carries that manifest along with base64 manifest and signature text, and a
 * pass-or-fail result. MacUpdaterOptions supplies endpoints, limits, optional trust hooks and an
 * optional clock. The other types are plain holders with no shared state.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalsaTra.MacOta
{
    public sealed class MacUpdaterOptions
    {
        public string VersionUrl { get; set; } = "https://updates.example/api/ota/version.php";
        public string AllowedPackagePrefix { get; set; } =
            "https://updates.example/ota/releases/mac/";
        public string BundleId { get; set; } = "com.example.client";
        public string TeamId { get; set; } = "";
        public string CurrentVersion { get; set; } = "";
        public string AppPath { get; set; } = "";
        public string StateDir { get; set; } = "";
        /// <summary>
        /// The L suffix keeps the product in long arithmetic: 1024 × 1024 × 1024 = 1,073,741,824
        /// bytes.
        /// </summary>
        public long MaxPackageBytes { get; set; } = 1024L * 1024 * 1024;
        public int HealthTimeoutSeconds { get; set; } = 120;
        public Action<string>? Log { get; set; }
        public string InstallId { get; set; } = "";

        /// <summary>
        /// Defaults to true when the runtime cannot generate code dynamically, as under native AOT,
        /// and to false otherwise.
        /// </summary>
        public bool InProcessAtomicSwap { get; set; } =
            !System.Runtime.CompilerServices.RuntimeFeature.IsDynamicCodeSupported;

        public IReadOnlyDictionary<string, string>? TrustedKeys { get; set; }
        public Func<string, byte[], byte[], bool>? VerifySignature { get; set; }
        public long SerialFloor { get; set; } = 0;
        public Func<DateTime>? UtcNow { get; set; }
    }

    public sealed class MacManifest
    {
        public string Kid = "", Version = "", Arch = "", Url = "", Sha256 = "", MinVersion = "",
               Channel = "", BundleId = "", Notes = "";
        public long Serial, Size;
        public bool Force, Rollback;
        public DateTime ExpiresUtc;
    }

    public sealed class MacUpdateOffer
    {
        public string ReleaseState = "", Reason = "", Version = "", MinimumVersion = "", Url = "",
               Sha256 = "", Notes = "", Arch = "", Kid = "", ManifestB64 = "", SigB64 = "";
        public long Size;
        public bool ForceUpdate;
        /// <summary>
        /// The null! only silences the nullable warning, so this reads as null until something
        /// assigns it.
        /// </summary>
        public MacManifest Manifest = null!;
    }

    public sealed class MacUpdateResult
    {
        /// <summary>
        /// The private setters mean values can only be set through Success and Fail.
        /// </summary>
        public bool Ok { get; private set; }
        public string Reason { get; private set; } = "";
        public MacUpdateOffer? Offer { get; private set; }
        public string? Path { get; private set; }
        /// <summary>
        /// Success leaves Reason empty, and Fail leaves Path null.
        /// </summary>
        public static MacUpdateResult Success(MacUpdateOffer? o = null, string? path = null) =>
            new MacUpdateResult { Ok = true, Offer = o, Path = path };
        public static MacUpdateResult Fail(string reason, MacUpdateOffer? o = null) =>
            new MacUpdateResult { Ok = false, Reason = reason, Offer = o };
        /// <summary>
        /// A failure created with an empty reason prints as an empty string.
        /// </summary>
        public override string ToString() => Ok ? "ok" : Reason;
    }

}

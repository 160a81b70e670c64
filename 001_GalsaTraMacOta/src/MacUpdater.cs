/*
 * Runs a staged update in a fixed call order. CheckAsync parses and evaluates the offer and
 * verifies the signed manifest. DownloadAsync streams the package while hashing it. Prepare
 * extracts and checks the bundle beside the installed app, and Apply hands the swap to a detached
 * shell script. Every later step re-checks IsVerified, and the C# code and the script share one
 * state directory: pending-update ("serial version"), healthy-version from MarkHealthy,
 * failed-version from the script's rollback, and accepted-serial, which raises the replay floor
 * only after a healthy start.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalsaTra.MacOta;

public static class MacUpdater
{
    /// <summary>
    /// Name of the file the script polls after launching the new bundle; the update counts as good
    /// only when the file's whole content equals the target version string.
    /// </summary>
    public const string HealthFileName = "healthy-version";
    /// <summary>
    /// Exact values the signed manifest must carry in "format" and "product"; any other value,
    /// including a missing field, fails verification.
    /// </summary>
    public const string ManifestFormat = "galsatra-ota-mac-manifest-v1";
    public const string ManifestProduct = "GalsaTra-mac";
    /// <summary>
    /// Holds the highest manifest serial that led to a healthy start; LastAcceptedSerial reads it
    /// to refuse replayed manifests.
    /// </summary>
    public const string AcceptedSerialFile = "accepted-serial";
    /// <summary>
    /// Written by ApplyWith as "serial version" before the script runs, and cleared by MarkHealthy
    /// or by the script's drop_pending. The script removes it under this same literal name, so both
    /// must change together.
    /// </summary>
    public const string PendingFile = "pending-update";
    /// <summary>
    /// Flags value passed to renamex_np by RenameSwap; a zero return is taken to mean the two paths
    /// have exchanged places.
    /// </summary>
    private const uint RENAME_SWAP = 2u;

    /// <summary>
    /// Shell script run detached with arguments pid, current bundle, new bundle, health mark,
    /// timeout, log, version, mode and an optional wait count. It polls every 0.1 s until the old
    /// pid exits, then either keeps an already swapped bundle or moves current to the hidden
    /// .previous sibling and new into place. It starts the new binary and waits up to timeout×10
    /// polls for the mark to equal the version. Otherwise it stops the process, writes
    /// failed-version and moves .previous back. Exit codes: 0 healthy, 1 aborted before the new
    /// version ran, 2 rolled back, 3 rollback failed.
    /// </summary>
    public const string ApplyScript =
        "#!/bin/sh\n" +
        "# GalsaTra - sostituzione dell'app dopo un aggiornamento verificato (scritto da MacUpdater; vedi client/mac/MacUpdater.md)\n" +
        "set -u\n" +
        "PID=$1; CUR=$2; NEW=$3; MARK=$4; TMO=$5; LOG=$6; VER=$7; MODE=${8:-move}; WAIT=${9:-600}\n" +
        "PREV=\"$(dirname \"$CUR\")/.GalsaTra.app.previous\"\n" +
        "FAILED=\"$(dirname \"$CUR\")/.GalsaTra.app.failed\"\n" +
        "# la cartella di appoggio esiste solo nel modo move: nel modo swapped l app l ha gia tolta e STAGE resta vuota\n" +
        "# (mai la cartella che contiene le applicazioni)\n" +
        "STAGE=\"\"\n" +
        "if [ \"$MODE\" != swapped ]; then STAGE=$(dirname \"$NEW\"); fi\n" +
        "log() { printf '%s %s\\n' \"$(date -u +%Y-%m-%dT%H:%M:%SZ)\" \"$*\" >> \"$LOG\"; }\n" +
        "# uscita prima che la nuova versione parta: niente piu in corso (pending-update, MacUpdater.PendingFile) e nessun\n" +
        "# failed-version (la nuova non ha mai girato: si puo riprovare). Prima pending-update restava per sempre.\n" +
        "drop_pending() { rm -f \"$(dirname \"$MARK\")/pending-update\"; log \"pending-update removed\"; }\n" +
        "log \"start version=$VER pid=$PID mode=$MODE\"\n" +
        "i=0\n" +
        "while kill -0 \"$PID\" 2>/dev/null; do\n" +
        "  i=$((i + 1))\n" +
        "  if [ \"$i\" -gt \"$WAIT\" ]; then\n" +
        "    log \"old app did not exit: abort\"\n" +
        "    if [ \"$MODE\" = swapped ]; then mv \"$CUR\" \"$FAILED\" && mv \"$PREV\" \"$CUR\"; else rm -rf \"$STAGE\"; fi\n" +
        "    drop_pending\n" +
        "    exit 1\n" +
        "  fi\n" +
        "  sleep 0.1\n" +
        "done\n" +
        "rm -f \"$MARK\"\n" +
        "if [ \"$MODE\" = swapped ]; then\n" +
        "  if [ ! -d \"$PREV\" ] || [ ! -d \"$CUR\" ]; then log \"swapped mode without both bundles: abort\"; [ -d \"$CUR\" ] || mv \"$PREV\" \"$CUR\"; drop_pending; open \"$CUR\"; exit 1; fi\n" +
        "  rm -rf \"$FAILED\"\n" +
        "  log \"bundle already swapped atomically by the app\"\n" +
        "else\n" +
        "  rm -rf \"$PREV\" \"$FAILED\"\n" +
        "  if ! mv \"$CUR\" \"$PREV\"; then log \"move current aside failed\"; rm -rf \"$STAGE\"; drop_pending; open \"$CUR\"; exit 1; fi\n" +
        "  if ! mv \"$NEW\" \"$CUR\"; then\n" +
        "    log \"move new into place failed: restoring\"\n" +
        "    mv \"$PREV\" \"$CUR\"; rm -rf \"$STAGE\"; drop_pending; open \"$CUR\"; exit 1\n" +
        "  fi\n" +
        "  rmdir \"$STAGE\" 2>/dev/null || rm -rf \"$STAGE\"\n" +
        "fi\n" +
        "\"$CUR/Contents/MacOS/GalsaTra\" </dev/null >/dev/null 2>&1 &\n" +
        "NEWPID=$!\n" +
        "log \"started version=$VER pid=$NEWPID\"\n" +
        "t=0\n" +
        "lim=$((TMO * 10))\n" +
        "while :; do\n" +
        "  if [ -f \"$MARK\" ] && [ \"$(cat \"$MARK\" 2>/dev/null)\" = \"$VER\" ]; then log \"healthy version=$VER\"; exit 0; fi\n" +
        "  t=$((t + 1))\n" +
        "  if [ \"$t\" -gt \"$lim\" ]; then break; fi\n" +
        "  sleep 0.1\n" +
        "done\n" +
        "log \"no health signal from $VER within ${TMO}s: rollback\"\n" +
        "kill \"$NEWPID\" 2>/dev/null\n" +
        "( sleep 5; kill -9 \"$NEWPID\" 2>/dev/null ) &\n" +
        "WD=$!\n" +
        "wait \"$NEWPID\" 2>/dev/null\n" +
        "kill \"$WD\" 2>/dev/null\n" +
        "log \"stopped pid=$NEWPID\"\n" +
        "printf '%s' \"$VER\" > \"$(dirname \"$MARK\")/failed-version\"\n" +
        "if mv \"$CUR\" \"$FAILED\" && mv \"$PREV\" \"$CUR\"; then\n" +
        "  log \"rollback done\"\n" +
        "  open \"$CUR\"\n" +
        "  exit 2\n" +
        "fi\n" +
        "log \"ROLLBACK FAILED: previous version left at $PREV\"\n" +
        "exit 3\n";

    private static readonly Regex V4 = new(@"^\d{1,5}\.\d{1,5}\.\d{1,5}\.\d{1,6}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts lowercase hex only, which is why ParseOffer lowercases the offer hash; the manifest
    /// hash is not lowercased, so an uppercase manifest hash fails.
    /// </summary>
    private static readonly Regex Hex64 = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Exactly ten uppercase letters or digits; it also limits the text that DesignatedRequirement
    /// splices between quotes.
    /// </summary>
    private static readonly Regex Team = new("^[A-Z0-9]{10}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Install ids outside 8–80 characters of letters, digits, underscore and hyphen are left out
    /// of the check request.
    /// </summary>
    private static readonly Regex InstallForm = new("^[A-Za-z0-9_-]{8,80}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Binds the libSystem rename call; both paths are marshalled as UTF-8 strings.
    /// </summary>
    [DllImport("libSystem.dylib", EntryPoint = "renamex_np", SetLastError = true)]
    private static extern int renamex_np(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string from,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string to,
        uint flags);

    /// <summary>
    /// Query value for the running process architecture; anything other than Arm64 or X64 asks for
    /// the universal build.
    /// </summary>
    public static string ArchParam(Architecture a) => a switch
    {
        Architecture.Arm64 => "arm64",
        Architecture.X64 => "x64",
        _ => "universal"
    };

    /// <summary>
    /// Returns a fragment starting with "&amp;" because it is appended after the platform and arch
    /// parameters. A null, blank or ill-formed id yields an empty string, so the parameter is
    /// omitted.
    /// </summary>
    public static string InstallQuery(string installId)
    {
        var id = (installId ?? "").Trim();
        return InstallForm.IsMatch(id) ? "&install=" + Uri.EscapeDataString(id) : "";
    }

    public static int CompareVersions(string a, string b)
    {
        var pa = a.Split('.');
        var pb = b.Split('.');
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length ? long.Parse(pa[i], CultureInfo.InvariantCulture) : 0L;
            var y = i < pb.Length ? long.Parse(pb[i], CultureInfo.InvariantCulture) : 0L;
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }

    /// <summary>
    /// Reads the unsigned offer. It returns null for malformed JSON, a non-object root or a
    /// platform other than "mac", and Evaluate reports that as offer_malformed. Missing or
    /// non-string fields become empty strings instead of failing here, leaving each rule to
    /// Evaluate and VerifyManifest.
    /// </summary>
    public static MacUpdateOffer? ParseOffer(string json)
    {
        try
        {
            // With a depth limit of 8, deeper nesting throws JsonException, which is caught below
            // as a malformed offer.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (Str(root, "platform") != "mac") return null;
            var offer = new MacUpdateOffer
            {
                ReleaseState = Str(root, "release_state"),
                Reason = Str(root, "reason"),
                Version = Str(root, "current_version"),
                MinimumVersion = Str(root, "minimum_version"),
                Url = Str(root, "download_url"),
                Sha256 = Str(root, "sha256").ToLowerInvariant(),
                Notes = Str(root, "notes"),
                Arch = Str(root, "arch"),
                Kid = Str(root, "kid"),
                ManifestB64 = Str(root, "manifest_b64"),
                SigB64 = Str(root, "sig_b64")
            };
            // Size is taken only when it is an integral number in long range; otherwise it stays
            // at its default and Evaluate's size check decides.
            if (root.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Number && size.TryGetInt64(out var n))
                offer.Size = n;
            // Only a real JSON boolean sets ForceUpdate, so a string such as "true" is ignored;
            // VerifyManifest later overwrites the value with the signed one.
            if (root.TryGetProperty("force_update", out var force)
                && (force.ValueKind == JsonValueKind.True || force.ValueKind == JsonValueKind.False))
                offer.ForceUpdate = force.GetBoolean();
            return offer;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Yields "" for a missing key or any non-string value, so numbers or nulls in string fields
    /// compare as empty.
    /// </summary>
    private static string Str(JsonElement r, string k)
    {
        if (!r.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.String) return "";
        return v.GetString() ?? "";
    }

    /// <summary>
    /// Runs cheap checks on the unsigned offer and returns the first failing reason; signatures are
    /// checked later in VerifyManifest. DownloadAsync runs it again, so the offer is re-judged
    /// against the options at download time.
    /// </summary>
    public static MacUpdateResult Evaluate(MacUpdateOffer? o, MacUpdaterOptions opt)
    {
        if (o == null) return MacUpdateResult.Fail("offer_malformed", null);
        // An empty release_state is reported as "no_update:unknown".
        if (o.ReleaseState != "AVAILABLE")
            return MacUpdateResult.Fail("no_update:" + (o.ReleaseState == "" ? "unknown" : o.ReleaseState), o);
        if (!V4.IsMatch(opt.CurrentVersion)) return MacUpdateResult.Fail("current_version_invalid", o);
        if (!V4.IsMatch(o.Version)) return MacUpdateResult.Fail("version_invalid", o);
        if (o.MinimumVersion.Length > 0 && !V4.IsMatch(o.MinimumVersion)) return MacUpdateResult.Fail("min_version_invalid", o);
        if (CompareVersions(o.Version, opt.CurrentVersion) <= 0) return MacUpdateResult.Fail("up_to_date", o);
        if (!Hex64.IsMatch(o.Sha256)) return MacUpdateResult.Fail("sha256_invalid", o);
        // Rejects a missing or non-positive size as well as one above MaxPackageBytes, so the
        // download loop always has a positive byte limit.
        if (o.Size <= 0 || o.Size > opt.MaxPackageBytes) return MacUpdateResult.Fail("size_invalid", o);
        if (PackageName(o, opt) == null) return MacUpdateResult.Fail("url_not_allowed", o);
        return MacUpdateResult.Success(o, null);
    }

    /// <summary>
    /// Returns the file name after the allowed prefix, or null. The prefix itself must start with
    /// https, and the remainder must match the whole anchored package pattern, so extra path
    /// segments or a query string fail. The version inside the name must equal o.Version exactly.
    /// </summary>
    public static string? PackageName(MacUpdateOffer o, MacUpdaterOptions opt)
    {
        if (!opt.AllowedPackagePrefix.StartsWith("https://", StringComparison.Ordinal)) return null;
        if (!o.Url.StartsWith(opt.AllowedPackagePrefix, StringComparison.Ordinal)) return null;
        var name = o.Url.Substring(opt.AllowedPackagePrefix.Length);
        var m = Regex.Match(name, @"^GalsaTra-(\d{1,5}\.\d{1,5}\.\d{1,5}\.\d{1,6})-mac-(universal|arm64|x64)\.zip$", RegexOptions.CultureInvariant);
        if (!m.Success || m.Groups[1].Value != o.Version) return null;
        return name;
    }

    public static MacUpdateResult VerifyManifest(MacUpdateOffer o, MacUpdaterOptions opt)
    {
        // Without at least one key and a verifier delegate, the offer fails instead of passing
        // unchecked.
        if (opt.TrustedKeys == null || opt.TrustedKeys.Count == 0 || opt.VerifySignature == null)
            return MacUpdateResult.Fail("manifest_verifier_not_configured", o);
        // The offer's kid selects the public key; an empty or unknown kid fails before any
        // decoding.
        if (o.Kid.Length == 0 || !opt.TrustedKeys.TryGetValue(o.Kid, out var publicKey))
            return MacUpdateResult.Fail("unknown_kid", o);

        byte[] manifestBytes, sig;
        try
        {
            manifestBytes = Convert.FromBase64String(o.ManifestB64);
            sig = Convert.FromBase64String(o.SigB64);
        }
        catch (FormatException) { return MacUpdateResult.Fail("manifest_b64_invalid", o); }
        // Caps the decoded manifest at 65536 bytes and refuses an empty one.
        if (manifestBytes.Length == 0 || manifestBytes.Length > 65536)
            return MacUpdateResult.Fail("manifest_size", o);

        // The signature is checked over the raw decoded bytes before they are decoded as text or
        // parsed, so unsigned content never reaches the JSON parser. An empty signature or a
        // CryptographicException counts as a bad signature.
        bool signatureOk;
        try { signatureOk = sig.Length != 0 && opt.VerifySignature(publicKey, manifestBytes, sig); }
        catch (CryptographicException) { signatureOk = false; }
        if (!signatureOk) return MacUpdateResult.Fail("bad_signature", o);

        string text;
        // Strict UTF-8 decoder: invalid byte sequences throw instead of being replaced, so the
        // parsed text decodes the signed bytes without substitution.
        try { text = new UTF8Encoding(false, true).GetString(manifestBytes); }
        catch (DecoderFallbackException) { return MacUpdateResult.Fail("manifest_not_utf8", o); }

        var m = new MacManifest { Kid = o.Kid };
        // UtcNow lets the caller supply the clock; without it the system UTC time drives the
        // expiry checks.
        var now = opt.UtcNow?.Invoke() ?? DateTime.UtcNow;
        try
        {
            using var doc = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 8 });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return MacUpdateResult.Fail("manifest_malformed", o);
            if (Str(root, "format") != ManifestFormat) return MacUpdateResult.Fail("wrong_format", o);
            if (Str(root, "product") != ManifestProduct) return MacUpdateResult.Fail("wrong_product", o);
            if (Str(root, "platform") != "mac") return MacUpdateResult.Fail("wrong_platform", o);
            // expires_utc is mandatory and must lie after the clock's current time.
            if (!TryUtc(Str(root, "expires_utc"), out m.ExpiresUtc)) return MacUpdateResult.Fail("expires_invalid", o);
            if (m.ExpiresUtc <= now) return MacUpdateResult.Fail("expired", o);
            // issued_utc is optional. It fails only when it parses and lies more than one day
            // ahead of the clock, so an unparseable value is ignored.
            if (TryUtc(Str(root, "issued_utc"), out var issued) && issued > now.AddDays(1))
                return MacUpdateResult.Fail("issued_in_future", o);
            if (!root.TryGetProperty("serial", out var serial) || serial.ValueKind != JsonValueKind.Number
                || !serial.TryGetInt64(out m.Serial) || m.Serial <= 0)
                return MacUpdateResult.Fail("serial_invalid", o);
            // The serial must exceed both the accepted-serial file and SerialFloor. With 41 on
            // disk and a floor of 50, a manifest needs serial 51 or more.
            if (m.Serial <= LastAcceptedSerial(opt)) return MacUpdateResult.Fail("replayed_serial", o);
            m.Version = Str(root, "version");
            if (!V4.IsMatch(m.Version)) return MacUpdateResult.Fail("version_invalid", o);
            m.Sha256 = Str(root, "sha256");
            if (!Hex64.IsMatch(m.Sha256)) return MacUpdateResult.Fail("sha256_invalid", o);
            if (!root.TryGetProperty("size", out var size) || size.ValueKind != JsonValueKind.Number
                || !size.TryGetInt64(out m.Size) || m.Size <= 0 || m.Size > opt.MaxPackageBytes)
                return MacUpdateResult.Fail("size_invalid", o);
            m.Arch = Str(root, "arch");
            m.Url = Str(root, "url");
            // Reuses PackageName on the manifest's own url and version, then requires the file
            // name to end with the manifest arch. An empty or different arch fails; for example,
            // arch "arm64" needs a name ending "-mac-arm64.zip".
            var name = PackageName(new MacUpdateOffer { Url = m.Url, Version = m.Version }, opt);
            if (name == null || !name.EndsWith("-mac-" + m.Arch + ".zip", StringComparison.Ordinal))
                return MacUpdateResult.Fail("url_not_allowed", o);
            m.BundleId = Str(root, "bundle_id");
            // The signed bundle id must equal the configured one exactly.
            if (m.BundleId != opt.BundleId) return MacUpdateResult.Fail("bundle_mismatch", o);
            m.MinVersion = Str(root, "min_version");
            if (m.MinVersion.Length > 0 && !V4.IsMatch(m.MinVersion)) return MacUpdateResult.Fail("min_version_invalid", o);
            // A missing force or rollback counts as false; a present but non-boolean value makes
            // the manifest malformed.
            if (!Bool(root, "force", out m.Force) || !Bool(root, "rollback", out m.Rollback))
                return MacUpdateResult.Fail("manifest_malformed", o);
            // A manifest marked as rollback is refused outright.
            if (m.Rollback) return MacUpdateResult.Fail("rollback_not_supported", o);
            m.Channel = Str(root, "channel");
            m.Notes = Str(root, "notes");
        }
        catch (JsonException) { return MacUpdateResult.Fail("manifest_malformed", o); }

        // The signed values must equal the offer field by field; the arch comparison is skipped
        // only when the offer left arch empty.
        if (m.Version != o.Version || m.Url != o.Url || m.Sha256 != o.Sha256 || m.Size != o.Size
            || (o.Arch.Length > 0 && m.Arch != o.Arch))
            return MacUpdateResult.Fail("manifest_offer_mismatch", o);

        // Attaching the manifest is what IsVerified later checks. The signed min version and force
        // flag replace whatever the unsigned offer said.
        o.Manifest = m;
        o.MinimumVersion = m.MinVersion;
        o.ForceUpdate = m.Force;
        return MacUpdateResult.Success(o, null);
    }

    /// <summary>
    /// True only when a manifest is attached and version, URL, hash and size still equal the
    /// offer's. Changing any of these after VerifyManifest makes DownloadAsync, Prepare and
    /// ApplyWith refuse.
    /// </summary>
    public static bool IsVerified(MacUpdateOffer o)
    {
        var m = o.Manifest;
        return m != null && m.Version == o.Version && m.Url == o.Url && m.Sha256 == o.Sha256 && m.Size == o.Size;
    }

    /// <summary>
    /// Accepts only "yyyy-MM-ddTHH:mm:ssZ" with no fractional seconds or offset. The regex runs
    /// first, so the exact parse never sees other shapes, and the result is a UTC DateTime.
    /// </summary>
    private static bool TryUtc(string s, out DateTime utc)
    {
        utc = DateTime.MinValue;
        if (!Regex.IsMatch(s, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}Z$", RegexOptions.CultureInvariant)) return false;
        return DateTime.TryParseExact(s, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
    }

    /// <summary>
    /// Returns true with v=false when the key is absent, true with the value for a JSON boolean,
    /// and false for any other kind.
    /// </summary>
    private static bool Bool(JsonElement r, string k, out bool v)
    {
        v = false;
        if (!r.TryGetProperty(k, out var e)) return true;
        if (e.ValueKind == JsonValueKind.True) { v = true; return true; }
        return e.ValueKind == JsonValueKind.False;
    }

    /// <summary>
    /// Reads the accepted serial, treating a missing, unreadable or non-numeric file as 0. It then
    /// takes the larger of that and SerialFloor, with a negative floor counted as 0.
    /// NumberStyles.None rejects signs and inner whitespace.
    /// </summary>
    public static long LastAcceptedSerial(MacUpdaterOptions opt)
    {
        long serial = 0;
        try
        {
            var p = Path.Combine(StateDirOf(opt), AcceptedSerialFile);
            if (File.Exists(p))
                long.TryParse(File.ReadAllText(p).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out serial);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return Math.Max(serial, Math.Max(0L, opt.SerialFloor));
    }

    public static (long, string)? Pending(MacUpdaterOptions opt)
    {
        try
        {
            var p = Path.Combine(StateDirOf(opt), PendingFile);
            if (!File.Exists(p)) return null;
            // Outer whitespace is trimmed, but a double space between the fields yields three
            // parts and fails.
            var parts = File.ReadAllText(p).Trim().Split(' ');
            if (parts.Length == 2
                && long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var serial)
                && serial > 0 && V4.IsMatch(parts[1]))
                return (serial, parts[1]);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Writes to name.tmp and then replaces the target with a move in the same directory, so
    /// readers see either the old or the complete new content.
    /// </summary>
    private static void WriteAtomic(string dir, string name, string text)
    {
        Directory.CreateDirectory(dir);
        var tmp = Path.Combine(dir, name + ".tmp");
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        File.Move(tmp, Path.Combine(dir, name), true);
    }

    /// <summary>
    /// Uses the request recorded on the response, which after handler-followed redirects is the
    /// last one sent; otherwise it falls back to the original request.
    /// </summary>
    public static Uri? FinalUri(HttpResponseMessage resp, HttpRequestMessage req)
        => resp.RequestMessage?.RequestUri ?? req.RequestUri;

    /// <summary>
    /// Requires https and compares scheme, host, port and path ordinally, ignoring query and
    /// fragment, so a redirect to another path or host fails.
    /// </summary>
    public static bool SameEndpoint(Uri? final, string expected)
    {
        if (final == null || !Uri.TryCreate(expected, UriKind.Absolute, out var exp)) return false;
        return final.Scheme == "https"
            && string.Equals(final.GetLeftPart(UriPartial.Path), exp.GetLeftPart(UriPartial.Path), StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds the codesign requirement text from the team and bundle ids. Both are validated first
    /// because they are spliced between quotes, and an invalid one throws ArgumentException.
    /// </summary>
    public static string DesignatedRequirement(string bundleId, string teamId)
    {
        if (!Team.IsMatch(teamId)) throw new ArgumentException("team id non valido");
        if (!Regex.IsMatch(bundleId, @"^[A-Za-z0-9.\-]+$")) throw new ArgumentException("bundle id non valido");
        return "anchor apple generic and certificate 1[field.1.2.840.113635.100.6.2.6] exists and certificate leaf[field.1.2.840.113635.100.6.1.13] exists and certificate leaf[subject.OU] = \""
            + teamId + "\" and identifier \"" + bundleId + "\"";
    }

    public static async Task<MacUpdateResult> CheckAsync(MacUpdaterOptions opt, HttpClient http, CancellationToken ct = default)
    {
        var arch = ArchParam(RuntimeInformation.ProcessArchitecture);
        // The check URL always carries platform=mac and the process architecture; the install
        // parameter is added only for a well-formed id.
        var url = opt.VersionUrl + "?platform=mac&arch=" + arch + InstallQuery(opt.InstallId);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("User-Agent", "GalsaTra/" + opt.CurrentVersion);
        req.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");

        string body;
        try
        {
            // ResponseContentRead buffers the whole body. The final URI is checked before the
            // status code, so a redirected answer is never used.
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            if (!SameEndpoint(FinalUri(resp, req), opt.VersionUrl))
            {
                opt.Log?.Invoke("MAC_OTA_CHECK redirected to " + FinalUri(resp, req));
                return MacUpdateResult.Fail("check_redirected", null);
            }
            if (!resp.IsSuccessStatusCode)
                return MacUpdateResult.Fail("check_http_" + ((int)resp.StatusCode).ToString(), null);
            body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException) { return MacUpdateResult.Fail("check_network", null); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return MacUpdateResult.Fail("check_timeout", null); }

        // The limit counts characters of the decoded string, not bytes.
        if (body.Length > 65536) return MacUpdateResult.Fail("offer_too_large", null);

        // Signature verification runs only after the cheap offer checks pass.
        var result = Evaluate(ParseOffer(body), opt);
        if (result.Ok && result.Offer != null)
            result = VerifyManifest(result.Offer, opt);
        // A version the script already rolled back is refused again. The match is exact, so any
        // other version is still offered.
        if (result.Ok && result.Offer != null && result.Offer.Version == FailedVersion(opt))
            result = MacUpdateResult.Fail("version_rolled_back_before", result.Offer);

        // The result line records only whether an install id was sent, not the id.
        opt.Log?.Invoke("MAC_OTA_CHECK arch=" + arch + " install=" + (InstallQuery(opt.InstallId).Length > 0 ? "1" : "0")
            + " result=" + result);
        return result;
    }

    public static async Task<MacUpdateResult> DownloadAsync(MacUpdateOffer o, MacUpdaterOptions opt, string destFile, HttpClient http, CancellationToken ct = default)
    {
        // Re-runs the offer checks and requires a verified manifest before any network traffic.
        var eval = Evaluate(o, opt);
        if (!eval.Ok) return eval;
        if (!IsVerified(o)) return MacUpdateResult.Fail("manifest_not_verified", o);

        string? why = null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, o.Url);
            req.Headers.TryAddWithoutValidation("User-Agent", "GalsaTra/" + opt.CurrentVersion);
            // ResponseHeadersRead lets the final URI, status and Content-Length be checked before
            // the body is streamed.
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var final = FinalUri(resp, req);
            // The final URI after redirects must still start with the allowed package prefix.
            if (final == null || !final.AbsoluteUri.StartsWith(opt.AllowedPackagePrefix, StringComparison.Ordinal))
            {
                why = "download_redirected";
                opt.Log?.Invoke("MAC_OTA_DOWNLOAD redirected to " + final);
            }
            else if (!resp.IsSuccessStatusCode)
            {
                why = "download_http_" + ((int)resp.StatusCode).ToString();
            }
            else if (resp.Content.Headers.ContentLength is long declared && declared != o.Size)
            {
                // A declared Content-Length that differs from the signed size fails before any
                // byte is read; a missing header is allowed, and the loop counts bytes instead.
                why = "size_mismatch";
            }
            else
            {
                using var inp = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // FileMode.Create truncates any existing file at destFile.
                using var outp = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buf = new byte[81920];
                long total = 0;
                int n;
                while ((n = await inp.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false)) > 0)
                {
                    total += n;
                    // Bytes are counted before hashing and writing, so the chunk that crosses the
                    // limit is never written. For example, with size 100000, reads of 81920 and
                    // then 20000 give 101920, which is size_exceeded.
                    if (total > o.Size) { why = "size_exceeded"; break; }
                    sha.AppendData(buf, 0, n);
                    await outp.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                }
                // A short body fails here, and the hash is compared only when the length matched.
                if (why == null && total != o.Size) why = "size_mismatch";
                // The hex digest is lowercased to match the Hex64 form of the signed hash.
                if (why == null && Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != o.Sha256)
                    why = "sha256_mismatch";
            }
        }
        catch (HttpRequestException) { why = "download_network"; }
        catch (IOException) { why = "download_io"; }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { why = "download_timeout"; }

        if (why != null)
        {
            // Any failure removes the partial or rejected file at destFile before returning.
            TryDelete(destFile);
            opt.Log?.Invoke("MAC_OTA_DOWNLOAD result=" + why);
            return MacUpdateResult.Fail(why, o);
        }
        opt.Log?.Invoke("MAC_OTA_DOWNLOAD result=ok bytes=" + o.Size.ToString());
        return MacUpdateResult.Success(o, destFile);
    }

    /// <summary>
    /// Extracts the verified zip into a randomly named hidden folder beside the installed bundle
    /// and checks the result. On success the folder and the extracted bundle are kept, and the
    /// bundle path is returned for Apply. On any reported failure, the finally block deletes the
    /// folder.
    /// </summary>
    public static MacUpdateResult Prepare(MacUpdateOffer o, MacUpdaterOptions opt, string verifiedZip)
    {
        if (!OperatingSystem.IsMacOS()) return MacUpdateResult.Fail("not_macos", o);
        if (!IsVerified(o)) return MacUpdateResult.Fail("manifest_not_verified", o);
        if (!Team.IsMatch(opt.TeamId)) return MacUpdateResult.Fail("team_id_not_configured", o);

        // The trailing slash is removed so the ".app" suffix test and GetDirectoryName work on
        // paths given as "X.app/".
        var app = Path.GetFullPath(opt.AppPath).TrimEnd('/');
        if (!app.EndsWith(".app", StringComparison.Ordinal) || !Directory.Exists(app))
            return MacUpdateResult.Fail("app_path_invalid", o);
        // A bundle running from an App Translocation path is not at its install location, so no
        // swap is attempted there.
        if (app.Contains("/AppTranslocation/", StringComparison.Ordinal))
            return MacUpdateResult.Fail("app_translocated", o);

        // The stage is a sibling of the bundle on the same volume, which keeps the later rename or
        // swap within one filesystem. Six random bytes give a twelve-character hex suffix.
        var stage = Path.Combine(Path.GetDirectoryName(app)!,
            ".GalsaTra-update-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant());
        try { Directory.CreateDirectory(stage); }
        catch (UnauthorizedAccessException) { return MacUpdateResult.Fail("install_dir_not_writable", o); }
        catch (IOException) { return MacUpdateResult.Fail("install_dir_not_writable", o); }

        string? failure = null;
        try
        {
            // ditto -x -k unpacks the zip archive into the stage.
            if (Run("/usr/bin/ditto", new[] { "-x", "-k", verifiedZip, stage }, out _) != 0)
            {
                failure = "extract_failed";
                return MacUpdateResult.Fail(failure, o);
            }
            var entries = Directory.GetFileSystemEntries(stage);
            var newApp = Path.Combine(stage, "GalsaTra.app");
            // The archive must hold exactly one top-level entry, the expected bundle directory, so
            // stray files or a differently named bundle fail.
            if (entries.Length != 1 || entries[0] != newApp || !Directory.Exists(newApp))
            {
                failure = "package_layout";
                return MacUpdateResult.Fail(failure, o);
            }
            // Checks run in order: a deep strict signature check of the whole bundle, a check
            // against the requirement built from BundleId and TeamId, and then a Gatekeeper
            // execution assessment. Each failure logs the tool output.
            if (Run("/usr/bin/codesign", new[] { "--verify", "--deep", "--strict", newApp }, out var signOut) != 0)
            {
                failure = "codesign_invalid";
                opt.Log?.Invoke("MAC_OTA codesign: " + signOut);
                return MacUpdateResult.Fail(failure, o);
            }
            if (Run("/usr/bin/codesign", new[] { "--verify", "--strict", "-R=" + DesignatedRequirement(opt.BundleId, opt.TeamId), newApp }, out var reqOut) != 0)
            {
                failure = "codesign_wrong_identity";
                opt.Log?.Invoke("MAC_OTA requirement: " + reqOut);
                return MacUpdateResult.Fail(failure, o);
            }
            if (Run("/usr/sbin/spctl", new[] { "--assess", "--type", "execute", newApp }, out var spctlOut) != 0)
            {
                failure = "gatekeeper_rejected";
                opt.Log?.Invoke("MAC_OTA spctl: " + spctlOut);
                return MacUpdateResult.Fail(failure, o);
            }
            var plist = Path.Combine(newApp, "Contents", "Info.plist");
            // Info.plist must name the configured bundle identifier and the offered version as its
            // short version string, tying the extracted bundle to the signed manifest.
            if (Run("/usr/libexec/PlistBuddy", new[] { "-c", "Print :CFBundleIdentifier", plist }, out var bundleId) != 0
                || bundleId.Trim() != opt.BundleId)
            {
                failure = "bundle_id_mismatch";
                return MacUpdateResult.Fail(failure, o);
            }
            if (Run("/usr/libexec/PlistBuddy", new[] { "-c", "Print :CFBundleShortVersionString", plist }, out var bundleVersion) != 0
                || bundleVersion.Trim() != o.Version)
            {
                failure = "bundle_version_mismatch";
                return MacUpdateResult.Fail(failure, o);
            }
            opt.Log?.Invoke("MAC_OTA_PREPARE result=ok version=" + o.Version);
            return MacUpdateResult.Success(o, newApp);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.ComponentModel.Win32Exception)
        {
            // Only I/O, access and process-start errors map to prepare_error; Process.Start throws
            // Win32Exception when a tool cannot be started.
            failure = "prepare_error";
            opt.Log?.Invoke("MAC_OTA_PREPARE error: " + ex.GetType().Name);
            return MacUpdateResult.Fail(failure, o);
        }
        finally
        {
            // Every reported failure path sets failure, so the stage is removed exactly when one
            // of those Fail results leaves this method.
            if (failure != null)
            {
                TryDeleteDir(stage);
                opt.Log?.Invoke("MAC_OTA_PREPARE result=" + failure);
            }
        }
    }

    /// <summary>
    /// Wires the real bundle swap and detached spawn; a caller can pass its own ApplyOps to
    /// ApplyWith instead.
    /// </summary>
    public static ApplyOps MacOps() => new ApplyOps { Swap = RenameSwap, Spawn = SpawnDetached };

    public static MacUpdateResult Apply(MacUpdateOffer o, MacUpdaterOptions opt, string preparedApp)
    {
        if (!OperatingSystem.IsMacOS()) return MacUpdateResult.Fail("not_macos", o);
        return ApplyWith(o, opt, preparedApp, MacOps());
    }

    /// <summary>
    /// Hands the replacement to the script. The prepared bundle must sit in a folder whose parent
    /// is the installed bundle's folder, as Prepare creates it. After Success the process named by
    /// ops.ProcessId has to exit, because the script waits for it before touching the bundle and
    /// aborts after its wait limit.
    /// </summary>
    public static MacUpdateResult ApplyWith(MacUpdateOffer o, MacUpdaterOptions opt, string preparedApp, ApplyOps ops)
    {
        if (!IsVerified(o)) return MacUpdateResult.Fail("manifest_not_verified", o);

        var app = Path.GetFullPath(opt.AppPath).TrimEnd('/', '\\');
        preparedApp = Path.GetFullPath(preparedApp).TrimEnd('/', '\\');
        var appDir = Path.GetDirectoryName(app);
        var stageDir = Path.GetDirectoryName(preparedApp);
        if (!string.Equals(Path.GetDirectoryName(stageDir), appDir, StringComparison.Ordinal)
            || !Directory.Exists(preparedApp) || !Directory.Exists(app))
            return MacUpdateResult.Fail("apply_layout", o);

        var previous = Path.Combine(appDir!, ".GalsaTra.app.previous");
        var state = StateDirOf(opt);
        Directory.CreateDirectory(state);
        // pending-update is written before any swap so that MarkHealthy in the relaunched version
        // can advance accepted-serial; o.Manifest is non-null because IsVerified passed.
        WriteAtomic(state, PendingFile, o.Manifest!.Serial.ToString(CultureInfo.InvariantCulture) + " " + o.Version);
        var script = Path.Combine(state, "apply-update.sh");
        // Rewritten on every apply, so the file on disk always matches ApplyScriptText.
        File.WriteAllText(script, ApplyScriptText(), new UTF8Encoding(false));
        var mark = Path.Combine(state, HealthFileName);
        // Deleting an old health mark keeps a leftover from satisfying the script's check; the
        // script deletes it again once the old process has exited.
        TryDelete(mark);

        var mode = "move";
        var newArg = preparedApp;
        // After renamex_np exchanges the bundles, the stage's bundle path holds the old app. That
        // bundle is moved to .previous so the script can roll back to it, and the script runs in
        // swapped mode with the installed path as its new-bundle argument.
        if (opt.InProcessAtomicSwap)
        {
            var swapped = false;
            try
            {
                // A stale .previous from an earlier attempt is removed first, because
                // Directory.Move fails when the target exists.
                if (Directory.Exists(previous)) Directory.Delete(previous, true);
                swapped = ops.Swap(preparedApp, app);
                if (swapped)
                {
                    Directory.Move(preparedApp, previous);
                    TryDeleteDir(stageDir!);
                    mode = "swapped";
                    newArg = app;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                opt.Log?.Invoke("MAC_OTA_APPLY swap aftermath failed: " + ex.GetType().Name);
                // If the swap happened but a later step threw, swapping again restores the
                // original layout. When that second swap fails, the method stops instead of
                // starting the script on a half-finished state.
                if (swapped && Directory.Exists(preparedApp) && !ops.Swap(preparedApp, app))
                    return MacUpdateResult.Fail("apply_swap_undo_failed", o);
                // Falls back to the script's move mode with the staged bundle.
                mode = "move";
                newArg = preparedApp;
            }
            opt.Log?.Invoke("MAC_OTA_APPLY swap=" + (mode == "swapped" ? "atomic" : "unavailable"));
        }

        // Eight arguments are passed, so the script's ninth, the exit-wait count, defaults to 600
        // polls of 0.1 s, about 60 s. With HealthTimeoutSeconds 30, the script polls for the
        // health mark up to 300 times.
        var args = new List<string>
        {
            ops.ProcessId.ToString(CultureInfo.InvariantCulture),
            app,
            newArg,
            mark,
            opt.HealthTimeoutSeconds.ToString(CultureInfo.InvariantCulture),
            Path.Combine(state, "apply-update.log"),
            o.Version,
            mode
        };

        bool started;
        try { started = ops.Spawn(script, args); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException || ex is IOException)
        {
            started = false;
        }

        // If the script never started, a swapped bundle is swapped back from .previous and
        // pending-update is removed, so nothing stays marked as in progress.
        if (!started)
        {
            if (mode == "swapped")
            {
                if (!ops.Swap(previous, app))
                {
                    opt.Log?.Invoke("MAC_OTA_APPLY spawn failed and swap back failed");
                    return MacUpdateResult.Fail("apply_spawn_failed_swap_back_failed", o);
                }
                TryDeleteDir(previous);
            }
            TryDelete(Path.Combine(state, PendingFile));
            return MacUpdateResult.Fail("apply_spawn_failed", o);
        }

        opt.Log?.Invoke("MAC_OTA_APPLY started version=" + o.Version + " mode=" + mode);
        return MacUpdateResult.Success(o, script);
    }

    /// <summary>
    /// Starts /bin/sh under nohup without redirected streams and returns as soon as the process
    /// exists. The child is not awaited, and disposing the Process object leaves it running.
    /// </summary>
    private static bool SpawnDetached(string script, IReadOnlyList<string> args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("/usr/bin/nohup")
        {
            UseShellExecute = false,
            RedirectStandardOutput = false,
            RedirectStandardError = false
        };
        psi.ArgumentList.Add("/bin/sh");
        psi.ArgumentList.Add(script);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi);
        return p != null;
    }

    /// <summary>
    /// Returns false off macOS, when the libSystem entry point is missing, or when the call returns
    /// non-zero.
    /// </summary>
    private static bool RenameSwap(string from, string to)
    {
        if (!OperatingSystem.IsMacOS()) return false;
        try { return renamex_np(from, to, RENAME_SWAP) == 0; }
        catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { return false; }
    }

    public static void MarkHealthy(MacUpdaterOptions opt, string runningVersion)
    {
        var dir = StateDirOf(opt);
        Directory.CreateDirectory(dir);
        var tmp = Path.Combine(dir, HealthFileName + ".tmp");
        File.WriteAllText(tmp, runningVersion, new UTF8Encoding(false));
        File.Move(tmp, Path.Combine(dir, HealthFileName), true);

        var pending = Pending(opt);
        if (pending.HasValue && pending.Value.Item2 == runningVersion)
        {
            if (pending.Value.Item1 > LastAcceptedSerial(opt))
                WriteAtomic(dir, AcceptedSerialFile, pending.Value.Item1.ToString(CultureInfo.InvariantCulture));
            TryDelete(Path.Combine(dir, PendingFile));
            opt.Log?.Invoke("MAC_OTA_HEALTHY version=" + runningVersion + " accepted_serial=" + pending.Value.Item1.ToString());
            return;
        }
        if (pending.HasValue && pending.Value.Item2 == FailedVersion(opt))
        {
            TryDelete(Path.Combine(dir, PendingFile));
            opt.Log?.Invoke("MAC_OTA_ROLLED_BACK version=" + pending.Value.Item2 + " running=" + runningVersion);
        }
    }

    /// <summary>
    /// Writes the health mark only when an update is pending, and reports whether it did.
    /// </summary>
    public static bool MarkHealthyIfPending(MacUpdaterOptions opt, string runningVersion)
    {
        if (!Pending(opt).HasValue) return false;
        MarkHealthy(opt, runningVersion);
        return true;
    }

    /// <summary>
    /// An explicit StateDir wins; otherwise the folder sits under the user's Library/Application
    /// Support. The C# code and the script derive every state file path from this directory.
    /// </summary>
    public static string StateDirOf(MacUpdaterOptions opt)
    {
        if (opt.StateDir.Length > 0) return opt.StateDir;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Application Support", "GalsaTra", "ota");
    }

    /// <summary>
    /// Guarantees LF line endings, since a carriage return before a newline would become part of
    /// shell words.
    /// </summary>
    public static string ApplyScriptText() => ApplyScript.Replace("\r\n", "\n");

    /// <summary>
    /// Returns the version the script last recorded after a rollback, or "" when the file is
    /// missing or unreadable.
    /// </summary>
    public static string FailedVersion(MacUpdaterOptions opt)
    {
        try
        {
            var p = Path.Combine(StateDirOf(opt), "failed-version");
            return File.Exists(p) ? File.ReadAllText(p).Trim() : "";
        }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// Reads stdout and stderr concurrently so neither pipe can fill and block the child. It waits
    /// up to 120 seconds, then kills the tree and returns -1 with "timeout". On normal exit, the
    /// output is stdout followed by stderr.
    /// </summary>
    private static int Run(string exe, IEnumerable<string> args, out string output)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi)!;
        var so = p.StandardOutput.ReadToEndAsync();
        var se = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(120_000))
        {
            try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            output = "timeout"; return -1;
        }
        output = so.Result + se.Result;
        return p.ExitCode;
    }

    /// <summary>
    /// Best-effort delete: I/O and access errors are swallowed, so cleanup never fails the caller.
    /// </summary>
    private static void TryDelete(string f)
    {
        try { if (File.Exists(f)) File.Delete(f); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Recursive best-effort delete with the same swallowed errors as TryDelete.
    /// </summary>
    private static void TryDeleteDir(string d)
    {
        try { if (Directory.Exists(d)) Directory.Delete(d, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Replaceable operations for ApplyWith. The defaults return false, so an ApplyOps left
    /// unconfigured never swaps, and its spawn step always fails.
    /// </summary>
    public sealed class ApplyOps
    {
        public Func<string, string, bool> Swap { get; set; } = (_, _) => false;

        public Func<string, IReadOnlyList<string>, bool> Spawn { get; set; } = (_, _) => false;

        /// <summary>
        /// The pid the script waits on before replacing the bundle; it defaults to this process.
        /// </summary>
        public int ProcessId { get; set; } = Environment.ProcessId;
    }
}

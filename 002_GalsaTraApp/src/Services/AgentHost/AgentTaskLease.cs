/*
 * Checks a signed agent-task lease against the task envelope and context pack before anything
 * runs, and records the outcome of interrupting a task. AgentLeaseVerifier.Verify decodes the
 * lease and verifies its ES256 signature with the one configured key. It then parses the payload
 * with Read into an AgentLease and compares, in order, the time window, target computer and user,
 * dispatch revision, envelope hash, envelope fields, tools, limits, permission scope, mode, model,
 * reservation, context pack and the locally rendered prompt. Every failure returns an
 * AgentLeaseResult coded LEASE_INVALID or as a payload mismatch. AgentLeaseRevisions is a separate
 * lock-guarded store of the highest revision noted per task, and Verify does not update it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalsaTra.App.Services.AgentHost;

/// <summary>
/// Outcome of interrupting one task; Clean is true exactly when ProcessesLeft is empty, whatever
/// the other flags say.
/// </summary>
public sealed class TaskInterruptReport
{
    public string TaskId;
    public bool Found;
    public bool ChannelClosed;
    public bool ConnectionsClosed;
    public string Containment;
    /// <summary>
    /// Initialized so Clean never reads a null list.
    /// </summary>
    public List<int> ProcessesLeft = new();
    public int ProcessesSeen;
    public long ElapsedMs;
    public bool Clean => ProcessesLeft.Count == 0;

    /// <summary>
    /// Reports whether a process id still names a running process, leaning toward "alive" when the
    /// state cannot be read.
    /// </summary>
    internal static bool Alive(int pid)
    {
        try
        {
            // Disposing the Process right away keeps repeated checks from holding OS handles.
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that id, so the process
            // counts as gone.
            return false;
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException while reading the process also counts as gone.
            return false;
        }
        catch
        {
            // Any other failure, such as being denied access to the process, counts as still
            // alive, so an unreadable process stays in ProcessesLeft instead of being reported
            // clean.
            return true;
        }
    }
}

/// <summary>What the server signed for the computer to run (alx.v3): the hash of the envelope,
/// of the rendered prompt, of the context pack, of the permission scope, the dispatch
/// revision, a nonce, the (target computer, user, project) binding, the tools, the
/// reservation and the limits.</summary>
public sealed class AgentLease
{
    public string LeaseId;
    public string TaskId;
    public string ProjectId;
    public string TargetUserRef;
    public string TargetInstallationHash; // SHA-256 of the computer's installation id
    public string Provider;
    public string BillingOwner;
    public string ToolsHash;
    public string EnvelopeHash; // SHA-256 of the envelope's text as sent
    public string Nonce;
    public int MaxWallSeconds;
    public int MaxTurns;
    public int MaxCpuPercent;
    public int MaxRamMb;
    /// <summary>
    /// Stays null when limits.max_cost_usd is present but is not a JSON number, for example null.
    /// </summary>
    public double? MaxCostUsd;
    public DateTime IssuedAtUtc;
    public DateTime ExpiresAtUtc;

    // --- alx.v3 --------------------------------------------------------------
    public string DispatchId;          // dsp_<26>
    public string AttemptId;           // att_<26>
    public string PromptRecordId;      // prm_<26>
    public string PromptSha256;        // the RECORDED rendered prompt
    public string ContextPackSha256;   // the context pack's own fingerprint
    public string AuditRecordSha256;
    public int DispatchRevision;       // starts at 1
    public int AttemptNo;              // starts at 1
    public string PermissionScopeHash;
    public string Renderer;            // apt.v1 | apt.v2
    public string Model;               // the one signed in the lease, null = the provider's
    public string ExecutionMode;       // the SIGNED mode, exactly
    public long ProjectEventSeq;       // project's event_seq at issue
    public List<string> Capabilities = new();
    /// <summary>
    /// Holds the lease's reservation as text. Booleans become "true" or "false" and numbers keep
    /// their raw JSON text, so Verify compares them with the re-derived reservation as exact
    /// strings.
    /// </summary>
    public Dictionary<string, string> Reservation = new(StringComparer.Ordinal);
}

public sealed class AgentLeaseResult
{
    /// <summary>
    /// Public so that callers can tell a payload mismatch from an invalid lease by comparing Code.
    /// </summary>
    public const string PayloadMismatch = "ERR_DISPATCH_PAYLOAD_MISMATCH";

    public bool Ok;
    public string Code; // LEASE_INVALID | ERR_DISPATCH_PAYLOAD_MISMATCH
    public string Reason;
    public AgentLease Lease;
    public AgentTaskEnvelope Envelope;
    public AgentContextPack Pack;    // the pack the prompt was rendered from
    public string Prompt;            // the prompt, rendered WITH the software's own renderer
    /// <summary>
    /// Holds the hashes this computer derived, keyed by the lease field each was checked against.
    /// Only a successful result carries them, because Bad and Mismatch build fresh results.
    /// </summary>
    public Dictionary<string, string> Received = new(StringComparer.Ordinal);

    internal static AgentLeaseResult Bad(string why) => new() { Ok = false, Code = "LEASE_INVALID", Reason = why };

    internal static AgentLeaseResult Mismatch(string why) => new() { Ok = false, Code = PayloadMismatch, Reason = why };
}

/// <summary>The newest dispatch revision this computer has verified, per task (ATT-8): a
/// lease of an OLDER revision does not cover a task whose permission text has since changed
/// — the payload it would now run is not the one the server asked for.</summary>
public sealed class AgentLeaseRevisions
{
    /// <summary>
    /// Returns 0 for a task never noted. A null task id is read and stored as the empty key, so all
    /// null ids share one entry.
    /// </summary>
    public int Seen(string taskId)
    {
        lock (_max) return _max.TryGetValue(taskId ?? "", out var v) ? v : 0;
    }

    /// <summary>
    /// Keeps only the maximum: noting revision 2 after revision 3 leaves 3, so the stored value
    /// never moves backward.
    /// </summary>
    public void Note(string taskId, int revision)
    {
        lock (_max)
            if (!_max.TryGetValue(taskId ?? "", out var c) || revision > c) _max[taskId ?? ""] = revision;
    }

    /// <summary>
    /// The dictionary is also the lock object for both methods.
    /// </summary>
    readonly Dictionary<string, int> _max = new(StringComparer.Ordinal);
}

/// <summary>Checks, on the computer, a lease and the envelope together: the signature is by
/// the key given to this verifier, the lease is for *this* installation, *this* user and
/// is not expired; the envelope hashes and the tools hash match what the lease signed word
/// for word; and the computer re-derives the leading prompt itself — a mismatch is
/// <see cref="AgentLeaseResult.PayloadMismatch"/>.</summary>
public sealed class AgentLeaseVerifier
{
    public const string Schema = "alx.v3";
    public const string OldServer = "old server: no audit record";

    /// <summary>
    /// Clock tolerance applied at both ends of the lease window.
    /// </summary>
    public static readonly TimeSpan Skew = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Accepts lowercase hex only, so Read rejects an uppercase SHA-256 at once instead of letting
    /// it fail a later comparison.
    /// </summary>
    static readonly Regex Sha = new("^[0-9a-f]{64}$");
    /// <summary>
    /// Each id is a prefix plus 26 uppercase letters or digits; Att and Prm have the same shape
    /// with their own prefixes.
    /// </summary>
    static readonly Regex Dsp = new(@"^dsp_[0-9A-Z]{26}$");
    static readonly Regex Att = new(@"^att_[0-9A-Z]{26}$");
    static readonly Regex Prm = new(@"^prm_[0-9A-Z]{26}$");

    readonly ECDsa _key;
    readonly string _kid;
    /// <summary>
    /// Holds every nonce this instance has accepted, for its whole lifetime. A new verifier starts
    /// with an empty set.
    /// </summary>
    readonly HashSet<string> _nonces = new(StringComparer.Ordinal);

    /// <summary>
    /// Throws if the PEM cannot be imported or the key is not 256-bit, so no verifier exists with a
    /// key that Verify cannot use for ES256.
    /// </summary>
    public AgentLeaseVerifier(string publicKeyPem)
    {
        _key = ECDsa.Create();
        _key.ImportFromPem(publicKeyPem.AsSpan());
        if (_key.KeySize != 256) throw new CryptographicException("the lease key must be P-256");
        // The key id is computed once, and Verify requires the lease's kid to equal it exactly.
        _kid = KidOf(_key);
    }

    public string Kid => _kid;

    /// <summary>
    /// The id is "lk1-" plus the first 16 hex characters of the SHA-256 of the
    /// SubjectPublicKeyInfo. The same public key therefore always gives the same id, whatever PEM
    /// text it came from.
    /// </summary>
    public static string KidOf(ECDsa k)
    {
        using var sha = SHA256.Create();
        return "lk1-" + AgentToolCatalog.Hex(sha.ComputeHash(k.ExportSubjectPublicKeyInfo())).Substring(0, 16);
    }

    /// <summary>
    /// Trimming and lowercasing first makes " Abc " and "abc" the same installation, and null is
    /// treated as empty. The fixed prefix keeps this hash apart from a plain hash of the id.
    /// </summary>
    public static string InstallationHash(string installationId)
    {
        using var sha = SHA256.Create();
        return AgentToolCatalog.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(
            "galsatra-installation|" + (installationId ?? "").Trim().ToLowerInvariant())));
    }

    /// <summary>The hash of the envelope AS SENT (the exact bytes the client posted in run-tasks):
    /// the other half of "were these the bytes the server signed, and is this computer still
    /// running the same payload when it runs those bytes?"</summary>
    public static string EnvelopeHash(string envelopeJson) => Sha256Hex(envelopeJson ?? "");

    /// <summary>
    /// Null hashes the same as the empty string; the text is hashed as UTF-8 and hex-encoded by
    /// AgentToolCatalog.Hex.
    /// </summary>
    public static string Sha256Hex(string s)
    {
        using var sha = SHA256.Create();
        return AgentToolCatalog.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? "")));
    }

    /// <summary>
    /// Decodes unpadded base64url, returning null and never throwing on input that is not
    /// well-formed.
    /// </summary>
    internal static byte[] B64u(string s)
    {
        // Rejects '+', '/', '=' and whitespace first, so standard or padded base64 cannot slip
        // through after the character swap below.
        if (s is null || s.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_')) return null;
        var b64 = s.Replace('-', '+').Replace('_', '/');
        // Base64 needs a length that is a multiple of 4. A remainder of 2 takes "==", 3 takes "=",
        // and 1 cannot come from any byte count. Example: 6 characters leave 2, become 8 with
        // "==", and decode to 4 bytes.
        switch (b64.Length % 4)
        {
            case 2: b64 += "=="; break;
            case 3: b64 += "="; break;
            case 1: return null;
        }
        // Non-ASCII letters pass the character check but make FromBase64String throw, and that
        // ends here as null.
        try { return Convert.FromBase64String(b64); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Fingerprints a list regardless of order and duplicates: ["b","a","a"] and ["a","b"] both
    /// hash the text "a\nb". A null list hashes the same as an empty one.
    /// </summary>
    public static string SetHash(IEnumerable<string> l)
        => Sha256Hex(string.Join("\n", (l ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).OrderBy(x => x, new Utf8Order())));

    /// <summary>The pss.v1 permission-scope text.</summary>
    public static string PermissionScopeText(AgentTaskEnvelope e)
        => "pss.v1\n" + "mode=" + e.Mode + "\n" + "allowed_tools=" + SetHash(e.AllowedTools) + "\n" + "read_paths=" + SetHash(e.ReadPaths) + "\n"
           + "write_paths=" + SetHash(e.WritePaths) + "\n" + "network_policy=" + e.NetworkPolicy + "\n" + "database_policy=" + e.DatabasePolicy + "\n"
           + "write_mode=" + e.WriteMode + "\n";

    /// <summary>The SHA-256 of the permission-scope text, computed on the computer.</summary>
    public static string PermissionScopeHash(AgentTaskEnvelope e) => Sha256Hex(PermissionScopeText(e));

    /// <summary>The reservation the computer re-derives (RSV.v1, AGN-6): the same
    /// computation the server signed. The lease's reservation must be exactly this, so a
    /// shrunk or forged reservation is a mismatch.</summary>
    public static Dictionary<string, string> Reservation(AgentTaskEnvelope e)
    {
        var gpu = e.TaskNeedLevels["gpu"];
        // A required GPU whose level is "none" is raised to "high", so the lease must carry "high"
        // for such a task.
        if (e.GpuRequired && gpu == "none") gpu = "high";
        // Numbers are written with the invariant culture, so 4096 becomes "4096" on every locale
        // and matches the raw JSON number text that Read stores.
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["schema"] = "rsv.v1", ["cpu"] = e.TaskNeedLevels["cpu"], ["ram"] = e.TaskNeedLevels["ram"],
            ["gpu"] = gpu, ["gpu_required"] = e.GpuRequired ? "true" : "false",
            ["minimum_free_ram_mb"] = e.MinimumFreeRamMb.ToString(CultureInfo.InvariantCulture),
            ["max_ram_mb"] = e.MaxRamMb.ToString(CultureInfo.InvariantCulture),
            ["max_cpu_percent"] = e.MaxCpuPercent.ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// The first failed check returns. The signature is checked before any payload field is
    /// trusted. The nonce is recorded only after every other check has passed, so a rejected lease
    /// does not use it up. A minDispatchRevision of 0 turns the revision check off.
    /// </summary>
    public AgentLeaseResult Verify(string leaseJson, string envelopeJson, string installationId,
        string localUserRef, DateTime nowUtc, string contextPackJson = null, int minDispatchRevision = 0)
    {
        JsonDocument doc;
        // A null lease becomes empty text, which fails to parse and is reported as "not JSON".
        try { doc = JsonDocument.Parse(leaseJson ?? "", default(JsonDocumentOptions)); }
        catch (JsonException) { return AgentLeaseResult.Bad("not JSON"); }

        using (doc)
        {
            var lease = doc.RootElement;
            if (lease.ValueKind != JsonValueKind.Object) return AgentLeaseResult.Bad("not an object");

            var kid = AgentMarkers.Str(lease, "kid");
            var alg = AgentMarkers.Str(lease, "alg");
            var payload = AgentMarkers.Str(lease, "payload");
            var sig = AgentMarkers.Str(lease, "sig");
            // Only ES256 is accepted, so the alg field cannot move verification to another
            // algorithm.
            if (alg != "ES256") return AgentLeaseResult.Bad("alg must be ES256");
            // The kid must equal this verifier's own key id; a missing kid is reported as
            // "(none)".
            if (kid != _kid) return AgentLeaseResult.Bad("unknown key " + (kid ?? "(none)"));

            var raw = B64u(payload);
            var sigBytes = B64u(sig);
            if (raw is null || sigBytes is null) return AgentLeaseResult.Bad("payload or sig is not base64url");

            bool sigOk;
            // The signature covers the ASCII text of the base64url payload, not the decoded bytes,
            // and must be DER-encoded. A malformed signature is treated as a bad one.
            try { sigOk = _key.VerifyData(Encoding.ASCII.GetBytes(payload), sigBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence); }
            catch (CryptographicException) { sigOk = false; }
            if (!sigOk) return AgentLeaseResult.Bad("bad signature");

            AgentLease l;
            // Any parse or field error becomes LEASE_INVALID carrying the exception's message.
            try { l = Read(raw); }
            catch (OldLeaseException) { return AgentLeaseResult.Bad(OldServer); }
            catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
            {
                return AgentLeaseResult.Bad("payload: " + ex.Message);
            }

            // With the 60-second skew, a lease that expires at 12:00:00 still passes at 12:00:59
            // and fails at 12:01:01. Likewise, one issued at 12:01:00 is accepted from 12:00:00
            // on.
            if (nowUtc > l.ExpiresAtUtc + Skew) return AgentLeaseResult.Bad("expired");
            if (l.IssuedAtUtc > nowUtc + Skew) return AgentLeaseResult.Bad("issued in the future");
            // Caps the signed window itself, so even a valid signature cannot grant more than 15
            // minutes. A lease issued at 12:00 that expires at 12:16 is rejected.
            if (l.ExpiresAtUtc - l.IssuedAtUtc > TimeSpan.FromMinutes(15))
                return AgentLeaseResult.Bad("lease longer than 15 minutes");
            // The lease carries only the installation hash, so the local id is hashed the same way
            // and the hex strings are compared exactly.
            if (l.TargetInstallationHash != InstallationHash(installationId)) return AgentLeaseResult.Bad("for another computer");
            // User refs compare ordinally and exactly, with no trimming or case folding.
            if (l.TargetUserRef != localUserRef) return AgentLeaseResult.Bad("for another user");
            // A lease of an OLDER dispatch revision does not cover a task whose permission
            // text or prompt has changed since (ATT-8): run it and you are running a payload
            // the server no longer recorded. This is a mismatch, not "lease invalid".
            if (minDispatchRevision > 0 && l.DispatchRevision < minDispatchRevision)
                return AgentLeaseResult.Mismatch("dispatch_revision: this computer already verified revision "
                    + minDispatchRevision.ToString(CultureInfo.InvariantCulture) + " of this task (a permission changed): the lease of revision "
                    + l.DispatchRevision.ToString(CultureInfo.InvariantCulture) + " does not cover it");

            // The envelope has to be the one the lease signed: hash pin, tools hash and limits.
            var got = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["task_envelope_hash"] = EnvelopeHash(envelopeJson),
            };
            // The raw text is hashed before parsing. Any byte change, even whitespace or key
            // order, is therefore a mismatch, and a mismatched envelope is never parsed.
            if (l.EnvelopeHash != got["task_envelope_hash"])
                return AgentLeaseResult.Mismatch("task_envelope_hash: envelope does not match");
            AgentTaskEnvelope env;
            try { env = AgentTaskEnvelope.Parse(envelopeJson, nowUtc); }
            catch (AgentEnvelopeException ex) { return AgentLeaseResult.Bad("envelope: " + ex.Code); }

            // These fields use ordinal equality, so a difference only in case is still a mismatch.
            if (env.TaskId != l.TaskId || env.ProjectId != l.ProjectId || env.Provider != l.Provider || env.BillingOwner != l.BillingOwner)
                return AgentLeaseResult.Mismatch("envelope fields do not match");
            if (l.ToolsHash != AgentToolCatalog.ToolsHash(env.AllowedTools))
                return AgentLeaseResult.Mismatch("tools do not match");
            if (l.MaxTurns != env.MaxTurns || l.MaxWallSeconds != env.MaxWallSeconds || l.MaxRamMb != env.MaxRamMb || l.MaxCpuPercent != env.MaxCpuPercent)
                return AgentLeaseResult.Mismatch("limits do not match");

            // ---- alx.v3: the prompt, its inputs and its audit record ----------------
            // the permission scope is bound by hash, exact
            got["permission_scope_hash"] = PermissionScopeHash(env);
            // The scope hash is rebuilt from the parsed envelope. Reordered or duplicated tool and
            // path lists still match, while any changed value does not.
            if (l.PermissionScopeHash != got["permission_scope_hash"])
                return AgentLeaseResult.Mismatch("permission_scope_hash does not match");
            // The signed mode must equal the envelope's mode exactly.
            if (l.ExecutionMode != env.Mode) return AgentLeaseResult.Mismatch("execution_mode does not match");
            // the model lives in the LEASE only (never in the envelope). This software
            // runs the provider's default, so a lease that names a model is one this
            // software cannot have intended: reject, never silently ignore.
            if (l.Model is not null) return AgentLeaseResult.Mismatch("model: the order names no model (the provider's default runs), this lease names one");
            // Both maps must have the same size and every re-derived pair must appear with the
            // same value, so an extra, missing or changed key in the lease fails.
            var reserved = Reservation(env);
            if (reserved.Count != l.Reservation.Count
                || reserved.Any(kv => !l.Reservation.TryGetValue(kv.Key, out var v) || v != kv.Value))
                return AgentLeaseResult.Mismatch("resource_reservation does not match");

            // apt.v2 renders the prompt from the typed pack, whose fingerprint must hold;
            // apt.v1 pins the hash of the pack text as sent. An unknown renderer is a
            // mismatch, never a guess.
            AgentContextPack pack = null;
            // Renderer names compare exactly, so "APT.V2" falls to the unknown-renderer branch.
            if (l.Renderer == "apt.v2")
            {
                try { pack = AgentContextPack.Parse(contextPackJson); }
                catch (FormatException ex) { return AgentLeaseResult.Mismatch("context pack: " + ex.Message); }
                // For apt.v2, the pack's own hash is used for the comparison only after HashOk
                // holds.
                if (!pack.HashOk) return AgentLeaseResult.Mismatch("context_pack_hash: the context pack does not match its fingerprint");
                got["context_pack_hash"] = pack.Hash;
            }
            else if (l.Renderer == "apt.v1")
                got["context_pack_hash"] = Sha256Hex(contextPackJson ?? "");
            else
                return AgentLeaseResult.Mismatch("unknown prompt renderer " + l.Renderer);
            // Under apt.v1 a null pack text is hashed as empty text, so it matches only if the
            // lease pinned that same hash.
            if (l.ContextPackSha256 != got["context_pack_hash"])
                return AgentLeaseResult.Mismatch("context_pack_hash does not match");
            // The prompt is re-derived FROM THE PACK, with the software's own renderer
            // at the version the lease recorded.
            string first;
            // For apt.v1 the pack passed in is null. An ArgumentException from rendering becomes a
            // mismatch carrying its message.
            try { first = AgentPromptTemplate.FirstFor(l.Renderer, env, pack); }
            catch (ArgumentException ex) { return AgentLeaseResult.Mismatch(ex.Message); }
            // The prompt is hashed as UTF-8, so the lease pins its exact text, including
            // whitespace and line endings.
            got["rendered_prompt_hash"] = Sha256Hex(first);
            if (l.PromptSha256 != got["rendered_prompt_hash"])
                return AgentLeaseResult.Mismatch("rendered_prompt_hash: the prompt this computer renders is not the recorded one");

            // one nonce, one use
            lock (_nonces)
                if (!_nonces.Add(l.Nonce)) return AgentLeaseResult.Bad("nonce already used");

            // Success carries the parsed envelope, the pack (null for apt.v1), the locally
            // rendered prompt and every hash computed above.
            return new AgentLeaseResult { Ok = true, Lease = l, Envelope = env, Pack = pack, Prompt = first, Received = got };
        }
    }

    /// <summary>
    /// Builds an AgentLease from the decoded payload. A missing property throws
    /// KeyNotFoundException, and wrong kinds throw FormatException or InvalidOperationException;
    /// Verify reports all of these as LEASE_INVALID.
    /// </summary>
    static AgentLease Read(byte[] payload)
    {
        using var doc = JsonDocument.Parse(payload, default(JsonDocumentOptions));
        var p = doc.RootElement;
        // Reads a required string: a missing key throws from GetProperty, and null or a non-string
        // throws FormatException naming the key.
        string S(string k)
        {
            var v = p.GetProperty(k);
            if (v.ValueKind != JsonValueKind.String) throw new FormatException(k);
            return v.GetString();
        }
        // Reads a required integer that must fit in Int32; 2.5 or 3000000000 throws
        // FormatException naming the key.
        int I(string k)
        {
            var v = p.GetProperty(k);
            if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var n)) throw new FormatException(k);
            return n;
        }
        var schema = S("schema_version");
        // Older schemas get their own exception, so Verify reports OldServer instead of a generic
        // format error.
        if (schema == "alx.v1" || schema == "alx.v2") throw new OldLeaseException();
        if (schema != Schema) throw new FormatException("schema_version");
        // limits must be an object whose values read as Int32, and GetInt32 throws on non-numbers
        // and out-of-range values. Timestamps without an offset are read as UTC; those with an
        // offset are converted to UTC.
        var limits = p.GetProperty("limits");
        var l = new AgentLease
        {
            LeaseId = S("lease_id"), TaskId = S("task_id"), ProjectId = S("project_id"),
            TargetUserRef = S("target_user_ref"), TargetInstallationHash = S("target_installation_id"),
            Provider = S("provider"), BillingOwner = S("billing_owner"), ToolsHash = S("tools_hash"),
            EnvelopeHash = S("task_envelope_hash"), Nonce = S("nonce"),
            MaxWallSeconds = limits.GetProperty("max_wall_seconds").GetInt32(),
            MaxTurns = limits.GetProperty("max_turns").GetInt32(),
            MaxCpuPercent = limits.GetProperty("max_cpu_percent").GetInt32(),
            MaxRamMb = limits.GetProperty("max_ram_mb").GetInt32(),
            IssuedAtUtc = DateTime.Parse(S("issued_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
            ExpiresAtUtc = DateTime.Parse(S("expires_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
        };
        var cost = limits.GetProperty("max_cost_usd");
        if (cost.ValueKind == JsonValueKind.Number) l.MaxCostUsd = cost.GetDouble();
        // capabilities must be an array, and each entry must be a string or null, because
        // GetString throws on other kinds.
        foreach (var c in p.GetProperty("capabilities").EnumerateArray()) l.Capabilities.Add(c.GetString());
        // Nonces shorter than 16 characters are refused.
        if (l.Nonce.Length < 16) throw new FormatException("nonce");

        // alx.v3
        l.DispatchId = S("dispatch_id");
        // The check that revision and attempt number are at least 1 comes after all fields are
        // read.
        l.DispatchRevision = I("dispatch_revision");
        l.AttemptId = S("attempt_id");
        l.AttemptNo = I("attempt_no");
        l.PromptRecordId = S("prompt_record_id");
        l.PromptSha256 = S("rendered_prompt_hash");
        l.ContextPackSha256 = S("context_pack_hash");
        l.AuditRecordSha256 = S("audit_record_sha256");
        l.PermissionScopeHash = S("permission_scope_hash");
        l.Renderer = S("renderer_version");
        l.ExecutionMode = S("execution_mode");
        // The model key must exist. Null means the provider's default and a string names a model;
        // any other kind is a format error.
        var model = p.GetProperty("model");
        l.Model = model.ValueKind == JsonValueKind.Null ? null
            : model.ValueKind == JsonValueKind.String ? model.GetString() : throw new FormatException("model");
        // Must be a whole number of at least 1 that fits in Int64.
        var seq = p.GetProperty("project_event_seq");
        if (seq.ValueKind != JsonValueKind.Number || !seq.TryGetInt64(out var seqN) || seqN < 1)
            throw new FormatException("project_event_seq");
        l.ProjectEventSeq = seqN;
        // Each value is flattened to text: strings unchanged, booleans as "true" or "false", and
        // anything else as raw JSON. So 4096 becomes "4096", but 4096.0 stays "4096.0" and will
        // not match the re-derived reservation.
        foreach (var kv in p.GetProperty("resource_reservation").EnumerateObject())
            l.Reservation[kv.Name] = kv.Value.ValueKind == JsonValueKind.String ? kv.Value.GetString()
                : kv.Value.ValueKind == JsonValueKind.True ? "true" : kv.Value.ValueKind == JsonValueKind.False ? "false" : kv.Value.GetRawText();
        // Shape checks run after every field is read, so a missing field is reported before a
        // malformed one.
        if (!Dsp.IsMatch(l.DispatchId)) throw new FormatException("dispatch_id");
        if (l.DispatchRevision < 1 || l.AttemptNo < 1) throw new FormatException("dispatch_revision or attempt_no");
        if (!Att.IsMatch(l.AttemptId)) throw new FormatException("attempt_id");
        if (!Prm.IsMatch(l.PromptRecordId)) throw new FormatException("prompt_record_id");
        // All five hashes must be 64 lowercase hex characters. The error names the whole group,
        // not the hash that failed.
        if (!Sha.IsMatch(l.PromptSha256) || !Sha.IsMatch(l.ContextPackSha256) || !Sha.IsMatch(l.AuditRecordSha256)
            || !Sha.IsMatch(l.PermissionScopeHash) || !Sha.IsMatch(l.EnvelopeHash))
            throw new FormatException("task_envelope_hash, rendered_prompt_hash, context_pack_hash, permission_scope_hash or audit_record_sha256");
        return l;
    }

    /// <summary>alx.v1/alx.v2 leases may still be held by an old server. Never confused with a
    /// malformed v3: it gets the deliberate old-"server" message.</summary>
    private sealed class OldLeaseException : Exception { }

    /// <summary>
    /// Orders strings by their UTF-8 bytes, which follows Unicode code points. For some characters
    /// outside the Basic Multilingual Plane, this order differs from .NET's UTF-16 ordinal order.
    /// </summary>
    sealed class Utf8Order : IComparer<string>
    {
        public int Compare(string a, string b)
        {
            var x = Encoding.UTF8.GetBytes(a ?? ""); var y = Encoding.UTF8.GetBytes(b ?? "");
            // Bytes compare as unsigned values, so their difference has the right sign. When one
            // string is a prefix of the other, the shorter sorts first, so "ab" comes before
            // "abc".
            for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
                if (x[i] != y[i]) return x[i] - y[i];
            return x.Length - y.Length;
        }
    }
}

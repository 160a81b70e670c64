/*
 * Wraps the coordination dispatcher's JSON routes as typed calls. Each public method starts a body
 * with B (site and action), adds its own fields, and sends it through Call. Call stamps the
 * installation id unless told not to, passes the body to the transport delegate with a freshly
 * read bearer and TimeoutMs, and hands the reply to Parse. Parse turns every missing, non-JSON or
 * non-ok answer into a CoworkingException and otherwise returns the data object, which each method
 * maps onto its result type, reading missing or wrongly typed fields as null, false, zero or
 * empty. Audit reads without a stated reason go through the optional Get delegate via CallGet
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
 
namespace GalsaTra.App.Services.AgentHost;
 
/// <summary>
/// The Coworking routes of the coordination dispatcher — over the same
/// bearer and the same 409 refusals as the rest of GalsaTra.
/// </summary>
public sealed class CoworkingClient
{
    /// <summary>
    /// Route families as the methods below use them: HostPath takes capacity, leases, owner and
    /// release decisions, held outcomes and device registration.
    /// </summary>
    public const string HostPath = "/coord/dispatch/host.php";
    /// <summary>
    /// RunPath takes everything sent while a lease is running: delivery events, heartbeats,
    /// questions, answers, instructions and the final result.
    /// </summary>
    public const string RunPath = "/coord/dispatch/run.php";
    /// <summary>
    /// TasksPath is reached only by State and CancelAsOwner, both without the installation id.
    /// </summary>
    public const string TasksPath = "/coord/dispatch/tasks.php";
    /// <summary>
    /// Used only by LeaseKey, which also sends no installation id.
    /// </summary>
    public const string KeyPath = "/coord/dispatch/lease-key.php";
    public const string InstructionsPath = "/coord/dispatch/instructions.php";
    /// <summary>
    /// Reads that state a reason go here as a POST; the GET reads in Audit, AuditPrompt and
    /// AuditView write the same path out by hand in their query strings.
    /// </summary>
    public const string AuditPath = "/coord/dispatch/audit.php";

    /// <summary>The SPKI public key of the broker, for the seal on the capacity — nothing can overwrite it.</summary>
    public System.Func<string> BrokerPublicKeyPem = () => null;

    /// <summary>
    /// Called once per POST with path, JSON text, bearer and timeout; its result is always run
    /// through Parse.
    /// </summary>
    private readonly CoworkingTransport _t;
    /// <summary>
    /// Read on every call rather than once, so a replaced token takes effect on the next request.
    /// </summary>
    private readonly System.Func<string> _bearer;
    /// <summary>
    /// Read on every call made with withInstallation true; an exception thrown here escapes Call
    /// unwrapped, because it runs before the guarded transport call.
    /// </summary>
    private readonly System.Func<string> _inst;

    /// <summary>Absent: GET is refused — there must be no hidden second way to read.</summary>
    public CoworkingGetTransport Get;
 
    /// <summary>
    /// Passed unchanged to both the POST and the GET delegate on every request, 20000 ms unless
    /// changed.
    /// </summary>
    public int TimeoutMs = 20000;
 
    public CoworkingClient(CoworkingTransport transport,
        System.Func<string> bearer, System.Func<string> installationId)
    {
        // The delegates are stored without a null check, so a null one only fails at its first
        // use.
        _t = transport; _bearer = bearer; _inst = installationId;
    }

    private static JsonObject Parse(CoworkingHttpResult r)
    {
        // Status 0 and the TRANSPORT code mark "no answer at all", apart from any HTTP status the
        // server sent.
        if (r.TransportError || r.Status <= 0)
            throw new CoworkingException(0, "TRANSPORT", "the GalsaTra server did not answer");
        JsonObject j = null;
        // Any body that parses to something other than a JSON object, such as an array or a bare
        // string, leaves j null just as a parse failure does.
        try { j = JsonNode.Parse(r.Body ?? "") as JsonObject; }
        catch (JsonException) { }
        // Reaching here means there was an HTTP status but no JSON object, so that status is kept
        // in the exception.
        if (j == null) throw new CoworkingException(r.Status, "NOT_JSON", "the answer is not the control plane's");
        // Both conditions must hold: a 200 whose ok is false or missing still throws, carrying the
        // server's code and message, or ERROR and error when those are absent.
        if (r.Status != 200 || j["ok"]?.GetValue<bool>() != true)
            throw new CoworkingException(r.Status,
                (string)j["code"] ?? "ERROR", (string)j["message"] ?? "error");
        // A successful answer without a data object yields an empty object, so callers can index
        // it without a null check.
        return j["data"] as JsonObject ?? new JsonObject();
    }

    /// <summary>A signed GET on the control node — the only way to read control-node state.</summary>
    private JsonObject CallGet(string pathAndQuery)
    {
        // With no Get delegate every GET read fails here, before a bearer is read or any request
        // is made.
        if (Get == null)
            throw new CoworkingException(0, "NO_GET", "this GalsaTra cannot read the audit of a task");
        CoworkingHttpResult r;
        // The bearer delegate runs inside the try, so a failure to produce a token is reported as
        // TRANSPORT too.
        try { r = Get(pathAndQuery, _bearer(), TimeoutMs); }
        catch (System.Exception ex) { throw new CoworkingException(0, "TRANSPORT", ex.GetType().Name); }
        // Only the exception's type name survives in the message; its text is never passed on.
        return Parse(r);
    }
    
    private JsonObject Call(string path, JsonObject body, bool withInstallation = true)
    {
        // This writes into the caller's JsonObject, so the body passed in is changed after the
        // call.
        if (withInstallation) body["installation_id"] = _inst();
        CoworkingHttpResult r;
        // Serialises the body only after installation_id has been added, so the id is part of the
        // sent JSON.
        try { r = _t(path, body.ToJsonString(), _bearer(), TimeoutMs); }
        catch (System.Exception ex) { throw new CoworkingException(0, "TRANSPORT", ex.GetType().Name); }
        return Parse(r);
    }
    
    /// <summary>
    /// Base of every POST body; callers add fields to it, and Call may add installation_id.
    /// </summary>
    private static JsonObject B(string site, string action) =>
        new JsonObject { ["site_name"] = site, ["action"] = action };

        /// <summary>The GalsaTra version on the device, sent with the capacity — the license gate reads it.</summary>
        internal static string ClientVersion
        {
            get
            {
                try
                {
                    // Reads the version of the assembly that holds SyncProtocol, not of this one.
                    var v = typeof(SyncProtocol).Assembly.GetName().Version;
                    return v == null ? "" : v.ToString(v.Revision >= 0 ? 4 : 3);
                }
                catch { return ""; }
            }
        }

    /// <summary>The current signing key of the site, to pin the public key and the rotations (SRV-08).</summary>
    public CoworkingKeyInfo LeaseKey(string site)
    {
        // Sent without installation_id; only the site name identifies the key being asked for.
        var o = Call(KeyPath, new JsonObject { ["site_name"] = site }, withInstallation: false);
        // The rotation block is optional; when it is absent all three rotation fields stay null.
        var r = o["rotation"] as JsonObject;
        return new CoworkingKeyInfo
        {
            Kid = (string)o["kid"], PublicKeyPem = (string)o["public_key_pem"],
            RotationFromKid = (string)r?["from_kid"], RotationToKid = (string)r?["to_kid"],
            RotationSig = (string)r?["sig"],
        };
    }

    public void Capacity(string site, IAgentCapacityPolicy p,
        System.Collections.Generic.IEnumerable<DetectedProvider> providers, string os)
    {
        // Mode is always recomputed from the same policy and provider list that are reported, so
        // the two cannot disagree within one message.
        var b = B(site, "capacity");
        b["mode"] = ModeOf(p, providers);
        b["paused"] = p.Paused;
        b["os"] = os;
        // A fixed tag sent on every capacity report, separate from the assembly-derived
        // client_version below.
        b["agent_host_version"] = "13.2.50.10/ah.v3";
            // The limit of a client that was never allowed to deliver extends to
            // UPDATING it: the version goes up with the capacity, or never again.
            b["client_version"] = ClientVersion;
        // A null provider list is sent as an empty array, never omitted.
        b["providers"] = new JsonArray((providers ?? new DetectedProvider[0])
            .Select(x => (JsonNode)new JsonObject
            {
                // Enabled is false for any provider that was not found, whatever the policy says,
                // so a policy can never switch on a missing runtime.
                ["provider"] = x.Provider, ["found"] = x.Found,
                ["enabled"] = x.Found && p.ProviderEnabled(x.Provider),
                ["version"] = x.Version,
                // SRV-21/21b: the runtime's own visible state (no installation → OFF).
                ["state"] = x.State, ["state_reason"] = x.StateReason,
            }).ToArray());
        // SRV-29: the broker's identity travels insides and stamps it. Without
        // the key, the capacity is imperfect — it is NOT refused.
        string pem = null;
        // A throwing or null key delegate counts as no key; either way the capacity is still sent,
        // just without the broker block.
        try { pem = BrokerPublicKeyPem?.Invoke(); } catch { pem = null; }
        if (!string.IsNullOrEmpty(pem))
            b["broker"] = new JsonObject { ["public_key_pem"] = pem };
        // The reply data is discarded; only a refusal, thrown by Parse, reaches the caller.
        Call(HostPath, b);
    }
    
    /// <summary>OFF when paused or when no found provider is enabled — the control plane then gives nothing away.</summary>
    public static string ModeOf(IAgentCapacityPolicy p,
        System.Collections.Generic.IEnumerable<DetectedProvider> providers)
    {
        // Paused wins over everything: a paused policy reports OFF even with enabled providers.
        if (p == null || p.Paused) return "OFF";
        // ON needs at least one provider that is both found and enabled; an empty or null list
        // gives OFF.
        if (!(providers ?? new DetectedProvider[0]).Any(x => x.Found && p.ProviderEnabled(x.Provider)))
            return "OFF";
        return "ON";
    }
    
    public System.Collections.Generic.List<CoworkingLease> Leases(string site)
    {
        // Any lease entry that is not a JSON object is skipped, so the list may be shorter than
        // the server's array.
        var o = Call(HostPath, B(site, "leases"));
        var list = new System.Collections.Generic.List<CoworkingLease>();
        foreach (var n in (o["leases"] as JsonArray) ?? new JsonArray())
        {
            if (!(n is JsonObject l)) continue;
            // ask and audit may be missing; then every field taken from them is null.
            var ask = l["ask"] as JsonObject;
            var audit = l["audit"] as JsonObject;
            // OwnerStartRequired reads true unless the server sends a real boolean false, so a
            // missing or malformed flag keeps the owner's start step; OwnerStarted reads true only
            // for a real boolean true.
            list.Add(new CoworkingLease
            {
                Accountable = Str(audit, "accountable"),
                AssigningAgent = Str(audit, "assigning_agent"),
                AssigningAgentRuntime = Str(audit, "assigning_agent_runtime"),
                SendingComputer = Str(audit, "sending_computer"),
                OriginType = Str(audit, "origin_type"),
                PromptRecordId = Str(audit, "prompt_record_id"),
                DispatchId = Str(audit, "dispatch_id"),
                TaskId = (string)l["task_id"],
                // The owner endorses exactly this art — so exactly this art is kept.
                LeaseJson = l["lease"]?.ToJsonString(),
                EnvelopeJson = (string)l["envelope_json"],
                // SRV-08: the envelope's kid is taken only after the signature is verified.
                Kid = (string)l["kid"],
                // SRV-19b: the endorse prompt matches the transport record.
                ContextPackJson = Str(l, "context_pack_json"),
                OwnerStartRequired = !(l["owner_start_required"] is JsonValue jv2 && jv2.TryGetValue<bool>(out var sr)) || sr,
                OwnerStarted = l["owner_started"] is JsonValue jv3 && jv3.TryGetValue<bool>(out var ss) && ss,
                StartDeadlineUtc = (string)l["start_deadline"],
                Title = (string)ask?["title"],
                RequestedBy = (string)ask?["requested_by"],
                RequestedVia = (string)ask?["requested_via"],
                Mode = (string)ask?["mode"],
                Provider = (string)ask?["provider"],
                QuotaOwner = (string)ask?["quota_owner"],
                // ATLV and BLOCKED are exact obligations or exact blockers —
                // both are kept as they are.
                SpecialCategory = SensitiveStartGate.Parse(l["special_category"] as JsonObject),
            });
        }
        // An answer with no leases array gives an empty list rather than null.
        return list;
    }
    
    /// <summary>The owner runs a STARTED task or declines it (INV-11).</summary>
    public void OwnerDecision(string site, string taskId, string leaseId, bool start)
    {
        var b = B(site, "owner");
        b["task_id"] = taskId;
        b["lease_id"] = leaseId;
        // Only two decisions exist; a false start is always sent as DECLINE.
        b["decision"] = start ? "START" : "DECLINE";
        Call(HostPath, b);
    }
    
    /// <summary>QA1: the owner accepts or rejects a held outcome — an explicit owner act (INV-16).</summary>
    public void ReleaseDecision(string site, string taskId, bool release)
    {
        var b = B(site, "release");
        b["task_id"] = taskId;
        // False is always sent as REJECT; nothing else is possible from this method.
        b["decision"] = release ? "RELEASE" : "REJECT";
        Call(HostPath, b);
    }
    
    /// <summary>QA2: the outcomes on the computer that are waiting for an owner release (bounded honestly).</summary>
    public System.Collections.Generic.List<AwaitingReleaseInfo> Held(string site)
    {
        var o = Call(HostPath, B(site, "held"));
        // Turns a JSON array into its non-empty string entries; numbers, nulls and objects are
        // dropped, and a missing or non-array node gives an empty list.
        System.Func<System.Text.Json.Nodes.JsonNode, System.Collections.Generic.List<string>> pick =
            n => (n as JsonArray ?? new JsonArray())
                .Select(x => x is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null)
                .Where(x => !string.IsNullOrEmpty(x)).ToList();
        var list = new System.Collections.Generic.List<AwaitingReleaseInfo>();
        foreach (var n in (o["held"] as JsonArray ?? new JsonArray()))
        {
            if (!(n is JsonObject e)) continue;
            // An entry without a string task_id is skipped, since it could not be released or
            // rejected by id.
            if (string.IsNullOrEmpty(Str(e, "task_id"))) continue;
            // Missing text fields become "" rather than null, so display code needs no null
            // checks.
            list.Add(new AwaitingReleaseInfo
            {
                TaskId = Str(e, "task_id"), Site = site,
                Title = Str(e, "title") ?? "",
                RequestedBy = Str(e, "requested_by") ?? "",
                Summary = Str(e, "summary") ?? "",
                Done = pick(e["done"]), Files = pick(e["files"]), Triggers = pick(e["triggers"]),
            });
        }
        return list;
    }

    /// <summary>The owner endorses an offered task or refuses it — upon exactly this art.</summary>
    public CoworkingTaskIdentity Decision(string site, string taskId, string leaseId,
        bool accept, string code, JsonObject acceptance = null)
    {
        var b = B(site, "decision");
        b["task_id"] = taskId;
        b["lease_id"] = leaseId;
        b["decision"] = accept ? "ACCEPT" : "REFUSE";
        // The refusal code is sent only on refuse, and acceptance only on accept, so neither leaks
        // into the other decision.
        if (!accept) b["code"] = code;
        // What the owner saw in the editor is exactly what is accepted — the
        // server compares the pins against the body.
        if (accept && acceptance != null) b["acceptance"] = acceptance;
        // The action model of PROTOCOL.md — without it the run is refused at the start.
        if (accept) b["agent_host_protocol"] = "ah.v3";
        // Every decision, even a refusal, goes through Parse, so a server refusal throws instead
        // of returning null.
        var o = Call(HostPath, b);
        var ti = o["task_identity"] as JsonObject;
        // Returns null for a refusal, for a missing identity, and for an identity that carries
        // neither a token nor a sealed form.
        if (!accept || ti == null || (string.IsNullOrEmpty(Str(ti, "token")) && string.IsNullOrEmpty(Str(ti, "sealed"))))
            return null;
        var idOut = new CoworkingTaskIdentity
        {
            Token = Str(ti, "token"), TktId = Str(ti, "tkt_id"),
            ExpiresAt = Str(ti, "expires_at"),
            HardExpiresAt = Str(ti, "hard_expires_at"),
            Sealed = Str(ti, "sealed"), BrokerKid = Str(ti, "broker_kid"),
        };
        // When the identity reports itself sealed the plain token is dropped, so only the sealed
        // form is kept on the returned object.
        if (idOut.IsSealed) idOut.Token = null;
        // Only string entries of caps are added; a missing caps array leaves Caps untouched.
        foreach (var x in (ti["caps"] as JsonArray ?? new JsonArray()))
        {
            var s = x is JsonValue jv && jv.TryGetValue<string>(out var v) ? v : null;
            if (s != null) idOut.Caps.Add(s);
        }
        return idOut;
    }

    /// <summary>
    /// Null for a null object, a missing key, or a value of another JSON type: a numeric task_id
    /// reads as null, not as its digits.
    /// </summary>
    private static string Str(JsonObject o, string k) =>
        o?[k] is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;

    /// <summary>SRV-14: the installation's public key must be certified, before any task.</summary>
    public string Device(string site, string spkiB64, string label, string platform)
    {
        var b = B(site, "device");
        b["public_key"] = spkiB64;
        b["label"] = label;
        b["platform"] = platform;
        var o = Call(HostPath, b);
        // Null when the answer has no device object or no string devcert_id.
        return Str(o["device"] as JsonObject, "devcert_id");
    }
    
    public CoworkingDeliveryResult Delivery(string site, string taskId, string leaseId,
        string evt, string kind, string promptSha256, string attemptId,
        string sessionRef, string model, string reason,
        JsonObject submission = null)
    {
        var b = B(site, "delivery");
        b["task_id"] = taskId;
        b["lease_id"] = leaseId;
        b["event"] = evt;
        b["kind"] = kind;
        b["prompt_sha256"] = promptSha256;
        b["attempt_id"] = attemptId;
        // The optional fields are added only when present, so an empty session, model or reason is
        // never sent as an empty string.
        if (submission != null) b["submission"] = submission;
        if (!string.IsNullOrEmpty(sessionRef)) b["session_ref"] = sessionRef;
        if (!string.IsNullOrEmpty(model)) b["model"] = model;
        if (!string.IsNullOrEmpty(reason)) b["reason"] = reason;
        var o = Call(RunPath, b);
        // Cancel is true only for a real boolean true; an absent or non-boolean value means keep
        // running.
        return new CoworkingDeliveryResult
        {
            State = Str(o, "state"),
            Recorded = Str(o, "recorded"),
            // INV-03: the kill switch lives on the control node — it comes back here.
            Cancel = o["cancel"] is JsonValue jv && jv.TryGetValue<bool>(out var c) && c
        };
    }

    // SRV-13: ONE redacted read of what a task did, by the coordinates only
    // (origen 'server'). Never a path off the disk, never a run off the
    // workstation.
    public JsonObject Audit(string site, string taskId)
    {
        // Null site or task id are sent as empty values, and both are percent-escaped so an
        // ampersand or equals sign cannot add parameters.
        var o = CallGet("/coord/dispatch/audit.php?site_name=" + Uri.EscapeDataString(site ?? "")
            + "&task_id=" + Uri.EscapeDataString(taskId ?? ""));
        // Null when the answer has no audit object.
        return o["audit"] as JsonObject;
    }

    /// <summary>One recorded prompt of a task, read by its record id.</summary>
    public JsonObject AuditPrompt(string site, string taskId, string promptRecordId)
    {
        // Same query as Audit with action=prompt and the record id added, each value escaped.
        var o = CallGet("/coord/dispatch/audit.php?site_name=" + Uri.EscapeDataString(site ?? "")
            + "&task_id=" + Uri.EscapeDataString(taskId ?? "")
            + "&action=prompt&prompt_record_id=" + Uri.EscapeDataString(promptRecordId ?? ""));
        return o["prompt"] as JsonObject;
    }

    /// <summary>SRV-17/17a: one section (timeline / todo / checklist / prompt), fully redacted.</summary>
    public JsonObject AuditView(string site, string taskId, string section,
        string promptRecordId, string reason)
    {
        // Exactly the string "prompt" selects the prompt view; every other section name, including
        // null, reads a view.
        bool isPrompt = section == "prompt";
        // Without a reason the read is a GET through CallGet, so it needs the Get delegate; with a
        // reason it is a POST and does not.
        if (string.IsNullOrEmpty(reason))
        {
            if (isPrompt) return AuditPrompt(site, taskId, promptRecordId);
            var o = CallGet("/coord/dispatch/audit.php?site_name=" + Uri.EscapeDataString(site ?? "")
                + "&task_id=" + Uri.EscapeDataString(taskId ?? "")
                + "&action=" + Uri.EscapeDataString(section ?? ""));
            // Null when the answer has no view object.
            return o["view"] as JsonObject;
        }
        // A read with a stated reason goes to the audit route as a signed call.
        var b = B(site, section);
        // Here the section name becomes the action field, and no installation id is added.
        b["task_id"] = taskId;
        b["reason"] = reason;
        if (isPrompt) b["prompt_record_id"] = promptRecordId;
        var r = Call(AuditPath, b, withInstallation: false);
        // A prompt read answers under "prompt", every other section under "view".
        return (isPrompt ? r["prompt"] : r["view"]) as JsonObject;
    }

    public System.Collections.Generic.KeyValuePair<string, bool> Heartbeat(
        string site, string taskId, string leaseId, string phase, string step,
        string sessionRef)
    {
        var b = B(site, "heartbeat");
        b["task_id"] = taskId;
        b["lease_id"] = leaseId;
        b["phase"] = phase;
        if (!string.IsNullOrEmpty(step)) b["step"] = step;
        // Step and session reference are optional and sent only when non-empty.
        if (!string.IsNullOrEmpty(sessionRef)) b["session_ref"] = sessionRef;
        var o = Call(RunPath, b);
        // Key is the server's task state, value the cancel flag; a missing cancel reads as false.
        return new System.Collections.Generic.KeyValuePair<string,bool>(
            (string)o["state"], o["cancel"]?.GetValue<bool>() ?? false);
    }
    
    /// <summary>EXE-12: the question reaches the audit AS IT IS, under its own lease.</summary>
    public string Question(string site, string taskId, string leaseId, string text)
    {
        var b = B(site, "question");
        b["task_id"] = taskId;
        b["lease_id"] = leaseId;
        b["text"] = text;
        var o = Call(RunPath, b);
        // Null when the answer carries no question_id.
        return (string)o["question_id"];
    }

    /// <summary>
    /// Drops the resume data; callers that need it use AnswersWithResume.
    /// </summary>
    public System.Collections.Generic.List<CoworkingAnswer> Answers(
        string site, string taskId, string leaseId)
        => AnswersWithResume(site, taskId, leaseId).Answers;

    public CoworkingAnswers AnswersWithResume(
        string site, string taskId, string leaseId)
    {
        var b = B(site, "answers");
        b["task_id"] = taskId;
        b["lease_id"] = leaseId;
        // Non-object answer entries are skipped; a missing resume block leaves both resume fields
        // null.
        var o = Call(RunPath, b);
        var resume = o["resume"] as JsonObject;
        return new CoworkingAnswers
        {
            Answers = ((o["answers"] as JsonArray) ?? new JsonArray())
                .OfType<JsonObject>()
                .Select(x => new CoworkingAnswer
                {
                    Id = (string)x["id"], By = (string)x["by"], Body = (string)x["body"],
                }).ToList(),
            ResumePromptSha256 = Str(resume, "prompt_sha256"),
            ResumePromptRecordId = Str(resume, "prompt_record_id"),
        };
    }

    /// <summary>INV-17a: everything the owner said — redirection and instruction, ordered by seq.</summary>
    public CoworkingInstructions Instructions(string site, string taskId, string leaseId)
    {
        var b = B(site, "instructions");
        b["task_id"] = taskId;
        b["lease_id"] = leaseId;
        var o = Call(RunPath, b);
        // Audit comes from the top level of the answer, apart from the items.
        var outp = new CoworkingInstructions { Audit = Str(o, "audit") };
        // Items are added in the order the server sends them; non-object entries are skipped and a
        // missing or non-integer seq reads as 0.
        foreach (var x in (o["instructions"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            outp.Items.Add(new CoworkingInstruction
            {
                Id = Str(x, "instruction_id"),
                Type = Str(x, "instruction_type"),
                Subtype = Str(x, "subtype"),
                Seq = x["instruction_seq"] is JsonValue jv2 && jv2.TryGetValue<int>(out var n2) ? n2 : 0,
                By = Str(x, "by"),
                Prompt = Str(x, "prompt"),
                PromptSha256 = Str(x, "prompt_sha256"),
                // The hash over the fields themselves — the record of the owner's
                // own exact art with which the run delivers (INV-17a).
                InstructionHash = Str(x, "instruction_hash"),
            });
        return outp;
    }

    /// <summary>SRV-16: the owner's instructions are delivered at runtime AND recorded.</summary>
    public string InstructionDelivery(string site, string taskId, string leaseId,
        string instructionId, string promptSha256, bool delivered, string sessionRef)
    {
        var b = B(site, "instruction_delivery");
        b["task_id"] = taskId;
        b["lease_id"] = leaseId;
        b["instruction_id"] = instructionId;
        b["prompt_sha256"] = promptSha256;
        // Any false delivery is reported as DELIVERY_FAILED; there is no third outcome.
        b["event"] = delivered ? "DELIVERED" : "DELIVERY_FAILED";
        if (!string.IsNullOrEmpty(sessionRef)) b["session_ref"] = sessionRef;
        var o = Call(RunPath, b);
        // Null when the answer carries no string recorded field.
        return Str(o, "recorded");
        }
    
    public string SubmitInstruction(string site, string taskId, string type,
        string text, string idempotencyKey, string subtype = null)
    {
        var b = B(site, "submit");
        b["task_id"] = taskId;
        b["instruction_type"] = type;
        b["text"] = text;
        b["idempotency_key"] = idempotencyKey;
        // Only a null subtype is left out; an empty string is still sent.
        if (subtype != null) b["subtype"] = subtype;
        var o = Call(InstructionsPath, b);
        // Null when the answer has no instruction object or no instruction_id in it.
        return Str(o["instruction"] as JsonObject, "instruction_id");
    }
    
    public JsonObject DecidePermission(string site, string taskId, string instructionId,
        string decision, string reason, string idempotencyKey)
    {
        var b = B(site, "decide");
        b["task_id"] = taskId;
        b["instruction_id"] = instructionId;
        b["decision"] = decision;
        b["reason"] = reason;
        b["idempotency_key"] = idempotencyKey;
        // Returns the whole data object unparsed, so callers read the fields they need.
        return Call(InstructionsPath, b);
    }
    
    public string State(string site, string taskId)
    {
        var b = B(site, "status");
        b["task_id"] = taskId;
        // Sent without installation_id, like every TasksPath call.
        var o = Call(TasksPath, b, withInstallation: false);
        // Null when the answer has no task object or no state.
        return (string)(o["task"] as JsonObject)?["state"];
    }
    
    /// <summary>The task as GalsaTra persisted it (the status answer's task object), for its Detail.</summary>
    public JsonObject Task(string site, string taskId)
    {
        var b = B(site, "status");
        b["task_id"] = taskId;
        return Call(TasksPath, b, withInstallation: false)["task"] as JsonObject;
    }

    /// <summary>CX-09: the owner cancels a task on the computer that runs it.</summary>
    public void CancelAsOwner(string site, string taskId)
    {
        var b = B(site, "cancel");
        b["task_id"] = taskId;
        b["reason"] = "cancelled on the computer that runs it";
        Call(TasksPath, b, withInstallation: false);
    }
    
    public ResultReply Result(string site, string taskId, string leaseId,
        AgentRunOutcome o)
    {
        var b = B(site, "result");
        b["task_id"] = taskId;
        b["lease_id"] = leaseId;
        // Every status outside the three named ones, including a new value, is reported as FAILED.
        b["outcome"] = o.Status switch
        {
            AgentRunStatus.Completed => "COMPLETED",
            AgentRunStatus.Cancelled => "CANCELLED",
            AgentRunStatus.TimedOut => "TIMED_OUT",
            _ => "FAILED",
        };
        // Falls back to Reason when Summary is null, then to "", and trims both.
        var summary = (o.Summary ?? o.Reason ?? "").Trim();
        // Capped at 2000 characters: a 2500-character summary sends only its first 2000.
        b["summary"] = summary.Length > 2000 ? summary[..2000] : summary;
        // A code that says NOTHING chosen by the HOLDER (whatever the donor said)
        // NOTE: the matching of the code is done against ascii letters and
        // underscore — NOT against \w, which in .NET covers Unicode letters and
        // is less strict than every other runtime of this protocol.
        if (!string.IsNullOrEmpty(o.ErrorCode) && System.Text.RegularExpressions.Regex.IsMatch(o.ErrorCode, "^[A-Za-z_]{2,40}$"))
            b["error_code"] = o.ErrorCode;
        // Turns and cost are omitted when unknown rather than sent as zero or null.
        if (o.Turns.HasValue) b["turns"] = o.Turns.Value;
        if (o.CostUsd.HasValue) b["cost_usd"] = o.CostUsd.Value;
        b["workspace_deleted"] = o.WorkspaceDeleted;
        // THE answer to "what does the owner's run CONSUME" — exactly what the
        // holder said, in the closed keys, per field, and never a number for a
        // field that was not spoken to. NO BONUS (P11): when the provider said
        // nothing, the cost stays unknown and the reason travels with it.
        var u = o.Usage;
        // When usage is present the five counters and their source are sent; otherwise total is
        // null and a reason is always given, either the caller's or the default text.
        b["token_usage"] = u != null && u.Any
            ? new JsonObject { ["total"] = new JsonObject
            {
                ["input"] = u.Input, ["output"] = u.Output,
                ["cache_read"] = u.CacheRead, ["cache_write"] = u.CacheWrite,
                ["reasoning"] = u.Reasoning,
            }, ["source"] = u.Source }
            : new JsonObject { ["total"] = null, ["source"] = "",
                ["unknown_reason"] = o.UsageUnknownReason
                    ?? "the provider reported no token usage" };
        // QA2: the work as it is, keys closed — what the owner endorses in both modes.
        JsonArray strs(System.Collections.Generic.List<string> l) =>
            new JsonArray((l ?? new System.Collections.Generic.List<string>()).Select(x => (JsonNode)x).ToArray());
        // A path that is not a project path is not sent.
        b["checkpoint"] = new JsonObject
        {
            ["done"] = strs(o.Done),
            ["next_step"] = null,
            ["files"] = strs((o.Files ?? new System.Collections.Generic.List<string>())
                .Where(AgentTaskEnvelope.IsProjectPath).ToList()),
            ["tests"] = strs(o.Tests),
            ["open_questions"] = strs(o.OpenQuestions),
        };
        // Checkpoint lists are never null: a missing list becomes an empty array, files outside
        // the project are filtered out, and next_step is always null.
        var o2 = Call(RunPath, b);
        // QA1: what happened to the outcome — ACCEPTED, or HELD for the owner's release.
        var taskAnswer = o2?["task"] as JsonObject;
        // State stays null when the answer has no task object.
        var rel = new ResultReply { State = taskAnswer != null ? Str(taskAnswer, "state") : null };
        // Triggers are read only when the task carries a release object with a triggers array;
        // non-string or empty entries are dropped.
        if (taskAnswer?["release"] is JsonObject held && held["triggers"] is JsonArray ht)
            foreach (var n in ht)
            {
                var s = n is JsonValue jv && jv.TryGetValue<string>(out var v) ? v : null;
                if (!string.IsNullOrEmpty(s)) rel.Triggers.Add(s);
            }
        // An accepted outcome normally comes back with an empty trigger list.
        return rel;
    }

    /// <summary>The receipt of one result delivery — the state, and the QA1 trigger codes.</summary>
    public sealed class ResultReply
    {
        /// <summary>
        /// The task's state after the result was recorded, null when the answer did not say.
        /// </summary>
        public string State;
        /// <summary>
        /// Starts empty and is filled only from release triggers, so an empty list means none were
        /// reported.
        /// </summary>
        public System.Collections.Generic.List<string> Triggers = new();
    }
}

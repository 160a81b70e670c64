/*
 * Parses one audit JSON answer into a flat set of fields and then renders those fields as an
 * ordered list of titled sections, each holding label/value rows. FromServerJson reads the summary
 * part first: the chosen revision, the attempts and the result. It then calls ReadDetail, which
 * fills a second set of fields and sets HasDetail only when a "detail" object is present. Sections
 * picks one of three layouts: a single row for unaudited tasks, DetailSections when HasDetail is
 * true, or the shorter summary layout otherwise. The private readers S, O, N, B, Num and Strs
 * return null, zero, false or empty instead of throwing, so missing or mistyped JSON never aborts
 * parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using GalsaTra.App.Services.AgentHost;

namespace GalsaTra.App.Areas.Dispatch
{
    /// <summary>What a task's audit record says, in plain text, for administrators.</summary>
    public sealed class AgentTaskAuditModel
    {
        /// <summary>
        /// Read even when the task is not audited, so an unaudited model still carries its id.
        /// </summary>
        public string TaskId;
        /// <summary>
        /// True only when the JSON holds a literal true; every other value leaves the model
        /// unaudited and stops parsing after TaskId and Note.
        /// </summary>
        public bool Audited;
        /// <summary>
        /// When present, this text replaces the built-in explanation in the only row shown for an
        /// unaudited task.
        /// </summary>
        public string Note;
        public string DispatchId, Title, State;
        /// <summary>
        /// Revision comes from "current_revision" and is 0 when that is missing; it selects which
        /// entry of the revisions array feeds the fields below.
        /// </summary>
        public int Revision, PromptVersion;
        public bool CanViewExactInstruction;
        /// <summary>
        /// Copied from the selected revision entry; each stays null when its object or label is
        /// absent.
        /// </summary>
        public string Accountable, AssigningAgent, AssigningRuntime, SendingComputer, SendingPlatform, SendingVersion, SendingCertificate, Responsible, OriginType;
        public string PromptRecordId, PromptSha256, ReasonForChange, PolicyTitle, PolicySha256, SafetyVerdict;
        public int PromptBytes;
        public List<string> SafetyFindings = new List<string>();
        public string Provider, Model;
        public string ResultOutcome, ResultSummary;
        /// <summary>
        /// Kept in the order the server sent; the summary layout treats the last entry as where the
        /// task ran.
        /// </summary>
        public List<AgentAuditAttempt> AttemptList = new List<AgentAuditAttempt>();
        /// <summary>
        /// Raw numeral text or a string as sent, null when absent; null is what removes a revision
        /// from the rendered list.
        /// </summary>
        public string ProgramRevision, JournalSeq, PlanningRevision, EnvironmentRevision, MemoryRevision, SourceRevision;
        public string ContextSha256;
        /// <summary>
        /// Length of the revisions array, 0 when there is none; the prompt row mentions it only
        /// when it is above 1.
        /// </summary>
        public int Revisions;

        // The detailed answer from the server.
        public bool HasDetail;
        /// <summary>
        /// Set from the root before the check for "detail", so it can hold a value while HasDetail
        /// stays false.
        /// </summary>
        public string SiteName;
        public string RequestedBy, OriginPc, ResponsibleManager;
        /// <summary>
        /// These come only from the "detail" object and take precedence over the revision-based
        /// fields in DetailSections.
        /// </summary>
        public string ExecutingAgentId, ExecutionPc, ExecutedBy, ProviderReported, ExecutionMode, AgentHostVersion;
        public string EnvelopeSha256, EnvelopeSchema;
        public string PackId, PackHash;
        /// <summary>
        /// Filled by Num from "shared_context", so they keep the server's numeral text and are null
        /// when missing.
        /// </summary>
        public string PackPlanning, PackEnvironment, PackManifest, PackProgram, PackMemory, PackSource, PackJournal;
        public bool PackTruncated;
        /// <summary>
        /// Reassigned by ReadDetail; Strs returns a new list, so this stays non-null after parsing.
        /// </summary>
        public List<string> PackUnavailable = new List<string>();
        public List<string> PromptHistoryLines = new List<string>();
        public int InsEntries, InsQuestions, InsAnswers, InsInstructions;
        /// <summary>
        /// Three states: null when the chain object or its "verified" value is missing or not a
        /// boolean, otherwise the boolean.
        /// </summary>
        public bool? InsVerified;
        public List<string> FilesChanged = new List<string>();
        public List<string> Tests = new List<string>();
        public List<string> SignatureLines = new List<string>();
        public string ScopeHash;
        public string RetentionPhase, RetentionOrdinaryUntil, RetentionArchiveUntil;
        /// <summary>
        /// Ordinal, case-sensitive match; a null phase counts as not purged.
        /// </summary>
        public bool TextPurged { get { return RetentionPhase == "PURGED"; } }
        /// <summary>
        /// Stays null unless the answer carries both "detail" and a "permission" object.
        /// </summary>
        public AgentAuditPermission Permission;
        /// <summary>
        /// Keys are compared ordinally and case-sensitively, so a lookup must use the exact key
        /// spelling the server sent.
        /// </summary>
        public Dictionary<string, string> Views = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Collects only the string items of an array; numbers, objects and nulls in it are
        /// dropped, and a missing key gives an empty list, never null.
        /// </summary>
        private static List<string> Strs(JsonElement o, string k)
        {
            var l = new List<string>();
            var e = O(o, k);
            if (e.ValueKind == JsonValueKind.Array) { foreach (var x in e.EnumerateArray()) { if (x.ValueKind == JsonValueKind.String) { l.Add(x.GetString()); } } }
            return l;
        }
        /// <summary>
        /// Maps a JSON boolean to display text: true gives "verified", false gives "NOT verified",
        /// and a missing key, a null or any other kind gives "not checked".
        /// </summary>
        private static string Yes(JsonElement o, string k)
        {
            JsonElement v;
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(k, out v)) { return "not checked"; }
            return v.ValueKind == JsonValueKind.True ? "verified" : v.ValueKind == JsonValueKind.False ? "NOT verified" : "not checked";
        }

        /// <summary>
        /// Reads the parts that only the detailed answer carries. It is called last in
        /// FromServerJson, so any value it sets wins over the summary value.
        /// </summary>
        private void ReadDetail(JsonElement r)
        {
            SiteName = S(r, "site_name");
            var det = O(r, "detail");
            // Without a "detail" object the method stops here. Envelope, shared context, history,
            // signatures, retention, permission and views are then all left unread, and Sections
            // falls back to the summary layout.
            if (det.ValueKind != JsonValueKind.Object) { return; }
            HasDetail = true;
            RequestedBy = S(det, "requested_by"); OriginPc = S(det, "origin_pc");
            ResponsibleManager = S(det, "responsible_manager");
            ExecutingAgentId = S(det, "executing_agent_id"); ExecutionPc = S(det, "execution_pc"); ExecutedBy = S(det, "executed_by");
            ProviderReported = S(det, "provider_reported"); ExecutionMode = S(det, "execution_mode"); AgentHostVersion = S(det, "agent_host_version");
            // The pattern only matches a non-null string, so a detail without a model keeps the
            // model taken from "executing_agent".
            if (S(det, "model") is string mm) { Model = mm; }
            // O returns an undefined element when a key is missing, and S on that returns null, so
            // each block below is read without a presence check.
            var env = O(r, "task_envelope");
            EnvelopeSha256 = S(env, "sha256"); EnvelopeSchema = S(env, "schema_version");
            var ctx = O(r, "shared_context");
            PackId = S(ctx, "context_pack_id"); PackHash = S(ctx, "context_pack_hash");
            PackPlanning = Num(ctx, "planning_revision"); PackEnvironment = Num(ctx, "environment_revision");
            PackManifest = Num(ctx, "manifest_revision"); PackProgram = Num(ctx, "program_revision");
            PackMemory = Num(ctx, "project_memory_revision"); PackSource = Num(ctx, "source_revision");
            PackJournal = Num(ctx, "journal_seq"); PackTruncated = B(ctx, "truncated");
            PackUnavailable = Strs(ctx, "sources_unavailable");
            var hist = O(r, "prompt_history");
            if (hist.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in hist.EnumerateArray())
                {
                    // Builds one line per history entry, for example "revision 2 · prompt version
                    // 3 · sha256 <short hash> · <reason> · <created at>"; reason and date are
                    // omitted when empty, and missing numbers show as 0.
                    PromptHistoryLines.Add("revision " + N(e, "revision") + " · prompt version " + N(e, "prompt_version") + " · sha256 " + AgentAuditTexts.Short(S(e, "prompt_sha256"))
                        + (string.IsNullOrEmpty(S(e, "reason_for_change")) ? "" : " · " + S(e, "reason_for_change"))
                        + (string.IsNullOrEmpty(S(e, "created_at")) ? "" : " · " + S(e, "created_at")));
                }
            }
            var chain = O(r, "instruction_chain");
            InsEntries = N(chain, "entries"); InsQuestions = N(chain, "questions"); InsAnswers = N(chain, "answers"); InsInstructions = N(chain, "instructions");
            // Non-boolean or absent "verified" values become null rather than false, so the
            // rendered row only claims a broken chain when the server said false.
            InsVerified = chain.ValueKind == JsonValueKind.Object && chain.TryGetProperty("verified", out var ver) && (ver.ValueKind == JsonValueKind.True || ver.ValueKind == JsonValueKind.False)
                ? (ver.ValueKind == JsonValueKind.True) : null;
            var res = O(r, "result_detail");
            // Strs returns empty lists when "result_detail" is missing, and the outcome rows turn
            // those into "none reported".
            FilesChanged = Strs(res, "files_changed"); Tests = Strs(res, "tests");
            var sig = O(r, "signatures");
            var recs = O(sig, "records");
            if (recs.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in recs.EnumerateArray())
                {
                    // Record lines come before acceptance lines in SignatureLines; DetailSections
                    // numbers them in one sequence, so with two records and one acceptance the
                    // acceptance is "#3". A missing signer shows as "-".
                    SignatureLines.Add("Record r" + N(e, "revision") + ": sha256 " + AgentAuditTexts.Short(S(e, "record_sha256"))
                        + " · server receipt " + Yes(e, "server_receipt_verified")
                        + " · signed by " + (S(e, "signed_by_certificate") ?? "-") + " (" + AgentAuditTexts.Short(S(e, "certificate_fingerprint")) + ")");
                }
            }
            var accs = O(sig, "acceptances");
            if (accs.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in accs.EnumerateArray())
                {
                    SignatureLines.Add("Acceptance " + N(e, "attempt_no") + ": " + S(e, "schema")
                        + " · signed by " + (S(e, "certificate") ?? "-") + " (" + AgentAuditTexts.Short(S(e, "certificate_fingerprint")) + ")"
                        + " · payload " + AgentAuditTexts.Short(S(e, "payload_sha256")));
                }
            }
            // Shown only as a shortened fingerprint in the permissions section; the plain-text
            // scope is left to the separate view.
            ScopeHash = S(sig, "permission_scope_hash");
            var ret = O(r, "prompt_retention");
            RetentionPhase = S(ret, "phase"); RetentionOrdinaryUntil = S(ret, "ordinary_until"); RetentionArchiveUntil = S(ret, "archive_until");
            // The permission request and everything in its scope.
            var perm = O(r, "permission");
            if (perm.ValueKind == JsonValueKind.Object)
            {
                var cur = O(perm, "current");
                // CanDecide is read from the permission object itself, not from "current", so it
                // is set even when no current request exists.
                var p = new AgentAuditPermission { CanDecide = B(perm, "can_decide") };
                if (cur.ValueKind == JsonValueKind.Object)
                {
                    p.State = S(cur, "state"); p.RequestInstructionId = S(cur, "request_instruction_id");
                    p.RequestedBy = S(cur, "requested_by"); p.RequestedByType = S(cur, "requested_by_type");
                    p.Capability = S(cur, "capability"); p.Resource = S(cur, "resource"); p.Operation = S(cur, "operation");
                    p.DurationMinutes = N(cur, "duration_minutes");
                    p.Confidentiality = S(cur, "confidentiality_class"); p.ConfidentialityFrom = S(cur, "confidentiality_from");
                    p.ConfidentialityRaised = B(cur, "confidentiality_raised"); p.IfDenied = S(cur, "if_denied");
                    p.DecidedBy = S(cur, "decided_by"); p.ExpiresAt = S(cur, "expires_at");
                    // Widening is displayed only when Capability is empty.
                    p.Widening = Strs(cur, "widening");
                }
                var permHist = O(perm, "history");
                if (permHist.ValueKind == JsonValueKind.Array)
                {
                    foreach (var e in permHist.EnumerateArray())
                    {
                        // One line per event, for example "#4 GRANTED by <author> from <pc> · <at>
                        // · valid until <expiry>"; the "from" and "valid until" parts appear only
                        // when those values are present.
                        p.History.Add("#" + N(e, "instruction_seq") + " " + S(e, "event") + " by " + S(e, "author")
                            + (string.IsNullOrEmpty(S(e, "origin_pc")) ? "" : " from " + S(e, "origin_pc"))
                            + " · " + S(e, "at") + (string.IsNullOrEmpty(S(e, "expires_at")) ? "" : " · valid until " + S(e, "expires_at")));
                    }
                }
                // Assigned even when "current" is missing; DetailSections then skips the section
                // because State is null.
                Permission = p;
            }
            var views = O(r, "views");
            if (views.ValueKind == JsonValueKind.Object)
            {
                // Only string values are kept; later duplicate names overwrite earlier ones
                // through the indexer.
                foreach (var p in views.EnumerateObject()) { if (p.Value.ValueKind == JsonValueKind.String) { Views[p.Name] = p.Value.GetString(); } }
            }
        }

        /// <summary>
        /// Returns null for an unknown key, so callers must treat null as "no entry for this view".
        /// </summary>
        public string ViewAccess(string key)
        {
            string v;
            return Views.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// Returns null when the element is not an object, the key is missing, or the value is not
        /// a JSON string, including JSON null and numbers.
        /// </summary>
        private static string S(JsonElement o, string k)
        {
            JsonElement v;
            return o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        /// <summary>
        /// default(JsonElement) has ValueKind Undefined, and every reader checks for Object first.
        /// A chain such as S(O(O(r, "a"), "b"), "c") therefore yields null instead of throwing when
        /// any level is missing.
        /// </summary>
        private static JsonElement O(JsonElement o, string k)
        {
            JsonElement v;
            return o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out v) ? v : default(JsonElement);
        }

        /// <summary>
        /// Yields 0 for a missing key, a non-number, or a number TryGetInt32 rejects, such as 1.5
        /// or 3000000000; callers cannot tell a real 0 from an absent value.
        /// </summary>
        private static int N(JsonElement o, string k)
        {
            JsonElement v;
            int x;
            return o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out x) ? x : 0;
        }

        /// <summary>
        /// True only for a literal JSON true; false, null, strings like "true" and missing keys all
        /// give false.
        /// </summary>
        private static bool B(JsonElement o, string k)
        {
            JsonElement v;
            return o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out v) && v.ValueKind == JsonValueKind.True;
        }

        /// <summary>
        /// Keeps a number exactly as written in the JSON, so 12 stays "12" and 1e3 stays "1e3".
        /// Strings pass through unchanged, and anything else gives null.
        /// </summary>
        private static string Num(JsonElement o, string k)
        {
            JsonElement v;
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(k, out v)) { return null; }
            return v.ValueKind == JsonValueKind.Number ? v.GetRawText() : (v.ValueKind == JsonValueKind.String ? v.GetString() : null);
        }

        /// <summary>
        /// Entry point: JsonDocument.Parse throws on malformed JSON. A root that is valid JSON but
        /// not an object gives a model with Audited false and a null TaskId.
        /// </summary>
        public static AgentTaskAuditModel FromServerJson(string json)
        {
            // Every value is copied into strings, ints and lists before the document is disposed,
            // because JsonElement values become invalid after their JsonDocument is disposed.
            using (var doc = JsonDocument.Parse(json))
            {
                var root = doc.RootElement;
                var m = new AgentTaskAuditModel { TaskId = S(root, "task_id"), Audited = B(root, "audited"), Note = S(root, "note") };
                // An unaudited answer is not read further, so the summary and detail fields stay
                // at their defaults.
                if (!m.Audited) { return m; }
                m.DispatchId = S(root, "dispatch_id"); m.Title = S(root, "title"); m.State = S(root, "state");
                m.Revision = N(root, "current_revision");
                m.CanViewExactInstruction = B(root, "can_view_exact_instruction");
                var ea = O(root, "executing_agent");
                m.Provider = S(ea, "provider"); m.Model = S(ea, "model");
                var revs = O(root, "revisions");
                if (revs.ValueKind == JsonValueKind.Array)
                {
                    // GetArrayLength counts every entry, whatever its kind.
                    m.Revisions = revs.GetArrayLength();
                    JsonElement cur = default(JsonElement);
                    // The first entry is taken as a fallback, and any later entry whose revision
                    // equals the current one replaces it. With revisions 1, 2, 3 and current 2,
                    // cur ends at 2; with no match it stays at 1. If current_revision is missing,
                    // Revision is 0 and entries without a revision number match.
                    foreach (var r in revs.EnumerateArray()) { if (N(r, "revision") == m.Revision || cur.ValueKind == JsonValueKind.Undefined) { cur = r; } }
                    m.OriginType = S(cur, "origin_type");
                    m.Accountable = S(O(cur, "accountable_user"), "label");
                    m.Responsible = S(O(cur, "responsible_manager"), "label");
                    var aa = O(cur, "assigning_agent");
                    // Without an assigning_agent object both fields stay null, which AgentLine and
                    // the summary layout render as a task ordered by a person.
                    if (aa.ValueKind == JsonValueKind.Object) { m.AssigningAgent = S(aa, "label"); m.AssigningRuntime = S(aa, "runtime"); }
                    var sc = O(cur, "sending_computer");
                    m.SendingComputer = S(sc, "label"); m.SendingPlatform = S(sc, "platform"); m.SendingVersion = S(sc, "client_version"); m.SendingCertificate = S(sc, "device_certificate_id");
                    m.PromptRecordId = S(cur, "prompt_record_id"); m.PromptSha256 = S(cur, "prompt_sha256"); m.PromptVersion = N(cur, "prompt_version");
                    m.PromptBytes = N(cur, "prompt_size_bytes"); m.ReasonForChange = S(cur, "reason_for_change");
                    var ap = O(cur, "authorizing_policy");
                    if (ap.ValueKind == JsonValueKind.Object) { m.PolicyTitle = S(ap, "title"); m.PolicySha256 = S(ap, "sha256"); }
                    var sf = O(cur, "safety");
                    m.SafetyVerdict = S(sf, "verdict");
                    var findings = O(sf, "findings");
                    // Each finding becomes "category (field)"; missing parts render as empty text,
                    // giving " ()" for an empty finding.
                    if (findings.ValueKind == JsonValueKind.Array) { foreach (var f in findings.EnumerateArray()) { m.SafetyFindings.Add(S(f, "category") + " (" + S(f, "field") + ")"); } }
                    var ctx = O(cur, "context");
                    // These revisions come from the selected revision's context; the detail path
                    // shows the shared_context revisions instead.
                    m.ProgramRevision = Num(ctx, "program_revision"); m.JournalSeq = Num(ctx, "journal_seq");
                    m.PlanningRevision = Num(ctx, "planning_revision"); m.EnvironmentRevision = Num(ctx, "environment_revision");
                    m.MemoryRevision = Num(ctx, "project_memory_revision"); m.SourceRevision = Num(ctx, "source_revision");
                    m.ContextSha256 = S(ctx, "sha256");
                }
                var attempts = O(root, "attempts");
                if (attempts.ValueKind == JsonValueKind.Array)
                {
                    foreach (var a in attempts.EnumerateArray())
                    {
                        var acc = O(a, "acceptance");
                        m.AttemptList.Add(new AgentAuditAttempt
                        {
                            No = N(a, "attempt_no"), Id = S(a, "attempt_id"), Origin = S(a, "origin"),
                            User = S(a, "executing_user"), Computer = S(a, "executing_computer"),
                            IssuedAt = S(a, "issued_at"),
                            Accepted = acc.ValueKind == JsonValueKind.Object, AcceptedAt = S(acc, "accepted_at"),
                            Delivered = B(a, "prompt_delivered"), Outcome = S(a, "outcome")
                        });
                    }
                }
                var result = O(root, "result");
                m.ResultOutcome = S(result, "outcome"); m.ResultSummary = S(result, "summary");
                // Runs after the summary fields are set, so the detail's model overrides the
                // executing agent's, and all detail-only fields are filled last.
                m.ReadDetail(root);
                return m;
            }
        }

        /// <summary>
        /// Replaces a null value with an empty string, so every rendered row has a non-null value.
        /// </summary>
        private static KeyValuePair<string, string> Kv(string k, string v)
        {
            return new KeyValuePair<string, string>(k, v ?? "");
        }

        /// <summary>
        /// Returns (title, rows) pairs in display order; the order of the add calls is the order an
        /// administrator sees.
        /// </summary>
        public List<KeyValuePair<string, List<KeyValuePair<string, string>>>> Sections()
        {
            var s = new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();
            // Appends to s, so each call adds the next section after those already added.
            Action<string, List<KeyValuePair<string, string>>> add = (t, rows) => s.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(t, rows));

            // An unaudited task gets exactly one section with one row, and no other field is
            // consulted.
            if (!Audited)
            {
                add("WHO ORDERED IT", new List<KeyValuePair<string, string>> { Kv("Accountable", Note ?? "This task was created before GalsaTra recorded who ordered it: there is no audit record.") });
                return s;
            }

            // The detailed answer from the server takes precedence.
            if (HasDetail)
            {
                // The detail layout replaces the summary layout entirely rather than adding to it.
                return DetailSections();
            }

            // WHO ORDERED IT - accountable human, assigning agent, the PC that sent it
            var agentLine = string.IsNullOrEmpty(AssigningAgent) && string.IsNullOrEmpty(AssigningRuntime)
                ? "None: a person ordered it from the GalsaTra app"
                : (string.IsNullOrEmpty(AssigningAgent) ? "an agent" : AssigningAgent) + (string.IsNullOrEmpty(AssigningRuntime) ? "" : " (" + AssigningRuntime + ")");
            // A null computer label concatenates as empty. For example label "PC-7", platform
            // "macos" and no version or certificate give "PC-7 · Mac"; an unrecognised platform is
            // shown as sent.
            var sending = SendingComputer
                + (string.IsNullOrEmpty(SendingPlatform) ? "" : " · " + (SendingPlatform == "macos" ? "Mac" : SendingPlatform == "windows" ? "Windows" : SendingPlatform))
                + (string.IsNullOrEmpty(SendingVersion) ? "" : " · GalsaTra " + SendingVersion)
                + (string.IsNullOrEmpty(SendingCertificate) ? "" : " · signed with " + SendingCertificate);
            // A null Accountable with an origin type renders as just " (<origin name>)", since
            // null concatenates as empty.
            var who = new List<KeyValuePair<string, string>>
            {
                Kv("Accountable", Accountable + (string.IsNullOrEmpty(OriginType) ? "" : " (" + AgentAuditTexts.OriginName(OriginType) + ")")),
                Kv("Assigning agent", agentLine),
                Kv("Sending computer", sending),
                Kv("Responsible", Responsible)
            };
            // The policy row is added only when a policy title exists; the hash is shortened by
            // AgentAuditTexts.Short.
            if (!string.IsNullOrEmpty(PolicyTitle)) { who.Add(Kv("Authorized by", PolicyTitle + " (" + AgentAuditTexts.Short(PolicySha256) + ")")); }
            add("WHO ORDERED IT", who);

            // WHAT WAS ORDERED - the prompt, its version, the safety check and the reason for change
            var what = new List<KeyValuePair<string, string>>
            {
                Kv("Task", Title),
                Kv("Prompt", "version " + PromptVersion + " · " + PromptBytes.ToString(CultureInfo.InvariantCulture) + " bytes · sha256 " + AgentAuditTexts.Short(PromptSha256) + (Revisions > 1 ? " · " + Revisions + " revisions" : ""))
            };
            // A null verdict with findings renders as " · flagged: a (x), b (y)" with no leading
            // verdict.
            what.Add(Kv("Safety check", SafetyVerdict + (SafetyFindings.Count > 0 ? " · flagged: " + string.Join(", ", SafetyFindings) : "")));
            if (!string.IsNullOrEmpty(ReasonForChange)) { what.Add(Kv("Reason for change", ReasonForChange)); }
            add("WHAT WAS ORDERED", what);

            // WHERE IT RAN - executing user and PC, the agent provider/model, the context used
            var last = AttemptList.LastOrDefault();
            // With no attempts both rows read "Not run yet"; with an attempt whose user or
            // computer is null, Kv shows an empty value.
            add("WHERE IT RAN", new List<KeyValuePair<string, string>>
            {
                Kv("Executed by", last == null ? "Not run yet" : last.User),
                Kv("Computer", last == null ? "Not run yet" : last.Computer),
                Kv("Agent", AgentProviders.DisplayName(Provider) + " · " + (string.IsNullOrEmpty(Model) ? "model not reported by the provider" : Model))
            });
            // Revisions are listed in a fixed order, and only those that were present in the JSON
            // appear, since Num gives null otherwise.
            var rev = new List<string>();
            if (ProgramRevision != null) { rev.Add("program revision " + ProgramRevision); }
            if (JournalSeq != null) { rev.Add("journal seq " + JournalSeq); }
            if (PlanningRevision != null) { rev.Add("planning " + PlanningRevision); }
            if (EnvironmentRevision != null) { rev.Add("environment " + EnvironmentRevision); }
            if (MemoryRevision != null) { rev.Add("memory " + MemoryRevision); }
            if (SourceRevision != null) { rev.Add("source " + SourceRevision); }
            add("CONTEXT USED", new List<KeyValuePair<string, string>>
            {
                Kv("Revisions", (rev.Count == 0 ? "none recorded" : string.Join(" · ", rev)) + (string.IsNullOrEmpty(ContextSha256) ? "" : " (pack " + AgentAuditTexts.Short(ContextSha256) + ")"))
            });

            // OUTCOME - result, status
            add("OUTCOME", new List<KeyValuePair<string, string>>
            {
                Kv("Status", AgentTaskTexts.StatusName(State)),
                Kv("Result", string.IsNullOrEmpty(ResultOutcome) ? "-" : ResultOutcome + (string.IsNullOrEmpty(ResultSummary) ? "" : ": " + ResultSummary))
            });

            // ATTEMPTS
            var atts = new List<KeyValuePair<string, string>>();
            // Each attempt becomes one row labelled by its number, so two attempts with the same
            // or missing number produce two rows with the same label.
            foreach (var a in AttemptList)
            {
                atts.Add(Kv("Attempt " + a.No, AgentAuditTexts.AttemptOrigin(a.Origin) + " · " + a.User + " on " + a.Computer
                    + (a.Accepted ? " · accepted, signed by the computer" : " · not accepted")
                    + (a.Delivered ? " · prompt delivered" : "")
                    + (string.IsNullOrEmpty(a.Outcome) ? "" : " · " + a.Outcome)));
            }
            // The section is left out entirely when there are no attempts.
            if (atts.Count > 0) { add("ATTEMPTS", atts); }

            return s;
        }

        // ---------- the detailed answer ----------

        private string AgentLine()
        {
            // Gives "None: ..." only when both name and runtime are empty; a runtime alone gives
            // "an agent (<runtime>)".
            return string.IsNullOrEmpty(AssigningAgent) && string.IsNullOrEmpty(AssigningRuntime)
                ? "None: a person ordered it from the GalsaTra app"
                : (string.IsNullOrEmpty(AssigningAgent) ? "an agent" : AssigningAgent) + (string.IsNullOrEmpty(AssigningRuntime) ? "" : " (" + AssigningRuntime + ")");
        }

        /// <summary>
        /// The label is passed in so the detail layout can prefer the origin PC over the revision's
        /// sending computer; the suffixes come from the revision's fields either way.
        /// </summary>
        private string SendingLine(string label)
        {
            return label
                + (string.IsNullOrEmpty(SendingPlatform) ? "" : " · " + (SendingPlatform == "macos" ? "Mac" : SendingPlatform == "windows" ? "Windows" : SendingPlatform))
                + (string.IsNullOrEmpty(SendingVersion) ? "" : " · GalsaTra " + SendingVersion)
                + (string.IsNullOrEmpty(SendingCertificate) ? "" : " · signed with " + SendingCertificate);
        }

        /// <summary>
        /// Returns null for a missing value, which lets the caller drop it from the revision list.
        /// </summary>
        private static string Rev(string name, string v)
        {
            return v == null ? null : (name + " " + v);
        }

        /// <summary>
        /// Builds the detail layout in this order: who, where, what, prompt history, shared
        /// context, permissions, instruction history, outcome, attempts, signatures, permission
        /// request and retention. Permissions, instruction history, outcome, signatures and
        /// retention are always present; the others appear only when they have content.
        /// </summary>
        private List<KeyValuePair<string, List<KeyValuePair<string, string>>>> DetailSections()
        {
            var s = new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();
            // Below, each row prefers the detail value and falls back to the revision value:
            // RequestedBy, then Accountable, then empty; OriginPc, then SendingComputer;
            // ResponsibleManager, then Responsible.
            Action<string, List<KeyValuePair<string, string>>> add = (t, rows) => s.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(t, rows));

            // WHO ORDERED IT: who asked, the agent, the computer it left from, who answers for it
            var who = new List<KeyValuePair<string, string>>
            {
                Kv("Requested by", (RequestedBy ?? Accountable ?? "") + (string.IsNullOrEmpty(OriginType) ? "" : " (" + AgentAuditTexts.OriginName(OriginType) + ")")),
                Kv("Assigning agent", AgentLine()),
                Kv("Origin PC", SendingLine(OriginPc ?? SendingComputer)),
                Kv("Responsible manager", ResponsibleManager ?? Responsible)
            };
            if (!string.IsNullOrEmpty(PolicyTitle)) { who.Add(Kv("Authorized by", PolicyTitle + " (" + AgentAuditTexts.Short(PolicySha256) + ")")); }
            add("WHO ORDERED IT", who);

            // WHERE IT RAN: executing agent, PC, identity, provider/model, execution mode, host version
            var model = string.IsNullOrEmpty(Model) ? "model not reported by the provider" : Model;
            // "Execution PC" and "Executed by" each say "Not run yet" on their own empty value, so
            // one can show a value while the other does not. The reported provider is added only
            // when it is present and differs from Provider.
            add("WHERE IT RAN", new List<KeyValuePair<string, string>>
            {
                Kv("Executing agent", AgentProviders.DisplayName(Provider) + (string.IsNullOrEmpty(ExecutingAgentId) ? "" : " · " + ExecutingAgentId)),
                Kv("Execution PC", string.IsNullOrEmpty(ExecutionPc) ? "Not run yet" : (ExecutionPc + (string.IsNullOrEmpty(ExecutedBy) ? "" : " (" + ExecutedBy + ")"))),
                Kv("Executed by", string.IsNullOrEmpty(ExecutedBy) ? "Not run yet" : ExecutedBy),
                Kv("Provider / model", AgentProviders.DisplayName(Provider) + " · " + model + (!string.IsNullOrEmpty(ProviderReported) && ProviderReported != Provider ? " (reported " + ProviderReported + ")" : "")),
                Kv("Execution mode", AgentTaskTexts.ModeName(ExecutionMode)),
                Kv("Agent Host", string.IsNullOrEmpty(AgentHostVersion) ? "not reported yet" : AgentHostVersion)
            });

            // WHAT WAS ORDERED: title, task hash, prompt hash and size, version, reason for change, safety verdict
            var what = new List<KeyValuePair<string, string>>
            {
                Kv("Task", Title),
                Kv("Task Envelope", EnvelopeSchema + " · sha256 " + AgentAuditTexts.Short(EnvelopeSha256)),
                Kv("Prompt", "version " + PromptVersion + " · " + PromptBytes.ToString(CultureInfo.InvariantCulture) + " bytes · sha256 " + AgentAuditTexts.Short(PromptSha256) + (Revisions > 1 ? " · " + Revisions + " revisions" : "")),
                Kv("Safety check", SafetyVerdict + (SafetyFindings.Count > 0 ? " · flagged: " + string.Join(", ", SafetyFindings) : ""))
            };
            if (!string.IsNullOrEmpty(ReasonForChange)) { what.Add(Kv("Reason for change", ReasonForChange)); }
            add("WHAT WAS ORDERED", what);
            var hist = new List<KeyValuePair<string, string>>();
            // Versions are numbered by position in the history array, starting at 1, not by the
            // revision number inside each line.
            for (int i = 0; i < PromptHistoryLines.Count; i++) { hist.Add(Kv("Version " + (i + 1).ToString(CultureInfo.InvariantCulture), PromptHistoryLines[i])); }
            if (hist.Count > 0) { add("PROMPT HISTORY", hist); }

            // SHARED CONTEXT: the context pack and its revisions
            var revs = new List<string>();
            // The pack revisions always appear in this fixed order, with missing ones removed.
            foreach (var r in new[] { Rev("planning", PackPlanning), Rev("environment", PackEnvironment), Rev("manifest", PackManifest), Rev("program", PackProgram), Rev("memory", PackMemory), Rev("source", PackSource), Rev("journal seq", PackJournal) })
            {
                if (r != null) { revs.Add(r); }
            }
            // The pack row ends in either " · TRUNCATED ..." or " · complete"; a missing id
            // renders as "context pack".
            var ctx = new List<KeyValuePair<string, string>>
            {
                Kv("Shared Context", (PackId ?? "context pack") + (string.IsNullOrEmpty(PackHash) ? "" : " · sha256 " + AgentAuditTexts.Short(PackHash)) + (PackTruncated ? " · TRUNCATED (the agent asks GalsaTra for the rest)" : " · complete")),
                Kv("Revisions", revs.Count == 0 ? "none recorded" : string.Join(" · ", revs))
            };
            // Sources the pack could not read get their own row only when the list is non-empty.
            if (PackUnavailable.Count > 0) { ctx.Add(Kv("Sources not readable", string.Join(", ", PackUnavailable))); }
            add("SHARED CONTEXT", ctx);

            // PERMISSIONS: the scope fingerprint, plain text is in View permissions
            add("PERMISSIONS", new List<KeyValuePair<string, string>>
            {
                Kv("Permission scope", "pss.v1 · sha256 " + AgentAuditTexts.Short(ScopeHash) + " · View permissions shows it in plain text")
            });

            // INSTRUCTION HISTORY
            add("INSTRUCTION HISTORY", new List<KeyValuePair<string, string>>
            {
                Kv("Entries", InsEntries + " (" + InsQuestions + " questions, " + InsAnswers + " answers, " + InsInstructions + " instructions)" + (InsVerified.HasValue ? (InsVerified.Value ? " · chain verified" : " · CHAIN BROKEN") : ""))
            });

            // OUTCOME: the result, the files changed and the test result
            add("OUTCOME", new List<KeyValuePair<string, string>>
            {
                Kv("Status", AgentTaskTexts.StatusName(State)),
                Kv("Result", string.IsNullOrEmpty(ResultOutcome) ? "-" : ResultOutcome + (string.IsNullOrEmpty(ResultSummary) ? "" : ": " + ResultSummary)),
                Kv("Files changed", FilesChanged.Count == 0 ? "none reported" : string.Join(", ", FilesChanged)),
                Kv("Tests", Tests.Count == 0 ? "none reported" : string.Join(", ", Tests))
            });

            // ATTEMPTS
            var atts = new List<KeyValuePair<string, string>>();
            // The attempt rows use the same format as the summary layout.
            foreach (var a in AttemptList)
            {
                atts.Add(Kv("Attempt " + a.No, AgentAuditTexts.AttemptOrigin(a.Origin) + " · " + a.User + " on " + a.Computer
                    + (a.Accepted ? " · accepted, signed by the computer" : " · not accepted")
                    + (a.Delivered ? " · prompt delivered" : "")
                    + (string.IsNullOrEmpty(a.Outcome) ? "" : " · " + a.Outcome)));
            }
            if (atts.Count > 0) { add("ATTEMPTS", atts); }

            // SIGNATURES AND FINGERPRINTS: the records, the acceptances, the hashes
            var sigs = new List<KeyValuePair<string, string>>();
            // Record and acceptance lines share one running number, records first.
            for (int i = 0; i < SignatureLines.Count; i++) { sigs.Add(Kv("#" + (i + 1).ToString(CultureInfo.InvariantCulture), SignatureLines[i])); }
            // The prompt hash is shown in full here, not shortened, and this row always exists, so
            // the section is never empty.
            sigs.Add(Kv("Prompt", "sha256 " + PromptSha256));
            add("SIGNATURES AND FINGERPRINTS", sigs);

            // PERMISSION REQUEST: the request, who decided it, and everything in its scope
            if (Permission != null && Permission.State != null)
            {
                // Reached only when the permission object had a "current" entry with a string
                // state; otherwise the whole section, history included, is skipped.
                var p = Permission;
                // Capability falls back to the joined widening list and then to "-".
                // Confidentiality defaults its starting class to INTERNAL; for example from
                // INTERNAL to CONFIDENTIAL with raised set reads "INTERNAL → CONFIDENTIAL
                // (raised)". Only an exact "BLOCK" reads as stopping the task, and any other
                // value, null included, reads as going on.
                var perm = new List<KeyValuePair<string, string>>
                {
                    Kv("Status", AgentAuditTexts.PermissionState(p.State)),
                    Kv("Requested by", p.RequestedBy + (p.RequestedByType == "AGENT" ? " (agent)" : "")),
                    Kv("Capability", string.IsNullOrEmpty(p.Capability) ? (p.Widening.Count == 0 ? "-" : string.Join(", ", p.Widening)) : p.Capability),
                    Kv("Resource", p.Resource ?? "-"),
                    Kv("Operation", p.Operation ?? "-"),
                    Kv("Duration", AgentAuditTexts.Minutes(p.DurationMinutes)),
                    Kv("Confidentiality", string.IsNullOrEmpty(p.Confidentiality) ? ("unchanged (" + (p.ConfidentialityFrom ?? "INTERNAL") + ")") : ((p.ConfidentialityFrom ?? "INTERNAL") + " → " + p.Confidentiality + (p.ConfidentialityRaised ? " (raised)" : ""))),
                    Kv("If denied", p.IfDenied == "BLOCK" ? "the task stops (Blocked: permission denied)" : "the task goes on without it")
                };
                if (!string.IsNullOrEmpty(p.DecidedBy)) { perm.Add(Kv("Decided by", p.DecidedBy)); }
                if (!string.IsNullOrEmpty(p.ExpiresAt)) { perm.Add(Kv("Valid until", p.ExpiresAt)); }
                // History rows are numbered by position, starting at 1.
                for (int i = 0; i < p.History.Count; i++) { perm.Add(Kv("History " + (i + 1).ToString(CultureInfo.InvariantCulture), p.History[i])); }
                add("PERMISSION REQUEST", perm);
            }

            // RETENTION
            var ret = new List<KeyValuePair<string, string>>
            {
                Kv("Phase", RetentionPhase ?? "-")
            };
            // A purged phase takes precedence over the dates. When the text is not purged and no
            // ordinary date is present, only the phase row is shown.
            if (TextPurged) { ret.Add(Kv("Text", "The text was deleted after 365 days under the prompt retention policy. Its fingerprints and the metadata remain, so the chain is still verifiable.")); }
            else if (!string.IsNullOrEmpty(RetentionOrdinaryUntil)) { ret.Add(Kv("Text", "readable without a reason until " + RetentionOrdinaryUntil + ", then only with a reason until " + RetentionArchiveUntil)); }
            add("RETENTION", ret);

            // The retention section is always the last one.
            return s;
        }
    }

    /// <summary>
    /// One attempt as read from the attempts array; fields missing from the JSON are null, 0 or
    /// false.
    /// </summary>
    public sealed class AgentAuditAttempt
    {
        /// <summary>
        /// 0 when the attempt number is missing or not an integer.
        /// </summary>
        public int No;
        public string Id, Origin, User, Computer, IssuedAt;
        /// <summary>
        /// Accepted reflects only that an acceptance object existed; Delivered needs a literal
        /// true.
        /// </summary>
        public bool Accepted, Delivered;
        public string AcceptedAt, Outcome;
    }

    /// <summary>The permission request and everything in its scope.</summary>
    public sealed class AgentAuditPermission
    {
        /// <summary>
        /// Read from the permission object itself, not from its current request.
        /// </summary>
        public bool CanDecide;
        public string State;
        public string RequestInstructionId;
        public string RequestedBy, RequestedByType;
        public string Capability, Resource, Operation;
        /// <summary>
        /// 0 when missing; AgentAuditTexts.Minutes formats it for the Duration row.
        /// </summary>
        public int DurationMinutes;
        public string Confidentiality, ConfidentialityFrom;
        public bool ConfidentialityRaised;
        /// <summary>
        /// Only the exact value "BLOCK" is treated as stopping the task when the request is denied.
        /// </summary>
        public string IfDenied;
        public string DecidedBy, ExpiresAt;
        /// <summary>
        /// Shown as the capability only when Capability is empty.
        /// </summary>
        public List<string> Widening = new List<string>();
        /// <summary>
        /// Preformatted event lines in server order, rendered as numbered rows.
        /// </summary>
        public List<string> History = new List<string>();
    }
}

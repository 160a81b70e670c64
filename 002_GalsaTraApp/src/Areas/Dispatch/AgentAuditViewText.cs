/*
 * Renders the JSON audit record of one agent task as plain text, one section at a time, and wraps
 * the server calls that record a permission decision or read protected text. Format parses the
 * JSON once and walks it with the small S, O, A, L and V readers, which turn absent or wrong-typed
 * properties into null, an empty list or a fixed word instead of throwing, so a partial record
 * still prints. Decide and Read run a caller-supplied call and return a two-element array: the
 * result in slot 0 or a sentence for the user in slot 1, never both.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using GalsaTra.App.Services.AgentHost;

namespace GalsaTra.App.Areas.Dispatch;

/// <summary>
/// The evidence screen. It shows the four parts of the execution record and what
/// is behind them, without deciding anything itself.
///
///   * The task permissions the computer was allowed, the scope changes and, per
///     attempt, the lease capabilities.
///   * The exact packaged context, re-verified against the record, and the revisions used.
///   * Every question, answer and instruction: its author, the device it came from,
///     its state and its fingerprint.
///   * Every execution: the acceptance captured (the device that signed and its
///     signature verified again), each request received, every submission to the
///     provider and the outcome.
///
/// This app decides nothing: every permission is checked again on the server when
/// it is opened. The answer is only shown, so nothing can be recomputed or approved from it.
/// </summary>
public static class AgentAuditViewText
{
    /// <summary>
    /// Reads property k as text. A JSON string gives its value, JSON null or an absent key gives
    /// null, and any other kind gives its raw JSON, so true becomes "true" and 3 becomes "3"; later
    /// checks such as == "true" depend on that raw form.
    /// </summary>
    private static string? S(JsonElement o, string k) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v)
            ? (v.ValueKind == JsonValueKind.String ? v.GetString()
                : v.ValueKind == JsonValueKind.Null ? null : v.GetRawText())
            : null;

    /// <summary>
    /// An absent property or a non-object input yields default(JsonElement), whose ValueKind is
    /// Undefined, so callers test ValueKind instead of catching and can chain O calls on absent
    /// parents.
    /// </summary>
    private static JsonElement O(JsonElement o, string k) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) ? v : default;

    private static IEnumerable<JsonElement> A(JsonElement o, string k)
    {
        // Returns an empty list when k is absent or not an array, so a foreach over an absent
        // section prints nothing.
        var v = O(o, k);
        return v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToList() : new List<JsonElement>();
    }

    private static string L(JsonElement o, string k)
    {
        // String items print unquoted and others as raw JSON, e.g. ["src","docs"] gives "src,
        // docs"; an empty or absent array prints "none".
        var items = A(o, k).Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText()).ToList();
        return items.Count == 0 ? "none" : string.Join(", ", items);
    }

    /// <summary>
    /// Three-way flag: JSON true or false map to verified or NOT VERIFIED, and anything else,
    /// including an absent key or the string "true", prints not checked.
    /// </summary>
    private static string V(JsonElement o, string k) => O(o, k).ValueKind switch
    {
        JsonValueKind.True => "verified",
        JsonValueKind.False => "NOT VERIFIED",
        _ => "not checked",
    };

    /// <summary>Approve or refuse a permission request; returns the recorded decision.</summary>
    public static string?[] Decide(Func<JsonObject?> call)
    {
        try
        {
            var r = call();
            // Slot 0 holds the recorded decision as JSON text and slot 1 the user message; a null
            // reply from the call is reported as a failure.
            return r == null
                ? new string?[] { null, "GalsaTra did not return the decision." }
                : new string?[] { r.ToJsonString(), null };
        }
        catch (CoworkingException ex)
        {
            // Both forbidden codes share one role message, an already decided request gets its own
            // sentence, and every other code is echoed in parentheses. Exceptions other than
            // CoworkingException are not caught here and reach the caller.
            return ex.Code is "ERR_DX_FORBIDDEN" or "ERR_PEOPLE_ONLY"
                ? new string?[] { null, "Only an OWNER or a Manager of the project decides on a permission request, from the GalsaTra app." }
                : ex.Code == "ERR_DXI_ALREADY_DECIDED"
                    ? new string?[] { null, "This request was already decided." }
                    : new string?[] { null, "The decision could not be recorded now (" + ex.Code + "): nothing changed." };
        }
    }

    /// <summary>The packaged prompt, or one protected answer (reason required for a sensitive one).</summary>
    public static string?[] Read(Func<JsonObject?> read, string section)
    {
        try
        {
            var r = read();
            // For the "prompt" section only the rendered_prompt value is returned; any other
            // section returns the whole reply as JSON text, ready for Format.
            return r == null
                ? new string?[] { null, "GalsaTra did not return it." }
                : new string?[] { section == "prompt" ? (string?)r["rendered_prompt"] : r.ToJsonString(), null };
        }
        catch (CoworkingException ex)
        {
            // A 410 status counts as purged whatever its code. The reason check comes before the
            // 403 branch, and among 403 replies only ERR_CAPABILITY gets the fixed wording; any
            // other 403 shows the server's own message.
            return ex.Status == 410 || ex.Code == "ERR_DXA_PROMPT_PURGED"
                ? new string?[] { null, "The text was deleted after 365 days under the prompt retention policy. Its fingerprints and the metadata remain, so the chain is still verifiable." }
                : ex.Code == "ERR_DXA_REASON_REQUIRED"
                    ? new string?[] { null, "This text is in the protected archive: write a reason first (10 to 300 characters). It is recorded." }
                    : ex.Status == 403
                        ? new string?[] { null, ex.Code == "ERR_CAPABILITY"
                            ? "You cannot open this: GalsaTra checks it on the server (task.audit.prompt.read, or being the requester, the responsible person or the person whose computer ran it)."
                            : ex.Message }
                        : new string?[] { null, "It could not be read now (" + ex.Code + ")." };
        }
    }

    public static string Format(string section, string json)
    {
        // Empty input gives an empty string; malformed JSON is not caught here, so
        // JsonDocument.Parse throws to the caller.
        if (string.IsNullOrEmpty(json)) return "";
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        var sb = new System.Text.StringBuilder();
        // Any section name other than the three listed falls to the default branch and is printed
        // as executions.
        switch (section)
        {
            case "permissions":
                sb.AppendLine("Mode: " + AgentTaskTexts.ModeName(S(r, "mode")));
                sb.AppendLine("Read paths: " + L(r, "read_paths"));
                sb.AppendLine("Write paths: " + L(r, "write_paths"));
                sb.AppendLine("Allowed tools: " + L(r, "allowed_tools"));
                // S returns null for an absent policy, which concatenates as nothing, so the label
                // is followed by an empty gap.
                sb.AppendLine("Network: " + S(r, "network_policy") + " · database: " + S(r, "database_policy") + " · writes: " + S(r, "write_mode"));
                sb.AppendLine("Capabilities: " + L(r, "capabilities"));
                var pv = V(r, "verified");
                sb.AppendLine("Permission scope " + S(r, "permission_scope_schema") + " sha256 " + S(r, "permission_scope_hash") + " · " + pv + " against the record");
                // Each attempt line carries its own V flag, separate from the scope flag printed
                // above it.
                foreach (var a in A(r, "attempts"))
                    sb.AppendLine("Attempt " + S(a, "attempt_no") + " on " + S(a, "executing_computer") + ": lease capabilities " + L(a, "lease_capabilities") + " · " + V(a, "verified"));
                foreach (var ch in A(r, "scope_changes"))
                    sb.AppendLine("#" + S(ch, "instruction_seq") + " " + S(ch, "instruction_type") + " by " + S(ch, "author") + ": " + S(ch, "effective_state"));
                break;
            case "context":
                sb.AppendLine("Context pack " + S(r, "schema") + " · " + V(r, "verified") + " against the record (sha256 " + S(r, "recorded_hash") + ")");
                var s = O(r, "summary");
                if (s.ValueKind == JsonValueKind.Object)
                    sb.AppendLine("Planning " + S(s, "planning_revision") + " · environment " + S(s, "environment_revision") + " · memory " + S(s, "project_memory_revision") + " · source " + S(s, "source_revision") + " · truncated " + S(s, "truncated"));
                var pack = O(r, "context_pack");
                // Without a context_pack object the section ends after the header and summary
                // lines.
                if (pack.ValueKind != JsonValueKind.Object) break;
                sb.AppendLine(AgentTaskAuditView.Pretty(pack.GetRawText()));
                break;
            case "instructions":
                var c = O(r, "counts");
                // Prints verified only when chain.ok is JSON true or the string "true"; false, an
                // absent ok or an absent chain object all print BROKEN.
                var chain = S(O(r, "chain"), "ok") == "true" ? "verified" : "BROKEN";
                sb.AppendLine(S(c, "questions") + " questions · " + S(c, "answers") + " answers · " + S(c, "instructions") + " instructions · chain " + chain);
                var missing = O(r, "texts_missing");
                if (missing.ValueKind == JsonValueKind.Object) sb.AppendLine("Texts not shown: " + S(missing, "message"));
                foreach (var e in A(r, "entries"))
                {
                    // The device falls back to "-" and effective_state falls back to the raw state
                    // when absent.
                    sb.AppendLine("#" + S(e, "instruction_seq") + " " + S(e, "kind") + " " + S(e, "instruction_type") + " by " + S(e, "authored_by_label") + " from " + (S(O(e, "origin"), "device_label") ?? "-") + " · " + (S(e, "effective_state") ?? S(e, "state")) + " · sha256 " + AgentAuditTexts.Short(S(e, "instruction_hash")) + " · " + S(e, "server_received_at"));
                    var text = S(e, "text");
                    // Indents every line of a multi-line text by four spaces, e.g. "a\nb" becomes
                    // "    a" and "    b".
                    if (!string.IsNullOrEmpty(text)) sb.AppendLine("    " + text!.Replace("\n", "\n    "));
                }
                break;
            default: // executions
                foreach (var a in A(r, "attempts"))
                {
                    sb.AppendLine("Attempt " + S(a, "attempt_no") + " (" + AgentAuditTexts.AttemptOrigin(S(a, "origin")) + "): " + S(a, "executing_user") + " on " + S(a, "executing_computer"));
                    var acc = O(a, "acceptance");
                    if (acc.ValueKind == JsonValueKind.Object)
                    {
                        // signature_reverified is three-way: true, false, or absent or other, the
                        // last printed as only the acceptance-time check. payload_intact prints
                        // intact only for true; any other value, an absent key included, prints
                        // CHANGED.
                        sb.AppendLine("  Acceptance " + S(acc, "schema") + " signed by " + S(acc, "device_certificate_id") + " (" + S(acc, "device_certificate_fingerprint") + "), Agent Host " + S(acc, "agent_host_version") + ", signature " + (S(acc, "signature_reverified") == "true" ? "verified again" : S(acc, "signature_reverified") == "false" ? "DOES NOT VERIFY" : "verified when accepted") + ", payload " + (S(acc, "payload_intact") == "true" ? "intact" : "CHANGED"));
                        var received = O(acc, "received");
                        if (received.ValueKind == JsonValueKind.Object)
                            foreach (var prop in received.EnumerateObject())
                                sb.AppendLine("    received " + prop.Name + " " + (prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : prop.Value.GetRawText()));
                    }
                    else sb.AppendLine("  not accepted");
                    // The schema label defaults to "delivery". Provider, model and session appear
                    // only when delivered is true, otherwise the reason does, and the prompt hash
                    // is printed in both cases.
                    foreach (var d in A(a, "submissions"))
                        sb.AppendLine("  " + (S(d, "schema") ?? "delivery") + " " + S(d, "kind") + ": "
                            + (S(d, "delivered") == "true"
                                ? "submitted to " + S(d, "provider") + " · model " + (S(d, "model") ?? "not reported") + " · session " + S(d, "provider_session_id")
                                : "NOT submitted (" + S(d, "reason") + ")")
                            + " · prompt sha256 " + AgentAuditTexts.Short(S(d, "rendered_prompt_hash")));
                    var outcome = O(a, "outcome");
                    if (outcome.ValueKind == JsonValueKind.Object)
                        sb.AppendLine("  Outcome " + S(outcome, "outcome") + (string.IsNullOrEmpty(S(outcome, "error_code")) ? "" : " (" + S(outcome, "error_code") + ")"));
                }
                break;
        }
        // TrimEnd drops the newline that AppendLine left after the last line.
        return sb.ToString().TrimEnd();
    }
}

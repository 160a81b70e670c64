/*
 * Decides whether a start carries sensitive content that needs acknowledgement and brokers a
 * one-shot confirmation for it. Parse reads the start's special-category JSON and returns null for
 * an ordinary start. Confirm stores the confirmed prompt hash per owner object and task id.
 * TakeAck later removes that entry and returns the acknowledgement JSON only when the hash still
 * matches, so each confirmation backs exactly one retry. Forget withdraws an entry and IsConfirmed
 * reads one, and neither of them consumes a confirmation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalsaTra.App.Services.AgentHost
{
    /// <summary>
    /// C74 and QA_C64_10 rule 39: the sensitive categories a start declares, and whether it requires an
    /// acknowledgement before launching.
    /// </summary>
    public sealed class CoworkingSpecialCategory
    {
        /// <summary>True only when acknowledgement is explicitly required.</summary>
        public bool RequiredAck;
        /// <summary>SHA-256 (lowercase hex) of the prompt, or null when absent or malformed.</summary>
        public string PromptSha256;
        public IReadOnlyList<string> Categories = new string[0];
    }

    public static class SensitiveStartGate
    {
        public const string ConfirmationRequired = "SENSITIVE_CONFIRMATION_REQUIRED";
        /// <summary>
        /// Only 64 lowercase hex characters pass, so an uppercase digest is treated as malformed.
        /// </summary>
        private static readonly Regex Sha = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        public static CoworkingSpecialCategory Parse(JsonObject o)
        {
            if (o == null) return null;
            // Only a JSON boolean true counts; the string "true", a number or a missing key all
            // mean no acknowledgement is needed.
            bool required = o["required_ack"] is JsonValue jv && jv.TryGetValue<bool>(out var b) && b;
            string sha = o["prompt_sha256"] is JsonValue h && h.TryGetValue<string>(out var hs) ? hs : null;
            var cats = new List<string>();
            var list = o["categories"] as JsonArray ?? new JsonArray();
            foreach (JsonNode n in list)
            {
                // Non-string and empty entries are dropped and duplicates are kept once, in
                // first-seen order: ["health","","health",3] yields ["health"].
                if (n is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrEmpty(s) && !cats.Contains(s)) cats.Add(s);
            }
            if (!required) return null;   // absent or required_ack=false => ordinary start
            // A required start whose hash is missing or malformed still returns a category, with
            // PromptSha256 null.
            return new CoworkingSpecialCategory { RequiredAck = true, Categories = cats, PromptSha256 = (sha != null && Sha.IsMatch(sha)) ? sha : null };
        }

        // ---- the confirmation window (rule 39's brokered confirmation, minimal) ----
        // Confirmations are stored per owning context object, keyed by task id, holding the confirmed
        // prompt hash. A confirmation is consumed by TakeAck, so it backs exactly one retry.
        private static readonly ConditionalWeakTable<object, ConcurrentDictionary<string, string>> _confirmed
            = new ConditionalWeakTable<object, ConcurrentDictionary<string, string>>();
        private static ConcurrentDictionary<string, string> Of(object box)
        {
            // The table holds its keys weakly and by reference identity, so confirmations
            // disappear with the owning object; the first lookup for a box creates its empty
            // dictionary, even when that lookup comes from IsConfirmed or Forget.
            return _confirmed.GetValue(box, _ => new ConcurrentDictionary<string, string>(StringComparer.Ordinal));
        }
        /// <summary>Remember the confirmation for this task (holds the window's decision).</summary>
        public static bool Confirm(object box, string taskId, string promptSha256)
        {
            if (box == null || string.IsNullOrEmpty(taskId) || promptSha256 == null || !Sha.IsMatch(promptSha256)) return false;
            // A second confirmation for the same task replaces the earlier hash.
            Of(box)[taskId] = promptSha256;
            return true;
        }
        /// <summary>Withdraw a confirmation (the task was cancelled or resolved).</summary>
        public static void Forget(object box, string taskId)
        {
            if (box != null && taskId != null) { string _; Of(box).TryRemove(taskId, out _); }
        }
        /// <summary>True when the task holds a confirmation for exactly this prompt hash.</summary>
        public static bool IsConfirmed(object box, string taskId, string promptSha256)
        {
            // Unlike Confirm, this accepts an empty taskId; the comparison is ordinal, and Confirm
            // never stores null, so a null hash never matches.
            return box != null && taskId != null && Of(box).TryGetValue(taskId, out var s)
                && string.Equals(s, promptSha256, StringComparison.Ordinal);
        }
        /// <summary>Under a remembered confirmation, the acknowledgement is produced and the confirmation
        /// consumed — ONE retry. Null when there is no matching confirmation.</summary>
        public static JsonObject TakeAck(object box, string taskId, string promptSha256)
        {
            if (box == null || string.IsNullOrEmpty(taskId)) return null;
            // The entry is removed before the hashes are compared, so a call with a different or
            // null hash still uses up the confirmation and returns null.
            if (!Of(box).TryRemove(taskId, out var sha)) return null;   // consumed: one retry
            if (promptSha256 == null || !string.Equals(sha, promptSha256, StringComparison.Ordinal)) return null;
            return new JsonObject { ["acknowledged"] = (JsonNode)true, ["prompt_sha256"] = (JsonNode)sha };
        }
    }
}

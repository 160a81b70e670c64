/*
 * Decides whether a task waiting to start needs an explicit confirmation because it holds
 * special-category personal data, and gathers the texts that such a confirmation shows. For
 * returns null when nothing needs confirming, and otherwise fills a model from the waiting task
 * and its lease. Rows gives the label and value pairs in display order, and CanConfirm tells
 * whether the confirm action may be enabled. CategoryLabel and Categories turn category codes into
 * readable text, which CardBadge shares with the task board.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Services;
using GalsaTra.App.Services.AgentHost;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;
using Tk = GalsaTra.App.Theme.Tokens;

namespace GalsaTra.App.Areas.Workspace
{
    /// <summary>
    /// The Start confirmation for a task that contains special-category personal data: the texts and the rows that
    /// are shown before such a task may start.
    /// </summary>
    internal sealed class SensitiveStartModel
    {
        // The texts of the confirmation.
        public const string Title = "This task contains sensitive personal data.";
        public const string ConfirmButton = "Confirm and start";
        public const string CancelButton = "Cancel";
        public const string DetectedLabel = "Detected";
        public const string ReadersLabel = "Who can read the prompt";
        public const string ProviderLabel = "Provider";
        public const string ComputerLabel = "Computer";
        public const string RetentionLabel = "Audit kept";
        /// <summary>
        /// The retention text is the same for every task, and only the other rows depend on the
        /// task.
        /// </summary>
        public const string Retention = "0-90 days after the task ends: ordinary access by the people above, every reading recorded. 91-365 days: protected audit archive, still encrypted: the text only with a reason and a specific authorisation. After 365 days the text is deleted and only its fingerprint remains.";
        public const string Footnote = "Your confirmation is recorded with your identity and this order, and is valid only for this task and this exact prompt. It is not an exception to the access controls: without the authorisations the task does not run.";
        public const string NoAnswer = "SENSITIVE_CONFIRMATION_REQUIRED: this task contains sensitive personal data and needs your explicit confirmation before it starts. Nothing was sent: it keeps waiting.";
        public const string NoFingerprint = "GalsaTra did not give the fingerprint of the prompt of this task: it cannot be confirmed, so it does not start.";

        // The string a sensitive task board card shows ahead of its owner action, so the review reason is seen before
        // the person gets as far as the confirmation above.
        public static string CardBadge(IReadOnlyList<string> cats) => "Contains sensitive personal data: " + Categories(cats) + ". Start asks you to confirm.";

        /// <summary>
        /// Filled by Categories, so an empty code list still produces the generic phrase.
        /// </summary>
        public string Detected;                                                       // one label per special category
        public string Readers, Provider, Computer;
        public string TaskId;
        public string TaskTitle;
        public string Site;
        public string PromptSha256;                                                   // the person confirms the same text the agent gets
        public IReadOnlyList<string> CategoryCodes = new string[0];                   // the closed codes, for the events

        // Whether the person can confirm at all. Without the fingerprint there is nothing exact to confirm, so the
        // button stays disabled rather than recording a confirmation of a prompt nobody has shown them.
        public bool CanConfirm => !string.IsNullOrEmpty(PromptSha256);

        // The label shown for each closed category code: the two GDPR article names, the code itself for one the app
        // does not know, and a generic line for an empty one.
        public static string CategoryLabel(string c) => c == "health" ? "Health data (GDPR art. 9)" : c == "judicial" ? "Judicial data: criminal convictions and offences (GDPR art. 10)" : string.IsNullOrEmpty(c) ? "Special category" : c;

        // The categories the task contains, in code order.
        public static string Categories(IReadOnlyList<string> cats)
        {
            // A null list counts as empty and empty codes are dropped before labelling, so
            // ["health", "", "x"] gives "Health data (GDPR art. 9); x", and a list with no usable
            // code falls back to the generic phrase.
            var ls = (cats ?? new string[0]).Where(c => !string.IsNullOrEmpty(c)).Select(CategoryLabel).ToList();
            return ls.Count > 0 ? string.Join("; ", ls) : "a special category of personal data";
        }

        /// <summary>The gate for one awaiting Start, or null when nothing has to be confirmed.</summary>
        public static SensitiveStartModel For(AwaitingStartInfo w, string computerName)
        {
            // A missing task, lease or special category, or a category that does not require
            // acknowledgement, means there is no gate.
            var sc = w?.Lease?.SpecialCategory;
            if (sc == null || !sc.RequiredAck) return null;
            // The readers row names the accountable person first, then whoever requested the task,
            // and a generic phrase when both are empty.
            var who = !string.IsNullOrEmpty(w.Accountable) ? w.Accountable
                : string.IsNullOrEmpty(w.RequestedBy) ? "the person who ordered it" : w.RequestedBy;
            // With no quota owner the runner is addressed as "you".
            var runner = string.IsNullOrEmpty(w.QuotaOwner) ? "you" : w.QuotaOwner;
            // Detected and CategoryCodes come from the same list, so the text the person reads and
            // the codes recorded for events stay in step; an empty computer name becomes "This
            // computer".
            return new SensitiveStartModel()
            {
                TaskId = w.TaskId,
                TaskTitle = w.Title,
                Site = w.Site,
                PromptSha256 = sc.PromptSha256,
                CategoryCodes = sc.Categories,
                Detected = Categories(sc.Categories),
                Readers = who + ", who ordered it, and " + runner + ", who runs it on this computer. The owner and the managers of the project see only the metadata of the audit, not the text.",
                Provider = CoworkingModel.ProviderLabel(w.Provider) + " receives the content of the task, with the login of whoever sits at this computer.",
                Computer = string.IsNullOrEmpty(computerName) ? "This computer" : computerName + " (this computer)",
            };
        }

        /// <summary>
        /// Yields the five rows in a fixed order and reads each field only when enumerated, so it
        /// reflects the fields at that moment.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> Rows()
        {
            yield return new System.Collections.Generic.KeyValuePair<string, string>(DetectedLabel, Detected);
            yield return new System.Collections.Generic.KeyValuePair<string, string>(ReadersLabel, Readers);
            yield return new System.Collections.Generic.KeyValuePair<string, string>(ProviderLabel, Provider);
            yield return new System.Collections.Generic.KeyValuePair<string, string>(ComputerLabel, Computer);
            yield return new System.Collections.Generic.KeyValuePair<string, string>(RetentionLabel, Retention);
        }
    }
}

/*
 * Sits between the product core and the desktop shell. CoreShellBridge wraps core calls so the
 * shell gets fallback values (-1, null, "" or false) instead of exceptions, reads the cached
 * project roles under one shared lock, and turns the cloud's pending-invite JSON into ShellInvite
 * objects by scanning the text for brackets and quoted keys. AppChatWords takes a server activity
 * or notification kind plus its text and rewrites known "conversation" wording into "chat"
 * wording, by exact match, ordinal prefix or anchored regular expression; anything it does not
 * recognise passes through unchanged. ShellInvite and ShellNotice are plain field holders whose
 * strings default to "".
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>A received project invite — part of the UI contract; kept stable on purpose.</summary>
    public sealed class ShellInvite
    {
        /// <summary>
        /// Every field defaults to "", and the invite parser also stores "" for keys that are
        /// missing or not strings, so the shell never reads null here; ExpiresUtc is kept as the
        /// text received.
        /// </summary>
        public string InviteId = "", InviterName = "", InviterEmail = "", SiteName = "", ProjectId = "", ExpiresUtc = "";
    }

    /// <summary>An unread site notice (activity counts) — part of the UI contract; kept stable on purpose.</summary>
    public sealed class ShellNotice
    {
        public int Items;
        /// <summary>
        /// String fields default to "" and Items to 0.
        /// </summary>
        public string Title = "", Text = "", Site = "", Section = "", ItemId = "", QuestionId = "", Kind = "", ActivityId = "";
    }

    /// <summary>
    /// The boundary between the portable product core and the WinForms shell: the shell's
    /// account, agent-control, role and unread needs are routed through these calls.
    /// </summary>
    public static class CoreShellBridge
    {
        /// <summary>Full logout wipe of the agent bridge; -1 on failure.</summary>
        public static int AgentBridgeSignedOut(string why)
        {
            // Any exception becomes -1; every other return value passes through unchanged.
            try { return AgentControlBridge.OnAccountSignedOut(why); } catch { return -1; }
        }

        /// <summary>The extension's mcp-ctrl file path.</summary>
        public static string McpCtrlPath() { return CoreSeamBridge.Account.McpCtrlPath(); }

        /// <summary>Agent I/O full wipe (logout, before agents relaunch).</summary>
        public static int AgentIoWipeAll() { try { return AgentIo.WipeAll(); } catch { return -1; } }

        /// <summary>The agent-I/O root, or null if unresolved.</summary>
        public static string AgentIoRoot() { try { return AgentIo.Root(); } catch { return null; } }

        /// <summary>Unread counters to zero (account switch).</summary>
        public static void ClearUnreadCounts()
        {
            // Each clear has its own try, so a failure in the totals still lets the store be
            // cleared.
            try { UnreadTotals.Clear(); } catch { }
            try { UnreadStore.Clear(); } catch { }
        }

        /// <summary>The cached caller role for a project ("" when unknown).</summary>
        public static string RoleOf(string site)
        {
            // The ProjectRoles dictionary object serves as the lock for both role maps. A null
            // site is looked up as "", and both a missing key and a stored null role come back as
            // "".
            lock (CloudProjectRegistryHydrator.ProjectRoles)
            { string r; return CloudProjectRegistryHydrator.ProjectRoles.TryGetValue(site ?? "", out r) ? (r ?? "") : ""; }
        }

        /// <summary>The cached IAM collaboration role for a project ("" when unknown).</summary>
        public static string IamRoleOf(string site)
        {
            // Locks ProjectRoles, not the map it reads, because ClearRoles clears both maps under
            // that same lock.
            lock (CloudProjectRegistryHydrator.ProjectRoles)
            { string r; return CloudProjectRegistryHydrator.ProjectIamRoles.TryGetValue(site ?? "", out r) ? (r ?? "") : ""; }
        }

        /// <summary>How many projects have a cached role (the host's "nothing cached" test).</summary>
        public static int KnownRoles { get { lock (CloudProjectRegistryHydrator.ProjectRoles) return CloudProjectRegistryHydrator.ProjectRoles.Count; } }

        /// <summary>Logout = forget every project's role and IAM role.</summary>
        public static void ClearRoles()
        {
            // Both maps are cleared under one lock, so a reader taking the same lock sees both
            // cleared or neither.
            lock (CloudProjectRegistryHydrator.ProjectRoles) { CloudProjectRegistryHydrator.ProjectRoles.Clear(); CloudProjectRegistryHydrator.ProjectIamRoles.Clear(); }
        }

        /// <summary>The cached discoverability truth, host-callable. False when unknown.</summary>
        public static bool ListsAsActiveMember(string site)
        {
            // An exception gives false, the same answer as an unknown project.
            try { return ProjectAuthorityIndex.ListsAsActiveMember(site ?? ""); }
            catch { return false; }
        }

        /// <summary>Resolve a possibly-bare site to the signed-in account's entry (host-callable).</summary>
        public static string ProjectRefForAccount(string site, string given)
        {
            // If the lookup throws, the given text is returned unchanged, or "" when it is null.
            try { return ProjectRef.ForAccount(site, given); } catch { return given ?? ""; }
        }

        /// <summary>Parse the cloud's pending-invite list into host DTOs.</summary>
        public static List<ShellInvite> ParseInvitesIncoming(string rawJson)
        {
            // Never returns null: the list is empty for null or empty input, a missing key, or
            // unbalanced brackets; invites already added stay in the list if a later step throws.
            var list = new List<ShellInvite>();
            if (string.IsNullOrEmpty(rawJson)) return list;
            try
            {
                // Pull the "incoming": [ {…}, {…} ] array out and walk its objects.
                int marker = rawJson.IndexOf("\"incoming\"");
                if (marker < 0) return list;
                // Takes the first '[' after the key, so the array must follow the "incoming" key.
                int open = rawJson.IndexOf('[', marker);
                if (open < 0) return list;
                // depth counts nested brackets; the loop leaves close one past the matching ']'.
                int depth = 1, close = open + 1;
                for (; close < rawJson.Length && depth > 0; close++)
                {
                    char c = rawJson[close];
                    if (c == '[') depth++;
                    else if (c == ']') depth--;
                }
                if (depth != 0) return list;
                // Drops both brackets. For example, with '[' at 12 and ']' at 20, close ends at 21
                // and the length is 21-12-2=7, which covers indexes 13 to 19.
                string arr = rawJson.Substring(open + 1, close - open - 2);
                int pos = 0;
                while (pos < arr.Length)
                {
                    while (pos < arr.Length && arr[pos] != '{') pos++;
                    // No further '{' means no more objects.
                    if (pos >= arr.Length) break;
                    // b marks the object's opening brace, and d tracks brace depth so nested
                    // objects stay inside it.
                    int b = pos, d = 1;
                    pos++;
                    for (; pos < arr.Length && d > 0; pos++)
                    {
                        if (arr[pos] == '{') d++;
                        else if (arr[pos] == '}') d--;
                    }
                    // The loop leaves pos one past the closing brace, so both braces are included;
                    // an unbalanced object runs to the end of the array text.
                    string o = arr.Substring(b, pos - b);
                    // Each object yields one invite even when none of the keys are present, in
                    // which case every field is "".
                    var inv = new ShellInvite();
                    inv.InviteId = ExtractJsonString(o, "invite_id");
                    inv.InviterName = ExtractJsonString(o, "inviter_name");
                    inv.InviterEmail = ExtractJsonString(o, "inviter_email");
                    inv.SiteName = ExtractJsonString(o, "site_name");
                    inv.ProjectId = ExtractJsonString(o, "project_id");
                    inv.ExpiresUtc = ExtractJsonString(o, "expires_utc");
                    list.Add(inv);
                }
            }
            catch { }
            return list;
        }

        private static string ExtractJsonString(string obj, string key)
        {
            try
            {
                string needle = "\"" + key + "\"";
                // Takes the first occurrence of the quoted key anywhere in the object text.
                int ki = obj.IndexOf(needle); if (ki < 0) return "";
                int colon = obj.IndexOf(':', ki + needle.Length); if (colon < 0) return "";
                int q = colon + 1;
                while (q < obj.Length && char.IsWhiteSpace(obj[q])) q++;
                // Values that do not start with a quote, such as numbers, true or null, give "".
                if (q >= obj.Length || obj[q] != '"') return "";
                int end = obj.IndexOf('"', q + 1); if (end < 0) return "";
                // Only \" and \\ are unescaped, in that order; other escape sequences stay as
                // written.
                return obj.Substring(q + 1, end - q - 1).Replace("\\\"", "\"").Replace("\\\\", "\\");
            }
            catch { return ""; }
        }
    }

    /// <summary>
    /// The presentation source the Chat app renders product text and badges from. Server
    /// categories arrive as DATA (key + transport text); this table rewrites the category
    /// words and hands the host-shaped strings to the shell.
    /// </summary>
    public static class AppChatWords
    {
        // The OUTBOUND keys of the activity feed. Renaming the category is renaming
        // these constants; nothing else.
        /// <summary>Activity kind of the "needs your reply" count.</summary>
        public const string NeedsReplyKind = "conversations_need_reply";
        /// <summary>Activity kind of a brand-new conversation.</summary>
        public const string ConversationKind = "conversation";
        /// <summary>Activity kind of a user's conversation interaction.</summary>
        public const string SessionKind = "session";
        /// <summary>Activity kind of a proposal card.</summary>
        public const string PlanProposalKind = "SYN_PROPOSAL";

        // The label key emitted beside product badges, and the INBOUND server keys.
        /// <summary>A proposal card's kind badge (the "Agreed in Conversations" card label).</summary>
        public const string KindLabelKind = "kind_label";
        /// <summary>An inbound conversation-command error.</summary>
        public const string ChatErrorKind = "chat_error";
        /// <summary>An inbound conversation event.</summary>
        public const string ChatEventKind = "chat_event";

        /// <summary>
        /// All prefixes and fixed texts below are compared ordinally, so case, spacing and
        /// punctuation must match exactly.
        /// </summary>
        private const string NewPrefix = "New conversation: ";
        private const string OnlyTitle = "Conversation only";
        private const string OnlyPrefix = "Conversation only: ";
        private const string AgreedLabel = "Agreed in Conversations";
        private const string AskedPrefix = "Asked in Conversations (";
        private const string AskedPrefixIt = "Chiesto in Conversations (";
        private const string ProposalBenefit = "A decision taken in a project conversation becomes a plan the agents can see and work on.";
        private const string StorePrefix = "The conversations of this project ";
        private const string RequestFailed = "The conversation request failed on the server.";
        private const string Wrote = " wrote in a project conversation";

        /// <summary>
        /// The product wording of a server-emitted activity/notification kind + text: the one
        /// place where "conversation" texts are rewritten to "chat" texts; unknown kinds and
        /// texts are returned unchanged.
        /// </summary>
        public static string FromServer(string kind, string text)
        {
            // A null text returns "", and an empty text returns "".
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // A null kind is treated as "" and falls to the default case.
            switch (kind ?? "")
            {
                case NeedsReplyKind:
                {
                    // The singular sentence needs an exact match because the regex accepts only
                    // the plural form; "12 conversations need your reply" becomes "12 chats need
                    // your reply".
                    if (text == "1 conversation needs your reply") return "1 chat needs your reply";
                    var m = NeedReplyN.Match(text);
                    return m.Success ? m.Groups[1].Value + " chats need your reply" : text;
                }
                case ConversationKind:
                {
                    // For example, "New conversation: Roadmap" becomes "New chat: Roadmap", while
                    // "3 new conversations" falls to the regex and becomes "3 new chats".
                    if (text.StartsWith(NewPrefix, System.StringComparison.Ordinal))
                        return "New chat: " + text.Substring(NewPrefix.Length);
                    var m = NewN.Match(text);
                    return m.Success ? m.Groups[1].Value + " new chats" : text;
                }
                case SessionKind:
                {
                    // Session text is made of " · "-joined segments, and each segment is rewritten
                    // on its own: "Conversation only · Ann" becomes "Chat only · Ann". When no
                    // segment changes, the original string is returned.
                    var pieces = text.Split(new[] { " · " }, System.StringSplitOptions.None);
                    bool changed = false;
                    for (int i = 0; i < pieces.Length; i++)
                    {
                        if (pieces[i] == OnlyTitle) { pieces[i] = "Chat only"; changed = true; }
                        else if (pieces[i].StartsWith(OnlyPrefix, System.StringComparison.Ordinal))
                        { pieces[i] = "Chat only: " + pieces[i].Substring(OnlyPrefix.Length); changed = true; }
                    }
                    return changed ? string.Join(" · ", pieces) : text;
                }
                case PlanProposalKind:
                    if (text == AgreedLabel) return "Agreed in Chats";
                    // Everything after the opening parenthesis, including the closing one, is kept
                    // verbatim; the second prefix variant below is handled the same way.
                    if (text.StartsWith(AskedPrefix, System.StringComparison.Ordinal))
                        return "Asked in Chats (" + text.Substring(AskedPrefix.Length);
                    if (text.StartsWith(AskedPrefixIt, System.StringComparison.Ordinal))
                        return "Chiesto in Chats (" + text.Substring(AskedPrefixIt.Length);
                    if (text == ProposalBenefit) return "A decision taken in a project chat becomes a plan the agents can see and work on.";
                    return text;
                case KindLabelKind:
                    // Only the exact label is rewritten; any other badge text passes through.
                    return text == AgreedLabel ? "Agreed in Chats" : text;
                case ChatErrorKind:
                    // Order matters: the two prefixes are tried first, then whole-sentence
                    // lookups, then the regexes; the first match wins.
                    if (text.StartsWith(StorePrefix, System.StringComparison.Ordinal))
                        return "The chats of this project " + text.Substring(StorePrefix.Length);
                    // Any text after the fixed sentence is appended unchanged.
                    if (text.StartsWith(RequestFailed, System.StringComparison.Ordinal))
                        return "The chat request failed on the server." + text.Substring(RequestFailed.Length);
                    if (ChatErrorSentences.TryGetValue(text, out var rewritten))
                        return rewritten;
                    {
                        // Each pattern is anchored with ^ and $, so only a whole sentence matches,
                        // and the captured value is carried into the new sentence.
                        var m = TooManyMessages.Match(text);
                        if (m.Success)
                            return "This chat already has " + m.Groups[1].Value + " messages: start a new chat that refers to its code.";
                        m = DeletedChat.Match(text);
                        if (m.Success)
                            return "This chat (" + m.Groups[1].Value + ") was deleted: nothing more can be written in it.";
                        m = NoMessage.Match(text);
                        if (m.Success)
                            return "No message " + m.Groups[1].Value + " in this chat.";
                        m = NotDurable.Match(text);
                        if (m.Success)
                            return "The project ledger has not accepted " + m.Groups[1].Value + " chat events yet. Nothing new was saved: retry in a few minutes.";
                    }
                    return text;
                case ChatEventKind:
                {
                    // For example, "Ann wrote in a project conversation - hello" becomes "Ann
                    // wrote in a project chat - hello".
                    int at = text.IndexOf(Wrote, System.StringComparison.Ordinal);
                    // A phrase that is absent, or that sits at index 0 with no author before it,
                    // leaves the text unchanged.
                    if (at <= 0) return text;
                    int tail = at + Wrote.Length;
                    // The phrase must end the text or be followed by " - ", so "Ann wrote in a
                    // project conversations" is not rewritten.
                    if (tail != text.Length && string.CompareOrdinal(text, tail, " - ", 0, 3) != 0) return text;
                    return text.Substring(0, at) + " wrote in a project chat" + text.Substring(tail);
                }
                default:
                    return text;
            }
        }

        private static readonly System.Text.RegularExpressions.Regex NeedReplyN = new System.Text.RegularExpressions.Regex(@"^(\d+) conversations need your reply$");
        private static readonly System.Text.RegularExpressions.Regex NewN = new System.Text.RegularExpressions.Regex(@"^(\d+) new conversations$");
        /// <summary>
        /// Ordinal keys mean only the exact full sentence is looked up.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> ChatErrorSentences
            = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                { "This message started the conversation: delete the whole conversation instead (who started it can, from its menu).", "This message started the chat: delete the whole chat instead (who started it can, from its menu)." },
                { "This message opened a question of the conversation: edit it instead.", "This message opened a question of the chat: edit it instead." },
                { "Only a deleted conversation can be deleted permanently. Delete it first.", "Only a deleted chat can be deleted permanently. Delete it first." },
            };
        private static readonly System.Text.RegularExpressions.Regex TooManyMessages = new System.Text.RegularExpressions.Regex(@"^This conversation already has (\d+) messages: start a new conversation that refers to its code\.$");
        /// <summary>
        /// The greedy (.+) keeps everything inside the parentheses, and that text is placed in the
        /// new sentence.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex DeletedChat = new System.Text.RegularExpressions.Regex(@"^This conversation \((.+)\) was deleted: nothing more can be written in it\.$");
        /// <summary>
        /// \S+ accepts a message reference made of one token with no spaces.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex NoMessage = new System.Text.RegularExpressions.Regex(@"^No message (\S+) in this conversation\.$");
        private static readonly System.Text.RegularExpressions.Regex NotDurable = new System.Text.RegularExpressions.Regex(@"^The project ledger has not accepted (\d+) conversation events yet\. Nothing new was saved: retry in a few minutes\.$");
    }
}

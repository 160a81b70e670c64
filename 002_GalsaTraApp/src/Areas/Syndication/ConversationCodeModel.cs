/*
 * Keeps composer state and the navigation hand-off for the conversations area. ConversationDrafts
 * holds drafts, picked files and a pending question, and clears them when a different person is
 * signed in; Gen counts those resets. ConversationsDestinations decides where a request to open a
 * project's conversations lands, and writes any question or filter into the ConversationsRequests
 * hand-off before navigating. ConversationsRequests holds that hand-off for one project under a
 * lock until the view takes it, once.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace GalsaTra.App.Areas.Syndication
{
    // Composer state kept across view rebuilds, for one signed-in person at a time.
    public sealed class ConversationDrafts
    {
        /// <summary>
        /// Draft text and picked files use ordinal string keys and are emptied together by Clear.
        /// </summary>
        internal readonly Dictionary<string, string> Drafts = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, List<ChatModel.Pick>> Picks = new Dictionary<string, List<ChatModel.Pick>>(StringComparer.Ordinal);
        internal string AskSite = "";
        internal ChatModel.Target AskTo;
        internal string AskSubject = "";
        internal string AskBody = "";
        internal string AskFromSuggestion = "";
        internal bool Sending;
        internal bool Busy;
        internal string Progress = "";
        internal string SendReq = "";
        internal string SendReqFor = "";
        internal ConversationsView Live;
        /// <summary>
        /// Goes up on every AccountChanged and every Clear.
        /// </summary>
        internal int Gen { get; private set; }

        /// <summary>
        /// _who supplies the current identity. _owner is the identity the stored state belongs to,
        /// and stays null until the first non-empty identity is seen.
        /// </summary>
        readonly Func<string> _who;
        string _owner;

        public ConversationDrafts() : this(null) { }

        /// <summary>
        /// Without a supplied function, the identity is read from CoreBoot.UserId, and any
        /// exception there counts as empty.
        /// </summary>
        internal ConversationDrafts(Func<string> who)
        {
            Func<string> w = who;
            if (w == null)
                w = () => { try { return CoreBoot.UserId ?? ""; } catch { return ""; } };
            _who = w;
        }

        string Who()
        {
            try { return _who() ?? ""; } catch { return ""; }
        }

        // Drops everything when a different person is signed in than the one the
        // drafts belong to; an unknown identity leaves them untouched.
        internal void ForCurrentPerson()
        {
            string now = Who();
            if (now.Length == 0) return;
            // Example: drafts owned by u1 are kept while the identity reads empty, and are cleared
            // the first time it reads u2, which then becomes the owner.
            if (_owner != null && !string.Equals(_owner, now, StringComparison.Ordinal)) Clear();
            _owner = now;
        }

        /// <summary>
        /// Always raises Gen and stops any send or progress display, even when the same person is
        /// back; drafts are dropped only when ForCurrentPerson sees a different owner, and in that
        /// case Gen rises by two.
        /// </summary>
        internal void AccountChanged()
        {
            Gen++;
            Sending = false;
            Busy = false;
            Progress = "";
            ForCurrentPerson();
        }

        /// <summary>
        /// Resets everything except Live and the owner; ForCurrentPerson sets the new owner right
        /// after calling it.
        /// </summary>
        void Clear()
        {
            Gen++;
            Drafts.Clear();
            Picks.Clear();
            AskSite = "";
            AskTo = null;
            AskSubject = "";
            AskBody = "";
            AskFromSuggestion = "";
            Sending = false;
            Busy = false;
            Progress = "";
            SendReq = "";
            SendReqFor = "";
        }
    }

    // Conversation navigation. Opens the target's project, with the question or
    // filter handed over through the request hand-off.
    public static class ConversationsDestinations
    {
        /// <summary>
        /// Returns false only when there is no navigator or no project, and otherwise navigates and
        /// returns true. A hidden project goes to its overview page and leaves the hand-off
        /// untouched.
        /// </summary>
        public static bool Open(GalsaTra.App.Services.IServiceHub hub, string project, string filter, string questionId)
        {
            GalsaTra.App.Shell.INavigator nav = hub == null ? null : hub.TryGet<GalsaTra.App.Shell.INavigator>();
            if (nav == null || string.IsNullOrEmpty(project)) return false;
            if (Hidden(project))
            {
                // A project whose conversations are hidden: land on its overview and
                // never fetch its conversations.
                GalsaTra.App.Shell.ProjectPages.Open(nav, GalsaTra.App.Shell.ProjectPages.Overview, project);
                return true;
            }
            IConversationsRequests req = hub.TryGet<IConversationsRequests>();
            // Drop any earlier pending request for this project before setting the new one.
            var st = req as ConversationsRequests;
            // Clearing first means that a call with neither a question nor a filter leaves no
            // stale request behind for this project.
            if (st != null) st.TakeAll(project);
            if (req != null)
            {
                // A question wins over a filter.
                if (!string.IsNullOrWhiteSpace(questionId)) req.OpenQuestion(project, questionId.Trim());
                else if (!string.IsNullOrWhiteSpace(filter)) req.ShowFilter(project, filter.Trim().ToLowerInvariant());
            }
            // The hand-off is written before navigating, so it is already in place when the
            // conversations page opens.
            GalsaTra.App.Shell.ProjectPages.Open(nav, GalsaTra.App.Shell.ProjectPages.Conversations, project);
            return true;
        }

        // A conversation target: only the syndication / conversations tab is handled here.
        public static bool OpenTarget(GalsaTra.App.Services.IServiceHub hub, string project, string tab, string filter, string id)
        {
            // The tab is trimmed and lower-cased before comparison; any other tab, or none,
            // returns false without navigating.
            string pg = (tab ?? "").Trim().ToLowerInvariant();
            if (pg != "syndication" && pg != "conversations") return false;
            return Open(hub, project, filter, id);
        }

        /// <summary>
        /// This is CodeLinkResolver's default CanOpenSite, so a code whose site is blank or hidden
        /// renders as plain text.
        /// </summary>
        public static bool CanOpen(string project) => !string.IsNullOrWhiteSpace(project) && !Hidden(project);

        static bool Hidden(string project)
        {
            // Treated as not hidden before CoreBoot is loaded and whenever the check throws.
            try { return CoreBoot.IsLoaded && CoreSeamBridge.Unread.ConversationsHidden(project); }
            catch { return false; }
        }
    }

    // The request hand-off for the Conversations view, for one project at a time,
    // TAKEN by the view that consumes it. A request for another project replaces
    // the pending one.
    internal sealed class ConversationsRequests : IConversationsRequests
    {
        /// <summary>
        /// Read and written only under _lock; a null _project means nothing is pending.
        /// </summary>
        string _project, _question, _filter;

        public void OpenQuestion(string project, string questionId)
        {
            lock (_lock) { Keep(project); _question = questionId ?? ""; }
        }

        public void ShowFilter(string project, string filter)
        {
            lock (_lock) { Keep(project); _filter = filter ?? ""; }
        }

        /// <summary>
        /// Called inside the lock. A different project, compared case-insensitively, wipes both
        /// values first. Example: OpenQuestion(A, q) followed by ShowFilter(a, unread) keeps both,
        /// while ShowFilter(B, unread) drops q.
        /// </summary>
        void Keep(string project)
        {
            project = project ?? "";
            if (_project == null || !string.Equals(_project, project, System.StringComparison.OrdinalIgnoreCase))
            {
                _project = project; _question = ""; _filter = "";
            }
        }

        /// <summary>
        /// Takes the whole pending entry, filter included, and returns only the question, or null
        /// when none was set; the filter is lost to this caller.
        /// </summary>
        internal string Take(string project)
        {
            // Only the consuming project's request, then it is spent.
            Pending p = TakeAll(project);
            return p == null || p.Question.Length <= 0 ? null : p.Question;
        }

        // Takes question and filter together, so neither is left behind.
        internal Pending TakeAll(string project)
        {
            lock (_lock)
            {
                // A request for another project stays pending; a matching one is returned even
                // when both of its values are empty.
                if (_project == null || !string.Equals(_project, project ?? "", System.StringComparison.OrdinalIgnoreCase))
                    return null;
                var p = new Pending { Question = _question ?? "", Filter = _filter ?? "" };
                // Clearing _project is what makes the next take for the same project return null.
                _project = null; _question = null; _filter = null; // taken once
                return p;
            }
        }

        internal sealed class Pending
        {
            public string Question = "";
            public string Filter = "";
        }

        /// <summary>
        /// Guards every read and write of the project, question and filter fields.
        /// </summary>
        readonly object _lock = new object();
    }
}

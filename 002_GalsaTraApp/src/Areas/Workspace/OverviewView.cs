/*
 * Shows a project's overview tab and keeps it current. Load asks for the project summary and the
 * brief at the same time, then shows one of four states: loading, error, not registered (with a
 * register button), or the brief. Live section signals for the same project trigger LiveBrief. It
 * runs at most one fetch at a time and rebuilds the content only when the brief's signature
 * differs from the last one shown. A generation counter makes any late result from an older Load
 * or refresh get dropped. ProjectHeader keeps the last successful summary for each project, keyed
 * case-insensitively, and builds a header view for the shell.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using GalsaTra.App.Services;
using GalsaTra.App.Services.Live;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;

namespace GalsaTra.App.Areas.Workspace
{
    ///The Overview tab: "Since your last visit", then "NEEDS YOUR ATTENTION", "WHAT CHANGED" or "You're up to date", then "CURRENT FOCUS".
    ///Solo: same contract without conversations.
    internal sealed class OverviewView : StackPanel
    {
        ///Spacing after the "since" line and after each section.
        internal const double SectionGapBrief = 32;

        ///Small label-to-text and item-to-item rhythm.
        internal const double ItemGap = 14;

        private readonly IWorkspaceService _svc;
        private readonly INavigator _nav;
        private readonly string _project;
        private readonly IServiceHub _hub;
        /// <summary>
        /// True while a register request is pending; it disables the button, changes its label and
        /// stops Register from running twice.
        /// </summary>
        private bool _registering;
        private bool _registerNoteDanger;
        /// <summary>
        /// Generation counter. Each Load increments it, and every await compares against the value
        /// captured before it, so results from a superseded load or refresh are thrown away.
        /// </summary>
        private int _gen;

        // How many refreshes the live observer issued versus how many rebuilt the visible content.
        internal int LiveFetches { get; private set; }
        /// <summary>
        /// Only counts refreshes whose signature differed, so it never exceeds LiveFetches.
        /// </summary>
        internal int LiveRenders { get; private set; }

        /// <summary>
        /// Ignores null changes and changes for other projects; the site is compared without regard
        /// to case.
        /// </summary>
        private void OnLiveSection(LiveChange c)
        {
            if (c == null || !string.Equals(c.Site, _project, StringComparison.OrdinalIgnoreCase)) return;
            LiveRefresh(c.Section, c.Meaningful);
        }
        
        internal void LiveRefresh(string section, bool meaningful)
        {
            // Refreshes only while the brief or up-to-date view is showing, so the loading, error
            // and unregistered states are never replaced by a live update.
            if (Shown != "brief" && Shown != "uptodate") return;
            // Planning, environment and syndication changes always refetch; activity changes
            // refetch only when flagged meaningful; any other section is ignored.
            if (section == "planning" || section == "environment" || section == "syndication" || (section == "activity" && meaningful)) LiveBrief();
        }
        
        /// <summary>
        /// Set by Load from the project summary and reused by live refreshes and navigation, so
        /// conversations stay hidden for solo projects.
        /// </summary>
        private bool _solo;
        /// <summary>
        /// Signature of the brief currently on screen. BriefSignature(null) also returns the empty
        /// string.
        /// </summary>
        private string _briefSig = "";
        private bool _briefBusy;
        /// <summary>
        /// Together with _briefBusy this coalesces signals: while one fetch is in flight, any
        /// number of further signals set this flag once, giving exactly one follow-up fetch.
        /// </summary>
        private bool _briefAgain;

        /// <summary>
        /// Any fetch failure becomes a null brief, which leaves the current content untouched. For
        /// example, three signals arriving during one fetch produce one fetch now and one more
        /// afterwards.
        /// </summary>
        private async void LiveBrief()
        {
            if (_briefBusy) { _briefAgain = true; return; }
            _briefBusy = true;
            LiveFetches++;
            // Captured so that a full Load started during the await takes precedence over this
            // refresh's result.
            int g = _gen;
            BriefData b = null;
            try { b = await _svc.GetBriefAsync(_project); } catch { b = null; }
            _briefBusy = false;
            // Shown is checked again because the view may have moved to another state while the
            // fetch was awaited.
            if (g == _gen && b != null && b.Ok && (Shown == "brief" || Shown == "uptodate"))
            {
                string sig = BriefSignature(b);
                // An identical signature skips the rebuild entirely, so unchanged data never
                // clears and re-creates the children.
                if (sig != _briefSig)
                {
                    _briefSig = sig;
                    LiveRenders++;
                    ShowBrief(_solo ? WsText.WithoutConversations(b) : b, _solo);
                }
            }
            // The follow-up runs even when this fetch failed or was discarded, because a later
            // signal may carry newer data.
            if (_briefAgain) { _briefAgain = false; LiveBrief(); }
        }

        ///A rendering signature over everything the brief shows: the wording, the UTC times, and every link target.
        internal static string BriefSignature(BriefData b)
        {
            // Fields are joined with '|' and each record ends with the ASCII record separator, so
            // items in different lists or positions cannot merge into the same key.
            if (b == null) return "";
            var sb = new System.Text.StringBuilder();
            sb.Append(b.SinceUtc.Ticks).Append('|').Append(b.FirstVisit).Append('|').Append(b.UpToDate).Append('|')
              .Append(b.MeaningfulCount).Append('|').Append(b.InProgress).Append('|').Append(b.Blocked).Append('\x1e');
            foreach (BriefAttention a in b.Attention) sb.Append(a.Kind).Append('|').Append(a.Text).Append('|').Append(TargetKey(a.Target)).Append('\x1e');
            foreach (BriefChange c in b.Changes) sb.Append(c.Utc.Ticks).Append('|').Append(c.Kind).Append('|').Append(c.Headline).Append('|').Append(c.Detail).Append('|').Append(TargetKey(c.Target)).Append('\x1e');
            foreach (BriefFocus f in b.Focus) sb.Append(f.Code).Append('|').Append(f.Title).Append('|').Append(f.Line).Append('|').Append(TargetKey(f.Target)).Append('\x1e');
            return sb.ToString();
        }

        /// <summary>
        /// A null target contributes nothing; otherwise tab, filter and id are joined with '/'.
        /// </summary>
        private static string TargetKey(BriefTarget t) => t == null ? "" : t.Tab + "/" + t.Filter + "/" + t.Id;

        public OverviewView(IWorkspaceService svc, INavigator nav, string project) : this(svc, nav, project, null) { }
        public OverviewView(IWorkspaceService svc, INavigator nav, string project, IServiceHub hub)
        {
            _svc = svc;
            _nav = nav;
            _project = project ?? "";
            _hub = hub;
            Tag = "overview";
            // Loading starts in the constructor. Ready exposes that first task so callers can
            // await the first rendered state.
            Ready = Load();
            // Unsubscribing first means repeated attach events never register the handler twice;
            // detaching stops all live updates.
            AttachedToVisualTree += (s, e) => { LiveSignals.SectionChanged -= OnLiveSection; LiveSignals.SectionChanged += OnLiveSection; };
            DetachedFromVisualTree += (s, e) => LiveSignals.SectionChanged -= OnLiveSection;
        }

        internal Task Ready { get; private set; }

        /// <summary>
        /// One of "", "loading", "error", "unregistered", "brief" or "uptodate"; live refresh keys
        /// off the last two.
        /// </summary>
        internal string Shown { get; private set; } = "";

        ///Every in-app navigation the overview requested, as tab label, filter and id.
        internal List<string> Navigations { get; } = new List<string>();

        ///The route the most recent navigation opened.
        internal string LastLink { get; private set; } = "";
        /// <summary>
        /// Re-entrancy guard for Go, released on a later dispatcher turn.
        /// </summary>
        private bool _navigating;

        internal async Task Load()
        {
            // Bumping the generation here invalidates any in-flight refresh or earlier Load.
            int gen = ++_gen;
            ShowLoading();
            ProjectSummary info = null;
            BriefData brief = null;
            string err = null;
            try
            {
                // The brief is requested before the summary is awaited, so both calls run at the
                // same time.
                Task<BriefData> bt = _svc.GetBriefAsync(_project);
                // Observe a fault even when the server is not registered (we abandon the brief on purpose).
                bt.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                info = await _svc.GetProjectAsync(_project);
                // A newer Load started during the summary await, so this one stops without
                // touching the view.
                if (gen != _gen) return;
                // Only a successful summary that says unregistered shows the register offer; a
                // null or failed summary falls through to the brief.
                if (info != null && info.Ok && !info.Registered)
                {
                    ShowNotRegistered();
                    return;
                }
                brief = await bt;
            }
            catch (Exception ex) { err = ex.Message; }
            if (gen != _gen) return;
            // An exception message takes priority; otherwise the brief's own error is used, and a
            // null brief without an exception gives an empty message.
            if (brief == null || !brief.Ok) { ShowError(err ?? (brief != null ? brief.Error : "")); return; }
            _solo = info != null && info.Ok && info.Solo;
            _briefSig = BriefSignature(brief);
            // For solo projects the brief is filtered through WsText.WithoutConversations before
            // rendering.
            ShowBrief(info != null && info.Ok && info.Solo ? WsText.WithoutConversations(brief) : brief, info != null && info.Solo);
        }

        private void ShowLoading()
        {
            Children.Clear();
            Shown = "loading";
            Children.Add(GalsaTra.App.Controls.SectionLoading.Create("Reading what changed since your last visit…", "state:loading"));
        }

        private void ShowError(string why)
        {
            Children.Clear();
            Shown = "error";
            // Retry starts a fresh Load, which bumps the generation and discards anything older.
            Children.Add(WsUi.PageState(StateKind.Error, null,
                string.IsNullOrEmpty(why) ? "" : why, "Retry", () => Load(), null));
        }

        // Server is reachable, but the project has not been registered: offer the explicit action.
        private void ShowNotRegistered()
        {
            // Rebuilt entirely from _registering and _registerNote, which is why Register calls it
            // again after each change of state.
            Children.Clear();
            Shown = "unregistered";
            var stack = new StackPanel { MaxWidth = 960, HorizontalAlignment = HorizontalAlignment.Left };
            stack.Children.Add(WsUi.Para("This project is not registered on the GalsaTra server", 16, Tokens.Heading, FontWeight.Bold, 0));
            var cap = WsUi.Para(WsText.NotRegisteredText(_project), ItemGap, Tokens.Muted, FontWeight.Normal, 0);
            cap.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(cap);
            var btn = WsUi.PrimaryButton(_registering ? "Registering on the GalsaTra server..." : "Register on the server", async () => { await Register(); }, false);
            btn.IsEnabled = !_registering;
            btn.HorizontalAlignment = HorizontalAlignment.Left;
            btn.Margin = new Thickness(0, 20, 0, 0);
            stack.Children.Add(btn);
            if (_registerNote.Length > 0)
            {
                var note = WsUi.Para(_registerNote, ItemGap, _registerNoteDanger ? Tokens.Danger : Tokens.Muted, FontWeight.Normal, 0);
                note.Margin = new Thickness(0, 12, 0, 0);
                stack.Children.Add(note);
            }
            Children.Add(stack);
        }

        private async Task Register()
        {
            // A second click during a pending request does nothing.
            if (_registering) return;
            _registering = true;
            _registerNote = "";
            ShowNotRegistered();   // show the pending state
            OpResult r;
            try { r = await _svc.RegisterOnServerAsync(_project); }
            catch (Exception ex) { r = OpResult.Fail(ex.Message); }
            _registering = false;
            // Only a success with no message reloads the tab. A success that carries a message
            // stays on this view and shows the message in the muted color, while a failure shows
            // it in the danger color.
            if (r != null && r.Ok && string.IsNullOrEmpty(r.Message)) { await Load(); return; }
            // A null result leaves the note empty, so no note line is shown.
            _registerNote = r != null ? r.Message : "";
            _registerNoteDanger = r == null || !r.Ok;
            ShowNotRegistered();
        }

        // The brief.
        private void Section(string caption)
        {
            // Every brief section header has a 16-unit gap below it.
            var h = WsUi.SectionHeader(caption);
            h.Margin = new Thickness(0, 0, 0, 16);
            Children.Add(h);
        }

        private void ShowBrief(BriefData b, bool solo)
        {
            Children.Clear();
            TimeZoneInfo z = _svc.Zone;
            // The current time comes from the service's clock and zone, and all relative time
            // lines in the brief are measured against it.
            var nowLocal = WsText.Local(_svc.UtcNow, z);
            var since = WsUi.Para(WsText.SinceLine(b, nowLocal, z), 16, Tokens.Heading, Tokens.MediumWeight, 2);
            since.Margin = new Thickness(0, 0, 0, SectionGapBrief);
            since.Tag = "brief-since";
            Children.Add(since);

            if (b.Attention.Count > 0)
            {
                Section("NEEDS YOUR ATTENTION");
                for (int i = 0; i < b.Attention.Count; i++)
                {
                    var row = AttentionRow(b.Attention[i]);
                    // The last attention row carries the full section gap; the rows before it are
                    // spaced 10 apart.
                    row.Margin = new Thickness(0, 0, 0, i == b.Attention.Count - 1 ? SectionGapBrief : 10);
                    Children.Add(row);
                }
            }

            // Up to date needs no attention items and either the server's flag or an empty change
            // list. For example, 0 attention, UpToDate false and 3 changes gives "brief" with WHAT
            // CHANGED, while 2 attention items gives "brief" even when UpToDate is true.
            bool upToDate = b.Attention.Count == 0 && (b.UpToDate || b.Changes.Count == 0);
            Shown = upToDate ? "uptodate" : "brief";
            if (upToDate)
            {
                var utd = WsUi.Para("You're up to date.", 18, Tokens.Heading, FontWeight.Bold, 1);
                utd.Tag = "brief-uptodate";
                Children.Add(utd);
                var utdNote = WsUi.Para(solo
                        ? "No decisions or blockers need your attention."
                        : "No decisions, blockers or chats need your attention.",
                    16, Tokens.Muted, FontWeight.Normal, 2);
                utdNote.Margin = new Thickness(0, 4, 0, SectionGapBrief);
                Children.Add(utdNote);
            }
            else
            {
                // When attention items exist but there are no changes, neither the up-to-date
                // message nor this section is shown.
                if (b.Changes.Count > 0)
                {
                    Section("WHAT CHANGED");
                    foreach (var ch in b.Changes)
                    {
                        var item = new StackPanel { Margin = new Thickness(0, 0, 0, ItemGap) };
                        item.Tag = "brief-change";
                        string when = WsText.TimeLine(ch.Utc, nowLocal, z);
                        // An empty time line is left out rather than shown as a blank row.
                        if (when.Length > 0)
                        {
                            var whenT = WsUi.Para(when, ItemGap, Tokens.Muted, FontWeight.Normal, 1);
                            whenT.Margin = new Thickness(0, 0, 0, 2);
                            item.Children.Add(whenT);
                        }
                        item.Children.Add(WsUi.Para(WsText.ChangeHeadline(ch), 16, Tokens.Heading, Tokens.MediumWeight, 2));
                        string detail = WsText.ChangeDetail(ch);
                        if (detail.Length > 0)
                        {
                            var detailT = WsUi.Para(detail, ItemGap, Tokens.Muted, FontWeight.Normal, 2);
                            detailT.Margin = new Thickness(0, 2, 0, 0);
                            item.Children.Add(detailT);
                        }
                        Children.Add(item);
                    }
                    // The meta line links to the activity tab with no filter or id.
                    var changesMeta = MetaWithLink(WsText.ChangesMeta(b, nowLocal, z), "View activity", () => Go(BriefTarget.Of("activity")));
                    changesMeta.Margin = new Thickness(0, 2, 0, SectionGapBrief);
                    Children.Add(changesMeta);
                }
            }

            string plans = WsText.PlansLine(b.InProgress, b.Blocked);
            // The section appears when there are focus items or a non-empty plans line. Its
            // planning link is always added, and MetaWithLink drops the text when plans is empty.
            if (b.Focus.Count > 0 || plans.Length > 0)
            {
                Section("CURRENT FOCUS");
                foreach (var f in b.Focus)
                {
                    var item = new StackPanel { Margin = new Thickness(0, 0, 0, ItemGap) };
                    item.Tag = "brief-focus";
                    item.Children.Add(WsUi.Para(f.Title, 16, Tokens.Heading, Tokens.MediumWeight, 2));
                    if (f.Line.Length > 0)
                    {
                        var line = WsUi.Para(f.Line, ItemGap, Tokens.Text, FontWeight.Normal, 2);
                        line.Margin = new Thickness(0, 2, 0, 0);
                        item.Children.Add(line);
                    }
                    Children.Add(item);
                }
                var planningMeta = MetaWithLink(plans, "View planning", () => Go(BriefTarget.Of("planning")));
                planningMeta.Margin = new Thickness(0, 2, 0, 0);
                Children.Add(planningMeta);
            }
        }
        private Control AttentionRow(BriefAttention a)
        {
            var grid = new Grid();
            grid.Tag = "brief-attention";
            // Three columns: an 18-wide marker column, the sentence, and the View link.
            grid.ColumnDefinitions = new ColumnDefinitions("18,Auto,Auto");

            string sentence = WsText.AttentionText(a);
            
            // Only the connection_failed kind, compared without regard to case, gets the danger
            // color; every other kind uses the warning color.
            var marker = new Ellipse { Width = 8, Height = 8, Fill = WsUi.B(string.Equals(a.Kind, "connection_failed", StringComparison.OrdinalIgnoreCase) ? Tokens.Danger : Tokens.Warning),
                VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            grid.Children.Add(marker);

            var text = WsUi.Para(sentence, 16, Tokens.Text, FontWeight.Normal, 2);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var link = new WsLink("View", () => Go(a.Target), false, ItemGap) { Margin = new Thickness(16, 2, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            // The link's accessible name includes the sentence, so screen readers can tell the
            // View links apart.
            WsUi.AutomationName(link, "View: " + sentence);
            Grid.SetColumn(link, 2);
            grid.Children.Add(link);
            WsUi.AutomationName(grid, sentence);
            return grid;
        }

        // Meta text followed by its link on one line.
        private Control MetaWithLink(string text, string link, Action go)
        {
            var wrap = new StackPanel() { Orientation = Orientation.Horizontal, Spacing = 16};
            // Empty text is skipped, leaving just the link; the link itself is always added.
            if (!string.IsNullOrEmpty(text))
            {
                var meta = WsUi.Para(text, ItemGap, Tokens.Muted, FontWeight.Normal, 1);
                meta.VerticalAlignment = VerticalAlignment.Center;
                wrap.Children.Add(meta);
            }
            wrap.Children.Add(new WsLink(link, () => go(), false, ItemGap) { VerticalAlignment = VerticalAlignment.Center });
            return wrap;
        }

        // Navigation: the shell's tab labels and the re-entrancy guard.
        
        internal static string TabLabelOf(string tab) => WorkspaceLinks.TabLabelOf(tab);

        internal void Go(BriefTarget t)
        {
            // Null targets and clicks that arrive while a navigation is in progress are ignored.
            if (t == null || _navigating) return;
            _navigating = true;
            try
            {
                string tabLabel = TabLabelOf(t.Tab);
                // Recorded as the tab label, then ":filter" and "#id" only when non-empty. For
                // example, a target with tab activity, no filter and id 42 is recorded as the
                // label followed by "#42".
                Navigations.Add(tabLabel + (t.Filter.Length > 0 ? ":" + t.Filter : "")
                    + (t.Id.Length > 0 ? "#" + t.Id : ""));
                // LastLink stores whatever route WorkspaceLinks reports as opened, which also
                // takes the hub and the solo flag into account.
                LastLink = WorkspaceLinks.OpenBriefTarget(_hub, _nav, _svc, _project, t, _solo);
            }
            finally
            {
                // The guard is released on a later dispatcher turn, so clicks processed before
                // then are dropped. If posting throws, the guard is released at once so navigation
                // never stays locked.
                try { Dispatcher.UIThread.Post(() => _navigating = false); }
                catch { _navigating = false; }
            }
        }
        /// <summary>
        /// Message from the last registration attempt, shown under the register button; empty hides
        /// it.
        /// </summary>
        private string _registerNote = "";
    }

    ///The shell seam that builds the per-project header.
    internal sealed class ProjectHeader : IProjectHeader
    {
        ///The last summary remembered for each project.
        private readonly Dictionary<string, ProjectSummary> _last
            = new Dictionary<string, ProjectSummary>(StringComparer.OrdinalIgnoreCase);

        ///The last project a header was built for.
        internal string LastProject { get; private set; } = "";

        internal ProjectSummary Last(string project)
        {
            // A null project is looked up as the empty key; the dictionary is locked for every
            // read and write.
            lock (_last) { ProjectSummary s; return _last.TryGetValue(project ?? "", out s) ? s : null; }
        }

        internal void Remember(ProjectSummary s)
        {
            // Only successful summaries are stored, keyed by their site without regard to case,
            // and they replace any earlier entry.
            if (s != null && s.Ok) lock (_last) _last[s.Site ?? ""] = s;
        }

        public Control Build(IServiceHub hub, string project, string activeTabLabel)
        {
            // An empty project leaves LastProject unchanged. Each call returns a new header view
            // that is handed this instance so it can share the remembered summaries.
            if (!string.IsNullOrEmpty(project)) LastProject = project;
            return new ProjectHeaderView(hub, this, project, activeTabLabel);
        }
    }
}

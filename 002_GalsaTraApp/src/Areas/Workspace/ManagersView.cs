/*
 * Shows a project's managers and pending invitations as a StackPanel that rebuilds all its
 * children in Render from the last members answer (_m) plus the invite composer's state. Load and
 * the presence heartbeat both send service answers through Apply. Apply either restyles presence
 * in place through the _parts map when only presence changed, or replaces _m and rebuilds. A
 * forbidden answer hides the embedded view or steps the full page back to the Overview. The
 * composer's fields (_inviting, _email, _inviteMsg, _sending) live outside the controls so they
 * survive every rebuild. SendInvite, Revoke and RevokeInvite call the service and reload on
 * success.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Controls;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Workspace
{
    // The people who can manage this project, with the pending invitations
    // below them. It renders full page or embedded; embedded it collapses to
    // nothing when access is forbidden and raises Hidden for its parent.
    sealed class ManagersView : StackPanel
    {
        // The live-presence heartbeat; it runs only while this page is attached.
        internal const int PresenceRefreshMs = 60000;
        // Avatar presence, as the tests see it through AvatarPresenceOf.
        internal const int AvatarPlain = -1;
        /// <summary>
        /// Offline is 0 and Online is 1; Plain (-1) means the member has no Online value at all.
        /// AvatarPresenceOf uses int.MinValue for an unknown user, so it never collides with these.
        /// </summary>
        internal const int AvatarOffline = 0;
        internal const int AvatarOnline = 1;
        /// <summary>
        /// A 40 tile with corner radius 20 is a circle, and its initials get font size Max(13, 16)
        /// = 16.
        /// </summary>
        internal const double AvatarSize = 40d;
        private readonly IWorkspaceService _svc;
        private readonly string _project;
        private readonly INavigator _nav;
        private readonly bool _embedded;
        private readonly bool _readOnly;
        // The section heading the embedded view shows above the listing.
        internal const string TeamTitle = "Team";

        /// <summary>
        /// Raised only by an embedded view when a forbidden answer is applied; exceptions thrown by
        /// handlers are swallowed.
        /// </summary>
        internal event Action Hidden;

        /// <summary>
        /// Null means still loading. The presence path mutates this object's members in place
        /// rather than replacing it.
        /// </summary>
        private MembersResult _m;
        private bool _inviting;
        /// <summary>
        /// Holds the typed address across rebuilds, because Render recreates EmailBox each time.
        /// </summary>
        private string _email = "";
        private string _inviteMsg = "";
        private Color _inviteMsgColor = Tokens.Muted;
        internal TextBox EmailBox { get; private set; }
        internal Button SendButton { get; private set; }
        /// <summary>
        /// While true, each rebuilt SendButton comes out disabled.
        /// </summary>
        private bool _sending;
        // One entry per live member row, so a presence sweep finds its node.
        private readonly Dictionary<string, MemberParts> _parts = new Dictionary<string, MemberParts>(StringComparer.Ordinal);
        private DispatcherTimer _presenceTimer;
        /// <summary>
        /// Stops a tick from starting while the previous tick's request is still awaited.
        /// </summary>
        private bool _presenceBusy;

        /// <summary>
        /// One of "loading", "error", "forbidden", "empty", "invite" or "list", set by Render.
        /// </summary>
        internal string Shown { get; private set; } = "";
        /// <summary>
        /// The task of the first Load, started in the constructor.
        /// </summary>
        internal Task Ready { get; private set; }
        /// <summary>How often the page restyled its presence in place, not how
        /// often it rebuilt; the Renders counter proves those differ.</summary>
        internal int PresenceUpdates { get; private set; }
        /// <summary>How many times Render ran; the same-but-presence refresh
        /// must not move this.</summary>
        internal int Renders { get; private set; }
        /// <summary>Whether the presence heartbeat is ticking.</summary>
        internal bool PresenceTimerOn => _presenceTimer != null && _presenceTimer.IsEnabled;
        /// <summary>Forbidden answers that returned the full page to the overview.</summary>
        internal int ForbiddenReturns { get; private set; }

        public ManagersView(IWorkspaceService svc, string project)
            : this(svc, project, null)
        {
        }

        /// <param name="nav">The shell navigator, kept so the page can step
        /// back out to the Overview when a refresh proves this manager's role
        /// is gone.</param>
        public ManagersView(IWorkspaceService svc, string project, INavigator nav)
            : this(svc, project, nav, false, false)
        {
        }

        /// <param name="embedded">Inside the Overview page: the listing adds its
        /// own section heading, and a forbidden answer collapses it to nothing
        /// instead of leaving an empty gap.</param>
        /// <param name="readOnly">No invite action, no invite composer and no
        /// per member menu.</param>
        internal ManagersView(IWorkspaceService svc, string project, INavigator nav,
            bool embedded, bool readOnly)
        {
            _svc = svc;
            // A null project becomes "", and an empty project keeps the heartbeat from running or
            // fetching.
            _project = project ?? "";
            _nav = nav;
            _embedded = embedded;
            _readOnly = readOnly;
            Tag = "managers";
            // Load renders the Loading state synchronously before its first await, so the page is
            // never blank while the first request is in flight.
            Ready = Load();
            // The heartbeat starts on attach and stops on detach, so a page that has been
            // navigated away from does not poll.
            AttachedToVisualTree += (s, e) => UpdatePresenceTimer(true);
            DetachedFromVisualTree += (s, e) => UpdatePresenceTimer(false);
        }

        internal async Task Load()
        {
            // Back to the plain Loading state on a Retry.
            if (_m == null || !_m.Ok) { _m = null; Render(); }
            MembersResult r;
            // A thrown exception becomes a failed result that carries its message, so the page
            // shows the error state instead of faulting.
            try { r = await _svc.GetMembersAsync(_project); }
            catch (Exception ex) { r = new MembersResult { Ok = false, Error = ex.Message }; }
            Apply(r ?? new MembersResult { Ok = false, Error = "no answer from GalsaTra." });
        }

        /// <summary>Presence flips on a minute heartbeat even when nothing about
        /// the roster changed; restyling in place must be enough, or the page
        /// blanks every minute it is open to say the same thing.</summary>
        internal void Apply(MembersResult m)
        {
            // The in-place path applies only when both answers are good and differ in nothing but
            // presence.
            if (SameButPresence(_m, m))
            {
                // SameButPresence has already checked equal counts and the same order, so index i
                // names the same member in both answers. Only Online and LastSeenUtc are copied
                // into the kept _m, because the rows were built from that object.
                for (var i = 0; i < m.Members.Count; i++)
                {
                    _m.Members[i].Online = m.Members[i].Online;
                    _m.Members[i].LastSeenUtc = m.Members[i].LastSeenUtc;
                }
                // Renders is left unchanged here; only PresenceUpdates moves.
                RefreshPresence();
                PresenceUpdates++;
                return;
            }
            // Any other difference, including the first answer, replaces _m and rebuilds
            // everything.
            _m = m;
            Render();
            // This runs after Render, so the view is already empty and Shown is "forbidden" before
            // it hides or navigates.
            if (m != null && m.Forbidden)
            {
                if (_embedded) { try { Hidden?.Invoke(); } catch { } return; }
                ReturnToOverview();
            }
        }

        /// <summary>True when two answers differ only in each member's Online
        /// value and LastSeenUtc: identical roster, status, names, roles,
        /// timestamps and invites.</summary>
        internal static bool SameButPresence(MembersResult a, MembersResult b)
        {
            // A null on either side, or the very same object, returns false and forces a full
            // render. As a result, the first answer always renders.
            if (a == null || b == null || ReferenceEquals(a, b)) return false;
            // A failed or forbidden answer on either side is never handled in place.
            if (!a.Ok || !b.Ok || a.Forbidden || b.Forbidden) return false;
            if (a.Members.Count != b.Members.Count || a.Invites.Count != b.Invites.Count) return false;
            for (var i = 0; i < a.Members.Count; i++)
            {
                var x = a.Members[i];
                var y = b.Members[i];
                // Members are compared position by position, so a reordered roster counts as a
                // change and rebuilds.
                if (x.UserId != y.UserId || x.Role != y.Role || x.Status != y.Status
                    || x.Name != y.Name || x.Email != y.Email
                    || x.JoinedUtc != y.JoinedUtc || x.LastActiveUtc != y.LastActiveUtc) return false;
                // A member whose Online value appears or disappears forces a rebuild; only a flip
                // between true and false is restyled. LastSeenUtc is never compared.
                if (x.Online.HasValue != y.Online.HasValue) return false;
            }
            for (var i = 0; i < a.Invites.Count; i++)
            {
                var x = a.Invites[i];
                var y = b.Invites[i];
                if (x.Id != y.Id || x.Email != y.Email || x.Role != y.Role
                    || x.SentUtc != y.SentUtc || x.ExpiresUtc != y.ExpiresUtc || x.InvitedBy != y.InvitedBy) return false;
            }
            return true;
        }

        /// <summary>The presence state an avatar is painted with:
        /// AvatarOnline/Offline/Plain.</summary>
        internal static int AvatarPresence(MemberInfo m)
            => m == null || !m.Online.HasValue ? AvatarPlain : m.Online.Value ? AvatarOnline : AvatarOffline;

        /// <summary>Restyles every live row's badge, text and tooltip in place;
        /// no node is rebuilt.</summary>
        private void RefreshPresence()
        {
            // The guard returns when there is no good answer to read presence from.
            if (_m == null || !_m.Ok) return;
            foreach (var kv in _parts)
            {
                // Each registered row looks up its member by UserId in the updated _m. A row whose
                // user is no longer present is left as it is.
                var m = _m.Members.Find(x => x.UserId == kv.Key);
                if (m != null) ApplyPresence(kv.Value, m);
            }
        }

        private void ApplyPresence(MemberParts p, MemberInfo m)
        {
            var presence = AvatarPresence(m);
            PaintAvatar(p, presence);
            var text = WsText.PresenceText(m, _svc.UtcNow, _svc.Zone);
            // The tooltip, the help text and the right-hand text all show this same string.
            WsUi.Tip(p.Avatar, text);
            // A tooltip is not read out; the help text says it to a screen reader.
            try { AutomationProperties.SetHelpText(p.Avatar, text.Length > 0 ? text : null); } catch { }
            if (p.Right != null)
            {
                p.Right.Text = text;
                // This colour rule matches the one in Row, so a restyled row looks the same as a
                // freshly built one.
                p.Right.Foreground = WsUi.B(text == "Online now" ? Tokens.CodeText : Tokens.Muted);
            }
        }

        internal int AvatarPresenceOf(string userId)
            => !_parts.TryGetValue(userId ?? "", out var p) ? int.MinValue : p.Presence;

        internal string AvatarTipOf(string userId)
            => _parts.TryGetValue(userId ?? "", out var p) ? ToolTip.GetTip(p.Avatar) as string ?? "" : null;

        private void UpdatePresenceTimer(bool attached)
        {
            // The timer is created once and reused across attach cycles. Detaching, or being
            // attached with an empty project, only stops it.
            if (attached && _project.Length > 0)
            {
                if (_presenceTimer == null)
                {
                    _presenceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(PresenceRefreshMs) };
                    _presenceTimer.Tick += (s, e) => PresenceTick();
                }
                if (!_presenceTimer.IsEnabled) _presenceTimer.Start();
            }
            else if (_presenceTimer != null && _presenceTimer.IsEnabled)
            {
                _presenceTimer.Stop();
            }
        }

        /// <summary>Shown and the window open: a window that is up but unfocused
        /// still counts as on screen, and an attached page under a collapsed one
        /// does not.</summary>
        private bool OnScreen()
        {
            // With no top level the page is detached, so it is not on screen.
            var top = TopLevel.GetTopLevel(this);
            if (top == null) return false;
            if (top is Window w && !w.IsVisible) return false;
            // False when this panel or any ancestor is hidden, for example a page collapsed
            // beneath another one.
            return IsEffectivelyVisible;
        }

        internal async Task PresenceTick()
        {
            // A skipped tick leaves the timer running, so the next minute tries again. Ticks are
            // skipped while loading, after an error, while a request is already out, or when the
            // page is off screen.
            if (_project.Length == 0 || _m == null || !_m.Ok || _presenceBusy || !OnScreen()) return;
            _presenceBusy = true;
            MembersResult r = null;
            try { r = await _svc.GetMembersAsync(_project); }
            catch { r = null; }
            // Cleared after the await on every outcome, because exceptions are caught above.
            _presenceBusy = false;
            // An unreadable answer never redraws.
            if (r != null && (r.Ok || r.Forbidden)) Apply(r);
        }

        private void ReturnToOverview()
        {
            // Counted even when there is no navigator to act on.
            ForbiddenReturns++;
            var nav = _nav;
            if (nav == null) return;
            // The navigation is posted, so it runs after the current Apply finishes. It only
            // navigates if the shell still shows this project's Coworking page (project compared
            // ignoring case), so a user who has already moved elsewhere is not pulled back.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (nav.CurrentArea == "Workspace"
                    && nav.CurrentTitle == ProjectPages.Coworking.Label
                    && string.Equals(nav.CurrentParameter as string, _project, StringComparison.OrdinalIgnoreCase))
                    ProjectPages.Open(nav, ProjectPages.Overview, _project);
            });
        }

        internal void OpenInvite()
        {
            if (_readOnly) return; // defensive: the action is not rendered then
            // The old message is cleared, but _email is kept, so an address typed earlier comes
            // back.
            _inviting = true;
            _inviteMsg = "";
            Render();
            // Render has just built a new EmailBox, and focus goes to that new box. The ?. covers
            // the case where no form has ever been built.
            EmailBox?.Focus();
        }

        internal void CancelInvite()
        {
            // Closing the composer keeps _email for the next time it opens.
            _inviting = false;
            _inviteMsg = "";
            Render();
        }

        private void Render()
        {
            // Children and the part map are cleared together, so the map never points at nodes
            // that have been dropped.
            Children.Clear();
            _parts.Clear();
            Renders++;
            // Reset on each render because an embedded forbidden render hid the panel.
            IsVisible = true;

            if (_m != null && _m.Forbidden)
            {
                Shown = "forbidden";
                // The full page stays empty while ReturnToOverview navigates away; the embedded
                // view collapses entirely.
                if (_embedded) { IsVisible = false; return; }
                return;
            }
            // The embedded heading comes before the loading and error branches, so every state
            // shows it except forbidden.
            if (_embedded) Children.Add(WsUi.SectionHeader(TeamTitle, false).M(0, 0, 0, 16));
            if (_m == null)
            {
                Shown = "loading";
                Children.Add(WsUi.InlineLoading("Loading managers..."));
                return;
            }
            if (!_m.Ok)
            {
                Shown = "error";
                Children.Add(WsUi.PageState(StateKind.Error, "Couldn't load managers", _m.Error, "Retry", () => Load()));
                return;
            }

            // Only members whose status is "active" are listed, and owners are counted among them.
            var members = _m.Members.FindAll(x => x.Status == "active");
            // Read only: no invite action and no empty-state invite prompt.
            var invites = _readOnly ? new List<InviteInfo>() : _m.Invites;

            // MemberRow uses this count to keep the actions menu off the sole owner.
            var owners = members.FindAll(x => x.Role == "OWNER").Count;
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            header.Margin = new Thickness(0, 0, 0, 36);
            var line = WsUi.Para("Everyone who can manage this project.", 14, Tokens.Muted);
            line.VerticalAlignment = VerticalAlignment.Center;
            line.MinHeight = 0;
            header.MinHeight = 40;
            header.Children.Add(line);
            // The header button appears only when there is someone besides the owners or a pending
            // invite, and the composer is closed. With one owner and no invites the header has no
            // button, and the empty state supplies its own.
            if (!(members.FindAll(x => x.Role != "OWNER").Count == 0 && invites.Count == 0) && !_inviting)
            {
                if (!_readOnly)
                {
                    // A read only member sees the roster but has no invite
                    // action to give away.
                    var invite = WsUi.PrimaryButton("Invite manager", OpenInvite);
                    Grid.SetColumn(invite, 1);
                    header.Children.Add(invite);
                }
            }
            Children.Add(header);

            if (_inviting) InviteForm();

            // A read-only viewer never gets the empty state and sees the owner rows instead. While
            // the composer is open, the rows are listed below it.
            if (!_readOnly && members.FindAll(x => x.Role != "OWNER").Count == 0 && invites.Count == 0 && !_inviting)
            {
                Shown = "empty";
                Empty();
                return;
            }
            Shown = _inviting ? "invite" : "list";
            for (var i = 0; i < members.Count; i++)
            {
                if (i > 0) Children.Add(Divider());
                Children.Add(MemberRow(members[i], owners));
            }
            if (invites.Count > 0)
            {
                // Pending invitations get their own section heading, spaced 48 below the member
                // rows.
                Children.Add(WsUi.SectionHeader(WsText.PendingTitle(invites.Count), true).M(0, 48, 0, 0));
                for (var i = 0; i < invites.Count; i++)
                {
                    if (i > 0) Children.Add(Divider());
                    Children.Add(InviteRow(invites[i]));
                }
            }
        }

        private static Control Divider()
        {
            // A 1-high border drawn in BorderLight serves as the separator between rows.
            var d = new Border { Height = 1 };
            d.Background = WsUi.B(Tokens.BorderLight);
            return d;
        }

        private void Empty()
        {
            Children.Add(WsUi.Para("Only you have access", 18, Tokens.Heading, FontWeight.Bold));
            var line = WsUi.Para(WsText.ManagersEmptyText(_project), 14, Tokens.Muted);
            line.Margin = new Thickness(0, 8, 0, 20);
            line.MaxWidth = 560;
            line.HorizontalAlignment = HorizontalAlignment.Left;
            Children.Add(line);
            var invite = WsUi.PrimaryButton("Invite manager", OpenInvite);
            invite.HorizontalAlignment = HorizontalAlignment.Left;
            Children.Add(invite);
        }

        // ---- The member's avatar tile, tinted by presence.

        internal static string Initials(string name)
        {
            var parts = (name ?? "").Split(new[] { ' ', '.', '@', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "?";
            var i = parts[0].Substring(0, 1);
            if (parts.Length > 1 && (name ?? "").IndexOf('@') < 0) i += parts[1].Substring(0, 1);
            return i.ToUpperInvariant();
        }

        internal static Color AvatarFill(int presence)
            => presence != AvatarOffline ? Tokens.PalePrimary : Tokens.MutedBg;

        internal static Color AvatarInk(int presence)
            => presence != AvatarOffline ? Tokens.Primary : Tokens.Muted;

        /// <summary>
        /// The ring tells the three apart: Online gets Primary at width 2, Offline gets Border at
        /// width 1, and Plain gets BorderXLight at width 1.
        /// </summary>
        internal static Color AvatarRing(int presence)
            => presence == AvatarOnline ? Tokens.Primary
             : presence == AvatarOffline ? Tokens.Border
             : Tokens.BorderXLight;

        internal static double AvatarRingWidth(int presence)
            => presence == AvatarOnline ? 2 : 1;

        private static Border Avatar(string name, int presence)
        {
            const double s = AvatarSize;
            var b = new Border { Width = s, Height = s, CornerRadius = new CornerRadius(s / 2),
                VerticalAlignment = VerticalAlignment.Top, Tag = "avatar" };
            var frame = b;
            var tx = new TextBlock { Text = Initials(name),
                FontSize = Math.Max(13, s * 0.4), FontWeight = Tokens.MediumWeight,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            b.Child = tx;
            // Painted through the same routine the heartbeat uses, so a freshly built avatar
            // matches a restyled one.
            PaintAvatar(frame, presence);
            return b;
        }

        /// <summary>Repaints a member avatar in place: fill, ring and the glyph's
        /// ink, from one presence state. The row's build-time call and the
        /// heartbeat's restyle pass share it, so the renderings cannot drift.</summary>
        private static void PaintAvatar(Border b, int presence)
        {
            if (b == null) return;
            b.Background = WsUi.B(AvatarFill(presence));
            b.BorderBrush = WsUi.B(AvatarRing(presence));
            b.BorderThickness = new Thickness(AvatarRingWidth(presence));
            // The ink goes on the initials glyph, which Avatar always sets as the child.
            if (b.Child is TextBlock tx) tx.Foreground = WsUi.B(AvatarInk(presence));
        }

        private static void PaintAvatar(MemberParts p, int presence)
        {
            // Recording the painted state is what AvatarPresenceOf reports back.
            p.Presence = presence;
            PaintAvatar(p.Avatar, presence);
        }

        private static Control RoleTag(string role)
        {
            var tag = new Border { CornerRadius = new CornerRadius(20), Background = WsUi.B(Tokens.MutedBg), Padding = new Thickness(8, 1) };
            tag.VerticalAlignment = VerticalAlignment.Center;
            tag.Margin = new Thickness(8, 0, 0, 0);
            tag.Child = new TextBlock { Text = WsText.RoleLabel(role), FontSize = 13,
                FontWeight = role == "OWNER" ? Tokens.MediumWeight : FontWeight.Normal, Foreground = WsUi.B(Tokens.Lead) };
            return tag;
        }

        private Control Row(Control avatar, string title, string role, string meta, string right, Control action, out TextBlock rightText)
        {
            // Four columns: avatar, name with role and meta, presence text, and an optional
            // action. The Tag carries the row's title.
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), Margin = new Thickness(0, 12), Tag = "member:" + title };
            g.Children.Add(avatar);
            var who = new StackPanel { Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            var name = new StackPanel { Orientation = Orientation.Horizontal };
            name.Children.Add(WsUi.Line(title, 14, Tokens.Heading, Tokens.MediumWeight));
            if (!string.IsNullOrEmpty(role)) name.Children.Add(RoleTag(role));
            who.Children.Add(name);
            if (!string.IsNullOrEmpty(meta))
            {
                var m = WsUi.Para(meta, 13, Tokens.Muted, maxLines: 2);
                m.Margin = new Thickness(0, 2, 0, 0);
                who.Children.Add(m);
            }
            Grid.SetColumn(who, 1);
            g.Children.Add(who);
            // The right-hand text goes out through rightText, so MemberParts can restyle it later
            // without rebuilding the row.
            var tail = WsUi.Line(right ?? "", 13, right == "Online now" ? Tokens.CodeText : Tokens.Muted);
            tail.VerticalAlignment = VerticalAlignment.Center;
            tail.Tag = "presence";
            Grid.SetColumn(tail, 2);
            g.Children.Add(tail);
            rightText = tail;
            if (action != null)
            {
                action.VerticalAlignment = VerticalAlignment.Center;
                action.Margin = new Thickness(12, 0, 0, 0);
                Grid.SetColumn(action, 3);
                g.Children.Add(action);
            }
            return g;
        }

        // ---- A member row. The read-only view and the sole owner get no
        // actions menu.

        private Control MemberRow(MemberInfo m, int owners)
        {
            var now = _svc.UtcNow;
            var zone = _svc.Zone;
            // A blank name falls back to the email. The meta then leaves the email out, so it is
            // not shown twice.
            var name = m.Name.Trim().Length > 0 ? m.Name : m.Email;
            var meta = (m.Name.Trim().Length > 0 && m.Email.Length > 0 ? m.Email + " · " : "") + WsText.ActivityText(m.LastActiveUtc, now, zone);
            Control menu = null;
            // No menu is built in read-only mode, or for an OWNER while there is at most one
            // owner, so the last owner cannot be revoked from this page.
            if (!_readOnly && !(m.Role == "OWNER" && owners <= 1))
                menu = RowMenu("Actions for " + name, "Revoke access", async () =>
                {
                    // Revoke runs only when the confirmation returns true.
                    if (await ConfirmRevoke(m, name)) await Revoke(m);
                });
            var parts = new MemberParts { Avatar = Avatar(name, AvatarPresence(m)) };
            TextBlock right;
            var r = Row(parts.Avatar, name, m.Role, meta, WsText.PresenceText(m, now, zone), menu, out right);
            parts.Right = right;
            // A later row with the same UserId overwrites the earlier entry, so only that later
            // row gets restyled.
            if (!string.IsNullOrEmpty(m.UserId)) _parts[m.UserId] = parts;
            // This sets the avatar's tooltip, help text and recorded Presence, which Avatar alone
            // does not.
            ApplyPresence(parts, m);
            // A JoinedUtc of DateTime.MinValue means the join date is unknown, so that row gets no
            // tooltip.
            var since = m.JoinedUtc > DateTime.MinValue ? "Has access since " + WsText.ShortDate(m.JoinedUtc, now, zone) : "";
            if (since.Length > 0) WsUi.Tip(r, since);
            return r;
        }

        private Control InviteRow(InviteInfo iv)
        {
            var revoke = new WsLink("Revoke invite", async () =>
            {
                if (await ConfirmRevokeInvite(iv)) await RevokeInvite(iv);
            });
            WsUi.AutomationName(revoke, "Revoke the invitation sent to " + iv.Email);
            // Invitation avatars are always painted Offline and never registered in _parts, so the
            // heartbeat never touches them.
            var avatar = Avatar(iv.Email, AvatarOffline);
            WsUi.Tip(avatar, "Invitation pending");
            try { AutomationProperties.SetHelpText(avatar, "Invitation pending"); } catch { }
            TextBlock right;
            var r = Row(avatar, iv.Email, iv.Role, WsText.InviteMeta(iv, _svc.UtcNow, _svc.Zone),
                "Invitation pending", revoke, out right);
            if (iv.InvitedBy.Length > 0)
                WsUi.Tip(r, "Invited by " + iv.InvitedBy);
            return r;
        }

        /// <summary>A ghost three-dot button that opens a one-item context menu
        /// below it, on a click or on Enter or Space, since the button is a
        /// focus stop.</summary>
        private static Control RowMenu(string name, string action, Action onAction)
        {
            // The border is focusable, so keyboard users can reach the menu and open it with Enter
            // or Space.
            var cell = new Border { Width = 32, Height = 28, Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand), Focusable = true, Tag = "row-menu" };
            var ic = WsUi.AreaIcon("menu", Tokens.Muted, 20);
            ic.HorizontalAlignment = HorizontalAlignment.Center;
            ic.VerticalAlignment = VerticalAlignment.Center;
            cell.Child = ic;
            WsUi.AutomationName(cell, name);
            cell.PointerEntered += (s, e) => WsUi.Recolor(ic, Tokens.Primary);
            cell.PointerExited += (s, e) => WsUi.Recolor(ic, Tokens.Muted);
            Action open = () =>
            {
                // The menu and its single item are built anew on every open.
                var mf = new MenuItem { Header = action };
                mf.Click += (s, e) => onAction();
                var cm = new ContextMenu { ItemsSource = new List<MenuItem> { mf } };
                cm.Placement = PlacementMode.BottomEdgeAlignedRight;
                cm.Open(cell);
            };
            cell.PointerReleased += (s, e) => open();
            cell.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter || e.Key == Key.Space) { e.Handled = true; open(); }
            };
            return cell;
        }

        private Task<bool> ConfirmRevoke(MemberInfo m, string label)
        {
            // An empty label falls back to the member's email in the dialog text.
            var who = string.IsNullOrEmpty(label) ? m.Email : label;
            return StyledDialog.Confirm(this, "Revoke access",
                "Revoke " + who + "'s access to \"" + _project + "\"? They lose access immediately and are notified by email. You can invite them again later.",
                "Revoke access", "Cancel", true);
        }

        private Task<bool> ConfirmRevokeInvite(InviteInfo iv)
            => StyledDialog.Confirm(this, "Revoke invite",
                "Revoke the invitation sent to " + iv.Email + "? The link in their email stops working. You can invite them again later.",
                "Revoke invite", "Keep it", true);

        internal async Task Revoke(MemberInfo m)
        {
            try
            {
                var r = await _svc.RevokeAccessAsync(_project, m.UserId);
                // On success the page reloads while keeping the list on screen. On failure a danger
                // toast shows the service message, or an empty one when no answer came back.
                if (r != null && r.Ok) await Load(); else Toast.Show(this, r != null ? r.Message : "", Tone.Danger);
            }
            catch (Exception ex) { Toast.Show(this, ex.Message, Tone.Danger); }
        }

        internal async Task RevokeInvite(InviteInfo iv)
        {
            try
            {
                var r = await _svc.RevokeInviteAsync(_project, iv.Id);
                // Follows the same reload-or-toast rule as Revoke.
                if (r != null && r.Ok) await Load(); else Toast.Show(this, r != null ? r.Message : "", Tone.Danger);
            }
            catch (Exception ex) { Toast.Show(this, ex.Message, Tone.Danger); }
        }

        private void InviteForm()
        {
            Children.Add(WsUi.SectionHeader("Invite a manager", false).M(0, 0, 0, 16));
            var detail = WsUi.Para("They need a GalsaTra account. A manager can do everything technical on the project, from agents to connections, deploys and settings, but cannot invite or remove managers. The invitation expires after 7 days.",
                14, Tokens.Muted);
            detail.MaxWidth = 680;
            detail.HorizontalAlignment = HorizontalAlignment.Left;
            detail.Margin = new Thickness(0, 0, 0, 15);
            Children.Add(detail);
            Children.Add(new TextBlock { Text = "Email", FontSize = 14, FontWeight = Tokens.MediumWeight, Foreground = WsUi.B(Tokens.Heading), Margin = new Thickness(0, 0, 0, 5) });
            // Text = _email restores what the user typed before the rebuild.
            EmailBox = new TextBox { Classes = { "sn" }, PlaceholderText = "name@example.com", Text = _email, MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Stretch };
            // Keeps _email current on every keystroke, so the next rebuild carries the text over.
            EmailBox.TextChanged += (s, e) => _email = EmailBox.Text ?? "";
            EmailBox.KeyDown += async (s, e) =>
            {
                if (e.Key == Key.Enter) { e.Handled = true; await SendInvite(); }
            };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 15, 0, 0) };
            SendButton = WsUi.PrimaryButton("Send invitation", async () => await SendInvite());
            // Rendered after _sending is set, so the button stays disabled while a send is in
            // flight.
            SendButton.IsEnabled = !_sending;
            actions.Children.Add(SendButton);
            actions.Children.Add(WsUi.DefaultButton("Cancel", CancelInvite));
            var form = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left, Width = 420 };
            form.Children.Add(EmailBox);
            Children.Add(form);
            Children.Add(actions);
            // The note always exists with MinHeight 20, so showing a message does not shift the
            // layout.
            var note = WsUi.Para(_inviteMsg, 13, _inviteMsgColor, maxLines: 0);
            note.MinHeight = 20;
            note.Margin = new Thickness(0, 10, 0, 48);
            note.Tag = "invite-status";
            Children.Add(note);
        }

        internal string InviteStatus => _inviteMsg;

        internal async Task SendInvite()
        {
            // Reads the box directly so the text sent is exactly what is on screen.
            if (EmailBox != null) _email = EmailBox.Text ?? "";
            var email = (_email ?? "").Trim();
            // An address that fails WsText.IsEmail is never sent; the form rerenders with a danger
            // message.
            if (!WsText.IsEmail(email))
            {
                _inviteMsg = "Enter the email address of the manager to invite.";
                _inviteMsgColor = Tokens.Danger;
                Render();
                return;
            }
            _sending = true;
            _inviteMsg = "Sending the invitation to " + email + "...";
            _inviteMsgColor = Tokens.Muted;
            // Renders before the await, so the disabled button and the progress message are
            // visible during the request.
            Render();
            OpResult r;
            try { r = await _svc.InviteManagerAsync(_project, email); }
            catch (Exception ex) { r = OpResult.Fail(ex.Message); }
            _sending = false;
            // On success the composer closes and the address is cleared, then the page reloads
            // with the list kept on screen.
            if (r != null && r.Ok)
            {
                _inviting = false;
                _inviteMsg = "";
                _email = "";
                await Load();
                return;
            }
            // For example, a message "quota" gives "The invitation was not sent: quota", while a
            // null or empty message gives the fixed fallback.
            _inviteMsg = "The invitation was not sent: " + ((r?.Message ?? "").Length > 0 ? r.Message : "no answer from GalsaTra.");
            _inviteMsgColor = Tokens.Danger;
            Render();
        }

        /// <summary>
        /// Presence starts as Plain until the first paint records the real state.
        /// </summary>
        private sealed class MemberParts { public Border Avatar; public TextBlock Right; public int Presence = AvatarPlain; }
    }
}

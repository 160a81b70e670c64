/*
 * Light dismiss and focus handling for drawer panels, with one instance per panel. When the host
 * window is first joined, tunnel handlers are added to it, and class handlers are added for popups
 * and menus; these stamp every press, key and menu opening from one shared sequence counter. A
 * press outside an open panel arms that instance. The release posts a deferred settle, which
 * closes the drawer only if the same drawer (same serial and key) is still open and no menu has
 * opened since the press. The host calls Opening when a drawer opens, which picks the latest
 * recent press or key as the opener, and Close when it closes, which can hand keyboard focus back
 * to that opener.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalsaTra.App.Controls;
using CV = Avalonia.VisualTree.VisualExtensions;

namespace GalsaTra.App.Shell;

/// <summary>
/// Light dismiss for the drawer panels. A press outside an open panel arms
/// the dismiss. Once the press is released, the drawer closes if it is still
/// the same drawer that was open when the press came. Presses in popups,
/// menus and other overlay layers are left to those layers. A press on the
/// control that opened the drawer is left to that control.
///
/// Escape with nothing focused goes to the most recently opened drawer's
/// escape handler.
///
/// One instance per panel. It joins the live list while the panel is
/// attached to a visual tree and leaves it when the panel is detached.
/// </summary>
public sealed class LightDismiss {
    /// <summary>How long a recorded press or key can still be taken as the
    /// opener of a drawer.</summary>
    public const int OpenerMs = 2000;

    /// <summary>How long after the window re-activated a press is treated as
    /// the click that activated it, and arms nothing.</summary>
    public const int ActivationMs = 1000;
    /// <summary>
    /// The panel whose subtree counts as inside. The instance's list membership follows this
    /// panel's attach and detach events.
    /// </summary>
    private readonly Control _panel;
    /// <summary>
    /// Queried at arm time and again at settle time; when no delegate is passed, it defaults to the
    /// panel's visibility.
    /// </summary>
    private readonly Func<bool> _isOpen;
    /// <summary>
    /// Identifies which drawer content is showing. A press and its settle must see the same string,
    /// and null reads as empty.
    /// </summary>
    private readonly Func<string> _key;
    private readonly Action _closeOutside;
    private readonly Func<bool> _escape;

    /// <summary>
    /// The constructor joins at once if the panel is already attached. Otherwise the first
    /// AttachedToVisualTree joins it.
    /// </summary>
    public LightDismiss(Control panel, Func<bool> isOpen,
        Func<string> key, Action closeOutside, Func<bool> escape = null) {
        _panel = panel ?? throw new ArgumentNullException(nameof(panel));
        _isOpen = isOpen ?? (() => panel.IsVisible);
        _key = key ?? (() => "");
        _closeOutside = closeOutside;
        _escape = escape;
        panel.AttachedToVisualTree += (_, _) => Join();
        panel.DetachedFromVisualTree += (_, _) => Leave();
        if (panel.IsAttachedToVisualTree())
            Join();
    }
    /// <summary>Whether a press outside the panel arms the dismiss.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>A press over a control this test accepts (or one of its
    /// ancestors) does not arm the dismiss.</summary>
    public Func<Control, bool> CopyTarget { get; set; }

    /// <summary>How the drawer last closed.</summary>
    public DrawerCloseReason LastCloseReason { get; private set; }

    /// <summary>
    /// The pending light dismiss. Nothing is closed until the release of the
    /// press that armed it is settled.
    /// </summary>
    public bool Pending => _pending;
    /// <summary>The control the drawer last opened from: looked up live, kept
    /// only while its window is the drawer's window.</summary>
    public Control OpenerControl => ResolveOpener();
    /// <summary>
    /// _live mirrors membership in s_live. _pending and _pendingUp track an armed press and whether
    /// its release has come. _serial counts fresh openings, and the _pending fields snapshot the
    /// drawer state at arm time.
    /// </summary>
    private bool _live;
    private bool _pending;
    private bool _pendingUp;
    private int _serial;
    private int _pendingSerial;
    private int _pendingSeq;
    private int _order;
    private Opener _opener;
    private string _pendingKey = "";

    /// <summary>True while joined to its visual tree.</summary>
    public bool Joined => _live;

    /// <summary>
    /// A drawer is opening. A fresh open starts a new serial. Unless the
    /// same drawer was already open, the latest press or key is taken as
    /// its opener.
    /// </summary>
    public void Opening(bool wasOpen, bool sameKey) {
        // Joins here too, so a drawer opened before its attach event has fired still gets its
        // window hooked.
        Join();
        // Gives each opening a rising order number, which LostFocusEscape uses to find the most
        // recently opened drawer.
        _order = s_order = s_order + 1;
        // When input inside a popup came after the press that armed this dismiss, that armed press
        // is dropped, so its release cannot close the drawer that is opening now.
        if (_pending && s_popupInput > _pendingSeq)
            _pending = false;
        // A settle compares this serial with the one recorded at arm time. Example: armed at
        // serial 3, then the drawer closes and reopens before the settle, making it 4, so the
        // settle closes nothing.
        if (!wasOpen)
            _serial++;
        // Reopening with the same key keeps the opener that is already held.
        if (!(wasOpen && sameKey))
            TakeOpener();
    }

    /// <summary>The state, the host's hide, then the host's teardown and the
    /// return of focus, the last two only when the drawer was actually open.</summary>
    public void Close(DrawerCloseReason reason, bool wasOpen,
        Action hide, Action closed) {
        // Read before hide runs, because hiding the panel can move focus out of it.
        bool hadFocus = wasOpen && _panel.IsKeyboardFocusWithin;
        // Any armed dismiss is dropped here, so a later settle cannot close the drawer a second
        // time.
        _pending = false;
        if (wasOpen)
            LastCloseReason = reason;
        if (hide != null)
            hide();
        // A close for a drawer that was not open still runs hide, but skips teardown and the
        // return of focus.
        if (!wasOpen)
            return;
        // Focus as it stands right after hide. ReturnFocus gives focus back only if nothing has
        // moved it since this point, including the closed callback.
        var afterHide = FocusedIn(_panel);
        if (closed != null)
            closed();
        // A close by gesture never returns focus to the opener.
        if (reason == DrawerCloseReason.Gesture)
            return;
        ReturnFocus(hadFocus, afterHide, reason);
    }

    /// <summary>
    /// The number of dismisses currently joined to a visual tree.
    /// </summary>
    public static int LiveCount => s_live.Count;

    // The panels with a dismiss attached, in joining order.
    static readonly List<LightDismiss> s_live = new();
    // Keyed on the top-level window: its handlers are added once.
    static readonly ConditionalWeakTable<TopLevel, Hook> s_hooks = new();

    /// <summary>
    /// One per hooked window, held in s_hooks; the handlers added to that window close over it.
    /// </summary>
    sealed class Hook {
        // The window has lost activation since the handlers were set, so the
        // next activation is a returning one.
        public bool Left;
    }
    // A press zone over a control: the test decides whether a press at a
    // point opens a drawer.
    static readonly ConditionalWeakTable<Control,
        Func<Control, Point, bool>> s_zones = new();
    /// <summary>
    /// s_down is the latest press outside popups and s_keyed the latest key-down; TakeOpener picks
    /// one of them as a drawer's opener.
    /// </summary>
    static Opener s_down, s_keyed;

    // Every open menu, with the sequence number at which it opened.
    static readonly List<KeyValuePair<WeakReference<MenuBase>, int>> s_menus = new();

    /// <summary>
    /// s_seq is a single counter shared by presses, keys and menu openings, so stamps can be
    /// compared across kinds. Example: a press stamped 7 and then a key stamped 8 make the key the
    /// newer opener.
    /// </summary>
    static int s_seq, s_downSeq, s_keySeq;
    // When the window last re-activated.
    static int s_activationTick;
    static int s_order;          // forward order of drawer openings

    // Set when the window re-activated; cleared by the next input.
    static bool s_activation;
    // Sequence number of the last press or key inside a popup.
    static int s_popupInput;


    /// <summary>
    /// The class handlers run once for the type and serve every instance. The final true argument
    /// makes them receive events that were already handled.
    /// </summary>
    static LightDismiss() {
        // If registration fails, the exception is swallowed, so type initialization still succeeds
        // and only the menu tracking is lost.
        try {
            MenuBase.OpenedEvent.AddClassHandler(typeof(MenuBase),
                (s, _) => MenuOpened(s as MenuBase),
                RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            MenuBase.ClosedEvent.AddClassHandler(typeof(MenuBase),
                (s, _) => MenuClosed(s as MenuBase),
                RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        } catch { }
        // Presses and keys inside any popup are recorded as popup input.
        foreach (var root in new[] { typeof(PopupRoot), typeof(OverlayPopupHost) }) {
            // Tunnel routing records popup input before the controls inside the popup handle it.
            try {
                InputElement.PointerPressedEvent.AddClassHandler(root,
                    (_, _) => PopupPress(),
                    RoutingStrategies.Tunnel, true);
                InputElement.KeyDownEvent.AddClassHandler(root,
                    (_, _) => PopupKey(true), RoutingStrategies.Tunnel, true);
                InputElement.KeyUpEvent.AddClassHandler(root,
                    (_, _) => PopupKey(false), RoutingStrategies.Tunnel, true);
            } catch { }
        }
    }

    // A press inside a popup: it is no opener, and it is numbered as
    // popup input.
    static void PopupPress() {
        s_activation = false;
        s_down = null;
        // The press is stamped as the newest press with no opener, and the same number marks it as
        // popup input, which Opening compares against _pendingSeq.
        s_downSeq = ++s_seq;
        s_popupInput = s_seq;
    }
    // A key inside a popup: on key down it is no opener, and it is numbered
    // as popup input.
    static void PopupKey(bool down) {
        s_activation = false;
        // A key up only clears the activation flag.
        if (down) { s_keyed = null; s_keySeq = ++s_seq; s_popupInput = s_seq; }
    }

    static void MenuOpened(MenuBase m) {
        if (m == null) return;
        // Any earlier entry for this menu is removed first, so the menu appears once, stamped with
        // its latest opening.
        MenuClosedCore(m);
        s_menus.Add(new(new WeakReference<MenuBase>(m), ++s_seq));
    }

    static void MenuClosed(MenuBase m) {
        // Read before the entry is removed, since removing it loses the stamp. Example: a dismiss
        // armed at 10 with the menu opened at 12 gives WaitsFor(12) true, and a settle is posted.
        int opened = OpenedAt(m);
        MenuClosedCore(m);
        // Only when a dismiss armed before the menu opened is still waiting.
        // Deferred twice, so the release that closed the menu is handled
        // first.
        if (opened >= 0 && s_live.Exists(d => d.WaitsFor(opened)))
            Dispatcher.UIThread.Post(
                () => Dispatcher.UIThread.Post(() => SettleMenu(opened),
                    DispatcherPriority.Background),
                DispatcherPriority.Background);
    }

    /// <summary>
    /// Returns -1 for a menu that is not tracked; MenuClosed then does nothing more.
    /// </summary>
    static int OpenedAt(MenuBase m) {
        foreach (var (r, q) in s_menus)
            if (r.TryGetTarget(out var x) && ReferenceEquals(x, m)) return q;
        return -1;
    }

    // Armed before the menu opened and still pending.
    bool WaitsFor(int opened) => _pending && _pendingSeq < opened;

    static void SettleMenu(int opened) {
        // Iterates over a copy, so the list can change while drawers close.
        foreach (var r in s_live.ToArray())
            if (r.WaitsFor(opened))
                try { r.SettleOne(); } catch { }
    }

    static void MenuClosedCore(MenuBase m) {
        // Also prunes entries whose menu has been collected.
        s_menus.RemoveAll(x =>
            !x.Key.TryGetTarget(out var a) || ReferenceEquals(a, m));
    }

    /// <summary>
    /// SettleOne uses this to keep a dismiss pending. Because the dismiss stays pending, the later
    /// MenuClosed can still settle it.
    /// </summary>
    static bool MenuOpenSince(int seq) {
        foreach (var (r, q) in s_menus.ToArray())
            if (r.TryGetTarget(out var m) && m.IsOpen && q > seq) return true;
        return false;
    }

    // One control's drawer zone: null clears it.
    public static void SetOpener(Control control,
        Func<Control, Point, bool> opensAt) {
        if (control == null) return;
        // Removes before adding, because ConditionalWeakTable.Add throws on a key that is already
        // present.
        s_zones.Remove(control);
        if (opensAt != null) s_zones.Add(control, opensAt);
    }

    /// <summary>
    /// Does nothing until the panel is attached. Join can run from the constructor, the attach
    /// event and Opening, so the Contains check prevents duplicate entries.
    /// </summary>
    void Join() {
        if (!_panel.IsAttachedToVisualTree())
            return;
        if (!_live) {
            _live = true;
            if (!s_live.Contains(this))
                s_live.Add(this);
        }
        Hooked(TopLevel.GetTopLevel(_panel));
    }

    void Leave() {
        _live = false;
        // Clearing the pending state means a settle that was already posted will skip this
        // instance.
        _pending = false;
        s_live.Remove(this);
    }

    /// <summary>
    /// Requires the instance to be live and its panel to be in the given window.
    /// </summary>
    bool On(TopLevel top) =>
        _live && top != null && ReferenceEquals(TopLevel.GetTopLevel(_panel), top);

    // The window's press, release and key handlers, added once per window.
    static void Hooked(TopLevel top) {
        if (top == null)
            return;
        // Handlers are added once per window. Keys are held weakly, so a closed window can be
        // collected.
        if (s_hooks.TryGetValue(top, out var h))
            return;
        h = new Hook();
        s_hooks.Add(top, h);
        // Tunnel routing with handledEventsToo set lets the window see every press before its
        // children do, even when a child marks the press handled.
        top.AddHandler(InputElement.PointerPressedEvent,
            (_, e) => Pressed(top, e), RoutingStrategies.Tunnel, true);
        top.AddHandler(InputElement.PointerReleasedEvent,
            (_, _) => Released(top), RoutingStrategies.Tunnel, true);
        top.AddHandler(InputElement.KeyDownEvent,
            (_, e) => {
                // The key is recorded first, then offered as an Escape, so a key-down is always
                // stamped.
                Keyed(top, true);
                LostFocusEscape(top, e);
            }, RoutingStrategies.Tunnel, true);
        top.AddHandler(InputElement.KeyUpEvent,
            (_, _) => Keyed(top, false), RoutingStrategies.Tunnel, true);
        // Only WindowBase exposes activation events; other top levels never get re-activation or
        // Disarm.
        if (top is WindowBase w) {
            w.Deactivated += (_, _) => {
                h.Left = true;
                Disarm(top);
            };
            w.Activated += (_, _) => {
                // The first activation after hooking, with Left still false, is not treated as a
                // re-activation.
                if (h.Left)
                    NoteActivated();
                h.Left = false;
            };
        }
    }

    /// <summary>The window re-activated: the next press within
    /// <see cref="ActivationMs"/> arms nothing.</summary>
    public static void NoteActivated() {
        // Example: re-activated at tick 5000, a press at 5600 is 600 ms after and arms nothing,
        // while a press at 6200 arms normally. The flag is cleared by the first input either way.
        s_activation = true;
        s_activationTick = Environment.TickCount;
    }

    // Losing activation drops every pending dismiss whose release hasn't
    // come yet.
    static void Disarm(TopLevel top) {
        // A dismiss whose release has already come stays pending until its posted settle runs.
        foreach (var d in s_live)
            if (d.On(top) && !d._pendingUp)
                d._pending = false;
    }

    // The pressed control, the window and identity (kind, tag, automation
    // name) of the press, so a later opening can tell whether it came from
    // this press even after the control was rebuilt.
    sealed class Opener {
        /// <summary>
        /// This identity is captured at press time, so it can still match a rebuilt control after
        /// the original has been detached.
        /// </summary>
        public readonly Type Kind;
        public readonly string Tag, Name;
        public readonly int Tick;
        public readonly LightDismiss Inside; // the dismiss whose panel holds the control
        // The window that pressed, held weakly.
        public readonly WeakReference<TopLevel> Top;
        // Weakly, so a remembered press never pins a rebuilt tree.
        readonly WeakReference<Control> _ctl;
        public Opener(Control c) {
            _ctl = new(c);
            Kind = c.GetType();
            Tag = c.Tag as string;
            Name = AutomationProperties.GetName(c);
            Tick = Environment.TickCount;
            Top = new(TopLevel.GetTopLevel(c));
            // The first live dismiss whose panel is the pressed control or one of its ancestors.
            // TakeOpener uses this to ignore presses made inside the panel that is opening.
            foreach (var d in s_live)
                if (ReferenceEquals(d._panel, c) || CV.IsVisualAncestorOf(d._panel, c)) {
                    Inside = d;
                    break;
                }
        }
        public Control Control =>
            _ctl.TryGetTarget(out var c) ? c : null;
        bool HasIdentity => !string.IsNullOrEmpty(Tag) ||
            !string.IsNullOrEmpty(Name);
        // The same live object is enough. A still-attached opener matches
        // nothing else. A detached one matches a control of the same kind
        // with the same tag, or with the same automation name when untagged.
        public bool Same(Control x) {
            if (x == null) return false;
            var c = Control;
            if (ReferenceEquals(x, c)) return true;
            // A different control never matches while the original is still attached.
            if (c != null && c.IsAttachedToVisualTree()) return false;
            // When the original is detached, a match needs a tag or a name, the same runtime type,
            // and equal tags, where two null tags count as equal.
            if (!HasIdentity || x.GetType() != Kind ||
                !string.Equals(x.Tag as string, Tag, StringComparison.Ordinal))
                return false;
            // When the controls are tagged, equal tags are enough. When they are untagged, the
            // automation names must also be equal under ordinal comparison.
            return !string.IsNullOrEmpty(Tag) || string.Equals(
                AutomationProperties.GetName(x), Name, StringComparison.Ordinal);
        }
    }

    // The control a press counts for: for a hand-cursor control, the
    // outermost of the unbroken chain of hand-cursor ancestors; otherwise
    // the nearest focusable, enabled ancestor.
    static Control RowOf(Control c) {
        // Climbs while each visual parent that is a control shows a hand cursor, stopping at the
        // window. The press then counts for the outermost control in that chain.
        if (Hand(c)) {
            var row = c;
            for (var p = ControlOf(CV.GetVisualParent(row)); p != null &&
                !(p is TopLevel) && Hand(p); p = ControlOf(CV.GetVisualParent(p)))
                row = p;
            return row;
        }
        // Falls back to the pressed control itself when no focusable, enabled ancestor exists
        // below the window.
        for (Visual v = c; v != null && !(v is TopLevel); v = CV.GetVisualParent(v))
            if (v is Control p && p.Focusable && p.IsEffectivelyEnabled)
                return p;
        return c;
    }

    // Whether the control shows a hand cursor.
    static bool Hand(Control c) {
        // Checks whether the cursor's text form contains the word Hand, ignoring case. Any
        // exception counts as no hand cursor.
        try {
            var cur = c.Cursor;
            return cur != null &&
                cur.ToString().IndexOf("Hand", StringComparison.OrdinalIgnoreCase) >= 0;
        } catch { return false; }
    }

    // Records the press as the latest possible opener and lets every live
    // dismiss on the window decide whether it arms.
    static void Pressed(TopLevel top, PointerPressedEventArgs e) {
        var ctl = ControlOf(e.Source as Visual);
        // A press inside a popup is recorded only as popup input and arms no dismiss.
        if (ctl != null && InPopup(ctl)) { PopupPress(); return; }
        // True while this press is the click that re-activated the window.
        bool noArm = s_activation &&
            Environment.TickCount - s_activationTick < ActivationMs;
        // Any press ends the activation window, so only the first press after activation can be
        // exempt.
        s_activation = false;
        var row = ctl != null ? RowOf(ctl) : null;
        // The press is recorded as a possible opener even when it arms nothing, so an activating
        // click can still open a drawer.
        s_down = row != null ? new Opener(row) : null;
        s_downSeq = ++s_seq;
        if (noArm || ctl == null) return;
        // Each dismiss gets a copy of the list and its own try block, so one failing dismiss
        // cannot stop the others.
        foreach (var d in s_live.ToArray())
            try { d.Press(top, ctl, row, e); } catch { }
    }

    // Deferred, so whatever else handles this release (a menu, a popup's
    // dismiss) runs first.
    static void Released(TopLevel top) {
        var any = false;
        foreach (var r in s_live)
            if (r._pending && r.On(top)) { r._pendingUp = true; any = true; }
        if (!any) return;
        // Two background posts put the settle behind work that is already queued and behind
        // anything that work posts in turn.
        Dispatcher.UIThread.Post(
            () => Dispatcher.UIThread.Post(() => Settle(top), DispatcherPriority.Background),
            DispatcherPriority.Background);
    }

    static void Keyed(TopLevel top, bool down) {
        // Keys are attributed to the focused element, not to the event source.
        var ctl = ControlOf(top.FocusManager?.GetFocusedElement() as Visual);
        if (ctl != null && InPopup(ctl)) { PopupKey(down); return; }
        s_activation = false;
        if (!down) return;
        var row = ctl != null ? RowOf(ctl) : null;
        s_keyed = row != null ? new Opener(row) : null;
        s_keySeq = ++s_seq;
    }

    // Escape with no modifiers, not yet handled, and nothing focused: the
    // most recently opened visible drawer with an escape handler gets it,
    // unless an overlay layer is open.
    static void LostFocusEscape(TopLevel top, KeyEventArgs e) {
        if (e.Key != Key.Escape || e.Handled || e.KeyModifiers != KeyModifiers.None)
            return;
        var f = top.FocusManager?.GetFocusedElement();
        // Focus on the window itself counts as nothing focused.
        if (f != null && !ReferenceEquals(f, top))
            return;
        var host = OverlayHost.Find(top);
        // When the window's overlay host has layers, Escape is left alone.
        if (host != null && host.HasLayers)
            return;
        LightDismiss w = null;
        // Picks the live, open, effectively visible drawer on this window that has an escape
        // handler and the highest opening order.
        foreach (var d in s_live)
            if (d._escape != null && d.On(top) && d._isOpen() && d._panel.IsEffectivelyVisible &&
                (w == null || d._order > w._order))
                w = d;
        if (w == null) return;
        bool handled = false;
        // An escape handler that throws counts as not handling the key.
        try { handled = w._escape(); } catch { }
        if (handled)
            e.Handled = true;
    }

    /// <summary>
    /// Settles every pending dismiss on the given window (or on all windows):
    /// closes each drawer that is still the one that was armed. Returns how
    /// many closed.
    /// </summary>
    public static int Settle(TopLevel top = null) {
        int n = 0;
        // Passing null settles every window. A dismiss that throws is counted as not closed.
        foreach (var r in s_live.ToArray())
            try {
                if ((top == null || r.On(top)) && r.SettleOne()) n++;
            } catch { }
        return n;
    }

    bool SettleOne() {
        if (!_pending)
            return false;
        // The dismiss stays pending while a menu opened after the press is open. MenuClosed
        // retries it later.
        if (MenuOpenSince(_pendingSeq)) // a menu opened since the press answers it
            return false;
        // Cleared before the remaining checks, so each armed press settles at most once.
        _pending = false;
        // Example: armed with key A at serial 2. If the drawer now shows key B, or its serial is
        // 3, the settle closes nothing.
        if (!_live || !_isOpen() || _serial != _pendingSerial ||
            !string.Equals(_key() ?? "", _pendingKey, StringComparison.Ordinal))
            return false;
        if (_closeOutside != null)
            _closeOutside();
        return true;
    }

    // Arms the dismiss for a press outside the open panel, recording the
    // drawer's key and serial so the settle can tell whether it is still
    // the same drawer.
    bool Press(TopLevel top, Control target, Control row, PointerEventArgs e) {
        // An instance that is not live, is disabled, or whose drawer is closed or hidden leaves
        // any earlier armed press untouched.
        if (!_live || !Enabled || !_isOpen() || !_panel.IsEffectivelyVisible)
            return false;
        // A press in another window isn't this drawer's.
        if (!On(top))
            return false;
        // A press in a popup or overlay layer is that layer's business.
        if (InOtherLayer(target))
            return false;
        // Reached only by presses in this window and outside other layers; each such press drops
        // an earlier arm before deciding again.
        _pending = false;
        // A press inside the panel.
        if (ReferenceEquals(target, _panel) || CV.IsVisualAncestorOf(_panel, target))
            return false;
        // A press on a control accepted by CopyTarget, or on one of its ancestors, leaves the
        // drawer open.
        if (CopyTarget != null)
            if (Up(target, CopyTarget))
                return false;
        Control zoner;
        // A press zone over a control decides by the press position.
        var zone = ZoneOf(target, out zoner);
        if (zone != null) {
            try {
                // The position is taken relative to the zone's owner. When the zone says this
                // press opens a drawer, the press is left to that control, and a throwing zone
                // also arms nothing.
                if (zone(target, e.GetPosition(zoner)))
                    return false;
            } catch { return false; }
        } else if (row != null && _opener != null &&
            !CV.IsVisualAncestorOf(row, _panel) && _opener.Same(row)) {
            return false;
        }
        // Snapshots key, serial and press stamp so that SettleOne and WaitsFor can tell whether
        // this is still the drawer that was open at the press.
        _pending = true;
        _pendingUp = false;
        _pendingKey = _key() ?? "";
        _pendingSerial = _serial;
        _pendingSeq = s_downSeq;
        return true;
    }

    // The nearest Control at or above the visual.
    static Control ControlOf(Visual v) {
        for (Visual c = v; c != null; c = CV.GetVisualParent(c))
            if (c is Control ctl)
                return ctl;
        return null;
    }

    // Whether the control or any ancestor below the window passes the test.
    static bool Up(Control c, Func<Control, bool> test) {
        // Stops below the window, so the window itself is never tested.
        for (Visual v = c; v != null && !(v is TopLevel); v = CV.GetVisualParent(v))
            if (v is Control p && test(p))
                return true;
        return false;
    }

    // Whether the control sits in a popup or an overlay layer.
    static bool InOtherLayer(Control c) {
        // Unlike InPopup, this also counts overlay layers. A press in an overlay is therefore
        // still recorded as a possible opener, but arms nothing.
        for (Visual v = c; v != null; v = CV.GetVisualParent(v))
            if (v is PopupRoot || v is OverlayPopupHost || v is OverlayHost)
                return true;
        return false;
    }

    // Whether the control sits in a popup.
    static bool InPopup(Control c) {
        for (Visual v = c; v != null; v = CV.GetVisualParent(v))
            if (v is PopupRoot || v is OverlayPopupHost)
                return true;
        return false;
    }

    // The nearest press zone at or above the control: a drawer opener
    // control, or a zone registered through SetOpener.
    static Func<Control, Point, bool> ZoneOf(Control c, out Control owner) {
        // The nearest match wins. On the same control, an IDrawerOpener is checked before a zone
        // registered through SetOpener.
        for (Visual v = c; v != null && !(v is TopLevel); v = CV.GetVisualParent(v)) {
            if (v is Control p) {
                if (p is IDrawerOpener d) {
                    owner = p;
                    return d.OpensDrawerAt;
                }
                if (s_zones.TryGetValue(p, out var zone)) {
                    owner = p;
                    return zone;
                }
            }
        }
        owner = null;
        return null;
    }

    void TakeOpener() {
        // The newer of the last press and the last key-down is taken, compared by sequence stamp.
        var o = s_downSeq >= s_keySeq ? s_down : s_keyed;
        // A lapsed press or key opened nothing.
        if (o != null && Environment.TickCount - o.Tick > OpenerMs)
            o = null;
        // A press inside this panel keeps the opener already held.
        if (o != null && ReferenceEquals(o.Inside, this)) return;
        var my = o != null ? o.Control : null;
        // The panel itself, or a control containing it, is never its own opener.
        if (my != null && (ReferenceEquals(my, _panel) ||
            CV.IsVisualAncestorOf(my, _panel)))
            o = null;
        // Another window's press is no opener for this panel.
        TopLevel t = null;
        // An opener whose window was collected, or that is in another window, is dropped.
        if (o != null && (!o.Top.TryGetTarget(out t) ||
                          !ReferenceEquals(t, TopLevel.GetTopLevel(_panel))))
            o = null;
        _opener = o;
    }

    Control ResolveOpener() {
        var o = _opener;
        if (o == null) return null;
        var c = o.Control;
        // Still attached: the control itself. Otherwise a control outside
        // the panel that matches its identity.
        if (c != null && c.IsAttachedToVisualTree())
            return c;
        // Searches only the descendants of the panel's visual parent, skipping the panel and its
        // contents; the first match in descendant order is returned.
        var root = CV.GetVisualParent(_panel);
        if (root == null) return null;
        foreach (var v in root.GetVisualDescendants())
            if (v is Control d && !ReferenceEquals(d, _panel) &&
                !CV.IsVisualAncestorOf(_panel, d) && o.Same(d))
                return d;
        return null;
    }

    // Focus goes back to the opener only if the panel had it and nothing
    // moved it since the hide.
    void ReturnFocus(bool hadFocus, IInputElement afterHide, DrawerCloseReason reason) {
        if (!hadFocus)
            return;
        // Focus is given back only if it is still the element it was right after hide.
        var away = FocusedIn(_panel);
        if (!ReferenceEquals(away, afterHide))
            return;
        var ctl = ResolveOpener();
        // An opener that cannot take focus now gets nothing.
        if (ctl == null || !ctl.Focusable || !ctl.IsEffectivelyEnabled ||
            !ctl.IsEffectivelyVisible)
            return;
        // Escape focuses the opener as if by Tab, so it gets keyboard-style focus; every other
        // reason focuses it as if by pointer.
        QuietFocus(ctl, reason == DrawerCloseReason.Escape
            ? NavigationMethod.Tab : NavigationMethod.Pointer);
    }

    // Focuses the control without letting its scroll viewers bring it
    // into view.
    static void QuietFocus(Control c, NavigationMethod how) {
        // Only the scroll viewers whose setting was on are turned off, and the finally block turns
        // exactly those back on.
        var quieted = new List<ScrollViewer>();
        for (Visual p = CV.GetVisualParent(c); p != null; p = CV.GetVisualParent(p))
            if (p is ScrollViewer sv && sv.BringIntoViewOnFocusChange) {
                sv.BringIntoViewOnFocusChange = false;
                quieted.Add(sv);
            }
        try {
            c.Focus(how);
        } catch { } finally {
            foreach (var sv in quieted) sv.BringIntoViewOnFocusChange = true;
        }
    }

    // The focused element of the visual's window.
    static IInputElement FocusedIn(Visual v) {
        // Returns null for a null visual or a visual with no window.
        var top = v != null ? TopLevel.GetTopLevel(v) : null;
        return top?.FocusManager?.GetFocusedElement();
    }
}

/// <summary>Default dock behavior: nothing to do.</summary>
public sealed class NoMacApp : IMacApp {
    /// <summary>
    /// Reports docked at all times; LeaveDock returns false and ReturnToDock returns true, neither
    /// with any side effect.
    /// </summary>
    public bool InDock => true;
    public bool LeaveDock() => false;
    public bool ReturnToDock() => true;
}

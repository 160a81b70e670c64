/*
 * Builds four account-screen controls in code. Each keeps a little visual state and repaints
 * through a private Apply or Rebuild method whenever input, focus or enablement changes.
 * SegmentedChoice and SnCheckBox hold a selected index or a checked flag, and raise their event
 * only when that value actually changes. TextLink turns pointer and key input into a Clicked
 * event. SessionsDialog keeps its own copy of the peer sessions and regenerates its whole body
 * from that list. It runs a confirm-then-revoke sequence against the account service, is Busy
 * during the call, and reports the outcome through one reused inline notice.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Account;

/// <summary>Segmented choice: one track, the selected pane is a raised surface with a thin border
/// that turns primary while the control has focus.</summary>
public sealed class SegmentedChoice : Border
{
    /// <summary>
    /// Starts at 0, so the first pane shows as selected until Select is called.
    /// </summary>
    public int SelectedIndex { get; private set; }
    public event Action<int>? Changed;
    readonly WrapPanel _panel = new() { Orientation = Orientation.Horizontal };
    readonly List<Border> _items = new();
    readonly List<TextBlock> _texts = new();

    /// <summary>
    /// Panes are built once, in label order, and that order fixes the indices that Select and
    /// Changed use.
    /// </summary>
    public SegmentedChoice(string accessibleName, string[] labels)
    {
        Background = new SolidColorBrush(Tokens.MutedBg);
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(3);
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        Focusable = true;
        AutomationProperties.SetName(this, accessibleName ?? "");
        Child = _panel;
        for (int i = 0; i < labels.Length; i++)
        {
            int idx = i;
            var tb = new TextBlock
            {
                Text = labels[i], FontSize = 14,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            };
            var pane = new Border
            {
                Height = 26, Padding = new Thickness(14, 0), CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Child = tb, Cursor = new Cursor(StandardCursorType.Hand),
                Margin = new Thickness(0, 0, i < labels.Length - 1 ? 2 : 0, 0) // 2px inner margins
            };
            // The press is marked handled so it doesn't bubble up. Changed is raised only when the
            // clicked pane differs from the current one.
            pane.PointerPressed += (_, e) => { e.Handled = true; Select(idx, true); };
            // Hover tints only unselected panes; the exit handler's Apply restores the standard
            // colors.
            pane.PointerEntered += (_, _) => { if (idx != SelectedIndex) tb.Foreground = new SolidColorBrush(Tokens.Primary); };
            pane.PointerExited += (_, _) => Apply();
            _items.Add(pane); _texts.Add(tb); _panel.Children.Add(pane);
        }
        KeyDown += (_, e) =>
        {
            // Arrow keys step by one and clamp at the ends. With three panes at index 2, Right
            // gives Min(2, 3) = 2, so Select sees no change and raises nothing. With no panes,
            // Right gives -1 and Left gives 0, and Select's range check rejects both.
            if (e.Key == Key.Right) { e.Handled = true; Select(Math.Min(_items.Count - 1, SelectedIndex + 1), true); }
            else if (e.Key == Key.Left) { e.Handled = true; Select(Math.Max(0, SelectedIndex - 1), true); }
        };
        // The selected pane's border color depends on IsFocused, so it repaints whenever focus
        // enters or leaves.
        GotFocus += (_, _) => Apply();
        LostFocus += (_, _) => Apply();
        Apply();
    }

    /// <summary>
    /// Out-of-range indices are ignored. With raise false the value is set without notifying
    /// listeners, and reselecting the current index never raises.
    /// </summary>
    public void Select(int i, bool raise)
    {
        if (i < 0 || i >= _items.Count) return;
        bool changed = i != SelectedIndex;
        SelectedIndex = i;
        Apply();
        if (raise && changed) Changed?.Invoke(i);
    }

    /// <summary>
    /// Recomputes every pane's brushes from SelectedIndex and focus, which also clears any hover
    /// tint still on a pane.
    /// </summary>
    void Apply()
    {
        for (int i = 0; i < _items.Count; i++)
        {
            bool sel = i == SelectedIndex;
            _items[i].Background = sel ? new SolidColorBrush(Tokens.Bg) : Brushes.Transparent;
            // Only the selected pane has a visible border: Primary while the control is focused,
            // BorderLight otherwise.
            _items[i].BorderBrush = sel ? new SolidColorBrush(IsFocused ? Tokens.Primary : Tokens.BorderLight) : Brushes.Transparent;
            _texts[i].FontWeight = sel ? Tokens.MediumWeight : FontWeight.Normal;
            _texts[i].Foreground = new SolidColorBrush(sel ? Tokens.Heading : Tokens.Text);
        }
    }
}

/// <summary>The "Sessions" dialog: a modal closed only by its footer "Close" button; lists this PC
/// plus the account's other active sessions, each with a "Revoke" button that opens a confirmation
/// and, once confirmed, revokes through <see cref="IAccountService.RevokeSessionAsync"/>: a successful
/// revoke removes that row (the body rebuilds) and shows the outcome notice; while a revoke is in
/// flight the dialog is Busy; if the call fails the row stays and the dialog reports an inline
/// error.</summary>
public sealed class SessionsDialog : AccountModal
{
    /// <summary>
    /// May be null, in which case AskRevoke does nothing.
    /// </summary>
    readonly IAccountService? _svc;
    readonly string _thisDevice;
    /// <summary>
    /// A private copy of the peers passed in. Successful revokes remove from it, and Rebuild
    /// renders from it.
    /// </summary>
    readonly List<SessionPeer> _peers;
    /// <summary>
    /// The same notice instance is re-added on every Rebuild, so its tone and text carry into the
    /// regenerated body.
    /// </summary>
    readonly InlineAlert _note = new(Tone.Neutral);
    /// <summary>
    /// Cleared and refilled on every Rebuild, so it only holds the buttons of the current body.
    /// </summary>
    readonly Dictionary<SessionPeer, Button> _revokeButtons = new();

    public SessionsDialog(IAccountService? svc, string thisDevice, IEnumerable<SessionPeer> peers) : base("Sessions")
    {
        _svc = svc;
        // A null or empty device name falls back to "This PC".
        _thisDevice = string.IsNullOrEmpty(thisDevice) ? "This PC" : thisDevice;
        _peers = new List<SessionPeer>(peers ?? Array.Empty<SessionPeer>());
        // Close is ignored while a revoke is running.
        FooterButton("Close", DialogButtonKind.Default).Click += (_, _) => { if (!Busy) Close(); };
        Rebuild();
    }

    /// <summary>True once any confirmed revoke landed on this open of the dialog.</summary>
    public bool Changed { get; private set; }

    /// <summary>Test hook: replaces the usual Confirm question (so no real TopLevel is needed)
    /// with a canned answer; production leaves it null and uses <see cref="StyledDialog.Confirm"/>.</summary>
    public Func<SessionPeer, Task<bool>>? ConfirmRevoke;
    public InlineAlert Note => _note;
    public IReadOnlyList<SessionPeer> Peers => _peers;

    /// <summary>Test hook: the current Revoke button for one of the peer rows.</summary>
    public Button? RevokeButtonOf(SessionPeer p) => _revokeButtons.TryGetValue(p, out var b) ? b : null;

    /// <summary>
    /// Discards and regenerates the whole body from current state. After this runs, buttons from
    /// the previous build are no longer in the tree.
    /// </summary>
    void Rebuild()
    {
        Body.Children.Clear();
        _revokeButtons.Clear();

        // "This PC" heading row: device name + "Current session" badge, with a hint below.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var name = new TextBlock { Text = _thisDevice, FontSize = 14, FontWeight = Tokens.MediumWeight, Foreground = new SolidColorBrush(Tokens.Text), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 12, 0) };
        var badge = new PillLabel("Current session") { Margin = new Thickness(0, -1, 0, 0) };
        Grid.SetColumn(badge, 1);
        head.Children.Add(name); head.Children.Add(badge);
        Body.Children.Add(head);
        var hint = Text("This PC. To end this session, use Logout.", 13, Tokens.Muted, FontWeight.Normal);
        hint.Margin = new Thickness(0, 3, 0, 0);
        Body.Children.Add(hint);
        var divider = Divider();
        divider.Margin = new Thickness(0, 14, 0, 0);
        Body.Children.Add(divider);

        // "Other active sessions" section.
        var heading = new TextBlock { Text = "Other active sessions", FontSize = 14, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Tokens.Heading), Margin = new Thickness(0, 18, 0, 0) };
        Body.Children.Add(heading);
        var list = new StackPanel { Margin = new Thickness(0, 13, 0, 0) };
        // The empty message appears only when no peers remain, for example after the last one is
        // revoked.
        if (_peers.Count == 0)
        {
            var empty = Text("No other active sessions.", 14, Tokens.Muted, FontWeight.Normal);
            empty.Margin = new Thickness(0, 0, 0, 10);
            list.Children.Add(empty);
        }
        foreach (var p in _peers)
        {
            // A per-iteration copy, so each row's click handler captures its own peer.
            var peer = p;
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), MinHeight = 40, Margin = new Thickness(0, 0, 0, 16) };
            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = peer.Name, FontSize = 14, FontWeight = Tokens.MediumWeight, Foreground = new SolidColorBrush(Tokens.Text), TextTrimming = TextTrimming.CharacterEllipsis });
            var meta = Text(AccountTexts.SessionMeta(peer), 13, Tokens.Muted, FontWeight.Normal);
            meta.Margin = new Thickness(0, 3, 0, 0);
            info.Children.Add(meta);
            info.Margin = new Thickness(0, 0, 16, 0);
            var revoke = GalsaTra.App.Controls.StyledDialog.MakeButton("Revoke", DialogButtonKind.Default);
            revoke.Width = 110; revoke.Height = 34; revoke.VerticalAlignment = VerticalAlignment.Top; revoke.Margin = new Thickness(0, 4, 0, 0);
            // Passes the row's own button so AskRevoke can disable and relabel it during the call.
            revoke.Click += async (_, _) => await AskRevoke(peer, revoke);
            Grid.SetColumn(revoke, 1);
            row.Children.Add(info); row.Children.Add(revoke);
            list.Children.Add(row);
            _revokeButtons[peer] = revoke;
        }
        Body.Children.Add(list);
        _note.Margin = new Thickness(0, 0, 0, 10);
        Body.Children.Add(_note);
        Body.Children.Add(new Avalonia.Controls.Border { Height = 14 }); // slack above the footer divider
    }

    /// <summary>Revoke confirmation: the shared StyledDialog ("Revoke this session?" /
    /// destructive "Revoke session" + "Cancel"). On OK the dialog is Busy while the call runs;
    /// on success the peer's row disappears (the body rebuilds) and the outcome notice shows.
    /// If the call fails the row stays and the dialog reports an inline error.</summary>
    public async Task AskRevoke(SessionPeer row, Button b)
    {
        // Returns silently while another revoke runs, for a null row, or when there is no service.
        // So a second click during a call starts nothing.
        if (Busy || row is null || _svc is null) return;
        // A non-null ConfirmRevoke replaces the StyledDialog.Confirm prompt. A false answer ends
        // here with no state changed.
        bool ok = ConfirmRevoke is not null
            ? await ConfirmRevoke(row)
            : await GalsaTra.App.Controls.StyledDialog.Confirm(Dialog, "Revoke this session?", AccountTexts.RevokeConfirmBody(row.Name),
                "Revoke session", "Cancel", danger: true);
        if (!ok) return;
        // Busy is set before awaiting the service, so Close and further Revoke clicks are ignored
        // until the call returns.
        Busy = true;
        // Width is reassigned to 110 so the longer label keeps the button the same size.
        b.IsEnabled = false; SetButtonText(b, "Revoking…"); b.Width = 110;
        AccountResult? r = null;
        try { r = await _svc.RevokeSessionAsync(row.SessionId); }
        catch { r = null; }
        Busy = false;
        var outcome = AccountTexts.RevokeOutcome(r, out string notice);
        // Every outcome other than Failed counts as the session being gone: the peer leaves the
        // list, Changed becomes true, and the notice shows in the Info tone.
        if (outcome != AccountTexts.RevokeResult.Failed)
        {
            _peers.Remove(row);
            Changed = true;
            ShowNote(notice, error: false);
        }
        else
        {
            // On Failed the peer stays in the list and the notice shows in the Error tone.
            b.IsEnabled = true; SetButtonText(b, "Revoke"); b.Width = 110;
            ShowNote(notice, error: true);
        }
    }

    /// <summary>
    /// Ends with Rebuild so the list reflects any removal and the notice shows in the new body.
    /// </summary>
    void ShowNote(string text, bool error) { _note.Tone = error ? Tone.Danger : Tone.Primary; _note.Text = text; Rebuild(); }
}

/// <summary>Checkbox: a 16×16 box with a 1px border when unchecked; checked → primary fill with a
/// white check; 12px gap; 14px label middle-aligned; whole row clickable, Space toggles, focus
/// shows in the primary color, disabled reads muted.</summary>
public sealed class SnCheckBox : StackPanel
{
    readonly Border _box;
    readonly Avalonia.Controls.Shapes.Polyline _mark;
    /// <summary>
    /// The constructor writes this field directly, so the initial state raises no CheckedChanged.
    /// </summary>
    bool _checked;
    public event Action? CheckedChanged;

    public SnCheckBox(string text, bool isChecked)
    {
        Orientation = Orientation.Horizontal; Spacing = 12; Cursor = new Cursor(StandardCursorType.Hand);
        Focusable = true;
        Background = Brushes.Transparent; // hit area covers the padding box too
        _mark = new Polyline { Points = { new Point(3.84, 8.32), new Point(6.88, 11.2), new Point(12.32, 5.12) },
            StrokeThickness = 1.8, Stroke = Brushes.White, StrokeLineCap = PenLineCap.Round, StrokeJoin = Avalonia.Media.PenLineJoin.Round };
        _box = new Border { Width = 16, Height = 16, BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Canvas { Children = { _mark } } };
        Children.Add(_box);
        Children.Add(new TextBlock { Text = text ?? "", FontSize = 14, Foreground = new SolidColorBrush(Tokens.Text), VerticalAlignment = VerticalAlignment.Center });
        AutomationProperties.SetName(this, text ?? "");
        _checked = isChecked;
        PointerPressed += (_, e) => { e.Handled = true; Toggle(); };
        KeyDown += (_, e) => { if (e.Key == Key.Space) { e.Handled = true; Toggle(); } };
        GotFocus += (_, _) => Apply(); LostFocus += (_, _) => Apply();
        // Repaints when IsEnabled changes, so the disabled look appears without waiting for
        // another input event.
        PropertyChanged += (_, e) => { if (e.Property == InputElement.IsEnabledProperty) Apply(); };
        Apply();
    }
    /// <summary>
    /// Assigning the current value does nothing. Otherwise the box repaints before CheckedChanged
    /// fires.
    /// </summary>
    public bool IsChecked { get => _checked; set { if (_checked == value) return; _checked = value; Apply(); CheckedChanged?.Invoke(); } }
    /// <summary>
    /// Clicks and Space both go through here. Nothing toggles unless the control is effectively
    /// enabled, which includes its ancestors.
    /// </summary>
    public void Toggle() { if (IsEffectivelyEnabled) IsChecked = !IsChecked; }
    void Apply()
    {
        // Precedence is disabled, then checked, then focused. A checked, focused box fills with
        // PrimaryActive and its border matches the fill. The mark's visibility follows only
        // _checked, so a disabled checked box shows the mark on the MutedBg fill.
        Color fill = Colors.Transparent, border = Tokens.CheckBorder;
        if (!IsEnabled) { fill = Tokens.MutedBg; border = Tokens.Border; }
        else if (_checked) { fill = IsFocused ? Tokens.PrimaryActive : Tokens.Primary; border = fill; }
        else if (IsFocused) border = Tokens.Primary;
        _box.Background = new SolidColorBrush(fill);
        _box.BorderBrush = new SolidColorBrush(border);
        _mark.IsVisible = _checked;
    }
}

/// <summary>Text link: 14px medium, no underline; primary color with a hover color and a pressed
/// color; focus reads like hover. A muted link rests gray and turns primary on hover.</summary>
public sealed class TextLink : TextBlock
{
    /// <summary>
    /// _hov tracks the pointer being over the link, and _pressed tracks a press that began on it;
    /// both feed Apply's color choice.
    /// </summary>
    bool _hov, _pressed, _muted;
    public event Action? Clicked;

    public TextLink(string text)
    {
        Text = text ?? ""; FontSize = 14; FontWeight = Tokens.MediumWeight;
        Cursor = new Cursor(StandardCursorType.Hand); Focusable = true;
        AutomationProperties.SetName(this, Text);
        PointerEntered += (_, _) => { _hov = true; Apply(); };
        // Leaving clears _pressed, so pressing, dragging off and releasing elsewhere fires no
        // click.
        PointerExited += (_, _) => { _hov = false; _pressed = false; Apply(); };
        PointerPressed += (_, e) => { if (!IsEffectivelyEnabled) return; _pressed = true; Apply(); e.Handled = true; };
        // Clicked fires on release only if the press began here, the pointer is still over the
        // link, and the link is enabled.
        PointerReleased += (_, e) => { bool was = _pressed; _pressed = false; Apply(); if (was && _hov && IsEffectivelyEnabled) Clicked?.Invoke(); };
        // Keyboard activation fires at once on key down, with no pressed-color step.
        KeyDown += (_, e) => { if ((e.Key == Key.Enter || e.Key == Key.Space) && IsEffectivelyEnabled) { e.Handled = true; Clicked?.Invoke(); } };
        GotFocus += (_, _) => Apply(); LostFocus += (_, _) => Apply();
        PropertyChanged += (_, e) => { if (e.Property == InputElement.IsEnabledProperty) Apply(); };
        Apply();
    }
    /// <summary>Muted (inline) link: gray resting color, primary on hover/focus.</summary>
    public bool Muted { get => _muted; set { _muted = value; Apply(); } }

    /// <summary>
    /// Holds the color Apply last chose, so callers can read the resolved state without inspecting
    /// the brush.
    /// </summary>
    public Color CurrentColor { get; private set; }
    /// <summary>
    /// Raises Clicked from code, with the same enablement check as pointer and keyboard input.
    /// </summary>
    public void Click() { if (IsEffectivelyEnabled) Clicked?.Invoke(); }
    void Apply()
    {
        // Precedence is disabled, then pressed, then hover or focus, then resting. A plain link
        // rests Primary, turns PrimaryHover on hover and PrimaryActive while pressed. A muted one
        // rests Muted and turns Primary on hover or focus.
        Color c;
        if (!IsEnabled) c = Tokens.Muted;
        else if (_pressed) c = Tokens.PrimaryActive;
        else if (_hov || IsFocused) c = _muted ? Tokens.Primary : Tokens.PrimaryHover;
        else c = _muted ? Tokens.Muted : Tokens.Primary;
        CurrentColor = c; Foreground = new SolidColorBrush(c);
    }
}

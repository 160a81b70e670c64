/*
 * Builds the pieces of a manifest list row: a clickable block code, a vote thumb, a checkbox-style
 * toggle, and the row that lays them out. ManifestRow creates a CodeBox and, for plans that pass
 * VoteThumb.Shows, a VoteThumb, then places them on a canvas beside a text stack. It measures that
 * stack at build time to fix the row height. Clicks the children mark handled are ignored by the
 * row, so only the rest of the row raises Open. Hover and focus state is kept in private flags and
 * pushed to visuals by each class's own Sync, Apply or InvalidateVisual.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

using QrMatrix = GalsaTra.App.Areas.Syndication.QrCode;

namespace GalsaTra.App.Areas.Manifest;

/// The square block code: a QR with the code text under it, the whole thing
/// being the copy target.
internal sealed class CodeBox : Control
{
    /// <summary>
    /// Layout constants in pixels; the box is 70 by 73 and each QR module is drawn 2 px square,
    /// starting Quiet px from the top.
    /// </summary>
    public const double BoxWidth = 70, BoxHeight = 73, Module = 2, Quiet = 8, IdPx = 11;
    private readonly string _code;
    private readonly QrMatrix? _qr;
    private bool _hot, _copied;

    public CodeBox(string code)
    {
        // Anything ManifestProtocol.IsCode rejects becomes an empty code, which disables the
        // cursor, name, handlers and all drawing.
        _code = ManifestProtocol.IsCode(code) ? code : "";
        Width = BoxWidth;
        Height = BoxHeight;
        if (_code.Length > 0)
        {
            // If encoding throws, _qr stays null and Render draws the code text under an empty
            // square instead of failing.
            try { _qr = QrMatrix.Encode(_code, Syndication.QrEcc.Q); } catch { _qr = null; }
            Cursor = new Cursor(StandardCursorType.Hand);
            AutomationProperties.SetName(this, "Code " + _code);
            PointerEntered += (_, _) => { _hot = true; InvalidateVisual(); };
            PointerExited += (_, _) => { _hot = false; InvalidateVisual(); };
            PointerReleased += async (_, e) => { e.Handled = true; await Copy(); };
        }
    }

    public string Code => _code;
    public bool ShowsCopied => _copied;

    /// <summary>
    /// Passes the code to Mx.CopyAsync and returns its result, but shows the check for 1.5 s
    /// whatever that result is.
    /// </summary>
    public async Task<bool> Copy()
    {
        Mx.LastCopied = _code;
        var ok = await Mx.CopyAsync(this, _code);
        _copied = true;
        InvalidateVisual();
        DispatcherTimer.RunOnce(() => { _copied = false; InvalidateVisual(); }, TimeSpan.FromMilliseconds(1500));
        return ok;
    }

    public override void Render(DrawingContext ctx)
    {
        // A transparent fill makes the whole box hit-testable, not only the dark modules.
        ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (_code.Length == 0) return;
        // Without a matrix, a side of 21 keeps the text position stable. For example, 21 modules
        // give mod = 42, left = round((70 - 42) / 2) = 14, and the text top is 8 + 42 + 6 = 56.
        var n = _qr?.Size ?? 21;
        var mod = n * Module;
        var left = Math.Round((Bounds.Width - mod) / 2);
        var top = Quiet;
        if (_copied)
        {
            // The check takes the middle half of the QR square; with mod = 42 it is 21 px wide at
            // left + 10.5.
            AreaIcons.Draw(ctx, "check", new Rect(left + mod / 4, top + mod / 4, mod / 2, mod / 2), GalsaTra.App.Theme.Tokens.Primary);
        }
        else if (_qr != null)
        {
            var brush = Mx.B(GalsaTra.App.Theme.Tokens.Heading);
            for (var r = 0; r < n; r++)
                for (var c = 0; c < n; c++)
                    if (_qr.Dark(r, c)) ctx.FillRectangle(brush, new Rect(left + c * Module, top + r * Module, Module, Module));
        }
        var id = Mx.Ft(_code, IdPx, FontWeight.Regular, _hot ? GalsaTra.App.Theme.Tokens.Primary : GalsaTra.App.Theme.Tokens.Text, Mx.Mono);
        ctx.DrawText(id, new Point(Math.Round((Bounds.Width - id.Width) / 2), top + mod + 8 - 2));
    }
}

/// The 32px-column vote thumb. One element per row so the count inside it
/// updates in place and never doubles up with a neighbour.
internal sealed class VoteThumb : Control
{
    public const double IconSide = 18, PadX = 6, Gap = 6;
    private bool _hot, _busy;
    public readonly PlanItem Item;

    public VoteThumb(PlanItem it)
    {
        Item = it;
        Height = 28;
        Focusable = true;
        // The width is sized to the count text once, here. The icon fills 6 to 24 and the count
        // starts at x = 30, so a 14 px count gives a width of 50.
        Width = 30 + Mx.TextWidth(CountText, 13, FontWeight.Regular) + PadX;
        PointerEntered += (_, _) => { _hot = true; InvalidateVisual(); };
        PointerExited += (_, _) => { _hot = false; InvalidateVisual(); };
        PointerReleased += (_, e) => { e.Handled = true; Activate(); };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter || e.Key == Key.Space) { e.Handled = true; Activate(); }
        };
        Sync();
    }

    /// <summary>
    /// Only non-target items that have vote data and an in-progress status get a thumb; a null item
    /// returns false.
    /// </summary>
    public static bool Shows(PlanItem it) =>
        it != null && !it.IsTarget && it.Votes != null && ManifestText.PlanInProgress(it.Status);

    public string CountText => ManifestText.VoteCountText(Item.Votes);
    public bool Filled => Item.Votes is { YouVoted: true };
    /// <summary>
    /// Missing vote data counts as read-only, as does CanVote being false.
    /// </summary>
    public bool ReadOnly => Item.Votes is not { CanVote: true };
    public bool Interactive => !ReadOnly && !_busy;

    public bool Busy
    {
        get => _busy;
        // Re-syncing drops the hand cursor while busy, because Interactive also checks _busy.
        set { _busy = value; Sync(); }
    }

    private void Sync()
    {
        Cursor = Interactive ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
        AutomationProperties.SetName(this, ManifestText.ThumbName(Item.Votes));
        InvalidateVisual();
    }

    /// <summary>
    /// Raises Activated only when voting is allowed and not busy; the caller sees false otherwise.
    /// </summary>
    public bool Activate()
    {
        if (!Interactive) return false;
        Activated?.Invoke();
        return true;
    }

    public event Action? Activated;

    private Color IconColor =>
        ReadOnly || _busy ? GalsaTra.App.Theme.Tokens.Muted
        : Filled || _hot ? GalsaTra.App.Theme.Tokens.Primary
        : GalsaTra.App.Theme.Tokens.Text;

    public override void Render(DrawingContext ctx)
    {
        var rect = new Rect(Bounds.Size);
        ctx.FillRectangle(Brushes.Transparent, rect);
        // The outline shows on hover only when interactive, but always on keyboard focus. The
        // half-pixel deflate keeps the 1 px pen inside the bounds.
        if ((_hot && Interactive) || IsFocused)
            ctx.DrawRectangle(null, new Pen(Mx.B(GalsaTra.App.Theme.Tokens.Primary)), rect.Deflate(0.5), 5, 5);
        AreaIcons.Draw(ctx, Filled ? "thumb-up-filled" : "thumb-up",
            new Rect(PadX, (rect.Height - IconSide) / 2, IconSide, IconSide), IconColor);
        var t = Mx.Ft(CountText, 13, FontWeight.Regular, Filled ? GalsaTra.App.Theme.Tokens.Primary : GalsaTra.App.Theme.Tokens.Muted);
        ctx.DrawText(t, new Point(30, (rect.Height - t.Height) / 2));
    }
}

/// The checkbox-like toggle: a 16px square with a white check stroke.
internal sealed class PickBox : StackPanel
{
    private readonly Border _box;
    private readonly Polyline _mark;
    private readonly TextBlock _label;
    private bool _checked;

    public PickBox(string? text, bool isChecked, string? accessibleName = null)
    {
        Orientation = Avalonia.Layout.Orientation.Horizontal;
        // Without a label there is no second child, so spacing is zeroed.
        Spacing = string.IsNullOrEmpty(text) ? 0 : 12;
        Cursor = new Cursor(StandardCursorType.Hand);
        Focusable = true;
        Background = Brushes.Transparent;
        // The check points are in the 16 px box's own coordinates; Apply hides the mark while
        // unchecked.
        _mark = new Polyline
        {
            Points = { new Point(3.84, 8.32), new Point(6.88, 11.2), new Point(12.32, 5.12) },
            StrokeThickness = 1.8, Stroke = Brushes.White,
            StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
        };
        _box = new Border
        {
            Width = 16, Height = 16, BorderThickness = new Thickness(1),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = new Canvas { Children = { _mark } },
        };
        Children.Add(_box);
        // The label is always created so Text can read it, but it is added only when non-empty.
        _label = new TextBlock
        {
            Text = text ?? "", FontSize = 14, FontFamily = Mx.Family,
            Foreground = new SolidColorBrush(GalsaTra.App.Theme.Tokens.Text),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        if (!string.IsNullOrEmpty(text)) Children.Add(_label);
        AutomationProperties.SetName(this, accessibleName ?? text ?? "");

        _checked = isChecked;
        // Toggles on press rather than release. Space toggles but Enter does not.
        PointerPressed += (_, e) => { e.Handled = true; Toggle(); };
        KeyDown += (_, e) => { if (e.Key == Key.Space) { e.Handled = true; Toggle(); } };
        GotFocus += (_, _) => Apply();
        LostFocus += (_, _) => Apply();
        // Apply reads IsEnabled, so the look must be refreshed whenever that property changes.
        PropertyChanged += (_, e) => { if (e.Property == IsEnabledProperty) Apply(); };
        Apply();
    }

    public string? Text => _label.Text;

    public bool IsChecked
    {
        get => _checked;
        set
        {
            // Equal values return early, so CheckedChanged fires only on a real change, including
            // changes set from code.
            if (_checked == value) return;
            _checked = value;
            Apply();
            CheckedChanged?.Invoke();
        }
    }

    public void Toggle()
    {
        // IsEffectivelyEnabled is also false under a disabled parent, so clicks do nothing there.
        if (IsEffectivelyEnabled) IsChecked = !IsChecked;
    }

    public event Action? CheckedChanged;

    private void Apply()
    {
        var fill = Colors.Transparent;
        var stroke = GalsaTra.App.Theme.Tokens.CheckBorder;
        // Precedence is disabled, then checked, then focused. A checked box that is focused uses
        // PrimaryActive for both fill and border.
        if (!IsEnabled)
        {
            fill = GalsaTra.App.Theme.Tokens.MutedBg;
            stroke = GalsaTra.App.Theme.Tokens.Border;
        }
        else if (_checked)
        {
            fill = IsFocused ? GalsaTra.App.Theme.Tokens.PrimaryActive : GalsaTra.App.Theme.Tokens.Primary;
            stroke = fill;
        }
        else if (IsFocused)
        {
            stroke = GalsaTra.App.Theme.Tokens.Primary;
        }
        _box.Background = new SolidColorBrush(fill);
        _box.BorderBrush = new SolidColorBrush(stroke);
        _mark.IsVisible = _checked;
    }
}

/// One row in the manifest list: number, text, plan thumb, hover copy and the
/// open-settings hit area. Width and height are set by the builder.
internal sealed class ManifestRow : Border
{
    public const double PadV = 18, CodeX = 12, TextX = 96, EdgePad = 4, RowMinText = 280;
    public readonly PlanItem Item;
    public readonly bool IsRule;
    public readonly bool Compact;
    private readonly TextBlock _title;
    public TextBlock TitleBlock => _title;
    public TextBlock? ByLine { get; private set; }
    public TextBlock? Preview { get; private set; }
    public Control? Blocked { get; private set; }
    public VoteThumb? Thumb { get; private set; }
    public CodeBox Code { get; private set; } = null!;
    private readonly IconButton _copy;
    public IconButton CopyButton => _copy;
    private bool _hot;

    public event Action<ManifestRow>? Open;

    public ManifestRow(PlanItem it, double w, bool isRule, Func<PlanItem, string> copyText, bool unread = false)
    {
        Item = it;
        IsRule = isRule;
        Width = w;
        // Set before the title is built, because the title weight depends on it.
        Unread = unread;
        Background = Mx.B(GalsaTra.App.Theme.Tokens.AppBg);
        BorderBrush = Mx.B(GalsaTra.App.Theme.Tokens.Border);
        BorderThickness = new Thickness(0, 0, 0, 1);
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
        AutomationProperties.SetName(this, (ManifestProtocol.IsCode(it.ShortCode) ? it.ShortCode + " " : "") + it.Title);

        if (!isRule && VoteThumb.Shows(it)) Thumb = new VoteThumb(it);

        var thumbW = Thumb?.Width ?? 0;
        // Compact cards sit one below another, so the thumb sits at the foot
        // of the text instead of floating in the right-hand column.
        Compact = w < 640 || (thumbW > 0 && w - TextX - EdgePad - thumbW - 32 < RowMinText);
        // Rules have no thumb column. Non-compact plans reserve the thumb plus 32 px, so w = 900
        // and thumbW = 50 give min(800, 718) = 718. Compact rows use the full remainder, so w =
        // 500 gives 400.
        var textW = isRule
            ? (w < 640 ? w - TextX - EdgePad : Math.Min(800, w - TextX - EdgePad))
            : Compact
                ? w - TextX - EdgePad
                : Math.Min(800, w - TextX - EdgePad - (thumbW > 0 ? thumbW + 32 : 0));
        // A 40 px floor keeps very narrow rows from getting zero or negative text width.
        textW = Math.Max(40, textW);

        var canvas = new Canvas { Width = w };
        Code = new CodeBox(it.ShortCode);
        Canvas.SetLeft(Code, CodeX);
        Canvas.SetTop(Code, PadV);
        canvas.Children.Add(Code);

        var stack = new StackPanel { Width = textW, Spacing = 0 };
        // Titles get up to 3 lines for rules or compact cards and 2 lines otherwise; unread rows
        // use bold.
        _title = Mx.Text(it.Title, 16, GalsaTra.App.Theme.Tokens.Heading,
            unread ? FontWeight.Bold : GalsaTra.App.Theme.Tokens.MediumWeight,
            isRule ? 3 : Compact ? 3 : 2, clip: true);
        if (unread) AutomationProperties.SetHelpText(this, "Unread");
        stack.Children.Add(_title);
        var by = isRule ? ManifestText.RuleByLine(it) : ManifestText.PlanByLine(it);
        var tip = isRule ? ManifestText.RuleByLineTip(it) : ManifestText.PlanByLineTip(it);
        // The Blocked dot appears only for plans whose status is exactly "BLOCKED".
        var blocked = !isRule && it.Status == "BLOCKED";
        if (by.Length > 0 || blocked)
        {
            var meta = new WrapPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Margin = new Thickness(0, 1, 0, 0),
            };
            if (by.Length > 0)
            {
                ByLine = Mx.Text(by, 13, GalsaTra.App.Theme.Tokens.Muted, FontWeight.Regular, 1);
                ByLine.Margin = new Thickness(0, 0, 14, 0);
                ByLine.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                AutomationProperties.SetName(ByLine, isRule ? "Written by" : "Proposed by");
                if (tip.Length > 0) ToolTip.SetTip(ByLine, tip);
                meta.Children.Add(ByLine);
            }
            if (blocked)
            {
                Blocked = StatusDot.Create("Blocked", GalsaTra.App.Theme.Tokens.Warning, 13);
                meta.Children.Add(Blocked);
            }
            stack.Children.Add(meta);
        }
        // Rules preview their description in 3 lines of body colour. Plans preview a non-empty
        // Objective in 2 muted lines.
        if (isRule)
        {
            var desc = ManifestProtocol.Txt(it.Description);
            if (desc.Length > 0)
            {
                Preview = Mx.Text(desc, 14, GalsaTra.App.Theme.Tokens.Text, FontWeight.Regular, 3, clip: true);
                Preview.Margin = new Thickness(0, 2, 0, 0);
                stack.Children.Add(Preview);
            }
        }
        else if ((it.Objective ?? "").Length > 0)
        {
            Preview = Mx.Text(it.Objective, 14, GalsaTra.App.Theme.Tokens.Muted, FontWeight.Regular, 2, clip: true);
            Preview.Margin = new Thickness(0, 2, 0, 0);
            stack.Children.Add(Preview);
        }
        // The thumb sits at the foot of the text on a narrow card, so it
        // reads as that card's answer rather than floating at the top corner.
        if (Thumb != null && Compact)
        {
            Thumb.Margin = new Thickness(0, 8, 0, 0);
            Thumb.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            // Added after the preview so the measurement below counts the thumb in the row height.
            stack.Children.Add(Thumb);
        }
        Canvas.SetLeft(stack, TextX);
        Canvas.SetTop(stack, PadV);
        canvas.Children.Add(stack);

        if (Thumb != null && !Compact)
        {
            Canvas.SetLeft(Thumb, w - EdgePad - Thumb.Width);
            // Centres the 28 px thumb on a 21 px band: 18 + (21 - 28) / 2 = 14.5.
            Canvas.SetTop(Thumb, PadV + (21 - Thumb.Height) / 2);
            canvas.Children.Add(Thumb);
        }

        // The row height must be known now, so the stack is measured here before layout runs.
        stack.Measure(new Avalonia.Size(textW, double.PositiveInfinity));
        // There is a floor of 91 plus bottom padding. A 60 px stack gives max(78, 91) + 18 = 109;
        // a 120 px stack gives 138 + 18 = 156.
        var rowH = Math.Max(PadV + stack.DesiredSize.Height, 91) + PadV;
        canvas.Height = rowH;

        // Starts hidden; Sync shows it while the row is hovered or focused.
        _copy = new IconButton("copy", isRule ? "Copy rule" : "Copy plan", 28, 16) { IsVisible = false };
        _copy.Clicked += async () =>
        {
            // The copied text comes from the builder's copyText callback, not from the row itself.
            var text = copyText(it);
            Mx.LastCopied = text;
            _ = await Mx.CopyAsync(this, text);
            _copy.Done = true;
            DispatcherTimer.RunOnce(() => _copy.Done = false, TimeSpan.FromMilliseconds(1500));
        };
        Canvas.SetLeft(_copy, w - EdgePad - 28);
        // Pinned 8 px above the bottom edge, so it tracks the measured height.
        Canvas.SetTop(_copy, rowH - 28 - 8);
        canvas.Children.Add(_copy);

        Child = canvas;
        Height = rowH;

        // Anything without a child of its own opens the settings; the thumb
        // and the copy button keep their own hits.
        PointerEntered += (_, _) => SetHot(true);
        PointerExited += (_, _) => SetHot(false);
        PointerReleased += (_, e) =>
        {
            // CodeBox and VoteThumb mark their releases handled, so clicks on them never open the
            // row. Only the left button opens it.
            if (e.Handled || e.InitialPressMouseButton != MouseButton.Left) return;
            // Takes focus first so the row shows its focused look while Open runs.
            Focus();
            Open?.Invoke(this);
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                e.Handled = true;
                Open?.Invoke(this);
            }
            else if (e.Key == Key.C && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                // Ctrl+C copies the line of the focused row.
                e.Handled = true;
                // Stored in Mx.LastCopied and handed to Mx.CopyAsync, the same as the copy button,
                // but without the Done feedback.
                Mx.LastCopied = copyText(it);
                _ = Mx.CopyAsync(this, Mx.LastCopied);
            }
        };
        GotFocus += (_, _) => Sync();
        LostFocus += (_, _) => Sync();
    }

    public bool Hot => _hot;

    public void SetHot(bool v)
    {
        if (_hot == v) return;
        _hot = v;
        Sync();
    }

    public bool Unread { get; private set; }

    public void SetUnread(bool v)
    {
        // Mirrors what the constructor sets: the title weight and the "Unread" help text. Null
        // clears the help text.
        Unread = v;
        _title.FontWeight = v ? FontWeight.Bold : GalsaTra.App.Theme.Tokens.MediumWeight;
        AutomationProperties.SetHelpText(this, v ? "Unread" : null);
    }

    private void Sync()
    {
        var on = _hot || IsFocused;
        Background = Mx.B(on ? GalsaTra.App.Theme.Tokens.MutedBg : GalsaTra.App.Theme.Tokens.AppBg);
        _copy.IsVisible = on || IsFocused;
        // The title turns Primary on pointer hover only; keyboard focus changes just the
        // background and the copy button.
        _title.Foreground = Mx.B(_hot ? GalsaTra.App.Theme.Tokens.Primary : GalsaTra.App.Theme.Tokens.Heading);
    }
}

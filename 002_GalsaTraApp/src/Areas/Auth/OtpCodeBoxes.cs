/*
 * Renders a six-digit code entry as six display-only cells sitting behind one transparent input
 * that receives all keys, text input, paste and clicks. Every route (typed text, paste, the
 * TextBox's own edits, and text from the macOS native field) ends in Set, which cleans the text,
 * writes it to the input, mirrors it to the native field, then Refresh copies one digit into each
 * cell and marks the active box. The _setting flag stops Set's own text write from being handled a
 * second time as an edit. CodeCompleted fires once each time the code reaches six digits through
 * user input; _completedFired tracks this.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Interactivity;
using Avalonia.Automation;

namespace GalsaTra.App.Areas.Auth;

/// <summary>
/// Six 72px code boxes drawn over one hidden <see cref="TextBox"/> that takes all input.
/// <para/>
/// On macOS a native text field is placed in front of the boxes when available, so IME,
/// clipboard and accessibility go through the platform field. Typed, pasted and native text
/// is reduced to ASCII digits and kept to six.
/// </summary>
public sealed class OtpCodeBoxes : Canvas
{
    public const int Count = 6;
    public const double BoxSize = 72;
    public const double Gap = 12;
    public const string AccessibleName = "Verification code, 6 digits";
    /// <summary>
    /// Equals six boxes plus five gaps: 6 × 72 + 5 × 12 = 492.
    /// </summary>
    public static double TotalWidth => 492;

    private readonly TextBox _input;
    private readonly OtpCell[] _cells = new OtpCell[Count];
    /// <summary>
    /// True only while Set writes the input, so OnTextChanged ignores the change events that the
    /// write itself raises.
    /// </summary>
    private bool _setting;
    private bool _completedFired;
    /// <summary>
    /// Caret position reported by the native field, or -1 when none has been reported; Refresh uses
    /// it in place of the input's caret only while _nativeFocused is true.
    /// </summary>
    private int _nativeCaret = -1;
    private readonly MacOtpField? _native;
    private bool _nativeFocused;

    /// <summary>Optional clipboard reader used instead of the top-level clipboard.</summary>
    public Func<Task<string>>? ClipboardText;

    /// <summary>
    /// Index of the box drawn as active, 0 to 5, or -1 while neither the input nor the native field
    /// has focus.
    /// </summary>
    public int ActiveBox { get; private set; } = -1;
    public event Action? EnterPressed;
    public event Action? CodeCompleted;
    public event Action? CodeChanged;

    public OtpCodeBoxes()
    {
        Width = TotalWidth;
        Height = BoxSize;
        Background = Brushes.Transparent;
        for (var i = 0; i < Count; i++)
        {
            // Cells never take focus, tab stops or pointer hits, so every interaction reaches the
            // input that covers them.
            var c = new OtpCell
            {
                Width = BoxSize,
                Height = BoxSize,
                MinHeight = BoxSize,
                MaxLength = 1,
                FontSize = 27,
                FontWeight = GalsaTra.App.Theme.Tokens.MediumWeight,
                TextAlignment = TextAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(4, 0),
                AcceptsReturn = false,
                Focusable = false,
                IsTabStop = false,
                IsHitTestVisible = false
            };
            c.Classes.Add("sn");
            c.Height = BoxSize;
            // The raw view keeps the cells out of the automation tree, so assistive tools see only
            // the input named AccessibleName.
            AutomationProperties.SetAccessibilityView(c, AccessibilityView.Raw);
            // Box i starts at i × 84, so box 5 starts at 420 and ends at 492.
            SetLeft(c, i * (BoxSize + Gap));
            SetTop(c, 0);
            Children.Add(c);
            _cells[i] = c;
        }

        // The input is added after the cells, so it is drawn over them; its text, caret and
        // selection are transparent, leaving only the cells' digits visible. MaxLength caps it at
        // six characters.
        _input = new TextBox { Width = TotalWidth, Height = BoxSize, MinHeight = BoxSize, MaxLength = Count,
            AcceptsReturn = false, TextWrapping = TextWrapping.NoWrap, Padding = new Thickness(0),
            BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = Brushes.Transparent,
            CaretBrush = Brushes.Transparent, SelectionBrush = Brushes.Transparent,
            SelectionForegroundBrush = Brushes.Transparent, FontSize = 27,
            Cursor = new Cursor(StandardCursorType.Ibeam) };
        _input.Classes.Add("otp-input");
        AutomationProperties.SetName(_input, AccessibleName);

        // These three styles clear the background and border of the input's template border in its
        // normal, focused and pointer-over states.
        Styles.Add(Transparent(null));
        Styles.Add(Transparent(":focus"));
        Styles.Add(Transparent(":pointerover"));
        SetLeft(_input, 0);
        SetTop(_input, 0);
        Children.Add(_input);

        // macOS: a native text field is added in front of the input and the boxes.
        if (OperatingSystem.IsMacOS())
        {
            try
            {
                _native = new MacOtpField(this) { Width = TotalWidth, Height = BoxSize };
                SetLeft(_native, 0);
                SetTop(_native, 0);
                Children.Add(_native);   // added last = in front
            }
            catch
            {
                // The input and the cells remain the only editors, and every _native check below
                // fails.
                _native = null;   // AppKit bridge unavailable -> stay with the portable fields
            }
        }

        // Text input is taken on the tunnel, before the TextBox, and goes through Insert; Enter
        // raises EnterPressed.
        _input.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel, handledEventsToo: false);
        // Only Enter is handled here, so Backspace, Delete and the arrow keys keep the TextBox's
        // default behaviour and reach OnTextChanged through the text change.
        _input.AddHandler(InputElement.KeyDownEvent, OnKey, RoutingStrategies.Bubble, handledEventsToo: false);
        // The TextBox's own paste is cancelled; the clipboard text goes through PasteText instead.
        _input.AddHandler(TextBox.PastingFromClipboardEvent, (_, e) =>
        {
            e.Handled = true;
            PasteFromClipboard();
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
        // Registered with handledEventsToo so the box under the pointer is still chosen after the
        // TextBox has handled the release itself.
        _input.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        _input.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty) { OnTextChanged(); }
            else if (e.Property == TextBox.CaretIndexProperty || e.Property == InputElement.IsFocusedProperty)
            {
                Refresh();
            }
        };
        _input.GotFocus += (_, _) => Refresh();
        _input.LostFocus += (_, _) => Refresh();

        Refresh();
        return;

        // Builds a selector for the PART_BorderElement border inside an "otp-input" TextBox's
        // template, optionally narrowed to one pseudo-class; any other pseudo value gives the
        // unnarrowed selector.
        static Style Transparent(string? pseudo) => new(x =>
        {
        var s = x.OfType<TextBox>().Class("otp-input");
        if (pseudo == ":focus") { s = s.Class(":focus"); }
        else if (pseudo == ":pointerover") { s = s.Class(":pointerover"); }
            return s.Template().OfType<Border>().Name("PART_BorderElement");
        })
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                new Setter(Border.BorderThicknessProperty, new Thickness(0))
            }
        };
    }

    public TextBox Box(int i) => _cells[i];
    public TextBox Input => _input;
    /// <summary>
    /// Reads only ASCII digits from the input text, so a cleared or null text gives an empty code.
    /// </summary>
    public string Code => OnlyDigits(_input.Text);

    /// <summary>Empties the code and focuses the first box.</summary>
    public void Clear()
    {
        Set("", 0, byUser: false);
        // Reset after Set because Set with byUser false never touches the flag; this lets the next
        // six-digit entry raise CodeCompleted again.
        _completedFired = false;
        FocusBox(0);
    }

    /// <summary>
    /// Focuses the native field when available; otherwise focuses the input with the caret at
    /// box <paramref name="i"/>, clamped to the entered code.
    /// </summary>
    public void FocusBox(int i)
    {
        // With the native field available, i is ignored and the native field chooses its own caret
        // position.
        if (_native is { Available: true }) {
            _native.FocusNative();
            return;
        }
        try
        {
            _input.Focus();
            // The caret is clamped to the digits entered, so no gap can be left: with "12"
            // entered, FocusBox(4) puts the caret at 2.
            var idx = Math.Max(0, Math.Min(i, Code.Length));
            _input.SelectionStart = _input.SelectionEnd = idx;
            _input.CaretIndex = idx;
            Refresh();
        }
        catch { }
    }

    /// <summary>Focuses the input with the caret after the entered code.</summary>
    public void FocusInput()
    {
        FocusBox(Count);
    }

    // ---- IME / typed text ---------------------------------------------------------------------
    private void OnTextInput(object? sender, TextInputEventArgs e)
    {
        // Marked handled so the TextBox does not insert the raw text itself; Insert filters it and
        // writes the result.
        e.Handled = true;
        Insert(e.Text!, byUser: true);
    }

    /// <summary>Raises a text-input event on the input, as typing would.</summary>
    public void TypeText(string text) => _input.RaiseEvent(new TextInputEventArgs { Text = text, RoutedEvent = InputElement.TextInputEvent, Source = _input });
    /// <summary>Paste text at the caret. Shared with the real Paste shortcut.</summary>
    public void PasteText(string text) => Insert(text, byUser: true);

    /// <summary>
    /// The method is async void, so every failure has to be caught inside it; ClipboardText, when
    /// set, replaces the top-level clipboard.
    /// </summary>
    private async void PasteFromClipboard()
    {
        try
        {
            string? clip;
            if (ClipboardText is { } read) { clip = await read(); }
            else
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard is null) { return; }
                clip = await clipboard.TryGetTextAsync();
            }
            if (!string.IsNullOrEmpty(clip)) { PasteText(clip); }
        }
        catch { /* empty/disallowed clipboard: leave the code unchanged */ }
    }

    /// <summary>Writes the digits of <paramref name="text"/> starting at <paramref name="fromIdx"/>,
    /// overwriting digits already there.</summary>
    public void Spread(string text, int fromIdx)
    {
        if (string.IsNullOrEmpty(text)) { return; }
        // The start is clamped to the code length, so digits are appended rather than leaving a
        // gap.
        var start = Math.Max(0, Math.Min(fromIdx, Code.Length));
        Insert(text, byUser: false, caretOverride: start);
        // Insert ran with byUser false, so no CodeCompleted was raised; marking a full code as
        // already fired also holds the event back for later user edits until the code drops below
        // six digits.
        _completedFired = Code.Length == Count;
    }

    /// <summary>
    /// Replace a selection (or overwrite from the caret) with the digits of <paramref name="text"/>,
    /// keeping at most six. Six or more digits replace the whole code.
    /// </summary>
    private void Insert(string text, bool byUser, int caretOverride = -1)
    {
        // Map any decimal digits to ASCII first.
        var digits = NormalizeDigits(text);
        // Text with no digits, such as letters or an empty paste, leaves the code and caret
        // unchanged.
        if (digits.Length == 0) { return; }
        // Six or more digits replace the whole code: "Code: 123-456" gives "123456" with the caret
        // at the end, whatever was selected.
        if (digits.Length >= Count)
        {
            var otpOrBackupCode = ExtractCode(text);
            Set(otpOrBackupCode, otpOrBackupCode.Length, byUser);
            return;
        }
        var cur = Code;
        int insertAt;
        if (caretOverride >= 0)
        {
            insertAt = Math.Min(caretOverride, cur.Length);
        }
        else
        {
            var selStart = Math.Min(_input.SelectionStart, _input.SelectionEnd);
            var selEnd = Math.Max(_input.SelectionStart, _input.SelectionEnd);
            // A selection within the code is removed first and the digits are written where it
            // began, for example "12345" with "234" selected and "9" typed becomes "195".
            if (selEnd > selStart && selStart >= 0 && selEnd <= cur.Length)
            {
                cur = cur.Remove(selStart, selEnd - selStart).Insert(selStart, digits);
                insertAt = selStart;
            }
            else
            {
                insertAt = Math.Max(0, Math.Min(_input.CaretIndex, cur.Length));
            }
        }
        var s = new StringBuilder(cur);
        var pt = insertAt;
        foreach (var ch in digits)
        {
            // Writing stops at box 6, so surplus digits are dropped: "1234" with the caret at 3
            // and "789" inserted becomes "123789".
            if (pt >= Count) { break; }
            // Digits overwrite rather than shift: "12345" with the caret at 2 and "9" typed
            // becomes "12945", and the caret moves to 3.
            if (pt < s.Length) { s[pt] = ch; }
            else { s.Append(ch); }
            pt++;
        }
        Set(s.ToString(), pt, byUser);
    }

    private void Set(string code, int caret, bool byUser)
    {
        code = OnlyDigits(code);
        // Trimming after OnlyDigits keeps the input within Count even when a longer string is
        // passed in.
        if (code.Length > Count) { code = code[..Count]; }
        _setting = true;
        try
        {
            if ((_input.Text ?? "") != code) { _input.Text = code; }
            var c = Math.Max(0, Math.Min(caret, code.Length));
            _input.SelectionStart = _input.SelectionEnd = c;
            _input.CaretIndex = c;
        }
        finally { _setting = false; }
        // Sending the cleaned code back to the native field keeps both editors showing the same
        // digits.
        if (_native is { Available: true }) { _native.SetNativeText(code); }
        Refresh();
        CodeChanged?.Invoke();
        // Programmatic sets (Clear, Spread) raise CodeChanged but never CodeCompleted.
        if (byUser) { CheckCompleted(); }
    }

    /// <summary>Applies raw text from the native field with the same normalization as typed
    /// input and returns the resulting code.</summary>
    internal string ApplyNativeText(string raw)
    {
        var normalized = NormalizeDigits(raw);
        // Follows the same rule as Insert: six or more digits go through ExtractCode, and fewer
        // digits replace the whole code with the caret at the end.
        var code = normalized.Length >= Count ? ExtractCode(raw) : normalized;
        Set(code, code.Length, byUser: true);
        return Code;
    }
    internal void SetNativeFocus(bool focused, int caret)
    {
        // Skips the Refresh when neither the focus state nor the caret has changed.
        if (_nativeFocused == focused && _nativeCaret == caret) { return; }
        _nativeFocused = focused;
        _nativeCaret = caret;
        Refresh();
    }

    private void OnTextChanged()
    {
        if (_setting) { return; }
        var raw = _input.Text ?? "";
        var digits = NormalizeDigits(raw);
        if (digits.Length > Count) { digits = digits[..Count]; }
        // The TextBox's own edits can leave non-digits or other-script digits; writing back the
        // cleaned text goes through Set, which raises the events, so this branch returns early.
        if (digits != raw) { Set(digits, _input.CaretIndex, byUser: true); return; }
        Refresh();
        CodeChanged?.Invoke();
        CheckCompleted();
    }

    private void CheckCompleted()
    {
        if (Code.Length == Count)
        {
            // Returns when the event already fired for this full code, so re-entering the sixth
            // digit without first shortening the code stays silent.
            if (_completedFired) { return; }
            _completedFired = true;
            CodeCompleted?.Invoke();
        }
        else
        {
            _completedFired = false;
        }
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            EnterPressed?.Invoke();
            return;
        }
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Focus the box under the pointer on the 72/12 grid.
        try
        {
            var x = e.GetPosition(this).X;
            // The column comes from the 84px pitch: x = 100 gives floor(100 / 84) = 1; a click in
            // a gap counts toward the box on its left, and FocusBox clamps the index to the
            // entered code.
            var i = (int)Math.Floor(x / (BoxSize + Gap));
            FocusBox(i);
        }
        catch { }
    }

    private void Refresh()
    {
        var s = Code;
        var hasFocus = _input.IsFocused || _nativeFocused;
        // Uses the native caret while the native field has focus, clamped to the code length.
        var pos = Math.Max(0, Math.Min(_nativeFocused && _nativeCaret >= 0 ? _nativeCaret : _input.CaretIndex, s.Length));
        // With the caret after a full code, pos is 6 and the last box stays active.
        var active = hasFocus ? Math.Min(pos, Count - 1) : -1;
        ActiveBox = active;
        for (var i = 0; i < Count; i++)
        {
            var t = i < s.Length ? s[i].ToString() : "";
            var cell = _cells[i];
            if ((cell.Text ?? "") != t) { cell.Text = t; }
            // The active cell shows its caret after its digit only when the caret is past the last
            // digit (a full code); otherwise it shows the caret before its content.
            var filledActive = i == active && pos >= s.Length && t.Length > 0;
            cell.SetActive(i == active, filledActive ? 1 : 0);
        }
    }

    /// <summary>
    /// Extracts the code from pasted or delivered text. Decimal digits of any script are mapped
    /// to ASCII; a group of three digits, an optional space, no-break space or hyphen and three more
    /// digits is taken as the code, otherwise the first six digits are used.
    /// </summary>
    public static string ExtractCode(string? text)
    {
        if (string.IsNullOrEmpty(text)) { return ""; }

        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            var value = System.Globalization.CharUnicodeInfo.GetDecimalDigitValue(ch);
            // Digits are mapped to ASCII but other characters are kept, so the separators stay
            // available for Isolated.
            sb.Append(value is >= 0 and <= 9 ? (char)('0' + value) : ch);
        }
        var ascii = sb.ToString();
        var separated = Isolated.Match(ascii);
        if (separated.Success) {
            // For "Code 123 456." the groups "123" and "456" give "123456"; "9123 456" fails the
            // lookbehind and falls back to the first six digits, "912345".
            return separated.Groups[1].Value + separated.Groups[2].Value;
        }

        // No isolated group: keep the first six digits.
        var digits = OnlyDigits(ascii);
        return digits.Length <= Count ? digits : digits[..Count];
    }

    /// <summary>Keeps only decimal digits, each mapped to its ASCII digit.</summary>
    public static string NormalizeDigits(string? text)
    {
        if (string.IsNullOrEmpty(text)) { return ""; }
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            var value = System.Globalization.CharUnicodeInfo.GetDecimalDigitValue(ch);
            // Other-script decimal digits are converted, for example Arabic-Indic digits become
            // "0" to "9", and everything else is dropped.
            if (value is >= 0 and <= 9) { sb.Append((char)('0' + value)); }
        }
        return sb.ToString();
    }

    private static string OnlyDigits(string? text)
    {
        if (string.IsNullOrEmpty(text)) { return ""; }
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // Unlike NormalizeDigits, only ASCII digits pass; this is used on text that has
            // already been normalized.
            if (ch >= '0' && ch <= '9') { sb.Append(ch); }
        }
        return sb.ToString();
    }

    // Two groups of three digits, optionally split by one space, no-break space or hyphen,
    // not part of a longer digit run.
    private static readonly System.Text.RegularExpressions.Regex Isolated =
        new("(?<!\\d[ \u00A0\\-]?)(\\d{3})[ \u00A0\\-]?(\\d{3})(?![ \u00A0\\-]?\\d)",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private sealed class OtpCell : TextBox
    {
        private TextPresenter? _presenter;
        private bool _active;
        /// <summary>
        /// Reusing the TextBox style key gives cells the standard TextBox template and styles,
        /// including the PART_TextPresenter found below.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(TextBox);
        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            _presenter = e.NameScope.Find<TextPresenter>("PART_TextPresenter");
            ApplyCaret();
        }
        internal void SetActive(bool active, int caretIndex)
        {
            // Refresh passes 0 or 1, putting the cell caret before or after its single character.
            if (CaretIndex != caretIndex) { CaretIndex = caretIndex; }
            if (_active == active)
            {
                // When the state is unchanged, an active cell has its caret shown again; an
                // inactive one is left alone.
                if (active) { ApplyCaret(); }
                return;
            }
            _active = active;
            // Setting :focus by hand gives the active cell the focused look, even though cells
            // never take real focus.
            PseudoClasses.Set(":focus", active);
            ApplyCaret();
        }
        private void ApplyCaret()
        {
            // Before the template is applied there is no presenter; OnApplyTemplate calls this
            // again once it exists.
            if (_presenter is null) { return; }
            if (_active) { _presenter.ShowCaret(); }
            else { _presenter.HideCaret(); }
        }
    }
}

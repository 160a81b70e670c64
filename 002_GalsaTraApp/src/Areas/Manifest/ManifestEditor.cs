/*
 * Builds a manifest add/edit dialog in code and returns the user's outcome as a task. Callers add
 * text, multiline and combo fields in display order, assign the Validate, BuildBody, Check and
 * optional Unchanged delegates, and then call ShowAsync. Save runs these delegates in a fixed
 * order: the unchanged check, then validation, then building the body, then the duplicate check. A
 * non-clean verdict is shown in a banner and arms a second "Save anyway" click. Any later edit
 * disarms it. Finish pops the overlay layer and completes the task with the body, "" for an
 * unchanged close, or null for a cancel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Manifest;

// The manifest add/edit dialog: a 600px content column, a duplicate-check banner,
// fields directly under their labels, and a Save / "Save anyway" footer — one dialog
// for entry and editing.
internal sealed class ManifestEditor
{
    public const double W = 600d;       // dialog width, capped at 600
    public const double ComboMin = 200d; // two comboboxes share a row only at least this wide
    public const double ComboGap = 20d;  // h-spacing between shared-row fields
    public const double DescMinH = 112d;
    public const double DescMaxH = 1600d;
    private readonly string _saveText;

    /// <summary>
    /// Receives every field row in the order the Add calls and FlushPending append them.
    /// </summary>
    private readonly StackPanel _fields;
    private readonly Border _bannerHost;
    private readonly Button _save;
    private readonly Button _cancel;
    private readonly TextBlock _title;
    /// <summary>
    /// Holds label/combo pairs from AddCombo until FlushPending lays them out, so that two
    /// neighbouring combos can share one row.
    /// </summary>
    private readonly List<(TextBlock, Control)> _pending; // consecutive combos/dropdowns
    /// <summary>
    /// Created by ShowAsync and completed once by Finish; later TrySetResult calls are no-ops.
    /// </summary>
    private TaskCompletionSource<string> _tcs;
    private Control _layer;
    private OverlayHost _host;
    /// <summary>
    /// Set after a check produced a verdict, so the next Save submits without re-checking; Changed
    /// clears it.
    /// </summary>
    private bool _anyway;
    /// <summary>
    /// True only while Check is awaited, so that Save cannot start a second check through a click,
    /// Enter or Ctrl+Enter in the meantime.
    /// </summary>
    private bool _busy;
    private string _bannerText;

    /// <summary>Validation: returns the red-danger banner text, or null when valid.</summary>
    public Func<string> Validate;
    /// <summary>The framed manifest body built from the dialog contents.</summary>
    public Func<string> BuildBody;
    /// <summary>The plan/check-add exchange - run before the first save; null disables the check.</summary>
    public Func<Task<PlanCheckResult>> Check;
    /// <summary>Optional: true -> Save closes as unchanged, no check round trip (edit case).</summary>
    public Func<bool> Unchanged;

    // every text field added to the editor
    public readonly List<TextBox> TextFields;

    public Border Dialog { get; }
    // The body the editor actually submitted (edit case) - the panel saves exactly this so
    // the duplicate verdict and the save payload can never drift apart.
    public string SavedBody { get; private set; }

    // ---- probes: the dialog's state ----
    public bool BannerShown { get { return _bannerHost.IsVisible; } }
    /// <summary>
    /// Returns "" when the banner is hidden, even if _bannerText still holds the text of an earlier
    /// banner.
    /// </summary>
    public string BannerText { get { return BannerShown ? _bannerText : ""; } }
    public string SaveText { get { return _save.Content as string; } } // "Save" <-> "Save anyway"
    public string TitleText { get { return _title.Text; } }
    
    /// <summary>
    /// Builds the whole visual tree up front, so the Add methods only append rows to _fields and
    /// Save only toggles the banner and the button state.
    /// </summary>
    public ManifestEditor(string title, string saveText)
    {
        _fields = new StackPanel { Spacing = ComboGap };
        // IsVisible is set by ShowBanner, so collapse must be explicit up front —
        // an always-visible empty host with its own margin reads as extra padding below the fields
        _bannerHost = new Border { IsVisible = false, Margin = new Thickness(30, 0, 30, ComboGap) };
        _pending = new List<(TextBlock, Control)>();
        _bannerText = "";
        TextFields = new List<TextBox>();
        _saveText = saveText;
        _title = new TextBlock
        {
            Text = title ?? "",
            FontSize = 22, FontWeight = FontWeight.Bold,
            FontFamily = Mx.Family,
            Foreground = Mx.B(Tokens.Heading),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(30, 15),
        };
        _cancel = StyledDialog.MakeButton("Cancel", DialogButtonKind.Default);
        // NaN clears any fixed width, so the button sizes to its label with at least 110px.
        _cancel.Width = double.NaN; _cancel.MinWidth = 110; // natural width, one-line label
        // Cancel and Escape both complete the task with null.
        _cancel.Click += (s, e) => Finish(null);
        _save = new Button { Content = saveText };
        _save.Classes.Add("primary");
        _save.Click += async (s, e) => await Save();
        var headerLine = Mx.B(Tokens.Border);
        var header = new Border
        {
            BorderBrush = headerLine, BorderThickness = new Thickness(0, 0, 0, 1),
            Child = _title,
        };
        // Save at the right, Cancel left of it
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(30, 15),
        };
        actions.Children.Add(_cancel);
        actions.Children.Add(_save);
        var footer = new Border
        {
            BorderBrush = headerLine, BorderThickness = new Thickness(0, 1, 0, 0),
            Child = actions,
        };
        var body = new StackPanel();
        body.Children.Add(new Border
        {
            Padding = new Thickness(30, 30, 30, 30),
            Child = _fields,
        });
        body.Children.Add(_bannerHost);
        // With horizontal scrolling disabled, the fields take the viewport width and wrap instead
        // of scrolling sideways.
        var scroll = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        var dock = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        dock.Children.Add(header);
        dock.Children.Add(footer);
        // DockPanel fills the remaining space with its last child, so the scroll area must be
        // added after the header and footer to take the middle and scroll there.
        dock.Children.Add(scroll);
        Dialog = new Border
        {
            Background = Mx.B(Tokens.Bg), BorderBrush = headerLine, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(0),
            MaxWidth = W, Width = W,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16),
            Child = dock,
        };
        // Escape cancels anywhere in the dialog; Ctrl+Enter saves from any field,
        // including the multi-line description.
        Dialog.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; Finish(null); return; }
            // The returned task is not awaited here; the _busy flag in Save still blocks a second
            // check from starting while one is pending.
            if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Control)) { e.Handled = true; Save(); }
        };
    }
    
    private TextBlock Label(string t)
    {
        return new TextBlock { Text = t, FontSize = 14, FontFamily = Mx.Family, Foreground = Mx.B(Tokens.Heading), Margin = new Thickness(0, 0, 0, 5) };
    }
    // muted hint under a field
    private TextBlock Hint(string t)
    {
        return new TextBlock
        {
            Text = t, FontSize = 13, FontFamily = Mx.Family, Foreground = Mx.B(Tokens.Muted),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0),
        };
    }
    // lay out the buffered combos: two per row when both fit the 540 column, else each
    // with its own label
    private void FlushPending()
    {
        // Example with the constants: inner = 600 - 60 = 540, and (540 - 20) / 2 = 260 >= 200, so
        // a pair of combos goes into one "*,20,*" grid at columns 0 and 2.
        if (_pending.Count == 0) { return; }
        // The buffer is copied and cleared before layout, so the pending list is empty again when
        // the next AddCombo call arrives.
        var items = new List<(TextBlock, Control)>(_pending);
        _pending.Clear();
        double inner = W - 60;
        if (items.Count > 1 && (inner - ComboGap) / 2d >= ComboMin)
        {
            for (int r = 0; r < items.Count; r += 2)
            {
                var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*," + ComboGap.ToString() + ",*") };
                for (int i = 0; r + i < items.Count && i < 2; i++)
                {
                    var cell = new StackPanel { Children = { items[r + i].Item1, items[r + i].Item2 } };
                    Grid.SetColumn(cell, i * 2);
                    grid.Children.Add(cell);
                }
                _fields.Children.Add(grid);
            }
        }
        else
        {
            foreach (var it in items) { _fields.Children.Add(new StackPanel { Children = { it.Item1, it.Item2 } }); }
        }
    }
    // confirm-again state must not survive an edit
    private void Changed()
    {
        // Only resets state when something is armed or shown, so ordinary typing does nothing
        // else. It also hides a validation banner and restores the caller's Save label.
        if (_anyway || BannerShown)
        {
            _anyway = false;
            _bannerHost.IsVisible = false;
            _save.Content = _saveText;
        }
    }
    public TextBox AddText(string label, string value, string hint)
    {
        // Flushing first keeps the earlier combos above this field, in the order they were added.
        FlushPending();
        var input = new TextBox { Classes = { "sn" }, Text = value ?? "", PlaceholderText = hint, FontSize = 14 };
        AutomationProperties.SetName(input, label);
        TextFields.Add(input);
        input.KeyDown += (s, e) =>
        {
            // Plain Enter saves from a single-line field. Ctrl+Enter is left unhandled here, so it
            // bubbles to the dialog handler and saves only once.
            if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Control)) { e.Handled = true; Save(); }
        };
        input.TextChanged += (s, e) => Changed();
        var field = new StackPanel();
        field.Children.Add(Label(label));
        field.Children.Add(input);
        _fields.Children.Add(field);
        return input;
    }
    /// <summary>
    /// Has no Enter handler, so Enter inserts a newline (AcceptsReturn) and only Ctrl+Enter saves.
    /// With Height set to NaN, the box grows with its content between minH and maxH.
    /// </summary>
    public TextBox AddMultiline(string label, string value, string hint, double minH, double maxH)
    {
        FlushPending();
        var input = new TextBox
        {
            Classes = { "sn" }, Text = value ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            FontSize = 14, Height = double.NaN, MinHeight = minH, MaxHeight = maxH,
            VerticalContentAlignment = VerticalAlignment.Top, Padding = new Thickness(10, 8),
        };
        AutomationProperties.SetName(input, label);
        TextFields.Add(input);
        input.TextChanged += (s, e) => Changed();
        var field = new StackPanel();
        field.Children.Add(Label(label));
        field.Children.Add(input);
        if (!string.IsNullOrEmpty(hint))
        {
            field.Children.Add(Hint(hint));
        }
        _fields.Children.Add(field);
        return input;
    }
    public ComboBox AddCombo(string label, string[] items, int selected, bool newRow)
    {
        // With newRow false, the combo joins the buffer of the previous combo and can share its
        // row; with true, the earlier combos are laid out first.
        if (newRow) { FlushPending(); } // start a new row
        var combo = new ComboBox
        {
            ItemsSource = items, SelectedIndex = Math.Max(0, selected),
            Height = 40, HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 14,
            CornerRadius = new CornerRadius(5), BorderBrush = Mx.B(Tokens.Border), Background = Mx.B(Tokens.Bg),
            MaxDropDownHeight = 420, // a full page of rows, not the framework's 8-row cap
        };
        AutomationProperties.SetName(combo, label);
        combo.SelectionChanged += (s, e) => Changed();
        _pending.Add((Label(label), combo));
        return combo;
    }
    
    private void ShowBanner(string text, Tone tone)
    {
        _bannerText = text ?? "";
        // Replaces the previous alert each time, so only one banner is ever shown.
        _bannerHost.Child = AlertBox.Create(_bannerText, tone);
        _bannerHost.IsVisible = true;
    }

    public async Task Save()
    {
        // Order matters: an unchanged edit skips validation, and validation runs before BuildBody
        // and before any check.
        if (_busy) { return; }
        // An unchanged edit closes without the check round trip — no banner, nothing saved.
        if (Unchanged != null && Unchanged())
        {
            SavedBody = null;
            Finish(""); // not null — the caller distinguishes "closed" (no banner) from "cancelled"
            return;
        }
        // A null Validate counts as valid.
        string error = Validate != null ? Validate() : null;
        if (error != null)
        {
            ShowBanner(error, Tone.Danger);
            return;
        }
        // BuildBody must be assigned by the time a Save gets past validation.
        string body = BuildBody();
        // The second Save (only shown when the previous attempt collected a verdict) submits
        // as-is — the operator already saw the result; re-running the check would loop forever.
        if (_anyway)
        {
            SavedBody = body;
            Finish(body);
            return;
        }
        _busy = true;
        _save.IsEnabled = false;
        _save.Content = "Saving...";
        PlanCheckResult result;
        // An exception from Check becomes a "transport" result carrying its message, so it ends in
        // the banner instead of escaping the click handler.
        try { result = Check != null ? await Check() : null; }
        catch (Exception ex) { result = new PlanCheckResult { Code = "transport", Error = ex.Message }; }
        // Busy state is cleared before the verdict is read, so the "Save anyway" click is
        // accepted.
        _busy = false;
        _save.IsEnabled = true;
        if (ManifestProtocol.SaveDirectly(result))
        {
            SavedBody = body;
            Finish(body);
            return;
        }
        // duplicate / name-taken / transport -> verdict IN the dialog, second Save submits
        _anyway = true;
        _save.Content = "Save anyway";
        // A duplicate verdict gets a warning tone; name-taken, transport and every other verdict
        // get danger.
        ShowBanner(ManifestProtocol.CheckBanner(result), result.Verdict == "duplicate" ? Tone.Warning : Tone.Danger);
    }

    // Pushes a veil layer onto the owner's overlay host. The Task result is the body
    // (Save), "" when closed as unchanged, or null on cancel.
    public Task<string> ShowAsync(Visual owner)
    {
        // Lays out any combos added after the last text field, which would otherwise never appear.
        FlushPending();
        _tcs = new TaskCompletionSource<string>();
        _host = OverlayHost.Find(owner);
        // Without an overlay host, nothing is shown and the task completes at once with null, the
        // same as a cancel.
        if (_host == null) { _tcs.TrySetResult(null); return _tcs.Task; }
        double hostW = owner.Bounds.Width > 0 ? owner.Bounds.Width : W;
        // Width = clamp(hostW - 2 * gutter, 280, 600); an owner not yet measured (width 0) counts
        // as 600 wide.
        Dialog.Width = Math.Max(280, Math.Min(W, hostW - 2 * Mx.Gutter(hostW)));
        _layer = StyledDialog.Veil(Dialog, () => { });
        _host.Push(_layer);
        return _tcs.Task;
    }
    // Lays out the pending combo rows before the dialog shows.
    public void Prepare() { FlushPending(); }
    private void Finish(string result)
    {
        // Pops only when a layer was pushed; clearing _layer afterwards makes a repeated Finish
        // skip the pop.
        if (_layer != null && _host != null)
        {
            _host.Pop(_layer);
        }
        _layer = null;
        _tcs?.TrySetResult(result);
    }
}

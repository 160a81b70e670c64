/*
 * Builds the chat message composer as one control and talks to its host only through events: it
 * raises SendRequested, EditCancelled, TextEdited, AttachRequested and RemoveRequested, and never
 * changes its own files or clears its own text after a send. The host drives its state through
 * AttachAllowed, TextRequired, Busy, SetFiles, SetDraft, SetError, SetProgress and the edit
 * methods. Each of these setters ends in ShowAttachParts or UpdateEnabled, so the attach button,
 * the chips and the Send button are worked out again from the current fields after every change.
 * The edit id decides the mode: while it is set, the attach button and the chips are hidden, and
 * the button reads Save.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Syndication;

/// <summary>
/// The message composer: a wrapping text box that grows to five lines
/// then scrolls, an attach button, removable file chips, and a Send
/// button that reads "Save" in edit mode. Return sends, ⇧Return breaks
/// a line, Escape leaves edit mode.
/// </summary>
internal sealed class ChatComposer : Border
{
    /// <summary>
    /// Given to the TextBox as its MaxLines, so the box grows with its text up to five lines and
    /// then scrolls instead of growing further.
    /// </summary>
    public const int MaxLines = 5;

    /// Validation shows at most this many lines.
    public const int MaxErrorLines = 3;

    private readonly TextBox _box;
    private readonly Button _send;
    private readonly TextBlock _err, _prog;
    private readonly TextBlock _editLbl;
    private readonly TextLink _editCancel;
    private readonly IconButtonSn _clip;
    private readonly WrapPanel _chips;
    private readonly StackPanel _editRow;
    private bool _attachAllowed, _busy;
    /// <summary>
    /// True only inside SetDraft while the text is assigned, so the TextChanged handler skips
    /// TextEdited for those programmatic changes; a finally block resets it.
    /// </summary>
    private bool _filling;          // SetDraft doesn't count as an edit
    private bool _textRequired;      // text needed even when files are attached
    /// <summary>
    /// Replaced as a whole by SetFiles and never changed in place; the Files getter hands out a
    /// copy.
    /// </summary>
    private List<ChatModel.Pick> _files = new();
    /// <summary>
    /// An empty string means "not editing"; Editing only tests its length.
    /// </summary>
    private string _editId = "";

    /// <summary>
    /// Carries the raw, untrimmed box text; the composer keeps the draft and the files, so the host
    /// must clear them itself.
    /// </summary>
    public event Action<string>? SendRequested;
    public event Action? EditCancelled;
    /// Fires when the human changes the text by hand (typing, paste, cut),
    /// never for SetDraft.
    public event Action<string>? TextEdited;
    public event Action? AttachRequested;
    /// <summary>
    /// The chip stays until the host calls SetFiles with a new list.
    /// </summary>
    public event Action<ChatModel.Pick>? RemoveRequested;

    public ChatComposer(string cue)
    {
        Background = SynUi.B(Tokens.Bg);
        BorderBrush = SynUi.B(Tokens.Border);
        BorderThickness = new Thickness(0, 1, 0, 0);
        Padding = new Thickness(16, 8, 16, 10);

        var col = new StackPanel();

        // Edit mode: its label and Cancel link, above the validation line
        _editLbl = SynUi.Para("Editing your message", 13, Tokens.Muted, 1, SynUi.Medium, true);
        // The bool from CancelEdit is discarded here; outside edit mode the click does nothing.
        _editCancel = new TextLink("Cancel", () => CancelEdit()) { FontSize = 13 };
        AutomationProperties.SetName(_editCancel, "Cancel editing");
        _editRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            IsVisible = false,
            Margin = new Thickness(0, 0, 0, 4),
        };
        _editRow.Children.Add(_editLbl);
        _editRow.Children.Add(_editCancel);
        col.Children.Add(_editRow);

        // Validation line
        _err = SynUi.Para("", 13, Tokens.Danger, 3, null, true) ;
        _err.IsVisible = false;
        _err.Margin = new Thickness(0, 0, 0, 2);
        AutomationProperties.SetName(_err, "Error");
        col.Children.Add(_err);
        // Upload progress, above the file chips.
        _prog = SynUi.Para("", 13, Tokens.Muted, 1, null, true);
        _prog.IsVisible = false;
        _prog.Margin = new Thickness(0, 0, 0, 2);
        AutomationProperties.SetName(_prog, "Upload progress");
        col.Children.Add(_prog);

        // The attached files, as chips, just above the box
        _chips = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            IsVisible = false,
            Margin = new Thickness(0, 0, 0, 8),
            ItemSpacing = 6,
            LineSpacing = 6,
        };
        AutomationProperties.SetName(_chips, "Attached files");
        col.Children.Add(_chips);

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        _clip = new IconButtonSn("attach", "Attach files", 32, 32, 16)
        {
            IsVisible = false,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 6, 4),
        };
        _clip.Click += () =>
        {
            // Checked again at click time, so a click that arrives while busy or in edit mode does
            // nothing even if the button is still on screen.
            if (!_busy && ClipShown) AttachRequested?.Invoke();
        };

        // The box — wrapping, grows to MaxLines then scrolls
        _box = new TextBox
        {
            PlaceholderText = cue,
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxLines = MaxLines,
            MaxLength = 4000,
            FontSize = 14,
            Foreground = SynUi.B(Tokens.Text),
            MinHeight = 40,
            // Default is Stretch: a single-line message floats a few
            // pixels above the centre of the grown box; Center pins it
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(12, 9),
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(1),
        };
        _box.Classes.Add("sn");
        // No fixed height; the box sizes to its text
        _box.Height = double.NaN;
        AutomationProperties.SetName(_box, "Message");
        // Every change, SetDraft included, works out Send's enabled state again, but only hand
        // edits raise TextEdited.
        _box.TextChanged += (s, e) =>
        {
            UpdateEnabled();
            if (!_filling) TextEdited?.Invoke(_box.Text ?? "");
        };
        // Return sends/applies; ⇧Return breaks a line; Escape leaves edit mode
        _box.AddHandler(InputElement.KeyDownEvent, (s, e) =>
        {
            // The handler is on the tunnel route, so it runs before the TextBox's own key
            // handling. Marking plain Return as handled stops AcceptsReturn from adding a newline,
            // even when Send then does nothing. Shift+Return is left alone, so the box inserts the
            // line break.
            if (e.Key == Key.Enter && (e.KeyModifiers & KeyModifiers.Shift) == 0)
            {
                e.Handled = true;
                Send();
            }
            else if (e.Key == Key.Escape && CancelEdit())
            {
                // Escape is handled only when CancelEdit returns true, so outside edit mode it
                // keeps travelling to parent handlers.
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);

        // Send — the label fits the mode: "Send" / "Save"
        _send = new Button
        {
            Content = "Send",
            IsEnabled = false,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
            Margin = new Thickness(10, 0, 0, 0),
        };
        _send.Classes.Add("primary");
        AutomationProperties.SetName(_send, "Send the message");
        _send.Click += (s, e) => Send();

        Grid.SetColumn(_clip, 0);
        Grid.SetColumn(_box, 1);
        Grid.SetColumn(_send, 2);
        row.Children.Add(_clip);
        row.Children.Add(_box);
        row.Children.Add(_send);
        col.Children.Add(row);

        Child = col;
    }

    public TextBox Box => _box;
    public Button SendButton => _send;
    public IconButtonSn AttachButton => _clip;
    public string EditingId => _editId;
    public bool Editing => _editId.Length > 0;
    public string ErrorText => _err.IsVisible ? _err.Text : "";
    public string ProgressText => _prog.IsVisible ? _prog.Text : "";
    /// <summary>
    /// A new list on every read, so callers cannot change the composer's files.
    /// </summary>
    public List<ChatModel.Pick> Files => new(_files);
    /// <summary>
    /// Counts the chips even while the panel is hidden in edit mode.
    /// </summary>
    public int ChipCount => _chips.Children.Count;
    public string Draft => _box.Text ?? "";
    public bool AttachAllowed
    {
        get => _attachAllowed;
        set { _attachAllowed = value; ShowAttachParts(); }
    }

    /// <summary>
    /// In edit mode both are false whatever AttachAllowed or the file count say; the files stay in
    /// _files and show again when editing ends.
    /// </summary>
    private bool ClipShown => _attachAllowed && !Editing;
    private bool ChipsShown => _files.Count > 0 && !Editing;

    /// When false, attached files alone can be sent without text.
    public bool TextRequired
    {
        get => _textRequired;
        set { _textRequired = value; UpdateEnabled(); }
    }

    public bool Busy
    {
        get => _busy;
        // Read-only rather than disabled, so the text stays visible; ShowAttachParts then disables
        // the clip, every chip and Send.
        set { _busy = value; _box.IsReadOnly = value; ShowAttachParts(); }
    }

    /// <summary>
    /// Recalculates all attach-related visibility from the fields; every change to _attachAllowed,
    /// _busy, _files or _editId calls it.
    /// </summary>
    private void ShowAttachParts()
    {
        _clip.IsVisible = ClipShown;
        _clip.IsEnabled = !_busy;
        _chips.IsVisible = ChipsShown;
        foreach (Control c in _chips.Children)
            c.IsEnabled = !_busy; // remove ✕ — not while busy
        UpdateEnabled();
    }

    /// <summary>
    /// Whitespace-only text never counts. Example: text "  " with one file, TextRequired false,
    /// attach allowed and not editing gives true; the same case in edit mode gives false, because
    /// ChipsShown is false.
    /// </summary>
    private bool CanSend =>
        !_busy && ((_box.Text ?? "").Trim().Length > 0
            || (!_textRequired && ChipsShown && _attachAllowed));

    private void UpdateEnabled()
    {
        // The null check covers any call made before _send is assigned in the constructor.
        if (_send != null) _send.IsEnabled = CanSend;
    }

    /// Fills the draft from a suggestion — the human can still edit it.
    public void SetDraft(string t)
    {
        _filling = true;
        try
        {
            _box.Text = t ?? "";
            // Puts the caret after the filled text so typing continues at its end.
            _box.CaretIndex = (_box.Text ?? "").Length;
        }
        finally
        {
            _filling = false;
        }
        // Also covers the case where the text was unchanged and TextChanged did not fire.
        UpdateEnabled();
    }

    /// Sets the box's placeholder text.
    public void SetCue(string cue)
    {
        _box.PlaceholderText = cue ?? "";
    }

    /// A validation message (above the box). Pass "" to clear.
    public void SetError(string m)
    {
        _err.Text = m ?? "";
        // Both null and "" hide the line.
        _err.IsVisible = (m ?? "").Length > 0;
    }

    /// An upload progress line — above the file chips; "" hides it.
    public void SetProgress(string t)
    {
        _prog.Text = t ?? "";
        _prog.IsVisible = (t ?? "").Length > 0;
    }

    /// The attached files — chips with name, size, and a remove ✕.
    public void SetFiles(List<ChatModel.Pick> files)
    {
        // Copies the input, so later changes to the caller's list have no effect; null gives an
        // empty list. The chips are rebuilt from scratch each time.
        _files = new List<ChatModel.Pick>(files ?? new());
        _chips.Children.Clear();
        foreach (var p in _files) _chips.Children.Add(Chip(p));
        ShowAttachParts();
    }

    private Control Chip(ChatModel.Pick p)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(8, 0, 4, 0) };
        row.Children.Add(new FileGlyph { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        var name = SynUi.Para(p.Name, 14, Tokens.Text, 1, default, true);
        name.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        AutomationProperties.SetName(name, "File name");
        var size = SynUi.Para(ChatText.Size(p.Size), 13, Tokens.Muted, 1, default, true);
        size.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        AutomationProperties.SetName(size, "File size");
        var rm = new IconButtonSn("remove", ChatText.RemoveFileTip(p.Name), 24, 24, 12)
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        rm.Click += () =>
        {
            // Reads _busy at click time, so a chip built earlier still follows the current busy
            // state.
            if (!_busy) RemoveRequested?.Invoke(p);
        };
        row.Children.Add(name);
        row.Children.Add(size);
        row.Children.Add(rm);
        var chip = new Border
        {
            // One line of text plus padding, at least 32 high
            Height = Math.Max(32, SynUi.LineHeight(14, FontWeight.Normal) + 10),
            Background = SynUi.B(Tokens.Bg),
            BorderBrush = SynUi.B(Tokens.BorderLight),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Child = row,
        };
        AutomationProperties.SetName(chip, "Attached file " + p.Name);
        return chip;
    }

    /// Edit mode — the box fills with the text, the button reads Save,
    /// and Escape / Cancel leave.
    public void BeginEdit(string messageId, string text)
    {
        // _editId is set before ShowAttachParts, so the clip and the chips are hidden for the
        // edit. SetDraft then fills the box without raising TextEdited.
        _editId = messageId ?? "";
        _send.Content = "Save";
        AutomationProperties.SetName(_send, "Save the edited message");
        _editRow.IsVisible = true;
        ShowAttachParts();
        SetDraft(text);
        // Focus failures are swallowed; the edit still begins.
        try { _box.Focus(); } catch { }
    }

    /// Edit mode off, back to a normal message. True when it was
    /// editing.
    public bool CancelEdit()
    {
        // Returns false with nothing changed when not editing, which is what lets Escape fall
        // through.
        if (_editId.Length == 0) return false;
        _editId = "";
        _send.Content = "Send";
        AutomationProperties.SetName(_send, "Send the message");
        _editRow.IsVisible = false;
        ShowAttachParts();
        SetDraft("");
        SetError("");
        // Raised last, after the draft and the error are cleared, so handlers see the reset
        // composer.
        EditCancelled?.Invoke();
        return true;
    }

    /// Edit mode off without raising EditCancelled.
    public void EndEdit()
    {
        // Unlike CancelEdit, this leaves the draft and the error line as they are and raises no
        // event.
        _editId = "";
        _send.Content = "Send";
        AutomationProperties.SetName(_send, "Send the message");
        _editRow.IsVisible = false;
        ShowAttachParts();
    }

    /// Send (or Save). Nothing to send → nothing happens.
    public void Send()
    {
        // CanSend is checked again rather than trusting the button state, because the Return key
        // path never goes through the button.
        if (!CanSend) return;
        SendRequested?.Invoke(_box.Text ?? "");
    }

    // The element last focused through FocusBox / FocusSend
    public string LastFocus = "";

    public void FocusBox()
    {
        LastFocus = "box";
        try { _box.Focus(); } catch { }
    }

    /// Focuses Send when it's enabled, otherwise the box.
    public void FocusSend()
    {
        LastFocus = "send";
        try
        {
            // When Send is disabled, focus falls back to the box, though LastFocus still reads
            // "send".
            if (_send.IsEnabled) _send.Focus();
            else _box.Focus();
        }
        catch { }
    }
}

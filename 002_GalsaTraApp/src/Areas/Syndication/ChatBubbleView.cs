/*
 * Builds the on-screen form of one chat message as a vertical stack of three rows: the sender's
 * name, a bordered box holding the body, and a row with the time and the message controls. The
 * body is built from the parts that ConvBody.Split returns. It can then gain the translation note,
 * one AttachmentRow per file with any note under it, and the delete question. The view never
 * changes the message itself: every action goes through the callbacks in BubbleActions, and each
 * one receives the same Message object the bubble was built from. The copy, edit and delete
 * controls are listed in HoverParts and are shown together by SetHot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GalsaTra.App.Theme;
using A = Avalonia.Automation.AutomationProperties;

namespace GalsaTra.App.Areas.Syndication;

/// <summary>
/// One message as a chat bubble: the name of whoever sent it on top, its time
/// underneath.  A sent message sits against the right edge with no border; a
/// received one sits on the left with a thin border.  A failed download keeps
/// its note under the attachment it belongs to.
/// </summary>
internal sealed class ChatBubbleView : StackPanel
{
    /// <summary>
    /// The message this bubble was built from; every callback receives this same object.
    /// </summary>
    public readonly ChatModel.Message Message;

    public readonly Border Box;
    public readonly TextBlock SenderLabel;
    public readonly TextBlock TimeLabel;
    public readonly TextBlock EditedLabel;
    public readonly IconButtonSn CopyIcon;
    /// <summary>
    /// These stay null when the message does not allow the action or no callback was given, and
    /// EditedLabel is likewise null unless an edit time applies.
    /// </summary>
    public readonly TextLink EditLink, DeleteLink;

    // The codes written in the text, one entry per block of prose.
    public readonly List<CodeLinks> CodeBlocks = new();

    /// <summary>Every code the message writes, whether it was linked or not.</summary>
    public IEnumerable<string> CandidateCodes
    {
        // Flattens the blocks in the order they appear in the text; being an iterator, it reads
        // the blocks again each time it is enumerated.
        get { foreach (CodeLinks c in CodeBlocks) foreach (string co in c.Candidates) yield return co; }
    }

    /// <summary>The codes that were resolved to a target and linked.</summary>
    public IEnumerable<string> LinkedCodes
    {
        get { foreach (CodeLinks c in CodeBlocks) foreach (string co in c.Linked) yield return co; }
    }

    /// <summary>
    /// Runs every prose block through a new lookup, so links can change without rebuilding the
    /// bubble; code blocks have no entry here and are untouched.
    /// </summary>
    public void RefreshCodes(Func<string, CodeTarget> lookup)
    {
        foreach (CodeLinks b in CodeBlocks) b.Apply(lookup);
    }

    /// <summary>This bubble is the search's current match.</summary>
    public bool Highlighted => Box.Tag as string == "highlight";

    /// <summary>
    /// The copy, edit and delete controls: they show while the pointer is over
    /// the message or the keyboard focus is inside it, and are hidden otherwise.
    /// </summary>
    public readonly List<Control> HoverParts = new();

    /// <summary>The rows that list this bubble's attachments.</summary>
    public readonly List<AttachmentRow> AttachmentRows = new();

    /// <summary>
    /// panelW sets how wide the box may grow, and nowUtc with zone format the time labels; a null
    /// act behaves as if no callbacks were given.
    /// </summary>
    public ChatBubbleView(ChatModel.Message m, double panelW, DateTime nowUtc,
        TimeZoneInfo zone, BubbleActions? act)
    {
        Message = m;
        // With an empty BubbleActions in place of null, later code can read its members directly;
        // the optional callbacks are still invoked with ?. or checked first.
        act = act ?? new BubbleActions();

        bool a = m.Mine;
        // The sender's own message sits against the right edge, any other
        // against the left.
        HorizontalAlignment bAlign = a ? HorizontalAlignment.Right : HorizontalAlignment.Left;

        Orientation = Orientation.Vertical;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Background = Brushes.Transparent;

        string who = ChatText.Sender(m.By);
        // The compact form is used for the time row; an edit time gets its own label further down.
        string when = ChatText.When(m.CreatedUtc, nowUtc, compact: true, zone);

        A.SetName(this, "Message from " + who);

        // A sent message has the pale primary fill; a received one the plain
        // background.
        Color fill = a ? Tokens.PalePrimary : Tokens.Bg;

        // The sender's name is always on the bubble.
        SenderLabel = SynUi.Para(who, 13, Tokens.Text, 1, SynUi.Medium);
        SenderLabel.HorizontalAlignment = bAlign;
        SenderLabel.Margin = new Thickness(0, 0, 0, 4);
        A.SetName(SenderLabel, "Sender");
        Children.Add(SenderLabel);

        double pad = 12;
        // Worked example: with panelW 500, MaxBoxWidth gives 360 and pad 12 leaves 336 for text,
        // so the box may be at most 360 wide.
        double maxText = Math.Max(80, MaxBoxWidth(panelW) - 2 * pad);

        // Code parts are set in the code font on a muted block; prose parts
        // are set in the UI font with their codes linked.  A message that is
        // nothing but attachments renders no text at all.
        var bubbleBody = new StackPanel { Orientation = Orientation.Vertical, Spacing = 0 };
        List<ConvBody.Part> parts = ConvBody.Split(m.Body);
        // A body that is null or only whitespace still counts as attachments-only when files are
        // present, so such a bubble shows no text block.
        bool attachmentsOnly = (m.Body ?? "").Trim().Length == 0 && m.Attachments.Count > 0;
        // When the split yields nothing and there are no attachments to show instead, the whole
        // body becomes one prose part so the box is never left empty.
        if (parts.Count == 0 && !attachmentsOnly) parts.Add(new ConvBody.Part { Text = m.Body });

        // A bubble holding a code block or the delete confirmation takes the
        // full width it may have.
        bool scroll = act.ConfirmingDelete && m.CanDelete;
        // scroll starts true when the delete question will be shown, and any code part sets it
        // too; it decides whether the box width is pinned.
        foreach (ConvBody.Part p in parts)
        {
            if (p.Code)
            {
                scroll = true;
                var codeBox = new SelectableTextBlock
                {
                    Text = p.Text, FontFamily = SynUi.CodeFont, FontSize = 13, Foreground = SynUi.B(Tokens.Heading),
                    TextWrapping = TextWrapping.Wrap,
                };
                A.SetName(codeBox, "Code");
                bubbleBody.Children.Add(new Border
                {
                    Background = SynUi.B(Tokens.MutedBg),
                    Margin = new Thickness(0, 2, 0, 4),
                    Padding = new Thickness(10, 8),
                    Child = codeBox
                });
            }
            else
            {
                var body = new SelectableTextBlock
                {
                    Text = p.Text, FontSize = 14, Foreground = SynUi.B(Tokens.Text),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 2),
                };
                A.SetName(body, "Message text");
                // Each prose block gets its own CodeLinks, which is linked at once with CodeLookup
                // and kept so that RefreshCodes can relink it later.
                var codes = new CodeLinks(body, p.Text, act.OpenCode);
                codes.Apply(act.CodeLookup);
                CodeBlocks.Add(codes);
                bubbleBody.Children.Add(body);
            }
        }

        // For a translated message the "Edited" link stands in for the edit time, which is why the
        // time row below skips EditedLabel in that case.
        if (m.Translated)
        {
            // The note follows the text it changed; clicking it toggles the
            // original.
            var edited = new TextLink("Edited", () => act.ToggleOriginal?.Invoke(), LinkKind.Muted) { FontSize = 13, Margin = new Thickness(0, 2, 0, 0) };
            A.SetName(edited, "Edited: show the original message");
            bubbleBody.Children.Add(edited);
            // When asked for, the original is printed under the edited text.
            if (act.ShowOriginal && m.Original.Length > 0)
            {
                // Shown only when the caller asks for it and the original is non-empty, so
                // toggling means rebuilding the bubble with ShowOriginal flipped.
                var orgHead = SynUi.Para("Original message", 13, Tokens.Muted, 1, SynUi.Medium);
                orgHead.Margin = new Thickness(0, 6, 0, 2);
                bubbleBody.Children.Add(orgHead);
                var org = new SelectableTextBlock { Text = m.Original, FontSize = 14, Foreground = SynUi.B(Tokens.Muted), TextWrapping = TextWrapping.Wrap };
                A.SetName(org, "Original message");
                bubbleBody.Children.Add(org);
            }
        }

        if (m.Attachments.Count > 0)
        {
            var atPanel = new StackPanel { Orientation = Orientation.Vertical };
            // The gap above the list applies only when text parts come before it; an
            // attachments-only message starts its list flush at the top.
            atPanel.Margin = new Thickness(0, parts.Count > 0 ? 6 : 0, 0, 0);
            foreach (ChatModel.Attachment at in m.Attachments)
            {
                ChatModel.Attachment held = at;
                var row = new AttachmentRow(at, fill);
                // Clicking the row, or Enter or Space on it, reports both the bubble's message and
                // this row's attachment to Download.
                row.Activate += () => act.Download?.Invoke(Message, held);
                atPanel.Children.Add(row);
                AttachmentRows.Add(row);
                // The note that can follow a row, such as the failure of the
                // last download; its name tells an error from other news.
                ChatModel.AttachNote? attBad = act.Note?.Invoke(m, at);
                // No note, or a note with empty text, adds nothing; Error chooses the danger
                // colour and the "Error" name over the muted "Download" one.
                if (attBad is { Text.Length: > 0 })
                {
                    TextBlock errLine = SynUi.Para(attBad.Text, 13, attBad.Error ? Tokens.Danger : Tokens.Muted, 3);
                    errLine.Margin = new Thickness(0, 0, 0, 2);
                    A.SetName(errLine, attBad.Error ? "Error" : "Download");
                    atPanel.Children.Add(errLine);
                }
            }
            bubbleBody.Children.Add(atPanel);
        }

        // This uses the same test that started scroll as true, so the question always appears in a
        // full-width box.
        if (act.ConfirmingDelete && m.CanDelete)
        {
            var question = SynUi.Para("Delete this message? Nobody has read it yet.", 13, Tokens.Text, 0);
            question.Margin = new Thickness(0, 8, 0, 4);
            bubbleBody.Children.Add(question);
            // Both answers only call back with the message. Removing it or dropping the question
            // is up to the caller, who can then rebuild the bubble.
            var yes = new TextLink("Delete", () => act.ConfirmDelete?.Invoke(Message), LinkKind.Danger);
            A.SetName(yes, "Yes, delete this message");
            var no = new TextLink("Keep", () => act.CancelDelete?.Invoke(Message), LinkKind.Normal);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            row.Children.Add(yes); row.Children.Add(no);
            bubbleBody.Children.Add(row);
        }

        // A sent bubble has no border, a received one a thin light border;
        // the search match takes a primary border instead.
        var box = new Border
        {
            Background = SynUi.B(fill),
            Padding = new Thickness(pad, 10, pad, 8),
            HorizontalAlignment = bAlign,
            BorderBrush = act.Highlight ? SynUi.B(Tokens.Primary) : (a ? null : SynUi.B(Tokens.BorderLight)),
            BorderThickness = act.Highlight ? new Thickness(1.5) : (a ? new Thickness(0) : new Thickness(1)),
            MaxWidth = maxText + 2 * pad,
            MinWidth = 40 + 2 * pad,
            Child = bubbleBody,
            Tag = act.Highlight ? "highlight" : null,
        };
        // A pinned width equals MaxWidth, e.g. 360 for a 500 panel; otherwise the box sizes to its
        // content between 64 and that maximum.
        if (scroll) box.Width = maxText + 2 * pad;
        Box = box;
        A.SetName(Box, "Message bubble");
        Children.Add(box);

        // Time beside the aligned edge, copy next to it, edit and delete a
        // further step out: nothing reorders with the pointer.
        TimeLabel = SynUi.Para(when, 13, Tokens.Muted, 1);
        A.SetName(TimeLabel, "Time");
        // EditedUtc equal to DateTime.MinValue marks a message that was never edited.
        if (m.EditedUtc != DateTime.MinValue && !m.Translated)
        {
            EditedLabel = SynUi.Para(ChatText.EditedAt(m.EditedUtc, nowUtc, zone), 13, Tokens.Muted, 1);
            A.SetName(EditedLabel, "Edited");
        }

        CopyIcon = new IconButtonSn("copy", "Copy", 24, 24, 14);
        A.SetName(CopyIcon, "Copy message");
        // The tooltip is changed to "Copied" after handing the copy text to the callback, as
        // visible feedback.
        CopyIcon.Click += () => { act.Copy?.Invoke(ChatText.CopyText(Message)); ToolTip.SetTip(CopyIcon, "Copied"); };
        HoverParts.Add(CopyIcon);

        // Edit and Delete are created only when both the message permits them and a callback
        // exists, so the lambdas can call act.Edit and act.AskDelete without a null check.
        if (m.CanEdit && act.Edit != null)
        {
            EditLink = new TextLink("Edit", () => act.Edit(Message), LinkKind.Muted) { FontSize = 13 };
            A.SetName(EditLink, "Edit your message");
            HoverParts.Add(EditLink);
        }
        if (m.CanDelete && act.AskDelete != null)
        {
            DeleteLink = new TextLink("Delete", () => act.AskDelete(Message), LinkKind.Muted) { FontSize = 13 };
            A.SetName(DeleteLink, "Delete your message");
            HoverParts.Add(DeleteLink);
        }

        var line = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = bAlign };
        line.Margin = new Thickness(0, 2, 0, 0);
        // One gap rule, applied in the order the line is built in: nothing
        // before the first control.
        Action<Control?, double> take = (c, gap) =>
        {
            if (c == null) return;
            // The left margin depends on how many children the row holds already, so whichever
            // control ends up first gets no gap. For example, a sent message with no Edit link
            // starts with Delete at 0 rather than 8.
            c.Margin = new Thickness(line.Children.Count == 0 ? 0 : gap, 0, 0, 0);
            c.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(c);
        };
        // The two orders mirror each other so that the hover controls sit on the side away from
        // the aligned edge. Because they are hidden by opacity, the time never moves when they
        // appear.
        if (a)
        {
            take(EditLink, 0); take(DeleteLink, 8); take(CopyIcon, 4);
            take(TimeLabel, 4); take(EditedLabel, 8);
        }
        else
        {
            take(TimeLabel, 0); take(EditedLabel, 8); take(CopyIcon, 4);
            take(EditLink, 4); take(DeleteLink, 8);
        }
        Children.Add(line);

        // The controls start hidden.  Opacity, not IsVisible, so they stay in
        // the tab order and the accessibility tree.
        foreach (Control c in HoverParts)
        {
            c.Opacity = 0;
            // Turning off hit testing keeps the invisible controls from catching clicks while they
            // are hidden.
            c.IsHitTestVisible = false;
        }
        PointerEntered += (_, _) => SetHot(true);
        PointerExited += (_, _) =>
        {
            // Keyboard focus may still be on one of this bubble's controls.
            if (!IsKeyboardFocusWithin) SetHot(false);
        };
        // GotFocus bubbles up from the children, so focus landing on any control inside the bubble
        // shows the controls.
        GotFocus += (_, _) => SetHot(true);
    }

    /// <summary>Whether the hover controls are currently shown.</summary>
    public bool Hot { get; private set; }

    public void SetHot(bool v)
    {
        // Repeated calls with the same value change nothing, so pointer and focus events can call
        // this freely.
        if (Hot == v) return;
        Hot = v;
        foreach (Control c in HoverParts)
        {
            c.Opacity = v ? 1 : 0;
            c.IsHitTestVisible = v;
        }
    }

    /// <summary>
    /// Worked examples: with panelW 500, 500 times 0.72 gives 360; with panelW 100, the floor of
    /// 160 gives 115.2, which is raised to 140.
    /// </summary>
    public static double MaxBoxWidth(double panelW) => Math.Max(140, Math.Max(160, panelW) * MaxShare);

    /// <summary>A message uses at most this share of the column.</summary>
    public const double MaxShare = 0.72;
}

/// <summary>
/// One attachment line: the file's glyph, its name and its size, the whole
/// line activating the download.
/// </summary>
internal sealed class AttachmentRow : StackPanel
{
    public readonly ChatModel.Attachment Attachment;
    private readonly TextBlock _name;
    private readonly FileGlyph _glyph;

    public event Action? Activate;

    /// <summary>
    /// Names the file on screen with a glyph and its size, and activates by pointer, or by Enter or Space
    /// while focused: a screen reader takes the row as a named element carrying the name and the size.
    /// </summary>
    public AttachmentRow(ChatModel.Attachment a, Color fill)
    {
        Attachment = a;
        Orientation = Orientation.Horizontal;
        Spacing = 6;
        // Tall enough for one line of 14-point text, and never less than 16, plus 8 for spacing.
        Height = Math.Max(16, SynUi.LineHeight(14, FontWeight.Normal)) + 8;
        Background = SynUi.B(fill);
        // Focusable lets the row take keyboard focus, which the Enter and Space handling below
        // relies on.
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
        // The accessible name joins the file name and its formatted size with a comma, matching
        // what the row shows.
        A.SetName(this, a.Name + ", " + ChatText.Size(a.Size));
        A.SetHelpText(this, "Save a copy of this file");

        _glyph = new FileGlyph { VerticalAlignment = VerticalAlignment.Center };
        _name = SynUi.Para(a.Name, 14, Tokens.Text, 1);
        _name.VerticalAlignment = VerticalAlignment.Center;
        var size = SynUi.Para(ChatText.Size(a.Size), 13, Tokens.Muted, 1);
        size.VerticalAlignment = VerticalAlignment.Center;
        size.Margin = new Thickness(4, 0, 0, 0);
        Children.Add(_glyph); Children.Add(_name); Children.Add(size);

        PointerEntered += (_, _) => Hot(true);
        // On pointer exit the row stays highlighted if it still holds focus.
        PointerExited += (_, _) => Hot(IsFocused);
        GotFocus += (_, _) => Hot(true);
        LostFocus += (_, _) => Hot(false);
        PointerReleased += (_, e) =>
        {
            // InitialPressMouseButton is the button that began the press, so only a left click
            // activates and right or middle clicks are ignored.
            if (e.InitialPressMouseButton == MouseButton.Left) Activate?.Invoke();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                // Marking the key handled keeps Enter or Space from also acting on the row's
                // ancestors.
                e.Handled = true;
                Activate?.Invoke();
            }
        };
    }

    private void Hot(bool v)
    {
        // The highlight only recolours the glyph and the name, so the row's size and layout stay
        // the same.
        _glyph.Hot = v;
        _name.Foreground = SynUi.B(v ? Tokens.Primary : Tokens.Text);
    }

    /// <summary>Runs the row exactly as a click or Enter or Space on it would.</summary>
    public void Fire() => Activate?.Invoke();
}

/*
 * One conversation code shown as a link inside a message's text. CodeLinks puts it in an
 * InlineUIContainer at the code's position; it takes the host block's font so the line keeps its
 * rhythm, draws the code in the code colour (the primary colour, underlined, on hover), and opens
 * its target on a left click (taking the press, so a selectable host does not start a selection)
 * or on Enter/Space when focused. The target's title is the tooltip and
 * part of the accessible name.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Syndication;

public sealed class CodeLinkView : TextBlock
{
    private readonly Action<CodeTarget> _open;

    public string Code { get; }
    public CodeTarget Target { get; }

    public CodeLinkView(string code, CodeTarget target, Action<CodeTarget> open, TextBlock block)
    {
        Code = code ?? "";
        Target = target;
        _open = open;
        Text = Code;
        if (block != null)
        {
            FontSize = block.FontSize;
            FontFamily = block.FontFamily;
        }
        Foreground = SynUi.B(Tokens.CodeText);
        Cursor = new Cursor(StandardCursorType.Hand);
        Focusable = true;
        var title = target != null ? (target.Title ?? "") : "";
        if (title.Length > 0) ToolTip.SetTip(this, title);
        AutomationProperties.SetName(this, "Link to chat " + Code + (title.Length > 0 ? ": " + title : ""));
        PointerEntered += (_, _) => { Foreground = SynUi.B(Tokens.Primary); TextDecorations = Avalonia.Media.TextDecorations.Underline; };
        PointerExited += (_, _) => { Foreground = SynUi.B(Tokens.CodeText); TextDecorations = null; };
        // The press is taken here, so a selectable host text does not capture the pointer for a
        // selection and the release comes back to the link.
        PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) e.Handled = true;
        };
        // Only a left-button release opens, and it is marked handled so the message under it does
        // not take the click as well.
        PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            e.Handled = true;
            Open();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter && e.Key != Key.Space) return;
            e.Handled = true;
            Open();
        };
    }

    /// <summary>Opens the linked chat; does nothing without a target or an open action.</summary>
    public void Open()
    {
        if (Target == null || _open == null) return;
        _open(Target);
    }
}

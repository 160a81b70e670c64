/*
 * Builds the control a page shows for a loading, empty, error or other note state: a delegated
 * loading section, an inline spinner row, or a stacked title, text and link. Every result carries
 * a "state:" tag naming its kind, which identifies the current state in the visual tree.
 */
using Avalonia.Controls;
using Avalonia.Media;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Syndication;

/// <summary>
/// The body every page shows under its header for a loading, empty or error state.
/// One layout everywhere: the state sits at the top left, narrower than the content.
/// Loading takes its words from the page.
/// </summary>
internal static class PageStateView
{
    /// <paramref name="inline"/> is for the places a note sits inside another
    /// margin (a dialog, a field's help, a card section).
    public static Control Build(string kind, string title, string text, string? action = null, System.Action? onAction = null,
                                bool inline = false)
    {
        // Only a full-page loading state is delegated; an inline one falls through to the spinner
        // row below.
        if (kind == "loading" && !inline) return GalsaTra.App.Controls.SectionLoading.Create(text, "state:loading");
        bool empty = kind == "empty";
        if (kind == "loading")
        {
            var l = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 15 };
            l.Tag = "state:loading";
            l.Children.Add(new DocsSpinner());
            var t = SynUi.Para(text, 14, Tokens.Muted, 2);
            t.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            l.Children.Add(t);
            return l;
        }
        var box = new StackPanel { Orientation = Avalonia.Layout.Orientation.Vertical };
        // Empty states are kept narrower than other notes.
        box.MaxWidth = empty ? 560 : 770;
        box.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        // Empty notes get 10 px of top space; error and other kinds sit flush.
        box.Margin = new Avalonia.Thickness(0, empty ? 10 : 0, 0, 0);
        box.Tag = "state:" + kind;
        if (!string.IsNullOrEmpty(title))
        {
            var h = SynUi.Para(title, 16, Tokens.Heading, 2, weight: FontWeight.Bold);
            h.Margin = new Avalonia.Thickness(0, 0, 0, 4);
            box.Children.Add(h);
        }
        // Error text is drawn in the danger colour and capped at four lines; any kind other than
        // "error" uses the muted colour.
        box.Children.Add(SynUi.Para(text, 14, kind == "error" ? Tokens.Danger : Tokens.Muted, 4));
        // The link appears only when both its label and its callback are given.
        if (action != null && onAction != null)
        {
            var link = new TextLink(action, onAction, LinkKind.Normal) { Margin = new Avalonia.Thickness(0, 10, 0, 0) };
            box.Children.Add(link);
        }
        return box;
    }
}

/*
 * Turns an ActivityModel state description into a control. A "loading" state is handed to
 * SectionLoading. Every other kind gets a left-aligned vertical stack holding an optional icon, an
 * optional title, the message and an optional action link. Both paths tag the result with "state:"
 * plus the key.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Timeline;

internal static class ActState
{
    /// <summary>
    /// Builds the view for every non-list state. Loading gets the shared section loader.
    /// </summary>
    public static Control Build(ActivityModel.StateInfo s)
    {
        // Kinds are compared as exact strings; any kind other than "loading" or "empty" takes the
        // wider layout, and only "error" colours the message as Danger.
        if (s.Kind == "loading")
            return GalsaTra.App.Controls.SectionLoading.Create(s.Text, "state:" + s.Key);

        bool empty = s.Kind == "empty";
        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            MaxWidth = empty ? 560 : 770,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, empty ? 10 : 0, 0, 0),
            Tag = "state:" + s.Key,
        };

        // An icon for the empty state.
        if (empty && !string.IsNullOrEmpty(s.Icon))
        {
            var emptyIcon = ActUi.IconImage(s.Icon, Tokens.Muted, 36);
            emptyIcon.HorizontalAlignment = HorizontalAlignment.Left;
            emptyIcon.Margin = new Thickness(0, 0, 0, 15);
            panel.Children.Add(emptyIcon);
        }
        if (!string.IsNullOrEmpty(s.Title))
        {
            var title = ActUi.Para(s.Title, 16, Tokens.Heading, 2, FontWeight.Bold);
            title.Margin = new Thickness(0, 0, 0, 4);
            panel.Children.Add(title);
        }
        panel.Children.Add(ActUi.Para(s.Text, 14, s.Kind == "error" ? Tokens.Danger : Tokens.Muted, 4));
        // The link appears only when both its text and its handler are present.
        if (s.Action != null && s.OnAction != null)
        {
            var link = new ActLink(s.Action, s.OnAction, 14)
            { Margin = new Thickness(0, 10, 0, 0) };
            panel.Children.Add(link);
        }
        return panel;
    }
}

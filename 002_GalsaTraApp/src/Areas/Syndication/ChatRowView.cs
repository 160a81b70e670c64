/*
 * One chat in the Chats list: its title (bold, with a dot, while unread), who spoke last and when,
 * and a one-line preview whose #CODE references become links through CodeLinks. The open chat is
 * marked with a primary bar; a chat waiting for the reader's reply says so. A click or Enter/Space
 * raises Activate; a click on a link in the preview opens that link instead.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Syndication;

internal sealed class ChatRowView : Border
{
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    public readonly ChatModel.Topic Topic;
    public readonly bool Unread, Selected;
    public readonly TextBlock TitleLabel, WhoLabel, PreviewLabel;
    public readonly CodeLinks PreviewLinks;

    public event Action? Activate;

    public ChatRowView(ChatModel.Topic t, DateTime nowUtc, TimeZoneInfo zone, bool unread, bool selected,
                       Func<string, CodeTarget?>? codeLookup, Action<CodeTarget> openCode)
    {
        Topic = t; Unread = unread; Selected = selected;
        Tag = t.Id;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
        Background = SynUi.B(unread ? Tokens.PalePrimary : Tokens.Bg);
        BorderBrush = SynUi.B(Tokens.Primary);
        BorderThickness = new Thickness(selected ? 3 : 0, 0, 0, 0);
        Padding = new Thickness(selected ? 9 : 12, 12, 12, 12);

        var stack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2 };
        var head = new DockPanel();
        if (unread)
        {
            var dot = new Ellipse { Width = 8, Height = 8, Fill = SynUi.B(Tokens.Primary), Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            AutomationProperties.SetName(dot, "Unread");
            DockPanel.SetDock(dot, Dock.Right);
            head.Children.Add(dot);
        }
        TitleLabel = new TextBlock
        {
            Text = t.Title.Length > 0 ? t.Title : "(no subject)", FontSize = 16, FontFamily = SynUi.UiFont,
            FontWeight = unread ? FontWeight.Bold : SynUi.Medium, Foreground = SynUi.B(Tokens.Heading),
            TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false,
        };
        AutomationProperties.SetName(TitleLabel, "Title");
        head.Children.Add(TitleLabel);
        stack.Children.Add(head);

        WhoLabel = new TextBlock
        {
            Text = WhoText(t, nowUtc, zone), FontSize = 13, FontFamily = SynUi.UiFont, Foreground = SynUi.B(Tokens.Muted),
            TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false,
        };
        AutomationProperties.SetName(WhoLabel, "Who and when");
        stack.Children.Add(WhoLabel);

        PreviewLabel = new TextBlock
        {
            Text = (t.Preview ?? "").Replace("\r", " ").Replace("\n", " "), FontSize = 14, FontFamily = SynUi.UiFont,
            Foreground = SynUi.B(unread ? Tokens.Text : Tokens.Muted),
            TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false,
        };
        AutomationProperties.SetName(PreviewLabel, "Preview");
        PreviewLinks = new CodeLinks(PreviewLabel, PreviewLabel.Text, openCode);
        PreviewLinks.Apply(codeLookup);
        // The preview takes pointer input only when it holds links, so other clicks reach the row.
        if (PreviewLinks.Links.Count > 0) PreviewLabel.IsHitTestVisible = true;
        stack.Children.Add(PreviewLabel);

        if (t.NeedsReply)
        {
            var reply = new TextBlock { Text = "Waiting for your reply", FontSize = 13, FontFamily = SynUi.UiFont,
                Foreground = SynUi.B(Tokens.Primary), IsHitTestVisible = false };
            AutomationProperties.SetName(reply, "Reply needed");
            stack.Children.Add(reply);
        }
        Child = stack;
        AutomationProperties.SetName(this, "Chat: " + TitleLabel.Text + (unread ? ", unread" : ""));

        PointerReleased += (_, e) =>
        {
            if (e.Handled || e.InitialPressMouseButton != MouseButton.Left) return;
            e.Handled = true;
            Activate?.Invoke();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter && e.Key != Key.Space) return;
            e.Handled = true;
            Activate?.Invoke();
        };
    }

    /// <summary>"Sam Lee · 10:42": who spoke last (or started it) and when, in the reader's zone:
    /// the time for today, "Yesterday", the day this year, the full date before.</summary>
    internal static string WhoText(ChatModel.Topic t, DateTime nowUtc, TimeZoneInfo zone)
    {
        var p = t.LastBy != null && t.LastBy.Label.Length > 0 ? t.LastBy : t.StartedBy;
        var who = p == null ? "" : p.IsYou ? "You" : p.Label + (p.IsAgent ? " (agent)" : "");
        var utc = t.LastUtc != DateTime.MinValue ? t.LastUtc : t.CreatedUtc;
        if (utc == DateTime.MinValue) return who;
        zone ??= TimeZoneInfo.Local;
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);
        var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), zone).Date;
        string when = local.Date == today ? local.ToString("HH:mm", En)
            : local.Date == today.AddDays(-1) ? "Yesterday"
            : local.Year == today.Year ? local.ToString("d MMM", En)
            : local.ToString("d MMM yyyy", En);
        return who.Length > 0 ? who + " · " + when : when;
    }
}

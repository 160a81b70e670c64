/*
 * Creates the controls of the Account area's Report form once. ReportView takes them from
 * ReportControls and only arranges and wires them, so their text, selection and check state
 * survive every relayout.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Account
{
    /// <summary>The Report form's controls, as ReportView takes them.</summary>
    public sealed class ReportControls
    {
        public TextBlock TitleBlock, SubtitleBlock, Status, SentTitle, SentBody;
        public SegmentedChoice Types;
        public TextBox Description;
        public SnCheckBox Details;
        public TextLink ViewDetailsLink, SeeMoreLink, BrowseLink;
        public Button SendButton;
        public Border SentBox, DetailsBox;
        public Grid DropZone;
        public Rectangle DropFrame;
        public StackPanel EmptyState, FilledState;
        public WrapPanel Thumbnails;
    }

    public sealed class AccountPages
    {
        private readonly IReportService _svc;

        public AccountPages(IReportService svc) { _svc = svc; }

        public ReportControls ReportView()
        {
            var c = new ReportControls
            {
                TitleBlock = new TextBlock { Text = ReportTexts.Title, FontWeight = Tokens.MediumWeight, Foreground = new SolidColorBrush(Tokens.Heading) },
                SubtitleBlock = new TextBlock { Text = ReportTexts.Subtitle, FontSize = 14, Foreground = new SolidColorBrush(Tokens.Muted),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 24) },
                Types = new SegmentedChoice(ReportTexts.Type, ReportPayload.TypeLabels),
                Description = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 160,
                    PlaceholderText = ReportTexts.WriteDescription },
                Details = new SnCheckBox(ReportTexts.IncludeDetails, true),
                ViewDetailsLink = new TextLink(ReportTexts.ViewDetails),
                SendButton = new Button { Content = ReportTexts.Send, Width = 140, IsEnabled = _svc != null },
                Status = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap },
                SentTitle = new TextBlock { FontSize = 14, FontWeight = Tokens.MediumWeight, Foreground = new SolidColorBrush(Tokens.Heading) },
                SentBody = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Tokens.Text) },
                DetailsBox = new Border { IsVisible = false, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                    BorderBrush = new SolidColorBrush(Tokens.Border), Padding = new Thickness(12) },
                DropFrame = new Rectangle { StrokeThickness = 1, StrokeDashArray = new AvaloniaList<double> { 4, 3 },
                    RadiusX = 6, RadiusY = 6, Stroke = new SolidColorBrush(Tokens.Border), Fill = Brushes.Transparent },
                Thumbnails = new WrapPanel { Orientation = Orientation.Horizontal },
                SeeMoreLink = new TextLink(ReportTexts.ChooseScreenshots),
                BrowseLink = new TextLink(ReportTexts.ChooseScreenshots),
            };
            c.SendButton.Classes.Add("primary");
            c.SentBox = new Border
            {
                IsVisible = false, Background = new SolidColorBrush(Tokens.AlertSuccessBg), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 16),
                Child = new StackPanel { Spacing = 4, Children = { c.SentTitle, c.SentBody } }
            };
            c.EmptyState = new StackPanel
            {
                Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = ReportTexts.DropHint, FontSize = 14, TextAlignment = TextAlignment.Center,
                        Foreground = new SolidColorBrush(Tokens.Muted) },
                    c.BrowseLink
                }
            };
            c.BrowseLink.HorizontalAlignment = HorizontalAlignment.Center;
            c.FilledState = new StackPanel { IsVisible = false, Spacing = 8, Margin = new Thickness(12), Children = { c.Thumbnails, c.SeeMoreLink } };
            c.DropZone = new Grid { Background = Brushes.Transparent, Children = { c.DropFrame, c.EmptyState, c.FilledState } };
            DragDrop.SetAllowDrop(c.DropZone, true);
            return c;
        }
    }
}

/*
 * Supplies the Updates page entry and the bullet list used for release notes. Build passes the
 * hub's update service and three further shell services to the page view. BulletList turns a list
 * of strings into rows, each with a bullet column and a wrapping text column.
 */
using Avalonia.Controls;
using Avalonia.Media;
using GalsaTra.App.Services;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Areas.Updates;

/// <summary>
/// Updates area. Builds the Updates page from the hub's update service, the
/// navigator, the update indicator and the status bar.
/// </summary>
internal sealed class UpdatesPage : IPage
{
    public string Area => "Updates";

    public string Title => "Updates";

    /// <summary>
    /// Only the updates service is taken with Get; the navigator, indicator and status bar are
    /// taken with TryGet.
    /// </summary>
    public Control Build(IServiceHub hub)
    {
        // The navigator lets the shell's badge take the user straight to the update banner.
        return new UpdatesView(
            hub.Get<IUpdatesService>(),
            hub.TryGet<GalsaTra.App.Shell.INavigator>(),
            hub.TryGet<IUpdateIndicator>(),
            hub.TryGet<IStatusBar>(),
            startCheck: true);
	}
}

/// <summary>
/// Bullet list for the release notes. One bullet per element, a leading • at a
/// fixed inset and a hanging indent. Empty input -> nothing is rendered and
/// IsVisible is false.
/// </summary>
public sealed class BulletList : StackPanel
{
    public const string Mark = "•";
    public const double Indent = 16;
    public const double Gap = 6;

    /// <summary>
    /// Holds only the text blocks, not the bullet marks, in input order; SetBullets keeps it in
    /// step with Children.
    /// </summary>
    private readonly List<TextBlock> _texts = new();

    public BulletList(IList<string>? bullets = null)
    {
        Spacing = Gap;
        SetBullets(bullets);
    }

    public int Count => _texts.Count;

    /// <summary>The bullet texts.</summary>
    public IReadOnlyList<TextBlock> TextBlocks => _texts;

    public void SetBullets(IList<string>? bullets)
    {
        // Both collections are cleared first, so each call replaces the previous bullets instead
        // of adding to them.
        Children.Clear();
        _texts.Clear();
        if (bullets is not null)
        {
            foreach (var bullet in bullets)
            {
                // Null or empty entries are skipped, so ["a", "", "b"] gives a Count of 2.
                if (string.IsNullOrEmpty(bullet))
                {
                    continue;
                }
                // The mark sits in a fixed 16-wide first column and the wrapping text in the
                // second, so wrapped lines start under the text, not under the bullet.
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions($"{Indent},*"),
                };
                row.Children.Add(new TextBlock
                {
                    Text = Mark,
                    FontSize = 14,
                    FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(GalsaTra.App.Theme.Tokens.Primary),
                });
                var text = new TextBlock
                {
                    Text = bullet,
                    FontSize = 14,
                    Foreground = new SolidColorBrush(GalsaTra.App.Theme.Tokens.Text),
                    TextWrapping = TextWrapping.Wrap,
                };
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                Children.Add(row);
                _texts.Add(text);
            }
        }
        IsVisible = _texts.Count > 0;
    }
}

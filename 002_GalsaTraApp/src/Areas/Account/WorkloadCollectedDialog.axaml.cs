/*
 * Builds a read-only dialog that explains what is measured, what stays on this computer, how the
 * computer is named and how long data is kept. The constructor calls Part, Para and Bullet one
 * after another. Each helper appends a control to Body, so the order of the calls is the order on
 * screen. Every shown string is also recorded in Texts, and section titles in Sections, in that
 * same order. The supported flag only adds a muted notice near the top.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Account;

/// <summary>
/// "What is collected": what is measured, what never leaves this computer, how this computer
/// appears on the server and how long measurements are kept.
/// </summary>
public sealed class WorkloadCollectedDialog : AccountModal
{
    public Button CloseButton { get; private set; } = null!;

    /// <summary>
    /// Section titles in display order, filled only by Part.
    /// </summary>
    public readonly List<string> Sections = new List<string>();
    /// <summary>
    /// Every heading, paragraph and bullet string in display order, so it always contains
    /// everything in Sections.
    /// </summary>
    public readonly List<string> Texts = new List<string>();

    public WorkloadCollectedDialog(bool supported) : base("What is collected")
    {
        CloseButton = FooterButton("Close", DialogButtonKind.Default);
        CloseButton.Click += (_, _) => Close();

        Para("When an agent runs a command in a GalsaTra session, GalsaTra measures how much that" +
            " work costs this computer. It measures numbers, not content.", 14, Tokens.Text, 0);
        // On unsupported systems the notice sits 10 units below the intro and the rest of the
        // dialog is unchanged.
        if (!supported)
            Para("On this operating system GalsaTra does not measure anything in this version.",
                14, Tokens.Muted, 10);

        Part("What is measured");
        foreach (var s in PerformanceDiagnosticsTexts.Measured) Bullet(s);
        Para("With \"Measure broader agent-session footprint\" on, the same measurements are also" +
            " taken for the agent app, the GalsaTra bridge and their helper processes, for the whole" +
            " session.", 13, Tokens.Muted, 8);

        Part("What never leaves this computer");
        foreach (var s in PerformanceDiagnosticsTexts.Never) Bullet(s);

        Part("How this computer appears");
        Para("The GalsaTra server keeps only a pseudonym of this computer. People in a project see a" +
            " different pseudonym in each project, never the name of the computer.", 14, Tokens.Text, 0);

        Part("How long it is kept");
        Para("The samples taken every second stay in this computer's memory and are never written" +
            " down. Measurements not yet sent wait on this computer, encrypted, for at most 24 hours." +
            " On the server, measurements every 10 seconds and every minute are kept for 90 days; the" +
            " summary of each run and the totals of each kind of work for at least 24 months.",
            14, Tokens.Text, 0);

        // A 6-unit spacer so the last paragraph doesn't end flush with the bottom of Body.
        Body.Children.Add(new Border { Height = 6 });
    }

    void Part(string title)
    {
        Sections.Add(title);
        Texts.Add(title);
        // Headings get 22 units above and 8 below, which spaces sections further apart than
        // paragraphs, whose top margin is passed in by the caller.
        Body.Children.Add(new TextBlock
        {
            Text = title, FontSize = 14, FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Tokens.Heading), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 22, 0, 8),
        });
    }
    void Para(string t, double size, Color c, double top)
    {
        Texts.Add(t);
        var block = Text(t, size, c, FontWeight.Normal);
        block.Margin = new Thickness(0, top, 0, 0);
        Body.Children.Add(block);
    }
    void Bullet(string t)
    {
        Texts.Add(t);
        // A fixed 18-unit column holds the bullet glyph and the rest of the width takes the
        // wrapping text, with 6 units between rows.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("18,*"), Margin = new Thickness(0, 0, 0, 6) };
        row.Children.Add(new TextBlock { Text = "•", FontSize = 14, Foreground = new SolidColorBrush(Tokens.Muted) });
        var line = Text(t, 14, Tokens.Text, FontWeight.Normal);
        Grid.SetColumn(line, 1);
        row.Children.Add(line);
        Body.Children.Add(row);
    }
}

/*
 * The one headless Avalonia application every UI test runs in, on the headless platform in sample
 * mode, so no test boots the core. Until App.cs builds it is a small Application that loads the
 * app's own theme (Fluent, Themes/Resources.axaml, Themes/Styles.axaml) the way App.axaml does.
 */
using System;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(GalsaTra.Tests.TestApp))]

namespace GalsaTra.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<ThemedApp>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>App.axaml's resources and styles, without the App class.</summary>
public sealed class ThemedApp : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
        var baseUri = new Uri("avares://GalsaTra.App/App.axaml");
        Resources.MergedDictionaries.Add(new Avalonia.Markup.Xaml.Styling.ResourceInclude(baseUri)
            { Source = new Uri("avares://GalsaTra.App/Themes/Resources.axaml") });
        Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(baseUri)
            { Source = new Uri("avares://GalsaTra.App/Themes/Styles.axaml") });
    }
}

/*
 * The one headless Avalonia application every UI test runs in: the app's own App class (its XAML
 * resources and styles) on the headless platform, in sample mode, so no test boots the core.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(GalsaTra.Tests.TestApp))]

namespace GalsaTra.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        GalsaTra.App.App.StartInSampleMode = true;
        return AppBuilder.Configure<GalsaTra.App.App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

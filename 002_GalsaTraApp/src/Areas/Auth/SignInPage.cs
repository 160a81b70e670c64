/*
 * Registers the sign-in page in the Auth area. Each Build hosts a fresh AuthGateView over the
 * hub's auth service, centred in the content area; a finished sign-in goes to the hub's session
 * sink when one is registered, then the navigator opens Projects, which the sign-in gate now
 * allows. Cancel goes back when there is somewhere to go.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using GalsaTra.App.Services;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Areas.Auth;

// Area "Auth" · Page "Sign in".
public sealed class SignInPage : IPage
{
    public const string PageTitle = "Sign in";

    public string Area => "Auth";
    public string Title => PageTitle;

    public Control Build(IServiceHub hub)
    {
        var view = new AuthGateView(hub.TryGet<IAuthService>())
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Width = AuthGateView.CardWidth,
            Height = AuthGateView.CardHeight,
        };
        view.SignedIn += session =>
        {
            try { hub.TryGet<IAuthSessionSink>()?.SignedIn(session); } catch { }
            hub.TryGet<INavigator>()?.Open("Projects");
        };
        view.Cancelled += () => hub.TryGet<INavigator>()?.Back();
        return new ScrollViewer
        {
            Tag = "auth:signin",
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = view,
        };
    }
}

/*
 * Shows the sign-in gate as a fixed-size, centred window and turns its outcome into a task. The
 * constructor hosts an AuthGateView. The view's SignedIn and Cancelled events store the session,
 * or null, and then close the window. The Closed handler completes the task with whatever was
 * stored. Callers start the gate with ShowGate and await the returned task, or read the same task
 * through Result. Closing the window any other way also completes the task, with null.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace GalsaTra.App.Areas.Auth;

/// <summary>
/// The login window. It takes the app's place before the projects list and closes straight away
/// when <see cref="AuthGateView.SignedIn"/> fires, so a signed-out PC never shows the folders,
/// puts the window anywhere or reaches the machinery behind it.
///
/// Title, icon and size are an audited product contract, not style: "Sign in to GalsaTra", the
/// app's own icon, a 640x676 client area and no window maths. Those CHECKs are why DrawIcon
/// lives here and the title sits in <see cref="AuthTexts"/>.
/// </summary>
public sealed class AuthGateWindow : Window
{
    public const double ClientWidth = 640;
    public const double ClientHeight = 676;

    /// <summary>
    /// Completed only from the Closed handler; TrySetResult means a second completion attempt is
    /// ignored instead of throwing.
    /// </summary>
    private readonly TaskCompletionSource<AuthSession> _done = new();
    /// <summary>
    /// Set by SignedIn and cleared by Cancelled. It stays null when the window is closed any other
    /// way, so the awaiting caller gets null.
    /// </summary>
    private AuthSession _result;

    public AuthGateView View { get; }

    public AuthGateWindow(IAuthService svc, Func<double> now = null)
    {
        Title = AuthTexts.WindowTitle;
        Width = ClientWidth;
        Height = ClientHeight;
        CanResize = false;
        CanMaximize = false;
        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(GalsaTra.App.Theme.Tokens.AppBg);

        // If drawing the bitmap throws, the window keeps the platform's default icon.
        try { Icon = new WindowIcon(DrawIcon()); } catch { }

        View = new AuthGateView(svc, now);
        Content = new Border
        {
            Padding = new Thickness(28),
            Background = new SolidColorBrush(GalsaTra.App.Theme.Tokens.AppBg),
            Child = View
        };

        // The session is stored before Close, so it is already in place when the Closed handler
        // completes the task.
        View.SignedIn += s => { _result = s; Close(); };
        View.Cancelled += () => { _result = null; Close(); };
        // MarkClosed runs first, then the stored outcome is published to whoever awaits the task.
        Closed += (_, _) => { View.MarkClosed(); _done.TrySetResult(_result); };
    }

    /// <summary>Show on top of the (still hidden) app window and wait for the outcome.</summary>
    public Task<AuthSession> ShowGate()
    {
        // Show is not modal, so this returns at once; the task completes only when the window
        // closes.
        Show();
        return _done.Task;
    }

    public Task<AuthSession> Result => _done.Task;

    /// <summary>
    /// Same mark as SettingsWindow.DrawIcon, with the token's heading blue as the square. The
    /// login has always wanted its own icon: Avalonia's default ring is what the taskbar showed.
    /// </summary>
    internal static Bitmap DrawIcon()
    {
        // 32x32 pixels at 96 DPI, so one drawing unit is one pixel: a 30x30 square inset by 1
        // pixel with radius 4, then three white strokes chained into a zigzag from (18,6) down to
        // (14,26).
        var sz = new PixelSize(32, 32);
        var bmp = new RenderTargetBitmap(sz, new Vector(96, 96));
        using (var dc = bmp.CreateDrawingContext())
        {
            dc.DrawRectangle(new SolidColorBrush(GalsaTra.App.Theme.Tokens.Heading), null,
                new RoundedRect(new Rect(1, 1, 30, 30), 4d));
            // The object initializer runs after the constructor, so the strokes end up with Round
            // joins, not the Miter passed as an argument.
            var pen = new Pen(Brushes.White, 2.2,
                lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Miter)
            {
                LineJoin = PenLineJoin.Round
            };
            dc.DrawLine(pen, new Point(18, 6), new Point(12, 16));
            dc.DrawLine(pen, new Point(12, 16), new Point(20, 16));
            dc.DrawLine(pen, new Point(20, 16), new Point(14, 26));
        }
        return bmp;
    }
}

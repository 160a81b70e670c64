/*
 * Renders the bottom bar from an IStatusBar model: a message line with an error icon on the left,
 * and a reachability dot with its word on the right. Refresh is the only path that reads the model
 * and sets the controls. The model's Changed event posts Refresh to the UI thread, and
 * ScheduleExpiry arms a one-shot timer so a transient message disappears without any model change.
 * The static helpers hold the text rules and take the clock as a parameter. Reachability is read
 * by sign only: positive is online, negative is offline, and zero means not yet known.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Theme;
using System;
using System.Globalization;

namespace GalsaTra.App.Shell;

/// <summary>
/// The window's bottom bar: a message on the left, the cloud-reach dot on the right.
/// </summary>
public sealed class StatusBarView : Border
{
    private readonly IStatusBar _model;
    /// <summary>
    /// This clock is the only time source Refresh uses, so both Compose and expiry scheduling
    /// follow it.
    /// </summary>
    private readonly Func<DateTime> _now;
    private readonly TextBlock _text;
    private readonly Image _alert;
    private readonly Grid _left;
    private readonly Ellipse _dot;
    private readonly TextBlock _net;
    private readonly StackPanel _right;
    /// <summary>
    /// At most one expiry timer is pending at any time; ScheduleExpiry stops the previous one
    /// before arming another.
    /// </summary>
    private Avalonia.Threading.DispatcherTimer _expiry;

    /// <summary>
    /// Fixed width of the right column; the message takes the remaining star column and is trimmed
    /// when space runs out.
    /// </summary>
    private const double NetWidth = 130;

    public const string OnlineText = "Online";
    public const string OfflineText = "Offline";
    public const string CheckingText = "Checking…";
    public const string NotConnectedText = "Not connected to GalsaTra";

    // How long a short-lived confirmation stays before the idle text wins back.
    public static readonly TimeSpan TransientFor = TimeSpan.FromSeconds(12);

    /// <summary>
    /// The dot's word - Online / Checking… / Offline. Reachability only: the dot says
    /// whether the cloud answers, nothing else. Level 0 (no answer yet) is "Checking…".
    /// </summary>
    public static string NetLabel(int reach)
    {
        // Only the sign matters: 3 gives Online, -1 gives Offline, 0 gives Checking….
        if (reach > 0) return OnlineText;
        if (reach < 0) return OfflineText;
        return CheckingText;
    }

    /// <summary>
    /// Idle text when no transient Text is set. A confirmed drop (level -1) gets the
    /// "not connected" lead-in, followed by the reason.
    /// </summary>
    public static string IdleStatusText(int reach, string why)
    {
        if (reach == 0) return "Checking the connection to GalsaTra…";
        // For example, reach -1 with why "timeout" gives "Not connected to GalsaTra: timeout"; an
        // empty why drops the colon.
        if (reach < 0) return NotConnectedText + (string.IsNullOrEmpty(why) ? "" : ": " + why);
        return "Connected to GalsaTra";
    }

    /// <summary>
    /// A non-empty Text younger than TransientFor sets the line; otherwise a disconnected
    /// link sets it and turns it the error color, and one with an answer clears the line.
    /// </summary>
    public static string Compose(string text, DateTime setUtc, DateTime nowUtc, int reach, string why, out bool isError)
    {
        // With "Saved" set at 10:00:00, at 10:00:05 it is still pending and is shown; at 10:00:13,
        // 13 s is not under 12 s, so it lapses. A MinValue set time means the text never expires.
        string pending = (!string.IsNullOrEmpty(text) && (setUtc == DateTime.MinValue || (nowUtc - setUtc) < TransientFor)) ? text : null;
        // The error state applies only when no transient text overrides the line.
        isError = string.IsNullOrEmpty(pending) && reach < 0;
        if (!string.IsNullOrEmpty(pending)) return pending;
        // Reach 0 and positive reach both give an empty line, so the idle text appears only when
        // offline.
        return reach >= 0 ? "" : IdleStatusText(reach, why);
    }

    /// <summary>
    /// Prefixes a confirmation with its local capture time ("HH:mm · …"). Lines that
    /// already carry a stamp are returned unchanged.
    /// </summary>
    public static string StampStatus(string text, DateTime setUtc)
    {
        // A null text comes back as an empty string, and a missing set time leaves the text
        // unstamped.
        if (string.IsNullOrEmpty(text) || setUtc == DateTime.MinValue || IsStamped(text)) return text ?? "";
        // An Unspecified kind is treated as UTC, and a Local kind is converted, so both end up in
        // local time.
        DateTime u = setUtc.Kind == DateTimeKind.Local ? setUtc.ToUniversalTime() : DateTime.SpecifyKind(setUtc, DateTimeKind.Utc);
        // InvariantCulture keeps the stamp in ASCII digits and a colon, which is the shape
        // IsStamped checks for.
        return u.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) + " · " + text;
    }

    /// <summary>True when the line already opens with an "HH:mm · " stamp.</summary>
    public static bool IsStamped(string t)
    {
        // Eight characters are needed: five for HH:mm plus the three of " · ". Hour and minute
        // ranges are not checked, so "99:99 · x" counts as stamped.
        return t != null && t.Length >= 8
            && char.IsDigit(t[0]) && char.IsDigit(t[1]) && t[2] == ':' && char.IsDigit(t[3]) && char.IsDigit(t[4])
            && string.CompareOrdinal(t, 5, " · ", 0, 3) == 0;
    }

    /// <summary>
    /// The hover explanation for the cloud-link dot: reachability only, with the age of
    /// the last answer. Before the first answer it explains the probe; when offline the
    /// link's own reason line is the detail.
    /// </summary>
    public static string NetDotTip(int reach, string why, DateTime lastOkUtc, DateTime nowUtc)
    {
        if (reach == 0) return "No answer from the GalsaTra cloud yet: GalsaTra is checking.";
        if (reach > 0)
        {
            string ago = "";
            // A MinValue last-answer time means no answer has been recorded, so no age is added.
            if (lastOkUtc != DateTime.MinValue)
                try { ago = CoreSeamBridge.Workspace.When(lastOkUtc, nowUtc) ?? ""; } catch { ago = ""; }
            return ago.Length > 0 ? "GalsaTra is talking to the cloud (last answer " + ago + ")." : "GalsaTra is talking to the cloud.";
        }
        // When offline, the model's reason replaces the generic sentence entirely.
        return string.IsNullOrEmpty(why) ? "GalsaTra is not talking to the cloud." : why;
    }

    /// <summary><paramref name="model"/> may be null. <paramref name="utcNow"/> is injectable
    /// so the tests can age a stamp deterministically.</summary>
    public StatusBarView(IStatusBar model) : this(model, null) { }
    public StatusBarView(IStatusBar model, Func<DateTime> utcNow)
    {
        _model = model;
        // Defaults to the system UTC clock.
        _now = utcNow ?? (() => DateTime.UtcNow);
        Height = 28;
        Background = new SolidColorBrush(Tokens.Bg);
        BorderBrush = new SolidColorBrush(Tokens.StatusTopLine);
        BorderThickness = new Thickness(0, 1, 0, 0);

        // The message can be arbitrarily long, so the reach dot is the anchor and the
        // message is what gives way.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions($"*,{NetWidth}") };

        // The alert: a red "!" shown beside the text while the line reports an error.
        _alert = GalsaTra.App.Theme.Icons.Tinted("alert", Tokens.Danger, 16);
        _alert.VerticalAlignment = VerticalAlignment.Center;
        _alert.Margin = new Thickness(0, 0, 6, 0);
        // Hidden until Refresh finds an error.
        _alert.IsVisible = false;

        // Ellipsis trimming lets a long message shorten instead of pushing into the reach column.
        _text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 13, Foreground = new SolidColorBrush(Tokens.Muted), TextTrimming = TextTrimming.CharacterEllipsis };

        // Left inset of 18 keeps the status text off the sidebar border line.
        var left = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _left = left;
        left.Children.Add(_alert);   // column 0: the alert, then the text
        Grid.SetColumn(_text, 1);
        left.Children.Add(_text);
        grid.Children.Add(left);

        // Cloud dot + label together, like the web's Online/Offline.
        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0), Spacing = 6, Background = Brushes.Transparent };
        _right = right;
        _dot = new Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center };
        _net = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(_dot);
        right.Children.Add(_net);
        // Column 1 is the fixed NetWidth column defined on the outer grid.
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        Child = grid;
        if (_model != null)
        {
            // Marshal to the UI thread first: the model may raise Changed from a worker thread.
            // Detach is the symmetric unsubscribe.
            _onModel = delegate { Avalonia.Threading.Dispatcher.UIThread.Post(Refresh); };
            // The delegate is kept in _onModel so Detach can remove the same instance.
            _model.Changed += _onModel;
        }
        // The first Refresh fills the bar before any Changed event arrives; a null model shows
        // Checking… and an empty line.
        Refresh();
    }

    // Unsubscribes from the model and stops the expiry timer.
    internal void Detach()
    {
        // Clearing _onModel and the timer makes a second Detach call harmless.
        if (_model != null && _onModel != null) { try { _model.Changed -= _onModel; } catch { } }
        _onModel = null;
        try { if (_expiry != null) _expiry.Stop(); } catch { }
        _expiry = null;
    }
    private Action _onModel;

    // Bar-text contract for the tests: errors flip the text to a solid Danger color,
    // and the cloud dot keeps its own scheme (Online Primary / Offline Danger).
    /// <summary>The bar text, exactly as Refresh last composed it ("" when empty).</summary>
    public string ShownText { get { return _text.Text; } }
    /// <summary>The cloud-reach dot's word, exactly as Refresh last set it (Online / Checking… / Offline).</summary>
    public string ShownNet { get { return _net.Text; } }
    /// <summary>True while the alert (the red "!" beside the bar text) is visible, i.e. the line reports an error.</summary>
    public bool ShowsError { get { return _alert.IsVisible; } }
    /// <summary>The bar text's tooltip, exactly as Refresh last set it.</summary>
    public string TextTip { get { return ToolTip.GetTip(_text) as string; } }
    /// <summary>The hover that names what the cloud-link dot measures - reachability only, plus
    /// the last answer's age (see NetDotTip).</summary>
    public string NetTip { get { return ToolTip.GetTip(_right) as string; } }
    /// <summary>The color the bar text is drawn in right now.</summary>
    public Avalonia.Media.Color ShownTextColor
    {
        // If the foreground is not a solid brush, Muted is reported.
        get { var b = _text.Foreground as SolidColorBrush; return b != null ? b.Color : Tokens.Muted; }
    }

    internal void Refresh()
    {
        int reach = _model != null ? _model.CloudReach : 0;
        string why = "";
        string text = "";
        DateTime setUtc = DateTime.MinValue, okUtc = DateTime.MinValue;
        // Text is read outside the try block; if a later property throws, the remaining values
        // keep their defaults. With a MinValue time the text never expires and the dot tip shows
        // no age.
        if (_model != null) { text = _model.Text ?? ""; try { why = _model.CloudWhy ?? ""; setUtc = _model.TextSetUtc; okUtc = _model.CloudLastOkUtc; } catch { } }
        DateTime now = _now();
        bool isError;
        string shown = Compose(text, setUtc, now, reach, why, out isError);
        // Confirmations get a local "HH:mm ·" stamp, but only when the model asks for it.
        bool stampable = false;
        try { stampable = _model != null && _model.StampsConfirmations; } catch { stampable = false; }
        // Stamping applies only when the line shows the model's own transient text, not idle text;
        // e.g. "Saved" set at 09:30 local becomes "09:30 · Saved".
        if (stampable && !isError && shown.Length > 0 && string.Equals(shown, text, StringComparison.Ordinal))
            shown = StampStatus(text, setUtc);
        _text.Text = shown;
        _text.Foreground = new SolidColorBrush(isError ? Tokens.Danger : Tokens.Muted);
        _alert.IsVisible = isError;
        ToolTip.SetTip(_text, string.IsNullOrEmpty(shown) ? null : shown);
        // The dot uses Primary when online, Danger when offline and Muted while checking; the word
        // turns Danger only when offline.
        _dot.Fill = new SolidColorBrush(reach > 0 ? Tokens.Primary : reach < 0 ? Tokens.Danger : Tokens.Muted);
        _net.Foreground = new SolidColorBrush(reach < 0 ? Tokens.Danger : Tokens.Muted);
        _net.Text = NetLabel(reach);
        ToolTip.SetTip(_right, NetDotTip(reach, why, okUtc, now));
        // The raw model text and its set time decide expiry, not the composed line.
        ScheduleExpiry(text, setUtc, now);
    }

    /// <summary>
    /// Transients vanish by time: a one-shot timer refreshes the bar once the current text
    /// has outlived TransientFor. Re-armed on every Refresh; the timer stops itself when it fires.
    /// </summary>
    private void ScheduleExpiry(string text, DateTime setUtc, DateTime nowUtc)
    {
        try
        {
            if (_expiry != null) { _expiry.Stop(); _expiry = null; }
            if (string.IsNullOrEmpty(text) || setUtc == DateTime.MinValue) return;   // idle - nothing expires
            // With the text set at 10:00:00 and now 10:00:05, due is 7 s and the timer waits 7.05
            // s; the extra 50 ms ensures the elapsed time is past TransientFor when Refresh runs,
            // so Compose drops the text.
            TimeSpan due = (setUtc + TransientFor) - nowUtc;
            // The text is already stale here, and the current Refresh has composed the idle line.
            if (due <= TimeSpan.Zero) return;                                       // already stale - next Refresh reads idle
            var t = new Avalonia.Threading.DispatcherTimer { Interval = due + TimeSpan.FromMilliseconds(50) };
            // _expiry is cleared before Refresh, whose ScheduleExpiry then finds the text stale
            // and arms no new timer.
            t.Tick += delegate { t.Stop(); if (_expiry == t) _expiry = null; Refresh(); };
            _expiry = t;
            t.Start();
        }
        catch { /* no scheduler: the confirmation simply stays until the next Refresh */ }
    }
}

/*
 * Runs a sign-in card that the host window embeds. A welcome choice leads to registration or email
 * login, and both ask an auth service for an emailed six-digit code. A code-entry page then
 * verifies the code, and a success page passes the resulting session to the host through SignedIn.
 * ShowStep removes the previous page's controls and builds the next page on a fixed canvas, while
 * the title, subtitle and status lines stay in place. Every service call goes through RunAuth,
 * which sets a busy flag, runs the call on a worker thread and posts the reply back to the UI
 * thread. Meanwhile the busy flag blocks navigation, resubmits and Escape, and on the code page an
 * OtpClock drives a once-a-second countdown and the resend link.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Auth;

/// <summary>
/// The GalsaTra native login flow as ONE embeddable view. The step flow:
/// Welcome → register / login → six-box code entry → success. The embedding window
/// supplies the title bar and geometry; this view owns no window of its own.
///
/// Display only: every call travels through <see cref="IAuthService"/>.
/// Content is laid out at fixed card pixels inside a Canvas, and the CARD is sized and
/// centred by the host window.
/// </summary>
public sealed class AuthGateView : UserControl
{
    /// <summary>Built-in card size: the card hugs its content and the window hugs the card.</summary>
    public const double CardWidth = 584, CardHeight = 620;

    /// <summary>Breathing room above and below the fixed card.</summary>
    public const double CardMargin = 28;

    /// <summary>
    /// Remember-me choice carried across pages. The constructor seeds it from saved prefs, and the
    /// login, resend and verify calls read it when they build their requests.
    /// </summary>
    private bool _formRememberMe;
    /// <summary>
    /// Survives back-navigation and page rebuilds. It is reset to false only when the server
    /// reports the notice it was given as stale.
    /// </summary>
    private bool _formPrivacyRead;           // read-and-agree checkbox state
    /// <summary>
    /// Assigned inside RunAuth worker lambdas and read on the UI thread, hence volatile.
    /// ClearStepControls never resets it, so a notice fetched through the link is reused by a later
    /// submit. Only a stale-notice reply clears it.
    /// </summary>
    private volatile PrivacyNoticeInfo? _privacyNotice;  // fetched once per visit
    private SnCheckBox? _chkPrivacyRead;                 // "Read the privacy notice"
    private TextBlock? _lnkPrivacyNotice;
    /// <summary>
    /// Built on demand by OpenNoticeOverlay and dropped by ClearStepControls, so each visit to the
    /// register page gets a fresh overlay.
    /// </summary>
    private Border? _noticeOverlay;          // modal overlay card
    private TextBlock? _noticeText;
    private TextBlock? _noticeVersion;

    /// <summary>
    /// Raised with the verified session from the success page, either when the SuccessDelayMs timer
    /// fires or from the Continue button when the session carries a persist warning. It is never
    /// raised once MarkClosed has run.
    /// </summary>
    public event Action<AuthSession>? SignedIn;
    /// <summary>
    /// Raised only by Escape on the Welcome page.
    /// </summary>
    public event Action? Cancelled;

    /// <summary>Layout knobs.</summary>
    private const double X = 32, ColW = 520;
    /// <summary>
    /// Fixed vertical positions for the primary action button and the Back or Cancel button, shared
    /// by every page so these two buttons never move between steps.
    /// </summary>
    private const double BackY = 535, CtaY = 470;
    /// <summary>
    /// How long the success page stays up before raising SignedIn, when AutoComplete is on.
    /// </summary>
    public const int SuccessDelayMs = 1800;
    public const string OpeningIconKey = "folder-search";

    /// <summary>
    /// Never null: the constructor substitutes UnwiredAuthService when none is given.
    /// </summary>
    private readonly IAuthService _svc;
    /// <summary>
    /// Seconds source handed to every OtpClock; tests can inject their own to move countdowns by
    /// hand.
    /// </summary>
    private readonly Func<double> _now;
    /// <summary>
    /// Fixed-size canvas that holds both the persistent header controls and the current page's
    /// controls.
    /// </summary>
    private readonly Canvas _card;
    private readonly TextBlock _title, _subtitle, _status;
    /// <summary>
    /// Every control the current page added through Add. ClearStepControls removes exactly these
    /// from the card, so the title, subtitle and status survive.
    /// </summary>
    private readonly List<Control> _stepControls = new();
    private DispatcherTimer? _closeTimer;
    /// <summary>
    /// Page currently built. The already-exists prompt does not change it, so that prompt still
    /// counts as Register.
    /// </summary>
    private Step _step;
    /// <summary>
    /// True from the start of RunAuth until its reply is posted back. It gates navigation, submits,
    /// Escape, resend readiness and accepting the paste offer.
    /// </summary>
    private bool _busy;

    // Form state preserved across step changes (and a back-navigation re-submit).
    private string _formFirstName = "", _formLastName = "", _formPhone = "", _formEmail = "", _formGender = "";

    // Code-entry state.
    private DispatcherTimer? _otpTimer;
    /// <summary>
    /// Which server flow the code page belongs to; it picks the verify and resend calls and the
    /// page Back returns to.
    /// </summary>
    private OtpPurpose _otpPurpose;
    /// <summary>
    /// Expiry and resend timing for the current code. It is replaced on every fresh-code reply and
    /// updated in place from refusals.
    /// </summary>
    private OtpClock? _clock;
    /// <summary>
    /// _codeWasActive selects the subtitle wording used when a code was already pending.
    /// _alreadyExists marks the already-active-account prompt.
    /// </summary>
    private bool _codeWasActive, _alreadyExists;

    // Live controls (read-only business clones), held for Find paths.
    private TextBox? _txtFirstName, _txtLastName, _txtEmailReg, _txtEmailLogin;
    /// <summary>
    /// Points at the remember-me box of whichever page built it last; login and register each
    /// create their own.
    /// </summary>
    private SnCheckBox? _chkRememberMe;
    private OtpCodeBoxes? _otp;
    private TextBlock? _otpCountdown, _lnkResend;
    /// <summary>
    /// ClearStepControls does not null these, so after leaving Welcome they still refer to the last
    /// welcome page's rows.
    /// </summary>
    private WelcomeRow? _rowLogin, _rowRegister;
    private Button? _pasteOffer;
    /// <summary>
    /// Digits currently behind the paste chip; empty when no offer is active.
    /// </summary>
    private string _offeredCode = "";
    /// <summary>
    /// Every six-digit code sent to verify during this view's lifetime. A clipboard code already in
    /// here is never offered again.
    /// </summary>
    private readonly HashSet<string> _triedCodes = new(StringComparer.Ordinal);
    /// <summary>
    /// Window whose Activated event is currently subscribed, kept so the handler can be moved to
    /// another window or removed.
    /// </summary>
    private WindowBase? _host;
    /// <summary>
    /// Bumped only when a full six-digit verify actually starts.
    /// </summary>
    private int _verifyCalls;
    /// <summary>
    /// Set by MarkClosed and never cleared. Posted replies and success handlers check it and do
    /// nothing afterwards.
    /// </summary>
    private bool _closed;

    /// <summary>The session of a successful verification (null until then).</summary>
    public AuthSession? ResultState { get; private set; }

    /// <summary>When false, the success page waits instead of signing in on its own.</summary>
    public bool AutoComplete = true;

    /// <summary>Hook for tests/App: clipboard text source (null = the visual tree's clipboard).</summary>
    public Func<Task<string?>>? ClipboardText;

    /// <summary>Paste-last-code assistance (never applies itself: offer, user picks).</summary>
    public bool OfferClipboardCode = !OperatingSystem.IsMacOS();
    /// <summary>Monotonic seconds.</summary>
    public static double DefaultClock() => _sw.Elapsed.TotalSeconds;
    /// <summary>
    /// Process-wide stopwatch behind DefaultClock. It is monotonic, so changing the wall clock
    /// cannot stretch or shorten code countdowns.
    /// </summary>
    private static readonly Stopwatch _sw = Stopwatch.StartNew();

    /// <summary>
    /// Builds the card and its persistent header, hooks Escape and the visual-tree lifecycle, seeds
    /// remember-me and email from saved prefs, then shows Welcome.
    /// </summary>
    public AuthGateView(IAuthService svc, Func<double>? now = null)
    {
        _svc = svc ?? new UnwiredAuthService();
        _now = now ?? DefaultClock;
        Background = AuthUi.Bg;

        // Fixed-size card on a Canvas so the controls' pixel math stays simple.
        _card = new Canvas { Width = CardWidth, Height = CardHeight, Background = AuthUi.Bg, ClipToBounds = true };

        // Persistent header: big bold title + one-line subtitle. Width caps at the column.
        _title = new TextBlock { Width = ColW, Height = 40, FontSize = 27, FontWeight = FontWeight.Bold, Foreground = AuthUi.Heading, TextTrimming = TextTrimming.CharacterEllipsis };
        // Subtitle allows two wrapped lines in its fixed 44-pixel height.
        _subtitle = new TextBlock { Width = ColW, Height = 44, FontSize = 16, Foreground = AuthUi.Muted, TextWrapping = TextWrapping.Wrap };
        // Shared status line for errors, progress and success. Each page moves it with
        // PlaceStatus, and ShowStep resets it to y=560.
        _status = new TextBlock { Width = ColW, Height = 40, FontSize = 14, Foreground = AuthUi.Muted, TextWrapping = TextWrapping.Wrap, Text = "" };

        // Header positions are fixed; pages lay out their own controls from y=140 to 160 downward.
        AuthUi.Place(_card, _title, X, 32);
        AuthUi.Place(_card, _subtitle, X, 78);
        AuthUi.Place(_card, _status, X, 560);
        Content = _card;

        // Tunnel routing lets this handler see Escape before a focused text box or the code boxes
        // can handle it.
        AddHandler(InputElement.KeyDownEvent, OnPreviewKey, RoutingStrategies.Tunnel, handledEventsToo: false);
        // Leaving the visual tree stops both timers and unsubscribes from the window, so a
        // detached view gets no ticks or Activated callbacks.
        DetachedFromVisualTree += (_, _) =>
        {
            StopOtpTimer();
            if (_closeTimer != null) { _closeTimer.Stop(); }
            HookHost(null);
        };
        AttachedToVisualTree += (_, _) =>
        {
            // Re-attaching while on the code page restarts the countdown that detaching stopped.
            if (_step == Step.OtpEntry) { StartOtpTimer(); }
            // Moves the Activated subscription to whatever window now hosts the view, or drops it
            // when there is none.
            HookHost(TopLevel.GetTopLevel(this) as WindowBase);
        };

        // Null prefs fall back to defaults. A saved last email pre-fills both email fields, since
        // both pages read _formEmail.
        var prefs = _svc.LoadPrefs() ?? new AuthPrefsInfo();
        _formRememberMe = prefs.RememberMeDefault;
        if (!string.IsNullOrEmpty(prefs.LastLoginEmail)) { _formEmail = prefs.LastLoginEmail; }

        ShowStep(Step.Welcome);
    }

    // ----- test/visual-audit hooks (none of these mutate anything by themselves) -----

    public Step CurrentStep => _step;
    public bool Busy => _busy;
    public bool ShowingAlreadyExists => _alreadyExists;

    public string? TitleText => _title.Text;
    public string? SubtitleText => _subtitle.Text;
    public string StatusText => _status.Text ?? "";
    public IBrush? StatusBrush => _status.Foreground;
    public double StatusTop => Canvas.GetTop(_status);
    public string CountdownText => _otpCountdown?.Text ?? "";
    public IBrush? CountdownBrush => _otpCountdown?.Foreground;
    public string ResendText => _lnkResend?.Text ?? "";
    public IBrush? ResendBrush => _lnkResend?.Foreground;
    public OtpClock? Clock => _clock;
    /// <summary>The fixed-size card canvas hosting every step's controls (read-only hook for the
    /// window's click-to-focus walk and visual audit).</summary>
    public Canvas Card => _card;
    public OtpCodeBoxes? CodeBoxes => _otp;
    public TextBox? FirstNameBox => _txtFirstName;
    public TextBox? LastNameBox => _txtLastName;
    public TextBox? RegisterEmailBox => _txtEmailReg;
    public TextBox? LoginEmailBox => _txtEmailLogin;
    public SnCheckBox? RememberMe => _chkRememberMe;
    public SnCheckBox? PrivacyRead => _chkPrivacyRead;           // register gains an "I have read & agree" checkbox
    public TextBlock? PrivacyLink => _lnkPrivacyNotice;          // the "Read the privacy notice" affordance
    /// <summary>
    /// Empty unless the overlay exists and is visible.
    /// </summary>
    public string NoticeShown => _noticeOverlay?.IsVisible == true ? _noticeText?.Text ?? "" : "";
    /// <summary>Open the modal privacy-notice overlay (fetching once per visit). Shared by the
    /// link and the headless visual audit so the overlay path gets real coverage.</summary>
    public void OpenPrivacyNotice() => ShowPrivacyNotice();
    /// <summary>Close the overlay card (Close button or Escape).</summary>
    public void ClosePrivacyNotice() { if (_noticeOverlay != null) { _noticeOverlay.IsVisible = false; } }
    public WelcomeRow? WelcomeLoginRow => _rowLogin;
    public WelcomeRow? WelcomeRegisterRow => _rowRegister;

    /// <summary>Buttons of the CURRENT page, for the visual audit.</summary>
    public IEnumerable<Button> StepButtons
    {
        get
        {
            // Yields only Button children; WelcomeRow controls are skipped.
            foreach (var child in _stepControls)
            {
                if (child is Button button) { yield return button; }
            }
        }
    }

    /// <summary>
    /// Matches the exact string Content, so buttons whose content is not a string never match; the
    /// first match wins.
    /// </summary>
    public Button? FindButton(string text)
    {
        foreach (var button in StepButtons)
            if ((button.Content as string) == text) return button;
        return null;
    }

    /// <summary>The visible paste-offer chip (OTP page), or null.</summary>
    public Button? PasteOffer => _pasteOffer?.IsVisible == true ? _pasteOffer : null;

    /// <summary>Count of REAL verification requests sent (offers/renders excluded).</summary>
    public int VerifyCalls => _verifyCalls;

    /// Hook the focus listener to the CURRENT host window (Avalonia has no Shown event —
    /// Activated is the equivalent moment; re-fires on tab switches too, harmless).
    private void HookHost(WindowBase? host)
    {
        // Returning early for the same host keeps repeated attaches from subscribing twice.
        if (_host == host) { return; }
        if (_host != null) { _host.Activated -= OnHostActivated; }
        _host = host;
        if (_host != null) { _host.Activated += OnHostActivated; }
    }

    private void OnHostActivated(object? sender, EventArgs e) => OnWindowActivated();

    /// <summary>Focus the code field when the window gains focus: OTP page only, never while
    /// busy or closed; a single digit-pure clipboard offer shows a readable chip.
    /// Public hook for tests / explicit host calls.</summary>
    public void OnWindowActivated()
    {
        // Activation matters only on the code page; anywhere else it is ignored.
        if (_closed || _step != Step.OtpEntry || _otp == null) { return; }
        // Focus is skipped while a verify runs, but the clipboard is still checked, so the offer
        // can appear during a request.
        if (!_busy) { _otp.FocusInput(); }
        // OfferClipboardCode defaults to false on macOS, so there activation only moves focus.
        if (OfferClipboardCode) { OfferFromClipboard(); }
    }

    private Task<string?> ReadClipboardText()
    {
        // An injected source takes priority. Otherwise the top-level clipboard is used, and a view
        // not in a window reads as null text.
        if (ClipboardText != null) { return ClipboardText(); }
        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        return clip != null ? clip.TryGetTextAsync() : Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Fire-and-forget async void: every exception, including clipboard failures, is swallowed, so
    /// window activation never throws from here.
    /// </summary>
    private async void OfferFromClipboard()
    {
        try
        {
            // The step and box checks come after the await, because the user may have left the
            // code page while the clipboard was being read.
            var code = OtpCodeBoxes.ExtractCode(await ReadClipboardText());
            if (code.Length != 6 || _otp == null || _step != Step.OtpEntry) { return; }
            // No chip when the boxes already hold these digits or the code was already verified.
            // For example, after 123456 fails, copying 123456 again shows nothing.
            if (code == _otp.Code || _triedCodes.Contains(code)) { return; }   // pristine fields only
            ShowPasteOffer(code);
        }
        catch { /* clipboard unavailable: typing still works */ }
    }

    private void ShowPasteOffer(string code)
    {
        // The code is remembered even when no chip exists, so AcceptPasteOffer can still use it.
        _offeredCode = code;
        if (_pasteOffer == null) { return; }
        var label = AuthTexts.SavedSignIn.PasteCode(code);
        _pasteOffer.Content = label;
        AuthUi.AutomationName(_pasteOffer, label);
        _pasteOffer.IsVisible = true;
    }

    private void HidePasteOffer()
    {
        if (_pasteOffer != null) { _pasteOffer.IsVisible = false; }
    }

    /// <summary>The chip's actual action (also the audit's): a busy
    /// verify neither consumes the offer nor changes the fields.</summary>
    public void AcceptPasteOffer()
    {
        // A busy verify, a missing code page or no pending offer leaves everything untouched and
        // keeps the offer.
        if (_busy || _otp == null || string.IsNullOrEmpty(_offeredCode)) { return; }
        var code = _offeredCode;
        HidePasteOffer();   // consumed only once the user really wants these exact digits
        // Fills the boxes through their own paste path, which may trigger CodeCompleted and
        // therefore an automatic verify.
        _otp.PasteText(code);
    }

    /// <summary>Show a host-supplied notice on the status line (ignored while busy or empty).</summary>
    public void ShowNotice(string text)
    {
        // Host notices never overwrite the in-flight status text while a request runs.
        if (!_busy && !string.IsNullOrEmpty(text)) { ShowError(text); }
    }

    /// Escape: close the notice overlay, step back to Welcome, or quit from Welcome.
    private void OnPreviewKey(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) { return; }
        if (_busy) { e.Handled = true; return; }   // move nowhere while a request runs

        // An open overlay takes priority: Escape only closes it and the page stays.
        if (_noticeOverlay?.IsVisible == true) { ClosePrivacyNotice(); e.Handled = true; return; }
        // The code, register and login pages all jump straight to Welcome, not one step back. On
        // Success, Escape is left unhandled.
        if (_step == Step.OtpEntry || _step == Step.Register || _step == Step.Login)
        {
            ShowStep(Step.Welcome);
            e.Handled = true;
        }
        else if (_step == Step.Welcome)
        {
            e.Handled = true;
            Cancelled?.Invoke();         // quit is the only exit
        }
    }

    /// <summary>Simulate Escape through the real preview path (visual audit).</summary>
    public void PressEscape()
    {
        // Builds a synthetic key event and calls the handler directly, so the busy and overlay
        // rules apply exactly as for a real key press.
        OnPreviewKey(this, new KeyEventArgs { Key = Key.Escape,
                                              RoutedEvent = InputElement.KeyDownEvent });
    }

    /// <summary>
    /// Called by the host when it closes. The flag stays set, so a reply still in flight is dropped
    /// when it lands and the success timer never hands off.
    /// </summary>
    public void MarkClosed()
    {
        _closed = true;
        StopOtpTimer();
        if (_closeTimer != null) { _closeTimer.Stop(); }
    }

    // ---------------------------------------------------------------- async helpers

    private void RunAuth(string? inFlight, Func<AuthReply> call, Action<AuthReply> then)
    {
        // One request at a time: a call made while busy is silently dropped, not queued.
        if (_busy) { return; }
        _busy = true;
        // The shown text is remembered so the reply can tell whether anything replaced it
        // meanwhile.
        var pending = inFlight ?? "Sending request…";
        ShowInfo(pending);
        // Disables the current page's buttons and welcome rows until the reply lands.
        SetStepButtonsEnabled(false);

        // The call runs on the thread pool and must not touch controls, which is why callers copy
        // form values into locals before calling.
        Task.Run(() =>
        {
            AuthReply? r = null;
            // A thrown exception and a null reply are treated the same way.
            try { r = call(); }
            catch { r = null; }
            // Reply contract: a null reply (worker thread died mid-flight) lands in the SAME
            // single Dispatcher.Post below, with a PLAIN MESSAGE — never the raw exception
            // type name.
            r ??= AuthReply.Transport("GalsaTra could not reach the cloud — the cloud did not answer (no answer)");
            // Posted back to the UI thread. Busy is cleared first so the continuation may navigate
            // with ShowStep, which refuses while busy.
            Dispatcher.UIThread.Post(() =>
            {
                _busy = false;
                // A closed view ignores the reply entirely and does not re-enable its buttons.
                if (_closed)
                {
                    return;
                }
                SetStepButtonsEnabled(true);
                // The pending text is cleared only if nothing replaced it; for example, an expiry
                // message written by a countdown tick during the call stays.
                if (_status.Text == pending)
                {
                    ShowInfo("");
                }
                // A continuation that throws shows its message on the status line instead of
                // escaping into the dispatcher.
                try { then(r); }
                catch (Exception ex) { ShowError("Something went wrong: " + ex.Message); }
            });
        });
    }

    private void SetStepButtonsEnabled(bool on)
    {
        foreach (var child in _stepControls)
        {
            // Only Button and WelcomeRow controls are toggled, so text boxes stay editable while a
            // request runs.
            if (child is Button or WelcomeRow)
            {
                child.IsEnabled = on;
            }
        }
        // Re-enabling also refreshes the countdown, so the resend link gets its ready look at once
        // instead of at the next tick.
        if (on) { UpdateOtpCountdown(); }   // a drifted-done countdown, from the shared clock
    }

    /// <summary>
    /// Rebuilds the page from scratch. Old controls are removed and the status becomes an empty
    /// muted line at y=560, then the step's builder adds new controls and may move the status line.
    /// </summary>
    public void ShowStep(Step step)
    {
        // A running request owns the page: no navigation until it settles.
        if (_busy)
        {
            return;
        }
        _step = step;
        // Any page change leaves the already-exists prompt.
        _alreadyExists = false;
        ClearStepControls();
        _status.Text = "";
        _status.Foreground = AuthUi.Muted;
        PlaceStatus(560);
        switch (step)
        {
            case Step.Welcome: BuildWelcome(); break;
            case Step.Register: BuildRegister(); break;
            case Step.Login: BuildLogin(); break;
            case Step.OtpEntry: BuildOtpEntry(); break;
            case Step.Success: BuildSuccess(); break;
        }
    }

    private void ClearStepControls()
    {
        // Removes only this page's controls; the header and status stay children of the card.
        foreach (var c in _stepControls) { _card.Children.Remove(c); }
        _stepControls.Clear();
        // Every page change ends the countdown; the code page restarts it in its own builder.
        StopOtpTimer();
        // Nulling the code-page references makes the countdown, resend and paste helpers no-ops on
        // other pages.
        _otp = null;
        _otpCountdown = null;
        _lnkResend = null;
        _pasteOffer = null;
        _offeredCode = "";
        // The overlay is per page visit: a back-navigation must not resurrect it.
        _noticeOverlay = null;
        _noticeText = null;
        _noticeVersion = null;
        _chkPrivacyRead = null;
        _lnkPrivacyNotice = null;
    }

    private SnCheckBox NewRememberMe()
    {
        // Starts from the carried value and writes back on every toggle, so the choice survives
        // page changes without an explicit capture.
        var chk = new SnCheckBox("Stay signed in") { Width = 300, Height = 36, IsChecked = _formRememberMe };
        chk.CheckedChanged += () => _formRememberMe = chk.IsChecked;
        return chk;
    }

    /// <summary>
    /// Every per-page control must go through here so ClearStepControls can remove it later.
    /// </summary>
    private void Add(Control c, double x, double y)
    {
        AuthUi.Place(_card, c, x, y);
        _stepControls.Add(c);
    }

    private void PlaceStatus(double y) => Canvas.SetTop(_status, y);

    // ---------------------------------------------------------------- steps

    private void BuildWelcome()
    {
        _title.Text = "Welcome to GalsaTra";
        _subtitle.Text = "Sign in to your account or create a new one to get started.";
        // Rows are stacked 80 pixels apart starting at y=160.
        double top = 160;
        _rowLogin = new WelcomeRow("Sign in", "Already have an account", first: true, width: ColW);
        _rowLogin.Click += () => ShowStep(Step.Login);
        Add(_rowLogin, X, top);
        _rowRegister = new WelcomeRow("Sign up", "Create a new account", first: false, width: ColW);
        _rowRegister.Click += () => ShowStep(Step.Register);
        Add(_rowRegister, X, top + 80);
    }

    private void BuildRegister()
    {
        _title.Text = "Create an account";
        _subtitle.Text = "Fill in the fields to register. GalsaTra collects the Markdown files and AI agent memories on your computers for your projects.";
        // Two name columns with a 24-pixel gutter: hw = (520 − 24) / 2 = 248, so the right column
        // starts at x = 32 + 248 + 24 = 304.
        double top = 140, hw = (ColW - 24) / 2, right = X + hw + 24;
        Add(AuthUi.InlineLabel("First name"), X, top);
        Add(AuthUi.InlineLabel("Last name"), right, top);
        top += 24;
        _txtFirstName = AuthUi.LargeTextBox(hw, 64);
        // Fields are refilled from the carried form state, so returning from the code page or from
        // Welcome shows what was typed.
        _txtFirstName.Text = _formFirstName;
        AuthUi.AutomationName(_txtFirstName, "First name");
        _txtLastName = AuthUi.LargeTextBox(hw, 64);
        _txtLastName.Text = _formLastName;
        AuthUi.AutomationName(_txtLastName, "Last name");
        Add(_txtFirstName, X, top);
        Add(_txtLastName, right, top);
        top += 75;
        Add(AuthUi.InlineLabel("Email"), X, top);
        top += 24;
        _txtEmailReg = AuthUi.LargeTextBox(ColW, 254);
        _txtEmailReg.Text = _formEmail;
        AuthUi.AutomationName(_txtEmailReg, "Email");
        // Enter in the email box submits like Continue and is marked handled so nothing else acts
        // on it.
        _txtEmailReg.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; HandleRegisterSubmit(); }
        };
        Add(_txtEmailReg, X, top);
        top += 61;
        // On this page the status line sits just under the email box, so validation errors appear
        // next to the inputs.
        PlaceStatus(top);
        top += 40;
        // Read-and-agree: the legal-acceptance checkbox + "Read the privacy notice"
        // link. nothing is sent until the server notice version is confirmed.
        _chkPrivacyRead = new SnCheckBox("I have read the GalsaTra privacy notice and I agree to it")
        { Height = CardMargin, IsChecked = _formPrivacyRead };
        // Mirrors every toggle into _formPrivacyRead, which is the value the submit check reads.
        _chkPrivacyRead.CheckedChanged += () => _formPrivacyRead = _chkPrivacyRead.IsChecked;
        AuthUi.AutomationName(_chkPrivacyRead, "I have read the GalsaTra privacy notice and I agree to it");
        Add(_chkPrivacyRead, X, top);
        _lnkPrivacyNotice = new TextBlock
        {
            Height = 24, FontSize = 14, FontWeight = Tokens.MediumWeight,
            Foreground = AuthUi.Primary, Text = "Read the privacy notice",
            Cursor = new Cursor(StandardCursorType.Hand), VerticalAlignment = VerticalAlignment.Center
        };
        AuthUi.AutomationName(_lnkPrivacyNotice, "Read the privacy notice");
        // Opens the overlay, fetching the notice first when none is cached.
        _lnkPrivacyNotice.PointerPressed += (_, _) => ShowPrivacyNotice();
        _lnkPrivacyNotice.PointerEntered += (_, _) =>
        { _lnkPrivacyNotice.TextDecorations = TextDecorations.Underline; _lnkPrivacyNotice.Foreground = AuthUi.PrimaryHover; };
        _lnkPrivacyNotice.PointerExited += (_, _) =>
        { _lnkPrivacyNotice.TextDecorations = null; _lnkPrivacyNotice.Foreground = AuthUi.Primary; };
        // Indented 26 pixels so the link lines up under the checkbox label, one row below it.
        Add(_lnkPrivacyNotice, X + 26, top + 30);
        top += 30;
        top += X;
        _chkRememberMe = NewRememberMe();
        Add(_chkRememberMe, X, top);

        var cont = AuthUi.LargeButton("Continue", "primary", ColW);
        cont.Click += (_, _) => HandleRegisterSubmit();
        Add(cont, X, CtaY);
        var back = AuthUi.LargeButton("Back", "default", ColW);
        back.Click += (_, _) =>
        {
            // The typed fields are captured first, so coming back to Register restores them.
            CaptureRegisterForm();
            ShowStep(Step.Welcome);
        };
        Add(back, X, BackY);
    }

    private void CaptureRegisterForm()
    {
        // Each field is read, trimmed, only while its box exists; otherwise the carried value
        // stays, so calling this off the register page keeps earlier input.
        _formFirstName = _txtFirstName != null ? (_txtFirstName.Text ?? "").Trim() : _formFirstName;
        _formLastName = _txtLastName != null ? (_txtLastName.Text ?? "").Trim() : _formLastName;
        _formEmail = _txtEmailReg != null ? (_txtEmailReg.Text ?? "").Trim() : _formEmail;
        if (_chkRememberMe != null) { _formRememberMe = _chkRememberMe.IsChecked; }
        if (_chkPrivacyRead != null) { _formPrivacyRead = _chkPrivacyRead.IsChecked; }
    }

    public void HandleRegisterSubmit()
    {
        if (_busy) { return; }
        CaptureRegisterForm();
        // Checks run in this order and stop at the first failure, so only one error shows at a
        // time.
        if (string.IsNullOrEmpty(_formFirstName)) { ShowError("Please enter your first name"); return; }
        if (string.IsNullOrEmpty(_formLastName)) { ShowError("Please enter your last name"); return; }
        if (!AuthTexts.ValidateEmail(_formEmail)) { ShowError("Invalid email"); return; }
        // Read-and-agree is enforced at the boundary BEFORE anything reaches the cloud:
        // a press without the checkbox ticked never fetches the notice, never registers.
        if (!_formPrivacyRead)
        {
            ShowError("To create an account, confirm that you have read and agree to the privacy notice");
            return;
        }
        // The request is built on the UI thread from the captured form; only the notice is filled
        // in on the worker.
        var args = new RegisterRequest
        {
            FirstName = _formFirstName, LastName = _formLastName,
            Phone = _formPhone, Email = _formEmail, Gender = _formGender,
            NoticeAcknowledged = _formPrivacyRead
        };
        // All network work stays off the UI thread; the notice fetch is folded into
        // the same background call.
        RunAuth("Sending request…", () =>
        {
            // Reuses a notice the link already fetched. Otherwise it is fetched here, and a
            // missing or invalid notice returns the unavailable reply before Register is ever
            // called.
            var notice = _privacyNotice;
            if (notice == null)
            {
                var pr = _svc.GetPrivacyNotice(out var fetched);
                if (fetched == null || !fetched.Valid) { return PrivacyUnavailable(pr); }
                notice = fetched;
                _privacyNotice = fetched;
            }
            // The notice the user was shown travels with the registration, which lets the server
            // answer that it is stale.
            args.Notice = notice;
            return _svc.Register(args, "continue");
        }, resp =>
        {
            // Checked before TransportError because the locally built unavailable reply should
            // always show the notice-specific wording.
            if (resp.Code == "ERR_PRIVACY_NOTICE_UNAVAILABLE")
            { ShowError("GalsaTra could not load the privacy notice. Check your connection and try again."); return; }
            if (resp.TransportError) { ShowError(AuthTexts.LoginErrorText(resp)); return; }
            // A privacy notice that changed (or vanished) under us: refetch silently,
            // reset the box, and ask for a confirmed new read — never a silent re-agree.
            if (!resp.Ok && resp.Code == "ERR_PRIVACY_NOTICE_STALE")
            {
                // Clearing the cache makes the next link click or submit fetch the current
                // version, and unticking forces a fresh, deliberate agreement.
                _privacyNotice = null;
                _formPrivacyRead = false;
                if (_chkPrivacyRead != null) { _chkPrivacyRead.IsChecked = false; }
                ShowError("The privacy notice has changed. Read it again, then confirm.");
                return;
            }
            if (!resp.Ok && resp.Code == "ERR_PRIVACY_NOTICE_REQUIRED")
            { ShowError("To create an account, confirm that you have read and agree to the privacy notice"); return; }
            if (!resp.Ok && resp.Code == "ERR_USER_ALREADY_ACTIVE")
            { ShowAlreadyActivePrompt(); return; }   // wording stays conditional on the server's code
            // Any reply that neither opens the code page nor matches a case above is shown through
            // the generic login error text.
            if (!OpenCodePage(resp, OtpPurpose.Register))
            {
                ShowError(AuthTexts.LoginErrorText(resp));
            }
        });
    }

    /// The same "unavailable" refusal used when the notice text cannot be obtained:
    /// the fixed reaction is surfaced and registration never proceeds (fail closed).
    private static AuthReply PrivacyUnavailable(AuthReply? pr) => new()
    {
        Ok = false,
        Code = "ERR_PRIVACY_NOTICE_UNAVAILABLE",
        Message = "GalsaTra could not load the privacy notice. Check your connection and try again.",
        Describe = pr?.Describe ?? ""
    };

    /// The "Read the privacy notice" link. Fetch once per page visit (cached). The fetch
    /// runs through RunAuth so the status line shows while it works.
    private void ShowPrivacyNotice()
    {
        // Works only on the register page and never during a request.
        if (_busy || _step != Step.Register) { return; }
        var cached = _privacyNotice;
        if (cached != null) { OpenNoticeOverlay(cached); return; }
        // Typed fields are saved before the request starts.
        CaptureRegisterForm();
        RunAuth("Loading the privacy notice…", () =>
        {
            var pr = _svc.GetPrivacyNotice(out var fetched);
            if (fetched == null || !fetched.Valid) { return PrivacyUnavailable(pr); }
            _privacyNotice = fetched;   // the link path learns it too — registration reuses it, no reload
            // A bare OK reply signals success; the notice itself travels through the cached field.
            return new AuthReply { Ok = true, Code = "OK" };
        }, resp =>
        {
            var notice = _privacyNotice;
            // A failed or empty fetch shows the unavailable message and leaves the overlay closed.
            if (!resp.Ok || notice == null)
            { ShowError("GalsaTra could not load the privacy notice. Check your connection and try again."); return; }
            OpenNoticeOverlay(notice);
        });
    }

    /// Tiny read-only Markdown → plain text for the overlay: the server text uses ONLY
    /// ##/#/**/list markers, and plain text is all this overlay promises. (Public for the
    /// markup-cleanup test.)
    public static string NoticePlainText(string? markdown)
    {
        var sb = new System.Text.StringBuilder();
        // Converts CRLF to LF first so Windows line endings leave no stray carriage returns.
        foreach (var raw in (markdown ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            // Bold markers are stripped anywhere on the line before the prefix checks.
            var line = raw.Replace("**", "");
            // Order matters: '## ' is tested before '# ', and the indented '  - ' before '- '. For
            // example, '## Your rights' becomes 'YOUR RIGHTS', and '  - item' becomes six spaces,
            // an en dash and 'item'.
            if (line.StartsWith("## ", StringComparison.Ordinal)) { line = line[3..].ToUpperInvariant(); }
            else if (line.StartsWith("# ", StringComparison.Ordinal)) { line = line[2..]; }
            else if (line.StartsWith("  - ", StringComparison.Ordinal)) { line = "      – " + line[4..]; }
            else if (line.StartsWith("- ", StringComparison.Ordinal)) { line = "  • " + line[2..]; }
            sb.Append(line).Append('\n');
        }
        // Trailing blank lines are trimmed and exactly one newline is appended, so null or empty
        // input yields a single newline.
        return sb.ToString().TrimEnd() + "\n";
    }

    /// The "modal card": a full-card overlay over the register step with a bg card,
    /// version label, scrollable text, and a Close button.
    private void OpenNoticeOverlay(PrivacyNoticeInfo n)
    {
        // Built once per page visit. The Contains check also rebuilds it if the stored overlay is
        // not part of the current page.
        if (_noticeOverlay == null || !_stepControls.Contains(_noticeOverlay))
        {
            _noticeText = new TextBlock
            { TextWrapping = TextWrapping.Wrap, FontSize = 16, Foreground = AuthUi.Text, Margin = new Thickness(0, 0, 12, 0) };
            var scroll = new ScrollViewer { Content = _noticeText, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            // Close + version share ONE row below the scrolling text.
            var close = AuthUi.LargeButton("Close", "default", width: 140);
            close.Click += (_, _) => ClosePrivacyNotice();
            _noticeVersion = new TextBlock { FontSize = 14, Foreground = AuthUi.Muted, VerticalAlignment = VerticalAlignment.Center };
            var bar = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(close, Dock.Right);
            bar.Children.Add(close);
            bar.Children.Add(_noticeVersion);
            var inner = new DockPanel();
            // The bar is added first and docked to the bottom, so the scroll viewer fills the
            // remaining height above it.
            DockPanel.SetDock(bar, Dock.Bottom);
            inner.Children.Add(bar);
            inner.Children.Add(scroll);
            // Covers the whole card at a high ZIndex so the register controls underneath cannot be
            // clicked while it is visible.
            _noticeOverlay = new Border
            {
                Width = CardWidth, Height = CardHeight, Background = AuthUi.Bg,
                Padding = new Thickness(X, CardMargin, X, CardMargin), Child = inner, ZIndex = 100
            };
            Add(_noticeOverlay, 0, 0);
        }
        // Text and version are refreshed on every open, so a newly fetched notice replaces the old
        // one.
        _noticeText!.Text = NoticePlainText(n.Text);
        _noticeVersion!.Text = "Version " + n.Version;
        _noticeOverlay.IsVisible = true;
    }

    /// Returns true when the OTP page was opened (Ok, or the expected OTP errors).
    private bool OpenCodePage(AuthReply resp, OtpPurpose purpose)
    {
        // A success may report the code as already active. Among failures, already-active and
        // resend-too-soon still open the page because a usable code is out. For example,
        // ERR_OTP_RESEND_TOO_SOON sets resendHint, so the page opens with _codeWasActive true.
        bool already = resp.Ok ? resp.CodeActive : resp.Code == "ERR_OTP_ALREADY_ACTIVE";
        bool resendHint = !resp.Ok && resp.Code == "ERR_OTP_RESEND_TOO_SOON";
        if (!resp.Ok && !already && !resendHint) { return false; }
        _otpPurpose = purpose;
        // The clock is set before ShowStep because BuildOtpEntry only creates a default clock when
        // none exists.
        _clock = OtpClock.From(resp, _now);
        _codeWasActive = already || resendHint;
        ShowStep(Step.OtpEntry);
        return true;
    }

    /// <summary>
    /// Replaces the page without going through ShowStep, so _step stays Register and Escape still
    /// returns to Welcome.
    /// </summary>
    private void ShowAlreadyActivePrompt()
    {
        ClearStepControls();
        ShowInfo("");
        _alreadyExists = true;
        _title.Text = "Account already exists";
        _subtitle.Text = "An active account already exists with this email. Do you want to sign in?";
        var emailLabel = new TextBlock { Text = _formEmail, FontSize = 16, FontWeight = Tokens.MediumWeight, Foreground = AuthUi.Heading };
        Add(emailLabel, X, 140);
        PlaceStatus(176);
        // Primary = sign in, secondary = cancel.
        var cont = AuthUi.LargeButton("Sign in", "primary", ColW);
        cont.Click += (_, _) =>
        {
            ShowStep(Step.Login);
            // The login box is filled with the registration email once ShowStep has built the
            // login page.
            if (_txtEmailLogin != null) { _txtEmailLogin.Text = _formEmail; }
        };
        Add(cont, X, CtaY);
        var cancel = AuthUi.LargeButton("Cancel", "default", ColW);
        cancel.Click += (_, _) => ShowStep(Step.Welcome);
        Add(cancel, X, BackY);
    }

    private void BuildLogin()
    {
        _title.Text = "Sign in";
        _subtitle.Text = "Enter your email. You'll receive a verification code.";
        double top = 140;
        Add(AuthUi.InlineLabel("Email"), X, top);
        top += 24;
        _txtEmailLogin = AuthUi.LargeTextBox(ColW, 254);
        _txtEmailLogin.Text = _formEmail;
        AuthUi.AutomationName(_txtEmailLogin, "Email");
        _txtEmailLogin.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; HandleLoginSubmit(); }
        };
        Add(_txtEmailLogin, X, top);
        top += 61;
        PlaceStatus(top);
        top += 45;
        _chkRememberMe = NewRememberMe();
        Add(_chkRememberMe, X, top);

        var cont = AuthUi.LargeButton("Continue", "primary", ColW);
        cont.Click += (_, _) => HandleLoginSubmit();
        Add(cont, X, CtaY);
        var back = AuthUi.LargeButton("Back", "default", ColW);
        back.Click += (_, _) => ShowStep(Step.Welcome);
        Add(back, X, BackY);
    }

    public void HandleLoginSubmit()
    {
        if (_busy) { return; }
        // The box is read only when it exists, then the email is validated before any request.
        _formEmail = _txtEmailLogin != null ? (_txtEmailLogin.Text ?? "").Trim() : _formEmail;
        _formRememberMe = _chkRememberMe != null && _chkRememberMe.IsChecked;
        if (!AuthTexts.ValidateEmail(_formEmail)) { ShowError("Invalid email"); return; }
        // Copied into locals so the worker lambda never reads form fields or controls.
        string email = _formEmail;
        bool remember = _formRememberMe;
        RunAuth("Sending request…", () => _svc.RequestLoginOtp(email, remember, "continue"), resp =>
        {
            // Network failures keep the user on the login page with the error shown.
            if (resp.TransportError) { ShowError(AuthTexts.LoginErrorText(resp)); return; }
            if (!OpenCodePage(resp, OtpPurpose.Login))
            {
                ShowError(AuthTexts.LoginErrorText(resp));
            }
        });
    }

    // ---------------------------------------------------------------- OTP entry

    private void BuildOtpEntry()
    {
        _title.Text = "Enter the code";
        _subtitle.Text = AuthTexts.OtpSubtitle(_codeWasActive, _formEmail);
        // Fallback clock for a code page shown without a fresh reply; the one set by OpenCodePage
        // is otherwise kept.
        _clock ??= new OtpClock(_now);

        double top = 150;
        _otp = new OtpCodeBoxes();
        // Both Enter and a completed sixth digit verify, and HandleOtpVerify itself refuses while
        // busy.
        _otp.EnterPressed += HandleOtpVerify;
        _otp.CodeCompleted += () => { if (!_busy) { HandleOtpVerify(); } };
        // Typing anything other than the offered digits hides the chip; clearing the boxes to
        // empty keeps it.
        _otp.CodeChanged += () => { if (_otp != null && _otp.Code.Length > 0 && _otp.Code != _offeredCode) { HidePasteOffer(); } };
        // The boxes read the same clipboard source as the offer, so one injected function serves
        // both.
        _otp.ClipboardText = ReadClipboardText;
        // Adding (520 − TotalWidth) / 2 to X centres the boxes within the column.
        Add(_otp, X + (ColW - OtpCodeBoxes.TotalWidth) / 2, top);
        double y = top + 72 + 20;
        _otpCountdown = new TextBlock { Width = ColW, Height = 20, FontSize = 13, Foreground = AuthUi.Muted, TextAlignment = TextAlignment.Center, Text = "" };
        Add(_otpCountdown, X, y);
        y += 28;
        _lnkResend = new TextBlock
        {
            Width = ColW, Height = 24, FontSize = 14, FontWeight = Tokens.MediumWeight,
            Foreground = AuthUi.Primary, TextAlignment = TextAlignment.Center,
            Text = "Resend code", Cursor = new Cursor(StandardCursorType.Hand)
        };
        AuthUi.AutomationName(_lnkResend, "Resend code");
        // Clicks do nothing until ResendReady: not busy and the clock's resend wait at zero.
        _lnkResend.PointerPressed += (_, _) => { if (ResendReady()) { HandleOtpResend(); } };
        _lnkResend.PointerEntered += (_, _) =>
        {
            if (!ResendReady()) return;
            _lnkResend.TextDecorations = TextDecorations.Underline;
            _lnkResend.Foreground = AuthUi.PrimaryHover;
        };
        _lnkResend.PointerExited += (_, _) =>
        {
            _lnkResend.TextDecorations = null;
            _lnkResend.Foreground = ResendReady() ? AuthUi.Primary : AuthUi.Muted;
        };
        Add(_lnkResend, X, y);
        PlaceStatus(y + 34);

        // Paste-last-code chip: dormant until a digit-pure clipboard offer arrives.
        _pasteOffer = AuthUi.LargeButton(AuthTexts.SavedSignIn.PasteCode("000000"), "default", width: 240);
        _pasteOffer.Height = 40;
        _pasteOffer.CornerRadius = new CornerRadius(Math.Min(30, 20));
        _pasteOffer.IsVisible = false;
        _pasteOffer.Click += (_, _) => AcceptPasteOffer();
        // Centred on the card at x = (584 − 240) / 2 = 172, below the status line.
        Add(_pasteOffer, (CardWidth - 240) / 2, y + 34 + 40 + 10);

        var verify = AuthUi.LargeButton("Verify code", "primary", ColW);
        verify.Click += (_, _) => HandleOtpVerify();
        Add(verify, X, CtaY);
        var back = AuthUi.LargeButton("Back", "default", ColW);
        back.Click += (_, _) =>
        {
            StopOtpTimer();
            // Back returns to the form that requested the code.
            ShowStep(_otpPurpose == OtpPurpose.Register ? Step.Register : Step.Login);
        };
        Add(back, X, BackY);

        StartOtpTimer();
        UpdateOtpCountdown();
        // Focus is posted so it runs after the new boxes are in the visual tree.
        Dispatcher.UIThread.Post(() => _otp?.FocusBox(0));
    }

    private void StartOtpTimer()
    {
        // Any existing timer is stopped first, so at most one ever ticks.
        StopOtpTimer();
        _otpTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _otpTimer.Tick += (_, _) => UpdateOtpCountdown();
        _otpTimer.Start();
    }

    private void StopOtpTimer()
    {
        if (_otpTimer != null)
        {
            _otpTimer.Stop();
            _otpTimer = null;
        }
    }

    /// <summary>
    /// With no clock, resend counts as always ready.
    /// </summary>
    private bool ResendReady() => !_busy && (_clock == null || _clock.ResendIn == 0);

    /// Hook parity with the old dialog's ClickResend: activate the link if it is ready.
    public void ClickResend() { if (ResendReady()) { HandleOtpResend(); } }

    /// <summary>Show the absolute TTL, the shared resend countdown and Resend-ready state.</summary>
    public void UpdateOtpCountdown()
    {
        if (_otpCountdown == null || _clock == null) { return; }
        // The expiry text is written once; later ticks skip the branch because the text already
        // matches.
        if (_clock.Expired)
        {
            // Expiry surfaces its specific reason only when nothing newer arrived earlier.
            if (_otpCountdown.Text != "Code expired. Request a new code.")
            {
                _otpCountdown.Text = "Code expired. Request a new code.";
                _otpCountdown.Foreground = AuthUi.Danger;
                // Clears an error or muted status that would now conflict with the expiry, but
                // keeps a primary-coloured success message.
                if (AuthUi.Is(_status.Foreground, Tokens.Danger) || AuthUi.Is(_status.Foreground, Tokens.Muted)) { ShowInfo(""); }
            }
        }
        else if (_clock.Known)
        {
            _otpCountdown.Text = AuthTexts.ValidFor(_clock.SecondsLeft);
            _otpCountdown.Foreground = AuthUi.Muted;
        }
        else
        {
            _otpCountdown.Text = "";
        }
        if (_lnkResend != null)
        {
            // The link text is rebuilt from the remaining resend wait on every tick.
            var want = AuthTexts.ResendIn(_clock.ResendIn);
            if (_lnkResend.Text != want) { _lnkResend.Text = want; }   // per-second repaint only on change
            bool ready = ResendReady();
            _lnkResend.Cursor = ready ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
            // When not ready, the link is forced muted without underline. When ready, only a muted
            // colour is lifted to primary, so a hover colour survives.
            if (!ready) { _lnkResend.Foreground = AuthUi.Muted; _lnkResend.TextDecorations = null; }
            else if (AuthUi.Is(_lnkResend.Foreground, Tokens.Muted)) { _lnkResend.Foreground = AuthUi.Primary; }
        }
    }

    private void HandleOtpResend()
    {
        if (_busy) { return; }
        // Resend repeats the original request kind with "resend" instead of "continue", using the
        // carried form values.
        bool register = _otpPurpose == OtpPurpose.Register;
        var args = new RegisterRequest
        {
            FirstName = _formFirstName, LastName = _formLastName,
            Phone = _formPhone, Email = _formEmail, Gender = _formGender
        };
        string email = _formEmail;
        bool remember = _formRememberMe;
        RunAuth("Sending a new code…", () => register
            ? _svc.Register(args, "resend")
            : _svc.RequestLoginOtp(email, remember, "resend"), resp =>
        {
            if (resp.Ok)
            {
                // A fresh code gets a new clock built from the reply.
                _clock = OtpClock.From(resp, _now);
                _codeWasActive = false;   // the fresh code is the active one
                _subtitle.Text = AuthTexts.OtpSubtitle(false, _formEmail);
                _otp?.Clear();   // a new code voids the old one — its numbers must not linger for autofill
                UpdateOtpCountdown();
                ShowSuccess("New code sent. Use the code in the latest email.");
            }
            else if (resp.Code == "ERR_OTP_RESEND_TOO_SOON" || resp.Code == "ERR_OTP_ALREADY_ACTIVE")
            {
                // The clock is not null here: BuildOtpEntry always sets one, and navigation is
                // blocked while the call runs.
                _clock!.Update(resp);
                UpdateOtpCountdown();
                ShowInfo("A code was sent a moment ago. Check your email: Resend code turns green when you can ask for another.");
            }
            else
            {
                ShowError(AuthTexts.LoginErrorText(resp));
            }
        });
    }

    /// The server distinguishes a wrong code (attempts left) from
    /// an expired one, superseded one and spent codes — each gets its own sentence.
    public void HandleOtpVerify()
    {
        if (_busy) { return; }
        string otp = _otp?.Code ?? "";
        // Short codes never reach the server and are not counted.
        if (otp.Length != 6) { ShowError("Enter the 6 digits of the code"); return; }
        // Counted and recorded before the call, so the paste offer skips this code even if the
        // request fails.
        _verifyCalls++;
        _triedCodes.Add(otp);
        HidePasteOffer();
        // Copied to locals for the worker thread, like the other request values.
        string machineLabel = _svc.MachineLabel;
        string email = _formEmail;
        var purpose = _otpPurpose;
        bool remember = _formRememberMe;
        RunAuth("Verifying…", () => purpose == OtpPurpose.Register
            ? _svc.VerifyRegistrationOtp(email, otp, remember, machineLabel)
            : _svc.LoginOtp(email, otp, remember, machineLabel), resp =>
        {
            if (resp.TransportError) { ShowError(AuthTexts.LoginErrorText(resp)); return; }
            if (!resp.Ok || resp.Session == null) { ShowVerifyFailure(resp); return; }
            // Stored before ShowStep so BuildSuccess can read the first name and any persist
            // warning.
            ResultState = resp.Session;
            StopOtpTimer();
            ShowStep(Step.Success);
        });
    }

    private void ShowVerifyFailure(AuthReply resp)
    {
        string code = resp.Code ?? "";
        _clock?.Update(resp); // account-bound facts learned from the wrong attempt
        // Only a wrong code with attempts left shows the count; ERR_OTP_INVALID with zero or no
        // attempts falls through to the generic text.
        if (code == "ERR_OTP_INVALID" && (resp.AttemptsLeft ?? 0) > 0)
        {
            ShowError(AuthTexts.WrongCode(resp.AttemptsLeft!.Value));
            _otp?.Clear();   // a wrongly-TYPED code (not an autofill race) restarts cleanly
            UpdateOtpCountdown();
        }
        else if (code == "ERR_OTP_USED" || code == "ERR_OTP_SUPERSEDED")
        {
            _clock?.FreeResend();          // the refusal is itself the proof of a new code
            _otp?.Clear();
            UpdateOtpCountdown();
            ShowError(code == "ERR_OTP_USED"
                ? "This code was already used. Request a new one."
                : "This code was replaced by a newer one. Use the code in the latest email, or request a new one.");
        }
        else if (code == "ERR_OTP_LOCKED" || code == "ERR_OTP_NO_CODE")
        {
            _clock?.Expire();              // TTL unknown/gone: unusable; resend may be back
            _otp?.Clear();
            UpdateOtpCountdown();
            ShowError(code == "ERR_OTP_LOCKED"
                ? "You've run out of attempts. Request a new code with Resend code."
                : "There is no valid code for this email. Request a new one.");
        }
        else if (code == "ERR_OTP_EXPIRED")
        {
            _clock?.Expire();              // the header already said it
            _otp?.Clear();
            UpdateOtpCountdown();
            // No status message, because the countdown line already shows the expiry.
            ShowInfo("");
        }
        else
        {
            ShowError(AuthTexts.LoginErrorText(resp));
        }
    }

    // ---------------------------------------------------------------- success

    private void BuildSuccess()
    {
        // An empty first name is passed when no session is stored.
        _title.Text = AuthTexts.SuccessTitle(ResultState?.FirstName ?? "");
        _subtitle.Text = "Your code is correct and you are signed in.";
        var icon = new Image
        {
            Width = 80, Height = 80, Stretch = Stretch.Uniform,
            Source = OpeningIcon()
        };
        RenderOptions.SetBitmapInterpolationMode(icon, BitmapInterpolationMode.HighQuality);
        AuthUi.AutomationName(icon, "Opening your projects");   // the name is the testable hook
        icon.Name = "OpeningIcon";
        // Icon centred at x = (584 − 80) / 2 = 252.
        Add(icon, 252, 200);
        // Why Name: a NOT-SAVED success has no purely visual tell, and the
        // audit must be able to find that branch.
        var persistWarning = ResultState?.PersistWarning ?? "";
        // A non-empty warning skips the timer, so the user must press Continue after reading it.
        if (persistWarning.Length > 0)
        {
            var title = new TextBlock { Text = "Your sign-in was not saved", Width = ColW, Height = 36, FontSize = 22, FontWeight = FontWeight.Bold, Foreground = AuthUi.Danger, TextAlignment = TextAlignment.Center };
            title.Name = "NotSavedTitle";
            Add(title, X, 296);
            var warn = new TextBlock { Text = persistWarning, Width = ColW, Height = 110, FontSize = 14, Foreground = AuthUi.Text, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
            warn.Name = "NotSavedText";
            AuthUi.AutomationName(warn, persistWarning);
            Add(warn, X, 340);
            var cont = AuthUi.LargeButton("Continue", "primary", ColW);
            cont.Click += (_, _) => { if (!_closed) { SignedIn?.Invoke(ResultState!); } };
            Add(cont, X, CtaY);
            return;
        }
        var opening = new TextBlock { Text = "Opening your projects…", Width = ColW, Height = 36, FontSize = 22, FontWeight = FontWeight.Bold, Foreground = AuthUi.Heading, TextAlignment = TextAlignment.Center };
        Add(opening, X, 296);
        // With AutoComplete off, the page stays until the host acts.
        if (!AutoComplete) { return; }
        _closeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SuccessDelayMs) };
        _closeTimer.Tick += (_, _) =>
        {
            // One-shot: the timer stops on its first tick before handing off.
            _closeTimer.Stop();
            if (_closed) { return; }
            SignedIn?.Invoke(ResultState!);
        };
        _closeTimer.Start();
    }

    /// <summary>
    /// Loads the bundled icon. Any failure yields null, and the Image then shows nothing.
    /// </summary>
    internal static Bitmap? OpeningIcon()
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://GalsaTra.App/Areas/Auth/Assets/folder-search.png"));
            return new Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The status colour records the kind of message, and UpdateOtpCountdown reads it back to
    /// decide whether to clear the line.
    /// </summary>
    private void ShowError(string msg)
    {
        _status.Foreground = AuthUi.Danger;
        _status.Text = msg ?? "";
    }

    private void ShowInfo(string msg)
    {
        _status.Foreground = AuthUi.Muted;
        _status.Text = msg ?? "";
    }

    private void ShowSuccess(string msg)
    {
        _status.Foreground = AuthUi.Primary;
        _status.Text = msg ?? "";
    }

    private enum OtpPurpose
    {
        Register = 0,
        Login = 1,
    }

    /// <summary>
    /// Public so hosts and tests can read CurrentStep; the already-exists prompt has no value of
    /// its own.
    /// </summary>
    public enum Step
    {
        Welcome = 0,
        Register = 1,
        Login = 2,
        OtpEntry = 3,
        Success = 4,
    }
}

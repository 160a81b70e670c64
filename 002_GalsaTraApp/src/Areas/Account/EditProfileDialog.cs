/*
 * Edits the signed-in profile in a modal card and, when the email differs, runs a code-confirmed
 * email change. Save trims and validates the three fields, calls the service's name update first,
 * and calls the email-change request only if the name update succeeded. It then closes, shows an
 * error or enters code mode. In code mode the same footer button runs Confirm, a one-second
 * DispatcherTimer repaints the countdown and resend link from the OtpClock, and Resend restamps or
 * updates that clock. The service's PendingEmail is written on entering code mode and cleared on
 * success, on a same-address reply and on leaving code mode.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;
using System;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Account;

// The profile form: first/last name side by side, email below, the code block of the
// pending-change flow with the resend countdown, the inline alert, and Cancel / Save in the
// footer -- one Save serves both the name and the email change.
//
// Save fires the name update when the names differ and the email-change request when the
// email differs, stopping at a failed name. A clean email reply swaps the card into code
// mode: the field locks, the code block opens, the code box is focused and the countdown
// starts from the server's numbers. Confirm checks the code alone.
public sealed class EditProfileDialog : AccountModal
{
    private readonly IAccountService _svc;
    /// <summary>
    /// Optional time source handed to every OtpClock.From call, so the countdown can run on an
    /// injected clock; null is passed through as is.
    /// </summary>
    private readonly Func<double>? _clockSource;
    private readonly string _origEmail;
    /// <summary>
    /// The two name baselines are rewritten after a successful name update, so a later Save (for
    /// example after LeaveCodeMode) does not resend unchanged names; _origEmail stays fixed for the
    /// dialog's life.
    /// </summary>
    private string _origFirst;
    private string _origLast;

    private readonly TextBox _first, _last, _email, _code;
    private readonly TextBlock _emailHint, _codeText, _countdown;
    private readonly StackPanel _codeBlock;
    private readonly TextLink _resend;
    private readonly Button _save, _cancel;
    private readonly InlineAlert _alert = new(Tone.Danger);
    private readonly Grid _names;
    private readonly DispatcherTimer _tick;

    /// <summary>
    /// _codeMode decides what the Save button does and keeps the email box locked; _newEmail is the
    /// address the code was requested for and is reused by Resend; _clock is null outside code
    /// mode.
    /// </summary>
    private bool _codeMode;
    private string _newEmail = "";
    private OtpClock? _clock;

    // True when this session stored a new profile.
    public bool ProfileChanged { get; private set; }

    // Test hooks: the controls, and the modal's knobs.
    public TextBox FirstBox => _first;
    public TextBox LastBox => _last;
    public TextBox EmailBox => _email;
    public TextBox CodeBox => _code;
    public Button SaveButton => _save;
    public TextLink ResendLink => _resend;
    public InlineAlert Alert => _alert;
    public TextBlock CodeText => _codeText;
    public TextBlock Countdown => _countdown;
    public bool CodeMode => _codeMode;
    public OtpClock? Clock => _clock;

    public EditProfileDialog(IAccountService svc, Func<double>? clockSource = null) : base("Edit profile")
    {
        _svc = svc;
        _clockSource = clockSource;
        // A missing profile falls back to an empty one, so every baseline becomes an empty string.
        var a = svc.Profile ?? new AccountProfile();
        _origFirst = (a.FirstName ?? "").Trim();
        _origLast = (a.LastName ?? "").Trim();
        _origEmail = (a.Email ?? "").Trim();
        // The pending email survives a reopen and fills the email box in place of the
        // saved address.
        var pending = svc.PendingEmail ?? "";
        _first = Field(64);
        _first.Text = AccountTexts.DisplayName(_origFirst);
        _last = Field(64);
        _last.Text = AccountTexts.DisplayName(_origLast);
        _email = Field(254);
        // Save compares against _origEmail, so a box prefilled with a pending address counts as
        // changed, and Save requests that change again.
        _email.Text = string.IsNullOrEmpty(pending) ? _origEmail : pending.Trim();
        _code = Field(10);
        _code.Width = 200;
        _code.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
        // numeric-only entry for the code
        _code.TextInput += (_, e) =>
        {
            // Marks an input chunk handled, which drops it, when its first character is not a
            // digit; an empty chunk passes.
            if (!string.IsNullOrEmpty(e.Text) && !char.IsDigit(e.Text[0])) e.Handled = true;
        };

        _names = new Grid();
        Body.Children.Add(_names);
        Body.Children.Add(Caption("Email", 16));
        Body.Children.Add(_email);
        // The signed-in address under the email box.
        _emailHint = Text(AccountTexts.EmailHintText(_origEmail), 13.0, Tokens.Muted, FontWeight.Normal);
        _emailHint.Margin = new Thickness(0, 6, 0, 12);
        Body.Children.Add(_emailHint);

        // The code-entry block, hidden until a confirmation code has been sent.
        _codeBlock = new StackPanel { IsVisible = false, Margin = new Thickness(0, 4, 0, 0) };
        _codeBlock.Children.Add(AccountModal.Divider());
        var head = new TextBlock { Text = "Confirm the new email", FontSize = 14, FontWeight = global::Avalonia.Media.FontWeight.Bold, Foreground = new SolidColorBrush(Tokens.Heading) };
        head.Margin = new Thickness(0, 18, 0, 5);
        head.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
        _codeBlock.Children.Add(head);
        _codeText = Text("", 14.0, Tokens.Muted, FontWeight.Normal);
        _codeText.Margin = new Thickness(0, 0, 0, 9);
        _codeBlock.Children.Add(_codeText);
        _codeBlock.Children.Add(Caption("Code from the email", 0));
        _resend = new TextLink("Resend code") { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        _resend.Clicked += async () => await Resend();
        var codeRow = new WrapPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal };
        codeRow.Children.Add(_code);
        codeRow.Children.Add(_resend);
        _codeBlock.Children.Add(codeRow);
        _countdown = Text("", 13.0, Tokens.Muted, FontWeight.Normal);
        _countdown.Margin = new Thickness(0, 6, 0, 10);
        _codeBlock.Children.Add(_countdown);
        Body.Children.Add(_codeBlock);
        // The card's inline alert
        Body.Children.Add(_alert);
        Body.Children.Add(new Border { Height = 18 });

        _save = FooterButton("Save", DialogButtonKind.Primary);
        // One button with two actions: Confirm in code mode, Save otherwise. Clicks while Busy are
        // ignored, so a second request cannot start before the first returns.
        _save.Click += async (_, _) => { if (!Busy) { if (_codeMode) await Confirm(); else await Save(); } };
        _cancel = FooterButton("Cancel", DialogButtonKind.Default);
        _cancel.Click += (_, _) => { if (!Busy) Close(); };

        // 1s countdown tick, stopped when the dialog closes
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) => Tick();

        // The first layout is side by side; after that, every size change re-lays the names, and a
        // body narrower than 416 stacks them.
        LayNames(true);
        Body.SizeChanged += (_, _) => LayNames(Body.Bounds.Width >= 416);
    }

    private static TextBlock Caption(string t, double top)
    {
        var c = new TextBlock { Text = t, FontSize = 14, Foreground = new SolidColorBrush(Tokens.Heading) };
        c.Margin = new Thickness(0, top, 0, 5);
        c.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
        return c;
    }

    // The two name fields: side by side when the card has room, stacked when not, preserving
    // the boxes (and any typed text) across the switch.
    private bool _sideBySide, _laid;

    /// <summary>
    /// Returns early when the requested arrangement is already in place. Otherwise it clears the
    /// grid and rebuilds it with fresh captions, reusing the same _first and _last boxes. Side by
    /// side uses columns *,16,* with the captions in row 0; stacked uses one column and four rows,
    /// and the second caption gets a 14 top margin.
    /// </summary>
    private void LayNames(bool side)
    {
        if (_laid && side == _sideBySide) return;
        _laid = true;
        _sideBySide = side;
        _names.Children.Clear();
        _names.ColumnDefinitions.Clear();
        _names.RowDefinitions.Clear();
        var firstCap = Caption("First name", 0);
        var lastCap = Caption("Last name", side ? 0 : 14);
        if (side)
        {
            _names.ColumnDefinitions = new ColumnDefinitions("*,16,*");
            _names.RowDefinitions = new RowDefinitions("Auto,Auto");
            Grid.SetColumn(firstCap, 0); Grid.SetRow(firstCap, 0);
            Grid.SetColumn(_first, 0); Grid.SetRow(_first, 1);
            Grid.SetColumn(lastCap, 2); Grid.SetRow(lastCap, 0);
            Grid.SetColumn(_last, 2); Grid.SetRow(_last, 1);
        }
        else
        {
            // Column definitions were cleared above, so the stacked layout has a single implicit
            // column.
            _names.RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto");
            Grid.SetColumn(firstCap, 0); Grid.SetRow(firstCap, 0);
            Grid.SetColumn(_first, 0); Grid.SetRow(_first, 1);
            Grid.SetColumn(lastCap, 0); Grid.SetRow(lastCap, 2);
            Grid.SetColumn(_last, 0); Grid.SetRow(_last, 3);
        }
        _names.Children.Add(firstCap);
        _names.Children.Add(_first);
        _names.Children.Add(lastCap);
        _names.Children.Add(_last);
    }

    protected override void OnShown()
    {
        // A failed focus attempt is swallowed, so showing the dialog never fails because of it.
        try { _first.Focus(); } catch { }
    }

    /// <summary>
    /// Stopping the timer keeps Tick from repainting a closed dialog.
    /// </summary>
    protected override void OnClosed() => _tick.Stop();

    // Busy flips the whole editor (the name fields, email field, code box and resend all
    // lock).
    public void SetBusy(bool busy)
    {
        Busy = busy;
        _first.IsEnabled = !busy;
        _last.IsEnabled = !busy;
        // The email box stays disabled in code mode even after busy clears, which keeps the
        // requested address locked.
        _email.IsEnabled = !busy && !_codeMode;
        _code.IsEnabled = !busy;
        _cancel.IsEnabled = !busy;
        _resend.IsEnabled = !busy;
        AccountModal.SetButtonText(_save, busy
            ? (_codeMode ? "Confirming…" : "Saving…")
            : (_codeMode ? "Confirm email" : "Save"));
        _save.IsEnabled = !busy;
        // Unbusying repaints through Tick, which disables the resend link again while its
        // countdown runs, overriding the blanket enable above; outside code mode Tick returns at
        // once.
        if (!busy) Tick();
    }

    public void ShowAlert(string text, bool error)
    {
        _alert.Tone = error ? Tone.Danger : Tone.Success;
        _alert.Text = text;
    }

    // Both changes:
    //   names differ  -> the name update (stores the returned profile)
    //   email differs -> the email-change request (a clean reply swaps the card into code
    //                    mode). ERR_SAME_EMAIL clears the stored pending email.
    // The name call runs first and stops the flow on failure, so a bad name never half-saves.
    public async Task Save()
    {
        var first = (_first.Text ?? "").Trim();
        var last = (_last.Text ?? "").Trim();
        var email = (_email.Text ?? "").Trim();
        // Checks run first name, last name, then email, and only the first failure is shown.
        if (first.Length == 0) { ShowAlert("Enter your first name.", true); return; }
        if (last.Length == 0) { ShowAlert("Enter your last name.", true); return; }
        if (!AccountTexts.EmailOk(email)) { ShowAlert("Enter a valid email address.", true); return; }

        // Names are compared with the display form of the baselines, the same form put into the
        // boxes, so untouched boxes count as unchanged. Email is compared case-insensitively, so
        // changing only letter case is not a change.
        var nameChanged = first != AccountTexts.DisplayName(_origFirst) || last != AccountTexts.DisplayName(_origLast);
        var emailChanged = !string.Equals(email, _origEmail, StringComparison.OrdinalIgnoreCase);
        // nothing differs from the saved values: close quietly
        if (!nameChanged && !emailChanged) { Close(); return; }

        SetBusy(true);
        // A result left null means the call was skipped or threw.
        AccountResult? ra = null, re = null;
        try
        {
            if (nameChanged) ra = await _svc.UpdateNameAsync(first, last);
            // The email request runs only when there was no name call or the name call succeeded;
            // a failed name leaves re null.
            if (emailChanged && (ra == null || ra.Ok)) re = await _svc.RequestEmailChangeAsync(email, "continue");
        }
        catch { }
        // Unlocks before any outcome is shown, including the early returns below.
        SetBusy(false);

        if (nameChanged)
        {
            // Example: names and email both changed and the name call returns Ok false. Then re
            // stays null, the name error shows, and the email branch is never reached.
            if (ra == null || !ra.Ok) { ShowAlert(AccountTexts.ProfileErrorText(ra, false), true); return; }
            // ProfileChanged is set only when ApplyProfile reports true, but the baselines move on
            // any successful reply.
            if (_svc.ApplyProfile(ra)) ProfileChanged = true;
            _origFirst = first;
            _origLast = last;
        }
        // Only the name changed and it saved, so the dialog closes.
        if (!emailChanged) { Close(); return; }
        if (re != null && re.Ok) { EnterCodeMode(email, re, nameChanged); return; }
        // a same-address reply clears the stale pending email before the alert shows
        if (re != null && re.Code == "ERR_SAME_EMAIL") _svc.PendingEmail = "";
        // When the name saved but the email failed, the alert begins with "Name saved." so the
        // user can tell that half of the change went through.
        ShowAlert((nameChanged ? "Name saved. " : "") + AccountTexts.ProfileErrorText(re, true), true);
    }

    // Swap the card into code mode: lock the email field to the requested address, open the
    // code block, persist the pending email, focus the code box and start the countdown from
    // the server's numbers.
    private void EnterCodeMode(string newEmail, AccountResult r, bool nameSaved)
    {
        _newEmail = newEmail;
        _codeMode = true;
        _clock = OtpClock.From(r, _clockSource);
        // Stored on the service so that reopening the dialog prefills this address.
        _svc.PendingEmail = newEmail;
        _codeText.Text = AccountTexts.CodeSentText(newEmail, r.DataBool("code_active"), _origEmail);
        _codeBlock.IsVisible = true;
        _email.IsEnabled = false;
        AccountModal.SetButtonText(_save, "Confirm email");
        _tick.Start();
        // Paints at once, so the countdown is not blank for the first second.
        Tick();
        // Shows "Name saved." when the name went through; otherwise it sets empty text with the
        // success tone, replacing any earlier error text.
        ShowAlert(nameSaved ? "Name saved." : "", false);
        try { _code.Focus(); } catch { }
    }

    // The 1s paint from the OTP clock
    public void Tick()
    {
        // Outside code mode, or after LeaveCodeMode nulls the clock, nothing is painted.
        if (!_codeMode || _clock == null) return;
        _countdown.Text = AccountTexts.CountdownText(_clock);
        _countdown.Foreground = new SolidColorBrush(_clock.Expired ? Tokens.Danger : Tokens.Muted);
        var left = _clock.ResendIn;
        _resend.Text = AccountTexts.ResendText(left);
        // Example: with ResendIn at 30 the link is muted and disabled; at 0, and not busy, it is
        // enabled.
        _resend.Muted = left > 0;
        _resend.IsEnabled = !Busy && left == 0;
    }

    // Ask for a fresh code to the same address. A clean reply restamps the clock and clears
    // the box; a too-soon reply feeds the clock's counters.
    private async System.Threading.Tasks.Task Resend()
    {
        // Repeats the link's enabled rules, so a click that slips through cannot send early.
        if (Busy || !_codeMode || _clock == null || _clock.ResendIn > 0) return;
        // Resend always targets the address the first code went to, never the current box text.
        var newEmail = _newEmail;
        SetBusy(true);
        AccountResult? r = null;
        try { r = await _svc.RequestEmailChangeAsync(newEmail, "resend"); }
        catch { }
        SetBusy(false);
        if (r != null && r.Ok)
        {
            _clock = OtpClock.From(r, _clockSource);
            // The old code is cleared, because only the latest email's code is meant to be used.
            _code.Text = "";
            _codeText.Text = AccountTexts.NewCodeSentText(newEmail, _origEmail);
            Tick();
            ShowAlert("New code sent. Use the code in the latest email.", false);
            return;
        }
        // Only a too-soon reply updates the clock; any other failure leaves it unchanged.
        if (r != null && r.Code == "ERR_OTP_RESEND_TOO_SOON") _clock.Update(r);
        Tick();
        ShowAlert(AccountTexts.ProfileErrorText(r, true), true);
    }

    // Confirm the code alone; on success the returned profile replaces the session and the
    // change ends. A refused code feeds the clock's counters; USED/SUPERSEDED free the resend,
    // EXPIRED/LOCKED/NO_CODE expire the clock, and a lost change leaves code mode.
    public async System.Threading.Tasks.Task Confirm()
    {
        var code = (_code.Text ?? "").Trim();
        // Only codes of 4 to 10 characters after trimming are sent; anything else stops with an
        // alert and no request.
        if (code.Length < 4 || code.Length > 10) { ShowAlert("Enter the code from the email.", true); return; }
        SetBusy(true);
        AccountResult? r = null;
        try { r = await _svc.ConfirmEmailChangeAsync(code); }
        catch { }
        SetBusy(false);
        if (r != null && r.Ok)
        {
            if (_svc.ApplyProfile(r)) ProfileChanged = true;
            // Clearing the pending email means a reopened dialog shows the saved address again.
            _svc.PendingEmail = "";
            Close();
            return;
        }
        // A null reply gives an empty code, so none of the specific branches below match and only
        // the alert shows.
        var err = r == null ? "" : (r.Code ?? "");
        // Every failed reply, even a null one, goes to Update first, so FreeResend and Expire act
        // on the updated clock.
        if (_clock != null) _clock.Update(r);
        if (err == "ERR_OTP_USED" || err == "ERR_OTP_SUPERSEDED") _clock?.FreeResend();
        if (err == "ERR_OTP_EXPIRED" || err == "ERR_OTP_LOCKED" || err == "ERR_OTP_NO_CODE") _clock?.Expire();
        // LeaveCodeMode nulls _clock, so the Tick below paints nothing.
        if (err == "ERR_NO_EMAIL_CHANGE" || err == "ERR_EMAIL_NOT_USABLE") LeaveCodeMode();
        // OTP error replies clear the box so a stale code never re-submits; a mismatched
        // code stays for a retype
        if (err != "ERR_REAUTH_CODE_MISMATCH" && err.StartsWith("ERR_OTP", StringComparison.Ordinal)) _code.Text = "";
        Tick();
        ShowAlert(AccountTexts.ProfileErrorText(r, true), true);
    }

    // Field unlocked, code block folded, countdown stopped, the local pending email dropped
    private void LeaveCodeMode()
    {
        _codeMode = false;
        _clock = null;
        _tick.Stop();
        _svc.PendingEmail = "";
        // The code box and sent-text are not cleared; they are only hidden with the block.
        _codeBlock.IsVisible = false;
        _email.IsEnabled = true;
        AccountModal.SetButtonText(_save, "Save");
    }
}

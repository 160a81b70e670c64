/*
 * A modal deletes the account only after two proofs: a code requested from the account service and
 * entered in a digit-only box, and the account email typed out. Every edit to either box re-runs
 * AccountTexts.DeleteConfirmReady, which alone enables the delete button. SendCode and DoDelete
 * both use the inherited Busy flag to block repeat actions, and SetBusy locks the inputs while
 * deletion runs. Final is set and the dialog closes only when the service reports that the local
 * session was cleared; any other result leaves the dialog open with the failure text.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Account;

/// <summary>Destroys the account — something the user never gets back. A distinct
/// interrupting modal, not per-item confirmations. Consequences by name, because a
/// vague "are you certain?" is how people delete the wrong thing. Proof has two
/// halves: a code emailed to the account, and the email address typed out.</summary>
public sealed class DeleteAccountDialog : AccountModal
{
    readonly IAccountService _svc;
    readonly string _email;
    readonly TextBox _code, _typed;
    readonly Button _send, _delete, _cancel;
    readonly TextBlock _sent;
    readonly Grid _sendRow;
    readonly InlineAlert _err = new InlineAlert(Tone.Danger);
    public AccountResult Final { get; private set; }
    public TextBox CodeBox { get { return _code; } }
    public TextBox TypedBox { get { return _typed; } }
    public Button SendButton { get { return _send; } }
    public Button DeleteButton { get { return _delete; } }
    public TextBlock SentText { get { return _sent; } }
    public InlineAlert Error { get { return _err; } }

    public DeleteAccountDialog(IAccountService svc, string accountEmail) : base("Delete your account?")
    {
        // The email is trimmed once here, so later readiness checks compare against the trimmed
        // address.
        _svc = svc; _email = (accountEmail ?? "").Trim();
        var intro = Text("This permanently deletes your GalsaTra account. It cannot be undone.", 16, Tokens.Text);
        intro.Margin = new Thickness(0, 0, 0, 10);
        Body.Children.Add(intro);
        foreach (string c in AccountTexts.DeleteConsequences())
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("18,*") };
            grid.Margin = new Thickness(0, 0, 0, 5);
            var dot = new TextBlock { Text = "•", FontSize = 14, Foreground = new SolidColorBrush(Tokens.Text) };
            dot.Margin = new Thickness(2, 0, 0, 0);
            var bullet = Text(c, 14, Tokens.Text);
            Grid.SetColumn(bullet, 1);
            grid.Children.Add(dot); grid.Children.Add(bullet);
            Body.Children.Add(grid);
        }
        Border div = Divider();
        div.Margin = new Thickness(0, 16, 0, 20);
        Body.Children.Add(div);
        Body.Children.Add(new TextBlock
        {
            Text = "Confirm it's you", FontSize = 14,
            FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Tokens.Heading),
            Margin = new Thickness(0, 0, 0, 5),
        });
        var hint = Text(AccountTexts.DeleteConfirmText(_email), 14, Tokens.Muted);
        hint.Margin = new Thickness(0, 0, 0, 9);
        Body.Children.Add(hint);
        _send = StyledDialog.MakeButton("Email me a code", DialogButtonKind.Default);
        // The button is given the width of the wider of its two labels, so it does not resize when
        // ShowCodeStatus changes "Email me a code" to "Send a new code".
        _send.Width = Math.Max(StyledDialog.ButtonWidth("Email me a code"),
                               StyledDialog.ButtonWidth("Send a new code"));
        _send.Click += async (_, _) => await SendCode();
        _sent = Text("", 13, Tokens.Muted);
        // Auto | *: the "Sent to …" note sits BESIDE the Email-me button when it fits,
        // and wraps onto its own second line when it doesn't (_sendRow is a Grid).
        _sendRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 14),
        };
        _sendRow.Children.Add(_send);
        _sendRow.Children.Add(_sent);
        // On this first call the note is still empty, so it is placed beside the button.
        PlaceSent();
        Body.Children.Add(_sendRow);
        Body.Children.Add(Cap("Code from the email"));
        _code = Field(10);
        _code.Width = 200;
        _code.HorizontalAlignment = HorizontalAlignment.Left;
        _code.Margin = new Thickness(0, 0, 0, 14);
        // Inserted text whose first character is not a digit is marked handled and so never
        // reaches the box.
        _code.TextInput += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Text) && !char.IsDigit(e.Text[0])) e.Handled = true;
        };
        Body.Children.Add(_code);
        Body.Children.Add(Cap("Type your account email to confirm"));
        _typed = Field(254);
        _typed.Margin = new Thickness(0, 0, 0, 12);
        Body.Children.Add(_typed);
        Body.Children.Add(_err);
        Body.Children.Add(new Border { Height = 18 });
        _delete = FooterButton("Delete account permanently", DialogButtonKind.Danger);
        // The button starts disabled and is enabled only by RefreshReady once both boxes satisfy
        // DeleteConfirmReady.
        _delete.IsEnabled = false;
        // Busy and Ready are checked again at click time, so a click that arrives after the state
        // has changed does nothing.
        _delete.Click += async (_, _) => { if (!Busy && Ready()) await DoDelete(); };
        _cancel = FooterButton("Cancel", DialogButtonKind.Default);
        _cancel.Click += (_, _) => { if (!Busy) Close(); };
        _code.TextChanged += (_, _) => RefreshReady();
        _typed.TextChanged += (_, _) => RefreshReady();
    }

    static TextBlock Cap(string t)
    {
        var c = new TextBlock { Text = t, FontSize = 14, Foreground = new SolidColorBrush(Tokens.Heading) };
        c.Margin = new Thickness(0, 0, 0, 5);
        c.TextWrapping = TextWrapping.Wrap;
        return c;
    }

    bool Ready() { return AccountTexts.DeleteConfirmReady(_code.Text, _typed.Text, _email); }
    void RefreshReady() { _delete.IsEnabled = !Busy && Ready(); }

    /// <summary>
    /// While busy, every input and button is locked. Clearing busy re-runs the readiness check
    /// instead of simply re-enabling delete.
    /// </summary>
    public void SetBusy(bool busy)
    {
        Busy = busy;
        _send.IsEnabled = !busy; _cancel.IsEnabled = !busy;
        _code.IsEnabled = !busy; _typed.IsEnabled = !busy;
        SetButtonText(_delete, busy ? "Deleting…" : "Delete account permanently");
        if (busy) _delete.IsEnabled = false; else RefreshReady();
    }

    public void ShowError(string text) { _err.Text = text ?? ""; }

    /// <summary>True when "Sent to …" sits beside Email-me; false when it wrapped under it.</summary>
    public bool SentBeside { get; private set; }

    void PlaceSent()
    {
        // Beside when it fits BESIDE — measured; an ellipsized notice is one nobody
        // finishes reading.
        double room = (Body.Bounds.Width > 0 ? Body.Bounds.Width : 540) - _send.Width - 15;
        // The note is measured with the same 13px size it is drawn at.
        var sized = new FormattedText(_sent.Text ?? "", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI, Helvetica Neue, $Default"), FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
            13, Brushes.Black);
        // An empty note always counts as beside, so the wrapped second row only appears for real
        // text that is too wide.
        SentBeside = (_sent.Text ?? "").Length == 0 || sized.Width <= room;
        if (SentBeside)
        {
            Grid.SetRow(_sent, 0); Grid.SetColumn(_sent, 1); Grid.SetColumnSpan(_sent, 1);
            _sent.Margin = new Thickness(15, 0, 0, 0);
            _sent.VerticalAlignment = VerticalAlignment.Center;
        }
        else
        {
            // When wrapped, the note spans both columns of the second row so it can use the full
            // width.
            Grid.SetRow(_sent, 1); Grid.SetColumn(_sent, 0); Grid.SetColumnSpan(_sent, 2);
            _sent.Margin = new Thickness(0, 8, 0, 0);
            _sent.VerticalAlignment = VerticalAlignment.Top;
        }
    }

    /// <summary>After a code request: "Sent to <address>" (or the failure); a successful
    /// request flips the button to "Send a new code" so repeat taps behave.</summary>
    public void ShowCodeStatus(string text, bool ok)
    {
        // On failure the note is cleared and the text is shown in the error alert instead. On
        // success any earlier error is cleared.
        _sent.Text = ok ? (text ?? "") : "";
        if (ok) _send.Content = "Send a new code";
        PlaceSent();
        ShowError(ok ? "" : text);
        // Exceptions from focusing are swallowed, so a failed focus never turns a sent code into
        // an error.
        if (ok) { try { _code.Focus(); } catch { } }
    }

    /// <summary>Ask the backend to email a delete code.</summary>
    public async Task SendCode()
    {
        if (Busy) return;
        // Only the send button is locked here. The boxes and Cancel stay usable while the request
        // is pending, and Cancel's click handler does nothing while Busy is set.
        Busy = true; _send.IsEnabled = false; _send.Content = "Sending…";
        AccountResult r = null;
        // An exception leaves r null, and that null is what DeleteCodeOutcome then judges.
        try { r = await _svc.RequestDeleteCodeAsync(); } catch { }
        // The label is reset before ShowCodeStatus, so a failure shows "Email me a code" and a
        // success changes it to "Send a new code".
        Busy = false; _send.IsEnabled = true; _send.Content = "Email me a code";
        string status;
        bool sent = AccountTexts.DeleteCodeOutcome(r, out status);
        ShowCodeStatus(status, sent);
        RefreshReady();
    }

    public async Task DoDelete()
    {
        SetBusy(true);
        AccountResult resp = null;
        try { resp = await _svc.DeleteAccountAsync(_code.Text.Trim(), _typed.Text.Trim()); }
        catch { }
        // Success is decided by DeleteClearsLocalSession rather than by resp being non-null. A
        // failure, including a thrown exception, unlocks the dialog and shows DeleteFailureText.
        if (!_svc.DeleteClearsLocalSession(resp))
        {
            SetBusy(false); ShowError(AccountTexts.DeleteFailureText(resp)); return;
        }
        // Final is set before Close so the caller can read the result. Busy is cleared without
        // SetBusy because the controls are not needed after closing.
        Final = resp; Busy = false; Close();
    }
}

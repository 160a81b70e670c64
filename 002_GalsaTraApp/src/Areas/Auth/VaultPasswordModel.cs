/*
 * Holds the state machine behind VaultPasswordBox and reaches the box only through
 * IPasswordTextHost and the delegate fields the view fills in. BeginCheck asks the vault source on
 * a background thread, and ApplyCheck turns the answer into a state and an optional placeholder
 * mask. OnEye starts a reveal chain that may request a code, prompt for it and retry. Every
 * background result is posted back through Ui and dropped if _gen has moved on, because each Load
 * bumps it. After any visible change the model calls Changed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Auth;

/// <summary>
/// The logic behind a vault password box, kept apart from the control:
///  - while the vault is being asked, the field is blank and says so in its cue
///  - a password the vault holds shows as placeholder characters of its length
///  - the eye on those asks the vault to reveal it, asking the user for a code
///    first when the vault wants one; a wrong code is asked again while attempts are left
///  - a revealed password is hidden again after a minute, or when focus leaves
///    both the field and the eye
/// </summary>
public sealed class VaultPasswordModel
{
   public const char Placeholder = '\uE000';
   public const int ShowSeconds = 60;

   private readonly IPasswordTextHost _tb;
   private IVaultSecretSource? _src;
   /// <summary>
   /// Bumped by every Load. Background callbacks capture it and discard their result when it no
   /// longer matches, so an answer about an earlier password never lands in the box.
   /// </summary>
   private int _gen;
   /// <summary>
   /// True while the model writes the text itself, so OnTextChanged ignores the model's own writes.
   /// </summary>
   private bool _setting;
   private bool _touched;
   /// <summary>
   /// A reveal chain is in flight. StartReveal sets it, and every end of the chain clears it.
   /// </summary>
   private bool _busy;
   private bool _canReveal;
   private string? _revealed;
   private int _visibleSeconds;
   private bool _clockRunning;
   private string _mask = "";
   /// <summary>
   /// Recipient and sent flag from the latest code request. A wrong-code re-prompt passes no
   /// recipient, so it reuses these.
   /// </summary>
   private string _lastTo = "";
   private bool _lastSent = true;

   public Action<Action>? RunOnUi;            //  dispatcher; set by the view
   public Func<string, Task<string?>>? AskCode;
   public Action<string, string>? Tell;       //  title, message
   public Action? Changed;                    //  repaint
   public Func<bool>? FocusStaysHere;         //  is the field or the eye still holding attention
   public string What = "FTP";
   public Action<Action> RunInBackground = a => ThreadPool.QueueUserWorkItem(_ => a());

   public PasswordFieldState Where { get; private set; }
   public VaultAnswer Answer { get; private set; }
   public string CheckError { get; private set; }

   public VaultPasswordModel(IPasswordTextHost tb)
   {
      _tb = tb;
      Where = PasswordFieldState.None;
      Answer = VaultAnswer.Unknown;
      CheckError = "";
      _tb.TextChangedByUser += OnTextChanged;
   }

   public string Cue { get { return VaultTexts.Cue(Where); } }
   public bool Masked { get { return _mask != ""; } }
   public bool Revealed { get { return _revealed != null; } }
   public bool Busy { get { return _busy; } }
   public bool ClockRunning { get { return _clockRunning; } }
   private bool VaultPasswordVisible { get { return _revealed != null && !_tb.Hidden; } }

   /// <summary>What the user typed - never the placeholder characters.</summary>
   public string Typed
   {
      get { string s = _tb.Text ?? ""; return _mask != "" || s.IndexOf(Placeholder) >= 0 ? "" : s; }
   }

   /// <summary>The placeholder is still there, or the box still holds exactly the revealed password.</summary>
   public bool Untouched
   {
      get
      {
         if (_mask != "") return true;
         return _revealed != null && (_tb.Text ?? "") == _revealed;
      }
   }

   /// <summary>
   /// Resets every per-password field, hides the box, stops the clock, and invalidates in-flight
   /// work by bumping _gen.
   /// </summary>
   public void Load(string text, PasswordFieldState where)
   {
      _gen++;
      _src = null;
      _mask = "";
      _revealed = null;
      _touched = false;
      _canReveal = false;
      _busy = false;
      StopClock();
      Answer = VaultAnswer.Unknown;
      CheckError = "";
      SetText(text ?? "");
      _tb.Hidden = true;
      Where = where;
      Fire();
   }

   public void BeginCheck(IVaultSecretSource src)
   {
      Load("", PasswordFieldState.Checking);
      _src = src;
      int g = _gen;
      RunInBackground(() =>
      {
         VaultCheck? c;
         // A throwing Check becomes an error answer, so ApplyCheck always runs unless a newer Load
         // came first.
         try { c = src != null ? src.Check() : null; }
         catch (Exception ex) { c = new VaultCheck { Error = "ex:" + ex.Message }; }
         Ui(() => { if (g == _gen) ApplyCheck(c); });
      });
   }

   internal void ApplyCheck(VaultCheck? c)
   {
      if (c == null) c = new VaultCheck { Error = "no answer" };
      Where = VaultTexts.FromVault(c.Reached, c.Stored, c.Unreadable, c.CanReveal, out VaultAnswer answer);
      Answer = answer;
      CheckError = c.Error ?? "";
      // Reveal is offered only when the vault was reached, holds the password, allows reveal and
      // can read it.
      _canReveal = c.Reached && c.Stored && c.CanReveal && !c.Unreadable;
      // The mask is laid only over an empty box the user has not typed into. For example, a stored
      // length of 8 fills the box with 8 placeholder characters, kept hidden.
      if (Where == PasswordFieldState.InVault && c.Length > 0 && !_touched)
      {
         if ((_tb.Text ?? "") == "")
         {
            _mask = new string(Placeholder, c.Length);
            SetText(_mask);
            _tb.Hidden = true;
         }
      }
      Fire();
   }

   private void OnTextChanged()
   {
      if (_setting) return;
      _touched = true;
      if (_mask == "") return;
      //  The first key replaces the placeholder: what is left is only what was typed.
      string typed = (_tb.Text ?? "").Replace(Placeholder.ToString(), "");
      _mask = "";
      SetText(typed);
      Fire();
   }

   /// <summary>The eye was clicked. True when the model handled it, so the box must not toggle.</summary>
   public bool OnEye()
   {
      string text = _tb.Text ?? "";
      // && binds tighter than ||: reveal when the mask is showing, or when the box is empty and
      // the check allowed reveal.
      if (_mask != "" || text == "" && _canReveal)
      {
         StartReveal();
         return true;
      }
      if (text == "")
      {
         string why = VaultTexts.Explanation(Where, What, CheckError);
         if (why != "")
         {
            Say(What + " password", why);
            return true;
         }
      }
      // False lets the box toggle the visibility of what the user typed.
      return false;
   }

   public void OnFocusLost()
   {
      if (!VaultPasswordVisible) return;
      if (FocusStaysHere != null && FocusStaysHere()) return;
      HideRevealed();
   }

   public void TickSecond()
   {
      if (!VaultPasswordVisible)
      {
         _visibleSeconds = 0;
         return;
      }
      // Counts only while the revealed password is visible, and hides it at the 60th second. Any
      // moment it is hidden resets the count to zero.
      if (++_visibleSeconds >= ShowSeconds) HideRevealed();
   }

   public void OnShownAgain()
   {
      if (VaultPasswordVisible)
      {
         StartClock();
         Fire();
      }
   }

   private void HideRevealed()
   {
      StopClock();
      // Already hidden: the clock is stopped, but there is nothing to repaint.
      if (_tb.Hidden) return;
      _tb.Hidden = true;
      Fire();
   }

   private void StartClock()
   {
      _visibleSeconds = 0;
      _clockRunning = true;
   }

   private void StopClock()
   {
      _visibleSeconds = 0;
      _clockRunning = false;
   }

   private void StartReveal()
   {
      // Repeated eye clicks while a chain runs, or before any BeginCheck, do nothing.
      if (_busy || _src == null) return;
      _busy = true;
      int g = _gen;
      IVaultSecretSource src = _src;
      RunInBackground(() =>
      {
         bool hasWindow;
         try { hasWindow = src.HasWindow(); }
         catch { hasWindow = false; }

         // Without an open window the vault needs a code, so a code is requested first. With a
         // window open, reveal is tried with an empty code.
         if (!hasWindow)
         {
            CodeRequest q;
            try { q = src.RequestCode(); }
            catch (Exception ex) { q = new CodeRequest { Message = ex.Message }; }
            Ui(() => AfterCodeRequest(g, src, q));
            return;
         }

         RevealAttempt r;
         try { r = src.Reveal(""); }
         catch (Exception ex) { r = new RevealAttempt { Message = ex.Message }; }
         Ui(() => AfterReveal(g, src, r, true));
      });
   }

   private void AfterReveal(int g, IVaultSecretSource src, RevealAttempt? r, bool first)
   {
      if (g != _gen) { _busy = false; return; }
      if (r != null && r.Ok) { ShowRevealed(r.Password); return; }
      if (r != null && r.Unreadable) { MarkUnreadable(); return; }
      // A rejected code with attempts left prompts again. For example, AttemptsLeft 1 gives "Wrong
      // code: 1 attempt left.", and the null recipient keeps the last one.
      if (r != null && r.ServerCode == "ERR_OTP_INVALID" && r.AttemptsLeft > 0)
      {
         AskAndReveal(g, src, "Wrong code: " + r.AttemptsLeft + (r.AttemptsLeft == 1 ? " attempt" : " attempts") + " left.", true, null);
         return;
      }
      // Only the first attempt may turn a code-required answer into a code request. Later attempts
      // fall through to the error message, so the chain cannot loop.
      if (first && r != null && r.CodeRequired)
      {
         RunInBackground(() =>
         {
            CodeRequest q;
            try { q = src.RequestCode(); }
            catch (Exception ex) { q = new CodeRequest { Message = ex.Message }; }
            Ui(() => AfterCodeRequest(g, src, q));
         });
         return;
      }
      _busy = false;
      Say(What + " password", "GalsaTra did not show the password: " + (r != null && r.Message != "" ? r.Message : "no answer from the vault."));
   }

   private void AfterCodeRequest(int g, IVaultSecretSource src, CodeRequest? q)
   {
      if (g != _gen) { _busy = false; return; }
      if (q != null && q.Unreadable) { MarkUnreadable(); return; }
      if (q == null || !q.Ok)
      {
         _busy = false;
         Say(What + " password", "GalsaTra could not send the code: " + (q != null && q.Message != "" ? q.Message : "no answer from the vault."));
         return;
      }
      // The request reports a window already open, so reveal is tried without a code and with
      // first false.
      if (q.WindowOpen)
      {
         RunInBackground(() =>
         {
            RevealAttempt r;
            try { r = src.Reveal(""); }
            catch (Exception ex) { r = new RevealAttempt { Message = ex.Message }; }
            Ui(() => AfterReveal(g, src, r, false));
         });
         return;
      }
      AskAndReveal(g, src, "", q.Sent, q.To);
   }

   private async void AskAndReveal(int g, IVaultSecretSource src, string note, bool sent, string? to = null)
   {
      if (to != null)
      {
         _lastTo = to;
         _lastSent = sent;
      }
      string? code;
      try
      {
         // An exception from the prompt counts as a cancel.
         code = AskCode != null ? await AskCode(VaultTexts.RevealCodePrompt(What, _lastTo, _lastSent, note)) : null;
      }
      catch
      {
         code = null;
      }
      string entered = (code ?? "").Trim();
      // Cancelled or empty: the chain ends with nothing shown.
      if (entered == "") { _busy = false; return; }
      RunInBackground(() =>
      {
         RevealAttempt r;
         try { r = src.Reveal(entered); }
         catch (Exception ex) { r = new RevealAttempt { Message = ex.Message }; }
         Ui(() => AfterReveal(g, src, r, false));
      });
   }

   private void MarkUnreadable()
   {
      _busy = false;
      _canReveal = false;
      Where = PasswordFieldState.VaultUnreadable;
      Answer = VaultAnswer.NotStored;
      if (_mask != "")
      {
         _mask = "";
         SetText("");
      }
      Fire();
      Say(What + " password", VaultTexts.Explanation(Where, What, ""));
   }

   private void ShowRevealed(string? pw)
   {
      _busy = false;
      _mask = "";
      // A null password shows as an empty box, and the one-minute clock starts now.
      _revealed = pw ?? "";
      SetText(_revealed);
      _tb.Hidden = false;
      StartClock();
      Fire();
   }

   private void SetText(string t)
   {
      _setting = true;
      try { _tb.Text = t; }
      finally { _setting = false; }
   }

   private void Fire()
   {
      // A failing handler is swallowed, so the model's state stays as set.
      try { Changed?.Invoke(); }
      catch { }
   }

   private void Say(string title, string text)
   {
      try { Tell?.Invoke(title, text); }
      catch { }
   }

   private void Ui(Action a)
   {
      // With no dispatcher set, the callback runs on the calling thread.
      if (RunOnUi != null) { RunOnUi(a); return; }
      a();
   }
}

/*
 * Turns opening the app at login on or off and shows the outcome in a Preferences row.
 * OpenAtLoginOption picks a native helper once, reads its state on demand, and makes changes under
 * a lock while recording why a change did not settle. OpenAtLoginControl runs that change in the
 * background, then sets its check box, settings link and note from the settled result rather than
 * from the click. UnsupportedLoginItem is used wherever no real helper exists, which hides the row
 * and turns every change into a no-op.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;

namespace GalsaTra.App.Areas.Account
{
    // The words of the Preferences ▸ On this Mac section.
    public static class OpenAtLoginTexts
    {
        // The heading of the section and the sentence under it.
        public const string Title = "Open at login";
        public const string Text = "Open GalsaTra when you log in to this Mac, so your AI agents can reach GalsaTra after a restart without you opening the app first. Off unless you turn it on.";
        public const string Toggle = "Open GalsaTra at login";
        public const string NeedsApproval = "macOS is waiting for your approval: in System Settings > General > Login Items turn GalsaTra on.";
        public const string NotFound = "macOS cannot find this copy of GalsaTra. Move GalsaTra to the Applications folder, then turn this on again.";
        public const string OpenSettings = "Open Login Items";
        /// <summary>
        /// With an empty reason the sentence simply ends after "login item."
        /// </summary>
        public static string Failed(string why) { return "macOS did not change the login item" + (string.IsNullOrEmpty(why) ? "." : ": " + why); }
    }

    // The settled state after a change, whether it is what was asked, and the note to show.
    public sealed class OpenAtLoginResult
    {
        public LoginItemState State;
        public bool Ok;
        /// <summary>
        /// Empty when there is nothing to say beyond the standard text.
        /// </summary>
        public string Note = "";
    }

    // The Preferences row behind "Open GalsaTra at login": its state read from
    // macOS, the change made through the native helper in the background, and the
    // words for every state - including the ones where macOS will not say "on"
    // (waiting for approval, or a copy it cannot find). Off unless the member turns
    // it on; a build that is not the app bundle simply has no row.
    public sealed class OpenAtLoginOption
    {
        private readonly ILoginItemNative _native;

        public OpenAtLoginOption() : this(null) { }
        /// <summary>
        /// A null helper means the one chosen for this platform.
        /// </summary>
        public OpenAtLoginOption(ILoginItemNative native) { _native = native ?? ForThisPlatform(); }

        // The helper only when there is something real behind it: the app bundle, on a
        // macOS whose service exists.
        public static ILoginItemNative ForThisPlatform()
        {
            try
            {
                // Older macOS versions and every other OS fail this check.
                if (!OperatingSystem.IsMacOSVersionAtLeast(13)) return UnsupportedLoginItem.Instance;
                // A failure while reading the process path leaves null, which is passed to the
                // bundle check unchanged.
                string exe = null; try { exe = Environment.ProcessPath; } catch { }
                return MacNotifierChoice.IsInsideAppBundle(exe) ? new MacLoginItemNative() : UnsupportedLoginItem.Instance;
            }
            catch { return UnsupportedLoginItem.Instance; }
        }

        public bool Visible { get { try { return _native.Available; } catch { return false; } } }
        /// <summary>
        /// A helper that throws when asked for its status reads as Off, so the box shows unchecked
        /// instead of failing.
        /// </summary>
        public LoginItemState State { get { if (!Visible) return LoginItemState.Unsupported; try { return _native.Status(); } catch { return LoginItemState.Off; } } }
        /// <summary>
        /// Waiting for approval counts as checked, because the member asked for it and only macOS
        /// still has to agree.
        /// </summary>
        public bool IsChecked { get { var s = State; return s == LoginItemState.On || s == LoginItemState.NeedsApproval; } }

        public static string NoteFor(LoginItemState s, string lastError)
        {
            // A recorded failure takes precedence over the state's own note. NeedsApproval and
            // NotFound come next, and On, Off and Unsupported have no note.
            if (!string.IsNullOrEmpty(lastError)) return OpenAtLoginTexts.Failed(lastError);
            if (s == LoginItemState.NeedsApproval) return OpenAtLoginTexts.NeedsApproval;
            if (s == LoginItemState.NotFound) return OpenAtLoginTexts.NotFound;
            return "";
        }
        /// <summary>
        /// Reads _lastError under the lock because Set may be writing it on a pool thread.
        /// </summary>
        public string Note { get { string e; lock (_lk) { e = _lastError; } return NoteFor(State, e); } }
        public bool ShowsSettingsLink { get { return State == LoginItemState.NeedsApproval; } }

        // Why the last change did not settle, for the note; empty when it did.
        private readonly object _lk = new object();
        private string _lastError = "";

        public OpenAtLoginResult Set(bool on)
        {
            var res = new OpenAtLoginResult();
            if (!Visible) { res.State = LoginItemState.Unsupported; return res; }
            // The lock makes concurrent SetAsync calls take turns, so each register or unregister
            // call is paired with the status read that follows it.
            lock (_lk)
            {
                string why = null; bool call;
                try { call = on ? _native.Register(out why) : _native.Unregister(out why); }
                catch (Exception ex) { call = false; why = ex.GetType().Name; }
                LoginItemState now; try { now = _native.Status(); } catch { now = LoginItemState.Off; }
                // Settled on what the member asked: waiting for their own approval
                // counts as the launchd agent being in place. "Off" equally: a Register
                // that macOS claimed but did not deliver leaves the state where it was,
                // and asserting the change then would tell the user a lie.
                bool ok = on ? (now == LoginItemState.On || now == LoginItemState.NeedsApproval)
                             : (now == LoginItemState.Off || now == LoginItemState.NotFound);
                res.State = now; res.Ok = ok;
                // A reason from the helper is kept. With no reason, a call that claimed success
                // but did not settle gets "the state did not change", while a failed call records
                // nothing so the note falls back to the state's own. Example: Register returns
                // true but the status stays Off, so the note reads "macOS did not change the login
                // item: the state did not change".
                _lastError = ok ? "" : (string.IsNullOrEmpty(why) ? (call ? "the state did not change" : "") : why);
                res.Note = NoteFor(now, _lastError);
                try { FO.Log("OPEN_AT_LOGIN " + (on ? "on" : "off") + " -> " + now + (ok ? "" : " (not applied: " + _lastError + ")")); } catch { }
                return res;
            }
        }
        public Task<OpenAtLoginResult> SetAsync(bool on) { return Task.Run(() => Set(on)); }
        /// <summary>
        /// Returns false when there is no row or when the helper throws.
        /// </summary>
        public bool OpenSettings() { try { return Visible && _native.OpenLoginItemsSettings(); } catch { return false; } }
    }

    // The row for the Preferences dialog's "On this Mac" section: one CheckBox and,
    // only while macOS waits for an approval, a link to the Login Items pane. Whatever
    // happened, toggling back off works: the box only asserts what the state machine
    // reports, and goes back to it when a change does not settle.
    public sealed class OpenAtLoginControl : StackPanel
    {
        private readonly OpenAtLoginOption _opt;
        public SnCheckBox Box { get; }
        public TextLink SettingsLink { get; }
        public TextBlock Note { get; } = new TextBlock();
        public string SectionText { get; }
        private bool _busy;

        public OpenAtLoginControl(OpenAtLoginOption opt)
        {
            _opt = opt ?? throw new ArgumentNullException("opt");
            Orientation = Avalonia.Layout.Orientation.Vertical;
            Spacing = 8;

            // The state is read only once here; after that the control changes only through Show.
            var st = _opt.State;
            Box = new SnCheckBox(OpenAtLoginTexts.Toggle, st == LoginItemState.On || st == LoginItemState.NeedsApproval);
            SettingsLink = new TextLink(OpenAtLoginTexts.OpenSettings) { IsVisible = st == LoginItemState.NeedsApproval };
            SettingsLink.Clicked += () => _opt.OpenSettings();
            Children.Add(Box); Children.Add(SettingsLink);

            // _busy is set while Show writes IsChecked, so that write does not start another
            // change.
            Box.CheckedChanged += () => { if (!_busy) Apply(Box.IsChecked); };

            string n = OpenAtLoginOption.NoteFor(st, "");
            SectionText = string.IsNullOrEmpty(n) ? OpenAtLoginTexts.Text : n;
            Note.Text = SectionText;
        }

        /// <summary>
        /// Because this is async void, every failure has to be caught here. The catch does that by
        /// reporting Off with the generic failure sentence.
        /// </summary>
        private async void Apply(bool on)
        {
            // The box stays disabled until Show runs, so a second click cannot start while this
            // change is pending.
            Box.IsEnabled = false;
            OpenAtLoginResult res;
            try { res = await _opt.SetAsync(on); }
            catch { res = new OpenAtLoginResult { State = LoginItemState.Off, Note = OpenAtLoginTexts.Failed("") }; }
            Dispatcher.UIThread.Post(() => Show(res));
        }

        internal void Show(OpenAtLoginResult r)
        {
            _busy = true;
            // The box follows the settled state: asking for on and ending at Off unchecks it
            // again.
            try { Box.IsChecked = r.State == LoginItemState.On || r.State == LoginItemState.NeedsApproval; }
            finally { _busy = false; }
            Box.IsEnabled = true;
            SettingsLink.IsVisible = r.State == LoginItemState.NeedsApproval;
            ShowNote(r.Note);
        }

        private void ShowNote(string note)
        {
            if (!string.IsNullOrEmpty(note)) { Note.Text = note; return; }
            // An empty note restores the standard sentence, replacing any earlier failure or
            // approval note.
            if (Note.Text != OpenAtLoginTexts.Text) Note.Text = OpenAtLoginTexts.Text;
        }
    }
}

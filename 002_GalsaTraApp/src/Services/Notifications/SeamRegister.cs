/*
 * Routes a clicked notice to the project list, a project page, a conversation or an activity
 * entry, and delivers notices through a toast sink with a tray-balloon fallback. NoticeTargets
 * brings the window forward, resolves the project name against the loaded config, and opens a page
 * only for projects the config still knows. ShellNotifier picks its sink once in TryInit. Show
 * then either hands the notice to the toast sink or queues it for the balloon, which shows one
 * notice per dwell period and drops the queue when clicked. WinBalloonIcon implements that balloon
 * on Windows as a message-only window that owns one tray icon, whose callback dispatches balloon
 * and icon clicks.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using GalsaTra.App.Services;
using GalsaTra.App.Services.Background;
using GalsaTra.App.Services.Observation;

namespace GalsaTra.App.Services.Notifications
{
    /// <summary>Where a clicked notice lands: the project list, a project
    /// tab, a conversation thread or an activity entry.</summary>
    public static class NoticeTargets
    {
        public static void Open(IServiceHub? hub, ShellNotice? notice,
                                Action? bringToFront)
        {
            // Turns the notice into a target through AppToastLaunch.TargetOf and hands it to the
            // target overload.
            Open(hub, Activation.AppToastLaunch.TargetOf(notice, ""), bringToFront);
        }

        public static void Open(IServiceHub? hub,
                                Activation.AppToastLaunch.Target? t, Action? bringToFront)
        {
            // A null target does nothing. A null hub or navigator is allowed here, because each
            // helper checks for it before navigating.
            if (t == null) return;
            var nav = hub?.TryGet<GalsaTra.App.Shell.INavigator>();
            // Bring the window up BEFORE navigating — a toast click can land
            // while the window is minimized/behind.
            Action front = () => { try { bringToFront?.Invoke(); } catch {
} };
            try
            {
                // "projects" falls out of the switch to the project list, "project" opens Overview
                // and "thread" goes through OpenThread. Any other kind, including null, is treated
                // as an item, so "activity" reaches OpenItem.
                switch (t.Kind)
                {
                    case "projects": // the project list
                        break;

                    case "project":
                        front(); OpenTab(nav, SiteKey(t.Site), GalsaTra.App.Shell.ProjectPages.Overview); return;

                    case "thread":
                        OpenThread(hub, nav, t, front); return;

                    default:
                        OpenItem(hub, nav, t, front); return;
                }
                // Reached only for "projects"; every other case returns from inside the switch.
                front();
                if (nav != null) nav.Open("Projects", null, null);
            }
            catch (Exception ex)
            {
                try
                {
                    // Logs only the exception type name and swallows the exception, so a notice
                    // click never throws to the caller.
                    FO.Log("PROJECT_NOTICE_OPEN_ERR " + ex.GetType().Name);
                }
                catch {
}
            }
        }

        /// <summary>A thread with a section opens that item's page; without one
        /// it lands on the conversation itself.</summary>
        static void OpenThread(IServiceHub? hub, GalsaTra.App.Shell.INavigator? nav,
                               Activation.AppToastLaunch.Target t, Action front)
        {
            // A section turns the thread into an item, so a "planning" section opens the planning
            // page. Without a section, QuestionId selects the conversation.
            if (!string.IsNullOrEmpty(t.Section)) { OpenItem(hub, nav, t, front); return; }
            front(); OpenConversation(hub, nav, SiteKey(t.Site), t.QuestionId);
        }

        static void OpenItem(IServiceHub? hub, GalsaTra.App.Shell.INavigator? nav,
                             Activation.AppToastLaunch.Target it, Action front)
        {
            front();
            // Normalised to the config's spelling before any lookup, so "alpha" becomes "Alpha"
            // when that key exists.
            string site = SiteKey(it.Site);
            // Conversation rows open the thread, never a page.
            if (it.Section == "conversations" && !string.IsNullOrEmpty(it.ItemId))
            { OpenConversation(hub, nav, site, it.ItemId); return; }
            string section; GalsaTra.App.Shell.ProjectTab page;
            // `section` holds the id to focus. That is ItemId for planning, rules and
            // conversations, and ActivityId for any other section, including null, which goes to
            // the Activity page.
            switch (it.Section)
            {
                case "planning": page = GalsaTra.App.Shell.ProjectPages.Planning; section = it.ItemId; break;
                case "rules": page = GalsaTra.App.Shell.ProjectPages.Rules; section = it.ItemId; break;
                case "conversations": page = GalsaTra.App.Shell.ProjectPages.Conversations; section = it.ItemId; break;
                default: page = GalsaTra.App.Shell.ProjectPages.Activity; section = it.ActivityId; break;
            }
            // Conversation rows with an id already returned above, so the Conversations case
            // always arrives here with an empty id and lands on the conversation page without a
            // question.
            if (string.IsNullOrEmpty(section))
            {
                if (ReferenceEquals(page, GalsaTra.App.Shell.ProjectPages.Conversations))
                { OpenConversation(hub, nav, site, ""); return; }
                OpenTab(nav, site, page); return;
            }
            // For planning and rules, the item is requested through IManifestRequests before the
            // tab opens. If no manifest service is registered, the tab still opens.
            if (ReferenceEquals(page, GalsaTra.App.Shell.ProjectPages.Planning) ||
                ReferenceEquals(page, GalsaTra.App.Shell.ProjectPages.Rules))
            {
                // An old planning/rules toast must not act on a
                // deleted/renamed project.
                if (!Known(site)) return;
                var m = hub?.TryGet<GalsaTra.App.Areas.Manifest.IManifestRequests>();
                if (m != null)
                    m.OpenItem(site,
                               ReferenceEquals(page, GalsaTra.App.Shell.ProjectPages.Planning)
                                   ? GalsaTra.App.Areas.Manifest.PlanKind.Planning
                                   : GalsaTra.App.Areas.Manifest.PlanKind.Rules,
                               section);
                OpenTab(nav, site, page); return;
            }
            // Activity entries need both a navigator and a project that the config still knows;
            // the entry id travels in the ActivityRequest.
            if (nav == null || !Known(site)) return;
            // Address + route only.
            GalsaTra.App.Shell.ProjectPages.OpenActivity(
                hub, nav, site,
                new GalsaTra.App.Shell.ActivityRequest { EntryId = section });
        }

        /// <summary>The focus mechanism is the request service, NEVER project
        /// state.  OpenQuestion queues BEFORE Open, so the page finds the
        /// question when it opens.</summary>
        static void OpenConversation(IServiceHub? hub, GalsaTra.App.Shell.INavigator? nav,
                                     string site, string? questionId)
        {
            // An unknown project or a missing navigator returns before any question is queued, so
            // no focus is left behind.
            if (!Known(site) || nav == null) return;
            // Switched off: land on Overview without recording a focus.
            if (ConversationsHidden(site))
            { OpenTab(nav, site, GalsaTra.App.Shell.ProjectPages.Overview); return; }
            // Only when there IS a question — an empty qid must not touch
            // the handoff.
            if (!string.IsNullOrEmpty(questionId))
            {
                var r = hub?.TryGet<GalsaTra.App.Areas.Syndication.IConversationsRequests>();
                // The `!` holds because of the emptiness check above. A missing request service
                // still opens the page, just without a focus.
                if (r != null) r.OpenQuestion(site, questionId!);
            }
            GalsaTra.App.Shell.ProjectPages.Open(nav, GalsaTra.App.Shell.ProjectPages.Conversations, site);
        }

        /// <summary>With the toggle off, a toast/row must not drop the operator
        /// on a removed tab — Overview is used instead.</summary>
        static void OpenTab(GalsaTra.App.Shell.INavigator? nav, string site,
                            GalsaTra.App.Shell.ProjectTab tab)
        {
            if (nav == null || !Known(site)) return;
            // Only the Conversations tab is swapped, and only when that project's conversations
            // are switched off.
            if (ReferenceEquals(tab, GalsaTra.App.Shell.ProjectPages.Conversations) && ConversationsHidden(site))
                tab = GalsaTra.App.Shell.ProjectPages.Overview;
            GalsaTra.App.Shell.ProjectPages.Open(nav, tab, site);
        }

        static bool ConversationsHidden(string site)
        {
            // A failing lookup counts as not hidden, so the tab stays reachable.
            try { return CoreSeamBridge.Unread.ConversationsHidden(site); }
            catch { return false; }
        }

        /// <summary>The config's spelling of a project name (matched
        /// case-insensitively; the input is returned when nothing matches).</summary>
        internal static string SiteKey(string? site)
        {
            try
            {
                // Scans the keys under ConfigLock and returns the first case-insensitive match, so
                // "ALPHA" gives "Alpha". An unloaded config, no match or an exception returns the
                // input, and null returns "".
                if (CoreBoot.IsLoaded)
                    lock (CoreBoot.ConfigLock)
                    {
                        var c = CoreBoot.Config;
                        if (c != null && c.Sites != null)
                            foreach (string name in c.Sites.Keys)
                                if (string.Equals(name, site, StringComparison.OrdinalIgnoreCase))
                                    return name;
                    }
            }
            catch {
}
            return site ?? "";
        }

        internal static bool Known(string? site)
        {
            // Uses the dictionary's own key lookup, which is why callers first pass the name
            // through SiteKey. An empty name, an unloaded config or any exception gives false.
            if (string.IsNullOrEmpty(site)) return false;
            try
            {
                if (!CoreBoot.IsLoaded) return false;
                lock (CoreBoot.ConfigLock)
                {
                    var c = CoreBoot.Config;
                    return c != null && c.Sites != null && c.Sites.ContainsKey(site!);
                }
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// The shell-owned notice delivery seat with an ordered fallback: try the
    /// native toast sink first; on any failure switch to a Win32 tray balloon
    /// EXACTLY ONCE and keep delivering, logging NOTICE_SINK_FALLBACK.
    /// Balloons share ONE icon and a SERIAL queue: Windows shows one at a
    /// time and replaces the visible one on a second NIM_MODIFY, so a burst
    /// queues, <see cref="BalloonMs"/> each, and Clear drops the queue.
    /// </summary>
    public sealed class ShellNotifier : INotifier, IDisposable
    {
        /// <summary>Per-balloon dwell before the next queued notice.</summary>
        public const int BalloonMs = 6000;

        /// <summary>
        /// May be null when the platform notifier was unavailable; every use checks for that.
        /// </summary>
        readonly INotifier _toast;            // platform sink
        readonly Func<IBalloon>? _balloonFactory;
        readonly IShellClock _clock;
        readonly Action<Action> _post;        // marshal to the UI thread
        readonly object _lk = new object();
        /// <summary>
        /// Each entry holds the title, the text and the click action; the launch string is never
        /// queued.
        /// </summary>
        readonly System.Collections.Generic.Queue<Tuple<string, string, Action?>> _queue
            = new System.Collections.Generic.Queue<Tuple<string, string, Action?>>();
        IBalloon? _balloon;
        /// <summary>
        /// _useBalloon is only ever set to true, so after one fallback every later notice goes to
        /// the balloon. _inited and _ok cache TryInit's outcome. _showing means a balloon is up and
        /// its dwell timer is running.
        /// </summary>
        bool _useBalloon, _inited, _ok, _showing, _disposed;
        IShellTimer? _timer;
        /// <summary>
        /// Generation counter, bumped on every cancel. A timer tick compares the value it captured
        /// against this one to tell whether it is stale.
        /// </summary>
        int _timerSeq;
        string? _lastError;

        // When it returns false, Show() drops the launch and still delivers.
        readonly Func<bool>? _launchAllowed;

        /// <summary>Injectable for tests.  <paramref name="post"/> defaults to
        /// the UI thread; tests pass an inline posting.</summary>
        public ShellNotifier(INotifier toast, Func<IBalloon>? balloonFactory,
                             IShellClock? clock = null,
                             Action<Action>? post = null,
                             Func<bool>? launchAllowed = null)
        {
            _toast = toast;
            _balloonFactory = balloonFactory;
            _clock = clock ?? SystemShellClock.Instance;
            // With no poster given, balloon clicks and timer ticks are marshalled through
            // Avalonia's UI dispatcher.
            _post = post ?? (a => Avalonia.Threading.Dispatcher.UIThread.Post(a));
            _launchAllowed = launchAllowed;
        }

        /// <summary>The app's real wiring: the platform toast sink plus, on
        /// Windows, a tray balloon whose icon click runs
        /// <paramref name="onIconClick"/>.</summary>
        public static ShellNotifier ForThisPlatform(
            System.Action? onIconClick)
        {
            INotifier? toast = null;
            // A throwing platform notifier leaves the toast sink null, so TryInit goes straight to
            // the balloon.
            try { toast = Platform.Notifier; }
            catch { toast = null; }
            Func<IBalloon>? f = null;
            // Off Windows there is no balloon factory, so a refused toast leaves no sink at all.
            if (OperatingSystem.IsWindows())
                f = () => WindowsBalloon(onIconClick);
            return new ShellNotifier(toast, f,
                                     launchAllowed: () =>
                                         GalsaTra.App.Services.Activation.AppToastLaunch
                                                .ProtocolOwned);
        }

        static IBalloon? WindowsBalloon(System.Action? onIconClick)
        {
            if (!OperatingSystem.IsWindows()) return null;
            return WinBalloonIcon.TryCreate(onIconClick);
        }

        /// <summary>
        /// Reports "balloon" after the fallback, "none" when there is no toast sink, and otherwise
        /// the toast sink's own kind.
        /// </summary>
        public string? Kind { get { lock (_lk) { return _useBalloon ? "balloon" : _toast == null ? "none" : _toast.Kind; } } }
        public int Setting { get { try { return _toast == null ? -1 : _toast.Setting; } catch { return -1; } } }
        /// <summary>
        /// The notifier's own fallback error takes precedence over the toast sink's error.
        /// </summary>
        public string? LastError { get { lock (_lk) { return _lastError ?? _toast?.LastError; } } }
        public bool UsingBalloon { get { lock (_lk) return _useBalloon; } }
        public int Pending { get { lock (_lk) return _queue.Count; } }

        /// <summary>Resolve the sink once: native toast first; a balloon when
        /// the toast sink is refused.  Returns false ONLY when there is no
        /// sink AT ALL (no toast and no balloon).</summary>
        public bool TryInit(string iconPath)
        {
            lock (_lk)
            {
                // Only the first call decides; later calls return the cached result whatever icon
                // path they pass. A toast TryInit that throws counts as a refusal.
                if (_inited) return _ok;
                _inited = true;
                bool toastOk = false;
                if (_toast != null) { try { toastOk = _toast.TryInit(iconPath); } catch { toastOk = false; } }
                if (toastOk) { _ok = true; return true; }
                _ok = SwitchToBalloonLocked("toast_unavailable");
                return _ok;
            }
        }

        public bool Show(string title, string text, string? launch, Action? clicked)
        {
            // Checked outside the lock on every Show. A throwing predicate counts as disallowed,
            // and only the launch string is dropped, never the notice.
            if (_launchAllowed != null)
            {
                bool allowed = false;
                try { allowed = _launchAllowed(); } catch { allowed = false; }
                if (!allowed) launch = null;
            }
            lock (_lk)
            {
                // Returns false before initialisation, when no sink was found, or after Dispose.
                if (!_inited || !_ok || _disposed) return false;
                if (!_useBalloon)
                {
                    bool toastShown = false;
                    // One toast failure moves delivery to the balloon permanently, and this same
                    // notice is then queued so that it is not lost.
                    try { toastShown = _toast != null && _toast.Show(title, text, launch, clicked); }
                    catch { toastShown = false; }
                    if (toastShown) return true;
                    // The sink refused the notice — switch to the balloon and
                    // deliver there.
                    if (!SwitchToBalloonLocked("toast_failed")) return false;
                }
                // Null title or text becomes "". Three notices in a burst show at 0 ms, 6000 ms
                // and 12000 ms.
                _queue.Enqueue(Tuple.Create(title ?? "", text ?? "", clicked));
                // While a balloon is showing, the new entry waits; the running timer's tick calls
                // Advance, which picks it up.
                if (!_showing) Advance();
                return true;
            }
        }

        public void Clear()
        {
            bool useBalloon;
            lock (_lk)
            {
                // The toast sink's Clear runs only when TryInit found a sink. The queue, the timer
                // and the visible balloon are dropped in every case.
                useBalloon = _inited && _ok;
                _queue.Clear(); CancelTimerLocked(); _showing = false;
                try { _balloon?.Hide(); } catch {
}
            }
            if (!useBalloon) return;
            try { _toast?.Clear(); } catch {
}
        }

        public void Dispose()
        {
            IBalloon? b;
            lock (_lk)
            {
                // Idempotent. The balloon is detached under the lock and hidden and disposed
                // outside it, and every later Show returns false.
                if (_disposed) return;
                _disposed = true;
                _queue.Clear(); CancelTimerLocked(); _showing = false;
                b = _balloon; _balloon = null;
            }
            if (b == null) return;
            try { b.Hide(); } catch {
}
            try { (b as IDisposable)?.Dispose(); } catch {
}
        }

        /// <summary>Caller holds _lk. Falls through on construction/icon failure
        /// to "none" with the lastError the caller logs as NOTICE_SINK none.</summary>
        bool SwitchToBalloonLocked(string why)
        {
            // The factory runs only while no balloon exists. If it fails, _useBalloon stays false,
            // so a later toast failure tries the factory again.
            if (_balloon == null && _balloonFactory != null)
            {
                try { _balloon = _balloonFactory(); } catch { _balloon = null; }
            }
            if (_balloon == null)
            {
                _lastError = "NOTICE_SINK none (" + why + ", no tray balloon)";
                return false;
            }
            _useBalloon = true;
            try { FO.Log("NOTICE_SINK_FALLBACK from=" + (_toast?.Kind ?? "none") + " to=balloon reason=" + why); }
            catch {
}
            return true;
        }

        /// <summary>Caller holds _lk. Shows the next balloon or idles hidden.</summary>
        void Advance()
        {
            // Invalidates the previous item's timer before anything else is shown.
            CancelTimerLocked();
            while (true)
            {
                // An empty queue ends the run and removes the tray icon.
                if (_queue.Count == 0) { _showing = false; try { _balloon?.Hide(); } catch { } return; }
                var item = _queue.Dequeue();
                Action? clicked = item.Item3;
                bool ok;
                // Each item captures its own click action; the balloon's click callback posts
                // Clicked to the UI thread through _post.
                try { ok = _balloon != null && _balloon.Show(item.Item1, item.Item2, () => _post(() => Clicked(clicked))); }
                catch { ok = false; }
                if (!ok) continue; // a failed item never stalls the queue
                _showing = true;
                // The captured generation lets the posted tick run Advance only if nothing
                // cancelled in between. For example, with seq 4 captured, a click bumps _timerSeq
                // to 5, so the tick sees 4 ≠ 5 and does nothing.
                int seq = _timerSeq;
                _timer = _clock.Start(TimeSpan.FromMilliseconds(BalloonMs), TimeSpan.Zero,
                                      () => _post(() => { lock (_lk) { if (seq == _timerSeq && !_disposed) Advance(); } }));
                return;
            }
        }

        /// <summary>
        /// A click on any balloon discards every queued notice. The notice's own action then runs
        /// outside the lock, and its exceptions are swallowed.
        /// </summary>
        void Clicked(Action? clicked)
        {
            lock (_lk)
            {
                _queue.Clear(); CancelTimerLocked(); _showing = false;
                try { _balloon?.Hide(); } catch {
}
            }
            if (clicked != null) { try { clicked(); } catch {
}
            }
        }

        void CancelTimerLocked()
        {
            // Bumping the generation also disarms a tick that was already posted, not just the
            // timer object being disposed.
            _timerSeq++;
            var t = _timer; _timer = null;
            if (t != null) { try { t.Dispose(); } catch {
}
            }
        }
    }

    /// <summary>Win32 tray balloon: a message-only HWND (HWND_MESSAGE) with
    /// its own window class and ONE icon (NIF_ICON|NIF_TIP|NIF_MESSAGE, set to
    /// NOTIFYICON_VERSION_4) whose callback is routed to this WndProc.  A new
    /// NIM_MODIFY replaces the visible balloon.  A balloon click
    /// (NIN_BALLOONUSERCLICK) runs the notice's delegate; an icon select or
    /// left click runs the icon-click delegate.  The icon is the executable's
    /// own small icon, else the stock application icon.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class WinBalloonIcon : IBalloon, IDisposable
    {
        const int WM_USER = 0x0400;
        /// <summary>
        /// Private message id under which the tray icon reports its events to this window.
        /// </summary>
        const int CallbackMsg = WM_USER + 0x5A1;
        static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);
        // NIM_
        const uint NIM_ADD = 0x0, NIM_MODIFY = 0x1, NIM_DELETE = 0x2, NIM_SETVERSION = 0x4;
        // NIF_
        const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_INFO = 0x10;
        const uint NIIF_INFO = 0x1;
        const uint NOTIFYICON_VERSION_4 = 4;
        // delivery notifications (wParam = id, LOWORD(lParam) = the event)
        const int NIN_SELECT = WM_USER + 0;
        const int NIN_KEYSELECT = WM_USER + 1;
        const int NIN_BALLOONUSERCLICK = WM_USER + 5;
        const int WM_LBUTTONUP = 0x0202, WM_LBUTTONDBLCLK = 0x0203;
        /// <summary>
        /// One icon per window; every Shell_NotifyIconW call identifies it by this hwnd and id
        /// pair.
        /// </summary>
        const int IconId = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct NOTIFYICONDATAW
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public uint uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
            public uint dwState, dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
            public uint uTimeoutOrVersion; // union{timeout; uVersion}
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
            public uint dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
        static extern bool Shell_NotifyIconW(uint message, ref NOTIFYICONDATAW data);
        [DllImport("shell32.dll", EntryPoint = "ExtractIconExW", CharSet = CharSet.Unicode)]
        static extern uint ExtractIconExW(string file, int index, IntPtr[]? large, IntPtr[]? small, uint icons);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WNDCLASSEXW
        {
            public int cbSize;
            public uint style;
            public IntPtr lpfnWndProc;
            public int cbClsExtra, cbWndExtra;
            public IntPtr hInstance, hIcon, hCursor, hbrBackground;
            public string? lpszMenuName;
            public string lpszClassName;
            public IntPtr hIconSm;
        }
        [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern ushort RegisterClassExW(ref WNDCLASSEXW wc);
        [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateWindowExW(uint exStyle, string cls, string name, uint style,
            int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
        [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
        static extern bool DestroyWindow(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
        static extern IntPtr DefWindowProcW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        static extern bool DestroyIcon(IntPtr hIcon);
        [DllImport("user32.dll", EntryPoint = "LoadIconW")]
        static extern IntPtr LoadIconW(IntPtr inst, IntPtr name);
        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
        static extern IntPtr GetModuleHandleW(string? name);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        static WndProc? _proc;          // prevent delegate GC
        /// <summary>
        /// The window class is registered once per process under a name that includes the process
        /// id, and every later instance reuses it.
        /// </summary>
        static string? _class;
        /// <summary>
        /// The most recently created instance. The static class procedure has no per-window state,
        /// so Proc routes every callback to this instance.
        /// </summary>
        static WinBalloonIcon? _current;
        readonly System.Action? _onIconClick;

        IntPtr _hwnd, _icon;
        /// <summary>
        /// _ownsIcon marks an extracted icon that Dispose must destroy. _added tracks whether the
        /// icon is currently in the tray.
        /// </summary>
        bool _ownsIcon, _added;
        Action? _clicked;
        public string? LastError { get; private set; }
        WinBalloonIcon(System.Action? onIconClick) { _onIconClick = onIconClick; }

        public static WinBalloonIcon? TryCreate(System.Action? onIconClick)
        {
            try
            {
                var w = new WinBalloonIcon(onIconClick);
                // A failed window creation returns null, and the instance's LastError goes with
                // it. An exception is logged by type name only.
                if (!w.EnsureWindow()) return null;
                return w;
            }
            catch (Exception e)
            {
                try { FO.Log("NOTICE_BALLOON_OFF " + e.GetType().Name); } catch {
}
                return null;
            }
        }

        bool EnsureWindow()
        {
            // Idempotent. A failed class registration leaves _class null, so the next call tries
            // again.
            if (_hwnd != IntPtr.Zero) return true;
            IntPtr inst = GetModuleHandleW(null);
            if (_class == null)
            {
                _proc = Proc;
                string cls = "GalsaTra.Balloon." + Environment.ProcessId;
                var wc = new WNDCLASSEXW
                {
                    cbSize = Marshal.SizeOf<WNDCLASSEXW>(),
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc!),
                    hInstance = inst,
                    lpszClassName = cls,
                };
                if (RegisterClassExW(ref wc) == 0) { LastError = "RegisterClassEx " + Marshal.GetLastWin32Error(); return false; }
                _class = cls;
            }
            // The HWND_MESSAGE parent makes a message-only window that only receives messages;
            // hence the zero position and size.
            _hwnd = CreateWindowExW(0, _class, "GalsaTra", 0, 0, 0, 0, 0,
                                    HWND_MESSAGE, IntPtr.Zero, inst, IntPtr.Zero);
            if (_hwnd == IntPtr.Zero) { LastError = "CreateWindowEx " + Marshal.GetLastWin32Error(); return false; }
            // The newest instance takes over click routing from any earlier one.
            _current = this;
            try
            {
                var small = new IntPtr[1];
                string exe = Environment.ProcessPath ?? "";
                // Takes the first small icon from the executable. Only an icon extracted here is
                // owned; the stock icon below is never destroyed.
                if (exe.Length > 0 && ExtractIconExW(exe, 0, null, small, 1) > 0
                    && small[0] != IntPtr.Zero) { _icon = small[0]; _ownsIcon = true; }
            }
            catch {
}
            if (_icon == IntPtr.Zero) _icon = LoadIconW(IntPtr.Zero, new IntPtr(32512)); // IDI_APPLICATION
            return true;
        }

        /// <summary>
        /// Builds a fresh struct for each call. The flags tell Windows which fields to read, and
        /// the info strings default to empty.
        /// </summary>
        NOTIFYICONDATAW Data(uint flags) => new NOTIFYICONDATAW
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATAW>(),
            hWnd = _hwnd, uID = IconId, uFlags = flags,
            uCallbackMessage = CallbackMsg, hIcon = _icon,
            szTip = "GalsaTra", szInfo = "", szInfoTitle = "",
        };

        /// <summary>A new show REPLACES the visible balloon via
        /// NIM_MODIFY.</summary>
        public bool Show(string title, string text, Action? clicked)
        {
            if (!EnsureWindow()) return false;
            // The first Show adds the icon with its tip and callback, then sets version 4, whose
            // result is not checked. Proc reads the event from the low word of lParam.
            if (!_added)
            {
                var add = Data(NIF_ICON | NIF_TIP | NIF_MESSAGE);
                if (!Shell_NotifyIconW(NIM_ADD, ref add)) { LastError = "NIM_ADD"; return false; }
                var v = Data(0);
                v.uTimeoutOrVersion = NOTIFYICON_VERSION_4;
                Shell_NotifyIconW(NIM_SETVERSION, ref v);
                _added = true;
            }
            // From here on, a balloon click runs this notice's action.
            _clicked = clicked;
            var mod = Data(NIF_INFO);
            // The limits leave room for the terminator in the 64- and 256-character buffers.
            mod.szInfoTitle = Cut(title, 63);
            mod.szInfo = Cut(text, 255);
            mod.dwInfoFlags = NIIF_INFO;
            // The union field carries the timeout here, because it already carried the version
            // during the add.
            mod.uTimeoutOrVersion = (uint)ShellNotifier.BalloonMs;
            if (!Shell_NotifyIconW(NIM_MODIFY, ref mod)) { LastError = "NIM_MODIFY"; return false; }
            return true;
        }

        public void Hide()
        {
            _clicked = null; // a stale click must NOT navigate to an older item
            if (!_added) return;
            // Removes the icon entirely instead of blanking the info text, so the next Show adds
            // it and sets the version again.
            var d = Data(0);
            Shell_NotifyIconW(NIM_DELETE, ref d);
            _added = false;
        }

        /// <summary>The class WndProc: the icon callback routes balloon clicks
        /// to the current notice's delegate and icon selects/left clicks to the
        /// icon-click delegate.</summary>
        static IntPtr Proc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == CallbackMsg)
            {
                var w = _current;
                // Keeps the low 16 bits of lParam, which hold the event code.
                int lo = (int)(lParam.ToInt64() & 0xFFFF);
                try
                {
                    if (w != null && lo == NIN_BALLOONUSERCLICK)
                    {
                        // One click per shown balloon.
                        var a = w._clicked; w._clicked = null;
                        if (a != null) a();
                    }
                    else if (w != null && (lo == NIN_SELECT || lo == NIN_KEYSELECT
                                           || lo == WM_LBUTTONUP || lo == WM_LBUTTONDBLCLK))
                    {
                        var a = w._onIconClick;
                        if (a != null) a();
                    }
                }
                catch {
}
                // Callback messages are handled here and never reach DefWindowProcW.
                return IntPtr.Zero;
            }
            return DefWindowProcW(hWnd, msg, wParam, lParam);
        }

        static string Cut(string? s, int max)
        {
            s = (s ?? "").Replace("\r", "");
            // Carriage returns are removed, then the text is cut to max characters including the
            // ellipsis: a 70-character title with max 63 becomes 62 characters plus "…".
            return s.Length <= max ? s : s.Substring(0, max - 1) + "…";
        }

        public void Dispose()
        {
            // Hides the icon, destroys the window, frees only an owned icon and gives up click
            // routing. The window class and _proc stay registered for reuse.
            try { Hide(); } catch {
}
            if (_hwnd != IntPtr.Zero) { try { DestroyWindow(_hwnd); } catch {
}
                _hwnd = IntPtr.Zero; }
            if (_ownsIcon && _icon != IntPtr.Zero) { try { DestroyIcon(_icon); } catch {
}
            }
            _icon = IntPtr.Zero;
            if (ReferenceEquals(_current, this)) _current = null;
        }
    }
}

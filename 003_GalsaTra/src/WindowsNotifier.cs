/*
 * Shows clickable Windows toasts through WinToastAbi. TryInit registers the app identity, creates
 * one notifier and records its setting; Show builds a toast, attaches a click handler and displays
 * it. Shown toasts and their handlers are held in a bounded, oldest-first list, and Clear empties
 * the action center and releases them. Show does nothing until TryInit has succeeded.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
namespace GalsaTra;

// Windows tray toast. Failures are reported through LastError; Show() and
// TryInit() return false when the toast could not be produced.
[SupportedOSPlatform("windows")]
internal sealed class WindowsNotifier : INotifier
{
    /// <summary>
    /// The notifier's COM pointer; zero means not initialised, and once set it is reused by every
    /// later Show.
    /// </summary>
    private nint _notifier;
    // One entry per shown toast, in order. The head is the OLDEST, so a full
    // window releases exactly one entry per Show beyond the cap. Keeping the
    // toast and its handler alive keeps a click on it deliverable.
    private readonly List<KeyValuePair<nint, PlatformToastActivated>> _live =
        new List<KeyValuePair<nint, PlatformToastActivated>>();

    // Toasts kept alive. Keep it bounded: a flood of notifications must not pin
    // unbounded interface pointers and callbacks for the life of the tray.
    internal const int Keep = 32;

    public string Kind { get { return "toast"; } }
    /// <summary>
    /// -1 until TryInit reads the notifier's setting.
    /// </summary>
    public int Setting { get; private set; } = -1;
    // Why TryInit() or Show() declined/failed, as a short internal string.
    public string? LastError { get; private set; }

    public bool TryInit(string iconPath)
    {
        // A repeat call after success returns true without registering or creating anything again.
        if (_notifier != IntPtr.Zero) return true;
        nint candidate = IntPtr.Zero;
        try
        {
            WinToastAbi.Register(iconPath);
            candidate = WinToastAbi.CreateNotifier(WinToastAbi.AppId);
            int setting = WinToastAbi.SettingOf(candidate);
            Setting = setting;
            // LastError is written on success too, recording the setting that was read.
            LastError = "NOTICE_TOAST setting=" + setting;
            if (setting == 4)   // NotificationSetting.DisabledByManifest
            {
                WinToastAbi.Release(candidate);
                return false;
            }
            _notifier = candidate;
            return true;
        }
        catch (Exception e)
        {
            // Release skips a zero pointer, so a failure before the notifier exists needs no extra
            // check.
            WinToastAbi.Release(candidate);
            LastError = "NOTICE_TOAST_OFF " + e.GetType().Name
                + " hr=0x" + Marshal.GetHRForException(e).ToString("X8");
            return false;
        }
    }

    // `true` means the toast reached the notifier's Show.
    public bool Show(string title, string text, string launch, Action? clicked)
    {
        if (_notifier == IntPtr.Zero) return false;
        nint toast = IntPtr.Zero;
        try
        {
            toast = WinToastAbi.CreateToast(WinToastAbi.Xml(title, text, launch));
            // Each toast gets its own handler object carrying that toast's click callback.
            PlatformToastActivated handler = new PlatformToastActivated(clicked);
            WinToastAbi.OnActivated(toast, handler);
            WinToastAbi.Show(_notifier, toast);
            // The toast is recorded only after Show succeeded; on any failure the catch releases
            // it instead.
            _live.Add(new KeyValuePair<nint, PlatformToastActivated>(toast, handler));
            // E.g. the 33rd toast raises the count to 33, so the oldest one is released and 32
            // remain.
            while (_live.Count > Keep)
            {
                WinToastAbi.Release(_live[0].Key);   // the head is the oldest
                _live.RemoveAt(0);
            }
            return true;
        }
        catch (Exception e)
        {
            WinToastAbi.Release(toast);
            LastError = "NOTICE_TOAST_FAIL " + e.GetType().Name
                + " hr=0x" + Marshal.GetHRForException(e).ToString("X8");
            return false;
        }
    }

    public void Clear()
    {
        // Empty the action center first, then release every toast still held.
        try { WinToastAbi.ClearHistory(WinToastAbi.AppId); } catch { }
        // ClearHistory errors are swallowed above, so the held toasts are always released.
        foreach (KeyValuePair<nint, PlatformToastActivated> g in _live)
            WinToastAbi.Release(g.Key);
        _live.Clear();
    }
}

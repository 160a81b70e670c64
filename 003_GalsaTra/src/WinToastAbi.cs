/*
 * Drives WinRT toast notifications without projections by calling combase directly. Class names
 * become HSTRINGs, factories and instances are obtained by name, interfaces are reached by
 * QueryInterface, and methods are invoked through function pointers read from fixed vtable slots.
 * CreateNotifier, CreateToast, OnActivated, Show and ClearHistory build on these helpers. They
 * turn every failing HRESULT into a COMException through Hr and release every intermediate pointer
 * and string in finally blocks. Register records a display name and icon for AppId under the
 * current user.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;
namespace GalsaTra;

// ---- WinToast-bridge interop ----
//
// Raw WinRT over combase's activation-factory API and the WinRT string API.
// This file brings up the tray toast directly.
[SupportedOSPlatform("windows")]
internal static class WinToastAbi
{
    // The AppUserModelID the toast notifier is created under.
    internal const string AppId = "GalsaTra.Desktop";
    internal const string DisplayName = "GalsaTra";
    /// <summary>
    /// The key must name the same identity as AppId, since the notifier is created under that
    /// identity.
    /// </summary>
    internal const string RegPath = @"Software\Classes\AppUserModelId\GalsaTra.Desktop";

    // Runtime class names.
    internal const string ManagerClass = "Windows.UI.Notifications.ToastNotificationManager";
    internal const string ToastClass = "Windows.UI.Notifications.ToastNotification";
    internal const string XmlClass = "Windows.Data.Xml.Dom.XmlDocument";

    // Vtable slots; IInspectable takes slots 0..5.
    internal const int SlotNotifierWithId = 7;   // CreateToastNotifierWithId
    /// <summary>
    /// Slots are zero-based indexes into an interface's function table, so slot 6 is the first
    /// method after IInspectable's six.
    /// </summary>
    internal const int SlotShow = 6;
    internal const int SlotSetting = 8;          // get_Setting
    internal const int SlotCreateToast = 6;      // CreateToastNotification
    internal const int SlotLoadXml = 6;          // LoadXml (IXmlDocumentIO)
    internal const int SlotAddActivated = 11;    // add_Activated (TypedEventHandler)
    internal const int SlotHistory = 6;          // get_History (ToastNotificationManagerStatics2)
    internal const int SlotClearWithId = 12;     // ClearWithId (IToastNotificationHistory)

    // WinRT instance methods called through raw vtable slots: `this` first.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int VOutInt(nint self, out int r);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int VOutPtr(nint self, out nint r);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int VPtr(nint self, nint a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int VPtrOutPtr(nint self, nint a, out nint r);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int VPtrOutLong(nint self, nint a, out long r);

    /// <summary>
    /// Each interface ID must match the interface whose slot numbers are later used on the pointer
    /// it yields.
    /// </summary>
    internal static readonly Guid IidManagerStatics = new Guid("50ac103f-d235-4598-bbef-98fe4d1a3ad4");
    internal static readonly Guid IidManagerStatics2 = new Guid("7ab93c52-0e48-4750-ba9d-1a4113981847");
    internal static readonly Guid IidToastFactory = new Guid("04124b20-82c6-4229-b109-fd9ed4662b53");
    internal static readonly Guid IidXmlDocument = new Guid("f7f3a506-1e87-42d6-bcfb-b8c809fa5494");
    internal static readonly Guid IidXmlDocumentIO = new Guid("6cd0e74e-ee65-4489-9ebf-ca43e87ba637");

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string src, int length, out nint hstring);
    [DllImport("combase.dll")] private static extern int WindowsDeleteString(nint hstring);
    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(nint classId, ref Guid iid, out nint factory);
    [DllImport("combase.dll")]
    private static extern int RoActivateInstance(nint classId, out nint instance);

    internal static T? Slot<T>(nint obj, int slot) where T : class
    {
        // A COM object's first word points to its vtable, and a slot's entry lies slot times the
        // pointer size further on; slot 7 in a 64-bit process is byte offset 56.
        nint vptr = Marshal.ReadIntPtr(obj);                                  // vptr
        nint fn = Marshal.ReadIntPtr(vptr, slot * IntPtr.Size);               // entry
        return Marshal.GetDelegateForFunctionPointer(fn, typeof(T)) as T;
    }

    internal static void Hr(int hr, string what)
    {
        // Only negative HRESULTs count as failures, so success codes such as S_FALSE pass through.
        if (hr < 0) throw new COMException("WinToast " + what, hr);
    }

    internal static void Release(nint p)
    {
        // Zero pointers are skipped and release errors swallowed, so cleanup code can call this
        // unconditionally.
        if (p != IntPtr.Zero) { try { Marshal.Release(p); } catch { } }
    }

    // Query the object for the specific interface the next call needs.
    internal static nint Qi(nint p, Guid iid)
    {
        // The returned pointer holds its own reference, which the caller must release.
        Hr(Marshal.QueryInterface(p, in iid, out nint q), "qi");
        return q;
    }

    internal static nint HString(string s)
    {
        // null becomes an empty HSTRING instead of an error.
        s = s ?? "";
        Hr(WindowsCreateString(s, s.Length, out nint h), "hstring");
        return h;
    }

    internal static void FreeHString(nint h)
    {
        if (h != IntPtr.Zero) { try { WindowsDeleteString(h); } catch { } }
    }

    // The activation factory of a runtime class, queried for the given interface.
    internal static nint Factory(string cls, Guid iid)
    {
        nint s = HString(cls);
        // The class-name string is freed whether or not the lookup succeeds; the returned factory
        // belongs to the caller.
        try { Hr(RoGetActivationFactory(s, ref iid, out nint f), cls); return f; }
        finally { FreeHString(s); }
    }

    internal static nint CreateNotifier(string appId)
    {
        // The manager factory is released in finally, while the notifier pointer returned from the
        // slot call belongs to the caller.
        nint mgr = Factory(ManagerClass, IidManagerStatics);
        nint hs = IntPtr.Zero;
        try
        {
            hs = HString(appId);
            // SlotNotifierWithId (7, NOT CreateToastNotifier at 6) so the notifier
            // is bound to our AppId explicitly.
            Hr(Slot<VPtrOutPtr>(mgr, SlotNotifierWithId)!(mgr, hs, out nint n), "notifier");
            return n;
        }
        finally { FreeHString(hs); Release(mgr); }
    }

    internal static int SettingOf(nint notifier)
    {
        Hr(Slot<VOutInt>(notifier, SlotSetting)!(notifier, out int s), "setting");
        return s;
    }

    // The toast document. Without a link the toast gets a plain launch token and
    // no protocol activation, so it can never produce a protocol launch.
    internal static string Xml(string title, string text, string launch)
    {
        // The launch text is escaped, so the caller's string can fill the launch attribute but
        // cannot add markup.
        string head = string.IsNullOrEmpty(launch)
            ? "<toast launch=\"galsatra\">"
            : "<toast activationType=\"protocol\" launch=\"" + Esc(launch) + "\">";
        return head
            + "<visual><binding template=\"ToastGeneric\"><text>" + Esc(title) + "</text>"
            + "<text>" + Esc(text) + "</text></binding></visual></toast>";
    }

    // Escape caller-controlled strings for the XML, so a crafted value cannot terminate
    // an attribute and rewrite the rest of the toast. Characters invalid in XML
    // (control characters, U+FFFE/U+FFFF, lone surrogates) are dropped; a line feed
    // becomes a character reference.
    internal static string Esc(string s)
    {
        // null and empty input both give an empty string.
        if (string.IsNullOrEmpty(s)) return "";
        StringBuilder sb = new StringBuilder(s.Length + 16);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\n') { sb.Append("&#10;"); continue; }
            // Apart from line feed, handled just above, every character below U+0020, tab and
            // carriage return included, is dropped.
            if (c < 0x20 || c == 0xFFFE || c == 0xFFFF) continue;
            if (char.IsHighSurrogate(c))
            {
                // A high surrogate is kept only with the low surrogate right after it; the pair is
                // copied and both positions are consumed.
                if (i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) { sb.Append(c).Append(s[i + 1]); i++; }
                continue;
            }
            // A low surrogate reaching this point had no high surrogate before it, so it is
            // dropped.
            if (char.IsLowSurrogate(c)) continue;
            switch (c)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                // Both quote characters are escaped because values land inside attribute text as
                // well as element text.
                case '"': sb.Append("&quot;"); break;
                case '\'': sb.Append("&apos;"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    // Parse the XML into an XmlDocument and build the ToastNotification object from it.
    internal static nint CreateToast(string xml)
    {
        nint cls = HString(XmlClass);
        nint doc = IntPtr.Zero;
        nint docIO = IntPtr.Zero;
        nint xd = IntPtr.Zero;
        nint factory = IntPtr.Zero;
        nint text = IntPtr.Zero;
        try
        {
            // RoActivateInstance + QI<IXmlDocumentIO>, then LoadXml(hstring).
            Hr(RoActivateInstance(cls, out doc), "xml");
            docIO = Qi(doc, IidXmlDocumentIO);
            text = HString(xml);
            // LoadXml rejects malformed XML, and Hr turns that into an exception before any toast
            // is built.
            Hr(Slot<VPtr>(docIO, SlotLoadXml)!(docIO, text), "loadxml");
            // The toast FACTORY takes IXmlDocument, not IXmlDocumentIO.
            xd = Qi(doc, IidXmlDocument);
            factory = Factory(ToastClass, IidToastFactory);
            Hr(Slot<VPtrOutPtr>(factory, SlotCreateToast)!(factory, xd, out nint t), "toast");
            // Only the toast pointer survives; the caller owns it, and everything else is released
            // in the finally block.
            return t;
        }
        finally
        {
            FreeHString(text); FreeHString(cls);
            Release(factory); Release(xd); Release(docIO); Release(doc);
        }
    }

    // Registers the managed handler as the toast's Activated handler and returns
    // the event registration token.
    internal static long OnActivated(nint toast, PlatformToastActivated h)
    {
        // The local reference from GetComInterfaceForObject is released in finally, whether or not
        // registration succeeds.
        nint iface = Marshal.GetComInterfaceForObject(h, typeof(IPlatformToastActivated));
        try
        {
            Hr(Slot<VPtrOutLong>(toast, SlotAddActivated)!(toast, iface, out long token), "activated");
            return token;
        }
        finally { Release(iface); }
    }

    internal static void Show(nint notifier, nint toast)
    {
        Hr(Slot<VPtr>(notifier, SlotShow)!(notifier, toast), "show");
    }

    // Deletes the user's action-center history for OUR AppId.
    internal static void ClearHistory(string appId)
    {
        // The second manager statics interface is requested because the history getter is reached
        // through it.
        nint mgr = Factory(ManagerClass, IidManagerStatics2);
        nint history = IntPtr.Zero;
        nint hs = IntPtr.Zero;
        try
        {
            WinToastAbi.Hr(Slot<WinToastAbi.VOutPtr>(mgr, WinToastAbi.SlotHistory)!(mgr, out history), "history");
            hs = WinToastAbi.HString(appId);
            Hr(Slot<WinToastAbi.VPtr>(history, WinToastAbi.SlotClearWithId)!(history, hs), "clear");
        }
        finally { WinToastAbi.FreeHString(hs); WinToastAbi.Release(history); WinToastAbi.Release(mgr); }
    }

    // Register the AUMID's display name and icon under the current user.
    // Every value is compared first so an unchanged launch does not write the registry.
    internal static void Register(string? iconPath)
    {
        // CreateSubKey opens the key if it exists and creates it otherwise.
        using (RegistryKey? reg = Registry.CurrentUser.CreateSubKey(RegPath))
        {
            if (reg == null) return;
            if (!String.Equals(reg.GetValue("DisplayName") as string, DisplayName, StringComparison.Ordinal))
                reg.SetValue("DisplayName", DisplayName);
            // Only a REAL path is written; an empty one would replace any IconUri
            // a previous run wrote.
            if (!String.IsNullOrEmpty(iconPath)
                && !String.Equals(reg.GetValue("IconUri") as string, iconPath, StringComparison.OrdinalIgnoreCase))
                reg.SetValue("IconUri", iconPath);
        }
    }
}

/*
 * The machine name each OS reports for this workstation. Windows answers the computer name;
 * macOS answers the user-facing Computer Name from System Configuration ("Anna's MacBook Pro"),
 * and the host name when that store gives nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalsaTra;

[SupportedOSPlatform("windows")]
internal sealed class WindowsWorkstationIdentity : IWorkstationIdentity
{
    public string GetMachineName() => Environment.MachineName;
}

[SupportedOSPlatform("macos")]
internal sealed class MacWorkstationIdentity : IWorkstationIdentity
{
    [DllImport("/System/Library/Frameworks/SystemConfiguration.framework/SystemConfiguration")]
    private static extern IntPtr SCDynamicStoreCopyComputerName(IntPtr store, IntPtr nameEncoding);

    public string GetMachineName()
    {
        IntPtr name = IntPtr.Zero;
        try
        {
            name = SCDynamicStoreCopyComputerName(IntPtr.Zero, IntPtr.Zero);
            string? s = MacInterop.ToManagedString(name);
            if (!string.IsNullOrWhiteSpace(s)) return s;
        }
        catch { /* falls back to the host name below */ }
        finally { MacInterop.Release(name); }
        return Environment.MachineName;
    }
}

/*
 * The Windows ISecretStore: DPAPI for the current user (CryptProtectData / CryptUnprotectData
 * with no entropy and no UI), so a blob opens only for the same Windows account.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace GalsaTra;

[SupportedOSPlatform("windows")]
internal sealed class WindowsSecretStore : ISecretStore
{
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB { public int cbData; public IntPtr pbData; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string? szDataDescr, IntPtr pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    public string BackendName => "dpapi-currentuser";

    public byte[] Protect(byte[] plain)
    {
        if (plain == null) throw new ArgumentNullException(nameof(plain));
        return Run(true, plain);
    }

    public byte[] Unprotect(byte[] blob)
    {
        if (blob == null) throw new ArgumentNullException(nameof(blob));
        return Run(false, blob);
    }

    private static byte[] Run(bool protect, byte[] input)
    {
        var pin = GCHandle.Alloc(input, GCHandleType.Pinned);
        var outBlob = new DATA_BLOB();
        try
        {
            var inBlob = new DATA_BLOB { cbData = input.Length, pbData = pin.AddrOfPinnedObject() };
            bool ok = protect
                ? CryptProtectData(ref inBlob, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out outBlob)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out outBlob);
            if (!ok)
                throw new CryptographicException((protect ? "CryptProtectData" : "CryptUnprotectData")
                    + " failed, error " + Marshal.GetLastWin32Error());
            var result = new byte[outBlob.cbData];
            if (outBlob.cbData > 0) Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
            return result;
        }
        finally
        {
            if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
            pin.Free();
        }
    }
}

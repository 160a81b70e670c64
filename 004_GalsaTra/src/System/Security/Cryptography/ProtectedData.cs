/*
 * Protect and Unprotect both call Run, which hands the work to GalsaTra.CoreSecrets when UsesDpapi
 * is false and otherwise calls the Windows DPAPI functions in crypt32.dll. On the DPAPI path the
 * input and the optional entropy are pinned and wrapped in DATA_BLOB structs. The native output is
 * copied into a managed array, and every pinned handle and native allocation is released in a
 * finally block.
 */
using System;
using System.Runtime.InteropServices;

namespace System.Security.Cryptography
{
    static class ProtectedData
    {
        /// <summary>
        /// SetLastError = true is what lets the failure branch in Run read the native error code
        /// through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CryptProtectData(
            ref DATA_BLOB pDataIn, string szDataDescr, IntPtr pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags,
            out DATA_BLOB pDataOut);
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CryptUnprotectData(
            ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags,
            out DATA_BLOB pDataOut);
        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr hMem);

        [StructLayout(LayoutKind.Sequential)]
        struct DATA_BLOB { public int cbData; public IntPtr pbData; }

        const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
        const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            return Run(true, userData, optionalEntropy, scope);
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            return Run(false, encryptedData, optionalEntropy, scope);
        }

        static byte[] Run(bool protect, byte[] data, byte[] entropy, DataProtectionScope scope)
        {
            // Null input is rejected before either path runs, and the parameter name reported
            // follows the public method that was called.
            if (data == null) throw new ArgumentNullException(protect ? "userData" : "encryptedData");
            if (!GalsaTra.CoreSecrets.UsesDpapi)
            {
                // Cross-platform path.
                return protect
                    ? GalsaTra.CoreSecrets.Protect(data, entropy, scope)
                    : GalsaTra.CoreSecrets.Unprotect(data, entropy, scope);
            }
            // Windows DPAPI path.
            GCHandle pinIn  = GCHandle.Alloc(data, GCHandleType.Pinned);
            // The handles and blobs start empty, so the finally block can tell which ones were set
            // up and free only those. The input array is pinned above so the collector cannot move
            // it while native code reads its address.
            GCHandle pinEnt = default(GCHandle);
            IntPtr entPtr = IntPtr.Zero;
            DATA_BLOB entBlob = new DATA_BLOB();
            DATA_BLOB outBlob = new DATA_BLOB();
            try
            {
                DATA_BLOB inBlob = new DATA_BLOB { cbData = data.Length, pbData = pinIn.AddrOfPinnedObject() };
                // Entropy is passed only when it has bytes, so null or empty entropy leaves entPtr
                // as IntPtr.Zero. Its blob is copied into unmanaged memory because the native
                // signature takes a pointer to it.
                if (entropy != null && entropy.Length > 0)
                {
                    pinEnt = GCHandle.Alloc(entropy, GCHandleType.Pinned);
                    entBlob.cbData = entropy.Length;
                    entBlob.pbData = pinEnt.AddrOfPinnedObject();
                    entPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(DATA_BLOB)));
                    Marshal.StructureToPtr(entBlob, entPtr, false);
                }
                // UI is always forbidden, and the machine flag is added only for LocalMachine
                // scope: CurrentUser gives flags 0x1 and LocalMachine gives 0x5.
                int flags = CRYPTPROTECT_UI_FORBIDDEN | (scope == DataProtectionScope.LocalMachine ? CRYPTPROTECT_LOCAL_MACHINE : 0);
                bool ok = protect
                    ? CryptProtectData(ref inBlob, null, entPtr, IntPtr.Zero, IntPtr.Zero, flags, out outBlob)
                    : CryptUnprotectData(ref inBlob, IntPtr.Zero, entPtr, IntPtr.Zero, IntPtr.Zero, flags, out outBlob);
                if (!ok) throw new CryptographicException(Marshal.GetLastWin32Error());
                byte[] result = new byte[outBlob.cbData];
                if (outBlob.cbData > 0) Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
                return result;
            }
            finally
            {
                // The output buffer is allocated by the native call and must be released with
                // LocalFree; the pinned handles are freed last.
                if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
                if (entPtr != IntPtr.Zero) Marshal.FreeHGlobal(entPtr);
                if (pinEnt.IsAllocated) pinEnt.Free();
                pinIn.Free();
            }
        }
    }
}

/*
 * Encrypts and decrypts secrets with AES-GCM under a 32-byte key. The key is read from or created
 * in a keychain through the IKeychainCalls seam, and a key file is used instead only for the
 * "unavailable" statuses and only when AllowFileFallback is true. Protect and Unprotect pick their
 * key under one lock, then run the cipher outside it. Every cache and diagnostic field is touched
 * only under that lock. Key lookup tries the data protection keychain before the login keychain
 * and remembers which one answered, so later reads and rotations stay on it. NativeKeychainCalls
 * turns each request into a Security.framework query dictionary.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace GalsaTra;

/// <summary>
/// macOS ISecretStore: a 32-byte data key stored in the Keychain
/// (service <c>it.galsatra.client</c>, account <c>secret-store-key-v1</c>,
/// generic password via SecItemAdd/CopyMatching/Update/Delete) encrypts
/// secrets with AES-GCM.  Blob: magic | nonce(12) | tag(16) | ciphertext,
/// with the magic as associated data.
///
/// Fallback:
///   1. Keychain usable: write/read SNK1 with the Keychain key.
///   2. Keychain unavailable (-25308, -25291, -25294, or Security.framework
///      not loadable) and file fallback allowed: write/read SNF1 with a
///      32-byte key in fallbackDir/.secret-key (0600); signalled once.
///   3. Any other Keychain error: Protect/Unprotect throw
///      CryptographicException; the file key is not used.
/// *Reading* dispatches on the blob's own magic, never on today's
/// availability: an SNK1 blob needs the Keychain key or throws, so a
/// missing Keychain cannot quietly manufacture a second key.
/// The backend is detected lazily on first use, never in the constructor.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacSecretStore : ISecretStore, ISecretStoreDiagnostics
{
    public const string KeychainService = "it.galsatra.client";
    public const string KeychainAccount = "secret-store-key-v1";

    // Security.framework OSStatus values.
    public const int errSecSuccess = 0;
    public const int errSecUserCanceled = -128;
    public const int errSecParam = -50;
    public const int errSecNotAvailable = -25291;
    public const int errSecAuthFailed = -25293;
    public const int errSecNoSuchKeychain = -25294;
    public const int errSecDuplicateItem = -25299;
    public const int errSecItemNotFound = -25300;
    public const int errSecNoSuchAttr = -25303;
    public const int errSecInteractionNotAllowed = -25308;
    public const int errSecDecode = -26275;
    public const int errSecMissingEntitlement = -34018;

    private const int KeyLen = 32;
    private const int NonceLen = 12;            // AES-GCM standard
    private const int TagLen = 16;              // AES-GCM standard
    private const int MagicLen = 4;             // "SNKx"
    /// <summary>
    /// Both magics are exactly MagicLen bytes. Protect copies and Unprotect compares exactly that
    /// many.
    /// </summary>
    private static readonly byte[] MagicKeychain = System.Text.Encoding.ASCII.GetBytes("SNK1");
    private static readonly byte[] MagicFile = System.Text.Encoding.ASCII.GetBytes("SNF1");

    private readonly string _fallbackKeyFile;
    private readonly string _service;
    private readonly IKeychainCalls _calls;
    private readonly object _lk = new();

    /// <summary>
    /// Once set, TryLoadKeychainKey returns it without touching the keychain. Only
    /// RotateKeychainKey replaces it and only DeleteKeychainKey clears it.
    /// </summary>
    private byte[] _keychainKey;       // cached data key from the Keychain
    private byte[] _fileKey;           // cached or freshly generated file key
    /// <summary>
    /// Null until the first lookup classifies the keychain. Once a failure status has set it, it
    /// stays set until a later lookup or DeleteKeychainKey changes it.
    /// </summary>
    private string _backend;           // keychain-aesgcm | file-aesgcm | keychain-error | unavailable
    /// <summary>
    /// Null until a read or create succeeds. While it holds a value, ReadKey queries only that
    /// keychain.
    /// </summary>
    private bool? _useDataProtection;  // first storage location that produced a key
    private int _lastKeychainStatus;
    /// <summary>
    /// Signal compares against this to suppress an identical message repeated back to back.
    /// </summary>
    private string _lastLogged;

    /// <summary>Whether the file key may be used when the Keychain is unavailable.</summary>
    public bool AllowFileFallback { get; set; }

    public MacSecretStore(string fallbackDir, bool allowFileFallback)
        : this(fallbackDir, allowFileFallback, KeychainService, new NativeKeychainCalls())
    {
    }

    internal MacSecretStore(string fallbackDir, bool allowFileFallback, string service, IKeychainCalls calls)
    {
        // A null fallbackDir leaves the key file as a bare relative ".secret-key", resolved
        // against the current directory.
        _fallbackKeyFile = Path.Combine(fallbackDir ?? "", ".secret-key");
        AllowFileFallback = allowFileFallback;
        _service = string.IsNullOrEmpty(service) ? KeychainService : service;
        _calls = calls ?? throw new ArgumentNullException(nameof(calls));
    }

    public string Service => _service;

    /// <summary>"keychain-aesgcm" | "file-aesgcm" | "keychain-error" | "unavailable".
    /// Resolves the backend on first demand (one Keychain lookup, which may
    /// create the key), then reports the cached state.</summary>
    public string BackendName
    {
        get
        {
            // The lookup is create-capable, so merely asking for the backend can write a new key
            // into the keychain. Keychain errors are swallowed because TryLoadKeychainKey sets
            // "keychain-error" before it throws.
            lock (_lk)
            {
                if (_backend == null)
                {
                    try { TryLoadKeychainKey(create: true); }
                    catch (CryptographicException) { }
                }
                return _backend ?? "unavailable";
            }
        }
    }

    /// <summary>Backend as currently known; no lookup forced.</summary>
    public string CurrentBackend
    {
        get
        {
            lock (_lk)
                return _backend ?? "not-loaded";
        }
    }

    /// <summary>Last OSStatus from the Keychain calls (errSecSuccess when none failed).</summary>
    public int LastStatus => LastKeychainStatus;

    /// <summary>The storage location that produced the current key: data protection
    /// keychain, login keychain, or none when no Keychain key is loaded.</summary>
    public string KeyLocation
    {
        get
        {
            lock (_lk)
            {
                // Reports the keychain only while a key is cached. A file-key backend therefore
                // reads "none".
                if (_keychainKey == null)
                    return "none";
                return _useDataProtection == true ? "data-protection" : "login";
            }
        }
    }

    public byte[] Protect(byte[] plain)
    {
        if (plain == null) throw new ArgumentNullException(nameof(plain));
        byte[] key;
        byte[] magic;
        lock (_lk)
        {
            // The keychain is always tried first; the file key is used only when the lookup
            // returns null, which happens for the unavailable statuses. Any other keychain error
            // throws out of Protect.
            key = TryLoadKeychainKey(create: true);
            magic = MagicKeychain;
            if (key == null)
            {
                if (!AllowFileFallback)
                    throw new CryptographicException(
                        "Keychain unavailable and file fallback disabled (OSStatus " + _lastKeychainStatus + ")");
                key = LoadFileKey(create: true);
                magic = MagicFile;
            }
        }
        // A fresh random nonce for every call, so two encryptions of the same plaintext under one
        // key never share a nonce.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceLen);
        byte[] tag = new byte[TagLen];
        byte[] ct = new byte[plain.Length];
        // The magic is authenticated as associated data. Rewriting SNK1 to SNF1 in a blob makes
        // Decrypt fail instead of trying the other key.
        using (var gcm = new AesGcm(key, TagLen))
            gcm.Encrypt(nonce, plain, ct, tag, magic);

        // The layout is magic, nonce, tag, ciphertext. For example, a 5-byte secret gives 4 + 12 +
        // 16 + 5 = 37 bytes.
        var blob = new byte[MagicLen + NonceLen + TagLen + ct.Length];
        Buffer.BlockCopy(magic, 0, blob, 0, MagicLen);
        Buffer.BlockCopy(nonce, 0, blob, MagicLen, NonceLen);
        Buffer.BlockCopy(tag, 0, blob, MagicLen + NonceLen, TagLen);
        Buffer.BlockCopy(ct, 0, blob, MagicLen + NonceLen + TagLen, ct.Length);
        return blob;
    }

    public byte[] Unprotect(byte[] blob)
    {
        if (blob == null) throw new ArgumentNullException(nameof(blob));
        // 32 bytes is the smallest valid blob, and it is the encryption of an empty secret.
        if (blob.Length < MagicLen + NonceLen + TagLen)
            throw new CryptographicException("blob too short");
        var magic = new byte[MagicLen];
        Buffer.BlockCopy(blob, 0, magic, 0, MagicLen);
        byte[] key;
        lock (_lk)
        {
            // The lookups are read-only, so Unprotect never creates a key. A missing key yields
            // null and then the exception below.
            if (Same(magic, MagicKeychain))
                key = TryLoadKeychainKey(create: false);
            else if (Same(magic, MagicFile))
                key = LoadFileKey(create: false);
            else
                throw new CryptographicException("unknown blob format (not produced by MacSecretStore)");
        }
        if (key == null)
            throw new CryptographicException(
                "the key for this blob is not available for this user (OSStatus " + LastKeychainStatus + ")");
        var nonce = new byte[NonceLen];
        var tag = new byte[TagLen];
        // Ciphertext length is whatever follows the fixed 32-byte header. For the 37-byte example
        // that is 5.
        var ct = new byte[blob.Length - MagicLen - NonceLen - TagLen];
        Buffer.BlockCopy(blob, MagicLen, nonce, 0, NonceLen);
        Buffer.BlockCopy(blob, MagicLen + NonceLen, tag, 0, TagLen);
        Buffer.BlockCopy(blob, MagicLen + NonceLen + TagLen, ct, 0, ct.Length);
        var plain = new byte[ct.Length];
        // Decrypt throws a CryptographicException subtype if the magic, nonce, tag or ciphertext
        // was altered, or if the key is not the one that encrypted the blob.
        using (var gcm = new AesGcm(key, TagLen))
            gcm.Decrypt(nonce, ct, tag, plain, magic);
        return plain;
    }

    /// <summary>
    /// Plain element-by-element comparison that returns at the first mismatch. The lengths are
    /// checked first.
    /// </summary>
    private static bool Same(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    // ---------------------------------------------------------------
    // Diagnostics
    // ---------------------------------------------------------------

    public int LastKeychainStatus { get { lock (_lk) return _lastKeychainStatus; } }

    /// <summary>Which storage location produced the key: null = not read yet,
    /// true = data protection keychain, false = login keychain.</summary>
    public bool? UsesDataProtectionKeychain { get { lock (_lk) return _useDataProtection; } }

    /// <summary>
    /// Only these three statuses count as "Keychain unavailable" and permit the file fallback.
    /// Every other failure becomes keychain-error.
    /// </summary>
    public static bool IsKeychainUnavailable(int status)
    {
        return status == errSecInteractionNotAllowed
            || status == errSecNotAvailable
            || status == errSecNoSuchKeychain;
    }

    /// <summary>
    /// Suppresses only an immediate repeat. Messages that alternate are each logged every time.
    /// </summary>
    private void Signal(string text)
    {
        if (text == _lastLogged)
            return;
        _lastLogged = text;
        PlatformLog.Write("secrets", text);
    }

    /// <summary>
    /// Returns the cached or freshly read key, or creates one when create is true and no keychain
    /// holds it. It returns null for a read-only "not found" and for the unavailable states, and
    /// throws CryptographicException for every other status. Callers hold _lk.
    /// </summary>
    private byte[] TryLoadKeychainKey(bool create)
    {
        if (_keychainKey != null)
            return _keychainKey;
        int st;
        try
        {
            st = ReadKey(out byte[] k, out bool createInDataProtection);
            // A key is accepted only when it is exactly 32 bytes. A stored item of any other
            // length is never used as a key.
            if (st == errSecSuccess && k != null && k.Length == KeyLen)
                return UseKeychainKey(k);
            if (st == errSecSuccess)
            {
                // errSecDecode is not an unavailable status, so a corrupt item ends in
                // keychain-error and never silently falls back to the file key.
                st = errSecDecode;                 // present but corrupt: say so, adopt nothing
            }
            else if (st == errSecItemNotFound && create)
            {
                // If creation fails, its status falls through to the classification below. For
                // example, -25308 from the add leads to the file fallback, and -25293 leads to a
                // throw.
                st = CreateKey(RandomNumberGenerator.GetBytes(KeyLen),
                               tryDataProtection: createInDataProtection, out bool dp, out k);
                if (st == errSecSuccess && k != null && k.Length == KeyLen)
                {
                    _useDataProtection = dp;
                    return UseKeychainKey(k);
                }
            }
            else if (st == errSecItemNotFound)
            {
                // Read-only existence probe: -25300 means "no key here yet",
                // not a refusal.  A later create-capable read decides.
                _lastKeychainStatus = st;
                return null;
            }
        }
        catch (DllNotFoundException e)
        {
            // Status 0 is recorded here because no OSStatus exists when the framework itself
            // cannot be loaded.
            return KeychainUnavailable("Security.framework not loadable: " + e.Message, 0);
        }
        catch (EntryPointNotFoundException e)
        {
            return KeychainUnavailable("Keychain symbol missing: " + e.Message, 0);
        }
        _lastKeychainStatus = st;
        if (IsKeychainUnavailable(st))
            return KeychainUnavailable("Keychain unavailable, OSStatus " + st, st);

        // Set before the throw, so BackendName, which swallows the exception, still reports it.
        // For example, -128 produces the "user denied access" hint.
        _backend = "keychain-error";
        Signal("Keychain error OSStatus " + st
            + (st == errSecUserCanceled ? " (the user denied access)" : "")
            + ": no fallback to the file key (only 'Keychain unavailable' states fall back)");
        throw new CryptographicException("Keychain error, OSStatus " + st);
    }

    /// <summary>
    /// Expects _useDataProtection to have been set already by ReadKey or by the create path, so the
    /// logged keychain name matches where the key lives.
    /// </summary>
    private byte[] UseKeychainKey(byte[] k)
    {
        _keychainKey = k;
        _backend = "keychain-aesgcm";
        _lastKeychainStatus = errSecSuccess;
        Signal("Keychain key in use (" + (_useDataProtection == true
            ? "data protection keychain" : "login keychain") + ")");
        return k;
    }

    private byte[] KeychainUnavailable(string why, int st)
    {
        _lastKeychainStatus = st;
        // Returning null makes Protect turn to the file key, or throw when the fallback is off.
        // Unprotect of an SNK1 blob still throws.
        _backend = AllowFileFallback ? "file-aesgcm" : "unavailable";
        Signal(AllowFileFallback
            ? "DOWNGRADE: " + why + " -> new secrets use the file key (" + _fallbackKeyFile
                + ", 0600); existing SNK1 blobs cannot be opened until the Keychain is back"
            : why + " -> secrets unavailable (file fallback disabled)");
        return null;
    }

    // ---- Keychain access --------------------------------------------

    private int ReadKey(out byte[] k, out bool createInDataProtection)
    {
        // Probes the data protection keychain first and then the login keychain. For example,
        // -34018 then -25300 returns -25300 with createInDataProtection false, and -25300 then
        // -25300 returns -25300 with it true. Any other data protection error, such as -25308, is
        // returned at once without trying the login keychain.
        k = null;
        createInDataProtection = false;
        if (_useDataProtection.HasValue)
            return _calls.Read(_service, KeychainAccount, _useDataProtection.Value, out k);

        int st = _calls.Read(_service, KeychainAccount, dataProtection: true, out k);
        if (st == errSecSuccess)
        {
            _useDataProtection = true;
            return st;
        }
        // Only "not found" and "missing entitlement" mean the item may live in the login keychain
        // instead.
        if (st != errSecItemNotFound && st != errSecMissingEntitlement)
            return st;
        int loginSt = _calls.Read(_service, KeychainAccount, dataProtection: false, out k);
        if (loginSt == errSecSuccess)
        {
            _useDataProtection = false;
            return loginSt;
        }
        // Nothing in either keychain: a new key goes to the data protection
        // keychain only when that keychain answered "not found" itself.
        if (loginSt == errSecItemNotFound)
            createInDataProtection = st == errSecItemNotFound;
        return loginSt;
    }

    /// <summary>
    /// Tries the data protection keychain first when allowed, then the login keychain with the
    /// accessibility attribute, then once more without it. A user cancel at any step returns at
    /// once, so the user is asked at most once.
    /// </summary>
    private int CreateKey(byte[] fresh, bool tryDataProtection, out bool inDataProtection, out byte[] key)
    {
        inDataProtection = false;
        int st;
        if (tryDataProtection)
        {
            st = AddOrAdopt(fresh, dataProtection: true, withAccessible: true, out key);
            if (st == errSecSuccess)
            {
                inDataProtection = true;
                return st;
            }
            if (st == errSecUserCanceled)
                return st;            // the user said no; asking again is the anti-pattern
            // Any non-cancel data protection failure, including an unavailable status, moves on to
            // the login keychain instead of ending here.
            Signal("data protection keychain refused the new key (OSStatus " + st
                + "): it is created in the login keychain");
        }
        st = AddOrAdopt(fresh, dataProtection: false, withAccessible: true, out key);
        if (st == errSecSuccess || st == errSecUserCanceled)
            return st;
        // Retry once without the optional kSecAttrAccessible attribute.
        Signal("login keychain refused kSecAttrAccessible (OSStatus " + st
            + "): key created without it");
        return AddOrAdopt(fresh, dataProtection: false, withAccessible: false, out key);
    }

    /// <summary>Add fresh; on -25299 adopt the key that is already stored.</summary>
    private int AddOrAdopt(byte[] fresh, bool dataProtection, bool withAccessible, out byte[] key)
    {
        // If another process stored the item between our read and add, the add answers
        // "duplicate". The stored key is then adopted so both processes end up with one key; a
        // stored item with the wrong length reports errSecDecode.
        key = null;
        int st = _calls.Add(_service, KeychainAccount, dataProtection, withAccessible, fresh);
        if (st == errSecSuccess)
        {
            key = fresh;
            return st;
        }
        if (st != errSecDuplicateItem)
            return st;
        int reread = _calls.Read(_service, KeychainAccount, dataProtection, out byte[] existing);
        if (reread == errSecSuccess && existing != null && existing.Length == KeyLen)
        {
            key = existing;
            return reread;
        }
        return reread == errSecSuccess ? errSecDecode : reread;
    }

    /// <summary>Replace the key in place.  Blobs are self-describing: rotate
    /// only when no SNK1 blob must stay readable.</summary>
    public int RotateKeychainKey()
    {
        // Rotation needs an existing key. Without one, ReadKey's "not found" status is returned
        // and nothing is written.
        lock (_lk)
        {
            int st = ReadKey(out _, out _);
            if (st != errSecSuccess)
                return st;
            var fresh = RandomNumberGenerator.GetBytes(KeyLen);
            // The update targets the keychain ReadKey identified; a null or false location means
            // the login keychain. On failure the cached key is left unchanged.
            st = _calls.Update(_service, KeychainAccount, _useDataProtection == true, fresh);
            if (st == errSecSuccess)
            {
                _keychainKey = fresh;
                _backend = "keychain-aesgcm";
            }
            _lastKeychainStatus = st;
            PlatformLog.Write("secrets", "Keychain key rotated, OSStatus " + st);
            return st;
        }
    }

    /// <summary>Deletes the key from both keychains; every SNK1 blob becomes
    /// unreadable.</summary>
    public int DeleteKeychainKey()
    {
        // Deletes from both keychains and then drops every cached fact about the key, so the next
        // lookup starts over. The cached file key is kept.
        lock (_lk)
        {
            int st1 = _calls.Delete(_service, KeychainAccount, true);
            int st2 = _calls.Delete(_service, KeychainAccount, false);
            // Success if either delete succeeded. Otherwise the login status is reported when the
            // data protection keychain lacked the entitlement. For example, -34018 and -25300 give
            // -25300, while -25300 and -25300 give -25300.
            int st = (st1 == errSecSuccess || st2 == errSecSuccess) ? errSecSuccess
                : (st1 == errSecMissingEntitlement ? st2 : st1);
            _keychainKey = null;
            _backend = null;
            _useDataProtection = null;
            // Cleared so the next Signal logs even if its text matches the last message before the
            // delete.
            _lastLogged = null;
            PlatformLog.Write("secrets", "Keychain key deleted, OSStatus " + st);
            return st;
        }
    }

    // ---- Load/generate the fallback key (PERSISTENT if the Keychain fails) ----

    private byte[] LoadFileKey(bool create)
    {
        // A cached or on-disk key wins over creation. An existing file of any length other than 32
        // throws rather than being replaced.
        if (_fileKey != null)
            return _fileKey;
        if (File.Exists(_fallbackKeyFile))
        {
            var k = File.ReadAllBytes(_fallbackKeyFile);
            if (k.Length == KeyLen)
            {
                _fileKey = k;
                return k;
            }
            throw new CryptographicException("fallback key file is corrupt: " + _fallbackKeyFile);
        }
        if (!create)
            return null;
        var dir = Path.GetDirectoryName(_fallbackKeyFile);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        var fresh = RandomNumberGenerator.GetBytes(KeyLen);
        // A random suffix keeps concurrent creators from writing to the same temporary file.
        var tmp = _fallbackKeyFile + ".tmp." + Guid.NewGuid().ToString("N").Substring(0, 8);
        // CreateNew with owner-only mode sets the permissions at creation, so the key bytes are
        // never written to a file with wider access.
        var opts = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite   // 0600
        };
        using (var fs = new FileStream(tmp, opts))
        {
            fs.Write(fresh, 0, fresh.Length);
            // Flushed to disk before the rename, so the final path never names a file whose key
            // bytes were not yet written.
            fs.Flush(true);
        }
        // A non-overwriting move makes the first creator win. A loser discards its own key and
        // adopts the winner's, so every blob written uses the one key on disk.
        try { File.Move(tmp, _fallbackKeyFile, overwrite: false); }
        catch (IOException)
        {
            try { File.Delete(tmp); } catch { }
            var k = File.ReadAllBytes(_fallbackKeyFile);   // another writer won; use theirs
            if (k.Length != KeyLen)
                throw new CryptographicException("fallback key file is corrupt: " + _fallbackKeyFile);
            _fileKey = k;
            return k;
        }
        _fileKey = fresh;
        return fresh;
    }
}

[SupportedOSPlatform("macos")]
internal sealed class NativeKeychainCalls : IKeychainCalls
{
    /// <summary>
    /// Builds the base generic-password query. The returned array holds the attribute names (class,
    /// service, account, and optionally the data-protection flag). The out array holds their values
    /// at the same indexes. The caller must release svc and acct.
    /// </summary>
    private static IntPtr[] BaseKeys(string service, string account, out IntPtr[] values,
        out IntPtr svc, out IntPtr acct, bool dataProtection)
    {
        svc = MacInterop.CFString(service);
        acct = MacInterop.CFString(account);
        var keys = new System.Collections.Generic.List<IntPtr>
        {
            MacInterop.Constant("/System/Library/Frameworks/Security.framework/Security", "kSecClassGenericPassword"),
            svc,
            acct
        };
        var vals = new System.Collections.Generic.List<IntPtr>
        {
            MacInterop.Constant("/System/Library/Frameworks/Security.framework/Security", "kSecClass"),
            MacInterop.Constant("/System/Library/Frameworks/Security.framework/Security", "kSecAttrService"),
            MacInterop.Constant("/System/Library/Frameworks/Security.framework/Security", "kSecAttrAccount")
        };
        if (dataProtection)
        {
            vals.Add(MacInterop.Constant("/System/Library/Frameworks/Security.framework/Security", "kSecUseDataProtectionKeychain"));
            keys.Add(MacInterop.Constant("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", "kCFBooleanTrue"));
        }
        values = keys.ToArray();
        return vals.ToArray();
    }

    /// <summary>
    /// Appends b after a into a new array. Callers use it to add name/value pairs in lockstep.
    /// </summary>
    private static IntPtr[] Concat(IntPtr[] a, params IntPtr[] b)
    {
        var r = new IntPtr[a.Length + b.Length];
        a.CopyTo(r, 0);
        b.CopyTo(r, a.Length);
        return r;
    }

    /// <summary>
    /// Copies one item's data into a managed array. The query dictionary, the result, and the two
    /// strings created here are released in finally, including when the lookup fails.
    /// </summary>
    public int Read(string service, string account, bool dataProtection, out byte[] data)
    {
        data = null;
        IntPtr[] vals;
        var keys = BaseKeys(service, account, out vals, out IntPtr svc, out IntPtr acct, dataProtection);
        IntPtr query = IntPtr.Zero;
        IntPtr result = IntPtr.Zero;
        try
        {
            query = MacInterop.Dictionary(
                Concat(keys,
                    MacInterop.Constant("/System/Library/Frameworks/Security.framework/Security", "kSecReturnData"),
                    MacInterop.Constant("/System/Library/Frameworks/Security.framework/Security", "kSecMatchLimit")),
                Concat(vals,
                    MacInterop.Constant("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", "kCFBooleanTrue"),
                    MacInterop.Constant("/System/Library/Frameworks/Security.framework/Security", "kSecMatchLimitOne")));
            int st = MacInterop.SecItemCopyMatching(query, out result);
            if (st == MacSecretStore.errSecSuccess)
                data = MacInterop.ToManagedBytes(result);
            return st;
        }
        finally
        {
            MacInterop.Release(result);
            MacInterop.Release(query);
            MacInterop.Release(svc);
            MacInterop.Release(acct);
        }
    }

    public int Add(string service, string account, bool dataProtection, bool withAccessible, byte[] key)
    {
        IntPtr[] vals;
        var keys = BaseKeys(service, account, out vals, out IntPtr svc, out IntPtr acct, dataProtection);
        IntPtr cfKey = IntPtr.Zero;
        IntPtr item = IntPtr.Zero;
        try
        {
            // CFData holds the key bytes for the item and is released after SecItemAdd returns.
            cfKey = MacInterop.CFData(key);
            var itemKeys = Concat(keys, MacInterop.Constant("/System/Library/Frameworks/Security.framework/Security", "kSecValueData"));
            var itemVals = Concat(vals, cfKey);
            // The accessibility attribute is optional so CreateKey can retry without it when the
            // login keychain rejects it.
            if (withAccessible)
            {
                itemKeys = Concat(itemKeys, MacInterop.Constant("/System/Library/Frameworks/Security.framework/Security", "kSecAttrAccessible"));
                itemVals = Concat(itemVals, MacInterop.Constant("/System/Library/Frameworks/Security.framework/Security",
                    "kSecAttrAccessibleAfterFirstUnlockThisDeviceOnly"));
            }
            item = MacInterop.Dictionary(itemKeys, itemVals);
            return MacInterop.SecItemAdd(item, IntPtr.Zero);
        }
        finally
        {
            MacInterop.Release(item);
            MacInterop.Release(cfKey);
            MacInterop.Release(svc);
            MacInterop.Release(acct);
        }
    }

    public int Update(string service, string account, bool dataProtection, byte[] key)
    {
        IntPtr[] vals;
        var keys = BaseKeys(service, account, out vals, out IntPtr svc, out IntPtr acct, dataProtection);
        IntPtr query = IntPtr.Zero;
        IntPtr attrs = IntPtr.Zero;
        IntPtr cfKey = IntPtr.Zero;
        try
        {
            // The base attributes select the item, and attrs replaces only its data, so the same
            // item keeps its service and account.
            query = MacInterop.Dictionary(keys, vals);
            cfKey = MacInterop.CFData(key);
            attrs = MacInterop.Dictionary(
                new[] { MacInterop.Constant("/System/Library/Frameworks/Security.framework/Security", "kSecValueData") },
                new[] { cfKey });
            return MacInterop.SecItemUpdate(query, attrs);
        }
        finally
        {
            MacInterop.Release(attrs);
            MacInterop.Release(cfKey);
            MacInterop.Release(query);
            MacInterop.Release(svc);
            MacInterop.Release(acct);
        }
    }

    public int Delete(string service, string account, bool dataProtection)
    {
        IntPtr[] vals;
        var keys = BaseKeys(service, account, out vals, out IntPtr svc, out IntPtr acct, dataProtection);
        IntPtr query = IntPtr.Zero;
        try
        {
            query = MacInterop.Dictionary(keys, vals);
            // Removes the item matching the base query in the chosen keychain only.
            // DeleteKeychainKey calls this once per keychain.
            return MacInterop.SecItemDelete(query);
        }
        finally
        {
            MacInterop.Release(query);
            MacInterop.Release(svc);
            MacInterop.Release(acct);
        }
    }
}

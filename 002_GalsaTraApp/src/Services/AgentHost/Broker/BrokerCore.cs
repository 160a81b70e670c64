/*
 * The broker's own work, behind the pipe protocol. Info names the broker: the id and public half of
 * its persisted P-256 key, the account it runs as and whether that account is an administrator.
 * Open takes a task ticket sealed to that key and returns the channel secret inside it, keeping the
 * ticket open until Close; a seal that does not open is refused. RunWsl runs wsl.exe with the given
 * arguments through the process runner, and only while at least one ticket is open.
 * A seal is base64url of: the sender's ephemeral P-256 public key (SubjectPublicKeyInfo, with a
 * two-byte big-endian length in front), a 12-byte nonce, the AES-256-GCM ciphertext and its
 * 16-byte tag. The AES key is SHA-256 over the ECDH secret and "galsatra-broker-seal|" + ticket id;
 * the ticket id is also the associated data, so a seal opens only for its own ticket.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra.App.Services.AgentHost.Broker;

public sealed class BrokerInfo
{
    public string? Kid;
    public string? PublicKeyPem;
    public string? IdentitySid;
    public bool IsAdmin;
}

public sealed class BrokerRunResult
{
    public int ExitCode;
    public string? Stdout;
    public bool TimedOut;
}

public sealed class BrokerHttpResult
{
    public int Status;
    public byte[] Body = Array.Empty<byte>();
}

public sealed class BrokerCore
{
    private readonly IBrokerKeyStore _keys;
    private readonly IBrokerProcessRunner _runner;
    private readonly string _wslExe;
    private readonly object _lk = new();
    private readonly Dictionary<string, string> _open = new(StringComparer.Ordinal);
    private ECParameters? _key;

    public BrokerCore(IBrokerKeyStore keys, IBrokerProcessRunner runner, string? wslExe = null)
    {
        _keys = keys ?? throw new ArgumentNullException(nameof(keys));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _wslExe = wslExe ?? System.IO.Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "System32", "wsl.exe");
    }

    private ECParameters Key() { lock (_lk) return _key ??= _keys.LoadOrCreate(); }

    public BrokerInfo Info()
    {
        using var ec = ECDiffieHellman.Create(Key());
        byte[] spki = ec.ExportSubjectPublicKeyInfo();
        var info = new BrokerInfo
        {
            Kid = Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant().Substring(0, 16),
            PublicKeyPem = ec.ExportSubjectPublicKeyInfoPem(),
            IdentitySid = "",
            IsAdmin = Environment.IsPrivilegedProcess,
        };
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                info.IdentitySid = id.User?.Value ?? "";
                info.IsAdmin = new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { info.IsAdmin = true; }
        }
        return info;
    }

    /// <summary>The channel secret sealed in <paramref name="sealedText"/> for ticket
    /// <paramref name="tktId"/>, or null when the seal does not open.</summary>
    public string? Open(string? tktId, string? sealedText)
    {
        if (string.IsNullOrEmpty(tktId) || string.IsNullOrEmpty(sealedText)) return null;
        try
        {
            byte[] all = Convert.FromBase64String(Pad(sealedText.Replace('-', '+').Replace('_', '/')));
            int klen = (all[0] << 8) | all[1];
            if (all.Length < 2 + klen + 12 + 16) return null;
            byte[] epk = all.AsSpan(2, klen).ToArray();
            byte[] nonce = all.AsSpan(2 + klen, 12).ToArray();
            int clen = all.Length - 2 - klen - 12 - 16;
            byte[] cipher = all.AsSpan(2 + klen + 12, clen).ToArray();
            byte[] tag = all.AsSpan(all.Length - 16, 16).ToArray();
            using var me = ECDiffieHellman.Create(Key());
            using var peer = ECDiffieHellman.Create();
            peer.ImportSubjectPublicKeyInfo(epk, out _);
            byte[] shared = me.DeriveRawSecretAgreement(peer.PublicKey);
            byte[] aesKey = SHA256.HashData(Concat(shared, Encoding.UTF8.GetBytes("galsatra-broker-seal|" + tktId)));
            byte[] plain = new byte[clen];
            using (var gcm = new AesGcm(aesKey, 16)) gcm.Decrypt(nonce, cipher, tag, plain, Encoding.UTF8.GetBytes(tktId));
            string secret = Encoding.UTF8.GetString(plain);
            if (secret.Length == 0) return null;
            lock (_lk) _open[tktId] = secret;
            return secret;
        }
        catch (Exception e) when (e is FormatException || e is CryptographicException || e is ArgumentException || e is IndexOutOfRangeException)
        {
            return null;
        }
    }

    public bool Close(string? tktId)
    {
        lock (_lk) return _open.Remove(tktId ?? "");
    }

    public BrokerRunResult RunWsl(IList<string> args, string? stdin, TimeSpan timeout)
    {
        lock (_lk) { if (_open.Count == 0) return new BrokerRunResult { ExitCode = -1, Stdout = "" }; }
        return _runner.Run(_wslExe, args ?? new List<string>(), stdin ?? "", timeout) ?? new BrokerRunResult { ExitCode = -1 };
    }

    private static string Pad(string s) => s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');

    private static byte[] Concat(byte[] a, byte[] b)
    {
        var r = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, r, 0, a.Length);
        Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
        return r;
    }
}

/*
 * The password vault of sample mode: one in-memory secret per project, kind and connection, made
 * at random the first time it is asked for. Revealing it needs a six-digit code that RequestCode
 * makes and "sends" to standard error (sample mode's mailbox); a right code opens a reveal window
 * for the rest of the run, a wrong one uses up one of five attempts.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace GalsaTra.App.Areas.Auth;

public sealed class SampleVaultSourceFactory : IVaultSourceFactory
{
    private readonly Dictionary<string, SampleVaultSecretSource> _sources = new(StringComparer.Ordinal);
    private readonly SampleVaultWindow _window = new();

    public IVaultSecretSource For(string project, string kind, string connection)
    {
        string key = (project ?? "") + "|" + (string.IsNullOrEmpty(kind) ? "ftp" : kind) + "|" + (connection ?? "");
        lock (_sources)
        {
            if (!_sources.TryGetValue(key, out var s))
                _sources[key] = s = new SampleVaultSecretSource(_window);
            return s;
        }
    }
}

/// <summary>The sample vault's one reveal window and its pending code, shared by every source.</summary>
internal sealed class SampleVaultWindow
{
    public string Code = "";
    public int AttemptsLeft;
    public bool Open;
}

internal sealed class SampleVaultSecretSource : IVaultSecretSource
{
    private const string Alphabet = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private readonly SampleVaultWindow _w;
    private readonly string _secret;

    internal SampleVaultSecretSource(SampleVaultWindow window)
    {
        _w = window;
        var chars = new char[16];
        for (int i = 0; i < chars.Length; i++) chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        _secret = new string(chars);
    }

    public VaultCheck Check() => new()
    {
        Reached = true, Stored = true, CanReveal = true, Length = _secret.Length,
    };

    public CodeRequest RequestCode()
    {
        lock (_w)
        {
            if (_w.Open) return new CodeRequest { Ok = true, WindowOpen = true };
            _w.Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            _w.AttemptsLeft = 5;
            try { Console.Error.WriteLine("[sample] GalsaTra vault code: " + _w.Code); } catch { }
            return new CodeRequest { Ok = true, Sent = true, To = "your email" };
        }
    }

    public RevealAttempt Reveal(string code)
    {
        lock (_w)
        {
            if (_w.Open) return new RevealAttempt { Ok = true, Password = _secret };
            if (string.IsNullOrEmpty(code) || _w.Code.Length == 0)
                return new RevealAttempt { CodeRequired = true, ServerCode = "ERR_CODE_REQUIRED", Message = "A code is needed to show the password." };
            if (_w.AttemptsLeft <= 0)
                return new RevealAttempt { ServerCode = "ERR_OTP_LOCKED", Message = "No attempts left. Ask for a new code." };
            if (!SampleAuthService.IsCodeShape(code) || !string.Equals(code, _w.Code, StringComparison.Ordinal))
            {
                _w.AttemptsLeft--;
                return new RevealAttempt { ServerCode = "ERR_OTP_INVALID", AttemptsLeft = _w.AttemptsLeft, Message = "Wrong code." };
            }
            _w.Open = true;
            _w.Code = "";
            return new RevealAttempt { Ok = true, Password = _secret };
        }
    }

    public bool HasWindow()
    {
        lock (_w) return _w.Open;
    }
}

/*
 * The start of the program and its sign-in: the sign-in page's six-digit code rule, and the code
 * flow through CoreAuthService against the cloud as RemoteApi's test transport plays it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using GalsaTra.App.Areas.Auth;
using GalsaTra;
using Xunit;

namespace GalsaTra.Tests;

public class ShellTests
{
    static void Pump(Func<bool> until, int ms = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!until() && DateTime.UtcNow < end)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void SignIn_AsksForSixDigits_BeforeCallingTheService()
    {
        var svc = new SampleAuthService();
        var view = new AuthGateView(svc) { AutoComplete = false, OfferClipboardCode = false };
        var win = new Window { Content = view };
        win.Show();

        view.ShowStep(AuthGateView.Step.Login);
        view.LoginEmailBox!.Text = "ann@example.com";
        view.HandleLoginSubmit();
        Pump(() => view.CurrentStep == AuthGateView.Step.OtpEntry && !view.Busy);
        Assert.Equal(AuthGateView.Step.OtpEntry, view.CurrentStep);
        string sent = svc.LastCodeSent;

        // Five digits never reach the service: no attempt is spent.
        view.CodeBoxes!.PasteText(sent[..5]);
        view.HandleOtpVerify();
        Assert.Equal(AuthTexts.EnterSixDigits, view.StatusText);
        Assert.False(view.Busy);

        // The sixth digit completes the code, which verifies on its own.
        view.CodeBoxes.PasteText(sent[5..]);
        Pump(() => view.CurrentStep == AuthGateView.Step.Success && !view.Busy);
        Assert.Equal(AuthGateView.Step.Success, view.CurrentStep);
        Assert.Equal("ann@example.com", view.ResultState!.Email);
        win.Close();
    }
}

/// <summary>CoreAuthService over the core's AuthClient; RemoteApi's test transport plays the cloud.</summary>
[Collection("GalsaTra environment")]
public class ShellCoreAuthTests
{
    static readonly string[] Vars =
        { "GALSATRA_WORKSPACE_DIR", "GALSATRA_BUILD_DIR", "GALSATRA_RUNTIME_DIR", "GALSATRA_USER_DATA_DIR" };

    [Fact]
    public void CoreAuth_SignsInOnlyWithTheEmailedCode_AndStaysSignedIn()
    {
        string root = Path.Combine(Path.GetTempPath(), "galsatra-shell-" + Guid.NewGuid().ToString("N"));
        var old = new string?[Vars.Length];
        for (int i = 0; i < Vars.Length; i++) old[i] = Environment.GetEnvironmentVariable(Vars[i]);
        const string code = "482913";
        var paths = new List<string>();
        try
        {
            foreach (var v in Vars) Environment.SetEnvironmentVariable(v, Path.Combine(root, v.ToLowerInvariant()));
            Directory.CreateDirectory(AppPaths.BaseDir);
            // Linux has no platform secret store (the session would stay in memory only): the
            // core's test store stands in for the OS keychain so auth.dat can be written and read.
            CoreSecrets.StoreForTest = new FlipStore();
            RemoteApi.TestTransport = (method, path, body) =>
            {
                paths.Add(path);
                if (path == "/request-login-otp.php")
                    return "{\"ok\":true,\"code\":\"OK\",\"data\":{\"expires_in\":600,\"resend_after\":60}}";
                if (path == "/login-otp.php")
                    return body.Contains("\"otp\":\"" + code + "\"")
                        ? "{\"ok\":true,\"code\":\"OK\",\"data\":{\"bearer_token\":\"tok-1\",\"user_id\":\"u-1\","
                          + "\"profile\":{\"first_name\":\"Ann\",\"last_name\":\"Lee\",\"email\":\"ann@example.com\"}}}"
                        : "{\"ok\":false,\"code\":\"ERR_OTP_INVALID\",\"message\":\"wrong\",\"data\":{\"attempts_left\":4}}";
                return null;
            };
            AuthState? signedIn = null;
            var svc = new CoreAuthService((st, origin) => signedIn = st);

            var sent = svc.RequestLoginOtp("ann@example.com", true, "continue");
            Assert.True(sent.Ok);
            Assert.Equal(600, sent.ExpiresIn);
            Assert.Equal(60, sent.ResendAfter);

            var wrong = svc.LoginOtp("ann@example.com", "000000", true, "pc");
            Assert.False(wrong.Ok);
            Assert.Equal("ERR_OTP_INVALID", wrong.Code);
            Assert.Equal(4, wrong.AttemptsLeft);
            Assert.Null(wrong.Session);
            Assert.Null(signedIn);

            var ok = svc.LoginOtp("ann@example.com", code, true, "pc");
            Assert.True(ok.Ok);
            Assert.Equal("u-1", ok.Session!.UserId);
            Assert.Equal("Ann", ok.Session.FirstName);
            Assert.Equal("", ok.Session.PersistWarning);
            Assert.Equal("tok-1", signedIn!.Token);
            Assert.Equal(new[] { "/request-login-otp.php", "/login-otp.php", "/login-otp.php" }, paths);

            // Stay signed in: the session is in auth.dat and a later start restores it.
            Assert.True(File.Exists(AppPaths.AuthDatFile));
            var restored = AuthClient.TryRestoreSession();
            Assert.Equal("u-1", restored?.UserId);
        }
        finally
        {
            RemoteApi.TestTransport = null;
            CoreSecrets.ResetForTest();
            try { AuthClient.SetLiveState(null); } catch { }
            for (int i = 0; i < Vars.Length; i++) Environment.SetEnvironmentVariable(Vars[i], old[i]);
            try { Directory.Delete(root, true); } catch { }
        }
    }

    /// <summary>A reversible stand-in for the OS keychain.</summary>
    sealed class FlipStore : ISecretStore
    {
        public string BackendName => "test";
        public byte[] Protect(byte[] plain) => Array.ConvertAll(plain, b => (byte)(b ^ 0x5A));
        public byte[] Unprotect(byte[] blob) => Array.ConvertAll(blob, b => (byte)(b ^ 0x5A));
    }
}

/*
 * The start of the program and its sign-in: sample start reaches the main window with its nav bar
 * and each tile's page, sample mode's switch, the navigator's sign-in gate in live mode, the
 * sign-in page's six-digit code rule, the close prompt, and, against the cloud as RemoteApi's test
 * transport plays it, the code flow through CoreAuthService and a password reveal with a code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using GalsaTra.App;
using GalsaTra.App.Areas.Auth;
using GalsaTra.App.Shell;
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

    static string PageTag(MainWindow w) => w.CurrentPage?.Tag as string ?? "";

    [AvaloniaFact]
    public void SampleStart_OpensProjects_AndEveryNavTileAndProjectTabOpensItsPage()
    {
        var boot = ShellBootstrap.CreateForApp(sampleMode: true);
        Assert.Empty(boot.Pages.Errors);
        var w = new MainWindow(boot);
        w.Show();

        Assert.True(w.Nav.IsVisible);
        Assert.Equal("Projects", boot.Hub.Get<INavigator>().CurrentArea);
        Assert.Same(NavBar.Projects, w.Nav.Selected);

        foreach (NavItem item in NavBar.AllItems)
        {
            w.Nav.Activate(item);
            var nav = boot.Hub.Get<INavigator>();
            Assert.Equal(item.Area, nav.CurrentArea);
            Assert.Same(item, w.Nav.Selected);
            Assert.NotNull(w.CurrentPage);
            Assert.DoesNotContain("error:", PageTag(w));
            Assert.DoesNotContain("placeholder:", PageTag(w));
        }

        // Each project tab opens for a sample project, keeps the Projects tile, and Back walks the stack.
        var navigator = boot.Hub.Get<INavigator>();
        foreach (ProjectTab tab in ProjectPages.Tabs)
        {
            ProjectPages.Open(navigator, tab, "www.example.com");
            Assert.Equal(tab.Area, navigator.CurrentArea);
            Assert.Equal("www.example.com", navigator.CurrentParameter);
            Assert.Same(NavBar.Projects, w.Nav.Selected);
            Assert.DoesNotContain("error:", PageTag(w));
            Assert.DoesNotContain("placeholder:", PageTag(w));
        }
        Assert.True(navigator.Back());
        Assert.Equal(ProjectPages.Tabs[^2].Label, navigator.CurrentTitle);
        w.Close();
    }

    static void Choose(MainWindow w, string text)
    {
        Button? b = null;
        Pump(() => (b = w.OverlayLayer.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(x => x.Content as string == text)) != null);
        Assert.NotNull(b);
        b!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Pump(() => !w.OverlayLayer.HasLayers);
    }

    [AvaloniaFact]
    public void ClosingTheWindow_AsksToMinimizeCloseOrStay()
    {
        MainWindow.AfterEventForTests = a => a();
        try
        {
            var boot = ShellBootstrap.CreateForApp(sampleMode: true);
            var w = new MainWindow(boot) { TrayFactory = _ => null! };
            bool exited = false;
            boot.Hub.Get<IShellLifecycle>().Exiting += () => exited = true;
            w.Show();

            w.Close();
            Choose(w, "Cancel");
            Assert.True(w.IsVisible);
            Assert.Equal(WindowState.Normal, w.WindowState);

            // Without a tray item the window only minimizes, so it can always be reached again.
            w.Close();
            Choose(w, "Minimize");
            Assert.Equal(WindowState.Minimized, w.WindowState);
            Assert.False(exited);

            w.RestoreFromTray();
            w.Close();
            Choose(w, "Close");
            Assert.True(exited);
            Assert.False(w.IsVisible);
        }
        finally { MainWindow.AfterEventForTests = null; }
    }

    [Theory]
    [InlineData(null, new string[0], false)]
    [InlineData("1", new string[0], true)]
    [InlineData("true", new string[0], false)]
    [InlineData(null, new[] { "--SAMPLE" }, true)]
    [InlineData("0", new[] { "--other" }, false)]
    public void SampleMode_IsTheArgumentOrExactlyOne(string? env, string[] args, bool sample)
        => Assert.Equal(sample, Program.IsSample(args, env));

    [AvaloniaFact]
    public void LiveMode_KeepsEveryAreaButAuthBehindSignIn()
    {
        bool signedIn = false;
        var boot = ShellBootstrap.Create(sampleMode: false);
        boot.Navigator.SignInGate = () => signedIn;
        var w = new MainWindow(boot);
        w.Show();
        var nav = boot.Hub.Get<INavigator>();

        // Locked: the window opens on the sign-in page, without the nav bar, and no tile gets past.
        Assert.Equal("Auth", nav.CurrentArea);
        Assert.Equal(SignInPage.PageTitle, nav.CurrentTitle);
        Assert.False(w.Nav.IsVisible);
        w.Nav.Activate(NavBar.Projects);
        Assert.Equal("Auth", nav.CurrentArea);
        Assert.Equal(1, boot.Navigator.Refused);

        // Signed in: Projects opens, the nav bar shows, and Back cannot return to the sign-in page.
        signedIn = true;
        nav.Open("Projects");
        Assert.Equal("Projects", nav.CurrentArea);
        Assert.True(w.Nav.IsVisible);
        Assert.False(nav.Back());

        // Signed out again: only Auth opens.
        signedIn = false;
        nav.Open("Account", "Account");
        Assert.Equal("Projects", nav.CurrentArea);
        w.Close();
    }

    // Signs in with the sample service up to the code step; returns the code it sent.
    static (AuthGateView, Window, string) OpenCodeStep()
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
        return (view, win, svc.LastCodeSent);
    }

    [AvaloniaFact]
    public void SignIn_AsksForSixDigits_BeforeCallingTheService()
    {
        var (view, win, sent) = OpenCodeStep();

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

    [AvaloniaFact]
    public void CodeBoxes_TypedDigitOverwritesTheBoxAtTheCaret()
    {
        var (view, win, sent) = OpenCodeStep();
        var boxes = view.CodeBoxes!;

        // Typed by keyboard with a slip in the third box, then corrected in place.
        string slip = sent[..2] + (sent[2] == '0' ? '1' : '0') + sent[3..5];
        boxes.FocusBox(0);
        foreach (char c in slip) win.KeyTextInput(c.ToString());
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(slip, boxes.Code);
        boxes.FocusBox(2);
        win.KeyTextInput(sent[2].ToString());
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(sent[..5], boxes.Code);
        // A selection is replaced by the typed digit, and the digits after it stay.
        boxes.Input.SelectionStart = 1; boxes.Input.SelectionEnd = 4;
        win.KeyTextInput("7");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(sent[..1] + "7" + sent[4..5], boxes.Code);
        win.Close();
    }
}

/// <summary>CoreAuthService and the vault sources over the core's clients; RemoteApi's test transport plays the cloud.</summary>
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

    [Fact]
    public void Vault_RevealsAStoredPassword_OnlyWithTheEmailedCode()
    {
        const string code = "730215";
        var codes = new Queue<string>(new[] { "111111", code });
        var prompts = new List<string>();
        try
        {
            RemoteApi.TestTransport = (method, path, body) =>
            {
                if (path != "/projects/credentials/reveal.php") return null;
                var o = MiniJson.ParseObject(body)!;
                switch (MiniJson.Str(o, "action"))
                {
                    case "info": return "{\"ok\":true,\"data\":{\"ftp_stored\":true,\"can_reveal\":true,\"ftp_length\":9}}";
                    case "request": return "{\"ok\":true,\"data\":{\"sent\":true,\"to\":\"a***@example.com\"}}";
                    case "reveal":
                        return MiniJson.Str(o, "code") == code
                            ? "{\"ok\":true,\"data\":{\"password_b64\":\"" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("s3cret-pw")) + "\"}}"
                            : "{\"ok\":false,\"code\":\"ERR_OTP_INVALID\",\"message\":\"wrong\",\"data\":{\"attempts_left\":2}}";
                    default: return null;
                }
            };
            var box = new PasswordText();
            var model = new VaultPasswordModel(box)
            {
                RunOnUi = a => a(),
                RunInBackground = a => a(),
                AskCode = prompt => { prompts.Add(prompt); return System.Threading.Tasks.Task.FromResult<string?>(codes.Dequeue()); },
            };
            model.BeginCheck(new CoreVaultSourceFactory(() => "tok-vault").For("www.example.com", "ftp", ""));
            Assert.Equal(PasswordFieldState.InVault, model.Where);
            Assert.True(model.Masked);
            Assert.Equal(9, box.Text.Length);

            // The eye asks for the emailed code; a wrong one is asked again with the attempts left.
            Assert.True(model.OnEye());
            Assert.Equal(2, prompts.Count);
            Assert.Contains("2 attempts left", prompts[1]);
            Assert.Equal("s3cret-pw", box.Text);
            Assert.False(box.Hidden);
        }
        finally { RemoteApi.TestTransport = null; }
    }

    sealed class PasswordText : IPasswordTextHost
    {
        public string Text { get; set; } = "";
        public bool Hidden { get; set; }
        public event Action? TextChangedByUser { add { } remove { } }
    }

    /// <summary>A reversible stand-in for the OS keychain.</summary>
    sealed class FlipStore : ISecretStore
    {
        public string BackendName => "test";
        public byte[] Protect(byte[] plain) => Array.ConvertAll(plain, b => (byte)(b ^ 0x5A));
        public byte[] Unprotect(byte[] blob) => Array.ConvertAll(blob, b => (byte)(b ^ 0x5A));
    }
}

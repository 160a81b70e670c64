using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using GalsaTra.App.Areas.Auth;
using GalsaTra.App.Areas.Projects;
using GalsaTra.App.Areas.Workspace;
using GalsaTra.App.Services;
using Xunit;

namespace GalsaTra.Tests;

// Project areas as the program joins them, live against the cloud stand-in with "ann@example.org"
// signed in: the role of an accepted project, notification choices, mark all as read, and the
// reveal of a stored password.
[Collection("GalsaTra environment")]
public class ProjectAreasTests
{
    static void Pump(Func<bool> until) => AccountPagesTests.Pump(until, 15000);

    /// <summary>A second account, signed in with the code the stand-in printed.</summary>
    static AuthState SignUp(Func<string> code, string email, string first)
    {
        Assert.True(AuthClient.Register(new AuthClient.RegisterArgs { FirstName = first, LastName = "Test", Phone = "", Email = email, Gender = "" }).Ok);
        Assert.True(AuthClient.VerifyRegistrationOtp(email, code(), false, "test-pc", out var st).Ok);
        return st;
    }

    [Fact]
    public void AcceptedInvitation_OffersLeave_WithoutARestart() => AccountPagesTests.SignedIn((cloud, code, _) =>
    {
        // Bo owns the site and invites Ann as a manager; Ann accepts through the projects
        // service, which makes the project on this PC.
        const string site = "shared.example.org";
        var bo = SignUp(code, "bo@example.org", "Bo");
        string pid = AuthClient.ProjectsAdd(bo.Token, site, "", site, "127.0.0.1", "FTP", "/", "ws-1").DataString("project_id");
        var sent = AuthClient.InviteSend(bo.Token, "ann@example.org", site, pid, "FTP", "None", "127.0.0.1", 21, "web", "/", "MAINTAINER");
        Assert.True(sent.Ok, sent.Describe());
        var svc = new CoreProjectsService();
        var accepted = Task.Run(() => svc.AcceptInviteAsync(sent.DataString("invite_id"), site)).GetAwaiter().GetResult();
        Assert.True(accepted.Ok, accepted.Message);
        Task.Run(() => svc.LastPropagation!).GetAwaiter().GetResult();
        Assert.Equal(ProjectExit.Leave, CoreProjectRoles.ExitOn(site, false));
    });

    [Fact]
    public void NotificationChoice_IsSavedOnTheServer_AndReadBackByItsCategory() => AccountPagesTests.SignedIn((cloud, _, _) =>
    {
        Assert.True(AuthClient.ProjectsAdd(GalsaTra.App.CoreBoot.Session!.Token, "alpha.example.org", "", "Alpha", "127.0.0.1", "FTP", "/", "ws-1").Ok);
        var svc = new CoreWorkspaceService(new ServiceHub(false));
        var saved = svc.SetNotifyAsync("alpha.example.org", "chats", false).GetAwaiter().GetResult();
        Assert.True(saved.Ok, saved.Message);
        var project = cloud.Store.Projects.Select(kv => kv.Value!.AsObject()).Single(p => (string?)p["site_name"] == "alpha.example.org");
        Assert.False(project["settings"]!["values"]!["notify_chats"]!["value"]!.GetValue<bool>());
        Assert.False(svc.GetSettingsAsync("alpha.example.org").GetAwaiter().GetResult().NotifyOn("chats"));
    });

    [AvaloniaFact]
    public void MarkAllRead_FromTheHeaderMenu_ClearsTheTabBadges() => AccountPagesTests.SignedIn((cloud, code, _) =>
    {
        string ann = GalsaTra.App.CoreBoot.Session!.Token;
        string pid = AuthClient.ProjectsAdd(ann, "team.example.org", "", "Team", "127.0.0.1", "FTP", "/", "ws-1").DataString("project_id");
        var bo = SignUp(code, "bo@example.org", "Bo");
        var sent = AuthClient.InviteSend(ann, "bo@example.org", "team.example.org", pid, "FTP", "None", "127.0.0.1", 21, "web", "/", "MAINTAINER");
        Assert.True(AuthClient.InviteAcceptApi(bo.Token, sent.DataString("invite_id")).Ok);
        Assert.True(RemoteApi.PostJson("/coord/syndication/chat.php",
            "{\"site_name\":\"team.example.org\",\"action\":\"open\",\"subject\":\"Hello\",\"body\":\"Bo here\"}", bo.Token, 8000).Ok);

        var hub = new ServiceHub(false);
        hub.Register<IWorkspaceService>(new CoreWorkspaceService(hub));
        var header = new ProjectHeaderView(hub, null, "team.example.org", "Overview");
        Pump(() => header.Ready.IsCompleted);
        Assert.Equal("1", header.Strip.BadgeOf("Chats"));

        var mark = header.MarkAllRead();
        Pump(() => mark.IsCompleted);
        Assert.Equal("", header.Strip.BadgeOf("Chats"));
    });

    [AvaloniaFact]
    public void StoredHostingPassword_TheEyeAsksForTheCode_AgainAfterAWrongOne_ThenShowsIt() => AccountPagesTests.SignedIn((cloud, code, _) =>
    {
        string ann = GalsaTra.App.CoreBoot.Session!.Token;
        string pid = AuthClient.ProjectsAdd(ann, "vaulted.example.org", "", "Vaulted", "127.0.0.1", "FTP", "/", "ws-1").DataString("project_id");
        Assert.True(CredentialVaultClient.Store(ann, pid, "127.0.0.1", "web", 21, "/", "s3cret-Pass").Ok);
        // The projects list takes the cloud's project onto this PC.
        Task.Run(() => new CoreProjectsService().LoadAsync()).GetAwaiter().GetResult();
        var hub = new ServiceHub(false);
        var view = new ConnectionsView(new CoreWorkspaceService(hub), "vaulted.example.org") { Vaults = new CoreVaultSourceFactory() };
        var win = new Window { Content = view, Width = 1000, Height = 800 };
        win.Show();
        Pump(() => view.Ready.IsCompleted);
        CredentialVaultClient.RevealWindow.Clear();
        view.OpenEdit();
        Pump(() => view.PasswordVault.Model.Masked);
        Assert.True(view.PasswordVault.Model.Masked, view.PasswordVault.Model.Where + " " + view.PasswordBox.PlaceholderText + " err=" + view.PasswordVault.Model.CheckError);

        int asked = 0;
        view.PasswordVault.Model.AskCode = _ => Task.FromResult<string?>(++asked == 1 ? (code() == "000000" ? "111111" : "000000") : code());
        view.PasswordVault.EyeButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Pump(() => view.PasswordVault.Model.Revealed);

        Assert.Equal(2, asked);
        Assert.Equal("s3cret-Pass", view.PasswordBox.Text);
        CredentialVaultClient.RevealWindow.Clear();
        win.Close();
    });
}

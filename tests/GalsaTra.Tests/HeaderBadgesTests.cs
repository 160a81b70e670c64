using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using GalsaTra.App.Areas.Workspace;
using GalsaTra.App.Services;
using GalsaTra.App.Services.Observation;
using Xunit;

namespace GalsaTra.Tests;

// The project header's tab badges, live against the cloud stand-in with "ann@example.org" signed in.
[Collection("GalsaTra environment")]
public class HeaderBadgesTests
{
    [AvaloniaFact]
    public void AChatFromAnotherMember_ShowsTheChatsBadge_WhileTheOverviewStaysOpen() => AccountPagesTests.SignedIn((cloud, code, _) =>
    {
        string ann = GalsaTra.App.CoreBoot.Session!.Token;
        string pid = AuthClient.ProjectsAdd(ann, "team.example.org", "", "Team", "127.0.0.1", "FTP", "/", "ws-1").DataString("project_id");
        Assert.True(AuthClient.Register(new AuthClient.RegisterArgs { FirstName = "Bo", LastName = "Test", Phone = "", Email = "bo@example.org", Gender = "" }).Ok);
        Assert.True(AuthClient.VerifyRegistrationOtp("bo@example.org", code(), false, "test-pc", out var bo).Ok);
        var sent = AuthClient.InviteSend(ann, "bo@example.org", "team.example.org", pid, "FTP", "None", "127.0.0.1", 21, "web", "/", "MAINTAINER");
        Assert.True(AuthClient.InviteAcceptApi(bo.Token, sent.DataString("invite_id")).Ok);

        var hub = new ServiceHub(false);
        hub.Register<IWorkspaceService>(new CoreWorkspaceService(hub));
        var header = new ProjectHeaderView(hub, null, "team.example.org", "Overview");
        var win = new Window { Content = header, Width = 1000, Height = 300 };
        win.Show();
        AccountPagesTests.Pump(() => header.Ready.IsCompleted);
        Assert.Equal("", header.Strip.BadgeOf("Chats"));

        Assert.True(RemoteApi.PostJson("/coord/syndication/chat.php",
            "{\"site_name\":\"team.example.org\",\"action\":\"open\",\"subject\":\"Hello\",\"body\":\"Bo here\"}", bo.Token, 8000).Ok);
        // The activity poller's round reads the overview while the header stays on screen.
        CoreRowsBridge.ResetRoundStateForTests();
        using var poller = new CoordActivityPoller(new ObservationOptions { Background = a => a() });
        poller.Start();
        AccountPagesTests.Pump(() => header.Strip.BadgeOf("Chats") == "1", 15000);
        Assert.Equal("1", header.Strip.BadgeOf("Chats"));
        win.Close();
    });
}

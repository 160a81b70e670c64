using System;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using GalsaTra.App.Areas.Workspace;
using GalsaTra.App.Services;
using Xunit;

namespace GalsaTra.Tests;

// The project's Settings tab as the program joins it, live against the cloud stand-in with
// "ann@example.org" signed in.
[Collection("GalsaTra environment")]
public class ProjectSettingsTests
{
    [AvaloniaFact]
    public void SettingsTab_OpenedOnce_ShowsTheSavedNotificationChoices() => AccountPagesTests.SignedIn((cloud, _, _) =>
    {
        // The choice was saved from another PC, so this one has nothing cached when the tab opens.
        string ann = GalsaTra.App.CoreBoot.Session!.Token;
        Assert.True(AuthClient.ProjectsAdd(ann, "prefs.example.org", "", "Prefs", "127.0.0.1", "FTP", "/", "ws-1").Ok);
        Assert.True(RemoteApi.PostJson("/coord/settings.php",
            "{\"action\":\"set\",\"site_name\":\"prefs.example.org\",\"changes\":{\"notify_chats\":false},\"expected_revision\":0}", ann, 8000).Ok);

        var view = new SettingsView(new CoreWorkspaceService(new ServiceHub(false)), "prefs.example.org");
        var win = new Window { Content = view, Width = 1000, Height = 800 };
        win.Show();
        var end = DateTime.UtcNow.AddSeconds(15);
        while (!view.Ready.IsCompleted && DateTime.UtcNow < end) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); System.Threading.Thread.Sleep(10); }
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.True(view.NotifyBoxes["chats"].IsEnabled);
        Assert.False(view.NotifyBoxes["chats"].IsChecked);
        win.Close();
    });
}

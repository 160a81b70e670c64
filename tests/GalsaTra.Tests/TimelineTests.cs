// Tests of the Activity (Timeline), agent-task audit (Dispatch) and Chats (Syndication) parts,
// through the services PageRegistry binds in sample mode.
using System.Linq;
using GalsaTra.App.Areas.Syndication;
using GalsaTra.App.Areas.Timeline;
using Xunit;

namespace GalsaTra.Tests;

public class TimelineTests
{
    private const string Site = SampleActivityService.SampleProject;

    // The Activity page's model over the sample service, opened on the sample project.
    private static (ActivityModel m, SampleActivityService svc) Opened()
    {
        var svc = new SampleActivityService(SampleActivityScenario.Full);
        var m = new ActivityModels(svc).Model;
        m.Open(Site);
        return (m, svc);
    }

    [Fact]
    public void Feed_Search_ShowsOnlyTheMatchingEntries()
    {
        var (m, _) = Opened();
        Assert.True(m.Shown.Count > 1);
        m.SetSearch("php staging");
        Assert.NotEmpty(m.Shown);
        Assert.All(m.Shown, it => Assert.Contains("PHP", it.Title + " " + it.Detail, System.StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void Feed_FiltersByAgentTypeAndPeriod_NarrowTheList()
    {
        var (m, _) = Opened();
        int all = m.Shown.Count;
        var sam = ActivityFeed.ActorChoices(m.Shown).First(c => c.Label.Contains("Sam"));
        m.SetActor(sam);
        Assert.InRange(m.Shown.Count, 1, all - 1);
        Assert.All(m.Shown, it => Assert.Equal("p_sam", it.PersonRef));

        var (t, _) = Opened();
        t.SetType("deployments");
        Assert.InRange(t.Shown.Count, 1, all - 1);
        Assert.All(t.Shown, it => Assert.Equal("deployments", it.Type));

        var (p, _) = Opened();
        p.SetPeriod(1); // today, from local midnight in the service's zone
        var midnight = ActivityFeed.PeriodStart(1, p.UtcNow, p.Zone);
        Assert.InRange(p.Shown.Count, 1, all - 1);
        Assert.All(p.Shown, it => Assert.True(it.TsUtc >= midnight));
    }

    [Fact]
    public void Feed_OlderPages_AddOlderEntries()
    {
        var (m, _) = Opened();
        int first = m.ItemCount;
        Assert.True(m.HasMore);
        m.LoadOlder();
        Assert.True(m.ItemCount > first);
    }

    [Fact]
    public void Feed_LiveRefresh_ShowsAnEntryAddedAfterOpening()
    {
        var (m, svc) = Opened();
        svc.Extra.Add("{\"id\":\"ev:9999\",\"ts\":\"" + ActivityFeed.Iso(svc.UtcNow.AddMinutes(-1))
            + "\",\"type\":\"code\",\"title\":\"Hotfix for the cart total\",\"actor\":\"Alex Rivera\",\"meaningful\":true}");
        m.LiveRefresh(true);
        Assert.Contains(m.Shown, it => it.Id == "ev:9999");
    }

    [Fact]
    public void Drawer_EntryShowsItsChangedFiles_AndThePerformancePanelReadsTheSessionsUnits()
    {
        var (m, _) = Opened();
        var php = m.Shown.First(it => it.Title.Contains("PHP"));
        m.OpenEntry(php.Id);
        Assert.Equal(php.Id, m.DrawerItem?.Id);
        Assert.Contains("composer.json", m.DrawerItem!.Files);

        var store = new PerformanceStore(new SampleWorkUnitsService());
        var answer = store.Get(Site, php.SessionId).Result;
        var perf = PerformanceModel.From(answer, osSupported: true, measuringOn: true);
        Assert.Equal("data", perf.State);
        Assert.Equal(2, perf.UnitsTotal);
    }

    // The 15-bit format words of ISO/IEC 18004 (table C.1) for mask 0 and mask 5: the level's two
    // bits come from the enum's value, so a level order other than M, L, H, Q writes another
    // level's word and a reader decodes the wrong error correction.
    [Theory]
    [InlineData("L", 0, 0x77C4)]
    [InlineData("M", 0, 0x5412)]
    [InlineData("Q", 0, 0x355F)]
    [InlineData("H", 0, 0x1689)]
    [InlineData("M", 5, 0x40CE)]
    public void QrFormatBitsFollowTheStandardForEveryLevel(string level, int mask, int word)
    {
        Assert.Equal(word, ActQrCode.FormatBits(System.Enum.Parse<GalsaTra.App.Areas.Timeline.ActQrEcc>(level), mask));
        Assert.Equal(word, GalsaTra.App.Areas.Syndication.QrCode.FormatBits(System.Enum.Parse<GalsaTra.App.Areas.Syndication.QrEcc>(level), mask));
    }
}

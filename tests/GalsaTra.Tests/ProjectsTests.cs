using System.Collections.Generic;
using GalsaTra.App.Areas.Projects;
using Xunit;

namespace GalsaTra.Tests;

// Projects, New project and the project workspace, through the services and rules the pages use.
public class ProjectsTests
{
    private static SiteCheck GoodSite() => new SiteCheck { State = SiteCheck.Kind.Ok, Value = "www.example.com", CanContinue = true };

    // The New project form's own check, called as NewProjectView.MissingNow calls it.
    private static List<string> Missing(string host, string user = "me", string pass = "pw", string root = "")
        => ProjectsRules.MissingFor(GoodSite(), siteApplies: true, "www.example.com", hosting: true,
            editMode: false, host, user, pass, root);

    [Fact]
    public void NewProject_EmptyOrUnknownHost_IsRefusedByTheFormsOwnCheck()
    {
        Assert.Equal("Still needed: FTP server.", ProjectsRules.MissingText(Missing("")));
        Assert.Equal(new List<string> { "a valid FTP server (e.g. ftp.example.com)" }, Missing("localhost-only"));
        Assert.Equal("Still needed: user and password.", ProjectsRules.MissingText(Missing("ftp.example.com", "", "")));
        Assert.Empty(Missing("ftp.example.com"));
    }

    [Fact]
    public void ProjectSearch_EveryTermMustAppear()
    {
        Assert.True(ProjectsRules.ProjectMatches("shop blog", "My Blog Shop"));
        Assert.False(ProjectsRules.ProjectMatches("shop blog", "My Shop"));
        Assert.True(ProjectsRules.ProjectMatches("  ", "anything"));
    }
}

/*
 * The app-wide live signals: LiveWiring turns the core's live feed (Core/LiveFeed.cs) into these
 * events, and the open pages listen to refresh themselves. SectionChanged carries one changed
 * section of one site, UnreadChanged names a site whose unread counts moved, RowBadgesChanged says
 * the project list's row badges changed. Each Raise call hands the value to every listener; a
 * listener that throws does not stop the others.
 */
using System;

namespace GalsaTra.App.Services.Live;

/// <summary>One change of one section of a site, as the live feed reported it.</summary>
public sealed class LiveChange
{
    public string Site = "";
    /// <summary>One of the LiveSections names.</summary>
    public string Section = "";
    public string Revision = "";
    /// <summary>False for revision traffic with no change the user can see.</summary>
    public bool Meaningful = true;
}

public static class LiveSignals
{
    public static event Action<LiveChange>? SectionChanged;
    public static event Action<string>? UnreadChanged;
    public static event Action? RowBadgesChanged;

    public static void RaiseSection(LiveChange change)
    {
        var h = SectionChanged;
        if (h == null || change == null) return;
        foreach (Action<LiveChange> d in h.GetInvocationList()) { try { d(change); } catch { } }
    }

    public static void RaiseUnread(string site)
    {
        var h = UnreadChanged;
        if (h == null) return;
        foreach (Action<string> d in h.GetInvocationList()) { try { d(site ?? ""); } catch { } }
    }

    public static void RaiseRowBadges()
    {
        var h = RowBadgesChanged;
        if (h == null) return;
        foreach (Action d in h.GetInvocationList()) { try { d(); } catch { } }
    }
}

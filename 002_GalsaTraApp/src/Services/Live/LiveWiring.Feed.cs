/*
 * The half of LiveWiring that needs only the core's live feed: Connect points a feed at its host
 * state, its sign-in proof and the UI thread and forwards its changes; Forward turns one change
 * into the app's LiveSignals (the section, and for the unread section also the site's unread
 * counts and the project list's row badges).
 */
using System;

namespace GalsaTra.App.Services.Live
{
    public static partial class LiveWiring
    {
        /// <summary>Points the feed at the host, the proof and the UI thread, and forwards its changes
        /// to LiveSignals. Returns the action that removes the forwarding.</summary>
        internal static Action Connect(LiveFeed feed, Func<LiveFeed.HostState> host, Func<string> bearer, Action<Action> marshal)
        {
            if (feed == null) throw new ArgumentNullException(nameof(feed));
            feed.Host = host;
            feed.Bearer = bearer;
            feed.Marshal = marshal;
            Action<LiveFeed.Change> onChange = Forward;
            feed.Changed += onChange;
            return () => { feed.Changed -= onChange; };
        }

        /// <summary>One feed change to the app's signals: the section always, and for the unread
        /// section the site's unread counts and the row badges as well.</summary>
        internal static void Forward(LiveFeed.Change c)
        {
            if (c == null) return;
            LiveSignals.RaiseSection(new LiveChange
            {
                Site = c.Site ?? "",
                Section = c.Section ?? "",
                Revision = c.Revision ?? "",
                Meaningful = c.Meaningful,
            });
            if (string.Equals(c.Section, LiveSections.Unread, StringComparison.Ordinal))
            {
                LiveSignals.RaiseUnread(c.Site ?? "");
                LiveSignals.RaiseRowBadges();
            }
        }
    }
}

/*
 * Shares app-lifetime state between the background service and pages: change events for the
 * registry and the invite feed, a per-user invite list with a version counter, a
 * hydration-ownership flag, and the current configuration owner. The service starts, publishes and
 * ends the feed and registers itself as hydration and configuration owner. Pages read the feed
 * together with its version, check HydrationByService before fetching, and save through
 * SaveConfig. All mutable state sits behind one lock, and every handler or owner call that can
 * throw is wrapped so its failure never reaches the caller.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra.App.Services.Background
{
    /// <summary>
    /// App-lifetime signals consumed by whatever page is currently in use,
    /// instead of each page keeping its own timer for the same purpose.
    ///
    /// Ownership: <see cref="ShellBackgroundService"/> produces these. Pages
    /// subscribe while they are in the tree and unsubscribe when unloaded;
    /// there can be several simultaneous readers.
    /// </summary>
    public static class ShellBackgroundSignals
    {
        /// <summary>
        /// Raised (on whichever thread notifies) when a background poll
        /// observed a different registry version than the one the visible
        /// page last reconciled against.
        /// </summary>
        public static event Action RegistryChanged;

        /// <summary>
        /// Raised (on whichever thread notifies) when the shared invite feed
        /// changed. Listeners re-read <see cref="InvitesFor"/>.
        /// </summary>
        public static event Action InvitesChanged;

        internal static void RaiseRegistryChanged() { Raise(RegistryChanged); }
        internal static void RaiseInvitesChanged() { Raise(InvitesChanged); }
        /// <summary>
        /// Walks the invocation list of the delegate captured when Raise was called, so a handler
        /// that subscribes or unsubscribes does not change who is called in this round.
        /// </summary>
        private static void Raise(Action h)
        {
            if (h == null) return;
            foreach (Action a in h.GetInvocationList())
            {
                // ONE failing subscriber must not silence every other
                // handler behind it.
                try { a(); }
                catch { }
            }
        }

        // --- invite feed -----------------------------------------------------
        private static readonly object _lk = new object();
        /// <summary>
        /// _provider is set as soon as a feed begins; _user is set only once a list is published
        /// for that same user. InvitesFor matches on _user, so a feed that has begun but has
        /// nothing published reads as null.
        /// </summary>
        private static string _provider = "";
        private static string _user = "";
        private static List<ShellInvite> _invites;
        /// <summary>
        /// Rises on every begin, publish and end and is never reset, so a reader comparing versions
        /// sees any change.
        /// </summary>
        private static int _version;

        /// <summary>The user whose feed is being fetched or held, else "" —
        /// tells a consumer whether the singleton is even theirs to read.</summary>
        public static string InvitesProvider { get { lock (_lk) return _provider; } }

        /// <summary>
        /// The shared feed for EXACTLY <paramref name="userId"/>, or null when
        /// it has not been published for that user yet. Distinguishes "nothing
        /// pending" (an empty list) from "not yet known" (null). The version
        /// is returned under the same lock so a reader can tell when to re-read.
        /// </summary>
        public static IReadOnlyList<ShellInvite> InvitesFor(string userId, out int version)
        {
            lock (_lk)
            {
                // The version is handed out even when null is returned, so a caller waiting for
                // the first publish has something to compare later. Example: BeginInvites("a")
                // moves version 4 to 5, and InvitesFor("a") returns null with 5;
                // PublishInvites("a", list) moves it to 6, and the same call then returns a copy
                // with 6.
                version = _version;
                if (_invites == null || string.IsNullOrEmpty(userId)
                    || !string.Equals(_user, userId, StringComparison.Ordinal)) return null;
                // A copy is returned so a reader can keep it while the feed is replaced.
                return new List<ShellInvite>(_invites);
            }
        }

        /// <summary>Starts a feed for <paramref name="userId"/>: drops whatever
        /// was held and bumps the version. Only a publish for this same user is
        /// accepted afterwards.</summary>
        internal static void BeginInvites(string userId)
        {
            lock (_lk)
            {
                _provider = userId ?? "";
                _user = "";
                _invites = null;
                _version++;
            }
        }

        /// <summary>Publishes a fetched list for <paramref name="userId"/>;
        /// ignored when the feed has since moved to another user or ended.</summary>
        internal static void PublishInvites(string userId, List<ShellInvite> list)
        {
            lock (_lk)
            {
                // Compares against the provider set by BeginInvites, so a late fetch for an
                // earlier user is dropped. After BeginInvites("b"), a call to PublishInvites("a",
                // ...) changes nothing. A null userId counts as empty.
                if (!string.Equals(_provider, userId ?? "", StringComparison.Ordinal)) return;
                _user = userId ?? "";
                // A null list publishes as empty, meaning nothing is pending rather than unknown.
                // The list is copied, so later edits by the caller do not reach readers.
                _invites = new List<ShellInvite>(list ?? new List<ShellInvite>());
                _version++;
            }
        }

        /// <summary>Clears the feed and bumps the version so any reader holding
        /// the old version knows to re-read.</summary>
        internal static void EndInvites()
        {
            lock (_lk)
            {
                _provider = "";
                _user = "";
                _invites = null;
                _version++;
            }
        }

        // --- single hydration owner -------------------------------------------
        // While the service owns hydration (or is expected to, before it has
        // been constructed), visible pages yield instead of fetching themselves.
        private static int _hydrationOwners;
        /// <summary>
        /// Covers the gap between ExpectHydrationOwner and the service starting;
        /// BeginHydrationOwner replaces it with a counted owner.
        /// </summary>
        private static bool _hydrationExpected;
        public static bool HydrationByService
        {
            get { lock (_lk) return _hydrationOwners > 0 || _hydrationExpected; }
        }

        /// <summary>Called before the service is constructed: from this point
        /// visible pages yield hydration instead of racing the build.</summary>
        public static void ExpectHydrationOwner() { lock (_lk) _hydrationExpected = true; }

        internal static void BeginHydrationOwner()
        {
            lock (_lk) { _hydrationOwners++; _hydrationExpected = false; }
        }
        internal static void EndHydrationOwner()
        {
            // Floors at zero, so an unmatched End cannot cancel out a later Begin.
            lock (_lk) { if (_hydrationOwners > 0) _hydrationOwners--; }
        }

        // --- single config writer ---------------------------------------------
        // Pages mutate <see cref="CoreBoot.Config"/> under
        // <see cref="CoreBoot.ConfigLock"/> and save through
        // <see cref="SaveConfig"/>; the service that owns the configuration
        // forwards the save to the server.
        private static ShellBackgroundService _configOwner;
        internal static void BeginConfigOwner(ShellBackgroundService s) { lock (_lk) _configOwner = s; }
        /// <summary>
        /// Clears only when the ending service is the current owner, so a service that stops after
        /// a newer one registered leaves the newer one in place.
        /// </summary>
        internal static void EndConfigOwner(ShellBackgroundService s) { lock (_lk) { if (ReferenceEquals(_configOwner, s)) _configOwner = null; } }
        private static ShellBackgroundService ConfigOwner { get { lock (_lk) return _configOwner; } }

        /// <summary>Mutation seam for pages. Callers mutate
        /// <see cref="CoreBoot.Config"/> under <see cref="CoreBoot.ConfigLock"/>, then
        /// call this. The configuration is always saved locally; while a service
        /// owner is active the save is also handed to it for the server.</summary>
        public static bool SaveConfig(string reason)
        {
            bool local = CoreBoot.SaveConfigLocal();
            // The owner is read under _lk but called outside it, so _lk is not held during the
            // server save.
            var owner = ConfigOwner;
            // A failed server save is swallowed; the return value reports only the local save.
            if (owner != null) { try { owner.SaveConfigToServer(reason ?? ""); } catch { } }
            return local;
        }

        /// <summary>Forwards a registry version a page observed to the service
        /// that owns the configuration. No-op with no owner or a non-positive
        /// version.</summary>
        public static void NoteRegistryVersion(string userId, int version)
        {
            var owner = ConfigOwner;
            if (owner == null || version <= 0) return;
            try { owner.NoteRegistryVersion(userId, version); } catch { }
        }

        /// <summary>The registry version last seen by the configuration owner,
        /// or <c>false</c> when no active owner exists to read it from.</summary>
        public static bool TryLastSeenRegistryVersion(out int version)
        {
            version = 0;
            var owner = ConfigOwner;
            // Requires the owner to be active, not merely registered; version stays 0 when false
            // is returned.
            if (owner == null || !owner.IsActive) return false;
            version = owner.LastSeenRegistryVersion;
            return true;
        }
    }
}

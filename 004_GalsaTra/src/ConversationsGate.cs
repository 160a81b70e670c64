/*
 * Keeps a case-insensitive map from trimmed project key to a solo verdict, guarded by one lock.
 * Hidden, Shown and Known read the map, and NoteMembers, NoteServer and Set write it. Set raises
 * Changed only for a real change. It does so outside the lock, and through Marshal when one is
 * installed.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// Remembers, per project, whether the user is its only member. The verdict is learnt from
    /// member-list reads and from the server's solo_project flag; listeners hear of each change.
    /// </summary>
    internal static class ConversationsGate
    {
        private static readonly Dictionary<string, bool> _solo = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lk = new object();
        internal static event Action<string> Changed;
        /// <summary>
        /// Counts changes, and it is incremented even when no listener is attached.
        /// </summary>
        internal static int Changes;
        /// <summary>Runs the change notification (e.g. on the UI thread); when null it runs inline.</summary>
        internal static Action<Action> Marshal;

        internal static bool Hidden(string site)
        {
            bool h;
            // A project is hidden only when a true verdict is stored. An unknown project is shown.
            lock (_lk) return !string.IsNullOrEmpty(site) && _solo.TryGetValue((site ?? "").Trim(), out h) && h;
        }
        internal static bool Shown(string site) { return !Hidden(site); }

        /// <summary>Tri-state: null until a verdict has been learned.</summary>
        internal static bool? Known(string site)
        {
            // A null or empty site always reads as unknown.
            lock (_lk) { bool h; return string.IsNullOrEmpty(site) || !_solo.TryGetValue((site ?? "").Trim(), out h) ? null : h; }
        }
        internal static void Clear() { lock (_lk) _solo.Clear(); }

        /// <summary>True exactly when the member list reads as "Only you have access" — ProjectOverviewPanel.AccessLine.</summary>
        internal static bool SoloOf(List<MembersClient.Member> members)
        {
            // The verdict rests on an exact text match with AccessLine's output, so any change to
            // that wording changes this result.
            return members != null && ProjectOverviewPanel.AccessLine(members) == "Only you have access";
        }
        /// <summary>A successful member-list read decides it; a forbidden read clears it; a failed read leaves what was learnt before in force.</summary>
        internal static void NoteMembers(string site, MembersClient.Result r)
        {
            if (r == null) return;
            if (r.Ok) Set(site, SoloOf(r.Members));
            else if (r.Forbidden) Set(site, false);
        }
        internal static void NoteServer(string site, bool? solo)
        {
            if (solo.HasValue) Set(site, solo.Value);
        }

        internal static void Set(string site, bool solo)
        {
            string s = (site ?? "").Trim();
            if (s.Length == 0) return;
            bool changed;
            // A first verdict counts as a change only when it is true. Storing false for an
            // unknown project raises no event, because Hidden already treats an unknown project as
            // shown.
            lock (_lk) { bool h; changed = !_solo.TryGetValue(s, out h) ? solo : h != solo; _solo[s] = solo; }
            if (!changed) return;
            Changes++;
            Action<string> h2 = Changed;
            if (h2 == null) return;
            // Exceptions from the listener or the marshaller are swallowed, so a failing handler
            // cannot break the caller of Set.
            Action fire = delegate { try { h2(s); } catch { } };
            Action<Action> marshal = Marshal;
            if (marshal != null) { try { marshal(fire); } catch { } } else fire();
        }

        /// <summary>The "solo_project" flag off a response — null when the server does not carry it.</summary>
        internal static bool? Flag(Dictionary<string, object> d)
        {
            object v;
            // Only a genuine boolean counts. A string or number under solo_project gives null.
            return d != null && d.TryGetValue("solo_project", out v) && v is bool ? (bool)v : null;
        }
    }
}

/*
 * The seam's smaller parts. Unread reads the per-section unread and badge counts the overview
 * answer carries (ProjectOverviewStore), refreshes them from /coord/overview.php, and keeps the
 * items this user has opened since, so a plan or rule item reads as read at once. Roles reads the
 * cached project roles and the member-list refusals, NewProject the wording and reconciling rules
 * of ServerProjectOutcomes, Account the account rules of AuthClient, the agent bridge and
 * ContentLanguage, Vault the reveal window's ticket, ConfigSync the sites a config save sends, and
 * AuthClient the one account call the app names through the seam.
 */
using System;
using System.Collections.Generic;
using GalsaTra;

namespace CoreSeamBridge
{
    internal static class Unread
    {
        internal static Func<string> Bearer;
        internal static Func<string> User;

        private static readonly object _lk = new object();
        // "user|project|section" -> ids opened since the counts were last read from the server.
        private static readonly Dictionary<string, HashSet<string>> _read = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> _open = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static string Now(Func<string> f) { try { return (f != null ? f() : null) ?? ""; } catch { return ""; } }
        private static string Key(string project, string section) { return Now(User) + "|" + (project ?? "") + "|" + (section ?? ""); }
        private static ProjectOverviewStore.Info InfoOf(string project) { return ProjectOverviewStore.Get(project ?? "", DateTime.UtcNow); }

        // The unread count of one section; -1 when the server has not said.
        internal static int Count(string project, string section)
        {
            ProjectOverviewStore.Info i = InfoOf(project);
            int n;
            return i != null && i.Sections != null && i.Sections.TryGetValue(section ?? "", out n) ? n : -1;
        }

        internal static bool CappedOf(string project, string section) { ProjectOverviewStore.Info i = InfoOf(project); return i != null && i.SectionsCapped && Count(project, section) >= 0; }

        // The badge of one tab; -1 when unknown. capped tells whether the server capped the badges.
        internal static int TabBadgeCount(string project, string section, ref bool capped)
        {
            ProjectOverviewStore.Info i = InfoOf(project);
            int n;
            if (i == null || i.Badges == null || !i.Badges.TryGetValue(section ?? "", out n)) return -1;
            capped = i.BadgesCapped;
            return n;
        }

        internal static bool ConversationsHidden(string project) { return ConversationsGate.Hidden(project ?? ""); }

        // The unread badge of a project row ("" when nothing is unread).
        internal static string ProjectBadge(string site)
        {
            if (string.IsNullOrEmpty(site)) return "";
            bool capped;
            return UnreadStore.BadgeText(UnreadTotals.OfProject(site, out capped), capped);
        }

        // Reads the overview again when the cached counts of this project are stale, or always
        // when forced; the answer replaces the cached counts of every project it lists.
        internal static void RefreshNow(string site, bool force)
        {
            string bearer = Now(Bearer);
            if (bearer.Length == 0) return;
            if (!force && InfoOf(site) != null) return;
            ApiResponse resp = RemoteApi.PostJson(ProjectOverviewStore.Endpoint, "{}", bearer, 20000);
            if (resp == null || !resp.Ok) return;
            Dictionary<string, ProjectOverviewStore.Info> parsed = ProjectOverviewStore.Parse(resp.RawBody ?? "", DateTime.UtcNow);
            if (parsed == null) return;
            foreach (var kv in parsed)
            {
                ProjectOverviewStore.Set(kv.Key, kv.Value);
                ConversationsGate.NoteServer(kv.Key, kv.Value.Solo);
                UnreadStore.RefreshLive(kv.Key);
                // Fresh counts from the server: what was opened before them is already counted.
                string prefix = Key(kv.Key, "");
                lock (_lk) foreach (string k in new List<string>(_read.Keys)) if (k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) _read.Remove(k);
            }
        }

        // The tab this user has open in a project: a change is told to the server as a visit of
        // that section (presence), off the calling thread; the same tab again sends nothing.
        internal static void SetOpenSection(string project, string section)
        {
            string bearer = Now(Bearer);
            string k = Now(User) + "|" + (project ?? "");
            lock (_lk)
            {
                string was;
                if (_open.TryGetValue(k, out was) && was == (section ?? "")) return;
                _open[k] = section ?? "";
            }
            if (bearer.Length == 0 || string.IsNullOrEmpty(project)) return;
            string body = "{\"site_name\":" + MiniJson.Q(project) + ",\"section\":" + MiniJson.Q(section ?? "") + "}";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try { RemoteApi.PostJson(ProjectOverviewStore.VisitEndpoint, body, bearer, 15000); } catch { }
            });
        }

        // Zeroes the counts and badges of the given sections here at once, and tells the server
        // the sections were visited (off the calling thread) so its next counts start from now.
        internal static void MarkAllRead(string project, string[] sections)
        {
            sections = sections ?? new string[0];
            ProjectOverviewStore.Info i = InfoOf(project);
            lock (_lk)
                foreach (string s in sections)
                {
                    if (i != null && i.Sections != null && i.Sections.ContainsKey(s)) i.Sections[s] = 0;
                    if (i != null && i.Badges != null && i.Badges.ContainsKey(s)) i.Badges[s] = 0;
                }
            // The row badge follows the zeroed sections.
            UnreadStore.RefreshLive(project);
            string bearer = Now(Bearer);
            if (bearer.Length == 0 || string.IsNullOrEmpty(project) || sections.Length == 0) return;
            var list = new List<string>();
            foreach (string s in sections) list.Add(MiniJson.Q(s ?? ""));
            string body = "{\"site_name\":" + MiniJson.Q(project) + ",\"sections\":[" + string.Join(",", list) + "]}";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try { RemoteApi.PostJson(ProjectOverviewStore.VisitEndpoint, body, bearer, 15000); } catch { }
            });
        }

        // An item is unread while its section has unread items and this user has not opened it.
        internal static bool IsUnread(string project, string section, string id)
        {
            if (string.IsNullOrEmpty(id) || Count(project, section) <= 0) return false;
            lock (_lk) { HashSet<string> r; return !(_read.TryGetValue(Key(project, section), out r) && r.Contains(id)); }
        }

        // Records the item as opened; true when it was unread, and the section count drops by one.
        internal static bool MarkRead(string project, string section, string id)
        {
            if (!IsUnread(project, section, id)) return false;
            ProjectOverviewStore.Info i = InfoOf(project);
            lock (_lk)
            {
                string k = Key(project, section);
                HashSet<string> r;
                if (!_read.TryGetValue(k, out r)) _read[k] = r = new HashSet<string>(StringComparer.Ordinal);
                if (!r.Add(id)) return false;
                int n;
                if (i != null && i.Sections != null && i.Sections.TryGetValue(section, out n) && n > 0) i.Sections[section] = n - 1;
                if (i != null && i.Badges != null && i.Badges.TryGetValue(section, out n) && n > 0) i.Badges[section] = n - 1;
            }
            UnreadStore.RefreshLive(project);
            return true;
        }
    }

    internal static class Roles
    {
        internal static bool MembersDenied(string site) { return MembersClient.IsDenied(site); }
        internal static string ProjectRoleOf(string site) { return CoreShellBridge.RoleOf(site); }
        internal static string ProjectIamRoleOf(string site) { return CoreShellBridge.IamRoleOf(site); }
        // The role the membership list gives this account on the project, "" when not listed.
        internal static string MembershipRoleOf(string site) { MembershipEntry e = ProjectMembership.FindCached(site ?? ""); return e != null ? (e.Role ?? "") : ""; }
        internal static string ListAccessOf(string site) { return ProjectAuthorityIndex.Access(site ?? ""); }
    }

    internal static class NewProject
    {
        internal static bool IsCanonical(string pid) { return ProjectRef.IsCanonical(pid); }
        internal static bool IsSessionEndingResponse(ApiResponse r) { return GalsaTra.AuthClient.IsSessionEndingResponse(r); }
        internal static string CreatingStatus(string site) { return ServerProjectOutcomes.CreatingStatus(site); }
        internal static string CheckingStatus(string site) { return ServerProjectOutcomes.CheckingStatus(site); }
        internal static string NotCreatedText(string site, string why) { return ServerProjectOutcomes.NotCreatedText(site, why); }
        internal static string UncertainText(string site, string why, bool askedAgain) { return ServerProjectOutcomes.UncertainText(site, why, askedAgain); }
        internal static string RestoreUncertainText(string site, string why, bool askedAgain) { return ServerProjectOutcomes.RestoreUncertainText(site, why, askedAgain); }
        internal static string UncertainWhy(ApiResponse r, int waitedMs) { return ServerProjectOutcomes.UncertainWhy(r, waitedMs); }

        internal static ApiResponse RestoreReconciling(ApiResponse first, Func<ApiResponse> again, ref bool uncertain)
        {
            bool u;
            ApiResponse r = ServerProjectOutcomes.RestoreReconciling(first, again, out u);
            uncertain = u;
            return r;
        }
    }

    internal static class Account
    {
        internal static bool ApplyProfile(AuthState s, ApiResponse r) { return GalsaTra.AuthClient.ApplyProfile(s, r); }
        internal static bool DeleteMeClearsLocalSession(ApiResponse r) { return GalsaTra.AuthClient.DeleteMeClearsLocalSession(r); }
        internal static int AgentBridgeSignedOut(string why) { return AgentControlBridge.OnAccountSignedOut(why); }
        internal static int AgentIoWipeAll() { return AgentIo.WipeAll(); }
        internal static string AgentIoRoot() { return AgentIo.Root(); }
        internal static string McpCtrlPath() { return CoreMcpPlatform.McpCtrlFile(); }

        internal sealed class LanguageState
        {
            public bool Ok, OldServer, Chosen;
            public string Language = "en", Source = "", Error = "", Code = "";
        }

        // The account's content language, read or chosen through the core's ContentLanguage.
        internal static LanguageState LanguageGet(string bearer) { return SeamCopy.Of<LanguageState>(ContentLanguage.Get(bearer)); }
        internal static LanguageState LanguageSet(string bearer, string code) { return SeamCopy.Of<LanguageState>(ContentLanguage.Set(bearer, code)); }
    }

    internal static class Vault
    {
        // The ticket of the reveal window opened with the emailed code; "" when none is open.
        internal static string RevealTicketFor(string bearer) { return CredentialVaultClient.RevealWindow.TicketFor(bearer); }
    }

    internal static class ConfigSync
    {
        // The sites a config save sends: none while the registry is being reloaded after a stale
        // answer (lastSeen below zero), else a copy of the local sites without those deleted from
        // this account (tombstoned), so the save cannot bring them back.
        internal static Dictionary<string, SC> SitesToSync(Dictionary<string, SC> sites, int lastSeen)
        {
            var r = new Dictionary<string, SC>(StringComparer.OrdinalIgnoreCase);
            if (sites == null || lastSeen < 0) return r;
            string user = "";
            try { var f = Workspace.PrefsUser; user = (f != null ? f() : null) ?? ""; } catch { user = ""; }
            foreach (var kv in sites)
            {
                if (kv.Value == null) continue;
                if (user.Length > 0 && ProjectRegistryStore.IsTombstoned(user, kv.Key)) continue;
                r[kv.Key] = kv.Value;
            }
            return r;
        }
    }

    internal static class AuthClient
    {
        internal static ApiResponse RevokeCollaborator(string bearer, string email, string siteName) { return GalsaTra.AuthClient.RevokeCollaborator(bearer, email, siteName); }
    }
}

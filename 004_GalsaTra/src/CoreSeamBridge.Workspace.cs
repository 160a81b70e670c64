/*
 * The seam's Workspace part: what the app's project pages ask of the core. Project ids go through
 * ProjectRef, registration and the add outcome through ServerProjectOutcomes and ProjectMembership, the
 * Overview through OverviewBrief, Insights through StatsClient, members through MembersClient, the
 * plan through ProjectPlanClient, connections through ProjectConnectionsClient and its store,
 * connection health through ConnectionHealthStore and Sem, the FTP password field through
 * ZeroLocalState, and the per-project preferences through ProjectPrefs. Results come back as the
 * app-facing types below, filled from the core's own objects by SeamCopy; the core object stays
 * attached where the app hands the result back to the core.
 */
using System;
using System.Collections.Generic;
using GalsaTra;

namespace CoreSeamBridge
{
    internal static class Workspace
    {
        // ---- wiring of the core stores ----
        internal static Func<string> PrefsBearer { get { return ProjectPrefs.Bearer; } set { ProjectPrefs.Bearer = value; } }
        internal static Func<string> PrefsUser { get { return ProjectPrefs.User; } set { ProjectPrefs.User = value; } }
        internal static Func<string, string> LocalPidProvider { get { return ProjectRef.LocalPidProvider; } set { ProjectRef.LocalPidProvider = value; } }

        // ---- project ids and registration ----
        internal static string Wire(string site) { return ProjectRef.Wire(site); }
        internal static string ForAccount(string site) { return ProjectRef.ForAccount(site); }
        internal static string ForAccount(string site, string given) { return ProjectRef.ForAccount(site, given); }
        internal static bool NotRegisteredNow(string site, string localPid) { return ServerProjectOutcomes.NotRegisteredNow(site, localPid); }
        internal static void MembershipInvalidate() { ProjectMembership.Invalidate(); }

        // False when the membership list could not be read (error then says why); otherwise found
        // tells whether the site is in it and pid is its project id.
        internal static bool MembershipFind(string site, out bool found, out string pid, out string error)
        {
            found = false; pid = "";
            if (!ProjectMembership.TryGet(out List<MembershipEntry> list, out error)) return false;
            MembershipEntry e = ProjectMembership.Find(list, site);
            found = e != null;
            pid = e != null ? (e.ProjectId ?? "") : "";
            error = error ?? "";
            return true;
        }

        // The canonical project id the membership list gives the site; false when there is none.
        internal static bool PidFromMembership(string site, out string pid)
        {
            pid = "";
            if (!ProjectMembership.TryGet(out List<MembershipEntry> list, out string error)) return false;
            pid = ServerProjectOutcomes.PidInMembership(list, site);
            return pid.Length > 0;
        }

        // The membership pid when canonical, else the id the project list gives the site.
        internal static string PidForInvite(string membershipPid, string site)
        {
            return ServerProjectOutcomes.PidForInvite(membershipPid, ProjectAuthorityIndex.CanonicalProjectId(site ?? ""));
        }

        internal sealed class AddOutcome
        {
            public string Kind = "NotCreated";
            public string Pid = "";
            public string Why = "";
            public bool FromList, FieldMissing, Uncertain, Reconciled;
        }

        internal static AddOutcome DecideReconciling(ApiResponse first, Func<ApiResponse> again, Func<string> listPid)
        {
            return SeamCopy.Of<AddOutcome>(ServerProjectOutcomes.DecideReconciling(first, again, listPid, out ApiResponse answered));
        }

        // answered is the response the outcome rests on (null when only the list named the pid).
        internal static AddOutcome DecideReconciling(ApiResponse first, Func<ApiResponse> again, Func<string> listPid, ref ApiResponse answered)
        {
            return SeamCopy.Of<AddOutcome>(ServerProjectOutcomes.DecideReconciling(first, again, listPid, out answered));
        }

        internal static string SessionEndedText(string why, bool uncertain) { return ServerProjectOutcomes.SessionEndedText(why, uncertain); }
        internal static string RegisterFailedText(string why) { return ServerProjectOutcomes.RegisterFailedText(why); }
        internal static string RegisterUncertainText(string why) { return ServerProjectOutcomes.RegisterUncertainText(why); }

        // ---- plan ----
        internal sealed class PlanItem
        {
            public bool IsTarget;
            public string Id = "", Title = "", Status = "";
        }

        internal sealed class PlanList
        {
            public bool Ok;
            public string Error = "";
            public List<PlanItem> Items = new List<PlanItem>();
        }

        // rules: the environment rules instead of the plan.
        internal static PlanList ListPlan(string bearer, string project, bool rules)
        {
            return SeamCopy.Of<PlanList>(ProjectPlanClient.List(bearer, project, rules ? PlanKind.Environment : PlanKind.Planning));
        }

        internal static string PlanCountsText(List<string> statuses, bool withMore) { return Sem.PlanCountsText(statuses, withMore); }

        // ---- Overview ----
        internal sealed class BriefTarget { public string Tab = "", Filter = "", Id = ""; }
        internal sealed class BriefAttention { public string Kind = "", Text = ""; public int? Count; public BriefTarget Target; }
        internal sealed class BriefChange { public DateTime Utc = DateTime.MinValue; public string Kind = "", Headline = "", Detail = "", By = ""; public BriefTarget Target; }
        internal sealed class BriefFocus { public string Code = "", Title = "", Line = ""; public BriefTarget Target; }

        internal sealed class Brief
        {
            public bool Ok;
            public string Error = "";
            public DateTime SinceUtc = DateTime.MinValue;
            public bool FirstVisit, UpToDate;
            public int MeaningfulCount;
            public int? InProgress, Blocked;
            public List<BriefAttention> Attention = new List<BriefAttention>();
            public List<BriefChange> Changes = new List<BriefChange>();
            public List<BriefFocus> Focus = new List<BriefFocus>();
            internal OverviewBrief.Brief Core;
        }

        private static Brief BriefOf(OverviewBrief.Brief b)
        {
            if (b == null) return null;
            Brief r = SeamCopy.Of<Brief>(b);
            r.Core = b;
            return r;
        }

        internal static Brief GetBrief(string bearer, string project) { return BriefOf(OverviewBrief.Get(bearer, project)); }
        internal static Brief WithoutConversations(Brief b) { return b == null ? null : BriefOf(OverviewBrief.WithoutConversations(b.Core)); }

        // ---- Insights ----
        internal sealed class Stats
        {
            public bool Ok;
            public string Error = "", GeneratedUtc = "", LastReleaseUtc = "";
            public bool Refreshing;
            public int? PlanActive, PlanPlanned, PlanIdeas, PlanBlocked, PlanCompleted, Releases, Rollbacks;
            public StatsUsage Usage;
            public StatsFacts Facts;
            public StatsInsights Insights;
            public StatsConversations Conversations;
        }
        internal sealed class StatsUsage
        {
            public Dictionary<string, StatsRange> Ranges = new Dictionary<string, StatsRange>();
            public List<StatsDay> Days = new List<StatsDay>();
            public DateTime Today = DateTime.Today;
            public string CompleteSinceUtc = "", FirstUtc = "";
            public int? TzOffsetMin;
            internal StatsRange Get(string key) { StatsRange r; return Ranges.TryGetValue(key ?? "", out r) ? r : null; }
        }
        internal sealed class StatsRange
        {
            public int Changes, Activity, ActiveDays;
            public int? Files, FileWrites;
            public List<KeyValuePair<string, int>> People = new List<KeyValuePair<string, int>>();
            public List<StatsPerson> PeopleDetail = new List<StatsPerson>();
        }
        internal sealed class StatsPerson
        {
            public string Name = "", FullName = "";
            public int Activity, Changes;
            public DateTime LastUtc = DateTime.MinValue;
            public bool Detailed;
            public int? Decisions, CompletedItems;
        }
        internal sealed class StatsDay
        {
            public DateTime Date;
            public int Count;
            public int? Files;
            public bool Meaningful;
            public int Changes = -1, Planning, Decisions, Other;
            internal int Score { get { return Meaningful ? Math.Max(0, Changes) + Planning + Decisions + Other : Count; } }
            public List<KeyValuePair<string, int>> By = new List<KeyValuePair<string, int>>();
        }
        internal sealed class StatsInsights { public StatsBlocked Blocked; public StatsDecisions Decisions; public StatsPlanning Planning; public StatsProduction Production; }
        internal sealed class StatsBlocked { public int Count; public string OldestSinceUtc = ""; }
        internal sealed class StatsDecisions { public int? Superseded; }
        internal sealed class StatsPlanning { public int InProgress, Completed; public StatsTrend Trend; }
        internal sealed class StatsTrend { public int Added, Completed, ClosedOther, Reopened, Backlog; }
        internal sealed class StatsProduction { public int Releases, Rollbacks; public int? Deployments; public string LastReleaseUtc = ""; }
        internal sealed class StatsFacts { public int? PlansInProgress, PlansCompleted; public StatsOutOfBand OutOfBand; }
        internal sealed class StatsOutOfBand { public int? OpenNow; }
        internal sealed class StatsConversations { public int NeedReply, NeedReplyOver24h, Resolved; }

        internal static Stats GetStats(string bearer, string project) { return SeamCopy.Of<Stats>(StatsClient.Get(bearer, project)); }
        // The quick read accepts a stale cached answer instead of waiting for a fresh one.
        internal static Stats GetStatsQuick(string bearer, string project) { return SeamCopy.Of<Stats>(StatsClient.Get(bearer, project, true)); }
        internal static int StatsByName(string a, string b) { return StatsClient.ByName(a, b); }
        internal static string DisplayName(string name) { return Sem.DisplayName(name); }
        internal static string When(DateTime utc, DateTime nowUtc) { return ActivityClient.When(utc, nowUtc); }

        // ---- members ----
        internal sealed class Member
        {
            public string UserId = "", Role = "", Status = "", Name = "", Email = "", JoinedUtc = "";
            public DateTime LastActivityUtc = DateTime.MinValue, LastSeenUtc = DateTime.MinValue;
            public int Presence = MembersClient.PresUnknown;
        }
        internal sealed class MemberInvite { public string Id = "", Email = "", Role = "", SentUtc = "", ExpiresUtc = "", InvitedBy = ""; }
        internal sealed class Members
        {
            public bool Ok;
            public string Error = "";
            public List<Member> List = new List<Member>();
            public List<MemberInvite> PendingInvites = new List<MemberInvite>();
        }

        internal static Members GetMembers(string bearer, string project)
        {
            MembersClient.Result r = MembersClient.Get(bearer, project);
            if (r == null) return null;
            Members m = SeamCopy.Of<Members>(r);
            m.List = SeamCopy.List<Member>(r.Members) ?? new List<Member>();
            return m;
        }

        // ---- connections ----
        internal sealed class Connections
        {
            public bool Ok, Transport, ViaGateway, Created, PasswordChanged, MigratedNow;
            public int HttpStatus;
            public string Code = "", Message = "", ResultMessage = "";
            public bool? Verified;
            internal ProjectConnectionsClient.Result Core;
            internal bool HasState { get { return Core != null && Core.State != null; } }
            internal int Revision { get { return HasState ? Core.State.Revision : 0; } }
            internal bool Conflict { get { return Core != null && Core.Conflict; } }
            // Whether the server holds the hosting password; null when no hosting state came back.
            internal bool? HostingPasswordStored { get { return HasState && Core.State.Hosting != null ? Core.State.Hosting.PasswordStored : null; } }
            internal string Describe() { return Core != null ? Core.Describe() : "no answer"; }
        }

        private static Connections ConnectionsOf(ProjectConnectionsClient.Result r)
        {
            if (r == null) return null;
            Connections c = SeamCopy.Of<Connections>(r);
            c.Core = r;
            return c;
        }

        internal static Connections GetConnections(string bearer, string project) { return ConnectionsOf(ProjectConnectionsClient.Get(bearer, project)); }

        internal static Connections UpsertHosting(string bearer, string project, string protocol, string encryption, string host, int port, string user, string remoteRoot, string password, int expectedRevision)
        {
            var h = new ProjectConnectionsClient.Hosting { Protocol = protocol ?? "FTP", Encryption = encryption ?? "", Host = host ?? "", Port = port, User = user ?? "", RemoteRoot = remoteRoot ?? "/" };
            return ConnectionsOf(ProjectConnectionsClient.UpsertHosting(bearer, project, h, password, expectedRevision));
        }

        internal static Connections RemoveConnection(string bearer, string project, string kind, string connectionId, int expectedRevision)
        {
            return ConnectionsOf(ProjectConnectionsClient.Remove(bearer, project, kind, connectionId, expectedRevision));
        }

        internal static void ConnectionsPut(string site, Connections c) { if (c != null && c.HasState) ProjectConnectionsStore.Put(site, c.Core.State); }
        internal static void ConnectionsApplyToSite(SC sc, Connections c) { if (c != null && c.HasState) ProjectConnectionsStore.ApplyToSite(sc, c.Core.State); }
        internal static void ConnectionsMarkError(string site, string code) { ProjectConnectionsStore.MarkError(site, code); }
        internal static string ConnectionsEditBlockedReason(string site) { return ProjectConnectionsStore.EditBlockedReason(site); }

        // The revision of the connections this PC last read from the server; 0 before any read.
        internal static int StoredConnectionsRevision(string site)
        {
            ProjectConnectionsClient.State st = ProjectConnectionsStore.Get(site);
            return st != null ? st.Revision : 0;
        }

        // ---- connection health ----
        internal sealed class HealthProblem { public string Site = "", Kind = "", Connection = "", Code = "", Message = ""; public DateTime Utc; }

        internal static List<HealthProblem> Problems(string site) { return SeamCopy.List<HealthProblem>(ConnectionHealthStore.Problems(site)) ?? new List<HealthProblem>(); }
        internal static DateTime LastFtpUtc(string site) { return ConnectionHealthStore.LastFtpUtc(site); }
        internal static bool IsCredentialProblem(string problem) { return Sem.IsCredentialProblem(problem); }
        // The connection state's name (Connected, Offline, AuthRequired, NotConfigured, Checking, AccessRevoked).
        internal static string ConnOf(string status, string problem) { return Sem.ConnOf(status, problem).ToString(); }
        internal static string ConnLabel(string conn)
        {
            Sem.Conn c;
            return Enum.TryParse(conn, out c) ? Sem.Label(c) : Sem.Label(Sem.Conn.Checking);
        }

        // ---- the FTP password field and the credential vault ----
        internal sealed class VaultAnswer
        {
            internal readonly ZeroLocalState.VaultAnswer Value;
            internal VaultAnswer(ZeroLocalState.VaultAnswer v) { Value = v; }
            internal string Name { get { return Value.ToString(); } }
        }

        internal static VaultAnswer VaultAnswerUnknown { get { return new VaultAnswer(ZeroLocalState.VaultAnswer.Unknown); } }
        private static ZeroLocalState.VaultAnswer Of(VaultAnswer a) { return a != null ? a.Value : ZeroLocalState.VaultAnswer.Unknown; }

        // where: the name of the password field state the vault answer gives.
        internal static VaultAnswer PasswordFieldFromVault(bool reached, bool stored, bool unreadable, bool canReveal, out string where)
        {
            ZeroLocalState.VaultAnswer a;
            where = ZeroLocalState.PasswordFieldFromVault(reached, stored, unreadable, canReveal, out a).ToString();
            return new VaultAnswer(a);
        }

        internal static string PasswordFieldFor(string site, SC sc, string localPlain) { return ZeroLocalState.PasswordFieldFor(site, sc, localPlain).ToString(); }
        internal static bool KeepsVaultFtp(string site, SC old, string host, string user, VaultAnswer answer) { return ZeroLocalState.KeepsVaultFtp(site, old, host, user, Of(answer)); }
        internal static bool FtpPasswordForSave(string site, SC old, string host, string user, string typed, bool untouched, VaultAnswer answer, out string toSave)
        {
            return ZeroLocalState.FtpPasswordForSave(site, old, host, user, typed, untouched, Of(answer), out toSave);
        }

        internal static void RefreshAgentDiscovery() { AgentControlBridge.RefreshDiscovery(); }

        // ---- per-project preferences ----
        internal static void RefreshPrefsNow(string site) { ProjectPrefs.Refresh(site); }
        internal static bool PrefsNotificationsOn(string site) { return ProjectPrefs.NotificationsOn(site); }
        internal static Dictionary<string, bool> PrefsNotifyValues(string site) { return ProjectPrefs.NotifyValues(site); }
        internal static bool PrefsEditable(string site) { return ProjectPrefs.Editable(site); }
        internal static string PrefsBearerNow() { return ProjectPrefs.BearerNowForHost(); }
        internal static void PrefsSet(string site, string key, bool on) { ProjectPrefs.Set(site, key, on); }
        internal static void PrefsSetNotify(string site, string key, bool on) { ProjectPrefs.SetNotify(site, key, on); }
        // The settings key (notify_chats, …) of a notification category (chats, …).
        internal static string PrefsNotifyKeyOf(string category) { return ProjectPrefs.NotifyKeyOf(category); }
        internal static bool PrefsOffline { get { return ProjectPrefs.Offline; } }
        internal static void AddPrefsChanged(Action<string> h) { ProjectPrefs.Changed += h; }
        internal static void RemovePrefsChanged(Action<string> h) { ProjectPrefs.Changed -= h; }
    }
}

/*
 * Serves the workspace screens (header, overview, insights, members, connections, databases,
 * settings) by reading local project configuration under CoreBoot.ConfigLock or calling the core
 * through CoreSeamBridge, AuthClient, RemoteApi and CredentialVaultClient, then mapping each reply
 * into UI-side result objects. Most async methods do their work inside Task.Run and turn an
 * exception into a failed result whose text comes from Why. Construction runs WireStores, which
 * fills bridge delegate slots with token, user and local pid lookups once per process; the unread
 * and prefs stores read these later. _registering allows one register per instance at a time, and
 * _lastMembers is filled by a successful GetMembersAsync and read by RevokeAccessAsync, so a
 * revoke needs a prior members read. The settings writers subscribe to prefs change notices,
 * trigger the core, wait with a timeout and then re-read the value to decide the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Areas.Workspace;

// The Workspace service: delegates to the core through CoreSeamBridge and CoreWorkspaceExtracts.
internal sealed class CoreWorkspaceService : IWorkspaceService
{
    /// <summary>
    /// Stays 0 until the first WireStores call sets it to 1; it is static, so later instances skip
    /// the wiring.
    /// </summary>
    private static int _wired; // latch (one-time store wiring)
    // True while a register call is in flight (the request runs on a thread pool thread, detached from the UI).
    private int _registering;
    // The ServiceHub (DI). Null when the parameterless constructor is used.
    private readonly GalsaTra.App.Services.IServiceHub _hub;

    // Message for a register that succeeded while the server still reports the project as not registered.
    internal const string RegisteredUpdatingText =
        "Registered: the GalsaTra server is updating the project list. Open the project again in a moment.";

    /// <summary>
    /// With a null hub, SetStatus does nothing and ProjectsService returns null, so
    /// RequestRemoveProject and RequestLeaveProject return false.
    /// </summary>
    public CoreWorkspaceService() : this(null) { }
    // Last members list read per project (used by revoke).
    private readonly Dictionary<string, MembersResult> _lastMembers = new Dictionary<string, MembersResult>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both constructors reach this one, so every instance calls WireStores; only the first call in
    /// the process does any work.
    /// </summary>
    public CoreWorkspaceService(GalsaTra.App.Services.IServiceHub hub) { _hub = hub; WireStores(); }
    /// <summary>
    /// The status callback handed to CoreHostingSave.Save. It returns quietly when there is no hub,
    /// no registered status bar or a null text, and it swallows a throw from the setter.
    /// </summary>
    private void SetStatus(string text)
    {
        var bar = _hub?.TryGet<GalsaTra.App.Shell.IStatusBar>();
        if (bar == null || text == null) return;
        try { bar.Text = text; } catch { /* never break a save over a status line */ }
    }

    // One-time wiring (latched) of the store bearers + the local-PID provider; slots already set are kept.
    internal static void WireStores()
    {
        // Exchange returns the previous value, so only the caller that finds 0 goes on. The check
        // and the set happen as one atomic step, which matters when two instances are constructed
        // on different threads.
        if (System.Threading.Interlocked.Exchange(ref _wired, 1) != 0) return;
        // The lambdas read Bearer and CoreBoot.UserId each time they are invoked, so the slots
        // follow later sign-in and sign-out instead of keeping the token that existed at wiring
        // time.
        Func<string> bearer = () => Bearer;
        Func<string> user = () => CoreBoot.UserId;
        // Each slot is assigned only while it is null, so a provider set earlier elsewhere is
        // kept.
        if (CoreSeamBridge.Unread.Bearer == null) CoreSeamBridge.Unread.Bearer = bearer;
        if (CoreSeamBridge.Unread.User == null) CoreSeamBridge.Unread.User = user;
        if (CoreSeamBridge.Workspace.PrefsBearer == null) CoreSeamBridge.Workspace.PrefsBearer = bearer;
        if (CoreSeamBridge.Workspace.PrefsUser == null) CoreSeamBridge.Workspace.PrefsUser = user;
        if (CoreSeamBridge.Workspace.LocalPidProvider == null) CoreSeamBridge.Workspace.LocalPidProvider = LocalPid;
    }
    /// <summary>
    /// Returns the configured pid of the site. An unknown site, a missing config or any throw gives
    /// "".
    /// </summary>
    private static string LocalPid(string site)
    {
        try { return SiteOf(site)?.Pid ?? ""; } catch { return ""; }
    }
    // Test-only: clear the latch so WireStores reruns. Production never calls this.
    internal static void ResetWiringForTests() => System.Threading.Interlocked.Exchange(ref _wired, 0);

    /// <summary>
    /// Gives "" rather than null when there is no session or no token, which is why callers test
    /// Length &gt; 0.
    /// </summary>
    private static string Bearer { get { return CoreBoot.Session?.Token ?? ""; } }
    /// <summary>
    /// Returns null for a missing config, a missing Sites map or an empty project name. The lookup
    /// holds ConfigLock because other code, such as RegisterOnServerAsync, writes site fields under
    /// the same lock.
    /// </summary>
    private static SC SiteOf(string project)
    {
        var cfg = CoreBoot.Config; if (cfg == null || cfg.Sites == null || string.IsNullOrEmpty(project)) return null;
        lock (CoreBoot.ConfigLock) { SC s; return cfg.Sites.TryGetValue(project, out s) ? s : null; }
    }

    public string DefaultProject
    {
        get
        {
            // Picks the first site key in case-insensitive ordinal order, so keys "beta" and
            // "Alpha" give "Alpha". It returns "" when there is no config or there are no sites.
            var cfg = CoreBoot.Config; if (cfg == null || cfg.Sites == null) return "";
            lock (CoreBoot.ConfigLock)
                return cfg.Sites.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).FirstOrDefault() ?? "";
        }
    }
    public DateTime UtcNow { get { return DateTime.UtcNow; } }
    public TimeZoneInfo Zone { get { return TimeZoneInfo.Local; } }

    /// <summary>
    /// These three exception types are read as a shape mismatch with the core.
    /// RegisterOnServerAsync's exception filter lets them escape to its outer catch, so they are
    /// reported through Why instead of as a NotCreated outcome.
    /// </summary>
    internal static bool IsMismatch(Exception ex)
    {
        return ex is MissingMemberException || ex is InvalidCastException || ex is NullReferenceException;
    }
    private static string Why(Exception ex)
    {
        // For an InvalidCastException with message "x", the result is "GalsaTra could not read
        // this from its core: internal mismatch (x)"; other exceptions append only their message.
        var mism = IsMismatch(ex);
        return "GalsaTra could not read this from its core: " + (mism ? "internal mismatch (" + ex.Message + ")" : ex.Message);
    }

    // ---- header / status line ----
    public Task<ProjectSummary> GetProjectAsync(string project)
    {
        // Each field of the summary comes from a separate read. A throw at any point drops
        // everything gathered so far and returns Ok = false with Conn set to Checking.
        return Task.Run(() =>
        {
            try
            {
                // A null project becomes "" here and in every bridge call below, so the summary
                // never carries a null Site.
                var p = new ProjectSummary { Site = project ?? "" };
                var sc = SiteOf(project);
                p.Conn = CoreWorkspaceExtracts.ConnOf(CoreWorkspaceExtracts.ConnFactsOf(project, sc));
                // Ownership is simply the negation of the collaborator check; no separate owner
                // lookup is made.
                p.IsOwner = !CoreWorkspaceExtracts.IsCollaboratorOn(project);
                // Registered is computed before the role lines because both role calls take the
                // not-registered flag.
                p.Registered = !NotRegisteredOnServer(project, sc);
                p.RoleKnown = GalsaTra.App.Areas.Projects.CoreProjectRoles.RoleKnownOn(project, !p.Registered);
                p.Role = GalsaTra.App.Areas.Projects.CoreProjectRoles.IamRoleOn(project, !p.Registered);
                // A non-forced unread refresh runs before the counts are read, so the loop reads
                // whatever that refresh leaves behind.
                RefreshUnread(project, false);
                bool badgeCap = false;
                foreach (var s in UnreadSections.All)
                {
                    int n = CoreSeamBridge.Unread.Count(project ?? "", s);
                    // A negative count means the section has no count, and the section is then
                    // left out of Unread, Capped, Badges and BadgeCapped alike.
                    if (n >= 0)
                    {
                        p.Unread[s] = n; if (CoreSeamBridge.Unread.CappedOf(project ?? "", s)) p.Capped.Add(s);
                        // badgeCap is declared once outside the loop and passed by ref, and its
                        // value after this call decides whether the section is added to
                        // BadgeCapped.
                        int badge = CoreSeamBridge.Unread.TabBadgeCount(project ?? "", s, ref badgeCap);
                        if (badge >= 0) { p.Badges[s] = badge; if (badgeCap) p.BadgeCapped.Add(s); }
                    }
                }
                // Solo mirrors whether conversations are hidden for this project.
                p.Solo = CoreSeamBridge.Unread.ConversationsHidden(project ?? "");
                return p;
            }
            catch (Exception ex)
            {
                return new ProjectSummary { Ok = false, Error = Why(ex), Site = project ?? "", Conn = ConnState.Checking };
            }
        });
    }

    private static bool NotRegisteredOnServer(string site, SC sc)
    {
        // A null site or a missing local pid is passed as "", so a project that is not on this PC
        // still gets an answer from the bridge.
        return CoreSeamBridge.Workspace.NotRegisteredNow(site ?? "", sc?.Pid ?? "");
    }

    internal static void RefreshUnread(string site, bool force)
    {
        // The force flag is passed through unchanged; GetProjectAsync passes false.
        CoreSeamBridge.Unread.RefreshNow(site, force);
    }

    // Record the tab the user has open.
    public void SetOpenSection(string project, string section)
    {
        try { CoreSeamBridge.Unread.SetOpenSection(project ?? "", section ?? ""); } catch { /* presence is best effort */ }
    }

    // Mark sections read.
    public Task<OpResult> MarkAllReadAsync(string project, string[] sections)
    {
        try
        {
            // Runs on the caller's thread and returns an already completed task. A null section
            // list becomes an empty array.
            CoreSeamBridge.Unread.MarkAllRead(project ?? "", sections ?? new string[0]);
            return Task.FromResult(OpResult.Done());
        }
        catch (Exception ex) { return Task.FromResult(OpResult.Fail(Why(ex))); }
    }

    // Project Info body text: the host line + connection state + plan content.
    public Task<string> GetProjectInfoTextAsync(string project)
    {
        // Any failure becomes text that starts with the project line, so the info panel always has
        // something to show.
        return Task.Run(() =>
        {
            try
            {
                var sc = SiteOf(project);
                var factsObj = CoreWorkspaceExtracts.ConnFactsOf(project, sc);
                // The hosting line is empty when the project is not configured on this PC.
                string line = sc != null ? CoreWorkspaceExtracts.HostingLine(sc.Ho, sc.Pr, sc.Po, sc.En) : "";
                int dbCount = CoreWorkspaceExtracts.Databases(sc).Count;
                var lastFtp = CoreSeamBridge.Workspace.LastFtpUtc(project ?? "");
                List<CoreSeamBridge.Workspace.PlanItem> plan = null, userPlan = null;
                string token = Bearer;
                // The plan lists are requested only when signed in and a project is named. Each
                // request is tried on its own, so if one fails its list stays null while the other
                // can still load.
                if (token.Length > 0 && !string.IsNullOrEmpty(project))
                {
                    try { CoreSeamBridge.Workspace.PlanList pr = CoreSeamBridge.Workspace.ListPlan(token, project, false); if (pr.Ok) plan = pr.Items.ToList(); } catch { }
                    try { CoreSeamBridge.Workspace.PlanList ur = CoreSeamBridge.Workspace.ListPlan(token, project, true); if (ur.Ok) userPlan = ur.Items.ToList(); } catch { }
                }
                // The current UTC time is passed in, so ProjectInfoText receives the reference
                // time instead of reading the clock itself.
                return CoreWorkspaceExtracts.ProjectInfoText(project, line, CoreWorkspaceExtracts.ConnOf(factsObj), lastFtp, dbCount, factsObj.DbProblem, plan, userPlan, DateTime.UtcNow);
            }
            catch (Exception ex) { return "Project: " + project + "\r\n" + Why(ex); }
        });
    }

    // ---- the Overview screen (what changed + what needs attention) ----
    public Task<BriefData> GetBriefAsync(string project)
    {
        return Task.Run(() =>
        {
            try
            {
                // Bearer may be "" when signed out, and the bridge is still asked.
                var b = CoreSeamBridge.Workspace.GetBrief(Bearer, project ?? "");
                // When conversations are hidden for this project, strip them from the brief before mapping.
                if (b != null && b.Ok && CoreSeamBridge.Unread.ConversationsHidden(project ?? ""))
                    b = CoreSeamBridge.Workspace.WithoutConversations(b);
                // MapBrief handles a null reply, so a missing brief becomes Ok = false rather than
                // an exception.
                return MapBrief(b);
            }
            catch (Exception ex) { return new BriefData { Ok = false, Error = Why(ex) }; }
        });
    }
    private static BriefTarget Target(CoreSeamBridge.Workspace.BriefTarget t)
    {
        // A null target maps to a default BriefTarget, and null fields map to "".
        return t == null ? new BriefTarget()
            : new BriefTarget { Tab = t.Tab ?? "", Filter = t.Filter ?? "", Id = t.Id ?? "" };
    }
    internal static BriefData MapBrief(CoreSeamBridge.Workspace.Brief b)
    {
        // A null reply or one that is not Ok carries only Ok and Error. The counts and lists are
        // copied only on success, with every null string turned into "".
        if (b == null) return new BriefData { Ok = false, Error = "No answer from GalsaTra." };
        var d = new BriefData { Ok = b.Ok, Error = b.Error ?? "" };
        if (!d.Ok) return d;
        d.SinceUtc = b.SinceUtc; d.FirstVisit = b.FirstVisit; d.UpToDate = b.UpToDate;
        d.MeaningfulCount = b.MeaningfulCount; d.InProgress = b.InProgress; d.Blocked = b.Blocked;
        foreach (var a in b.Attention)
            d.Attention.Add(new BriefAttention { Kind = a.Kind ?? "", Text = a.Text ?? "", Count = a.Count, Target = Target(a.Target) });
        foreach (var c in b.Changes)
            d.Changes.Add(new BriefChange { Utc = c.Utc, Kind = c.Kind ?? "", Headline = c.Headline ?? "", Detail = c.Detail ?? "", By = c.By ?? "", Target = Target(c.Target) });
        foreach (var f in b.Focus)
            d.Focus.Add(new BriefFocus { Code = f.Code ?? "", Title = f.Title ?? "", Line = f.Line ?? "", Target = Target(f.Target) });
        return d;
    }

    // REGISTER: POST projects_add for an existing local project, reconcile the outcome against the
    // membership list, store the pid locally and nudge a registry refresh. The shell decides messaging.
    public Task<OpResult> RegisterOnServerAsync(string project) => Task.Run(() =>
    {
        try
        {
            var session = CoreBoot.Session;
            // Refused before the in-flight flag is taken, so the finally below never clears a flag
            // this call did not set.
            if (string.IsNullOrEmpty(project) || session == null || string.IsNullOrEmpty(session.Token))
                return OpResult.Fail(CoreSeamBridge.Workspace.RegisterFailedText("not signed in to GalsaTra"));
            // CompareExchange sets the flag to 1 only if it was 0. A second call made while one is
            // running returns this message at once and sends nothing to the server.
            if (System.Threading.Interlocked.CompareExchange(ref _registering, 1, 0) != 0)
                return OpResult.Fail("Registering on the GalsaTra server..."); // a register is already in flight
            try
            {
                string tok = session.Token;
                var sc = SiteOf(project);
                string ws = "";
                // Uses the workstation alias, then the machine name; a throw leaves the name
                // empty.
                try { ws = InstallId.GetWorkstationAlias() ?? Environment.MachineName ?? ""; } catch { }
                string addKind; string addPid = ""; string addWhy = ""; bool fromList = false; bool uncertain = false;
                try
                {
                    // The add request is wrapped as a delegate so DecideReconciling can repeat it.
                    // Missing site values default to protocol "FTP", root "/" and an empty host.
                    Func<ApiResponse> add = () => AuthClient.ProjectsAdd(tok, project, CoreSeamBridge.Workspace.ForAccount(project, sc?.Pid), project, sc?.Ho ?? "", sc?.Pr ?? "FTP", sc?.Ro ?? "/", ws);
                    // The pid lookup invalidates the membership cache first, so the reconciler can
                    // check the server's list when the add reply alone does not settle the
                    // outcome.
                    Func<string> listPid = () => MembershipPidOf(project);
                    // The first add is sent here, before DecideReconciling runs. Its Kind is then
                    // compared with "Created", "SessionEnded" and "Tombstoned", and any other
                    // value falls through to the failure message.
                    var outcome = CoreSeamBridge.Workspace.DecideReconciling(add(), add, listPid);
                    addKind = outcome.Kind; addPid = outcome.Pid ?? ""; addWhy = outcome.Why ?? ""; fromList = outcome.FromList; uncertain = outcome.Uncertain;
                }
                catch (Exception ex) when (!IsMismatch(ex)) { addKind = "NotCreated"; addWhy = ex.Message; uncertain = true; }
                // The reason is appended only when the kind is not Created, and a throw from the
                // logging call is ignored.
                try { FO.Log("REGISTER_ON_SERVER site=" + project + " kind=" + addKind + " pid=" + addPid + (fromList ? " from_list" : "") + (uncertain ? " uncertain" : "") + (addKind == "Created" ? "" : " why=" + addWhy) + " (avalonia)"); } catch { }
                if (addKind == "Created")
                {
                    // The list result is discarded; the call exists only to make the server's pid
                    // and role current.
                    try { AuthClient.ProjectsList(tok); } catch { } // refresh the real server pid/role immediately
                    try { CoreSeamBridge.Workspace.MembershipInvalidate(); } catch { }
                    if (sc != null)
                    {
                        // The pid is written under ConfigLock because SiteOf and HostingOf read
                        // site fields under that lock; the config save follows. Both steps are
                        // skipped for a project that is not configured locally.
                        lock (CoreBoot.ConfigLock) sc.Pid = addPid;
                        GalsaTra.App.Services.Background.ShellBackgroundSignals.SaveConfig("register_on_server");
                    }
                    try { if (!string.IsNullOrEmpty(session.UserId)) ProjectRegistryStore.MarkActive(session.UserId, project, 0); } catch { }
                    try { ProjectRegistryPoller.TriggerBurst("register_on_server:" + project); } catch { }
                    // Right after a successful add the server can still report the project as
                    // unregistered, so the result is then Ok with RegisteredUpdatingText rather
                    // than a failure.
                    return NotRegisteredOnServer(project, SiteOf(project)) ? new OpResult { Ok = true, Message = RegisteredUpdatingText } : OpResult.Done();
                }
                if (addKind == "SessionEnded")
                {
                    // The local session is cleared before the failure is returned, so later calls
                    // see no token.
                    CoreBoot.ClearSession("register_on_server_session_ended");
                    return OpResult.Fail(CoreSeamBridge.Workspace.SessionEndedText(addWhy, uncertain));
                }
                if (uncertain) return OpResult.Fail(CoreSeamBridge.Workspace.RegisterUncertainText(addWhy));
                // A Tombstoned outcome adds an explanation before the server's reason; every other
                // non-created kind uses the reason alone.
                return OpResult.Fail(CoreSeamBridge.Workspace.RegisterFailedText(addKind == "Tombstoned" ? "this project was deleted from this account in the past (" + addWhy + ")" : addWhy));
            }
            finally { System.Threading.Interlocked.Exchange(ref _registering, 0); }
        }
        catch (Exception ex) { return OpResult.Fail(Why(ex)); }
    });

    // The pid for the project from a freshly invalidated membership snapshot.
    private static string MembershipPidOf(string site)
    {
        try
        {
            // The cache is invalidated first so the pid comes from a fresh membership read. A
            // missing entry or any throw gives "".
            CoreSeamBridge.Workspace.MembershipInvalidate();
            if (!CoreSeamBridge.Workspace.PidFromMembership(site, out string pid)) return "";
            return pid ?? "";
        }
        catch { return ""; }
    }

    // ---- Insights ----
    public Task<InsightsData> GetInsightsQuickAsync(string project) => Task.Run(() =>
    { try { return MapStats(CoreSeamBridge.Workspace.GetStatsQuick(Bearer, project ?? ""), project); } catch (Exception ex) { return new InsightsData { Ok = false, Error = Why(ex) }; } });
    /// <summary>
    /// The quick and full stats both go through MapStats, so the two differ only in which bridge
    /// call fills the data.
    /// </summary>
    public Task<InsightsData> GetInsightsAsync(string project) => Task.Run(() =>
    { try { return MapStats(CoreSeamBridge.Workspace.GetStats(Bearer, project ?? ""), project); } catch (Exception ex) { return new InsightsData { Ok = false, Error = Why(ex) }; } });
    internal static InsightsData MapStats(CoreSeamBridge.Workspace.Stats st, string project)
    {
        // A null reply or one that is not Ok returns early. Without usage, only Refreshing and
        // HasUsage = false are set and every other field keeps its default.
        if (st == null) return new InsightsData { Ok = false, Error = "No answer from GalsaTra." };
        var d = new InsightsData { Ok = st.Ok, Error = st.Error ?? "" };
        if (!d.Ok) return d;
        d.Refreshing = st.Refreshing;
        var u = st.Usage;
        if (u == null) { d.HasUsage = false; return d; }
        d.Today = u.Today;
        d.CompleteSinceUtc = CoreWorkspaceExtracts.Utc(u.CompleteSinceUtc);
        d.SinceDay = CoreWorkspaceExtracts.SinceDay(u);
        d.GeneratedUtc = CoreWorkspaceExtracts.Utc(st.GeneratedUtc ?? "");
        d.FirstDay = CoreWorkspaceExtracts.FirstDay(u);
        d.TzOffsetMin = u.TzOffsetMin;
        // The "all" bucket fills the totals; when it is absent, those totals keep their defaults
        // while the days and facts are still filled.
        var all = u.Get("all");
        if (all != null) { d.Activity = all.Activity; d.Changes = all.Changes; d.ActiveDays = all.ActiveDays; d.Files = all.Files; d.FileWrites = all.FileWrites;
            d.People = CoreWorkspaceExtracts.PeopleOf(all); }
        foreach (var day in u.Days) d.Days.Add(CoreWorkspaceExtracts.DayOf(day));
        CoreWorkspaceExtracts.Facts(st, d);
        // Conversation counts are copied only when the reply holds a StatsConversations object.
        // HasConversations is false while conversations are hidden locally, even though the counts
        // are still filled.
        if (st.Conversations is CoreSeamBridge.Workspace.StatsConversations c)
        { d.ServerConversations = true; d.NeedReply = c.NeedReply; d.NeedReplyOver24h = c.NeedReplyOver24h; d.Resolved = c.Resolved;
          d.HasConversations = !CoreSeamBridge.Unread.ConversationsHidden(project ?? ""); }
        return d;
    }

    // ---- Members ----
    public Task<MembersResult> GetMembersAsync(string project) => Task.Run(() =>
    {
        try
        {
            MembersResult mr = MapMembers(CoreSeamBridge.Workspace.GetMembers(Bearer, project ?? ""));
            // Only successful lists are cached, so a failed reload keeps the previous list for
            // RevokeAccessAsync. Keys are case-insensitive, so "Site" and "site" share one entry.
            if (mr.Ok) { lock (_lastMembers) _lastMembers[project ?? ""] = mr; }
            // Forbidden is looked up only after a failure, and a throw from that lookup leaves it
            // at its default.
            if (!mr.Ok) { try { mr.Forbidden = CoreSeamBridge.Roles.MembersDenied(project ?? ""); } catch { } }
            return mr;
        }
        catch (Exception ex) { return new MembersResult { Ok = false, Error = Why(ex) }; }
    });
    internal static MembersResult MapMembers(CoreSeamBridge.Workspace.Members r)
    {
        if (r == null) return new MembersResult { Ok = false, Error = "No answer from GalsaTra." };
        var d = new MembersResult { Ok = r.Ok, Error = r.Error ?? "" };
        if (!d.Ok) return d;
        foreach (var m in r.List)
        {
            var raw = m.Name ?? "";
            int p = m.Presence;
            // A blank or whitespace-only name becomes "". Presence -1 maps Online to null
            // (unknown), 1 maps it to true, and any other non-negative value such as 2 maps it to
            // false.
            d.Members.Add(new MemberInfo { UserId = m.UserId ?? "", Name = raw.Trim().Length > 0 ? CoreSeamBridge.Workspace.DisplayName(raw) : "", Email = m.Email ?? "", Role = m.Role ?? "", Status = m.Status ?? "", Online = p >= 0 ? (p == 1) : null, LastSeenUtc = m.LastSeenUtc, JoinedUtc = CoreWorkspaceExtracts.Utc(m.JoinedUtc), LastActiveUtc = m.LastActivityUtc });
        }
        foreach (var inv in r.PendingInvites)
            d.Invites.Add(new InviteInfo { Id = inv.Id ?? "", Email = inv.Email ?? "", Role = inv.Role ?? "", InvitedBy = inv.InvitedBy ?? "", SentUtc = CoreWorkspaceExtracts.Utc(inv.SentUtc), ExpiresUtc = CoreWorkspaceExtracts.Utc(inv.ExpiresUtc) });
        return d;
    }

    // ---- Invite / revoke managers ----
    public Task<OpResult> InviteManagerAsync(string project, string email) => Task.Run(() =>
    {
        try
        {
            var session = CoreBoot.Session;
            var sc = SiteOf(project);
            ApiResponse api;
            // A missing session or a project that is not on this PC becomes a local failed
            // ApiResponse, so a single line builds the failure text with Describe.
            if (session == null || string.IsNullOrEmpty(session.Token))
                api = new ApiResponse { Ok = false, Message = "You must be signed in." };
            else if (sc == null)
                api = new ApiResponse { Ok = false, Message = "This project is not on this PC." };
            else
                api = AuthClient.InviteSend(session.Token, (email ?? "").Trim(), project, CoreSeamBridge.Workspace.ForAccount(project, sc.Pid), sc.Pr ?? "FTP", sc.En ?? "None", sc.Ho ?? "", sc.Po, sc.Us ?? "", sc.Ro ?? "/", null);
            return api != null && api.Ok ? OpResult.Done() : OpResult.Fail("The invitation was not sent: " + (api != null ? api.Describe() : "no answer from GalsaTra."));
        }
        catch (Exception ex) { return OpResult.Fail(Why(ex)); }
    });

    // Workspace Members: revoke one person's access, resolved through the last members list read.
    public Task<OpResult> RevokeAccessAsync(string project, string userId) => Task.Run(() =>
    {
        try
        {
            var session = CoreBoot.Session;
            if (session == null || string.IsNullOrEmpty(session.Token))
                return OpResult.Fail("You must be signed in.");
            MembersResult current;
            // Reads the list cached by GetMembersAsync. Without a prior successful read, or when
            // the id is not in that list, the revoke fails before any request is sent.
            lock (_lastMembers) _lastMembers.TryGetValue(project ?? "", out current);
            // Matches the user id with exact ordinal equality; the server call that follows takes
            // the cached member's email, not the id.
            MemberInfo m = current?.Members.FirstOrDefault(x => x.UserId == userId);
            if (m == null || string.IsNullOrEmpty(m.Email))
                return OpResult.Fail("GalsaTra could not revoke the access: this person is not in the list read from the server. Reload the page and try again.");
            ApiResponse rev = null;
            // A throw from the server call leaves rev null, and the failure then reads "no
            // answer."
            try { rev = AuthClient.RevokeCollaborator(session.Token, m.Email, project); } catch { }
            return rev != null && rev.Ok ? OpResult.Done() : OpResult.Fail("GalsaTra could not revoke the access: " + (rev != null ? rev.Describe() : "no answer."));
        }
        catch (Exception ex) { return OpResult.Fail(Why(ex)); }
    });

    // Workspace Members: revoke a pending invitation.
    public Task<OpResult> RevokeInviteAsync(string project, string inviteId) => Task.Run(() =>
    {
        try
        {
            var session = CoreBoot.Session;
            // An empty inviteId also returns the sign-in message, without sending a request.
            if (session == null || string.IsNullOrEmpty(session.Token) || string.IsNullOrEmpty(inviteId))
                return OpResult.Fail("You must be signed in.");
            ApiResponse rev = null;
            try { rev = AuthClient.InviteRevoke(session.Token, inviteId); } catch { }
            return rev != null && rev.Ok ? OpResult.Done() : OpResult.Fail("GalsaTra could not revoke the invitation: " + (rev != null ? rev.Describe() : "no answer."));
        }
        catch (Exception ex) { return OpResult.Fail(Why(ex)); }
    });

    // ---- Connections ----
    public Task<ConnectionsData> GetConnectionsAsync(string project)
    {
        return Task.Run(() =>
        {
            try
            {
                var sc = SiteOf(project);
                // With no local site there is nothing to show, so the screen fails at once instead
                // of showing server values alone.
                if (sc == null) return new ConnectionsData { Ok = false, Error = "This project is not on this PC." };
                // A failed server answer marks only the connection cell; the local hosting/database values still load.
                CoreSeamBridge.Workspace.Connections served = null;
                string bearer = Bearer;
                // Server state is fetched only when signed in and not a collaborator; otherwise
                // the screen shows local values and served stays null.
                if (bearer.Length > 0 && !CoreWorkspaceExtracts.IsCollaboratorOn(project))
                {
                    CoreSeamBridge.Workspace.Connections fetched = null;
                    try { fetched = CoreSeamBridge.Workspace.GetConnections(bearer, project); } catch { }
                    // A null reply, a reply that is not Ok, or one without state marks the
                    // connection cell with an error code: "transport" for a null reply, otherwise
                    // the reply's code.
                    if (fetched == null || !fetched.Ok || !fetched.HasState)
                    {
                        CoreSeamBridge.Workspace.ConnectionsMarkError(project, fetched == null ? "transport" : fetched.Code ?? "");
                        try { FO.Log("CONNECTIONS_GET_FAIL site=" + project + " code=" + (fetched == null ? "null" : fetched.Code) + " (avalonia)"); } catch { }
                    }
                    else
                    {
                        served = fetched;
                        CoreSeamBridge.Workspace.ConnectionsPut(project, fetched);
                        // A good reply is cached, then applied to the local site under ConfigLock,
                        // so the values read below already include it.
                        lock (CoreBoot.ConfigLock) CoreSeamBridge.Workspace.ConnectionsApplyToSite(sc, fetched);
                    }
                }
                // Ok stays true even when the server fetch failed; that failure shows only through
                // the marked connection cell.
                var d = new ConnectionsData { Ok = true, Hosting = HostingOf(project, sc, served) };
                lock (CoreBoot.ConfigLock) d.Databases = CoreWorkspaceExtracts.Databases(sc);
                return d;
            }
            catch (Exception ex) { return new ConnectionsData { Ok = false, Error = Why(ex) }; }
        });
    }
    /// <summary>
    /// sc must be non-null, because it is dereferenced without a check; GetConnectionsAsync returns
    /// before this call when the site is missing.
    /// </summary>
    internal static HostingInfo HostingOf(string project, SC sc, CoreSeamBridge.Workspace.Connections state)
    {
        var h = new HostingInfo();
        lock (CoreBoot.ConfigLock)
        {
            h.Configured = !string.IsNullOrEmpty(sc.Ho);
            h.Host = sc.Ho ?? "";
            h.Protocol = sc.Pr ?? "FTP";
            h.Encryption = sc.En ?? "";
            h.Port = sc.Po;
            h.Folder = sc.Ro ?? "";
            h.User = sc.Us ?? "";
            // The server's flag wins when present. Otherwise the password counts as stored when an
            // encrypted password exists or CredentialStatus equals "ServerManaged" in any case, so
            // "servermanaged" with an empty PaEnc gives true.
            h.PasswordStored = (state != null ? state.HostingPasswordStored : null) ??
                (!string.IsNullOrEmpty(sc.PaEnc) || string.Equals(sc.CredentialStatus, "ServerManaged", StringComparison.OrdinalIgnoreCase));
        }
        // -1 means there is no server revision, whether the fetch was skipped or failed.
        h.Revision = state != null && state.HasState ? state.Revision : -1;
        // Only the first problem that is not "mysql" is shown; database problems are left to the
        // database rows.
        foreach (var pr in CoreSeamBridge.Workspace.Problems(project ?? ""))
            if (pr.Kind != "mysql") { h.Problem = pr.Message; break; }
        h.LastCheckedUtc = CoreSeamBridge.Workspace.LastFtpUtc(project ?? "");
        return h;
    }

    // Test works without typing a password when the server vault keeps the FTP credential.
    public Task<HostingTest> TestHostingAsync(string project, HostingInfo hosting, string password)
    {
        return Task.Run(() =>
        {
            // The result starts at its defaults, so each early return below reports a failed test
            // with only Detail set.
            var t = new HostingTest();
            try
            {
                hosting = hosting ?? new HostingInfo();
                string ho = (hosting.Host ?? "").Trim(), us = (hosting.User ?? "").Trim();
                string typed = password ?? "";
                string en = string.IsNullOrEmpty(hosting.Encryption) ? "None" : hosting.Encryption;
                string ro = (hosting.Folder ?? "").Trim();
                // Host and user are checked after trimming, so values made only of spaces count as
                // missing.
                if (ho == "" || us == "") { t.Detail = "Enter the server and the user first."; return t; }
                var sc = SiteOf(project);
                bool vaultFtp = false;
                // The vault is consulted only when no password was typed and the project is
                // configured locally; a typed password always takes the direct path.
                if (string.IsNullOrWhiteSpace(typed) && !string.IsNullOrEmpty(project) && sc != null)
                {
                    var vaultAnswer = CoreWorkspaceExtracts.VaultAnswerFor(project, sc, Bearer);
                    vaultFtp = CoreSeamBridge.Workspace.KeepsVaultFtp(project, sc, ho, us, vaultAnswer);
                }
                if (string.IsNullOrWhiteSpace(typed) && !vaultFtp) { t.Detail = "Enter the password to test the connection."; return t; }
                string bearer = Bearer;
                // The vault path needs a token because the server runs the test; without one the
                // user is asked to sign in.
                if (vaultFtp && bearer.Length == 0) { t.Detail = "Sign in to GalsaTra to test the saved connection."; return t; }
                string wire = CoreSeamBridge.Workspace.Wire(project ?? "");
                var sw = System.Diagnostics.Stopwatch.StartNew();
                if (vaultFtp)
                {
                    // The server vault holds the FTP password and runs the listing itself.
                    ApiResponse a = RemoteApi.PostJson("/agent/ftp/exec.php",
                        "{\"project_id\":" + CoreSeamBridge.Json.Q(wire) + ",\"op\":\"LIST\",\"path\":\"/\",\"limit\":1}", bearer, 30000);
                    // The elapsed time covers the whole server round trip, and Ok depends only on
                    // whether the reply is Ok.
                    t.Ms = sw.ElapsedMilliseconds;
                    t.Ok = a != null && a.Ok;
                    t.Detail = t.Ok ? "saved credential" : (a != null ? a.Describe() : "no answer");
                }
                else
                {
                string got = null;
                var done = new System.Threading.ManualResetEventSlim(false);
                // The test runs on its own background thread so the wait below can stop after a
                // fixed time; on a timeout that thread keeps running and its result is ignored. An
                // empty folder is sent as "/".
                new System.Threading.Thread(() => { try { got = FO.Test(new SC { Ho = ho, Po = hosting.Port, Us = us, Pa = typed, En = en, Ro = string.IsNullOrEmpty(ro) ? "/" : ro }); } catch (Exception exp) { got = "ERR|" + exp.Message; } finally { try { done.Set(); } catch { } } }) { IsBackground = true }.Start();
                bool ok = false; try { ok = done.Wait(20000); } catch { }
                t.Ms = sw.ElapsedMilliseconds;
                if (!ok) t.Detail = "no answer from the FTP server within 20 s";
                else { string[] gp = (got ?? "ERR|").Split(new[] { '|' }, 2); t.Ok = gp[0] == "OK"; t.Detail = t.Ok ? "" : (gp.Length > 1 ? gp[1] : "the test failed"); }
                }
            }
            catch (Exception ex) { t.Ok = false; t.Detail = ex.Message; }
            // Exceptions are caught above, so this method always returns a HostingTest and the
            // task does not fault.
            return t;
        });
    }

    // Project Info "Save": the core store decides.
    public Task<OpResult> SaveHostingAsync(string project, HostingInfo hosting, string password)
    {
        // The token is read on the calling thread before Task.Run, so the save uses the session
        // that existed when Save was clicked.
        string bearer = Bearer;
        return Task.Run(() =>
        {
            // The callee receives hosting.Clone() rather than the caller's object, and a null
            // hosting stays null.
            try { return CoreHostingSave.Save(project, hosting != null ? hosting.Clone() : null, password, bearer, SetStatus); }
            catch (Exception ex) { return OpResult.Fail(Why(ex)); }
        });
    }

    // ---- Server-managed project CRUD support (owner/admin surfaces) ----
    public bool ManagesProject(string project)
        => !CoreWorkspaceExtracts.IsCollaboratorOn(project);

    public bool NotRegisteredOnServer(string project)
    {
        // Any throw reads as registered (false), so callers then behave as for a registered
        // project.
        try { return NotRegisteredOnServer(project, SiteOf(project)); }
        catch { return false; }
    }

    // Server FTP editing authority block reason for a selected project; null means allowed.
    public string ConnectionsEditBlockedReason(string project)
    {
        // A throw returns Why's text as the reason, so the edit shows as blocked rather than
        // allowed.
        try { return CoreSeamBridge.Workspace.ConnectionsEditBlockedReason(project ?? ""); }
        catch (Exception ex) { return Why(ex); }
    }

    // Database Password button: resolve the password field for the row from the credential vault.
    public Task<DbVaultField> DatabasePasswordFieldAsync(string project, DatabaseInfo db)
    {
        string bearer = Bearer;
        return Task.Run(() =>
        {
            // Returns an empty field when there is no row, no stored password or no project,
            // without asking the vault.
            if (db == null || !db.PasswordStored || string.IsNullOrEmpty(project)) return new DbVaultField();
            // OrigLabel names the vault entry when set; otherwise the row's name is used.
            string label = string.IsNullOrEmpty(db.OrigLabel) ? (db.Name ?? "") : db.OrigLabel;
            try { return CoreWorkspaceExtracts.MySqlVaultField(CredentialVaultClient.Info(bearer, project), label); }
            catch (Exception ex) { return CoreWorkspaceExtracts.MySqlVaultField(new CredentialVaultClient.VaultInfo { Error = "ex:" + ex.Message }, label); }
        });
    }

    // Test asks the server with exactly what is on screen (host, user, typed-or-empty password).
    public Task<DbProbe> ProbeDatabaseAsync(string project, string host, string user, string password)
    {
        string bearer = Bearer;
        return Task.Run(() =>
        {
            var d = new DbProbe();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            CredentialVaultClient.DbTestResult r = null;
            // The port is fixed at 3306 and the password is sent as typed, empty included; this
            // method has no port parameter.
            try { r = CredentialVaultClient.TestDb(bearer, host ?? "", user ?? "", 3306, "", password ?? "", project ?? ""); }
            catch (Exception ex) { d.Exception = ex.Message; }
            d.Ms = sw.ElapsedMilliseconds;
            // Null is set whenever no result came back, including after a throw, in which case
            // Exception also holds the message.
            if (r == null) { d.Null = true; return d; }
            d.Ok = r.Ok; d.ServerVersion = r.ServerVersion ?? ""; d.Error = r.Error ?? ""; d.Code = r.Code ?? ""; d.Via = r.Via ?? ""; d.Transport = r.Transport;
            return d;
        });
    }

    // Ping a database connection; runs on a thread-pool thread.
    public Task<DbPing> PingDatabaseAsync(string project, string connectionId)
    {
        string bearer = Bearer;
        return Task.Run(() =>
        {
            try
            {
                // The ping body is built from the project and connection id, with nulls turned
                // into "".
                string body = DatabaseRules.PingBody(project ?? "", connectionId ?? "");
                var r = CoreDatabaseSave.DbExec(bearer, body);
                if (r == null) return new DbPing { Null = true };
                string raw = r.RawData ?? "";
                // Has1045 is a plain substring test on the raw reply, so "1045" anywhere in the
                // data sets it.
                return new DbPing { Ok = r.Ok, Error = r.Error ?? "", Has1045 = raw.IndexOf("1045", StringComparison.Ordinal) >= 0 };
            }
            catch (Exception ex) { return new DbPing { Exception = ex.Message }; }
        });
    }

    public Task<DbSaveOutcome> SaveDatabaseAsync(string project, DatabaseChange change, Action<string> status)
    {
        // The token is read before the task starts, and the status callback is passed through
        // unchanged, with no switch back to the UI thread here.
        string bearer = Bearer;
        return Task.Run(() =>
        {
            try { return CoreDatabaseSave.Save(project, change, bearer, status); }
            catch (Exception ex) { return new DbSaveOutcome { Ok = false, Error = Why(ex) }; }
        });
    }

    // Settings: ask the server, wait for its change notice, then read.
    public Task<SettingsData> GetSettingsAsync(string project)
    {
        return Task.Run(async () =>
        {
            try
            {
                // Continuations run asynchronously, so completing the task from the notifier's
                // thread does not run the rest of this method inline on that thread.
                var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                // Only a notice whose name matches the project, ignoring case, completes the wait.
                Action<string> h = s => { if (string.Equals(s, project, StringComparison.OrdinalIgnoreCase)) tcs.TrySetResult(true); };
                // The handler is attached before the refresh, so a notice raised during
                // RefreshPrefsNow is not missed, and the finally always detaches it.
                CoreSeamBridge.Workspace.AddPrefsChanged(h);
                try
                {
                    CoreSeamBridge.Workspace.RefreshPrefsNow(project);
                    // Without an account or a project the refresh asks nothing and sends no notice.
                    if (!string.IsNullOrEmpty(CoreSeamBridge.Workspace.PrefsBearerNow()) && !string.IsNullOrEmpty(project))
                        await System.Threading.Tasks.Task.WhenAny(tcs.Task, System.Threading.Tasks.Task.Delay(15000)).ConfigureAwait(false);
                }
                finally { CoreSeamBridge.Workspace.RemovePrefsChanged(h); }
                // A timeout is not treated as a failure: the values are read in any case, and
                // without a notice they are the ones already held.
                var notify = CoreSeamBridge.Workspace.PrefsNotifyValues(project ?? "");
                return new SettingsData
                {
                    Ok = true,
                    NotificationsOn = CoreSeamBridge.Workspace.PrefsNotificationsOn(project ?? ""),
                    // The page reads each box by its category (chats, …), the core keys it notify_chats, ….
                    Notify = SettingsData.NotifyCategories.ToDictionary(c => c, c => notify[CoreSeamBridge.Workspace.PrefsNotifyKeyOf(c)]),
                    Editable = CoreSeamBridge.Workspace.PrefsEditable(project ?? ""),
                    WindowsOffLine = ""
                };
            }
            catch (Exception ex) { return new SettingsData { Ok = false, Error = Why(ex) }; }
        });
    }

    // Notifications on/off: write, wait for the change notices, then re-read.
    public Task<OpResult> SetNotificationsAsync(string project, bool on)
    {
        return Task.Run(async () =>
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            // With an account, two notices for the project end the wait; without one, a single
            // notice does.
            int need = string.IsNullOrEmpty(CoreSeamBridge.Workspace.PrefsBearerNow()) ? 1 : 2;
            int seen = 0;
            // The counter is incremented atomically because notices can arrive on different
            // threads; each notice for the project counts once.
            Action<string> h = s => { if (string.Equals(s, project, StringComparison.OrdinalIgnoreCase) && System.Threading.Interlocked.Increment(ref seen) >= need) tcs.TrySetResult(true); };
            CoreSeamBridge.Workspace.AddPrefsChanged(h);
            try
            {
                CoreSeamBridge.Workspace.PrefsSet(project ?? "", "notifications", on);
                // The wait runs to the notice count or the timeout, whichever comes first; a
                // timeout is not itself a failure.
                await System.Threading.Tasks.Task.WhenAny(tcs.Task, System.Threading.Tasks.Task.Delay(45000)).ConfigureAwait(false);
            }
            catch (Exception ex) { return OpResult.Fail(Why(ex)); }
            finally { CoreSeamBridge.Workspace.RemovePrefsChanged(h); }
            // The re-read is truth.
            if (CoreSeamBridge.Workspace.PrefsNotificationsOn(project ?? "") == on) return OpResult.Done();
            // The outcome comes from the re-read value, and the offline flag chooses between the
            // two failure texts.
            return OpResult.Fail(CoreSeamBridge.Workspace.PrefsOffline
                ? "Offline: this choice is shared by everyone who manages the project, so changing it needs the GalsaTra server."
                : "Not saved: the GalsaTra server kept the project's current choice.");
        });
    }

    // Per-category notification toggles: same round trip as SetNotificationsAsync.
    public Task<OpResult> SetNotifyAsync(string project, string category, bool on)
    {
        return Task.Run(async () =>
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            // Same notice count as SetNotificationsAsync: two with an account, one without.
            int need = string.IsNullOrEmpty(CoreSeamBridge.Workspace.PrefsBearerNow()) ? 1 : 2;
            int seen = 0;
            Action<string> h = s => { if (string.Equals(s, project, StringComparison.OrdinalIgnoreCase) && System.Threading.Interlocked.Increment(ref seen) >= need) tcs.TrySetResult(true); };
            CoreSeamBridge.Workspace.AddPrefsChanged(h);
            try
            {
                // The category is converted to the core's key before writing, as GetSettingsAsync
                // does when reading.
                CoreSeamBridge.Workspace.PrefsSetNotify(project ?? "", CoreSeamBridge.Workspace.PrefsNotifyKeyOf(category), on);
                await System.Threading.Tasks.Task.WhenAny(tcs.Task, System.Threading.Tasks.Task.Delay(45000)).ConfigureAwait(false);
            }
            catch (Exception ex) { return OpResult.Fail(Why(ex)); }
            finally { CoreSeamBridge.Workspace.RemovePrefsChanged(h); }
            // TryGetValue leaves v false when the key is missing, so turning a category off
            // reports success even if the core holds no such key.
            bool v; CoreSeamBridge.Workspace.PrefsNotifyValues(project ?? "").TryGetValue(CoreSeamBridge.Workspace.PrefsNotifyKeyOf(category), out v);
            if (v == on) return OpResult.Done();
            return OpResult.Fail(CoreSeamBridge.Workspace.PrefsOffline
                ? "Offline: this choice is shared by everyone who manages the project, so changing it needs the GalsaTra server."
                : "Not saved: the GalsaTra server kept the project's current choice.");
        });
    }

    // Remove/Leave follow the same exit decision as the projects list; a refused gesture makes no request.
    internal static GalsaTra.App.Areas.Projects.ProjectExit ExitNow(string project, bool notRegistered) => GalsaTra.App.Areas.Projects.CoreProjectRoles.ExitOn(project, notRegistered);

    /// <summary>
    /// Needs the projects service, a name and an existing project. Anything else returns false
    /// without asking the user or the server.
    /// </summary>
    public Task<bool> RequestRemoveProject(string project, Avalonia.Visual owner)
    {
        GalsaTra.App.Areas.Projects.IProjectsService projects = ProjectsService();
        if (projects == null || string.IsNullOrEmpty(project) || !projects.ProjectExists(project)) return Task.FromResult(false);
        // The exit must be Remove; Leave is logged as not_owner and anything else as role_unknown,
        // and neither sends a request.
        GalsaTra.App.Areas.Projects.ProjectExit exit = ExitNow(project, NotRegisteredOnServer(project, SiteOf(project)));
        if (exit != GalsaTra.App.Areas.Projects.ProjectExit.Remove)
        {
            try { FO.Log("SETTINGS_REMOVE_REFUSED site=" + project + " reason=" + (exit == GalsaTra.App.Areas.Projects.ProjectExit.Leave ? "not_owner" : "role_unknown") + " (avalonia)"); } catch { }
            return Task.FromResult(false);
        }
        // A collaborator check chooses leaving over deleting inside the remove flow, whose status
        // bar and navigator may be null without a hub.
        bool leaveInsteadOfDelete = CoreWorkspaceExtracts.IsCollaboratorOn(project);
        return GalsaTra.App.Areas.Projects.ProjectExitFlow.RemoveAsync(owner, projects, _hub?.TryGet<IStatusBar>(), _hub?.TryGet<INavigator>(), project, leaveInsteadOfDelete);
    }

    /// <summary>
    /// Unlike remove, this does not check that the project exists locally before deciding the exit.
    /// </summary>
    public Task<bool> RequestLeaveProject(string project, Avalonia.Visual owner)
    {
        GalsaTra.App.Areas.Projects.IProjectsService projects = ProjectsService();
        if (projects == null || string.IsNullOrEmpty(project)) return Task.FromResult(false);
        // The exit must be Leave; Remove is logged as owner and anything else as role_unknown, and
        // neither sends a request.
        GalsaTra.App.Areas.Projects.ProjectExit exit = ExitNow(project, NotRegisteredOnServer(project, SiteOf(project)));
        if (exit != GalsaTra.App.Areas.Projects.ProjectExit.Leave)
        {
            try { FO.Log("SETTINGS_LEAVE_REFUSED site=" + project + " reason=" + (exit == GalsaTra.App.Areas.Projects.ProjectExit.Remove ? "owner" : "role_unknown") + " (avalonia)"); } catch { }
            return Task.FromResult(false);
        }
        return GalsaTra.App.Areas.Projects.ProjectExitFlow.LeaveAsync(owner, projects, _hub?.TryGet<IStatusBar>(), _hub?.TryGet<INavigator>(), project);
    }

    private GalsaTra.App.Areas.Projects.IProjectsService ProjectsService()
    {
        // A null hub or a throw from the lookup gives null, which both exit requests treat as a
        // refusal.
        try { return _hub?.TryGet<GalsaTra.App.Areas.Projects.IProjectsService>(); } catch { return null; }
    }
}

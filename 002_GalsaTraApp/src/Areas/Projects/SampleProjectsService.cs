/*
 * Simulates the projects backend in memory so the projects screen runs without a server. LoadAsync
 * rebuilds the list on every call from the fixed sample projects, filtered through the shared
 * _removed, _created and _invitesDone sets, so accept, decline, remove, leave and create change
 * what the next load returns. Each of those mutators raises Changed so the screen reloads. Answers
 * are delayed by Latency through Later, and HoldRefresh, HoldHostingTest and SearchGate let tests
 * freeze or pace single calls. Search, the hosting test and remote folder listing answer from
 * small fixed tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Projects
{
    /// <summary>
    /// An in-memory, deterministic projects service: remove, leave and accept really
    /// change the list.
    /// </summary>
    public sealed class SampleProjectsService : IProjectsService
    {
        /// <summary>
        /// A fixed clock handed to every loaded list, so relative times such as "48 min ago" render
        /// the same on every run.
        /// </summary>
        public static readonly DateTime NowUtc = new DateTime(2026, 11, 11, 15, 30, 0, DateTimeKind.Utc);

        /// <summary>How long the sample server takes to answer.</summary>
        public TimeSpan Latency = TimeSpan.FromMilliseconds(600);

        /// <summary>
        /// Picks which canned answer LoadAsync gives (SampleScenario in ProjectsPage.States.cs); Full is
        /// the enum's first member, so a service whose Scenario is never set lists the projects.
        /// </summary>
        public SampleScenario Scenario;
        /// <summary>
        /// Only RefreshFromCloudAsync reads this; LoadAsync answers the same whether signed in or
        /// not.
        /// </summary>
        public bool SignedIn = true;
        /// <summary>
        /// Raised synchronously before the delayed result is handed back, so a listener that
        /// reloads at once already sees the change.
        /// </summary>
        public event Action Changed;
        public bool IsSignedIn { get { return SignedIn; } }

        /// <summary>
        /// When true, <see cref="TestHostingAsync"/> never completes, so the screenshot
        /// fixtures can keep their loading screens frozen.
        /// </summary>
        public bool HoldHostingTest;

        /// <summary>
        /// Names removed or left, compared ignoring case; LoadAsync, ExitNow and ProjectExists skip
        /// sample projects listed here, and only CreateProjectAsync takes a name back out.
        /// </summary>
        readonly HashSet<string> _removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Invite ids that were accepted or declined; LoadAsync drops matching invitations after
        /// building the list.
        /// </summary>
        readonly HashSet<string> _invitesDone = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names added by create or accept, in call order; AcceptInviteAsync appends without
        /// checking, so a name can occur twice.
        /// </summary>
        readonly List<string> _created = new List<string>();

        /// <summary>Every <see cref="NoteProjectVisit"/> call, oldest first, for tests to inspect.</summary>
        public readonly List<string> Visits = new List<string>();

        /// <summary>Makes <see cref="RefreshFromCloudAsync"/> never complete.</summary>
        public bool HoldRefresh;

        /// <summary>
        /// FindExisting builds each project's local folder under this fixed path.
        /// </summary>
        public string BaseDir
        {
            get { return @"C:\Users\example\AppData\Local\GalsaTra"; }
        }

        /// <summary>
        /// Builds new items on every call, so changing a returned item never reaches later loads,
        /// ExitNow or ProjectExists.
        /// </summary>
        public static List<ProjectItem> SampleProjects()
        {
            return new List<ProjectItem>
            {
                new ProjectItem { Name = "www.example.com", SomeoneWorking = true, UnreadBadge = "3",
                    SearchText = "www.example.com example.com Robin working now" },
                new ProjectItem { Name = "shop.example.org", UnreadBadge = "12", IsCollaborator = true,
                    SearchText = "shop.example.org example.org" },
                new ProjectItem { Name = "blog.example.net", NotConnected = true,
                    NotConnectedTitle = "Project not connected",
                    NotConnectedBody = "This project has no usable FTP credentials, so GalsaTra cannot connect to it.\r\n\r\nOpen the project settings and enter (or restore) the FTP server address, username and password. GalsaTra resumes observing once valid credentials are saved.",
                    SearchText = "blog.example.net example.net" },
                new ProjectItem { Name = "docs.example.com", StateLabel = "Banned", NotConnected = true,
                    IsCollaborator = true, NotConnectedTitle = "Project not connected",
                    NotConnectedBody = "Your access to this project has been revoked by the account owner.\r\n\r\nGalsaTra can no longer connect to it on your behalf. Ask the owner to re-share the project to restore access.",
                    StateTip = "Your access to this project was revoked by its owner.",
                    SearchText = "docs.example.com example.com" },
                new ProjectItem { Name = "api.example.org", StateLabel = "Not verified",
                    StateTip = "Last answer from the GalsaTra server about this project: 15:12 (18 min ago)",
                    SearchText = "api.example.org example.org" },
                new ProjectItem { Name = "staging.example.com",
                    SearchText = "staging.example.com example.com" },
            };
        }

        /// <summary>
        /// Wraps a value in a task that completes after Latency; with zero or negative Latency the
        /// task is already complete, so tests need not wait.
        /// </summary>
        Task<T> Later<T>(T value)
        {
            if (Latency <= TimeSpan.Zero)
                return Task.FromResult(value);
            // The continuation runs on the thread pool rather than on whatever scheduler is
            // current, such as a UI one.
            return Task.Delay(Latency).ContinueWith(_ => value, TaskScheduler.Default);
        }

        /// <summary>One canned search result per sample project; tests set <see cref="SearchGate"/>
        /// to make the round trip block, and read <see cref="Searches"/> to see how often it ran.</summary>
        public int Searches;
        /// <summary>
        /// When set, the search result is handed back only when the returned task finishes;
        /// ContinueWith runs on any completion, so a faulted or cancelled gate still delivers the
        /// result.
        /// </summary>
        public Func<string, Task> SearchGate;

        /// <summary>
        /// One row per (project, section): {site, section, kind, code, id, title}.
        /// </summary>
        static readonly string[][] SampleHits =
        {
            new[] { "www.example.com", "chats", "question", "K7P2XY", "T-1042", "Checkout fails on the payment step" },
            new[] { "www.example.com", "chats", "question", "M3QX7D", "T-1039", "Which PHP version runs on staging?" },
            new[] { "shop.example.org", "planning", "plan", "Q4HX2M", "RDM-CART", "Cart page loads in under one second" },
            new[] { "staging.example.com", "rules", "rule", "W9TP3K", "ENV-PHP", "Staging runs PHP 8.1" },
        };

        public Task<ProjectSearchResult> SearchAsync(string query)
        {
            string q = (query ?? "").Trim();
            // Queries shorter than 3 or longer than 200 characters answer null and are not counted
            // in Searches.
            if (!ProjectSearchResult.Worth(q))
                return Task.FromResult<ProjectSearchResult>(null);
            // Counted before the gate, so a search still blocked by SearchGate already counts.
            Searches++;
            var result = new ProjectSearchResult { Query = q, Ok = true };
            string[] words = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string[] row in SampleHits)
            {
                // Either the code itself, or every query word in the title.
                bool hit = string.Equals(row[3], q.TrimStart('#'), StringComparison.OrdinalIgnoreCase)
                    || words.All(w => row[5].IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!hit)
                    continue;
                List<ProjectSearchHit> list;
                // The first hit for a site creates its list and its zero total together, keeping
                // Hits and Totals keyed alike.
                if (!result.Hits.TryGetValue(row[0], out list))
                {
                    list = new List<ProjectSearchHit>();
                    result.Hits[row[0]] = list;
                    result.Totals[row[0]] = 0;
                }
                list.Add(new ProjectSearchHit { Section = row[1], Kind = row[2], Code = row[3], Id = row[4], Title = row[5] });
                result.Totals[row[0]]++;
            }
            Task gate = SearchGate != null ? SearchGate(q) : null;
            return gate != null ? gate.ContinueWith(_ => result, TaskScheduler.Default)
                                : Task.FromResult<ProjectSearchResult>(result);
        }

        /// <summary>
        /// Builds a fresh list each call from the fixed clock, the scenario and the shared state;
        /// the list claims a verification 48 minutes before NowUtc unless the scenario changes it.
        /// </summary>
        public Task<ProjectList> LoadAsync()
        {
            var now = NowUtc;
            var list = new ProjectList
            {
                NowUtc = now,
                TimeZone = TimeZoneInfo.Utc,
                LastVerifiedUtc = now.AddMinutes(-48),
            };

            switch (Scenario)
            {
                case SampleScenario.Loading:
                    // A task that nobody ever completes, so the screen stays in its loading state.
                    return new TaskCompletionSource<ProjectList>().Task;
                case SampleScenario.Error:
                    // A faulted task: awaiting the load throws this exception.
                    return Task.FromException<ProjectList>(
                        new System.InvalidOperationException("the GalsaTra server did not answer (timeout after 15 s)"));
                // Returns before any project is added, so even created projects are not shown in
                // this scenario.
                case SampleScenario.Empty:
                    return Task.FromResult(list);
                case SampleScenario.EmptyUnverified:
                    // MinValue stands for "never verified"; the unverified span starts 12 minutes
                    // before NowUtc.
                    list.LastVerifiedUtc = DateTime.MinValue;
                    list.UnverifiedSinceUtc = now.AddMinutes(-12);
                    list.UnverifiedLongEnough = true;
                    return Task.FromResult(list);
                // Last verified 3 h 5 min ago, unverified for the last 2 h 40 min; it breaks out
                // of the switch so the projects are still listed.
                case SampleScenario.Offline:
                    list.LastVerifiedUtc = now.AddHours(-3).AddMinutes(-5);
                    list.UnverifiedSinceUtc = now.AddHours(-2).AddMinutes(-40);
                    list.UnverifiedLongEnough = true;
                    break;
                case SampleScenario.WithInvites:
                    list.Invites.Add(new InviteItem { InviteId = "inv_sample_1", SiteName = "www.example.net",
                        Inviter = "owner@example.com", ExpiresUtc = "2026-11-25T00:00:00Z" });
                    break;
            }

            // Sample projects keep their fixed order, minus any in _removed.
            foreach (var p in SampleProjects())
                if (!_removed.Contains(p.Name))
                    list.Projects.Add(p);
            // Each created name goes to index 0, so the latest ends first: creating A then B shows
            // B, A, then the samples.
            foreach (var name in _created)
                list.Projects.Insert(0, new ProjectItem { Name = name, SearchText = name });
            // Runs after the invitation is added, so an accepted or declined invitation disappears
            // from later loads.
            list.Invites.RemoveAll(i => _invitesDone.Contains(i.InviteId));

            return Task.FromResult(list);
        }

        /// <summary>
        /// HoldRefresh is checked first, so it freezes even a signed-out refresh; a signed-out
        /// answer comes back at once without Latency. Otherwise the answer is Reachable with all
        /// counts zero, whatever the list holds.
        /// </summary>
        public Task<RefreshOutcome> RefreshFromCloudAsync()
        {
            if (HoldRefresh)
                return new TaskCompletionSource<RefreshOutcome>().Task;
            if (!SignedIn)
                return Task.FromResult(new RefreshOutcome { Result = RefreshOutcome.Kind.NotSignedIn });
            if (Scenario == SampleScenario.EmptyUnverified)
                return Later(new RefreshOutcome { Result = RefreshOutcome.Kind.Unreachable, Why = "the server did not answer (timeout)" });
            return Later(new RefreshOutcome { Result = RefreshOutcome.Kind.Reachable, CloudActiveCount = 0, InviteCount = 0, LocalCount = 0 });
        }

        /// <summary>
        /// Records "site|force" or "site|" under a lock on the list, so calls from several threads
        /// append one at a time.
        /// </summary>
        public void NoteProjectVisit(string site, bool force)
        {
            lock (Visits)
                Visits.Add(site + "|" + (force ? "force" : ""));
        }

        /// <summary>
        /// Marks the invitation done and adds its site as a created project, so the next load shows
        /// the site and not the invitation; null arguments are stored as empty strings.
        /// </summary>
        public Task<OperationResult> AcceptInviteAsync(string inviteId, string site)
        {
            _invitesDone.Add(inviteId ?? "");
            _created.Add(site ?? "");
            if (Changed != null) Changed();
            return Later(OperationResult.Done());
        }

        public Task<OperationResult> DeclineInviteAsync(string inviteId)
        {
            _invitesDone.Add(inviteId ?? "");
            if (Changed != null) Changed();
            return Later(OperationResult.Done());
        }

        /// <summary>
        /// Reports 50 before the simulated delay, 80 after it and 100 once the name is in _removed
        /// and dropped from _created, then raises Changed; progress may be null.
        /// </summary>
        public async Task<OperationResult> RemoveProjectAsync(string site, bool asManager, IProgress<int> progress)
        {
            IProgress<int> p = progress;
            if (p != null) p.Report(50);
            await Later(0);
            if (p != null) p.Report(80);
            _removed.Add(site ?? "");
            _created.RemoveAll(n => string.Equals(n, site, StringComparison.OrdinalIgnoreCase));
            if (p != null) p.Report(100);
            if (Changed != null) Changed();
            return OperationResult.Done();
        }

        /// <summary>
        /// Waits the simulated delay, then adds the name to _removed and raises Changed; unlike
        /// RemoveProjectAsync it reports no progress and leaves _created untouched.
        /// </summary>
        public async Task<OperationResult> LeaveProjectAsync(string site)
        {
            await Later(0);
            _removed.Add(site ?? "");
            if (Changed != null) Changed();
            return OperationResult.Done();
        }

        /// <summary>What removing or leaving <paramref name="site"/> would do right now.</summary>
        public ProjectExit? ExitNow(string site)
        {
            // A sample project still present gives its own Exit, so a collaborator's is Leave;
            // otherwise a created name gives Remove, and anything else gives the enum's default
            // value rather than null.
            var known = SampleProjects().FirstOrDefault(x => string.Equals(x.Name, site, StringComparison.OrdinalIgnoreCase) && !_removed.Contains(x.Name));
            if (known != null)
                return known.Exit;
            return _created.Any(n => string.Equals(n, site, StringComparison.OrdinalIgnoreCase))
                ? ProjectExit.Remove
                : default(ProjectExit);
        }

        /// <summary>
        /// A name counts when it is a sample project not in _removed, or when it is in _created;
        /// both comparisons ignore case.
        /// </summary>
        public bool ProjectExists(string name)
        {
            return SampleProjects().Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && !_removed.Contains(p.Name))
                || _created.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The two sample folders exercise both dialogs: one holds unregistered files,
        /// the other is registered.</summary>
        public ExistingEntry FindExisting(string name)
        {
            // Names not in the list have nothing to ask about, so the answer is null.
            if (!ProjectExists(name))
                return null;
            var folder = ProjectsRules.LocalFolderFor(BaseDir, name);
            // staging.example.com is the folder holding unregistered files (12 and 3 counted);
            // every other existing name answers as registered.
            if (string.Equals(name, "staging.example.com", StringComparison.OrdinalIgnoreCase))
                return new ExistingEntry { NotRegistered = true, Folder = folder, SyncFiles = 12, GalsatraFiles = 3 };
            return new ExistingEntry { NotRegistered = false, Folder = folder, SyncFiles = 1, GalsatraFiles = 0 };
        }

        /// <summary>A user containing "wrong" or a host containing "fail" is a rejected login.</summary>
        public Task<string> TestHostingAsync(HostingDraft d)
        {
            // A never-completing task, so the form stays on its testing screen.
            if (HoldHostingTest)
                return new TaskCompletionSource<string>().Task;
            // Example: user "wrong-user" or host "fail.example.net" answers "ERR|530 Login
            // incorrect."; anything else answers "OK". Null fields count as empty.
            bool badLogin = (d.User ?? "").IndexOf("wrong", StringComparison.OrdinalIgnoreCase) >= 0
                         || (d.Host ?? "").IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0;
            return Later(badLogin ? "ERR|530 Login incorrect." : "OK");
        }

        /// <summary>Adds the project to the in-memory list. Writes nothing anywhere.</summary>
        public Task<CreateOutcome> CreateProjectAsync(HostingDraft d, bool overwriteConfirmed)
        {
            // Clearing the removal first makes a removed sample project reappear on the next load;
            // only names that are not sample projects go into _created.
            _removed.Remove(d.Name ?? "");
            if (!_created.Contains(d.Name) && !SampleProjects().Any(p => p.Name == d.Name))
                _created.Add(d.Name);
            if (Changed != null) Changed();
            return Later(new CreateOutcome { Ok = true, ProjectName = d.Name });
        }

        /// <summary>A small fake tree of remote folders, enough to exercise navigation.</summary>
        static readonly Dictionary<string, string[]> Tree = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "/", new[] { "logs", "shop.example.org", "www.example.com" } },
            { "/www.example.com", new[] { "wp-admin", "wp-content", "wp-includes" } },
            { "/www.example.com/wp-content", new[] { "plugins", "themes", "uploads" } },
            { "/shop.example.org", new[] { "app", "pub", "var" } },
        };

        public Task<RemoteFolderListing> ListRemoteFoldersAsync(HostingDraft c, string path)
        {
            if ((c.User ?? "").IndexOf("wrong", StringComparison.OrdinalIgnoreCase) >= 0)
                return Later(new RemoteFolderListing { Error = "530 Login incorrect." });
            string p = string.IsNullOrEmpty(path) ? "/" : path;
            if (p.Length > 1)
                p = p.TrimEnd('/');
            string[] folders;
            var r = new RemoteFolderListing { Ok = true };
            if (Tree.TryGetValue(p, out folders))
                r.Folders.AddRange(folders);
            return Later(r);
        }
    }
}

/*
 * Exercises the core library with xUnit facts: JSON parsing and quoting, the reason catalog,
 * remote API address rules and test transport hooks, OTA envelope and file checks, persisted
 * update state, the tombstone queue, account isolation, agent grants, project row badges, unread
 * totals and logging. Many facts replace a static hook, such as RemoteApi.TestTransport,
 * ContentLanguage.Transport, OtaTrustState.DirOverride, CurrentCulture or environment variables,
 * and restore it in finally, so a failed assertion does not leak state into later tests. The
 * collection attribute puts this class in a named xUnit collection, and tests in one collection
 * are not run in parallel with each other. Process-wide stores are not reset; facts keep apart by
 * using GUID-based site, project and grant ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalsaTra;
using Xunit;

namespace GalsaTra.Tests;

// The core (004_GalsaTra): JSON, reason codes, the cloud client plumbing, OTA trust and the stores.
[Collection("GalsaTra environment")]
public class CoreTests
{
    /// <summary>
    /// The four variables InSandbox redirects and later restores; old[i] is indexed in parallel
    /// with this array.
    /// </summary>
    static readonly string[] Vars =
        { "GALSATRA_WORKSPACE_DIR", "GALSATRA_BUILD_DIR", "GALSATRA_RUNTIME_DIR", "GALSATRA_USER_DATA_DIR" };

    /// <summary>
    /// Each call makes a new uniquely named temp folder; nothing here deletes it afterward.
    /// </summary>
    static string NewDir()
    {
        // The "N" format gives 32 hex digits without hyphens, and [..10] keeps the first ten,
        // giving a name like gtc- followed by ten hex digits.
        var d = Path.Combine(Path.GetTempPath(), "gtc-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Runs the body with the data folder in a fresh sandbox, then restores the variables.</summary>
    static void InSandbox(Action<string> body)
    {
        var root = NewDir();
        // All four values are captured before any is changed, so finally can put back even an
        // unset variable; passing null to SetEnvironmentVariable removes it.
        var old = new string?[Vars.Length];
        for (int i = 0; i < Vars.Length; i++) old[i] = Environment.GetEnvironmentVariable(Vars[i]);
        try
        {
            // Each variable points at its own lowercased subfolder of root, e.g.
            // GALSATRA_USER_DATA_DIR becomes root/galsatra_user_data_dir; the folders themselves
            // are not created here.
            foreach (var v in Vars) Environment.SetEnvironmentVariable(v, Path.Combine(root, v.ToLowerInvariant()));
            // BaseDir is read only after the variables change, so the body receives the sandboxed
            // location.
            body(AppPaths.BaseDir);
        }
        finally
        {
            // Runs even when body throws, so other tests see the original variables.
            for (int i = 0; i < Vars.Length; i++) Environment.SetEnvironmentVariable(Vars[i], old[i]);
        }
    }

    [Fact]
    public void MiniJson_RefusesBrokenText_AndKeepsEscapesAcrossARoundTrip()
    {
        // A complete object followed by extra text is rejected with null, as is an unterminated
        // string.
        Assert.Null(MiniJson.Parse("{\"a\":1} trailing"));
        Assert.Null(MiniJson.Parse("{\"a\":\"open"));
        var o = MiniJson.ParseObject("{\"t\":\"caf\\u00e8 \\\"x\\\"\\n\",\"n\":-12.5e1,\"b\":false,\"z\":null}")!;
        Assert.Equal("cafè \"x\"\n", MiniJson.Str(o, "t"));
        Assert.Equal(-125, MiniJson.Num(o, "n"));
        // Str renders a boolean as its literal text and a JSON null as the empty string.
        Assert.Equal("false", MiniJson.Str(o, "b"));
        Assert.Equal("", MiniJson.Str(o, "z"));
        // Q must escape the tab, the U+0001 control character, the quotes and the backslash so
        // that parsing the quoted text yields the exact original.
        var back = MiniJson.ParseObject("{\"t\":" + MiniJson.Q("tab\there \u0001 \"q\" \\") + "}")!;
        Assert.Equal("tab\there \u0001 \"q\" \\", MiniJson.Str(back, "t"));
    }

    [Fact]
    public void ReasonCatalog_RegistryEntriesCarryTheirNamedFields_AndLookupsIgnoreCase()
    {
        // EnsureRegistered runs first so that entries added by the registry are present when Get
        // looks them up.
        ReasonCodeRegistry.EnsureRegistered();
        var died = ReasonCatalogV2.Get("cycle_died_silent");
        Assert.NotNull(died);
        Assert.Equal("heartbeat ancora vivo ma cycle_completed mancante", died.SupportNote);
        Assert.Equal("Apri Diagnostic Bundle", died.SuggestedAction);
        Assert.True(died.RequiresUserAction);
        Assert.Equal("raise_user_review_task", died.RecommendedCorrectionId);
        Assert.Equal(ReasonAudience.Both, died.Audience);
        Assert.Null(died.MigrationPhase);
        // Named arguments left out take AddV2's defaults.
        var hostLock = ReasonCatalogV2.Get("CYCLE_ABORTED_HOST_LOCK");
        Assert.Equal(ReasonAudience.Technical, hostLock.Audience);
        Assert.False(hostLock.RequiresUserAction);
        Assert.Equal("", hostLock.SuggestedAction);
        // Seeded by the catalog itself: phase "1", user action derived from the action text.
        var seeded = ReasonCatalogV2.Get("watcher_offline");
        Assert.Equal("1", seeded.MigrationPhase);
        Assert.True(seeded.RequiresUserAction);
        // An unknown name gives null rather than a placeholder entry, and the empty string is not
        // a known code.
        Assert.Null(ReasonCatalogV2.Get("no_such_reason"));
        Assert.False(ReasonCatalogV2.IsKnown(""));
    }

    [Fact]
    public void RemoteApi_TakesHttpOnlyForThisComputer_AndHttpsOnlyForTheCloud()
    {
        // BaseUrl is static process state, so it is saved here and restored in finally.
        string before = RemoteApi.BaseUrl;
        try
        {
            Assert.True(RemoteApi.SetBaseUrl("http://127.0.0.1:8765/api/"));
            Assert.Equal("http://127.0.0.1:8765/api", RemoteApi.BaseUrl);
            Assert.True(RemoteApi.IsAcceptableBaseUrl("http://localhost:9000"));
            Assert.True(RemoteApi.IsAcceptableBaseUrl("https://www.galsatra.example/api"));
            // Plain http is refused for a non-local host, and https is refused for a host other
            // than the accepted one.
            Assert.False(RemoteApi.SetBaseUrl("http://www.galsatra.example/api"));
            Assert.False(RemoteApi.SetBaseUrl("https://other.example/api"));
            // User info in the address, a query string, or a scheme other than http or https each
            // cause a refusal.
            Assert.False(RemoteApi.SetBaseUrl("http://user:pw@127.0.0.1:8765"));
            Assert.False(RemoteApi.SetBaseUrl("http://127.0.0.1:8765/api?x=1"));
            Assert.False(RemoteApi.SetBaseUrl("ftp://127.0.0.1"));
            // Refused calls leave the previously accepted value untouched.
            Assert.Equal("http://127.0.0.1:8765/api", RemoteApi.BaseUrl);
        }
        finally { RemoteApi.SetBaseUrl(before); }
    }

    [Fact]
    public void SuggestClient_PostsItsRequestWithTheContentLanguage_AndWordsAKnownRefusal()
    {
        // The language transport is static, so it is saved for the finally block.
        var oldLang = ContentLanguage.Transport;
        var sent = new List<string>();
        try
        {
            // The fake language endpoint answers with language "it"; EnsureInitial fetches through
            // it with a fresh random token, and that language later appears as content_language in
            // outgoing request bodies.
            ContentLanguage.Transport = (path, body, bearer) => new ApiResponse
            { Ok = true, HttpStatus = 200, RawBody = "{\"ok\":true,\"data\":{\"language\":\"it\",\"chosen\":true}}" };
            ContentLanguage.EnsureInitial("tok-" + Guid.NewGuid().ToString("N"));
            // Records method, path and body as one string, and answers every call with a
            // rate-limit refusal.
            RemoteApi.TestTransport = (method, path, body) =>
            {
                sent.Add(method + " " + path + " " + body);
                return "{\"ok\":false,\"code\":\"ERR_RATE_LIMIT\",\"message\":\"slow down\"}";
            };
            var res = SuggestClient.Dismiss("tok", "www.example.com", "planning", "SUG-1", "dup");
            Assert.False(res.Ok);
            Assert.Equal("ERR_RATE_LIMIT", res.Code);
            // For the known code ERR_RATE_LIMIT the client supplies its own wording instead of the
            // server's "slow down" message.
            Assert.Equal("Suggestions were refreshed a moment ago. Try again later.", res.Error);
            // Exactly one request is sent, with no retry after the refusal.
            var one = Assert.Single(sent);
            Assert.StartsWith("POST /coord/suggest.php ", one);
            // Cuts off the method and path prefix so that only the JSON body is parsed.
            var body = MiniJson.ParseObject(one.Substring("POST /coord/suggest.php ".Length))!;
            Assert.Equal("it", MiniJson.Str(body, "content_language"));
            Assert.Equal("www.example.com", MiniJson.Str(body, "project"));
            Assert.Equal("dismiss", MiniJson.Str(body, "action"));
            Assert.Equal("SUG-1", MiniJson.Str(body, "id"));
            Assert.Equal("dup", MiniJson.Str(body, "reason"));
        }
        finally
        {
            // Both hooks are cleared even on failure, so later tests use the real transports.
            RemoteApi.TestTransport = null;
            ContentLanguage.Transport = oldLang;
        }
    }

    [Fact]
    public void CloudAnswers_EscapesAndBracketsInsideStrings_AreReadAsTheServerMeantThem()
    {
        try
        {
            // The privacy notice and a refusal's message, as a server that escapes '/' and
            // accented letters sends them.
            RemoteApi.TestTransport = (method, path, body) => path.StartsWith("/privacy-notice.php", StringComparison.Ordinal)
                ? "{\"ok\":true,\"data\":{\"version\":\"3\",\"sha256\":\"" + new string('a', 64) + "\",\"title\":\"Privacy\",\"text\":\"Perch\\u00e9: https:\\/\\/galsatra.example\\/privacy\"}}"
                : "{\"ok\":false,\"code\":\"ERR_X\",\"message\":\"see https:\\/\\/galsatra.example\\/help\"}";
            AuthClient.GetPrivacyNotice(out var notice);
            Assert.Equal("Perch\u00e9: https://galsatra.example/privacy", notice!.Text);
            // Refusal messages go through the same decoding as data fields.
            Assert.Equal("see https://galsatra.example/help", RemoteApi.PostJson("/x.php", "{}", "tok", 1000).Message);

            // The observe walk keeps every file: a '}' or ']' inside a name ends neither the
            // object nor the array, and \uXXXX is the letter.
            RemoteApi.TestTransport = (method, path, body) =>
                "{\"ok\":true,\"complete\":true,\"files\":[{\"rel\":\"a}]b.php\",\"mtime\":1},{\"rel\":\"caf\\u00e9.php\",\"mtime\":2}],"
                + "\"unreadable_dirs\":[{\"path\":\"x}y\"},\"caf\\u00e9\"]}";
            var walk = AgentObserveClient.Walk("tok", "p1", "");
            Assert.True(walk.Ok);
            // Both files survive the walk, with their names intact and decoded.
            Assert.Equal(new[] { "a}]b.php", "caf\u00e9.php" }, walk.Files.ConvertAll(f => f.Rel));
            // unreadable_dirs accepts both an object with a path field and a bare string, and
            // keeps them in order.
            Assert.Equal(new[] { "x}y", "caf\u00e9" }, walk.UnreadableDirs);
        }
        finally { RemoteApi.TestTransport = null; }
    }

    [Fact]
    public void OtaTrust_RefusesWhatNoTrustedKeySigned_AndADownloadUnlikeItsManifest()
    {
        // Text that is not JSON fails to parse.
        Assert.False(OtaTrust.ParseEnvelope("not json").Ok);
        // update true without manifest_b64 and sig_b64 is reported as envelope_incomplete.
        Assert.Equal("envelope_incomplete", OtaTrust.ParseEnvelope("{\"update\":true,\"kid\":\"k1\"}").Error);
        // update false is valid on its own and means there is nothing to install.
        var none = OtaTrust.ParseEnvelope("{\"update\":false}");
        Assert.True(none.Ok);
        Assert.False(none.Update);
        var env = OtaTrust.ParseEnvelope("{\"update\":true,\"kid\":\"k-unknown\",\"manifest_b64\":\"e30=\",\"sig_b64\":\"AA==\"}");
        Assert.True(env.Ok);
        // Verification rejects an unknown kid and exposes no manifest, so nothing signed by an
        // unlisted key is ever read.
        var v = OtaTrust.VerifyEnvelope(env, "1.0.0.0", 0, DateTime.UtcNow);
        Assert.False(v.Ok);
        Assert.Equal("unknown_kid", v.Reason);
        Assert.Null(v.Manifest);

        // Only a file directly under AllowedReleasePrefix passes; another host, a query string or
        // a subfolder is refused.
        Assert.True(OtaTrust.IsAllowedReleaseUrl(OtaTrust.AllowedReleasePrefix + "GalsaTra-2.0.0.1.exe"));
        Assert.False(OtaTrust.IsAllowedReleaseUrl("http://updates.example/ota/releases/win/GalsaTra.exe"));
        Assert.False(OtaTrust.IsAllowedReleaseUrl(OtaTrust.AllowedReleasePrefix + "GalsaTra.exe?x=1"));
        Assert.False(OtaTrust.IsAllowedReleaseUrl(OtaTrust.AllowedReleasePrefix + "sub/GalsaTra.exe"));

        // The file holds the three bytes "abc", and the manifest takes its size and hash from that
        // same file, so the check returns null, meaning no problem.
        var file = Path.Combine(NewDir(), "dl.exe");
        File.WriteAllText(file, "abc");
        var m = new OtaManifest { Size = 3, Sha256 = OTAUtil.ComputeSHA256(file) };
        Assert.Null(OtaTrust.CheckDownloadedFile(file, m));
        // A size of 4 against the manifest's 3 is reported as size_mismatch.
        Assert.Equal("size_mismatch", OtaTrust.CheckSizeAndSha(4, m.Sha256, m));
        // "abd" has the same size but a different hash, so only the SHA-256 comparison catches it.
        File.WriteAllText(file, "abd");
        Assert.Equal("sha256_mismatch", OtaTrust.CheckDownloadedFile(file, m));
        // A path that does not exist is reported as file_missing, not as an exception.
        Assert.Equal("file_missing", OtaTrust.CheckDownloadedFile(file + ".gone", m));
    }

    [Fact]
    public void OtaTrustState_CommitsOnlyThePendingVersion_AndRemembersBadBuilds()
    {
        // DirOverride sends the persisted state to a throwaway folder and is restored afterward.
        string old = OtaTrustState.DirOverride;
        OtaTrustState.DirOverride = NewDir();
        try
        {
            // Records serial 42 as pending for version 2.1.0.0.
            OtaTrustState.SetPending(42, "2.1.0.0");
            // Committing a different version leaves the accepted serial at 0.
            OtaTrustState.CommitPending("2.0.9.0");
            Assert.Equal(0, OtaTrustState.LastAcceptedSerial);
            // The matching version commits serial 42 and clears the pending serial back to 0.
            OtaTrustState.CommitPending("2.1.0.0");
            Assert.Equal(42, OtaTrustState.LastAcceptedSerial);
            Assert.Equal(0, OtaTrustState.Load().PendingSerial);
            OtaTrustState.SetPending(43, "2.2.0.0");
            // Marking the pending version bad clears the pending serial but leaves the accepted
            // serial at 42.
            OtaTrustState.MarkBadLocal("2.2.0.0");
            Assert.True(OtaTrustState.IsBadLocal("2.2.0.0"));
            Assert.False(OtaTrustState.IsBadLocal("2.1.0.0"));
            Assert.Equal(0, OtaTrustState.Load().PendingSerial);
            Assert.Equal(42, OtaTrustState.LastAcceptedSerial);
        }
        finally { OtaTrustState.DirOverride = old; }
    }

    [Fact]
    public void PendingTombstones_SurviveInTheDataFolder_UntilTheServerConfirms()
    {
        InSandbox(baseDir =>
        {
            // The first two entries differ only in letter case and share an owner, so they
            // collapse into one; the stored entry keeps the later spelling "A.example".
            PendingTombstoneQueue.Enqueue(new PendingTombstoneQueue.Entry { SiteName = "a.example", LastError = "write_ahead_pre_delete", OwnerUserId = "u1" });
            PendingTombstoneQueue.Enqueue(new PendingTombstoneQueue.Entry { SiteName = "A.example", LastError = "timeout", OwnerUserId = "u1" });
            PendingTombstoneQueue.Enqueue(new PendingTombstoneQueue.Entry { SiteName = "b.example", OwnerUserId = "u2" });
            // The queue is written to .sync/pending_tombstones.json under the base folder as soon
            // as an entry is added.
            Assert.True(File.Exists(Path.Combine(baseDir, ".sync", "pending_tombstones.json")));
            Assert.Equal(2, PendingTombstoneQueue.ListAll().Count);

            // The sender always fails and only u1's entries are tried: none is confirmed,
            // RetryAttempts rises to 1, and LastError takes the sender's error text.
            int n = PendingTombstoneQueue.Drain((PendingTombstoneQueue.Entry e, out string err) => { err = "ERR_X"; return false; }, "u1", null);
            Assert.Equal(0, n);
            var a = PendingTombstoneQueue.ListAll().Find(e => e.SiteName == "A.example")!;
            Assert.Equal(1, a.RetryAttempts);
            Assert.Equal("ERR_X", a.LastError);

            var seen = new List<string>();
            // The sender now succeeds, but only u1's single entry reaches it; that entry is
            // removed and u2's entry stays queued.
            n = PendingTombstoneQueue.Drain((PendingTombstoneQueue.Entry e, out string err) => { seen.Add(e.SiteName); err = ""; return true; }, "u1", e => true);
            Assert.Equal(1, n);
            Assert.Equal(new[] { "A.example" }, seen);
            var left = Assert.Single(PendingTombstoneQueue.ListAll());
            Assert.Equal("b.example", left.SiteName);
        });
    }

    [Fact]
    public void AccountSwitch_HidesThePreviousAccountsProjects_AndGivesBackTheNewOnes()
    {
        var baseDir = NewDir();
        var cfg = new AC();
        cfg.Sites["mine.example"] = new SC { Fo = "/home/me/mine" };
        // The first login records user-a as the last user and keeps the existing project.
        var first = AccountIsolation.ApplyOnLogin(cfg, baseDir, "user-a", "test");
        Assert.Equal("first_login", first.Kind);
        Assert.Equal("user-a", cfg.LastUserId);
        Assert.Single(cfg.Sites);

        // Switching to user-b hides the one project, empties Sites and asks for the registry cache
        // to be reset.
        var sw = AccountIsolation.ApplyOnLogin(cfg, baseDir, "user-b", "test");
        Assert.Equal("account_switch", sw.Kind);
        Assert.False(sw.HideFailed);
        Assert.Equal(1, sw.Hidden);
        Assert.Empty(cfg.Sites);
        Assert.True(sw.ResetRegistryCache);

        // Returning to user-a restores the hidden project name together with its stored field
        // value.
        var back = AccountIsolation.ApplyOnLogin(cfg, baseDir, "user-a", "test");
        Assert.Equal(new List<string> { "mine.example" }, back.Restored);
        Assert.Equal("/home/me/mine", cfg.Sites["mine.example"].Fo);
        // Once the restored names are removed from the hidden list, a further login by the same
        // user reports "none".
        HiddenProjects.Remove(baseDir, "user-a", back.Restored);
        Assert.Empty(HiddenProjects.Of(baseDir, "user-a"));
        Assert.Equal("none", AccountIsolation.ApplyOnLogin(cfg, baseDir, "user-a", "test").Kind);
    }

    [Fact]
    public void AgentGrants_EndedGrantsStayReadableButNeverLive()
    {
        // Random ids keep this grant apart from others in the process-wide store.
        string id = "agt_" + Guid.NewGuid().ToString("N");
        string project = "p-" + Guid.NewGuid().ToString("N")[..8];
        // An empty final argument gives a live grant, while the second grant below, given a
        // timestamp one minute in the past, is not live.
        var g = AgentGrantStore.RecreateFromPersisted(id, "cloud-" + id, project, "", "write", "fix", "u1", true, false,
            new List<string> { "docs" }, new List<string> { "STOR" }, 900, 10, 1000, "");
        Assert.NotNull(g);
        Assert.True(g.IsLive);
        // Looking up the project under its uppercase id still finds the grant.
        Assert.Same(g, AgentGrantStore.GetLiveGrantForProject(project.ToUpperInvariant()));
        Assert.Contains(g, AgentGrantStore.SnapshotLiveCloudGrants());
        Assert.True(g.Permits("STOR", "docs/a.txt"));

        // Revoking keeps the grant retrievable with status "revoked" and its reason, but it is no
        // longer live or listed for its project.
        AgentGrantStore.Revoke(id, "violation:X");
        Assert.False(g.IsLive);
        Assert.Same(g, AgentGrantStore.Get(id));
        Assert.Equal("revoked", g.Status);
        Assert.Equal("violation:X", g.RevokeReason);
        Assert.Null(AgentGrantStore.GetLiveGrantForProject(project));
        Assert.DoesNotContain(project, AgentGrantStore.SnapshotLiveProjectIds());

        string past = "agt_" + Guid.NewGuid().ToString("N");
        var old = AgentGrantStore.RecreateFromPersisted(past, "", project, "a", "read", "", "", false, false, null, null, 900, 0, 0,
            DateTime.UtcNow.AddMinutes(-1).ToString("o"));
        Assert.False(old.IsLive);
        // SweepExpired changes the past-dated grant's status to "expired".
        AgentGrantStore.SweepExpired();
        Assert.Equal("expired", AgentGrantStore.Get(past).Status);
    }

    [Fact]
    public void AgentWrite_BesideAServerOwnedFolder_IsNotRefusedAsServerOwned()
    {
        var sync = NewDir();
        // Marks everything under cache/ in the sync folder as server-owned.
        ServerOwnedPolicy.Add(sync, "cache/**");
        string id = "agt_" + Guid.NewGuid().ToString("N");
        var grant = AgentGrantStore.RecreateFromPersisted(id, "", "p-" + id[4..12], "", "write", "", "u1", true, false,
            null, null, 900, 0, 0, "");
        var st = new AgentProjectState { SyncDir = sync };
        Assert.Equal("SERVER_OWNED_FILE", AgentAuthorizationCore.Authorize("STOR", "cache/x.php", grant, st).Code);
        // A write inside cache, and removing the cache folder itself, are both refused as
        // server-owned.
        Assert.Equal("SERVER_OWNED_FILE", AgentAuthorizationCore.Authorize("RMD", "cache", grant, st).Code);
        // A sibling file whose name only begins with "cache" is allowed, shown by the empty code.
        Assert.Equal("", AgentAuthorizationCore.Authorize("STOR", "cache_notes.php", grant, st).Code);
        // The grant is revoked so it does not stay live in the shared store.
        AgentGrantStore.Revoke(id, "test");
    }

    [Fact]
    public void ProjectRowBadge_FollowsRevocationGrantAndFreshness()
    {
        var now = DateTime.UtcNow;
        // The first flag wins: "Banned" is shown even when the second flag is also set.
        Assert.Equal("Banned", CoordBusyStore.BadgeLabel(true, true, null, now));
        Assert.Equal("Workflow", CoordBusyStore.BadgeLabel(false, true, null, now));
        string site = "s-" + Guid.NewGuid().ToString("N")[..8];
        CoordBusyStore.Set(site, true, "ana", "", 0, "", "", "", "");
        var busy = CoordBusyStore.Get(site);
        Assert.Equal("Workflow", CoordBusyStore.BadgeLabel(false, false, busy, DateTime.UtcNow));
        // A failed poll at now with reason "timeout" makes the row "Not verified" five minutes
        // later, and the explanation includes that reason.
        CoordBusyStore.NotePoll(false, "timeout", now);
        Assert.Equal("Not verified", CoordBusyStore.BadgeLabel(false, false, busy, DateTime.UtcNow.AddMinutes(5)));
        Assert.Contains("timeout", CoordBusyStore.NotVerifiedWhy(busy, DateTime.UtcNow));
        // A successful poll restores the shared poll state for other tests.
        CoordBusyStore.NotePoll(true, "", now);
        // Zero shows nothing, the capped flag adds "+" even below the limit, and 250 is shown as
        // "99+".
        Assert.Equal("", UnreadStore.BadgeText(0, false));
        Assert.Equal("7+", UnreadStore.BadgeText(7, true));
        Assert.Equal("99+", UnreadStore.BadgeText(250, false));
    }
    [Fact]
    public void CoordinationSummary_FillsTheRowsStateAndLatestActivity()
    {
        string site = "c-" + Guid.NewGuid().ToString("N")[..8] + ".example";
        var rx = DateTime.UtcNow;
        string ts = rx.AddMinutes(-3).ToString("o");
        string raw = "{\"ok\":true,\"data\":{\"projects\":[{\"site_name\":\"" + site + "\",\"busy\":1,\"busy_by\":\"ana\","
            + "\"latest_seq\":7,\"latest_type\":\"file_modified\",\"latest_other_ts\":\"" + ts + "\",\"latest_other_type\":\"file_modified\","
            + "\"latest_other_actor\":\"ana@example.com\",\"latest_other_path\":\"/index.php\"}]}}";
        // ApplySummary returns the number of rows it changed: 1 here, and 0 when the same event
        // arrives again.
        Assert.Equal(1, CoreRowsBridge.ApplySummary(raw, rx));
        Assert.True(CoordBusyStore.Get(site)!.Busy);
        Assert.Equal("Workflow", CoreRowsBridge.StateLabel(site, null, DateTime.UtcNow, out _));
        // The actor shown is the part of the address before '@', capitalized.
        Assert.StartsWith("Ana · modified /index.php · ", CoordActivityStore.RowLine(site, DateTime.UtcNow));
        // The same event again is no change.
        Assert.Equal(0, CoreRowsBridge.ApplySummary(raw, rx.AddSeconds(60)));
    }
    [Fact]
    public void ProjectRowState_ARunningProjectThatWasNeverPaused_CarriesNoPausedText()
    {
        // A running project with no pause history is Aligned, and its secondary text is empty.
        var d = UserStateDeriver.Derive(new UserStateContext { Running = true, CoordLastActivity = "Ana · modified /index.php" });
        Assert.Equal(UserFacingSiteState.Aligned, d.State);
        Assert.Equal("", d.SecondaryText);
    }
    [Fact]
    public void ChangelogSourceType_AnUnknownWorkstation_IsExternalEvenWhenThisClientHasItsOwnId()
    {
        var ev = new FileTimelineStore.TimelineEvent { RelativePath = "index.php", WorkstationId = "unknown" };
        // The workstation id "unknown" counts as external even though this client has its own id.
        var rows = ProjectChangelogStore.Materialize(new[] { ev }, null!, "ws-mine", DateTime.UtcNow);
        Assert.Equal("ftp_direct_or_external", Assert.Single(rows).SourceType);
    }
    [Fact]
    public void UnreadTotals_AddTheOverviewsSectionBadges_AndForgetThemOnAnAccountSwitch()
    {
        string site = "u-" + Guid.NewGuid().ToString("N")[..8] + ".example";
        string raw = "{\"ok\":true,\"data\":{\"projects\":[{\"site_name\":\"" + site + "\",\"unread_sections\":{"
            + "\"planning\":{\"unread\":4,\"badge\":9},\"syndication\":{\"unread\":2},\"activity\":{\"unread\":1,\"badge\":1,\"badge_capped\":true},"
            + "\"other\":{\"unread\":50}}}]}}";
        var parsed = ProjectOverviewStore.Parse(raw, DateTime.UtcNow)!;
        UnreadTotals.NoteOverview("acct-1", parsed);
        // Worked total: planning's badge 9 is cut to its 4 unread, plus syndication 2 and activity
        // 1, gives 7; "other" is not a section, and activity's badge_capped sets capped.
        Assert.Equal(7, UnreadTotals.OfProject(site, out bool capped));   // 4 (badge cut to unread) + 2 + 1; "other" is no section
        Assert.True(capped);
        Assert.Contains(site, UnreadTotals.Sites(null));
        // Totals noted under acct-1 are not listed for acct-2, while null lists every account's
        // sites.
        Assert.Empty(UnreadTotals.Sites("acct-2"));
        UnreadTotals.Clear();
        Assert.Equal(0, UnreadTotals.OfProject(site, out capped));
    }

    [Fact]
    public void UtcStampsWrittenToFiles_KeepTheIsoYearAndSeparators_UnderAThaiCulture()
    {
        var old = System.Globalization.CultureInfo.CurrentCulture;
        try
        {
            // th-TH uses the Buddhist calendar, so culture-dependent formatting would write 2569
            // instead of 2026.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
            var at = new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc);
            var path = ProjectMetadataStore.WriteProjectJson(NewDir(), "shop.example", "p1", "Shop", "abc", at);
            // The file must hold the Gregorian ISO form ending in Z, whatever the current culture.
            Assert.Contains("\"favicon_updated_at_utc\": \"2026-05-01T10:00:00Z\"", File.ReadAllText(path!));
            InSandbox(_ =>
            {
                // Telemetry is switched on only around the Emit call and switched off in finally.
                TelemetryClient.SetStateForTest(true, true);
                try { TelemetryClient.Emit("sync.test", "info", "x"); } finally { TelemetryClient.SetStateForTest(false, false); }
                var lines = TelemetryClient.SplitQueueLines(File.ReadAllText(AppPaths.TelemetryQueueFile));
                // The single queued line's ts must begin with the Gregorian year.
                Assert.Contains("\"ts\":\"" + DateTime.UtcNow.Year + "-", Assert.Single(lines));
            });
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = old; }
    }

    [Fact]
    public void VaultReconcile_LinksTheStoredMysqlPassword_ToTheConnectionWhoseLabelTheVaultSanitized()
    {
        var bodies = new List<string>();
        try
        {
            // The fake vault returns a credential id for each call and keeps every request body.
            RemoteApi.TestTransport = (method, path, body) => { bodies.Add(body); return "{\"ok\":true,\"data\":{\"credential_id\":\"dbcred_shop-db\"}}"; };
            var sc = new SC { CredentialId = "ftp-1", MyGwConsent = true,
                MyConns = new List<MyConn> { new MyConn { Label = "Shop DB", Ho = "127.0.0.1", Us = "shop", Pa = "pw" } } };
            var cfg = new AC();
            cfg.Sites["v-" + Guid.NewGuid().ToString("N")[..8] + ".example"] = sc;
            // One connection is linked; a PauseMs of 0 means the pass does not wait between
            // pushes.
            Assert.Equal(1, ShellMembership.VaultReconcileMysqlPending("tok", new ShellMembership.VaultHost { Cfg = cfg, PauseMs = 0 }));
            // The label "Shop DB" is sent as the sanitized connection name "shop-db".
            Assert.Contains("\"connection\":\"shop-db\"", Assert.Single(bodies));
            // Linked, so the next pass has nothing left to push.
            Assert.Equal("dbcred_shop-db", sc.MyConns[0].CredId);
            Assert.Equal(0, sc.MysqlVaultPendingCount());
        }
        finally { RemoteApi.TestTransport = null; }
    }

    [Fact]
    public void SnLog_ShutdownHandsOffTheLastPartialBatch()
    {
        // The writer is process-wide, so both counters are read first and the assertion counts
        // events already waiting in the queue.
        long before = SnLogWriter.WrittenCount;
        int queued = SnLogWriter.QueueDepth;
        SnLogWriter.Init(NewDir());
        for (int i = 0; i < 3; i++)
            SnLogWriter.Emit(new SnLogEvent { Level = EventLevel.Error, Component = "sync", Event = "upload_failed" });
        System.Threading.Thread.Sleep(150);   // taken into the worker's batch, before its 500 ms hand-off
        // Shutdown must write the partial batch still held by the worker instead of dropping it.
        SnLogWriter.Shutdown();
        Assert.True(SnLogWriter.WrittenCount - before >= queued + 3, "handed off " + (SnLogWriter.WrittenCount - before) + " of " + (queued + 3));
    }

    [Fact]
    public void SnLogCloud_WithoutConsent_SendsNoDecisionOrResultText()
    {
        var ev = new SnLogEvent { Level = EventLevel.Error, Component = "sync", Event = "upload_failed",
            Decision = "skip /home/ann/site/index.php", Result = "denied /home/ann/site/index.php" };
        // Without consent the redacted event keeps its event name but loses the Decision and
        // Result text that holds paths.
        string off = SnLogCloudQueue.BuildPushJson(new List<SnLogEvent> { SnLogCloudQueue.RedactForCloud(ev, false) });
        Assert.DoesNotContain("index.php", off);
        Assert.Contains("upload_failed", off);
        string on = SnLogCloudQueue.BuildPushJson(new List<SnLogEvent> { SnLogCloudQueue.RedactForCloud(ev, true) });
        Assert.Contains("index.php", on);
    }
}

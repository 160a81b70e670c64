/*
 * Deletes a project tombstone-first. It marks the registry entry pending delete, drops the site
 * from the shared config under its lock, writes a local marker file, persists the config through
 * the caller's callback and queues a retry entry, all before any network call. Only then does it
 * ask the server, trying the primary delete and falling back to a legacy delete that carries the
 * last known registry version. On success it records the published registry version, marks the
 * entry deleted, removes the queued retry and triggers a poll burst; on failure it queues the real
 * error. Every step catches its own exception so the later steps still run.
 */
using System;
using System.IO;
using System.Text;

namespace GalsaTra.App.Areas.Projects
{
    // Core project delete.
    // Tombstone-first: pre-write write-ahead + write-behind retry + versioned ack.
    internal static class CoreProjectTombstone
    {
        // Deletes one project from Core authoritative state and publishes its tombstone.
        internal static bool RemoveAndPublish(
            string siteName, AuthState auth, AC cfg, object cfgLock,
            string baseDir, Func<bool> persistCfgLocal)
        {
            // An empty name returns false before anything is written, so no marker or queue entry
            // exists for it.
            if (string.IsNullOrEmpty(siteName)) return false;

            // When the alias or project id lookup throws, the value stays empty; the delete still
            // proceeds and writes those empty values into the marker and the queue entries.
            string alias = "";
            try { alias = InstallId.GetWorkstationAlias(); } catch { }

            // One UTC round-trip timestamp is reused for the marker, both queue entries and the
            // legacy delete call, so every record of this delete carries the same time.
            string nowIso = DateTime.UtcNow.ToString("o");
            string uid = (auth == null ? "" : (auth.UserId ?? ""));
            string projectId = "";
            try { projectId = ProjectMetadataStore.DeriveProjectId(siteName); } catch { }

            // 1) Core registry state.
            try
            {
                // Without a user id the registry is never touched, neither here nor later by
                // MarkDeleted; the config removal, marker and queueing still happen.
                if (uid != "")
                {
                    ProjectRegistryStore.MarkPendingDelete(uid, siteName, projectId, alias);
                    FO.Log("LANE8 REGISTRY: MarkPendingDelete site=" + siteName
                        + " status=pending_delete (sticky tombstone written FIRST)");
                }
            }
            catch (Exception exMark)
            {
                try { FO.Log("LANE8 REGISTRY MarkPendingDelete err site=" + siteName + " ex=" + exMark.Message); } catch { }
            }

            bool removedFromCfg = false;
            try
            {
                // cfgLock has to be the lock other code holds around cfg.Sites. removedFromCfg
                // only records whether the site was present and is only logged, so deleting a site
                // that is already gone still continues.
                lock (cfgLock)
                {
                    if (cfg != null && cfg.Sites != null && cfg.Sites.ContainsKey(siteName))
                    {
                        cfg.Sites.Remove(siteName);
                        removedFromCfg = true;
                    }
                }
            }
            catch (Exception exLocal)
            {
                try { FO.Log("RemoveProjectAndPublishTombstone: cfg.Sites.Remove err site=" + siteName + " ex=" + exLocal.Message); } catch { }
            }

            // 3) .sync/tombstones/{site}.tombstone (local marker).
            try
            {
                // The marker goes to baseDir/.sync/tombstones/<site>.tombstone as
                // newline-separated key=value lines, with siteName used unchanged in the file
                // name; a later delete of the same site overwrites it.
                string tombDir = Path.Combine(baseDir, ".sync", "tombstones");
                if (!Directory.Exists(tombDir)) Directory.CreateDirectory(tombDir);
                string p = Path.Combine(tombDir, siteName + ".tombstone");
                string body =
                    "site=" + siteName + "\n" +
                    "project_id=" + projectId + "\n" +
                    "tombstoned_utc=" + nowIso + "\n" +
                    "reason=user_initiated_delete\n" +
                    "deleted_by_workstation=" + alias + "\n" +
                    "client_version=" + SyncProtocol.CURRENT_GATE + "\n";
                File.WriteAllText(p, body, Encoding.UTF8);
            }
            catch (Exception exTomb)
            {
                try { FO.Log("RemoveProjectAndPublishTombstone: tombstone marker write err site=" + siteName + " ex=" + exTomb.Message); } catch { }
            }

            try { FO.Log("PROJECT_DELETE_REQUESTED site=" + siteName + " workstation=" + alias + " was_in_config=" + removedFromCfg); } catch { }

            // 5) Local Core config write
            try { if (persistCfgLocal != null) persistCfgLocal(); }
            catch (Exception exCfg) { try { FO.Log("RemoveProjectAndPublishTombstone: SvCfg local write err site=" + siteName + " ex=" + exCfg.Message); } catch { } }

            // 5b) Enqueue before the backend call.
            try
            {
                // Write-ahead entry, queued before the request so the delete can still be retried
                // if the process stops mid-request. Its LastError marks it as not yet attempted,
                // and it is removed by site name on success.
                PendingTombstoneQueue.Enqueue(new PendingTombstoneQueue.Entry
                {
                    SiteName = siteName,
                    ProjectId = projectId ?? "",
                    DeletedAtUtc = nowIso,
                    DeletedByWorkstation = alias,
                    RetryAttempts = 0,
                    LastError = "write_ahead_pre_delete",
                    OwnerUserId = uid
                });
            }
            catch { }

            // 6) Backend POST.
            bool ok = false;
            string lastErr = "";
            string bearer = (auth == null ? "" : (auth.Token ?? ""));
            // With no token the server is never contacted; the method returns false and the
            // failure path queues the retry.
            if (bearer != "")
            {
                try
                {
                    ApiResponse resp = AuthClient.ProjectsDelete(bearer, siteName, "", alias);
                    bool primaryOk = resp != null && resp.Ok;
                    FO.Log("LANE9_1 PROJECT_DELETE_PRIMARY site=" + siteName
                        + " endpoint=/api/projects/delete.php result="
                        + (resp == null ? "(null)" : resp.Code)
                        + " http=" + (resp == null ? "n/a" : resp.HttpStatus.ToString()));
                    // The legacy fallback needs the caller's known registry version: first the
                    // in-memory last-seen value, then the version in the stored registry snapshot,
                    // else 0.
                    if (!primaryOk)
                    {
                        FO.Log("LANE9_1 PROJECT_DELETE_FALLBACK_LEGACY site="
                            + siteName + " reason=primary_endpoint_failed code="
                            + (resp == null ? "(null)" : (resp.Code ?? "")));
                        int knownForDelete = 0;
                        if (!Services.Background.ShellBackgroundSignals.TryLastSeenRegistryVersion(out knownForDelete))
                        {
                            knownForDelete = 0;
                            try
                            {
                                ProjectRegistryStore.RegistrySnapshot mm = ProjectRegistryStore.Load(uid);
                                if (mm != null) knownForDelete = mm.RegistryVersion;
                            }
                            catch { }
                        }
                        // resp is replaced here, so whenever the primary call failed, success
                        // below is judged on the fallback response.
                        resp = AuthClient.DeleteProjectConfig(bearer, siteName, "", nowIso, alias, knownForDelete);
                    }
                    if (resp != null && resp.Ok)
                    {
                        int publishedV = 0;
                        // A missing or unreadable registry_version leaves publishedV at 0, and
                        // that 0 is still passed to NoteRegistryVersion and MarkDeleted.
                        try { publishedV = resp.DataInt("registry_version"); } catch { }
                        Services.Background.ShellBackgroundSignals.NoteRegistryVersion(uid, publishedV);
                        try
                        {
                            if (uid != "")
                            {
                                ProjectRegistryStore.MarkDeleted(uid, siteName, publishedV);
                                FO.Log("LANE8 REGISTRY: MarkDeleted site=" + siteName
                                    + " registry_version=" + publishedV);
                            }
                        }
                        catch (Exception exMarkDel) { try { FO.Log("LANE8 REGISTRY MarkDeleted err site=" + siteName + " ex=" + exMarkDel.Message); } catch { } }
                        // ok is set only after MarkDeleted has been attempted; failures in the
                        // queue removal, log or poll burst below do not change the true result.
                        ok = true;
                        try { PendingTombstoneQueue.Remove(siteName); } catch { }
                        try { FO.Log("PROJECT_TOMBSTONE_SAVE_OK site=" + siteName + " registry_version=" + publishedV); } catch { }
                        try { ProjectRegistryPoller.TriggerBurst("project_delete:" + siteName); } catch { }
                    }
                    else
                    {
                        // lastErr keeps the code and raw body of the last response (the fallback's
                        // when it ran), and that text goes into the retry entry.
                        lastErr = (resp == null ? "null_response" : (resp.Code + ":" + resp.RawBody));
                    }
                }
                catch (Exception exNet)
                {
                    // Any exception escaping the request block, including one from the fallback
                    // call or NoteRegistryVersion, leaves ok false and records the exception type
                    // and message.
                    lastErr = exNet.GetType().Name + ":" + exNet.Message;
                }
            }
            else
            {
                lastErr = "no_auth_state_or_token";
            }

            // 7) Failure path
            if (!ok)
            {
                try
                {
                    // The failure path queues a second entry carrying the real error with
                    // RetryAttempts 0; how it combines with the write-ahead entry is up to
                    // PendingTombstoneQueue.
                    PendingTombstoneQueue.Enqueue(new PendingTombstoneQueue.Entry
                    {
                        SiteName = siteName,
                        ProjectId = projectId ?? "",
                        DeletedAtUtc = nowIso,
                        DeletedByWorkstation = alias,
                        RetryAttempts = 0,
                        LastError = lastErr,
                        OwnerUserId = uid
                    });
                }
                catch { }
                try { FO.Log("PROJECT_TOMBSTONE_SAVE_FAILED site=" + siteName + " err=" + lastErr + " → enqueued in PendingTombstoneQueue"); } catch { }
            }

            // True only when a server delete response was Ok; the config removal, marker and
            // queueing happen either way.
            return ok;
        }
    }
}

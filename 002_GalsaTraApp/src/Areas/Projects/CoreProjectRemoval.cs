/*
 * Undoes the cloud-side access a project leaves behind when it is deleted locally, returning a
 * short description of each failed step instead of throwing. The revoke method runs in a fixed
 * order: it reads the site's config entry under the shared config lock, revokes collaborator
 * invites one by one (or later makes one remove-for-everyone call), removes every MySQL login in
 * the order MysqlRemovalOrder produces, and then revokes the stored FTP credential and blanks it
 * in the config. Each step is wrapped on its own, so one failure never stops the rest, and an
 * empty list means no step reported a failure.
 */
using System;
using System.Collections.Generic;
using CoreSeamBridge;

namespace GalsaTra.App.Areas.Projects
{
    // Clears the cloud-side scope that a destructive project delete would otherwise leave behind.
    internal static class CoreProjectRemoval
    {
        // Revokes every cloud scope a LOCAL delete strands and returns what could NOT be revoked.
        //   forEveryone: a single remove-for-everyone call stands in for the per-invite loop.
        internal static List<string> RevokeCloudScopeForDelete(
            string siteName, string bearer, bool forEveryone, out int collabRevoked)
        {
            var fails = new List<string>();
            collabRevoked = 0;
            // Without a bearer no call can be made, so the single failure entry is returned at
            // once and collabRevoked stays 0.
            if (string.IsNullOrEmpty(bearer)) { fails.Add("cloud revoke (not signed in)"); return fails; }

            // The site's config entry is captured once here. It stays null if the config is
            // missing or the site is not listed, which later makes the FTP step do nothing.
            SC sc = null;
            try
            {
                var cfg = CoreBoot.Config;
                lock (CoreBoot.ConfigLock)
                {
                    if (cfg != null && cfg.Sites != null && cfg.Sites.ContainsKey(siteName)) sc = cfg.Sites[siteName];
                }
            }
            catch { }

            // Every outgoing pending or accepted invite for this site is revoked, one by one,
            // so the email cannot be accepted later.
            if (!forEveryone)
            {
                try
                {
                    // A failed or unreadable invite list counts as one "managers" failure, while
                    // failures on single invites are named by email.
                    var r = AuthClient.InviteList(bearer);
                    if (r != null && r.Ok)
                    {
                        var invs = CoreInviteParser.ParseOutgoingForSite(r.RawBody, siteName);
                        if (invs != null)
                        {
                            foreach (var i in invs)
                            {
                                if (i == null || string.IsNullOrEmpty(i.Email)) continue;
                                var st = (i.Status ?? "").ToLowerInvariant();
                                if (st != "pending" && st != "accepted") continue; // declined is just history
                                try
                                {
                                    var rev = CoreSeamBridge.AuthClient.RevokeCollaborator(bearer, i.Email, siteName);
                                    if (rev != null && rev.Ok) collabRevoked++;
                                    else fails.Add("manager " + i.Email);
                                }
                                catch { fails.Add("manager " + i.Email); }
                            }
                        }
                    }
                    else fails.Add("managers");
                }
                catch { fails.Add("managers"); }
            }

            // Every MySQL credential, not just the primary - a second login is still a way in.
            try
            {
                // Removal uses optimistic concurrency: each remove carries the current revision,
                // and the revision returned by a success is passed into the next call.
                var cg = CoreSeamBridge.Workspace.GetConnections(bearer, siteName);
                if (cg != null && cg.Ok && cg.HasState)
                {
                    var rev = cg.Revision;
                    foreach (var label in MysqlRemovalOrder(cg))
                    {
                        var r = CoreSeamBridge.Workspace.RemoveConnection(bearer, siteName, "mysql", label, rev);
                        // On a conflict the server's newer revision is adopted and the remove is
                        // retried once. If that retry also fails, the label is recorded as a
                        // failure.
                        if (r != null && !r.Ok && r.Conflict && r.HasState)
                        {
                            rev = r.Revision;
                            r = CoreSeamBridge.Workspace.RemoveConnection(bearer, siteName, "mysql", label, rev);
                        }
                        if (r != null && r.Ok && r.HasState) rev = r.Revision;
                        else fails.Add("MySQL " + label);
                    }
                }
                else if (!(cg != null && cg.Code == "ERR_CONNECTIONS_OWNER_ONLY" && forEveryone))
                {
                    // The owner-only refusal is already tolerated by the enclosing check when
                    // forEveryone is set. A server reply of not-found (not a transport error) also
                    // means there is nothing to remove, so it is not recorded.
                    if (!(cg != null && !cg.Transport && cg.Code == "ERR_NOT_FOUND"))
                        fails.Add("MySQL credentials");
                }
            }
            catch { fails.Add("MySQL credentials"); }

            if (forEveryone)
            {
                try
                {
                    var r = AuthClient.RemoveForEveryone(bearer, siteName);
                    // collabRevoked is overwritten with the server's reported count rather than
                    // added to. A success whose body cannot be read yields 0.
                    if (r != null && r.Ok) collabRevoked = RemoveForEveryoneCount(r.RawBody);
                    else fails.Add("everyone's access" + (r != null && !string.IsNullOrEmpty(r.Describe()) ? " (" + r.Describe() + ")" : ""));
                }
                catch { fails.Add("everyone's access"); }
            }

            // FTP credential via the vault.
            try
            {
                string credId = null;
                // The credential id is read under the config lock because the config entry is
                // shared. A null sc skips this step.
                lock (CoreBoot.ConfigLock) { credId = sc != null ? sc.CredentialId : null; }
                if (!string.IsNullOrEmpty(credId))
                {
                    var rv = CredentialVaultClient.Revoke(bearer, credId);
                    if (rv == null || !rv.Ok) fails.Add("FTP credential");
                    else lock (CoreBoot.ConfigLock) { sc.CredentialId = ""; sc.CredentialStatus = "revoked"; sc.PaEnc = ""; }
                }
            }
            catch { fails.Add("FTP credential"); }

            // Logging errors are swallowed so they cannot change the returned list.
            try { FO.Log("DELETE_REVOKE_SCOPE site=" + siteName + " collab_revoked=" + collabRevoked + " fails=" + fails.Count); } catch { }
            return fails;
        }

        // "data.members_revoked" plus "data.owners_detached" from a remove-for-everyone response;
        // 0 when the body cannot be read.
        internal static int RemoveForEveryoneCount(string raw)
        {
            try
            {
                // Example: data {members_revoked: 3, owners_detached: 1} gives 4, and a missing
                // field counts as 0. Any parse or cast failure returns 0.
                var root = CoreSeamBridge.Json.Obj(CoreSeamBridge.Json.ParseObject(raw ?? ""), "data");
                return (int)(CoreSeamBridge.Json.Num(root, "members_revoked", 0)
                             + CoreSeamBridge.Json.Num(root, "owners_detached", 0));
            }
            catch { return 0; }
        }

        // Primary first, then every extra label - an extra login is also a cloud scope to clear.
        internal static List<string> MysqlRemovalOrder(CoreSeamBridge.Workspace.Connections g)
        {
            // A throwaway SC is filled from the connection state so its fields can be read. The
            // "primary" label is listed when any of MyHo, MyUs or MyPaEnc is non-empty.
            var tmp = new SC();
            CoreSeamBridge.Workspace.ConnectionsApplyToSite(tmp, g);
            var labels = new List<string>();
            if (!string.IsNullOrEmpty(tmp.MyHo) || !string.IsNullOrEmpty(tmp.MyUs) || !string.IsNullOrEmpty(tmp.MyPaEnc)) labels.Add("primary");
            if (tmp.MyConns != null)
                foreach (var mc in tmp.MyConns)
                {
                    if (mc == null || string.IsNullOrEmpty(mc.Label)) continue;
                    if (string.Equals(mc.Label, "primary", StringComparison.OrdinalIgnoreCase)) continue;
                    var dup = false;
                    // Labels are de-duplicated case-insensitively. An extra named "primary" in any
                    // casing is skipped because the primary slot is already covered.
                    foreach (var l in labels) if (string.Equals(l, mc.Label, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                    if (!dup) labels.Add(mc.Label);
                }
            // Extras first (in reverse of the order collected), primary last.
            var ordered = new List<string>();
            // Example: collected labels [primary, a, b] become [b, a, primary].
            foreach (var l in labels)
            {
                if (string.IsNullOrEmpty(l)) continue;
                if (string.Equals(l, "primary", StringComparison.OrdinalIgnoreCase)) ordered.Add(l);
                else ordered.Insert(0, l);
            }
            return ordered;
        }
    }
}

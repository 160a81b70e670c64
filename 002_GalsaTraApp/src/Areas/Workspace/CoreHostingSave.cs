/*
 * Validates a project's hosting fields, tests the FTP login and stores the connection on the
 * GalsaTra server before rewriting the local site profile. Save normalizes the input and refuses a
 * whole-account root on a shared account. It then runs the probe on a background thread capped at
 * 20 seconds. SaveProbeProceeds and SaveProbeStatus read the resulting 'KIND|detail' string.
 * Finish upserts on the server and on success hands off to FinishLocal; on a conflict, when
 * offline or on a rejection it applies whatever server state it has and returns a warning. All
 * profile reads and writes happen under CoreBoot.ConfigLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;


namespace GalsaTra.App.Areas.Workspace
{
    /// <summary>
    /// Hosting save + connection test: validates the hosting fields, tests the connection on a worker, saves the connection
    /// on the GalsaTra server and writes the updated local profile. Panel hydration and dialog/pill rendering remain with the caller.
    /// </summary>
    internal static class CoreHostingSave
    {
        /// <summary>
        /// Every stop returns a warning or failure, and the save only reaches Finish when the probe
        /// result proceeds; setStatus receives progress lines and may be null.
        /// </summary>
        internal static OpResult Save(string project, HostingInfo hosting, string password, string bearer, Action<string> setStatus)
        {
            // Wraps the status callback so a null callback, a null line or a throwing callback
            // never interrupts the save.
            Action<string> st = s => { if (setStatus != null && s != null) { try { setStatus(s); } catch { } } };
            hosting = hosting ?? new HostingInfo();
            string nm = (project ?? "").Trim();
            if (nm == "") return OpResult.Warn("Invalid site name", "Use letters, numbers, dots and hyphens only.");
            AC cfg = CoreBoot.Config;
            SC modSite = null;
            // The profile is looked up under the config lock, and a name with no entry stops the
            // save because this is the profile that gets rewritten later.
            lock (CoreBoot.ConfigLock) { if (cfg != null && cfg.Sites != null) cfg.Sites.TryGetValue(nm, out modSite); }
            if (modSite == null) return OpResult.Fail("This project is not on this PC.");
            // Hosting-connection edits may be blocked while the project's connections are being changed elsewhere.
            string hostingBlocked = CoreSeamBridge.Workspace.ConnectionsEditBlockedReason(nm);
            if (hostingBlocked != null)
            {
                st("Hosting connection not changed: " + nm);
                return OpResult.Warn("Hosting connection not changed", hostingBlocked);
            }
            string host = (hosting.Host ?? "").Trim();
            string user = (hosting.User ?? "").Trim();
            if (host == "" || user == "") return OpResult.Warn("Missing fields", "Please fill in server and user.");
            string vPath;
            // vPath reports how the vault answered; the value VaultUnreadable only changes the
            // warning text below.
            CoreSeamBridge.Workspace.VaultAnswer ans = CoreWorkspaceExtracts.VaultAnswerFor(nm, modSite, bearer, out vPath);
            string tPass;
            // Returns false when no usable password is available; when it returns true, tPass
            // holds the password to test and send, and an empty tPass means the vault credential
            // is kept.
            bool passwordChange = CoreSeamBridge.Workspace.FtpPasswordForSave(nm, modSite, host, user, password ?? "", false, ans, out tPass);
            bool vaultKept = passwordChange && tPass == "";
            if (!passwordChange)
            {
                string why = vPath == "VaultUnreadable"
                    ? "The password in the GalsaTra vault cannot be read: type it again."
                    : "Password is required.";
                return OpResult.Warn("Password required", why);
            }
            int ftpPort = hosting.Port;
            // Empty encryption and protocol fall back to None and FTP; the fixed schedule pairs
            // with SS = 60 in FinishLocal.
            string enc = string.IsNullOrEmpty(hosting.Encryption) ? "None" : hosting.Encryption;
            string proto = string.IsNullOrEmpty(hosting.Protocol) ? "FTP" : hosting.Protocol;
            string sched = "Every minute";
            // Normalizes the folder to a slash-wrapped path, e.g. ' "site\www" ' becomes
            // 'site/www', then '/site/www/'; 'a//b' ends as '/a/b/' once repeated slashes
            // collapse. An empty folder becomes '/'.
            string remoteRoot = (hosting.Folder ?? "").Trim().Trim('"').Replace("\\", "/");
            if (remoteRoot != "" && remoteRoot != "/")
            {
                if (!remoteRoot.StartsWith("/")) remoteRoot = "/" + remoteRoot;
                if (!remoteRoot.EndsWith("/")) remoteRoot += "/";
                remoteRoot = Regex.Replace(remoteRoot, "//+", "/");
            }
            if (remoteRoot == "") remoteRoot = "/";

            // BLOCKING safeguard: Aruba/cPanel shared FTP accounts show the whole account chroot from path '/'.
            // A site dotted name (e.g. 'brand.domain.tld') with remoteRoot='/' and account '*@aruba.it' would bind
            // GalsaTra to '/' = the entire account, scanning and possibly mutating other sites hosted alongside it.
            // Refuse the save until the operator picks a sub-folder.
            string acctLower = user.IndexOf("@aruba.it", StringComparison.OrdinalIgnoreCase) >= 0 ? "@aruba.it" : "";
            bool siteIsDotted = nm.Contains(".");
            // The account match is case-insensitive and only blocks a dotted project name with
            // root '/'; any other account or name goes on to the probe.
            if (remoteRoot == "/" && siteIsDotted && acctLower != "")
            {
                return OpResult.Warn(
                    "Unsafe remote root",
                    "The remote folder '/' would scan the ENTIRE Aruba shared account, including any other sites under '" + user + "' (typically 30+ sites with backups).\n\n" +
                    "Set the remote folder to a specific path like '/" + nm + "/' to limit GalsaTra to this project's folder only.\n\n" +
                    "Save blocked for safety.");
            }

            st(ConnectionStateStore.PhaseLabel(ConnectionPhase.CheckingAccess) + "...");

            // Test the connection on a worker thread so the UI stays responsive (an FTP open can take several seconds).
            string testResult;
            string resolvedRoot = remoteRoot;
            // When the vault credential is kept there is no password here to test with, so the
            // probe is skipped and reported as SKIP.
            if (vaultKept)
            {
                testResult = "SKIP|vault_credential_kept";
                try { FO.Log("DOSAVE_SKIP_FTP_TEST site=" + nm + " reason=vault_credential_kept"); } catch { }
            }
            else
            {
                // The worker writes captured and capturedRo, and they are read only after done is
                // set, since Set runs in finally after both assignments.
                string captured = null;
                string capturedRo = resolvedRoot;
                string pa = tPass;
                var done = new ManualResetEventSlim(false);
                var t = new Thread(() =>
                {
                    try
                    {
                        // dotted + '/' root -> prefer '/<site-name>/' if it actually exists on the server.
                        string ro = string.IsNullOrEmpty(remoteRoot) ? "/" : remoteRoot;
                        // For a dotted name with root '/', a successful probe of '/name/' replaces
                        // the root, so a project 'a.b' may be saved with '/a.b/'; a failed
                        // candidate keeps '/'.
                        if (ro == "/" && nm.Contains("."))
                        {
                            string cand = "/" + nm + "/";
                            var probe = FO.Test(new SC { Ho = host, Po = ftpPort, Us = user, Pa = pa, En = enc, Ro = cand });
                            if (probe.StartsWith("OK")) ro = cand;
                        }
                        captured = FO.Test(new SC { Ho = host, Po = ftpPort, Us = user, Pa = pa, En = enc, Ro = ro });
                        capturedRo = ro;
                    }
                    catch (Exception ex) { captured = "ERR|" + ex.Message; }
                    finally { try { done.Set(); } catch { } }
                });
                // Making it a background thread means it does not keep the process alive if the
                // FTP call hangs past the wait.
                t.IsBackground = true;
                t.Start();
                bool finished = false;
                // Waits at most 20000 ms; after a timeout the worker keeps running, its result is
                // ignored and resolvedRoot keeps the typed root.
                try { finished = done.Wait(20000); } catch { }
                if (!finished)
                {
                    // FTP probe timed out: save as the user typed it; the next sync verifies the connection.
                    testResult = "TIMEOUT|no answer from the FTP server within 20 s";
                    try { FO.Log("DOSAVE_FTP_TEST_TIMEOUT site=" + nm + " — proceeding with save, will verify on next cycle"); } catch { }
                }
                else
                {
                    // A null result becomes an ERR string so the checks below always get a
                    // KIND|detail value.
                    testResult = captured ?? "ERR|probe_returned_null";
                    resolvedRoot = capturedRo;
                }
            }

            // Splitting into at most two parts keeps any '|' inside the detail, e.g. 'ERR|a|b'
            // gives detail 'a|b'.
            string[] parts2 = testResult.Split(new[] { '|' }, 2);
            if (!CoreHostingSave.SaveProbeProceeds(testResult))
            {
                st(CoreHostingSave.SaveProbeStatus(testResult));
                return OpResult.Warn("Connection error", parts2.Length > 1 ? parts2[1] : "Hosting connection failed.");
            }
            st(CoreHostingSave.SaveProbeStatus(testResult));
            // A negative Revision on the input makes Finish fall back to the stored revision.
            return Finish(nm, host, ftpPort, user, tPass, enc, resolvedRoot, proto, sched, modSite.Fo ?? "", bearer, ans, st, baseRev: hosting.Revision);
        }

        /// <summary>
        /// The server is the source of truth for connections, and the local profile is only
        /// rewritten after the server accepted the upsert and returned state.
        /// </summary>
        private static OpResult Finish(string nm, string host, int ftpPort, string user, string pass, string enc, string remoteRoot,
            string proto, string sched, string folderWin, string bearer, CoreSeamBridge.Workspace.VaultAnswer answer, Action<string> status, int baseRev)
        {
            // Re-check before persistence or a synchronization service operation.
            string blocked = CoreSeamBridge.Workspace.ConnectionsEditBlockedReason(nm);
            if (blocked != null)
            {
                status("Hosting connection not changed: " + nm);
                return OpResult.Warn("Hosting connection not changed", blocked);
            }
            // Connections live on the GalsaTra server. Upsert them there and store what the server validated. Offline,
            // fail closed: keep the last verified local state and say so, writing nothing.
            int rev = baseRev >= 0 ? baseRev : CoreSeamBridge.Workspace.StoredConnectionsRevision(nm);
            // An empty password is sent as null, which is the case when the vault credential is
            // kept.
            string sendPass = string.IsNullOrEmpty(pass) ? null : pass;
            status("Saving the hosting connection on the GalsaTra server...");
            CoreSeamBridge.Workspace.Connections serverResult = null;
            string serverError = null;
            try
            {
                serverResult = CoreSeamBridge.Workspace.UpsertHosting(bearer, nm, proto, enc, host, ftpPort, user, string.IsNullOrEmpty(remoteRoot) ? "/" : remoteRoot, sendPass, rev);
            }
            catch (Exception e) { serverError = e.Message; }
            // Success needs both Ok and HasState; the server state is stored before FinishLocal so
            // the local profile can apply it.
            if (serverResult != null && serverResult.Ok && serverResult.HasState)
            {
                CoreSeamBridge.Workspace.ConnectionsPut(nm, serverResult);
                try { AppLog.Config("HOSTING_SAVED_ON_SERVER project=" + nm + " revision=" + serverResult.Revision + " password_changed=" + serverResult.PasswordChanged); } catch { }
                return FinishLocal(nm, host, ftpPort, user, enc, remoteRoot, proto, sched, folderWin, serverResult, answer, status);
            }
            bool conflict = serverResult != null && serverResult.Conflict;
            // A null answer with no exception counts as a transport failure. An exception message
            // is kept in serverError and is not treated as transport, so the connections are
            // re-read below.
            bool transport = serverResult == null ? serverError == null : serverResult.Transport;
            // A rejected answer may still carry the server's current state, which is preferred
            // over a re-read.
            CoreSeamBridge.Workspace.Connections fresh = serverResult != null && serverResult.HasState ? serverResult : null;
            // A re-read is attempted only when the server was reachable and there was no conflict;
            // its failures are swallowed and leave fresh unchanged.
            if (!conflict && !transport)
            {
                try
                {
                    CoreSeamBridge.Workspace.Connections got = CoreSeamBridge.Workspace.GetConnections(bearer, nm);
                    if (got != null && got.Ok && got.HasState) fresh = got;
                }
                catch { }
            }
            // Applying fresh state brings the local profile in line with the server even though
            // the edit was refused; without state, a transport failure marks the connections as
            // errored.
            if (fresh != null) ApplyConnectionsState(nm, fresh);
            else if (transport) CoreSeamBridge.Workspace.ConnectionsMarkError(nm, "transport");
            status("Hosting connection not changed: " + nm);
            // live is the hosting view rebuilt from the refreshed state so the caller can
            // redisplay it; it stays null when there is no state or the profile is gone.
            HostingInfo live = null;
            if (fresh != null)
            {
                try
                {
                    SC keep;
                    AC lc = CoreBoot.Config; lock (CoreBoot.ConfigLock) keep = lc != null && lc.Sites != null && lc.Sites.ContainsKey(nm) ? lc.Sites[nm] : null;
                    if (keep != null) live = CoreWorkspaceService.HostingOf(nm, keep, fresh);
                }
                catch { live = null; }
            }
            // A conflict is returned as a plain failure with its own title rather than a warning,
            // asking the user to check the fields and save again.
            if (conflict)
            {
                return new OpResult
                {
                    Ok = false,
                    Title = "Connections changed by someone else",
                    Message = "Someone else changed the connections of this project in the meantime. GalsaTra reloaded the hosting connection from the server and kept the fields you changed: check them and click Save again.",
                    Live = live
                };
            }
            string title = "Hosting connection not changed";
            // An exception message takes precedence over the offline text; a non-null answer
            // supplies its own description.
            string msg = serverResult == null
                ? (serverError ?? "Offline: the connections of this project are kept on the GalsaTra server, and changing them needs the server. Nothing was changed: try again when GalsaTra is online.")
                : serverResult.Describe();
            OpResult pre = OpResult.Warn(title, msg);
            pre.Live = live;
            return pre;
        }

        /// <summary>
        /// The folder checks run before the config lock, so a folder error returns without touching
        /// the profile even though the server already holds the new connection.
        /// </summary>
        private static OpResult FinishLocal(string nm, string host, int ftpPort, string user, string enc, string remoteRoot, string proto, string sched,
            string folderWin, CoreSeamBridge.Workspace.Connections serverState, CoreSeamBridge.Workspace.VaultAnswer answer, Action<string> status)
        {
            // Local site folder: keep the existing one, otherwise use one under the data dir; create it if missing.
            string localFolder = folderWin;
            // E.g. project 'My Site' gets <DataDir>/projects/My_Site; a folder already set in the
            // profile is used as is.
            if (localFolder == "") localFolder = Path.Combine(CoreBoot.DataDir ?? "", "projects", nm.Replace(' ', '_'));
            if (!Directory.Exists(localFolder))
            {
                try { Directory.CreateDirectory(localFolder); }
                catch (Exception e) { return OpResult.Warn("Cannot create folder", "Cannot create local folder:\n" + e.Message); }
            }
            // A temporary file proves the folder is writable before the profile points at it.
            try { string t = Path.Combine(localFolder, ".galsatra_write_test"); File.WriteAllText(t, "t"); File.Delete(t); }
            catch { return OpResult.Warn("Permission error", "The folder does not have write permissions:\n" + localFolder); }

            AC cfg = CoreBoot.Config;
            lock (CoreBoot.ConfigLock)
            {
                SC prev;
                // The entry is looked up again under the lock because the profile may have changed
                // or been removed while the server call ran.
                if (cfg == null || cfg.Sites == null || !cfg.Sites.TryGetValue(nm, out prev) || prev == null) return OpResult.Fail("This project is not on this PC.");
                // A new profile replaces the old one. The password fields are left empty so none
                // is stored locally, and only the listed fields are copied from prev.
                var mod = new SC
                {
                    Pr = proto,
                    En = enc,
                    Ho = host,
                    Po = ftpPort,
                    Us = user,
                    Pa = "",
                    PaEnc = "",
                    Fo = localFolder,
                    Ro = remoteRoot,
                    SL = sched,
                    SS = 60,
                    FS = prev.FS,
                    LS = prev.LS,
                    LT = prev.LT,
                };
                // The vault credential links carry over only when KeepsVaultFtp decides the
                // existing credential still applies to this host and user.
                if (CoreSeamBridge.Workspace.KeepsVaultFtp(nm, prev, host, user, answer))
                {
                    mod.CredentialId = prev.CredentialId;
                    mod.CredentialStatus = prev.CredentialStatus;
                    mod.CredentialVersion = prev.CredentialVersion;
                }
                if (string.IsNullOrEmpty(mod.Pid)) mod.Pid = prev.Pid ?? "";
                if (string.IsNullOrEmpty(mod.Favicon)) mod.Favicon = prev.Favicon ?? "";
                // My-data fields keep their own connection catalogue: carry the existing ones forward unchanged.
                mod.MyOn = prev.MyOn; mod.MyHo = prev.MyHo; mod.MyPo = prev.MyPo; mod.MyUs = prev.MyUs; mod.MyDb = prev.MyDb;
                mod.MyDbDef = prev.MyDbDef; mod.MyCredId = prev.MyCredId; mod.MyConns = prev.MyConns ?? new List<MyConn>(); mod.MyGwConsent = prev.MyGwConsent;
                mod.Legacy = prev.Legacy;
                // Server state is applied last, so it overrides the fields set from the form.
                if (serverState != null && serverState.HasState) CoreSeamBridge.Workspace.ConnectionsApplyToSite(mod, serverState);
                cfg.Sites[nm] = mod;
            }
            // Save through the background-owned config layer.
            GalsaTra.App.Services.Background.ShellBackgroundSignals.SaveConfig("hosting_save");
            try
            {
                AppLog.Config("SAVE project=" + nm + " host=" + host + " root=" + remoteRoot + " new=False");
            }
            catch { }
            status("Updated: " + nm);
            // In multi-agent mode, tell every other PC that this project just gained a connection, so it shows up straight away
            // (this PC's own profile is already rewritten above). Best-effort: a failure never blocks the save.
            try { if (cfg != null && cfg.CoordinationMode) CoreSeamBridge.Workspace.RefreshAgentDiscovery(); }
            catch { }
            status("Hosting connection updated: " + nm);
            return OpResult.Done();
        }

        /// <summary>Stores the server's view of the project's connections and applies it to the local site profile.</summary>
        private static void ApplyConnectionsState(string site, CoreSeamBridge.Workspace.Connections c)
        {
            // Does nothing without a site name or server state. The profile is updated in place
            // under the config lock, and a project missing locally only gets the stored
            // connections.
            if (string.IsNullOrEmpty(site) || c == null || !c.HasState) return;
            CoreSeamBridge.Workspace.ConnectionsPut(site, c);
            AC cfg = CoreBoot.Config;
            lock (CoreBoot.ConfigLock)
            {
                SC s;
                if (cfg != null && cfg.Sites != null && cfg.Sites.TryGetValue(site, out s) && s != null)
                    CoreSeamBridge.Workspace.ConnectionsApplyToSite(s, c);
            }
        }

        /// <summary>Whether the save goes on after the connection probe: OK, SKIP and TIMEOUT proceed, anything else stops it.</summary>
        internal static bool SaveProbeProceeds(string testResult)
        {
            // Only the text before the first '|' matters: 'OK|...' proceeds, while 'ERR|...' or a
            // null input does not.
            string kind = (testResult ?? "").Split('|')[0];
            return kind == "OK" || kind == "SKIP" || kind == "TIMEOUT";
        }
        /// <summary>The status line for a save probe result.</summary>
        internal static string SaveProbeStatus(string testResult)
        {
            // E.g. 'TIMEOUT|' with an empty detail gives 'the test did not finish', and an unknown
            // kind such as 'ERR|denied' gives 'Hosting connection test failed: denied'.
            string[] p = (testResult ?? "").Split(new[] { '|' }, 2);
            string detail = p.Length > 1 ? p[1] : "";
            if (p[0] == "OK") return "Hosting connection tested: OK";
            if (p[0] == "SKIP")
            {
                if (detail == "vault_credential_kept")
                    return "Hosting connection not tested here: the password stays in the GalsaTra vault and the server uses it at the next operation";
                return "Hosting connection not tested (" + detail + ")";
            }
            if (p[0] == "TIMEOUT")
                return "Hosting connection not verified: " + (detail == "" ? "the test did not finish" : detail) + " - saved anyway";
            return "Hosting connection test failed" + (detail == "" ? "" : ": " + detail);
        }
    }
}

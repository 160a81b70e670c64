/*
 * Reads an accept response's credentials block into a Hosting record using a regex and brace
 * counting. CreateLocal then uses that record to make the site's folder (checked by FolderFor),
 * add a config entry and register the project for the signed-in user. WaitForMembership calls a
 * probe on the WaitsMs schedule until a probe reports success. NotePid then stores the pid that
 * probe returned, unless the site already holds a canonical one. ProbeVault records a credential
 * status for a site that has a host but no usable credential, with at most one probe per site in
 * flight. Every config read and write takes CoreBoot.ConfigLock, and each step that changes config
 * calls ShellBackgroundSignals.SaveConfig with its own reason string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using GalsaTra.App.Services.Background;

namespace GalsaTra.App.Areas.Projects
{
    /// <summary>
    /// Accepted-invite plumbing: reads the hosting block of an accept
    /// response, creates the local project entry, waits for the server to
    /// grant the membership and records the server pid.
    /// </summary>
    internal sealed class CoreInviteAccept                                  // INV-CiaSpine
    {

        // ----- Accepted-invite plumbing (D13) -------------------------------
        //
        // One bounded wait for the SERVER to grant the membership an accepted
        // invite creates: a short, finite list of retries. It is a bounded
        // WAIT FOR A KNOWN NON-INSTANT ACTION, NOT a guess silenced behind a
        // retry loop - the grant lands a few seconds after the accept.
        internal CoreInviteAccept(CoreProjectsService svc) { _svc = svc; } // INV-CiaSpine

        /// <summary>
        /// Set once by the constructor; its BaseDir decides where project folders and project
        /// metadata are written.
        /// </summary>
        readonly CoreProjectsService _svc;

        /// <summary>
        /// The sync frequency a site created from an accepted invite is
        /// written with.
        /// </summary>
        internal const string InviteFrequency = "Every 30 seconds";
        /// <summary>The same frequency in seconds.</summary>
        internal const int InviteFrequencySeconds = 30;

        /// <summary>The bounded waits between probes of the server's answer.
        /// After the last one the last reason is returned - a correct
        /// "not yet", per D13 - and nothing is manufactured. ~19 s total.</summary>
        internal int[] WaitsMs = new[] { 0, 1000, 2000, 3000, 5000, 8000 };

        /// <summary>Injection seam for the probe loop: production probes the
        /// server's membership for the site and returns the server pid once
        /// that site's membership is granted; a test supplies a fake answer.
        /// Returns a MembershipAnswer whose Why is empty on success.
        /// </summary>
        internal Func<string, MembershipAnswer> Probe;

        /// <summary>Test-only observation: how many times the probe asked the
        /// server this attempt. Lets the bound be asserted (roughly the wait
        /// list's length) rather than inferred. Production never reads it.</summary>
        internal int Probes;

        /// <summary>Injection seam for the wait: production sleeps the thread;
        /// a test swaps in a no-op so the bounded wait costs no seconds.</summary>
        internal Action<int> Sleep = (ms) => System.Threading.Thread.Sleep(ms);

        /// <summary>What one probe of the server established: the
        /// membership's server pid once the server has granted this caller
        /// one for the site, or the reason it has not (D13).</summary>
        internal sealed class MembershipAnswer
        {
            /// <summary>
            /// An empty Why means the membership exists. Any other text is the reason returned to
            /// the caller. WaitForMembership copies Pid only when Why is empty.
            /// </summary>
            public string Why = "";
            public string Pid = "";
        }

        /// <summary>Parse an accept response's hosting block by hand, in the
        /// file's dialect. Sets Vaulted from credential_vaulted, then reads
        /// the credentials block field by field with defaults for protocol,
        /// encryption and remote root.</summary>
        internal static Hosting Parse(string raw)
        {
            // A null response is treated as empty so the IndexOf calls below cannot throw. An
            // empty response yields a Hosting of pure defaults: FTP, None, "/", port 21 and
            // Vaulted false.
            raw = raw ?? "";
            var h = new Hosting();
            try
            {
                // This search covers the whole response, not only the credentials block. Only the
                // literal words true or false match, and anything else leaves Vaulted false.
                var vm = System.Text.RegularExpressions.Regex.Match(raw,
                    "\"credential_vaulted\"\\s*:\\s*(true|false)");
                if (vm.Success) h.Vaulted = vm.Groups[1].Value == "true";
            }
            catch { }
            var credsBlob = "";
            // An ordinal search for the first occurrence of the key. When the key is absent,
            // credsBlob stays empty, every extraction below returns "" and the defaults apply.
            var credsKey = raw.IndexOf("\"credentials\"", StringComparison.Ordinal);
            if (credsKey >= 0)
            {
                var co = raw.IndexOf('{', credsKey);
                if (co >= 0)
                {
                    // Counts depth from the opening brace. For {"a":{"b":1}} the depth goes 1, 2,
                    // 1, 0, and k stops one past the closing brace, so the Substring keeps both
                    // outer braces. If the braces never balance, the blob runs to the end of raw.
                    int depth = 1, k = co + 1;
                    while (k < raw.Length && depth > 0)
                    {
                        if (raw[k] == '{') depth++;
                        else if (raw[k] == '}') depth--;
                        k++;
                    }
                    credsBlob = raw.Substring(co, k - co);
                }
            }
            // Each field is the first string value found under that key anywhere in the blob,
            // nested objects included. A missing key or a non-string value gives "".
            h.Protocol = CoreInviteParser.ExtractJsonString(credsBlob, "protocol");
            h.Encryption = CoreInviteParser.ExtractJsonString(credsBlob, "encryption");
            h.Host = CoreInviteParser.ExtractJsonString(credsBlob, "host");
            h.User = CoreInviteParser.ExtractJsonString(credsBlob, "username");
            h.RemoteRoot = CoreInviteParser.ExtractJsonString(credsBlob, "remote_root");
            try
            {
                // Only an unquoted run of digits counts as a port. A quoted port, or digits too
                // large for int.Parse, lead to the swallowed catch and leave port 21.
                var pm = System.Text.RegularExpressions.Regex.Match(credsBlob, "\"port\"\\s*:\\s*(\\d+)");
                if (pm.Success) h.Port = int.Parse(pm.Groups[1].Value);
            }
            catch { }
            // Missing or whitespace-only values fall back here. Host and User have no fallback and
            // may stay empty.
            if (string.IsNullOrWhiteSpace(h.Protocol)) h.Protocol = "FTP";
            if (string.IsNullOrWhiteSpace(h.Encryption)) h.Encryption = "None";
            if (string.IsNullOrWhiteSpace(h.RemoteRoot)) h.RemoteRoot = "/";
            return h;
        }

        /// <summary>
        /// What an accepted invite hands back - the `credentials` block, read
        /// field by field. The password is deliberately not a field, so the
        /// site is created without one.
        /// </summary>
        internal sealed class Hosting
        {
            /// <summary>
            /// Set only from credential_vaulted; nothing else in this class reads it.
            /// </summary>
            public bool Vaulted;
            public string Protocol = "FTP";
            public string Encryption = "None";
            public string Host = "";
            public string User = "";
            public string RemoteRoot = "/";
            /// <summary>
            /// Kept at 21 whenever the credentials block has no parsable port.
            /// </summary>
            public int Port = 21;
        }

        /// <summary>The site's local folder: under the projects base when the
        /// base is known, else under the current directory. Null when the
        /// name is not a clean child folder name.</summary>
        internal static string FolderFor(string baseDir, string site)       // INV-FolderFor
        {
            try
            {
                // An empty base resolves against the process's current directory. GetFullPath
                // normalises both paths, so ".." segments are collapsed before the prefix test.
                var parent = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
                // An empty site name maps to the folder name "invited".
                var full = Path.GetFullPath(Path.Combine(parent,
                    string.IsNullOrEmpty(site) ? "invited" : site));
                // Trailing separators are trimmed and exactly one is added, so a sibling such as
                // "base2" cannot pass as a child of "base". For parent C:\p, the site "..\x"
                // resolves to C:\x and gives null. The site "." resolves to C:\p and fails the
                // length test. The site "a\b" is accepted as a nested path. Case is ignored in the
                // comparison.
                var prefix = parent.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && full.Length > prefix.Length ? full : null;
            }
            catch { return null; }
        }

        /// <summary>The local half of acceptance: create the project's folder,
        /// add a Sites entry and save the config, then register the project.
        /// An entry already present is kept. Returns "" on success.</summary>
        internal string CreateLocal(string site, Hosting h, out SC created)  // INV-CreateLocal
        {
            // created stays null on every early return and on the outer catch path unless it has
            // already been assigned.
            created = null;
            try
            {
                // The core config must already be loaded. The exception thrown otherwise is turned
                // into a CouldNotCreate message by the catch at the end.
                var cfg = CoreBoot.Config;
                if (!CoreBoot.IsLoaded || cfg == null)
                    throw new InvalidOperationException("the GalsaTra core is not loaded (CoreBoot.EnsureLoaded)");
                // With no session, uid is "" and the registry and metadata steps below are
                // skipped.
                var uid = (CoreBoot.Session?.UserId) ?? "";
                if (h == null) h = new Hosting();
                // The name is validated before config is touched, so a rejected name leaves config
                // unchanged.
                var folder = FolderFor(_svc.BaseDir, site);                                      // PX path guard
                if (folder == null) return ProjectsText.CannotCreateFolder("the project name " + site + " is not a folder name");
                SC existing = null;
                bool found;
                // The lookup runs under the config lock. An existing entry is reused as it stands:
                // no folder is created, the Hosting values are ignored and config is not saved.
                lock (CoreBoot.ConfigLock) { found = cfg.Sites.TryGetValue(site, out existing) && existing != null; }
                if (found)
                {
                    try { FO.Log("INVITE_ACCEPT_ENTRY_KEPT site=" + site + " -> already in config.txt, no exists question, entry kept"); } catch { }
                    created = existing;
                }
                else
                {
                    // The folder is made before the entry is added, so a failed creation returns a
                    // message with config untouched.
                    try { if (!Directory.Exists(folder)) Directory.CreateDirectory(folder); }
                    catch (Exception e) { return ProjectsText.CannotCreateFolder(e.Message); }
                    // The new entry takes the Hosting values, the validated folder and
                    // InviteFrequency with its seconds value. Its other text fields are set to
                    // empty strings.
                    var site2 = new SC
                    {
                        Pr = h.Protocol,
                        En = h.Encryption,
                        Ho = h.Host,
                        Po = h.Port,
                        Us = h.User,
                        PaEnc = "",
                        Pa = "",
                        Ro = h.RemoteRoot,
                        Fo = folder,
                        SL = InviteFrequency,
                        SS = InviteFrequencySeconds,
                        LS = "",
                        LT = "",
                        FS = true,
                        IM = ""
                    };
                    site2.MyOn = false; site2.MyPaEnc = ""; site2.MyPa = "";
                    // The entry is inserted under the lock, but SaveConfig runs after the lock is
                    // released. If SaveConfig throws, the entry is already in cfg.Sites, and the
                    // outer catch returns with created still null.
                    lock (CoreBoot.ConfigLock) { cfg.Sites[site] = site2; }
                    ShellBackgroundSignals.SaveConfig("invite_accepted");
                    try { FO.Log("WIZARD: nuovo progetto creato — " + site + " flow=Existing host=" + h.Host + " root=" + h.RemoteRoot + " folder=" + folder); } catch { }
                    created = site2;
                }
                try
                {
                    if (uid != "")
                    {
                        // The project id is derived from the site name. The forced-visible step
                        // below uses the same derivation, so both registry writes carry the same
                        // id.
                        var pk = ProjectMetadataStore.DeriveProjectId(site);
                        ProjectRegistryStore.MarkPendingAdd(uid, site, pk, site, CoreProjectsService.WorkstationLabel, "projects/" + site);
                        FO.Log("LANE8 REGISTRY: MarkPendingAdd site=" + site + " status=pending_add");
                        // A failure writing the metadata is ignored; the registry is marked
                        // pending regardless.
                        try { ProjectMetadataStore.WriteProjectJson(_svc.BaseDir, site, pk, site, "", DateTime.UtcNow); } catch { }
                    }
                } catch (Exception e) { try { FO.Log("LANE8 REGISTRY MarkPendingAdd err site=" + site + " ex=" + e.Message); } catch { } }
                // Runs on both paths, new entry or kept entry, and whatever the registry step did.
                // Its failure is ignored.
                try { ProjectRegistryStore.ClearTombstone(uid, site); } catch { }
                // LANE-8 gap 3: when the project is still not visible after
                // pending_add, upsert an ACTIVE registry row so it shows at once.
                try { if (uid != "") { var vis = ProjectRegistryStore.GetVisibleProjects(uid); if (!vis.Exists(p => p != null && string.Equals(p.SiteName, site, StringComparison.OrdinalIgnoreCase))) { ProjectRegistryStore.UpsertActive(uid, site, ProjectMetadataStore.DeriveProjectId(site), site, Environment.MachineName, 0); FO.Log("LANE8 REGISTRY: forced-visible after pending_add refusal site=" + site); } } } catch {}
                // Success is reported even if the registry steps failed, because each of them has
                // its own catch.
                return "";
            }
            catch (Exception e)
            {
                // Any exception not caught earlier ends here and becomes the CouldNotCreate text.
                try { FO.Log("WIZARD: errore creazione progetto — " + e.Message); } catch { }
                return ProjectsText.CouldNotCreate(e.Message);
            }
        }

        /// <summary>Ask the SERVER whether the caller now holds a membership
        /// for site, over a short bounded sequence of waits. Returns "" once
        /// the answer is yes and sets pid to the server pid; when the bound
        /// runs out, returns the last reason the server gave (D13).</summary>
        internal string WaitForMembership(string site, out string pid)
        {                                                                    // INV-WaitForMembership
            // pid stays "" unless a probe reports success.
            pid = "";
            var last = "GalsaTra's server did not answer";
            // Each entry is the wait before a probe, and the leading 0 makes the first probe
            // immediate. The default list gives six probes with 19000 ms of waiting in total. A
            // null list falls back to one immediate probe.
            foreach (var wait in WaitsMs ?? new[] { 0 })
            {
                // A failing Sleep is swallowed so the probe still runs.
                if (wait > 0) { try { Sleep(wait); } catch { } }
                // Counted atomically. The counter is never reset here, so it accumulates across
                // calls.
                Interlocked.Increment(ref Probes);
                try
                {
                    // When no Probe is injected, the production DefaultProbe is used.
                    var answer = (Probe ?? DefaultProbe)(site);
                    // A null answer, or a null Why, counts as the server not answering.
                    last = answer?.Why ?? "GalsaTra's server did not answer";
                    // The pid is copied only on success; a failed probe leaves it "".
                    if (answer != null && last.Length == 0) pid = answer.Pid ?? "";
                }
                catch (Exception e) { last = "GalsaTra's server did not answer (" + e.GetType().Name + ")"; }
                // Stops at the first success. If every probe answers "not confirmed yet", that
                // reason is what gets returned after the last entry.
                if (last.Length == 0) break;
            }
            return last;
        }

        /// <summary>
        /// Production probe: invalidate the cached membership, then ask the
        /// workspace seam whether the caller holds a membership for this
        /// site (and for which server pid). Empty Why = yes, this membership
        /// exists.
        /// </summary>
        internal static MembershipAnswer DefaultProbe(string site)
        {
            // A failed invalidation is ignored; the find below still runs.
            try { CoreSeamBridge.Workspace.MembershipInvalidate(); } catch { }
            // A false return means the lookup itself failed. NOT_SIGNED_IN gets its own message,
            // and any other error gets the generic one.
            if (!CoreSeamBridge.Workspace.MembershipFind(site ?? "", out bool found, out string foundPid, out string error))
                return new MembershipAnswer { Why = (error == "NOT_SIGNED_IN") ? "you are not signed in to GalsaTra" : "GalsaTra's server did not answer" };
            // The lookup worked but found no membership. This non-empty reason keeps
            // WaitForMembership waiting.
            if (!found) return new MembershipAnswer { Why = "the server has not confirmed your membership of the project yet" };
            // The empty Why marks success; a null pid is normalised to "".
            return new MembershipAnswer { Pid = foundPid ?? "" };
        }

        /// <summary>Probe the credential vault's status for a site that has a
        /// host but no usable credential, and record the resulting credential
        /// status (ServerManaged or NeedsReauth). Returns true when a status
        /// was recorded. Only one probe per site runs at a time.</summary>
        internal static bool ProbeVault(string site, string bearer, bool allowReauth = false)
        {                                                                        // INV-ProbeVault single-flight
            // Both the site and the bearer are required; without either, nothing is probed or
            // recorded.
            if (string.IsNullOrEmpty(site) || string.IsNullOrEmpty(bearer)) return false;
            var cfg = CoreBoot.Config;
            if (cfg == null || cfg.Sites == null) return false;
            // Eligibility is checked under the lock. The lock is released before the network call,
            // so config is not held during the probe.
            lock (CoreBoot.ConfigLock)
            {
                if (!cfg.Sites.TryGetValue(site, out var sN) || sN == null) return false;
                // Skips a site with no host, a usable credential, a revoked status, or a
                // NeedsReauth status unless allowReauth is set. A site already marked
                // ServerManaged can therefore be probed again.
                if (string.IsNullOrEmpty(sN.Ho) || sN.HasUsableCredential() || sN.CredentialStatus == "revoked"
                    || (sN.CredentialStatus == "NeedsReauth" && !allowReauth)) return false;
            }
            // A second concurrent call for the same site gets false here at once; the finally
            // clears the mark on every exit after this point.
            if (!AppLog.TryMarkVaultFetchInFlight(site)) return false;                 // INV-ProbeVault single-flight
            try
            {
                var p = CredentialVaultClient.ProbeStatus(bearer, site);                          // INV-VaultProbe transport
                // A null response becomes the text "null", which maps to no status below.
                var perr = p != null ? p.Status : "null";
                try { FO.Log("VAULT_FETCH_FAIL site=" + site + " err=" + perr); } catch { }
                // server_managed becomes ServerManaged and not_found becomes NeedsReauth. Any
                // other status records nothing and returns false.
                var s = perr == "server_managed" ? "ServerManaged" : perr == "not_found" ? "NeedsReauth" : null;
                if (s == null) return false;
                lock (CoreBoot.ConfigLock)
                {
                    // The site is looked up again because it may have been removed during the
                    // unlocked call. If it is gone, nothing is written or saved.
                    if (!cfg.Sites.TryGetValue(site, out var sN) || sN == null) return false;
                    sN.CredentialStatus = s;
                }
                // Config is saved only after a status has actually been written.
                ShellBackgroundSignals.SaveConfig("invite_vault_probe");
                return true;
            }
            catch (Exception e)
            {
                try { FO.Log("VAULT_FETCH_BG_EX site=" + site + " ex=" + e.Message); } catch { }
                return false;
            }
            finally { AppLog.ClearVaultFetchInFlight(site); }                          // INV-ProbeVault single-flight
        }

        /// <summary>
        /// Persist the server pid the probe confirmed for the site's
        /// membership (B9). The local folder name is NOT a server
        /// identifier. A site that already carries a canonical pid is never
        /// overwritten.
        /// </summary>
        internal static void NotePid(string site, string membershipPid)
        {
            try
            {
                var cfg = CoreBoot.Config;
                if (cfg == null || cfg.Sites == null) return;
                // PidForInvite turns the membership pid and the site into the pid to store. An
                // empty result writes nothing.
                var pid = CoreSeamBridge.Workspace.PidForInvite(membershipPid ?? "", site ?? "");
                if (pid == "") return;
                bool noted = false;
                lock (CoreBoot.ConfigLock)
                {
                    // Writes only when the site exists and its current Pid is not canonical
                    // according to IsCanonical.
                    if (cfg.Sites.TryGetValue(site ?? "", out var sN) && sN != null
                        && !CoreSeamBridge.NewProject.IsCanonical(sN.Pid))
                    {
                        sN.Pid = pid;
                        noted = true;
                    }
                }
                // Save and log run only when the pid was written.
                if (!noted) return;
                ShellBackgroundSignals.SaveConfig("invite_open_pid");
                try { FO.Log("INVITE_OPEN pid=" + pid + " site=" + site); } catch { }
            }
            catch { }
        }
    }

    /// <summary>
    /// Minimal hand-written tokeniser for the invites listing: incoming
    /// invites, outgoing invites of one site, and single string fields.
    /// </summary>
    internal static class CoreInviteParser
    {
        internal static List<InviteItem> ParseIncoming(string rawJson)
        {
            // Always returns a list, never null. An empty or missing input gives an empty list,
            // and an exception partway through keeps the items already added.
            var result = new List<InviteItem>();
            if (string.IsNullOrEmpty(rawJson)) return result;
            try
            {
                // Cerca "incoming":[ ... ]
                int inKey = rawJson.IndexOf("\"incoming\"");
                if (inKey < 0) return result;
                // Takes the first '[' after the key, whatever lies between them.
                int arrStart = rawJson.IndexOf('[', inKey);
                if (arrStart < 0) return result;
                // Trova la chiusura matching
                int i = arrStart + 1;
                int depth = 1;
                while (i < rawJson.Length && depth > 0)
                {
                    if (rawJson[i] == '[') depth++;
                    else if (rawJson[i] == ']') depth--;
                    i++;
                }
                // Unbalanced brackets return an empty list rather than a partial one.
                if (depth != 0) return result;
                // i stops one past the closing ']', so the length excludes both brackets. For
                // "[{}]" starting at 0, i is 4 and inner is "{}".
                string inner = rawJson.Substring(arrStart + 1, i - arrStart - 2);
                // Parsing manuale degli oggetti {...}
                int j = 0;
                // Skips to each '{' and counts nested braces to find that object's end. An
                // unclosed final object runs to the end of inner.
                while (j < inner.Length)
                {
                    while (j < inner.Length && inner[j] != '{') j++;
                    if (j >= inner.Length) break;
                    int objStart = j;
                    int obd = 1;
                    j++;
                    while (j < inner.Length && obd > 0)
                    {
                        if (inner[j] == '{') obd++;
                        else if (inner[j] == '}') obd--;
                        j++;
                    }
                    string obj = inner.Substring(objStart, j - objStart);
                    // Keys that are missing or not strings become "".
                    result.Add(new InviteItem
                    {
                        InviteId = ExtractJsonString(obj, "invite_id"),
                        SiteName = ExtractJsonString(obj, "site_name"),
                        Inviter = ExtractJsonString(obj, "inviter_email"),
                        InviterName = ExtractJsonString(obj, "inviter_name"),
                        ExpiresUtc = ExtractJsonString(obj, "expires_utc"),
                    });
                }
            }
            catch { }
            return result;
        }

        internal static List<OutgoingInvite> ParseOutgoingForSite(string rawJson, string siteName)
        {
            var result = new List<OutgoingInvite>();
            // Either argument empty gives an empty list.
            if (string.IsNullOrEmpty(rawJson) || string.IsNullOrEmpty(siteName)) return result;
            try
            {
                int outKey = rawJson.IndexOf("\"outgoing\"");
                if (outKey < 0) return result;
                int arrStart = rawJson.IndexOf('[', outKey);
                if (arrStart < 0) return result;
                int i = arrStart + 1;
                int depth = 1;
                while (i < rawJson.Length && depth > 0)
                {
                    char c = rawJson[i];
                    if (c == '[') depth++;
                    else if (c == ']') depth--;
                    i++;
                }
                if (depth != 0) return result;
                string inner = rawJson.Substring(arrStart + 1, i - arrStart - 2);
                int j = 0;
                while (j < inner.Length)
                {
                    while (j < inner.Length && inner[j] != '{') j++;
                    if (j >= inner.Length) break;
                    int objStart = j;
                    int obd = 1;
                    j++;
                    while (j < inner.Length && obd > 0)
                    {
                        if (inner[j] == '{') obd++;
                        else if (inner[j] == '}') obd--;
                        j++;
                    }
                    string obj = inner.Substring(objStart, j - objStart);
                    var site = ExtractJsonString(obj, "site_name");
                    // The site filter ignores case; objects for other sites are skipped.
                    if (!string.Equals(site, siteName, StringComparison.OrdinalIgnoreCase)) continue;
                    result.Add(new OutgoingInvite
                    {
                        InviteId = ExtractJsonString(obj, "invite_id"),
                        Email = ExtractJsonString(obj, "invited_email"),
                        Status = ExtractJsonString(obj, "status"),
                        CreatedUtc = ExtractJsonString(obj, "created_utc"),
                        JoinedUtc = ExtractJsonString(obj, "joined_utc"),
                        RevokedUtc = ExtractJsonString(obj, "revoked_utc"),
                        DeclinedUtc = ExtractJsonString(obj, "declined_utc"),
                        ExpiresUtc = ExtractJsonString(obj, "expires_utc"),
                    });
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Finds the first occurrence of the quoted key anywhere in obj, including nested objects.
        /// Only string values are read: numbers, true, false and null give "". A null obj throws
        /// inside the try and also gives "".
        /// </summary>
        internal static string ExtractJsonString(string obj, string key)
        {
            try
            {
                string pat = "\"" + key + "\"";
                int ki = obj.IndexOf(pat);
                if (ki < 0) return "";
                int colon = obj.IndexOf(':', ki + pat.Length);
                if (colon < 0) return "";
                int s = colon + 1;
                while (s < obj.Length && char.IsWhiteSpace(obj[s])) s++;
                if (s >= obj.Length || obj[s] != '"') return "";
                int vs = s;
                // The value ends at the first double quote after the opening one. Only \" and \\
                // are then unescaped, so for "name" : "Ann" the result is Ann.
                int ve = obj.IndexOf('"', vs + 1);
                if (ve < 0) return "";
                return obj.Substring(vs + 1, ve - vs - 1)
                    .Replace("\\\"", "\"")
                    .Replace("\\\\", "\\");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Every field defaults to "", so keys missing from the listing read as empty strings.
        /// </summary>
        internal sealed class OutgoingInvite
        {
            public string InviteId = "";
            public string Email = "";
            public string Status = "";
            public string CreatedUtc = "";
            /// <summary>
            /// The timestamps are kept as the raw strings from the listing; nothing here parses
            /// them.
            /// </summary>
            public string JoinedUtc = "", RevokedUtc = "", DeclinedUtc = "", ExpiresUtc = "";
        }
    }
}

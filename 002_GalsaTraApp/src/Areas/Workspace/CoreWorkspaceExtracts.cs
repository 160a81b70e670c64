/*
 * Turns stored project settings, health problems, vault replies and server statistics into the
 * values and text a workspace pane shows. Connectivity takes two steps: ConnFactsOf gathers
 * status, host presence and the first FTP and MySQL problems, then ConnOf maps those facts to a
 * ConnState, whose caption ProjectInfoText reuses. Database and vault helpers reshape saved
 * connections and vault answers for the MySQL panels and the hosting password field. Statistics
 * helpers pick a first activity day, map days and people, and copy planning, decision, blocked and
 * release figures into an InsightsData, preferring the insights block over flat sums. Nothing is
 * kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GalsaTra.App.Areas.Workspace
{
    internal static class CoreWorkspaceExtracts
    {
        // The facts that decide the connectivity of one workspace, read once.
        internal sealed class ConnFacts
        {
            // Server's verdict; the client reads it, it decides nothing.
            public string Status = "READY";
            // ...and its sentence.
            public string StatusReason = "";
            // What the scan thinks of the FTP link ("" when it is fine).
            public string FtpProblem = "";
            // ...and of the MySQL link, same rule.
            public string DbProblem = "";
        }
        /// <summary>
        /// Builds the facts in a fixed order: revocation first, then the missing host case, then
        /// health problems; a null sc skips both status checks and leaves READY with an empty
        /// reason.
        /// </summary>
        internal static ConnFacts ConnFactsOf(string site, SC sc)
        {
            ConnFacts res = new ConnFacts();
            // The server grants nothing to a revoked token, without this the
            // pane still said "Connected".
            if (sc != null && sc.CredentialStatus != null && string.Equals(sc.CredentialStatus, "revoked", StringComparison.OrdinalIgnoreCase))
            {
                res.Status = "OFFLINE";
                res.StatusReason = "Your access to this project was revoked by its owner.";
            }
            // A project without a host is not half broken: it is awaiting its
            // host.
            if (sc != null)
            {
                // The READY test lets a revoked project stay OFFLINE even when it also has no
                // host, so revocation always outranks INCOMPLETE.
                if ((sc.Ho ?? "").Trim().Length == 0 && res.Status == "READY")
                {
                    res.Status = "INCOMPLETE";
                    res.StatusReason = "No hosting connection yet: add it in Connections.";
                }
            }
            string ftp = "";
            string my = "";
            // Only the first message of each kind is kept; every kind other than "mysql" counts as
            // an FTP problem, so a later FTP message never replaces an earlier one.
            foreach (CoreSeamBridge.Workspace.HealthProblem p in CoreSeamBridge.Workspace.Problems(site ?? ""))
            {
                string msg = p.Message ?? "";
                if (p.Kind == "mysql")
                {
                    if (my.Length == 0)
                    {
                        my = msg;
                    }
                }
                else
                {
                    if (ftp.Length == 0)
                    {
                        ftp = msg;
                    }
                }
            }
            res.FtpProblem = ftp;
            res.DbProblem = my;
            return res;
        }
        // The state the service reported, this only sorts out its words.
        internal static ConnState ConnOf(ConnFacts f)
        {
            string ftpProblem = f.FtpProblem ?? "";
            string status = f.Status;
            // The reason is picked in order: an FTP problem wins even when the status is READY, a
            // READY status with no FTP problem gives "", and any other status falls back to its
            // sentence.
            string reason = ftpProblem.Length > 0 ? ftpProblem : status == "READY" ? "" : f.StatusReason;
            if (reason == null)
            {
                reason = "";
            }
            string raw = reason;
            // A sign-in message the bridge does not class as a credential problem gets an
            // "authentication: " prefix before mapping. For example, READY with FTP problem
            // "sign-in failed" is passed on as "authentication: sign-in failed".
            if (raw.IndexOf("sign-in", StringComparison.OrdinalIgnoreCase) >= 0 && !CoreSeamBridge.Workspace.IsCredentialProblem(raw))
            {
                raw = ("authentication: " + raw);
            }
            ConnState r;
            // The bridge answers with a name that must match a ConnState member exactly; any name
            // that does not parse yields Checking rather than an error.
            if (!Enum.TryParse<ConnState>(CoreSeamBridge.Workspace.ConnOf(status, raw), out r))
            {
                return ConnState.Checking;
            }
            return r;
        }
        // The short caption for the idle connectivity panel.
        internal static string ConnLabel(ConnState c)
        {
            // Passes the enum member's name, so renaming a ConnState member changes what the
            // bridge receives.
            return CoreSeamBridge.Workspace.ConnLabel(c.ToString());
        }
        // Is this account a collaborator on the project, or denied the member
        // view of it. Never throws.
        internal static bool IsCollaboratorOn(string site)
        {
            try
            {
                // A denied member view is treated the same as a collaborator role, and any
                // exception from either lookup yields false.
                if (CoreSeamBridge.Roles.MembersDenied(site))
                {
                    return true;
                }
                return string.Equals(CoreSeamBridge.Roles.ProjectRoleOf(site ?? ""), "collaborator", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        // Did the project reach hosting over an encrypted channel.
        internal static bool Encrypted(string protocol, string encryption)
        {
            // SFTP always counts as encrypted whatever the encryption value says.
            if (string.Equals((protocol ?? "").Trim(), "SFTP", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            string enc = (encryption ?? "").Trim();
            // An empty encryption value, "None" or "Nessuna", compared case-insensitively after
            // trimming, counts as not encrypted.
            return enc.Length > 0 && !enc.Equals("None", StringComparison.OrdinalIgnoreCase) && !enc.Equals("Nessuna", StringComparison.OrdinalIgnoreCase);
        }
        // One line describing where the project answers, "" when none.
        internal static string HostingLine(string host, string protocol, int port, string encryption)
        {
            string shost = (host ?? "").Trim();
            if (shost.Length == 0)
            {
                return "";
            }
            // Parts are joined with " · " after the trimmed host. For example, host "srv",
            // protocol "sftp", port 22 gives "srv · SFTP · Port 22"; protocol "ftp", port 0 and no
            // encryption gives "srv · FTP · Not encrypted".
            List<string> parts = new List<string>();
            string sproto = (protocol ?? "").Trim();
            if (sproto.Length > 0)
            {
                parts.Add(sproto.ToUpperInvariant());
            }
            // A port of zero or below is left out rather than shown.
            if (port > 0)
            {
                parts.Add("Port " + port.ToString(CultureInfo.InvariantCulture));
            }
            if (!Encrypted(protocol, encryption))
            {
                parts.Add("Not encrypted");
            }
            string extra = string.Join(" · ", parts.ToArray());
            if (extra.Length <= 0)
            {
                return shost;
            }
            // With no protocol, no port and an encrypted link, only the host is returned.
            return (shost + (" · " + extra));
        }
        // The plain text behind "Project information": what the project is, where
        // it lives, whether it answers and what was found in it.
        internal static string ProjectInfoText(string site, string hostingLine, ConnState conn, System.DateTime lastCheckedUtc, int databases, string dbProblem, List<CoreSeamBridge.Workspace.PlanItem> plan, List<CoreSeamBridge.Workspace.PlanItem> env, System.DateTime nowUtc)
        {
            // Each line is "Key: value" ended by CRLF; the final TrimEnd removes the last line
            // break, so the text never ends with an empty line.
            StringBuilder sb = new StringBuilder();
            Action<string, string> put = (string k, string v) =>
            {
                sb.Append(k).Append(": ").Append(v).Append("\r\n");
            };
            put("Project", site ?? "");
            put("Hosting", (hostingLine ?? "").Length > 0 ? hostingLine : "Not configured");
            // The check time is appended only when lastCheckedUtc is later than DateTime.MinValue,
            // which serves as "never checked".
            put("Connectivity", ConnLabel(conn) + (lastCheckedUtc > DateTime.MinValue ? " (checked " + CoreSeamBridge.Workspace.When(lastCheckedUtc, nowUtc) + ")" : ""));
            // A database problem is appended even when the count is zero, giving for example "None
            // · problem: ..." .
            put("Databases", (databases == 0 ? "None" : databases.ToString() + " connected") + (string.IsNullOrEmpty(dbProblem) ? "" : " · problem: " + dbProblem));
            if (env == null)
            {
                // A null list means the rules were not loaded, while an empty list means loaded
                // with none; the two are shown differently.
                put("Rules", "Not loaded");
            }
            else
            {
                // Counts distinct rule ids, skipping null items; items with a null Id all count as
                // one id "". For example, ids "a", "a", "b" give 2.
                int rules = env.Where((x) => x != null).Select((x) => x.Id ?? "").Distinct(StringComparer.Ordinal).Count();
                put("Rules", rules == 0 ? "none yet" : rules.ToString(CultureInfo.InvariantCulture));
            }
            put("Planning", plan == null ? "Not loaded" : PlanCounts(plan));
            return sb.ToString().TrimEnd();
        }
        static string PlanCounts(List<CoreSeamBridge.Workspace.PlanItem> plan)
        {
            // Items flagged IsTarget are left out, and only the statuses of the rest are handed to
            // the bridge for the counts text.
            return CoreSeamBridge.Workspace.PlanCountsText(plan.Where((x) => !x.IsTarget).Select((x) => x.Status).ToList(), true);
        }
        // The databases saved for one project, as the connection list shows
        // them.
        internal static List<DatabaseInfo> Databases(SC s)
        {
            List<DatabaseInfo> res = new List<DatabaseInfo>();
            // One DatabaseInfo per saved connection, in the order CoreDatabaseSave returns them.
            foreach (MyConn m in CoreDatabaseSave.MysqlAllConns(s))
            {
                res.Add(DatabaseOf(m));
            }
            return res;
        }
        // One saved database in the wording the rest of the interface uses.
        internal static DatabaseInfo DatabaseOf(MyConn m)
        {
            // Null text fields become "", and Port falls back to 3306 when m.Po is zero or
            // negative.
            return new DatabaseInfo
            {
                Name = m.Label ?? "",
                OrigLabel = m.OrigLabel ?? "",
                Host = m.Ho ?? "",
                Port = m.Po > 0 ? m.Po : 3306,
                User = m.Us ?? "",
                Db = m.Db ?? "",
                DbDef = m.DbDef ?? "",
                Database = DbOf(m.DbDef, m.Db),
                PasswordStored = !string.IsNullOrEmpty(m.CredId),
                SavedBy = m.SavedBy ?? "",
                SavedUtc = Utc(m.SavedAtUtc),
            };
        }
        // The database a connection opens: its default one, else the allowed
        // one, never null.
        static string DbOf(string def, string allow)
        {
            if (!string.IsNullOrEmpty(def))
            {
                return def;
            }
            return allow ?? "";
        }
        // One vault answer in the shape the MySQL panels use.
        internal static DbVaultField MySqlVaultField(CredentialVaultClient.VaultInfo i, string connection)
        {
            // These defaults stand when no vault answer arrived: not reached, nothing stored,
            // length -1 and error "no answer".
            bool reached = false;
            bool stored = false;
            bool unreadable = false;
            bool canReveal = false;
            int length = -1;
            string error = "no answer";
            if (i != null)
            {
                reached = i.Reached;
                canReveal = i.CanReveal;
                error = (i.Error ?? "");
                // An empty connection name means the "primary" connection; names are compared
                // ordinally, so case must match.
                string conn = string.IsNullOrEmpty(connection) ? "primary" : connection;
                if (i.Db != null)
                {
                    foreach (CredentialVaultClient.VaultDbInfo d in i.Db)
                    {
                        // The loop does not stop at the first match, so with duplicate connection
                        // entries the last one's values win.
                        if (d != null && string.Equals(d.Connection, conn, StringComparison.Ordinal))
                        {
                            stored = d.Stored;
                            unreadable = d.Unreadable;
                            length = d.Length;
                        }
                    }
                }
            }
            string where;
            // The bridge turns the four flags into the answer and the field placement returned
            // through where.
            CoreSeamBridge.Workspace.VaultAnswer answer = CoreSeamBridge.Workspace.PasswordFieldFromVault(reached, stored, unreadable, canReveal, out where);
            return new DbVaultField
            {
                Where = where,
                Answer = answer.Name,
                Length = length,
                Error = error,
            };
        }
        // The day a project's history begins, in local time, or MinValue when
        // it has none. Read from the server sums, which count every row.
        internal static DateTime FirstDay(CoreSeamBridge.Workspace.StatsUsage u)
        {
            // Utc turns a null usage or missing date into an empty string, and a MinValue result
            // is treated as no history.
            DateTime f = Utc(u != null ? u.FirstUtc : "");
            if (f == DateTime.MinValue)
            {
                return DateTime.MinValue;
            }
            // Without a server offset the UTC instant is converted with this machine's time zone;
            // with one, the offset in minutes is added before taking the date. For example, 23:30
            // UTC with an offset of +60 gives the next day.
            if (!u.TzOffsetMin.HasValue)
            {
                return f.ToLocalTime().Date;
            }
            return f.AddMinutes(u.TzOffsetMin.Value).Date;
        }
        // The earliest day among the points actually returned, as a last
        // resort when the sums came back without a date.
        internal static DateTime EarliestDay(CoreSeamBridge.Workspace.StatsUsage u)
        {
            DateTime best = DateTime.MinValue;
            if (u != null)
            {
                // Days with a zero count are skipped, so an empty range or one with only idle days
                // returns MinValue.
                foreach (CoreSeamBridge.Workspace.StatsDay d in u.Days)
                {
                    if (d.Count > 0)
                    {
                        if (best == DateTime.MinValue || d.Date < best)
                        {
                            best = d.Date;
                        }
                    }
                }
            }
            return best;
        }
        // The first activity day, or the earliest returned day if the date is
        // missing: never an arbitrary month, this is used to decide whether
        // the year is worth showing.
        internal static DateTime SinceDay(CoreSeamBridge.Workspace.StatsUsage u)
        {
            // The server's first date always wins; the earliest returned day is used only when
            // that date is missing.
            DateTime first = FirstDay(u);
            if (first != DateTime.MinValue)
            {
                return first;
            }
            return EarliestDay(u);
        }
        internal static InsightsDay DayOf(CoreSeamBridge.Workspace.StatsDay x)
        {
            // Detail is filled from Meaningful, so both fields carry the same value.
            InsightsDay y = new InsightsDay
            {
                Date = x.Date,
                Count = x.Count,
                Files = x.Files,
                Meaningful = x.Meaningful,
                Score = x.Score,
                Changes = x.Changes,
                Planning = x.Planning,
                Decisions = x.Decisions,
                Other = x.Other,
                Detail = x.Meaningful,
            };
            System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, int>> by = x.By;
            if (by != null)
            {
                // The per-name counts are appended to the list y.By already holds, not assigned
                // over it.
                y.By.AddRange(by);
            }
            return y;
        }
        internal static List<InsightsPerson> PeopleOf(CoreSeamBridge.Workspace.StatsRange rg)
        {
            List<InsightsPerson> list = new List<InsightsPerson>();
            if (rg == null)
            {
                return list;
            }
            // Detailed people records are preferred; the plain name-to-count map is used only when
            // there are none, and then carries name and activity alone.
            var det = rg.PeopleDetail.ToList();
            if (det.Count > 0)
            {
                foreach (CoreSeamBridge.Workspace.StatsPerson x in det)
                {
                    // People with no activity are left out in both branches.
                    if (x.Activity > 0)
                    {
                        list.Add(new InsightsPerson
                        {
                            Name = x.Name ?? "",
                            Activity = x.Activity,
                            Changes = x.Changes,
                            LastUtc = x.LastUtc,
                            Detailed = x.Detailed,
                            Decisions = x.Decisions,
                            CompletedItems = x.CompletedItems,
                            FullName = CoreSeamBridge.Workspace.DisplayName(x.FullName ?? ""),
                        });
                    }
                }
            }
            else
            {
                foreach (var kv in rg.People)
                {
                    if (kv.Value > 0)
                    {
                        list.Add(new InsightsPerson { Name = kv.Key, Activity = kv.Value });
                    }
                }
            }
            // Sorted by the bridge's name comparison, whichever source filled the list.
            list.Sort((a, b) =>
            {
                return CoreSeamBridge.Workspace.StatsByName(a.Name, b.Name);
            });
            return list;
        }
        // Copies the facts of the server reply into the read view.
        internal static void Facts(CoreSeamBridge.Workspace.Stats s, InsightsData d)
        {
            CoreSeamBridge.Workspace.StatsInsights ins = s.Insights;
            CoreSeamBridge.Workspace.StatsFacts f = s.Facts;
            // Blocked work: the flat count is from an older core binding.
            CoreSeamBridge.Workspace.StatsBlocked bl = ins != null ? ins.Blocked : null;
            // The insights block, when present, sets both count and oldest time; otherwise only a
            // flat PlanBlocked value sets the count and the oldest time stays untouched.
            if (bl != null)
            {
                d.Blocked = bl.Count;
                d.BlockedOldestUtc = Utc(bl.OldestSinceUtc);
            }
            else
            {
                if (s.PlanBlocked.HasValue)
                {
                    d.Blocked = s.PlanBlocked;
                }
            }
            // Decisions: a missing block means the core is older, and nothing
            // may be surfaced from guesswork.
            CoreSeamBridge.Workspace.StatsDecisions de = ins != null ? ins.Decisions : null;
            // HasDecisions is set only when the block exists, and waiting decisions are always set
            // to zero here; without the block no decision field is written.
            if (de != null)
            {
                d.HasDecisions = true;
                d.DecisionsWaiting = 0;
                d.DecisionsSuperseded = de.Superseded;
            }
            // Planning now, and the weekly movement, from one block if there
            // is a block, else what the sums already returned.
            CoreSeamBridge.Workspace.StatsPlanning pl = ins != null ? ins.Planning : null;
            if (pl != null)
            {
                d.PlanInProgress = pl.InProgress;
                d.PlanCompleted = pl.Completed;
                CoreSeamBridge.Workspace.StatsTrend tr = pl.Trend;
                if (tr != null)
                {
                    d.HasTrend = true;
                    d.TrendAdded = tr.Added;
                    d.TrendCompleted = tr.Completed;
                    d.TrendClosedOther = tr.ClosedOther;
                    d.TrendReopened = tr.Reopened;
                    d.TrendBacklog = tr.Backlog;
                }
            }
            else
            {
                // Fallback order: the facts pair if both values are present, else the five flat
                // plan sums if all are present; a partial set writes nothing.
                int? inprog = null, done = null;
                int? fl1 = f != null ? f.PlansInProgress : null;
                int? fl2 = f != null ? f.PlansCompleted : null;
                int? nw1 = s.PlanActive, nw2 = s.PlanPlanned, nw3 = s.PlanIdeas, nw4 = s.PlanBlocked, nw5 = s.PlanCompleted;
                if (f != null && fl1.HasValue && fl2.HasValue)
                {
                    inprog = fl1;
                    done = fl2;
                }
                else
                {
                    if (nw1.HasValue && nw2.HasValue && nw3.HasValue && nw4.HasValue && nw5.HasValue)
                    {
                        // In progress sums active, planned, ideas and blocked. For example, 2, 3,
                        // 1 and 4 give 10, with completed taken as PlanCompleted.
                        int? open = nw1 + nw2;
                        int? backlog = open + nw3;
                        int? all = backlog + nw4;
                        inprog = all;
                        done = nw5;
                    }
                }
                if (inprog.HasValue && done.HasValue)
                {
                    d.PlanInProgress = inprog;
                    d.PlanCompleted = done;
                }
            }
            // Files the engine changed with no plan movement to explain them.
            CoreSeamBridge.Workspace.StatsOutOfBand oob = f != null ? f.OutOfBand : null;
            // Missing out-of-band data counts as zero, and this value is always written, unlike
            // the release figures.
            int outOfBand = (oob != null ? oob.OpenNow : null) ?? 0;
            // What shipped: from the insights block when the core sent one,
            // else the older flat sums.
            int rel;
            int rbk;
            int? dep;
            string relUtc;
            // An insights block without a production part gives all zeros and no deployments, so
            // the flat release sums are not consulted once insights exist.
            if (ins != null)
            {
                CoreSeamBridge.Workspace.StatsProduction pr = ins.Production;
                if (pr != null)
                {
                    rel = pr.Releases;
                    rbk = pr.Rollbacks;
                    dep = pr.Deployments;
                    relUtc = pr.LastReleaseUtc;
                }
                else
                {
                    rel = 0;
                    rbk = 0;
                    dep = null;
                    relUtc = "";
                }
            }
            else
            {
                rel = s.Releases ?? 0;
                rbk = s.Rollbacks ?? 0;
                dep = null;
                relUtc = s.LastReleaseUtc;
            }
            // Release figures are written only when something shipped. For example, 0 releases, 0
            // rollbacks and null deployments leave d's release fields as they were.
            int any = rel + rbk + (dep ?? 0);
            if (any > 0)
            {
                d.Releases = rel;
                d.Rollbacks = rbk;
                d.Deployments = dep;
                d.LastReleaseUtc = Utc(relUtc);
            }
            d.OutOfBandFiles = outOfBand;
        }
        /// <summary>
        /// Same answer as the four-argument overload, with the field placement discarded.
        /// </summary>
        internal static CoreSeamBridge.Workspace.VaultAnswer VaultAnswerFor(string site, SC sc, string bearer)
        {
            string where;
            return VaultAnswerFor(site, sc, bearer, out where);
        }
        // The vault's answer about one project's hosting password, placed with
        // what is kept in this session (CoreSeamBridge.Workspace.PasswordFieldFor).
        internal static CoreSeamBridge.Workspace.VaultAnswer VaultAnswerFor(string site, SC sc, string bearer, out string field)
        {
            // The service is asked only when the answer could still change
            // anything.
            CoreSeamBridge.Workspace.VaultAnswer unknown = CoreSeamBridge.Workspace.VaultAnswerUnknown;
            field = "";
            // No vault request is made without a site and sc, or when the session field is already
            // settled (anything other than "Checking"); both cases return the unknown answer.
            if (sc == null || string.IsNullOrEmpty(site))
            {
                return unknown;
            }
            field = CoreSeamBridge.Workspace.PasswordFieldFor(site, sc, "");
            if (field != "Checking")
            {
                return unknown;
            }
            // Who stores what comes only from what the vault reports: a
            // password stored here or one managed by the server.
            CredentialVaultClient.VaultInfo v = CredentialVaultClient.Info(bearer, site);
            bool reached = v != null && v.Reached;
            // A server-managed password counts as stored, but revealing requires a password stored
            // here as well as the vault's permission.
            bool stored = v != null && (v.FtpStored || v.FtpServerManaged);
            // Unreadable is reported only for a stored password, and stored being true guarantees
            // v is not null here.
            bool unreadable = stored && v.FtpUnreadable;
            bool canReveal = v != null && v.CanReveal && v.FtpStored;
            return CoreSeamBridge.Workspace.PasswordFieldFromVault(reached, stored, unreadable, canReveal, out field);
        }
        internal static System.DateTime Utc(string iso)
        {
            // A null string is passed on as "", so callers may hand in missing dates directly.
            return CoreSeamBridge.Json.Utc(iso ?? "");
        }
    }
}

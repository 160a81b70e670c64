/*
 * Declares the data objects behind the workspace tabs: members and invitations, the hosting
 * connection and database list with their tests, probes, password pings, vault reveals and save
 * outcomes, notification settings, and capacity rows. Apart from field defaults, the only
 * behaviour is in the OpResult factories, the two Clone methods, and SettingsData's notification
 * lookup, which falls back to per-category defaults when a category is unset.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra.App.Areas.Workspace
{
    // Read models of the workspace sections: one parsed answer each, which
    // the tab bodies render from.
    internal sealed class MemberInfo
    {
        public string UserId = "";
        public string Name = "";
        public string Email = "";
        public string Role = "";
        public string Status = "active"; // active|suspended|removed
        public DateTime LastSeenUtc = DateTime.MinValue;
        public DateTime JoinedUtc = DateTime.MinValue;
        public DateTime LastActiveUtc = DateTime.MinValue;
        // Effective liveness: true = active, false = away, null = no recency
        // was answered.
        public bool? Online;
    }

    internal sealed class InviteInfo
    {
        public string Id = "";
        public string Email = "";
        public string Role = "";
        public string InvitedBy = "";
        public DateTime SentUtc = DateTime.MinValue;
        public DateTime ExpiresUtc = DateTime.MinValue;
    }

    internal sealed class MembersResult
    {
        public bool Ok;
        public string Error = "";
        /// <summary>
        /// Forbidden is a separate flag from Ok and Error, so a refused read is kept apart from
        /// other failures.
        /// </summary>
        public bool Forbidden;
        public List<MemberInfo> Members = new List<MemberInfo>();
        public List<InviteInfo> Invites = new List<InviteInfo>();
    }

    // Outcome of one operation; Live carries a hosting row when present.
    internal sealed class OpResult
    {
        public bool Ok;
        public HostingInfo Live;
        public string Message = "";
        public string Title = "";

        /// <summary>
        /// Done is the only factory that sets Ok to true.
        /// </summary>
        public static OpResult Done()
        {
            return new OpResult { Ok = true };
        }

        public static OpResult Fail(string m)
        {
            return new OpResult { Ok = false, Message = m ?? "" };
        }

        /// <summary>
        /// Warn reports Ok false like Fail and differs from it only by carrying a Title. In all
        /// factories, null texts become empty strings.
        /// </summary>
        public static OpResult Warn(string title, string m)
        {
            return new OpResult { Ok = false, Title = title ?? "", Message = m ?? "" };
        }
    }

    // The hosting connection of a project.
    internal sealed class HostingInfo
    {
        /// <summary>
        /// A fresh row describes an unconfigured connection: FTP on port 21 without encryption,
        /// folder "/", and Revision -1.
        /// </summary>
        public bool Configured;
        public bool PasswordStored;
        /// <summary>
        /// Problem is the only string here that starts null instead of empty.
        /// </summary>
        public string Problem;
        public string Protocol = "FTP";
        public string Encryption = "None";
        public string Host = "";
        public string User = "";
        public string Folder = "/";
        public int Port = 21;
        public DateTime LastCheckedUtc = DateTime.MinValue;
        public int Revision = -1;

        public HostingInfo Clone()
        {
            // MemberwiseClone gives a full copy here because every field is a value type or a
            // string, so editing the clone never changes the original.
            return (HostingInfo)MemberwiseClone();
        }
    }

    // One database connection of a project.
    internal sealed class DatabaseInfo
    {
        public bool PasswordStored;
        public string Name = "";
        public string Host = "";
        public string Database = "";
        public string OrigLabel = "";
        public string User = "";
        public string Db = "";
        public string DbDef = "";
        public string SavedBy = "";
        /// <summary>
        /// A fresh database row has port 3306 and empty texts.
        /// </summary>
        public int Port = 3306;
        public DateTime SavedUtc = DateTime.MinValue;

        public DatabaseInfo Clone()
        {
            // As with HostingInfo, every field is a value type or a string, so this shallow copy
            // is independent of the original.
            return (DatabaseInfo)MemberwiseClone();
        }
    }

    // Connections section: the hosting row and the database list.
    internal sealed class ConnectionsData
    {
        public bool Ok;
        public string Error = "";
        /// <summary>
        /// Hosting and Databases start non-null, so an unfilled section renders as an empty
        /// connection and an empty list.
        /// </summary>
        public HostingInfo Hosting = new HostingInfo();
        public List<DatabaseInfo> Databases = new List<DatabaseInfo>();
    }

    // One hosting connection test.
    internal sealed class HostingTest
    {
        public bool Ok;
        public long Ms;
        public string Detail = "";
    }

    // One database-list edit.
    internal sealed class DatabaseChange
    {
        public DbChangeKind Kind;
        public DatabaseInfo Row = new DatabaseInfo();
        public string Password; // Add: typed replacement
        public bool ForceRestore; // Add: allow a different host on restore
    }

    // One database probe. Ok && !Null is the deterministic connection test;
    // !Ok with Transport is "couldn't reach" (caption only, no verdict).
    internal sealed class DbProbe
    {
        public bool Ok;
        public bool Transport;   // client-side transport failure (no verdict)
        public bool Null;        // no password stored anywhere for this path
        public string ServerVersion = "";
        public string Error = "";
        public string Code = "";
        public long Ms;
        public string Exception;
        public string Via = "";
    }

    // One database password-verify ping.
    internal sealed class DbPing
    {
        public bool Ok;
        public bool Has1045;
        public bool Null;
        public string Error = "";
        public string Exception;
    }

    // Reveal answered through the vault gateway.
    internal sealed class DbVaultField
    {
        public string Answer = "Unknown"; // Value | Unknown | Denied | Miss
        public string Where = "None";     // None | Local | Server
        public string Error = "";
        public int Length = -1;            // only with Answer=Value
    }

    // One Save click's result: per-path outcomes + the blocked state.
    internal sealed class DbSaveOutcome
    {
        public bool Ok;
        public bool Conflict;   // re-read and retry
        public bool Offline;    // could not take the save lock
        public bool NothingToDo;
        /// <summary>
        /// Blocked starts null, unlike Error, which starts empty.
        /// </summary>
        public string Blocked;
        /// <summary>
        /// Saved, NotVerified and ViaGateway start empty, so outcomes can be added without null
        /// checks.
        /// </summary>
        public List<string> Saved = new List<string>();
        public List<string> NotVerified = new List<string>();
        public List<string> ViaGateway = new List<string>();
        public string Error = "";
        // The full post-save database list to adopt into the server snapshot,
        // when present.
        public List<DatabaseInfo> Databases;
        // The re-read hosting row after a save, when present.
        public HostingInfo Hosting;
    }

    // Settings section.
    internal sealed class SettingsData
    {
        public bool Ok;
        public string Error = "";
        public bool Editable = true;
        public bool NotificationsOn = true;
        /// <summary>
        /// Each instance gets its own map from Defaults, so changing one settings object never
        /// touches another. The static NotifyCategories array is initialised before any instance
        /// exists, so this call sees the full set.
        /// </summary>
        public Dictionary<string, bool> Notify = Defaults(); // effective category map

        // Effective value of one notification category, with the unset
        // defaults applied.
        public bool NotifyOn(string category)
        {
            bool v;
            // A null category is looked up as the empty key and falls back to NotifyDefault(null),
            // which is true. With an empty map, "activity" gives false and any other name, even an
            // unknown one, gives true.
            return Notify != null && Notify.TryGetValue(category ?? "", out v)
                ? v : NotifyDefault(category);
        }
        public string WindowsOffLine = "";

        // The category set; `activity` defaults to OFF, every other
        // category to ON.
        public static readonly string[] NotifyCategories = new[] {
            "coworking", "planning", "context", "chats", "activity" };
        /// <summary>
        /// The match is exact and case-sensitive, so "Activity" with a capital letter gets true.
        /// </summary>
        public static bool NotifyDefault(string category)
        {
            return category != "activity";
        }
        public static Dictionary<string, bool> Defaults()
        {
            // The map uses an ordinal comparer, matching the exact category strings.
            var d = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (string c in NotifyCategories) d[c] = NotifyDefault(c);
            return d;
        }
    }

    // Capacity section: one bar of a row.
    internal sealed class CapBar
    {
        public string Label = "";
        public double? Fill;     // null = unknown (dash)
        public string Value = "";
        public string Tip = "";
    }

    internal sealed class CapRow
    {
        public bool IsYou;
        public bool ThisPc; // genuinely THIS installation
        public string Person = "";
        public string PersonTip = "";
        public string AvatarName = ""; // login|email|name
        public string Initials = "";
        public string Computer = "";
        public string State = "";
        public string StateText = "";
        public string ScoreText = ""; // fixed column, all rows
        public string ScoreTip = "";
        public bool FirstOfPerson; // subsequent installations are indented
        public bool MostAvailable;
        public int WorkUnits; // evidence-class count; a count, not a quality score
        public string Facts = "";
        /// <summary>
        /// Bars and ProviderLines are readonly references whose contents are filled in place.
        /// </summary>
        public readonly List<CapBar> Bars = new List<CapBar>();
        public readonly List<string> ProviderLines = new List<string>();
        public bool Online; // row-level liveness dot
    }
}

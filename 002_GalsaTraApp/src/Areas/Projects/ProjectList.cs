/*
 * Holds one load of the projects screen: project rows, invitations, verification times, and the
 * clock and time zone those times are shown against.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra.App.Areas.Projects
{
    /// <summary>One project row as the screen needs it.</summary>
    public sealed class ProjectItem
    {
        public string Name = "";
        public string StateLabel = "";
        public string StateTip = "";
        public string NotConnectedTitle = "";
        public string NotConnectedBody = "";
        public string UnreadBadge = "";
        public string SearchText = "";
        public byte[] FaviconPng;
        public Func<string> StateTipNow;
        public bool NotConnected;
        public bool SomeoneWorking;
        public bool IsCollaborator;
        public bool HasError;

        ProjectExit? _exit;

        /// <summary>Unless set, a collaborator leaves and everyone else removes.</summary>
        public ProjectExit Exit
        {
            // Example: a collaborator with nothing set leaves, anyone else removes; a value that
            // was set wins over IsCollaborator.
            get { return _exit ?? (IsCollaborator ? ProjectExit.Leave : ProjectExit.Remove); }
            set { _exit = value; }
        }
    }

    /// <summary>What one load of the Projects screen shows.</summary>
    public sealed class ProjectList
    {
        public List<ProjectItem> Projects = new List<ProjectItem>();
        public List<InviteItem> Invites = new List<InviteItem>();
        public string McpNotice;
        /// <summary>
        /// MinValue means never verified, as the sample's EmptyUnverified scenario uses it.
        /// </summary>
        public DateTime LastVerifiedUtc = DateTime.MinValue;
        public DateTime UnverifiedSinceUtc = DateTime.MinValue;
        public bool UnverifiedLongEnough;
        /// <summary>
        /// Read from the real clock when the list is built; the sample service replaces it with its
        /// fixed clock.
        /// </summary>
        public DateTime NowUtc = DateTime.UtcNow;
        public TimeZoneInfo TimeZone = TimeZoneInfo.Local;
    }
}

/*
 * Holds one project membership of the signed-in user, together with its syndication counters, as
 * plain mutable fields.
 */
using System.Collections.Generic;
namespace GalsaTra
{
    // One project membership of the signed-in user.
    internal sealed class MembershipEntry
    {
        /// <summary>
        /// Ref is SiteName when it is non-empty, otherwise Name.
        /// </summary>
        public string Ref { get { return string.IsNullOrEmpty(SiteName) ? Name : SiteName; } }
        public string ProjectId = "";
        public string Name = "";      // slug interno
        public string SiteName = "";  // nombre público (may be "")
        public string Kind = "";
        public string Authority = "";
        public string Role = "";
        public List<string> Caps = new List<string>();

        // Syndication counters; defaults = without syndication.
        public int SynNeedsReply;
        /// <summary>
        /// The counters default to zero and the lists start empty, which reads as a project without
        /// syndication.
        /// </summary>
        public int SynUnread;
        public int SynUnreadMore;
        public int SynOwnAgentsOnly;
        public string SynState = "";
        public List<string[]> SynWaiting = new List<string[]>();
        public List<string[]> SynUnreadTopics = new List<string[]>();
        public List<string[]> SynWaitingOnOthersNews = new List<string[]>();
        public List<string> SynOwnAgentsCodes = new List<string>();
    }
}

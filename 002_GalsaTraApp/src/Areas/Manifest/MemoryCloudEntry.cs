/*
 * Plain data holders for the cloud memory: MemoryCloudList carries the entries of a listing, and
 * MemoryCloudItem carries the one entry of a single request. Both report failure through Error and
 * Code. Ok is derived from Error being empty, and for an item also from Entry being present, so
 * callers check Ok before reading entries.
 */
using System.Collections.Generic;

namespace GalsaTra.App.Areas.Manifest
{
    // One object of the cloud memory, the fields every client reads. Id is what edition and removal
    // take; Name, Path, Content and UpdatedUtc are what a person sees. AuthorUserId is who wrote it;
    // Author is the name of who saved it. UpdatedUtc is the save time. Reasons, short strings, are
    // why the server considers it worth saving.
    internal sealed class MemoryCloudEntry
    {
        /// <summary>
        /// The values that the Kind field may hold. The class does not enforce them.
        /// </summary>
        public const string AgentMemory = "agent_memory";
        public const string ProjectFile = "project_file";

        public string Id = "", Name = "";
        public string Path = "";
        public string Kind = "";
        public long Bytes;
        /// <summary>
        /// Content alone has no initializer, so it can be null while the other strings start empty.
        /// </summary>
        public string Content;
        public string AuthorUserId = "";
        public string Author = "";
        public string UpdatedUtc = "";
        public string FirstSeenUtc = "";
        public List<string> Reasons = new List<string> ();
    }

    // What the listing returns. OwnerOnly is the answer given to a person who is not a project
    // owner: it is not an error.
    internal sealed class MemoryCloudList
    {
        public List<MemoryCloudEntry> Entries = new List<MemoryCloudEntry> ();
        public string Error = "";
        public string Code = "";
        public bool OwnerOnly, NotConfigured;

        public bool Ok { get { return Error.Length == 0; } }
    }

    // What we get and set with one request.
    internal sealed class MemoryCloudItem
    {
        public MemoryCloudEntry Entry;
        public string Error = "";
        public string Code = "";

        public bool Ok { get { return Error.Length == 0 && Entry != null; } }
    }
}

/*
 * Serves a project journal API (append, sequence, cursor, serialization, merge, push and pull),
 * but every member only passes a "ProjectJournal.<member>" label to
 * LegacyRetired.CountLegacyJournalRead and returns a neutral value. No member touches a file or
 * the remote side or keeps state, so calls give the same outcome in any order and any number of
 * times. Reference results are always null, numbers 0 and flags false.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace GalsaTra {
public static class ProjectJournal {
// S55.014: legacy dataflow retired per S55 ontology. No underlying logic executes.
// The static surface remains visible so not-yet-migrated callers still compile,
// fail safe at the entry point, and record through the central guard.

private static readonly object _legacyRetiredTypeInit = new object();

public sealed class Entry {
}

public sealed class CursorState {
}

/// <summary>
/// Writes such as this append and SaveCursor go through the same journal-read guard as the readers,
/// and every argument, gateId included, is ignored.
/// </summary>
internal static void AppendLocal(string projectFolder, string op, string relPath, string hash, long size, string oldPath, string gateId) {
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.AppendLocal");
}

internal static long GetLocalCurrentSeq(string projectFolder) {
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.GetLocalCurrentSeq");
    return 0;
}

internal static long GetLocalCurrentSeqUnsafe(string projectFolder) {
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.GetLocalCurrentSeqUnsafe");
    return 0;
}

/// <summary>
/// Returns null rather than an empty list, so a caller must null-check before iterating or counting
/// entries.
/// </summary>
internal static List<Entry> ReadLocalSince(string projectFolder, long sinceSeq) {
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.ReadLocalSince");
    return null;
}

internal static CursorState LoadCursor(string projectFolder) {
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.LoadCursor");
    return null;
}

internal static void SaveCursor(string projectFolder, CursorState c) {
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.SaveCursor");
}

/// <summary>
/// C# requires both out values to be assigned on every return path; with false, remoteSize 0 and
/// localSeq 0, a caller sees no pending change on either side.
/// </summary>
internal static bool HasChanges(SC cfg, string projectFolder, out long remoteSize, out long localSeq) {
    remoteSize = 0;
    localSeq = 0;
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.HasChanges");
    return false;
}

// ─── Serialization helpers ───

internal static string Esc(string s) {
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.Esc");
    return null;
}

/// <summary>
/// Like Esc, this returns null for any input, so escaping and then unescaping "a|b" gives null, not
/// the original text.
/// </summary>
internal static string Unesc(string s) {
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.Unesc");
    return null;
}

internal static string Serialize(Entry e) {
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.Serialize");
    return null;
}

internal static Entry Parse(string line) {
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.Parse");
    return null;
}

// ─── Merge semantics ───
internal static Dictionary<string, Entry> MergeNewestPerPath(IEnumerable<Entry> entries) {
    // Returns null, not an empty dictionary, so lookups on the result need a null check first.
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.MergeNewestPerPath");
    return null;
}

// ─── Push: PC → remote ───
internal static bool PushLocalToRemote(SC cfg, string projectFolder) {
    // False tells the caller no push happened, and cfg is never read.
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.PushLocalToRemote");
    return false;
}

// ─── Pull: remote → PC ───
internal static List<Entry> PullRemoteNewEntries(SC cfg, string projectFolder, long cursorRemoteSize) {
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.PullRemoteNewEntries");
    return null;
}

// ─── Local path helpers ───
internal static string LocalJournalPath(string projectFolder) {
    // These path helpers return null, and Path.Combine throws on a null argument, so callers must
    // check the result before building on it.
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.LocalJournalPath");
    return null;
}

internal static string CursorPath(string projectFolder) {
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.CursorPath");
    return null;
}

// ─── Remote log path helpers ───
internal static string RemoteJournalFtpPath(string remoteRoot) {
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.RemoteJournalFtpPath");
    return null;
}

internal static string RemoteCachePath(string projectFolder) {
    LegacyRetired.CountLegacyJournalRead("ProjectJournal.RemoteCachePath");
    return null;
}

}
} // namespace GalsaTra

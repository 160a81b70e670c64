/*
 * Describes one entry found by the walk, both as it is sent in an inventory batch and as it is
 * folded into the manifest. For entries other than files, the line digest ignores content and size
 * and uses the kind in place of the state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace GalsaTra.App.Services.Harvest;

/// <summary>One entry found by the walk: a file, a directory error or a link not followed.</summary>
public sealed class HarvestOccurrence
{
    public string Kind = HarvestStates.KindFile;
    public string Path = "";
    internal string FullPath;   // the readable path; <see cref="Path"/> is what is sent

    public long Size;
    public DateTime? MtimeUtc;
    public DateTime? CtimeUtc;
    public int Attributes;

    public string State = "";
    /// <summary>
    /// Lowercased for the line digest, but matched against the server's need list exactly as
    /// stored.
    /// </summary>
    public string Sha256 = "";
    /// <summary>
    /// Sent only when it is not empty.
    /// </summary>
    public string Error = "";

    /// <summary>The stable object identity the platform exposes, or empty when there is none.</summary>
    public string FileId = "";

    /// <summary>Project hints sent along with a file.</summary>
    public List<HarvestProjectHint>? ProjectHints;

    /// <summary>Spool file holding the bytes to upload. Deleted once the batch it
    /// travelled in has been sent or given up on.</summary>
    public string? SpoolPath;

    /// <summary>The digest of one inventory line. Content, size and state count only for files.</summary>
    public string LineDigest => HarvestScanner.LineDigest(
        Path, Kind == HarvestStates.KindFile ? (Sha256 ?? "").ToLowerInvariant() : "",
        Kind == HarvestStates.KindFile ? Size : 0L,
        Kind == HarvestStates.KindFile ? State : Kind, Kind);
}

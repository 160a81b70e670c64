/*
 * Holds what a directory enumeration reports for one entry: its name, path, kind flags, size,
 * times and attributes, plus optional reasons that explain how the reading went or why a directory
 * is not descended.
 */
using System;

namespace GalsaTra.App.Services.Harvest;

/// <summary>
/// One thing the system says is in a directory.
/// </summary>
public sealed class HarvestEntry
{
    public string Name = "";
    public string FullPath = "";
    public bool IsDirectory;

    /// <summary>A symbolic link, a junction, or a reparse point of any other kind.</summary>
    public bool IsReparsePoint;

    /// <summary>A cloud placeholder whose content is not present locally.</summary>
    public bool IsPlaceholder;

    public long Size;
    /// <summary>
    /// Not nullable here, while HarvestOccurrence holds nullable times.
    /// </summary>
    public DateTime MtimeUtc;
    public DateTime CtimeUtc;

    /// <summary>The platform attribute bits, as the enumeration reports them.</summary>
    public int Attributes;

    /// <summary>A fact about how the reading went, not about the content.</summary>
    public string? TechnicalReason;

    /// <summary>Where a link points.</summary>
    public string? LinkTarget;

    /// <summary>
    /// Why the contents of this directory may not be read, or <c>null</c> when they may.
    /// </summary>
    public string? DoNotDescendReason;
}

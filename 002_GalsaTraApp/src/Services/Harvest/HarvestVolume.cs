/*
 * Describes one volume for the open call, which sends its anonymized root, drive type, file system
 * and fixed READ policy.
 */
namespace GalsaTra.App.Services.Harvest;

/// <summary>One volume the harvest walks.</summary>
public sealed class HarvestVolume
{
    public string Root = "";
    public string DriveType = "UNKNOWN";
    public string FileSystem = "";
    public bool Available = true;

    public string Policy => "READ";

    /// <summary>Every drive that is not a fixed disk.</summary>
    public bool Bounded => DriveType != "FIXED";
}

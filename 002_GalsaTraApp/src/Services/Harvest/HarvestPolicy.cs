/*
 * Holds the reason strings reported for entries that were not read, plus the owner's exclusion
 * list, which the close sends as harvest_exclusions. That list is empty here, so an empty array is
 * sent.
 */
using System.Collections.Generic;

namespace GalsaTra.App.Services.Harvest;

/// <summary>
/// The technical reasons recorded for entries that were not read, and the owner's
/// exclusions.
/// </summary>
public static class HarvestPolicy
{
    public const string VolumeUnavailable = "VOLUME_UNAVAILABLE";
    public const string AccessDenied = "ACCESS_DENIED";
    public const string SharingViolation = "SHARING_VIOLATION";
    public const string ReparseLoop = "REPARSE_LOOP";
    public const string ReparsePoint = "REPARSE_POINT";
    public const string CloudPlaceholder = "CLOUD_PLACEHOLDER";
    /// <summary>
    /// Any error starting with this prefix counts as failed in HarvestTerms.Of.
    /// </summary>
    public const string IoErrorPrefix = "IO_";
    public const string SpecialDevice = "SPECIAL_DEVICE";
    public const string FirmlinkDuplicate = "FIRMLINK_DUPLICATE";
    public const string OtherVolumesMount = "OTHER_VOLUMES_MOUNT";
    /// <summary>
    /// A directory error with this reason also raises PrivacyNotOpened.
    /// </summary>
    public const string MacPrivacyProtected = "MACOS_PRIVACY_PROTECTED";

    /// <summary>What the owner excluded from the harvest.</summary>
    public static readonly IReadOnlyList<string> HARVEST_EXCLUSIONS =
        new string[0];
}

/*
 * Defines the eight terms that should add up to the number of discovered files. It maps each file
 * state, and for read errors the error as well, to exactly one term.
 */
using System;

namespace GalsaTra.App.Services.Harvest;

/// <summary>
/// The terms of the equation that accounts for every discovered file, and how a state
/// maps to one of them.
/// </summary>
public static class HarvestTerms
{
    public const string Captured = "captured";
    public const string AccessDenied = "access_denied";
    public const string Unstable = "unstable";
    public const string Unavailable = "unavailable";
    public const string Failed = "failed";
    public const string Unknown = "unknown";
    public const string TooLarge = "too_large";
    public const string ExcludedByOwner = "excluded_by_owner";

    public const string Formula =
        "discovered = captured + access_denied + unstable + unavailable + failed + unknown + too_large + excluded_by_owner";

    /// <summary>
    /// Same order as Formula. The run copies and declares the terms in this order.
    /// </summary>
    public static readonly string[] All =
        { Captured, AccessDenied, Unstable, Unavailable, Failed, Unknown, TooLarge, ExcludedByOwner };

    /// <summary>The term a file in <paramref name="state"/> counts under; the error
    /// decides it for read errors.</summary>
    public static string Of(string state, string? error)
    {
        // Example: LOCKED gives access_denied, VANISHED and PLACEHOLDER give unavailable, and any
        // state not listed gives unknown.
        switch (state)
        {
            case HarvestStates.Read: return Captured;
            case HarvestStates.TooLarge: return TooLarge;
            case HarvestStates.Excluded: return ExcludedByOwner;
            case HarvestStates.Locked: return AccessDenied;
            case HarvestStates.Unstable: return Unstable;
            case HarvestStates.Vanished:
            case HarvestStates.Placeholder:
                return Unavailable;
            // Read errors split by error: ACCESS_DENIED and VOLUME_UNAVAILABLE map to their own
            // terms, anything with the IO_ prefix is failed, and a null or other error is unknown.
            case HarvestStates.ReadError:
                if (error == HarvestPolicy.AccessDenied) return AccessDenied;
                if (error == HarvestPolicy.VolumeUnavailable) return Unavailable;
                // Ordinal prefix match, so a lower-case io_ prefix falls through to unknown.
                if (error is not null && error.StartsWith(HarvestPolicy.IoErrorPrefix, StringComparison.Ordinal)) return Failed;
                return Unknown;
            default:
                return Unknown;
        }
    }
}

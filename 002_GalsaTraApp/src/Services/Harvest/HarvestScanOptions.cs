/*
 * Groups the settings of one walk, with defaults that let it run unconfigured. By default there
 * are 2 read retries that wait by blocking the thread, no pause, a throttle that does nothing, and
 * no cancellation. The default limits are 60 s per volume call, 10 min per read and 2 h per
 * volume, and the clock is the system UTC clock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GalsaTra.App.Services.Harvest;

/// <summary>
/// The options of one walk. Grouped so <see cref="HarvestScanner.Scan"/> keeps one shape;
/// everything not supplied is defaulted.
/// </summary>
public sealed class HarvestScanOptions
{
    public HarvestProjectHints? Hints;

    public bool NewTypes;

    public Func<string, string>? DoNotOpen;

    /// <summary>Home prefix replaced in inventory paths. Empty when there is none.</summary>
    public string HomePrefix = "";

    /// <summary>Paths the owner excluded.</summary>
    public IReadOnlyList<string> ExcludedByOwner = new string[0];

    /// <summary>Spool directory for objects to upload.</summary>
    public string SpoolDir = "";

    /// <summary>
    /// Defaults to the 256 MiB of HarvestStates.ObjectMax.
    /// </summary>
    public long ObjectMax = HarvestStates.ObjectMax;

    /// <summary>How often a read is retried, and how a retry waits.</summary>
    public int ReadRetries = 2;
    /// <summary>
    /// Receives milliseconds, and by default blocks the calling thread for that long.
    /// </summary>
    public Action<int> RetryWait = ms => Thread.Sleep(ms);

    /// <summary>The pause and the throttle consulted between entries.</summary>
    public Func<bool> Paused = () => false;
    /// <summary>
    /// Called between entries. The default does nothing, so the walk is not slowed.
    /// </summary>
    public Action Throttle = () => { };

    /// <summary>True once the owner has said stop.</summary>
    public Func<bool> Cancelled = () => false;

    /// <summary>How long one call on a volume may take.</summary>
    public TimeSpan VolumeCallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>The longest time one object may take to be read.</summary>
    public TimeSpan ReadTimeout = TimeSpan.FromMinutes(10);

    /// <summary>Upper limit for walking one volume.</summary>
    public TimeSpan VolumeBudget = TimeSpan.FromHours(2);

    /// <summary>The clock.</summary>
    public Func<DateTime> UtcNow = () => DateTime.UtcNow;
}

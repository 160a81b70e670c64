/*
 * The running totals of one harvest run, read by the status line while it runs and declared in
 * the close: phase and step, batches sent, skipped and emptied, occurrences by state, directory
 * errors, links, the eight terms of the file equation, unavailable volumes, uploads and the result.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalsaTra.App.Services.Harvest;

public sealed class HarvestProgress
{
    public string Phase = "opening";
    public string Step = "";
    public string SnapshotId = "";
    public int Retries;
    public int Batches;
    public int BatchesSkipped;
    public int BatchesEmptied;
    public int Occurrences;
    public int DirErrors;
    public int PrivacyNotOpened;
    public int LinksNotFollowed;
    public int FilesDiscovered;
    public int FilesSilentlySkipped;
    public int UploadedObjects;
    public long UploadedBytes;
    public string Result = "";
    public string Problem = "";
    public Dictionary<string, int> ByState { get; } = HarvestStates.All.ToDictionary(s => s, _ => 0);
    public Dictionary<string, int> Terms { get; } = HarvestTerms.All.ToDictionary(t => t, _ => 0);
    public Dictionary<string, int> VolumesUnavailableByType { get; } = new();
    public int VolumesUnavailable => VolumesUnavailableByType.Values.Sum();
}

/*
 * Declares file-system and HTTP access for note harvesting and sharing.
 */
using System.Collections.Generic;
using System.IO;

namespace GalsaTra.App.Services.Harvest;

public interface IHarvestFs
{
    IReadOnlyList<HarvestVolume> Volumes();
    IEnumerable<HarvestEntry> Enumerate(string dir);
    Stream OpenRead(string path);
    HarvestEntry Stat(string path);
    /// <summary>
    /// FileId works on a stream that is already open instead of a path.
    /// </summary>
    string FileId(Stream open);
}

public interface IHarvestTransport
{
    HarvestHttp Post(string jsonBody, int timeoutMs);
}

public interface ISharingTransport
{
    /// <summary>
    /// Sharing posts also carry a presence value next to the path and body, which harvest posts do
    /// not.
    /// </summary>
    SharingHttp Post(string path, string jsonBody, string presence, int timeoutMs);
}

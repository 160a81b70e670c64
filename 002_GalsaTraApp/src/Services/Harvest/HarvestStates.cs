/*
 * Names the eight file states and three occurrence kinds as the strings sent to the server. All
 * fixes the order in which the close declares per-state totals, and the chunk size sets how
 * uploads are split.
 */
namespace GalsaTra.App.Services.Harvest;

/// <summary>
/// The states a file occurrence can have, and the kinds of occurrence.
/// </summary>
public static class HarvestStates
{
    public const string Read = "READ";
    public const string Placeholder = "PLACEHOLDER";
    public const string Locked = "LOCKED";
    public const string Unstable = "UNSTABLE";
    public const string Vanished = "VANISHED";
    public const string ReadError = "READ_ERROR";
    public const string TooLarge = "TOO_LARGE";
    public const string Excluded = "EXCLUDED_BY_OWNER";
    public static readonly string[] All =
        { Read, Placeholder, Locked, Unstable, Vanished, ReadError, TooLarge, Excluded };

    public const string KindFile = "FILE";
    public const string KindDirError = "DIR_ERROR";
    public const string KindLink = "LINK_NOT_FOLLOWED";

    /// <summary>Largest object size, and the size of the chunks objects are uploaded in
    /// (<see cref="ChunkBytes"/>).</summary>
    public const long ObjectMax = 268_435_456;   // 256 MiB
    /// <summary>
    /// 4,194,304 bytes per chunk, so an object of exactly ObjectMax is uploaded in 64 chunks.
    /// </summary>
    public const int ChunkBytes = 4 * 1024 * 1024;
}

/*
 * Declares the sinks for badges and the section names used for live counts.
 */
using SkiaSharp;

namespace GalsaTra.App.Services.Live;

public interface ITaskbarOverlay
{
    /// <summary>
    /// The handle is a long here, while process handles elsewhere use nint.
    /// </summary>
    long Handle { get; }
    bool Supported { get; }
    bool Set(SKBitmap icon, string description);
}

public interface ITrayBadgeSink
{
    /// <summary>
    /// The tray badge receives an encoded PNG, whereas the taskbar overlay receives an SKBitmap.
    /// </summary>
    bool Set(byte[] png, string tooltip);
}

public static class LiveSections
{
    public const string Syndication = "syndication";
    public const string Planning = "planning";
    public const string Environment = "environment";
    public const string Activity = "activity";
    public const string Unread = "unread";
}

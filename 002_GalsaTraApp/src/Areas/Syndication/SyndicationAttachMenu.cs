/*
 * Declares the file access used by conversation attachments: pick or save through a dialog, size,
 * read and write.
 */
namespace GalsaTra.App.Areas.Syndication;

public interface ISyndicationFiles
{
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>> PickFiles(
        Avalonia.Visual owner, string title);

    System.Threading.Tasks.Task<string> SaveAs(Avalonia.Visual owner, string title, string suggestedName);

    /// <summary>
    /// SizeOf lets a caller check a file's size before Read loads all its bytes into memory.
    /// </summary>
    long SizeOf(string path);

    byte[] Read(string path);
    void Write(string path, byte[] data);
}

internal enum LinkKind { Normal, Muted, Danger }

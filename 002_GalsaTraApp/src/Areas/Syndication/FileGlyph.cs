/*
 * A fixed-size control whose painting is left to FileListLook.PaintFile, repainting whenever Hot
 * is assigned.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalsaTra.App.Controls;

namespace GalsaTra.App.Areas.Syndication;

/// <summary>A 16 px file icon, drawn in its hover look while <see cref="Hot"/> is set.</summary>
internal sealed class FileGlyph : Control
{
    private bool _hot;

    public FileGlyph()
    {
        Width = 16;
        Height = 16;
        // Pointer input passes through to whatever lies beneath.
        IsHitTestVisible = false;
    }

    public bool Hot
    {
        get => _hot;
        // Repaints on every assignment, even when the value is unchanged.
        set { _hot = value; InvalidateVisual(); }
    }

    public override void Render(DrawingContext ctx)
        => FileListLook.PaintFile(ctx, new Rect(Bounds.Size), _hot);
}

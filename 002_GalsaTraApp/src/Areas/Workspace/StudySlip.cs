/*
 * Plain data records for findings: a StudyBlock holds a key, title, lead and more text, and an
 * ordered list of StudyLine entries, each a label and value pair with tip text and a Measured
 * flag.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;
using StackPanel = Avalonia.Controls.StackPanel;
using TextBlock = Avalonia.Controls.TextBlock;

namespace GalsaTra.App.Areas.Workspace;

// One finding as a labelled line.
internal sealed class StudyLine
{
    public string Label = "", Value = "", Tip = "";
    public bool Measured = true;
    /// <summary>
    /// For example, Label "Size" with Value "12" gives "Size: 12".
    /// </summary>
    public override string ToString() => Label + ": " + Value;
}

// A titled block of findings.
internal sealed class StudyBlock
{
    public string Key = "", Title = "", Lead = "", More = "";
    public readonly List<StudyLine> Lines = [];
}

/*
 * Turns message text into a run list with clickable link controls wherever a conversation code
 * resolves to a target, and keeps the plain text when none resolve. The constructor finds the code
 * spans once, and Apply can be called repeatedly as lookups change, rebuilding the inlines only
 * when the set of resolved links differs. The built link views are then used for hit testing,
 * finding link positions and accessibility help text. When a selection is copied, Restore replaces
 * the placeholder characters in the selected text with the codes they stand for.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia;

namespace GalsaTra.App.Areas.Syndication;

/// <summary>
/// Renders conversation codes in a TextBlock as links: the plain Text is swapped for a run list with inline link controls at the codes' positions. Supports hit testing against the links and restores the codes when a selection is copied.
/// </summary>
public sealed class CodeLinks
{
    /// <summary>
    /// Restore and CopySelection treat each occurrence of this character in selected text as one
    /// inline link container.
    /// </summary>
    public const char Placeholder = '￼';

    public readonly TextBlock Block;
    private readonly string _text;
    private readonly List<ConversationCodeText.Span> _spans;
    private readonly Action<CodeTarget> _open;
    private readonly List<KeyValuePair<ConversationCodeText.Span, CodeTarget>> _linked = new();
    private readonly List<CodeLinkView> _views = new();
    /// <summary>
    /// Signature of the last applied link set, built in Apply, so an unchanged set skips
    /// rebuilding.
    /// </summary>
    private string _sig = "";

    public CodeLinks(TextBlock block, string text, Action<CodeTarget> open)
    {
        Block = block;
        _text = text ?? "";
        _open = open;
        _spans = ConversationCodeText.Find(_text);
        // With no codes there is nothing to link or restore, so the copy handler is not hooked.
        if (_spans.Count == 0) return;
        if (Block is SelectableTextBlock stb)
            stb.CopyingToClipboard += (_, e) => CopySelection(stb, e);
    }

    public string Text => _text;

    public IEnumerable<string> Candidates
    {
        get
        {
            foreach (ConversationCodeText.Span s in _spans) yield return s.Code;
        }
    }

    public IEnumerable<string> Linked
    {
        get
        {
            foreach (KeyValuePair<ConversationCodeText.Span, CodeTarget> p in _linked) yield return p.Key.Code;
        }
    }

    public IReadOnlyList<CodeLinkView> Links => _views;

    public void Apply(Func<string, CodeTarget?>? lookup)
    {
        if (_spans.Count == 0) return;
        _linked.Clear();
        if (lookup != null)
            foreach (ConversationCodeText.Span sp in _spans)
            {
                CodeTarget? t = null;
                // A throwing lookup is treated as unresolved, and a target with an empty Id is not
                // linked.
                try { t = lookup(sp.Code); } catch { }
                if (t != null && t.Id.Length > 0) _linked.Add(new(sp, t));
            }
        var sig = new StringBuilder();
        // Each entry records the span start plus site and id, for example "12:a/7;", so a code
        // moving to a different target forces a rebuild.
        foreach (KeyValuePair<ConversationCodeText.Span, CodeTarget> p in _linked) sig.Append(p.Key.Start).Append(':').Append(p.Value.Site).Append('/').Append(p.Value.Id).Append(';');
        string s = sig.ToString();
        if (s == _sig) return;
        _sig = s;
        _views.Clear();
        // Falling back to plain Text removes links left over from an earlier Apply.
        if (_linked.Count == 0)
        {
            Block.Inlines?.Clear();
            Block.Text = _text;
            AutomationProperties.SetHelpText(Block, "");
            return;
        }
        var inl = new InlineCollection();
        int pos = 0;
        var names = new List<string>();
        foreach (KeyValuePair<ConversationCodeText.Span, CodeTarget> p in _linked)
        {
            if (p.Key.Start > pos) inl.Add(new Run(_text.Substring(pos, p.Key.Start - pos)));
            var link = new CodeLinkView(p.Key.Code, p.Value, _open, Block);
            _views.Add(link);
            inl.Add(new InlineUIContainer(link) { BaselineAlignment = BaselineAlignment.TextBottom });
            // Skips past the code text, so the next run starts right after it.
            pos = p.Key.Start + p.Key.Length;
            names.Add(p.Key.Code);
        }
        if (pos < _text.Length) inl.Add(new Run(_text.Substring(pos)));
        // Text is cleared before Inlines are assigned, so the block shows only the built runs and
        // links.
        Block.Text = null;
        Block.Inlines = inl;
        AutomationProperties.SetHelpText(Block, "Links to chats: " + string.Join(", ", names));
    }

    public CodeTarget? At(Avalonia.Point p)
    {
        foreach (CodeLinkView v in _views)
        {
            // The view origin is mapped into the block's coordinates, so p must be in the block's
            // coordinates too.
            Avalonia.Point? o = v.TranslatePoint(new Avalonia.Point(0, 0), Block);
            if (o.HasValue && new Avalonia.Rect(o.Value, v.Bounds.Size).Contains(p)) return v.Target;
        }
        return null;
    }

    public Avalonia.Point? CenterOf(string code)
    {
        foreach (CodeLinkView v in _views)
            if (v.Code == code)
            {
                // If the first matching view cannot be translated, the loop goes on to later views
                // with the same code.
                Avalonia.Point? c = v.TranslatePoint(new Avalonia.Point(v.Bounds.Width / 2, v.Bounds.Height / 2), Block);
                if (c.HasValue) return c.Value;
            }
        return null;
    }

    public CodeLinkView? LinkOf(string code)
    {
        foreach (CodeLinkView v in _views)
            if (v.Code == code) return v;
        return null;
    }

    private void CopySelection(SelectableTextBlock stb, RoutedEventArgs e)
    {
        if (_views.Count == 0) return;
        string sel = stb.SelectedText ?? "";
        // Selections without links copy normally; otherwise the default copy is suppressed and the
        // restored text is put on the clipboard.
        if (sel.IndexOf(Placeholder) < 0) return;
        e.Handled = true;
        string put = Restore(stb.Inlines, System.Math.Min(stb.SelectionStart, stb.SelectionEnd), sel);
        try
        {
            IClipboard? cb = TopLevel.GetTopLevel(stb)?.Clipboard;
            // The clipboard write is not awaited; LastCopied is set straight away.
            if (cb != null) _ = cb.SetTextAsync(put);
        }
        catch { }
        LastCopied = put;
    }

    public string? LastCopied { get; private set; }

    public static string Restore(InlineCollection? inl, int start, string sel)
    {
        sel = sel ?? "";
        if (inl == null || sel.IndexOf(Placeholder) < 0) return sel;
        var codes = new List<string>();
        int skip = 0, off = 0;
        foreach (Inline i in inl)
        {
            // off tracks the character offset of each inline: run length, newline length for a
            // break, and one for a link container.
            if (i is Run r) off += (r.Text ?? "").Length;
            else if (i is LineBreak) off += System.Environment.NewLine.Length;
            else if (i is InlineUIContainer c)
            {
                if (off < start) skip++;
                codes.Add((c.Child as CodeLinkView)?.Code ?? "");
                off++;
            }
        }
        var sb = new StringBuilder();
        int n = skip;
        foreach (char ch in sel)
            if (ch == Placeholder && n < codes.Count) { sb.Append(codes[n]); n++; }
            else sb.Append(ch);
        return sb.ToString();
    }

    /// <summary>
    /// Appends styled runs and links to an existing collection instead of replacing a block's
    /// inlines, and adds each created view to made when it is given.
    /// </summary>
    public static void AddLinked(InlineCollection inl, string text, Func<string, CodeTarget?>? lookup, Action<CodeTarget> open, TextBlock host, Func<Run, Run> style, List<CodeLinkView>? made)
    {
        text = text ?? "";
        int pos = 0;
        if (lookup != null)
            foreach (ConversationCodeText.Span sp in ConversationCodeText.Find(text))
            {
                CodeTarget? t = null;
                try { t = lookup(sp.Code); } catch { }
                if (t == null || t.Id.Length == 0) continue;
                if (sp.Start > pos) inl.Add(style(new Run(text.Substring(pos, sp.Start - pos))));
                var link = new CodeLinkView(sp.Code, t, open, host);
                if (made != null) made.Add(link);
                inl.Add(new InlineUIContainer(link) { BaselineAlignment = BaselineAlignment.TextBottom });
                pos = sp.Start + sp.Length;
            }
        // Empty text still adds one empty styled run.
        if (pos < text.Length || text.Length == 0)
            inl.Add(style(new Run(text.Substring(pos))));
    }
}

/*
 * Keeps a stack of overlay layers as panel children, each optionally paired with a dismiss
 * callback. Find locates the host from any visual in the window, Push adds a layer, Pop removes
 * one without running its callback, and DismissAll runs the callbacks and clears every layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace GalsaTra.App.Controls
{
    public sealed class OverlayHost : Panel
    {
        private readonly Dictionary<Control, Action> _dismiss = new();

        public OverlayHost()
        {
            IsHitTestVisible = true;
            ClipToBounds = true;
        }

        public static OverlayHost? Find(Visual? v)
        {
            if (v == null) return null;
            if (v is OverlayHost direct) return direct;
            // Searches the whole window tree from its top level, or the visual's own subtree when
            // it has no top level.
            return (TopLevel.GetTopLevel(v) ?? v).GetVisualDescendants()
                .OfType<OverlayHost>().FirstOrDefault();
        }

        public bool HasLayers => Children.Count > 0;

        internal void Push(Control layer)
        {
            Children.Add(layer);
        }

        internal void Push(Control layer, Action onDismiss)
        {
            Push(layer);
            if (onDismiss != null) _dismiss[layer] = onDismiss;
        }

        internal void Pop(Control layer)
        {
            Children.Remove(layer);
            _dismiss.Remove(layer);
        }

        internal int DismissAll()
        {
            // The snapshot is needed because children are removed inside the loop, and each
            // callback is dropped before it runs so a Pop made from inside it finds nothing left.
            var layers = Children.ToList();
            foreach (var c in layers)
            {
                if (_dismiss.TryGetValue(c, out var act))
                {
                    _dismiss.Remove(c);
                    try { act(); } catch { }
                }
                Children.Remove(c);
            }
            return layers.Count;
        }
    }
}

/*
 * Pure helpers behind the animated project list. Key comparisons tell whether a new order is only
 * a reshuffle, the ease functions turn elapsed time into row offsets and highlight strength, flag
 * checks decide whether to animate or wait, and ChildOrder rebuilds the visual children in the new
 * key order. Keys compare case-insensitively throughout.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Projects
{
    // Helpers for animating a reordered project list and highlighting the row that moved to the top.
    public static class ProjectReorder
    {
        /// <summary>
        /// All timings are in milliseconds: a move lasts 280 ms in 15 ms frames, and the highlight
        /// holds full strength for 500 ms and is gone by 2000 ms.
        /// </summary>
        public const int DurationMs = 280;
        public const int FrameMs = 15;
        public const int HighlightMs = 2000;
        public const int HighlightHoldMs = 500;
        public const int WaitPollMs = 250;

        public static bool SameSet(IList<string> a, IList<string> b)
        {
            if (a == null || b == null || a.Count != b.Count) return false;
            HashSet<string> set = new HashSet<string>(a, StringComparer.OrdinalIgnoreCase);
            // Duplicate keys in a make the set smaller than a, which fails. Every key of b must
            // remove a distinct entry, so ["x","y"] against ["Y","x"] is true.
            if (set.Count != a.Count) return false;
            foreach (string s in b)
            {
                if (!set.Remove(s)) return false;
            }
            return set.Count == 0;
        }

        public static bool SameOrder(IList<string> a, IList<string> b)
        {
            if (a == null || b == null || a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        // Cubic ease-out on [0, 1].
        public static double Ease(double t)
        {
            if (t <= 0d) return 0d;
            if (t >= 1d) return 1d;
            double inv = 1d - t;
            // Example: t = 0.5 gives 1 - 0.125 = 0.875, so most of the motion happens early.
            return 1d - inv * inv * inv;
        }

        public static double Offset(double from, double t)
        {
            // from is the starting displacement and the result shrinks toward 0. Example: from 100
            // at t 0.5 gives 100 × 0.125 = 12.5, which rounds away from zero to 13; from -100
            // gives -13.
            return Math.Round(from * (1d - Ease(t)), MidpointRounding.AwayFromZero);
        }

        public static bool MustWait(bool pointerOverList, bool menuOpen, bool buttonDownOnList)
        {
            return pointerOverList || menuOpen || buttonDownOnList;
        }

        public static bool Animate(bool uiEffects, bool clientAreaAnimation, bool minimized, bool listVisible)
        {
            return uiEffects && clientAreaAnimation && !minimized && listVisible;
        }

        public static bool AnimateNow(bool frozen, bool uiEffects, bool clientAreaAnimation, bool minimized, bool listVisible)
        {
            return !frozen && Animate(uiEffects, clientAreaAnimation, minimized, listVisible);
        }

        // Highlight strength: full during the hold, then eased out until HighlightMs.
        public static double Highlight(long ms)
        {
            // Example: at 1250 ms, (1250 - 500) / 1500 = 0.5, Ease gives 0.875, so the strength is
            // 0.125.
            if (ms < 0L || ms >= HighlightMs) return 0d;
            if (ms <= HighlightHoldMs) return 1d;
            return 1d - Ease((ms - HighlightHoldMs) / (double)(HighlightMs - HighlightHoldMs));
        }

        public static Color GlowColor(Color bg, double v)
        {
            // v above 1 is clamped, so the blend goes at most 60 % of the way to the alert color;
            // the result is always opaque, dropping bg's alpha. Example: v 0.5 gives k 0.3, so a
            // channel at 100 blending toward 200 becomes 130.
            if (v <= 0d) return bg;
            if (v > 1d) v = 1d;
            Color glow = Tokens.AlertPrimaryBg;
            double k = 0.6 * v;
            return Color.FromArgb(255,
                (byte)Math.Round(bg.R + (glow.R - bg.R) * k),
                (byte)Math.Round(bg.G + (glow.G - bg.G) * k),
                (byte)Math.Round(bg.B + (glow.B - bg.B) * k));
        }

        // The key that newly became first, or null.
        public static string Arrived(IList<string> before, IList<string> after)
        {
            if (after == null || after.Count == 0) return null;
            // A first key that only changed case does not count as arrived; a null or empty before
            // makes after[0] the arrival.
            if (before != null && before.Count > 0 && string.Equals(before[0], after[0], StringComparison.OrdinalIgnoreCase)) return null;
            return after[0];
        }

        // Keyed children follow order; unkeyed children before the first keyed one stay on top, the rest go last.
        public static List<T> ChildOrder<T>(IList<T> topToBottom, Func<T, string> keyOf, IList<string> order) where T : class
        {
            // Children are split three ways: unkeyed ones above the first keyed child go to head,
            // keyed ones are indexed by key, and later unkeyed ones go to tail. When a key
            // repeats, the later child is the one placed by order.
            List<T> head = new List<T>();
            List<T> tail = new List<T>();
            Dictionary<string, T> byKey = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            bool seenKeyed = false;
            foreach (T child in topToBottom)
            {
                string key = keyOf(child);
                if (key != null) { seenKeyed = true; byKey[key] = child; }
                else if (!seenKeyed) head.Add(child);
                else tail.Add(child);
            }
            List<T> result = new List<T>(head);
            foreach (string key in order)
            {
                T child;
                if (byKey.TryGetValue(key, out child))
                {
                    result.Add(child);
                    byKey.Remove(key);
                }
            }
            // Keyed children whose key is missing from order keep their original relative order
            // and come after the ordered ones but before tail. Example: [hdr, A, B, C, foot] with
            // order [C, A] gives [hdr, C, A, B, foot].
            foreach (T child in topToBottom)
            {
                string key = keyOf(child);
                if (key != null && byKey.ContainsKey(key)) result.Add(child);
            }
            result.AddRange(tail);
            return result;
        }
    }
}

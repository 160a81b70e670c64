/*
 * Pure functions and constants for the Account page. A caller passes the available width to
 * ColumnWidth and then passes the result to the predicates and sizes. Gutter gives 15, 30 or 40 at
 * the 640 and 960 breakpoints. ColumnWidth takes the smaller of the max and the width less two
 * gutters, but never less than 240. For example, 1000 available with max 800 gives min(800, 920) =
 * 800, while 200 available gives 170, raised to 240, which is wider than the space itself.
 */
using System;

namespace GalsaTra.App.Areas.Account
{
    /// <summary>
    /// Pure layout metrics for the Account page.
    /// </summary>
    public static class AccountLayout
    {
        // Page breakpoints
        public const double BpS = 640;
        /// <summary>
        /// The same 960 switches on the identity aside and the 40 px gutter.
        /// </summary>
        public const double BpM = 960;              // the identity/actions split begins at this width
        /// <summary>
        /// ReportColumnWidth uses this as the maximum once the report halves sit side by side.
        /// </summary>
        public const double Wide = 1200;            // fluid columns keep growing up to here

        public const double FormMax = 1200;

        // Two-column page
        public const double SingleColumnMax = 800;  // reports and one-column pages stop growing here
        /// <summary>
        /// ReportTwoColumns compares contentW against this. For example, contentW 1100 is two
        /// columns, and ColumnWidth(1100, 1200) gives 1100 - 80 = 1020. At 900 it is one column,
        /// capped at min(800, 840) = 800.
        /// </summary>
        public const double CompactBelow = 1000;    // the Last-report pair folds below this width

        // Section header (mockup: title, description)
        public const double HeaderToContent = 36;
        public const double TitleToSub = 8;

        // Wide identity shape: left aside (title + description + report action + Version), content column beside it
        public const double AsideGap = 48;
        /// <summary>
        /// In AsideW, colW 960 gives floor(912 * 0.3) = 273 and a ContentX of 321. colW 1100 gives
        /// 315, which is capped to 300.
        /// </summary>
        public const double AsideMax = 300;         // the aside column stops growing

        // Content well
        public const double SectionTop = 32;

        // Label, value columns
        public const double ValueColumn = 170;      // value inset

        // Placeholder rows
        public const double RowStep = 34;           // spacing between label, value rows

        // Free-flowing sentence; folds under the last word (mockup: the plan note, min-width 260px)
        public const double SentenceMin = 260;

        // Profile avatar side (mockup: 52px)
        public const double AvatarSize = 52;

        // Gap between the two sides of the Last report
        public const double ReportColumnGap = 40;

        /// <summary>
        /// Horizontal padding kept on each side of a column's content: 15 below 640, 30 below 960, 40 from there.
        /// </summary>
        public static double Gutter(double available) => available < BpS ? 15 : available < BpM ? 30 : 40;

        /// <summary>
        /// One page column's width: the narrower of the page's maximum and what the available width leaves once each side keeps
        /// its gutter, but never below 240.
        /// </summary>
        public static double ColumnWidth(double available, double max)
            => Math.Max(240, Math.Min(max, available - 2 * Gutter(Math.Max(0, available))));

        /// <summary>Below 640 the content column beside the identity cell stacks below it.</summary>
        public static bool Stacked(double colW) => colW < BpS;

        /// <summary>960 and up: the column has room for the left-hand identity aside.</summary>
        public static bool Aside(double colW) => colW >= BpM;

        /// <summary>Identity aside width inside the page column: 30% of the space beside the 48px gap, at most 300.</summary>
        public static double AsideW(double colW)
            => Aside(colW) ? Math.Min(AsideMax, Math.Floor((colW - AsideGap) * 3 / 10)) : 0;

        /// <summary>Left inset of the content column and of the section rule in the wide two-column layout.</summary>
        public static double ContentX(double colW) => Aside(colW) ? AsideW(colW) + AsideGap : 0;

        /// <summary>Value columns sit at 170px; stacked, the label rows pair one above the other.</summary>
        public static double ValueX(double colW) => Stacked(colW) ? 0 : ValueColumn;

        /// <summary>22px stacked, 27px side by side.</summary>
        public static double TitleSize(double colW) => Stacked(colW) ? 22 : 27;

        /// <summary>
        /// A one-liner gives way to the button before it gives the sentence more; both stack together below 640.
        /// </summary>
        public static bool SentenceStacks(double colW, double buttonW)
            => Stacked(colW) || colW - buttonW - 30 < SentenceMin;

        /// <summary>Last report title size: 27px from 640 up, 22px below.</summary>
        public static double ReportTitleSize(double colW) => colW >= BpS ? 27 : 22;

        /// <summary>
        /// The left side of the Last report: 3/5 of the width beside the 40px gap, leaving the details at least 320px, and never below 200.
        /// </summary>
        public static double ReportLeftWidth(double colW)
        {
            // Three fifths of the width beside the gap, rounded down. For example, colW 1000 gives
            // floor(960 * 3 / 5) = 576.
            double left = Math.Floor((colW - ReportColumnGap) * 3 / 5);
            // The cap keeps 320 for the details, and the 200 floor is applied last and wins. colW
            // 1000 keeps 576, colW 600 gives min(336, 240) = 240, and colW 400 gives 40, raised to
            // 200.
            return Math.Max(200, Math.Min(left, colW - ReportColumnGap - 320));
        }

        /// <summary>A step or a status block and the details sit one above the other below 640, side by side from there.</summary>
        public static bool ReportDetailsStacked(double colW) => colW < BpS;

        /// <summary>The two halves of a side by side status block or pair sit side by side from 1000 up.</summary>
        public static bool ReportTwoColumns(double contentW) => contentW >= CompactBelow;

        /// <summary>
        /// The Last report's column width: up to 1200 when its halves sit side by side, up to 800 otherwise.
        /// </summary>
        public static double ReportColumnWidth(double contentW)
            => ColumnWidth(contentW, ReportTwoColumns(contentW) ? Wide : SingleColumnMax);
    }
}

/*
 * A right-aligned drawer whose sheet stacks a fixed header, holding the title and close button,
 * over a vertical ScrollViewer whose content comes from a caller-supplied builder that is given
 * the current content width. Place must run when the page width changes: it sets Full and Width,
 * which Pad, Edge, TitleRoom and ContentWidth all read. Open stores the builder and key and calls
 * Fill, and Rebuild refills at the new width. Every close goes through LightDismiss, which gets
 * callbacks for open state, key, outside close and Escape, plus the teardown and Closed
 * notification.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Timeline
{
    /// <summary>满屏页抽屉——面板 + 整页一个可滚滚动条（6.116）。
    /// 点外收起（面板外整屏点击层，遮罩是被阻断的区域）/ Esc。</summary>
    internal sealed class ActivityDrawer : Panel
    {
        /// <summary>面板最宽；更宽的窗口由正文自己流式换行。</summary>
        public const double PanelMax = 420;

        public const double HeaderH = 64;
        public const double ShadowW = 12;      // 面板自己的阴影区
        public const double ScrollBarW = 17;

        /// <summary>抽屉宽度：满版时 = 页宽；否则面板 = 页宽 − 边栏 − 阴影，封顶 PanelMax，再加阴影，不超页宽（6.117）。</summary>
        public static double WidthFor(double pageWidth)
        {
            // Negative widths are clamped to 0, so the arithmetic below never starts from a
            // negative page.
            double page = System.Math.Max(0, pageWidth);
            if (IsFull(page)) { return page; }
            // The panel is capped at PanelMax, e.g. if page − gutter − 12 is 500 the panel is 420.
            double panel = System.Math.Min(PanelMax, page - ActUi.Gutter(page) - ShadowW);
            // The shadow is added back and the result capped at the page, so a 0 page gives min(0,
            // 12) = 0.
            return System.Math.Min(page, System.Math.Max(0, panel) + ShadowW);
        }

        private readonly Border _sheet;
        private readonly TextBlock _title;
        private readonly ActIconButton _close;
        private readonly ScrollViewer _body;
        /// <summary>
        /// Set by Open and cleared by Close; Fill and Rebuild call it.
        /// </summary>
        private Func<double, Control> _build;   // 按当前正文宽度生成正文
        private bool _open;
        /// <summary>
        /// Empty while closed; Open compares it with the incoming key to detect a refresh.
        /// </summary>
        private string _key = "";
        private readonly LightDismiss _dismiss;
        private readonly DockPanel _head;

        /// <summary>开关抽屉的唯一入口——遮罩、行、按钮都只走它。</summary>
        public LightDismiss Dismiss => _dismiss;

        /// <summary>这次点击是不是该开抽屉？（6.124 修 120）图标按钮自己点 = 只点图标；
        /// 行空白/文字仍然开抽屉。</summary>
        public static bool OpensFromRow(Control pressed)
        {
            // With true the search includes pressed itself; a null press gives a null row and
            // false.
            var row = pressed?.FindAncestorOfType<ActivityRowView>(true);
            // A press on the copy icon, or on anything inside it, does not open the drawer.
            return row != null && pressed != row.CopyIcon
                && !row.CopyIcon.IsVisualAncestorOf(pressed);
        }

        public DrawerCloseReason LastCloseReason => _dismiss.LastCloseReason;
        public bool IsOpen => _open;
        public string Key => _key;          // 该抽屉的身份（行 / 报告 / 预览），测试看
        public string Title => _title.Text ?? "";
        public ScrollViewer Body => _body;
        /// <summary>
        /// Unwraps the padding Border that Fill creates; null after Close, which clears the body.
        /// </summary>
        public Control Content => _body.Content is Border b ? b.Child : null;
        public ActIconButton CloseButton => _close;

        public bool Full { get; private set; }
        public int Builds { get; private set; }

        /// <summary>过窄（< 640）→ 满版（6.125 修 122）。</summary>
        public static bool IsFull(double pageWidth) => pageWidth < 640;
        /// <summary>
        /// Read by the header margin, the body padding and ContentWidth.
        /// </summary>
        private double Pad => Full ? 20 : 24;
        private double Edge => Full ? 0 : ShadowW;

        /// <summary>标题可用宽 = 抽屉宽 − 关闭钮 − 阴影 − 左右 padding − 缝（6.119 修 103）。</summary>
        public double TitleRoom => System.Math.Max(40,
            (double.IsNaN(Width) ? 432 : Width) - 20 - 32
            - ShadowW - (Edge + Pad) - 6);

        /// <summary>正文可用宽 = 面板宽 − 阴影 − 边 − 滚动条 − 两侧 padding（6.117 修 69）。</summary>
        public double ContentWidth => System.Math.Max(120,
            (double.IsNaN(Width) ? 432 : Width) - Edge - (Edge > 0 ? 1 : 0) - ScrollBarW - 2 * Pad);

        /// <summary>随窗口重排抽屉几何（6.117）。过窄时满版，舍阴影、标题带 padding。</summary>
        public void Place(double pageWidth)
        {
            // Full must be set first, because Edge and Pad used below read it.
            Full = IsFull(pageWidth);
            Width = WidthFor(pageWidth);
            _sheet.Margin = new Thickness(Edge, 0, 0, 0);
            _sheet.BorderThickness = new Thickness(Full ? 0 : 1, 0, 0, 0);
            // A full-page drawer drops the shadow and the left border.
            _sheet.BoxShadow = Full ? default : BoxShadows.Parse("-4 0 35 0 #1F000000");
            _head.Margin = new Thickness(Pad, 0, 20, 0);
        }

        public ActivityDrawer()
        {
            // Stays hidden until Open.
            IsVisible = false;
            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Stretch;
            // Focusable so the drawer itself can receive the KeyDown handled below.
            Focusable = true;
            Background = Brushes.Transparent;

            _title = new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold, FontFamily = ActUi.UiFont,
                Foreground = ActUi.B(Tokens.Heading), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
            AutomationProperties.SetName(_title, "Activity entry title");
            _close = new ActIconButton("remove", "Close", 32, 32, 16)
            { VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(_close, "Close");
            // The Button reason raises Closed.
            _close.Click += () => Close(DrawerCloseReason.Button);

            var head = new DockPanel { Height = HeaderH };   // 标题/关闭钮的 padding 由 Place 按宽度给（6.125 修 122）
            // The close button is added first and docked right, so the title takes the remaining
            // width and trims with an ellipsis.
            DockPanel.SetDock(_close, Dock.Right);
            head.Children.Add(_close);
            head.Children.Add(_title);
            _head = head;
            var headerBorder = new Border
            {
                Child = head, BorderBrush = ActUi.B(Tokens.Border),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };

            // 滚动 = 整页右侧一个细滚动条（master-023）
            _body = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            // 头上 + 正文下：头那层不参与滚动
            var page = new DockPanel();
            // The header is docked outside the ScrollViewer, so only the body scrolls.
            DockPanel.SetDock(headerBorder, Dock.Top);
            page.Children.Add(headerBorder);
            page.Children.Add(_body);

            _sheet = new Border
            {
                Background = ActUi.B(Tokens.Bg), BorderBrush = ActUi.B(Tokens.Border),
                Child = page
            };
            Children.Add(_sheet);

            // Marked handled only when HandleEscape actually closed something; otherwise Escape
            // keeps routing.
            KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape && HandleEscape()) { e.Handled = true; } };
            AutomationProperties.SetName(this, "Activity entry");

            // The lambdas read live fields, so LightDismiss always sees the current open state and
            // key.
            _dismiss = new LightDismiss(this, () => _open, () => _key,
                () => Close(DrawerCloseReason.Outside), HandleEscape)
                // 轻关闭点到非空的可复制码时，它算复制目标（6.124 修 114）。
                { CopyTarget = c => c is ActCodeChip chip && chip.Code.Length > 0 };
        }

        public void Open(string title, Func<double, Control> build, string key)
        {
            // 同一条目（身份相同）再开一次 = 刷新：保留滚动位（6.115 / 6.116）。
            bool refresh = _open && _key == (key ?? "");
            // Receives the previous open state before _open is overwritten.
            _dismiss.Opening(_open, refresh);
            _open = true;
            _build = build;              // ← 先落，Fill 要按这个生成正文
            _key = key ?? "";
            SetTitle(title);
            IsVisible = true;
            Fill(refresh);
        }

        /// <summary>标题可能随事件更新（6.111）。</summary>
        public void SetTitle(string shown) => _title.Text = (shown ?? "").Replace("\r", " ").Replace("\n", " ");

        /// <summary>宽度变了（转/关分栏，6.119 修 86）：现场按新宽度重建正文、保持滚动位。</summary>
        public void Rebuild()
        {
            // Does nothing when closed or when no builder is stored.
            if (_open && _build != null) { Fill(true); }
        }

        /// <summary>
        /// true maps to Button and false to Outside, and Outside suppresses Closed.
        /// </summary>
        public void Close(bool byUser) => Close(byUser ? DrawerCloseReason.Button : DrawerCloseReason.Outside);

        /// <summary>关闭（6.120 修 99）：都卸抽屉；点外关闭不发 Closed。</summary>
        public void Close(DrawerCloseReason reason)
        {
            // Captured before the teardown callback can clear _open.
            bool wasOpen = _open;
            // The teardown resets all state and empties the body; the second callback raises
            // Closed except for Outside closes.
            _dismiss.Close(reason, wasOpen,
                () => { _open = false; _build = null; _key = ""; _body.Content = null; IsVisible = false; },
                () => { if (reason != DrawerCloseReason.Outside) { Closed?.Invoke(); } });
        }

        public event Action Closed;

        /// <summary>Escape（Window 全局快捷键 + 自身）。收起时返回 false。</summary>
        public bool HandleEscape()
        {
            // Returning false lets the window's global Escape handling carry on.
            if (!_open) { return false; }
            Close(DrawerCloseReason.Escape);
            return true;
        }

        private void Fill(bool keep)
        {
            // Captured before the content is replaced, since new content changes the extent.
            var offset = _body.Offset;     // 正在看的位置
            // Counts every fill, refreshes included.
            Builds++;
            // A null builder gives a padded Border with no child.
            var inner = _build?.Invoke(ContentWidth);   // 正文按面板宽生成（6.117 修 69）
            _body.Content = new Border { Padding = new Thickness(Pad, Pad, Pad, 30), Child = inner };
            if (keep)
            {
                // 重建后回到原滚动位（6.118 修 73）。
                Dispatcher.UIThread.Post(() => { try { _body.Offset = offset; } catch { } },
                    DispatcherPriority.Background);
            }
            else
            {
                _body.Offset = new Vector(0, 0);   // 新条目从顶
            }
        }
    }
}

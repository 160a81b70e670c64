/*
 * Shows a modal panel that lists folders on a remote server one level at a time and reports the
 * chosen path through Done. The constructor builds the layout and then starts LoadRoot. LoadRoot
 * lists the root, wraps each name in a Node that holds a loading marker child, preselects the
 * initial path if it is already in that first level, and draws the rows. Toggle replaces a
 * folder's marker with a fresh listing the first time that folder is opened. Every change to the
 * tree or the selection rebuilds all rows from _root through Redraw and the recursive Add.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Projects
{
    /// <summary>
    /// Full modal browser for an existing remote path, backed by ListRemoteFoldersAsync.
    /// Lazy: the server gives flat names only, so each folder is listed when expanded.
    /// </summary>
    public sealed class FolderBrowserView : Border
    {
        /// <summary>
        /// Raised with the trimmed path when the path box is not blank, and with null from Cancel
        /// or Escape; it can fire on every press, and with no subscriber nothing happens.
        /// </summary>
        public event System.Action<string> Done;   // null = cancelled

        private readonly IProjectsService _svc;
        private readonly HostingDraft _creds;
        private readonly string _initial;
        private readonly StackPanel _rows = new StackPanel();
        private readonly TextBlock _status;
        private readonly TextBox _path;
        /// <summary>
        /// Stays null until the root listing succeeds, so until then Expand, Select and Redraw do
        /// nothing.
        /// </summary>
        private Node _root;
        /// <summary>
        /// The node drawn highlighted; it is set by a row click, by Select or by the initial match,
        /// and is not cleared when the path box is edited by hand.
        /// </summary>
        private Node _selected;

        /// <summary>
        /// Read-only views of the result line, the path box and the number of rows drawn now (one
        /// per visible node, placeholder rows included).
        /// </summary>
        public string StatusText { get { return _status.Text; } }
        public string PathText { get { return _path.Text; } }
        public int VisibleRowCount { get { return _rows.Children.Count; } }

        public FolderBrowserView(IProjectsService svc, HostingDraft creds, string initialPath)
        {
            _svc = svc; _creds = creds;
            // A null or empty argument becomes "/", and LoadRoot skips preselection for "/".
            _initial = string.IsNullOrEmpty(initialPath) ? "/" : initialPath;
            IBrush border = new SolidColorBrush(Tokens.Border);

            TextBlock title = new TextBlock { Text = "Browse remote FTP folder" };
            title.Classes.Add("h3");
            title.Margin = new Thickness(30, 15);
            Border header = new Border
            {
                BorderBrush = border,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = title
            };

            // This top line only shows the host and user from the credentials; load results go to
            // _status lower down.
            TextBlock status = new TextBlock
            {
                Text = creds.Host + " (" + creds.User + ")",
                FontSize = 13,
                Foreground = new SolidColorBrush(Tokens.Muted)
            };
            status.Height = 20;
            status.Margin = new Thickness(0, 0, 0, 10);

            FileListBox tree = new FileListBox { Height = 280 };
            tree.Child = new ScrollViewer { Content = _rows, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

            TextBlock sel = new TextBlock
            {
                Text = "Selected path:",
                FontSize = 14,
                Foreground = new SolidColorBrush(Tokens.Heading)
            };
            sel.Margin = new Thickness(0, 15, 0, 5);

            _path = new TextBox { Text = _initial };
            _path.Classes.Add("sn");

            _status = new TextBlock
            {
                Text = "Connecting...",
                FontSize = 13,
                Foreground = new SolidColorBrush(Tokens.Muted)
            };
            _status.Height = 20;
            _status.Margin = new Thickness(0, 6, 0, 0);
            _status.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;

            StackPanel body = new StackPanel();
            body.Margin = new Thickness(30);
            body.Children.Add(status);
            body.Children.Add(tree);
            body.Children.Add(sel);
            body.Children.Add(_path);
            body.Children.Add(_status);

            Button ok = new Button { Content = "Use this path", Width = 150 };
            ok.Classes.Add("primary");
            Button cancel = new Button { Content = "Cancel", Width = 110 };
            cancel.Classes.Add("default");

            ok.Click += async (s, e) =>
            {
                // Null text counts as empty, so blank or whitespace-only input shows the warning
                // and Done is not raised.
                string p = (_path.Text ?? "").Trim();
                if (p.Length == 0) { await StyledDialog.Warn(this, "No path", "Please select a folder from the tree or type one above."); return; }
                if (Done != null) Done(p);
            };
            cancel.Click += delegate { if (Done != null) Done(null); };

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            buttons.HorizontalAlignment = HorizontalAlignment.Right;
            buttons.Margin = new Thickness(30, 15);
            buttons.Children.Add(cancel);
            buttons.Children.Add(ok);

            Border footer = new Border
            {
                BorderBrush = border,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = buttons
            };

            DockPanel win = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(footer, Dock.Bottom);
            win.Children.Add(header);
            win.Children.Add(footer);
            win.Children.Add(new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });

            Background = new SolidColorBrush(Tokens.Bg);
            BorderBrush = border;
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(0);
            Width = 600;
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;
            Margin = new Thickness(16);
            Child = win;

            KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.Key == Key.Escape) { e.Handled = true; if (Done != null) Done(null); }
            };

            // LoadRoot is async void and returns at its first await, so the view appears showing
            // "Connecting..." while the root listing is still in flight.
            LoadRoot();
        }

        // ---------------- Loading ----------------

        private async void LoadRoot()
        {
            RemoteFolderListing r;
            // Any exception is turned into a listing that carries the message, so nothing escapes
            // the async void method.
            try { r = await _svc.ListRemoteFoldersAsync(_creds, "/"); }
            catch (System.Exception ex) { r = new RemoteFolderListing { Error = ex.Message }; }

            if (!r.Ok)
            {
                _status.Foreground = new SolidColorBrush(Tokens.Danger);
                _status.Text = "Connection failed. Check credentials.";
                // On failure _root stays null, so the tree stays empty and Expand and Select have
                // nothing to find.
                return;
            }
            _root = new Node { Name = "/", Path = "/", Expanded = true, Level = 0 };
            foreach (string f in r.Folders)
                _root.Children.Add(Folder(_root, "/" + f + "/", f));
            _status.Foreground = new SolidColorBrush(Tokens.Muted);
            _status.Text = r.Folders.Count + " folder(s) at root.";

            // Only the root's children exist at this point, so a deeper initial path such as
            // "/www/site" is not found and the path box keeps the text it was given.
            string want = Normalize(_initial);
            if (want != "/")
            {
                Node hit = Find(_root, want);
                if (hit != null) { _selected = hit; _path.Text = hit.Path; }
            }
            Redraw();
        }

        private static Node Folder(Node parent, string path, string name)
        {
            Node n = new Node { Name = name, Path = path, Parent = parent, Level = parent.Level + 1 };
            // Its null Path makes Add draw it as a placeholder with no handlers, and Toggle checks
            // for this exact name to tell that the folder has not been listed yet.
            n.Children.Add(new Node { Name = "(loading...)", Parent = n, Level = n.Level + 1 });  // lazy marker
            return n;
        }

        private static string Normalize(string p)
        {
            // For example, " www" becomes "/www/", "/" stays "/", and null becomes "/".
            if (string.IsNullOrEmpty(p)) return "/";
            p = p.Trim();
            if (!p.StartsWith("/")) p = "/" + p;
            if (!p.EndsWith("/")) p = p + "/";
            return p;
        }

        private static Node Find(Node n, string want)
        {
            // Searches depth-first and case-insensitively over loaded nodes only, skipping
            // placeholders with a null Path, and returns the first match in tree order.
            if (n.Path != null && string.Equals(Normalize(n.Path), want, System.StringComparison.OrdinalIgnoreCase)) return n;
            foreach (Node c in n.Children) { Node r = Find(c, want); if (r != null) return r; }
            return null;
        }

        private async void Toggle(Node n)
        {
            // Collapsing keeps the children, so reopening only redraws and sends no new request.
            if (n.Expanded) { n.Expanded = false; Redraw(); return; }
            n.Expanded = true;

            // Only a folder whose sole child is the loading marker triggers a listing; "(empty)"
            // and error rows do not match, so those folders are not listed again when reopened.
            bool markerOnly = n.Children.Count == 1 && n.Children[0].Path == null && n.Children[0].Name == "(loading...)";
            // The redraw happens before the request so the open folder shows its "(loading...)"
            // row while the listing is pending.
            Redraw();
            if (!markerOnly) return;

            RemoteFolderListing r;
            try { r = await _svc.ListRemoteFoldersAsync(_creds, n.Path); }
            catch (System.Exception ex) { r = new RemoteFolderListing { Error = ex.Message }; }

            // The marker and any other children are replaced wholesale by the listing result.
            n.Children.Clear();
            if (!r.Ok) n.Children.Add(new Node { Name = "(error reading folder)", Parent = n, Level = n.Level + 1 });
            else if (r.Folders.Count == 0) n.Children.Add(new Node { Name = "(empty)", Parent = n, Level = n.Level + 1 });
            else foreach (string f in r.Folders)
                n.Children.Add(Folder(n, n.Path.TrimEnd('/') + "/" + f + "/", f));
            Redraw();
        }

        /// <summary>Expand the folder at the given path, loading it on first open.</summary>
        public void Expand(string path)
        {
            Node hit = _root != null ? Find(_root, Normalize(path)) : null;
            // This only opens a folder and leaves an expanded one as it is; Toggle is not awaited,
            // so the listing completes after this returns.
            if (hit != null && !hit.Expanded) Toggle(hit);
        }

        /// <summary>Select a node by path, as a row click would.</summary>
        public void Select(string path)
        {
            Node hit = _root != null ? Find(_root, Normalize(path)) : null;
            // Has the same effect as a row click: it highlights the node and puts its path in the
            // box.
            if (hit != null) { _selected = hit; _path.Text = hit.Path; Redraw(); }
        }

        // ---------------- Rows ----------------

        private void Redraw()
        {
            // Every call rebuilds every row, so the row count always equals the number of visible
            // nodes.
            _rows.Children.Clear();
            if (_root != null) Add(_root);
        }

        private void Add(Node n)
        {
            bool placeholder = n.Path == null;
            // The root shows an arrow whenever it has children; other folders show one when they
            // have any child, including the marker, so unlisted folders always look expandable;
            // placeholders never do.
            bool hasKids = !placeholder && n.Children.Count > 0 && n != _root || n == _root && n.Children.Count > 0;

            FileListRow row = new FileListRow
            {
                Text = n.Name,
                IsFolder = !placeholder,
                Placeholder = placeholder,
                CanExpand = hasKids,
                Expanded = n.Expanded,
                Selected = n == _selected,
                Level = n.Level
            };
            if (!placeholder)
            {
                row.Toggle += delegate (FileListRow r) { Toggle(n); };
                row.Click += delegate (FileListRow r) { _selected = n; _path.Text = n.Path; Redraw(); };
                row.DoubleTapped += delegate (object s, Avalonia.Input.TappedEventArgs e) { Toggle(n); };
            }
            _rows.Children.Add(row);
            // Recursion goes only into expanded nodes, so a collapsed subtree keeps its nodes but
            // draws no rows.
            if (n.Expanded) foreach (Node c in n.Children) Add(c);
        }

        // ---------------- Tree node ----------------

        private sealed class Node
        {
            /// <summary>
            /// A null Path marks a placeholder row; Level is the indent depth, with 0 for the root.
            /// </summary>
            public string Name;
            public string Path;
            public bool Expanded;
            public Node Parent;
            public int Level;
            public List<Node> Children = new List<Node>();
        }
    }
}

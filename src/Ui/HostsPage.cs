/*
 * Presents Workspace's hosts document two ways, as a searchable, multi-select table of RowVm rows
 * or as an AvalonEdit text editor, one visible at a time. Table actions change the document only
 * through W.Edit, W.AddLines, W.Undo and W.Redo. The text view pushes its contents through
 * W.SetText, 350 ms after the last keystroke, on losing focus, on switching views and before
 * saving; _loadingEditor keeps the page's own writes to the editor from being pushed back. Edits
 * that move lines set _select to the line indexes to highlight. The next RebuildRows consumes it;
 * otherwise the current selection is restored by line index. Dragging rows collects the pressed
 * row, a movement threshold and a drop position, and ends in MoveLines.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alias.Core;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;

namespace Alias.Ui;

/// <summary>
/// The hosts file as a table, with a toggle for the raw text. Both views edit the one shared
/// <see cref="Workspace"/>. Rows can be reordered by dragging and have the checkbox in their own
/// first column.
/// </summary>
public sealed class HostsPage : PageBase
{
    /// <summary>
    /// Titles and widths for the header grid, in column order: two fixed columns, two star columns
    /// that share the remaining width at 2 : 1.3, another fixed one, and an untitled narrow one.
    /// </summary>
    private static readonly (string Head, GridLength Width)[] Columns =
    [
        ("On", new GridLength(52)),
        ("IP address", new GridLength(220)),
        ("Host name(s)", new GridLength(2, GridUnitType.Star)),
        ("Comment", new GridLength(1.3, GridUnitType.Star)),
        ("Group (profile)", new GridLength(170)),
        ("", new GridLength(26)),
    ];

    /// <summary>
    /// Extended selection allows Shift and Ctrl multi-select, which every toolbar action works on.
    /// AllowDrop lets dragged rows land back on the same list.
    /// </summary>
    private readonly ListBox _list = new()
    {
        Style = (Style)Application.Current.FindResource("Rows"),
        ItemTemplate = (DataTemplate)Application.Current.FindResource("HostRow"),
        SelectionMode = SelectionMode.Extended,
        AllowDrop = true,
    };
    private readonly TextEditor _editor = new()
    {
        FontFamily = Kit.Mono,
        FontSize = 13.5,
        ShowLineNumbers = true,
        Background = Brushes.Transparent, Foreground = Kit.Fg,
        LineNumbersForeground = Kit.Faint,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Padding = new Thickness(4, 6, 0, 6),
    };
    private readonly TextBox _search = Inputs.Box(210, "Search addresses, names, comments and profiles");
    private readonly TextBox _quickName = Inputs.Box(200, "A host name, or several separated by spaces. Whole hosts-file lines work too.");
    private readonly TextBox _quickIp = Inputs.Box(112, "The address the name should point to");
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly TextBlock _count = Kit.T("", 12.5, Kit.Dim);
    private readonly TextBlock _bannerText = Kit.T("", 12.5, wrap: true);
    private readonly TextBlock _bannerDetail = Kit.T("", 12, Kit.Dim, wrap: true);
    private readonly Button _groupButton = Kit.Ghost("Not in a profile  ▾");
    private readonly Border _banner, _tableCard, _editorCard;
    private readonly Border _dropLine = new()
    {
        Height = 2,
        Background = Kit.Accent,
        VerticalAlignment = VerticalAlignment.Top,
        IsHitTestVisible = false,
        Visibility = Visibility.Collapsed,
    };
    private readonly StackPanel _bannerButtons = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _rowTools;
    private readonly StackPanel _searchRow;
    private readonly WrapPanel _views;
    private readonly PendingPanel _pending;

    /// <summary>
    /// Restarted on every keystroke in the editor, so it only ticks once typing pauses for 350 ms.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _typing = new()
    {
        Interval = TimeSpan.FromMilliseconds(350),
    };

    /// <summary>
    /// _textView says which view is showing. _loadingEditor is true only while LoadEditor writes
    /// the editor, so that write neither restarts the timer nor gets pushed back.
    /// </summary>
    private bool _textView, _loadingEditor;
    /// <summary>
    /// Set while a save or a name lookup runs; each of those returns at once if it is already set,
    /// so a test in progress also holds off Save.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The profile quick add puts new lines into; an empty string means outside every profile.
    /// ShowGroup resets it when the profile no longer exists.
    /// </summary>
    private string _group = "";
    /// <summary>Rows to select once the next redraw finishes.</summary>
    private HashSet<int>? _select;
    /// <summary>
    /// Press position in list coordinates, compared against later moves to tell a drag from a
    /// click.
    /// </summary>
    private Point _down;
    /// <summary>
    /// The row under the last left press. It stays null when the press hit a checkbox or missed
    /// every row, and it is cleared on release or once a drag starts.
    /// </summary>
    private RowVm? _downRow;
    /// <summary>
    /// True when a plain click on an already-selected row should collapse the selection to that row
    /// on release.
    /// </summary>
    private bool _defer;

    public override string Title => "Hosts";
    public override bool Fill => true;
    private static Workspace W => App.Work;

    public HostsPage()
    {
        // The pending panel gets this page, and Save hands the actual write to it.
        _pending = new PendingPanel(this);

        var bannerRow = new DockPanel();
        _bannerButtons.VerticalAlignment = VerticalAlignment.Center;
        _bannerButtons.Margin = new Thickness(16, 0, 0, 0);
        DockPanel.SetDock(_bannerButtons, Dock.Right);
        bannerRow.Children.Add(_bannerButtons);
        bannerRow.Children.Add(Kit.Stack(4, new UIElement[] { _bannerText, _bannerDetail }));
        _banner = Kit.Card(bannerRow, padding: 12);
        _banner.BorderBrush = Kit.Watch;
        _banner.Margin = new Thickness(0, 0, 0, 10);
        _bannerDetail.FontFamily = Kit.Mono;

        // Pill 0 is the table and pill 1 the text view.
        _views = Kit.Pills(new[] { ("Table", 0), ("Text", 1) }, 0, v => SetView(v == 1));
        // Every keystroke in the search box rebuilds the rows, so filtering is live.
        _search.TextChanged += (_, _) => RebuildRows();
        _searchRow = Kit.Row(8, new UIElement[] { _count, Kit.Glyph("\uE721", 14), _search });
        var viewRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(_searchRow, Dock.Right);
        viewRow.Children.Add(_searchRow);
        viewRow.Children.Add(_views);

        // The address that bare names go under until the user picks another one.
        _quickIp.Text = "127.0.0.1";
        _quickIp.FontFamily = Kit.Mono;
        var add = new Button { Content = "Add" };
        add.Click += (_, _) => QuickAdd();
        _quickName.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) QuickAdd(); };
        _quickIp.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) QuickAdd(); };
        // Pasting several lines into the name box adds them all at once.
        DataObject.AddPastingHandler(_quickName, (_, e) =>
        {
            // Only text with a line break inside it after trimming is taken over. "a.test\n" trims
            // to one line and pastes into the box normally.
            if (e.DataObject.GetData(DataFormats.UnicodeText) is not string text || !text.Trim().Contains('\n')) return;
            // Cancels the normal paste so the text is not also dropped into the box.
            e.CancelCommand();
            AddLines(text);
        });

        var quickRow = new DockPanel();
        // Docks an element on one side, with its gap on the inner edge. DockPanel lays children
        // out in insertion order, so each later right-docked element sits to the left of the
        // earlier ones.
        void Place(FrameworkElement e, Dock side, double gap = 8)
        {
            e.VerticalAlignment = VerticalAlignment.Center;
            e.Margin = side == Dock.Left ? new Thickness(0, 0, gap, 0) : new Thickness(gap, 0, 0, 0);
            DockPanel.SetDock(e, side);
            quickRow.Children.Add(e);
        }

        var paste = Kit.Ghost("Paste lines");
        paste.ToolTip = "Adds every line on the clipboard: whole hosts-file lines, or bare host names for the address chosen here";
        paste.Click += (_, _) => PasteLines();
        _groupButton.Click += (_, _) => GroupMenu(_groupButton, g => { _group = g; ShowGroup(); }, offerNew: false);

        Button Tool(string text, string tip, Action act)
        {
            var b = Kit.Ghost(text);
            b.ToolTip = tip;
            b.Margin = new Thickness(0, 0, 6, 0);
            b.Click += (_, _) => act();
            return b;
        }

        Place(Kit.T("Quick add", 12.5, Kit.Dim, bold: true), Dock.Left, gap: 12);
        Place(paste, Dock.Right);
        Place(add, Dock.Right, gap: 10);
        Place(_groupButton, Dock.Right);
        Place(Kit.T("in", 12.5, Kit.Dim), Dock.Right, gap: 10);
        foreach (string ip in new[] { "0.0.0.0", "::1", "127.0.0.1" })
        {
            var b = Kit.Ghost(ip);
            b.ToolTip = ip == "0.0.0.0" ? "Nowhere: the usual address for blocking a name" : "This PC";
            b.Click += (_, _) => _quickIp.Text = ip;
            Place(b, Dock.Right, gap: 6);
        }
        Place(_quickIp, Dock.Right);
        Place(Kit.T("points to", 12.5, Kit.Dim), Dock.Right);
        // NaN width, together with being the last child added, makes the name box take whatever
        // width the docked elements leave.
        _quickName.Width = double.NaN;
        _quickName.MinWidth = 110;
        quickRow.Children.Add(_quickName);
        var quickCard = Kit.Card(quickRow, padding: 10);
        quickCard.Margin = new Thickness(0, 0, 0, 10);

        // Declared first because the click lambda needs the button itself as the menu's anchor.
        Button move = null!;
        move = Tool("Move to  ▾", "Moves the selected rows into a profile, or out of every profile", () =>
            GroupMenu(move, Regroup, offerNew: true));

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        toolbar.Children.Add(Tool("Add entry…", "Add an entry with its address, names and comment", AddEntry));
        toolbar.Children.Add(Tool("Edit", "Edit the selected row (Enter, or double-click)", EditSelected));
        toolbar.Children.Add(Tool("Duplicate", "Copy the selected rows (Ctrl+D)", Duplicate));
        toolbar.Children.Add(Tool("Delete", "Remove the selected rows from the file (Delete)", Delete));
        toolbar.Children.Add(Tool("On", "Switch the selected rows on", () => SwitchSelected(true)));
        toolbar.Children.Add(Tool("Off", "Comment the selected rows out, without deleting them (Space toggles)", () => SwitchSelected(false)));
        toolbar.Children.Add(move);
        toolbar.Children.Add(Tool("Test", "What the selected name resolves to on this PC right now, and whether that comes from the hosts file", TestSelected));
        toolbar.Children.Add(Tool("Undo", "Undo the last edit (Ctrl+Z)", Undo));
        toolbar.Children.Add(Tool("Redo", "Redo (Ctrl+Y)", Redo));
        _rowTools = toolbar;

        var header = new Grid { Margin = new Thickness(8, 0, 20, 8) };
        for (int i = 0; i < Columns.Length; i++)
        {
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = Columns[i].Width });
            var head = Kit.T(Columns[i].Head, 11.5, Kit.Dim, bold: true);
            Grid.SetColumn(head, i);
            header.Children.Add(head);
        }
        var divider = new Border { Height = 1, Background = Kit.Line };
        // The insertion line is drawn over the list's rows.
        var drop = new Grid();
        drop.Children.Add(_list);
        drop.Children.Add(_dropLine);
        var table = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(divider, Dock.Top);
        table.Children.Add(header);
        table.Children.Add(divider);
        table.Children.Add(drop);
        _tableCard = Kit.Card(table, padding: 12);

        // Tabs stay tab characters, and addresses in comments are not turned into clickable links.
        _editor.Options.ConvertTabsToSpaces = false;
        _editor.Options.EnableHyperlinks = false;
        _editor.Options.EnableEmailHyperlinks = false;
        _editor.TextArea.TextView.LineTransformers.Add(new HostsColorizer());
        _editor.TextArea.SelectionBrush = Kit.Alpha(Kit.Accent, 80);
        // A null selection foreground keeps the colorizer's colours visible under the translucent
        // selection.
        _editor.TextArea.SelectionForeground = null;
        _editor.TextArea.SelectionBorder = null;
        // Each change restarts the timer, so the push happens once typing pauses. Changes made by
        // LoadEditor are skipped.
        _editor.TextChanged += (_, _) => { if (!_loadingEditor) { _typing.Stop(); _typing.Start(); } };
        _typing.Tick += (_, _) => PushEditor();
        // Losing focus pushes at once, so leaving the editor never waits for the timer.
        _editor.LostKeyboardFocus += (_, _) => PushEditor();
        // The colorizer reads Kit's brushes while drawing, so a redraw is enough to show new theme
        // colours.
        Kit.ThemeChanged += () => _editor.TextArea.TextView.Redraw();
        _editorCard = Kit.Card(_editor, padding: 6);
        _editorCard.Visibility = Visibility.Collapsed;

        _note.Margin = new Thickness(0, 0, 0, 8);
        _note.Visibility = Visibility.Collapsed;
        _pending.Margin = new Thickness(0, 12, 0, 0);

        // Banner, view row, quick add, toolbar and note stack at the top and the pending panel at
        // the bottom. The grid holding both cards fills the rest.
        var root = new DockPanel();
        foreach (FrameworkElement e in new FrameworkElement[] { _banner, viewRow, quickCard, _rowTools, _note })
        {
            DockPanel.SetDock(e, Dock.Top);
            root.Children.Add(e);
        }
        DockPanel.SetDock(_pending, Dock.Bottom);
        root.Children.Add(_pending);
        root.Children.Add(new Grid { Children = { _tableCard, _editorCard } });
        Content = root;

        WireList();
        PreviewKeyDown += Keys;
        ShowGroup();
    }

    public override void Shown() => Refresh();

    /// <summary>
    /// ShowGroup runs first so the group button never names a profile that has gone. LoadEditor
    /// does nothing in table view.
    /// </summary>
    public override void Refresh()
    {
        ShowGroup();
        RebuildRows();
        LoadEditor();
        ShowBanner();
        _pending.Render();
    }

    /// <summary>Switches between the table and the raw text view, keeping both in step.</summary>
    private void SetView(bool text)
    {
        if (_textView == text) return;
        PushEditor();
        _textView = text;
        _tableCard.Visibility = text ? Visibility.Collapsed : Visibility.Visible;
        _editorCard.Visibility = text ? Visibility.Visible : Visibility.Collapsed;
        _rowTools.Visibility = _searchRow.Visibility = text ? Visibility.Collapsed : Visibility.Visible;
        Refresh();
        if (text) _editor.Focus();
    }

    /// <summary>Shows the text view, or the table, and marks the matching pill.</summary>
    public void ShowText(bool text)
    {
        Kit.SelectPill(_views, text ? 1 : 0);
        SetView(text);
    }

    /// <summary>
    /// An empty text hides the note; the colour defaults to dim.
    /// </summary>
    public void Say(string text, Brush? color = null)
    {
        _note.Text = text;
        _note.Foreground = color ?? Kit.Dim;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Re-reads <see cref="Workspace.Doc"/> into the rows the table shows.</summary>
    private void RebuildRows()
    {
        HostsDoc doc = W.Doc;
        string[] groups = doc.Groups();
        var issues = new Dictionary<int, Issue>();
        // Keeps one issue per line, preferring an error to a warning; otherwise the first one seen
        // stays. A warning followed by an error on the same line gives the error.
        foreach (Issue i in W.Issues)
            if (!issues.TryGetValue(i.Line, out Issue? earlier) || i.Error && !earlier.Error)
                issues[i.Line] = i;

        string q = _search.Text.Trim();
        // The selection to restore is _select when an edit set one, otherwise the current
        // selection by line index, capped at 3000 rows.
        HashSet<int> keep = _select ?? _list.SelectedItems.Cast<RowVm>().Take(3000).Select(r => r.Index).ToHashSet();
        // _select is consumed by this one rebuild, so later rebuilds fall back to the live
        // selection.
        _select = null;

        var rows = new List<RowVm>();
        int on = 0, total = 0;
        for (int i = 0; i < doc.Lines.Count; i++)
        {
            HostLine l = doc.Lines[i];
            // Only row lines become table rows or count toward the totals.
            if (!l.IsRow) continue;
            total++;
            // The on count includes only Entry lines.
            if (l.Kind == LineKind.Entry) on++;
            if (q != "")
            {
                // A case-insensitive substring match against the address, the comment, the line's
                // group or any of its names; groups is indexed by line, like doc.Lines.
                bool match = l.Ip.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || l.Comment.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || groups[i].Contains(q, StringComparison.OrdinalIgnoreCase)
                    || l.Names.Any(n => n.Contains(q, StringComparison.OrdinalIgnoreCase));
                if (!match) continue;
            }
            issues.TryGetValue(i, out Issue? found);
            rows.Add(new RowVm(this, i, l, groups[i], found));
        }

        // Setting ItemsSource scrolls back to the top, so the offset is put back afterwards.
        ScrollViewer? view = Inputs.Scroller(_list);
        double scrollTo = view?.VerticalOffset ?? 0;
        _list.ItemsSource = rows;
        // Rows are reselected by line index, so a selected row that the filter hides stays
        // unselected.
        if (keep.Count > 0)
            foreach (RowVm row in rows.Where(r => keep.Contains(r.Index)))
                _list.SelectedItems.Add(row);
        if (view is not null && scrollTo > 0) view.ScrollToVerticalOffset(scrollTo);
        // Without a search the count shows the total and how many are on; while searching it shows
        // matches out of the total.
        _count.Text = q == "" ? $"{Fmt.N(total, "entry", "entries")}, {on:N0} on" : $"{rows.Count:N0} of {Fmt.N(total, "entry", "entries")}";
    }

    /// <summary>Keeps the text view in step with the table. A no-op while they already match, so
    /// it costs nothing to call every time the table is redrawn.</summary>
    private void LoadEditor()
    {
        // Runs only in text view and only when the editor differs from the workspace text, which
        // keeps the caret from jumping on every refresh.
        if (!_textView || _editor.Text == W.Text) return;
        _loadingEditor = true;
        // The caret is clamped to the new length; a caret at 500 in text now 300 long goes to 300.
        int caret = Math.Min(_editor.CaretOffset, W.Text.Length);
        double scroll = _editor.VerticalOffset;
        _editor.Document.Text = W.Text;
        _editor.CaretOffset = caret;
        _editor.ScrollToVerticalOffset(scroll);
        _loadingEditor = false;
    }

    /// <summary>Commits whatever the text view currently holds.</summary>
    private void PushEditor()
    {
        // Stopping the timer first keeps a pending tick from pushing the same text a second time.
        _typing.Stop();
        if (!_textView || _loadingEditor || _editor.Text == W.Text) return;
        W.SetText(_editor.Text);
    }

    // --- banners --------------------------------------------------------------------------------

    private void ShowBanner()
    {
        _bannerButtons.Children.Clear();
        _bannerDetail.Visibility = Visibility.Collapsed;
        if (W.ReadProblem != "")
        {
            _bannerText.Text = $"The hosts file could not be read: {W.ReadProblem} Security software may be guarding it; allow Alias to read {Paths.HostsFile}, then reload.";
            BannerButton("Reload", true, () => { App.Reload(); return Task.CompletedTask; });
        }
        else if (W.External is { } ext)
        {
            // The stale note appears only when W.Stale says unsaved edits predate the outside
            // change.
            _bannerText.Text = $"Notice: something other than Alias changed the hosts file{(ext.WhileClosed ? " while Alias was closed" : "")}, {Fmt.When(ext.Ts, Fmt.Now).ToLowerInvariant()}: {ext.Summary.ToLowerInvariant()}. " +
                "Ordinary software edits this file (VPNs, Docker, Tailscale, ad blockers) and so does malware, so have a look. Keep leaves it as it is now; Revert puts it back as it was."
                + (W.Stale ? " Your unsaved edits were made before this change, and saving them would undo it." : "");
            _bannerDetail.Text = ext.Sample;
            _bannerDetail.Visibility = ext.Sample == "" ? Visibility.Collapsed : Visibility.Visible;
            BannerButton("Keep", true, () => { W.Keep(); return Task.CompletedTask; });
            BannerButton("Revert", false, async () =>
            {
                // The waiting message depends on Paths.TestCopy, since only the real file asks for
                // Windows permission.
                Say(Paths.TestCopy ? "Reverting…" : "Waiting for the Windows permission prompt…");
                var r = await W.Revert();
                Say(r.Message, r.Ok ? Kit.Good : Kit.Bad);
            });
            BannerButton("History", false, () => { Kit.Navigate?.Invoke("History"); return Task.CompletedTask; });
        }
        else if (W.Missing)
        {
            _bannerText.Text = "There is no hosts file at " + Paths.HostsFile + ". Alias will create it the first time you save.";
        }
        else { _banner.Visibility = Visibility.Collapsed; return; }
        _banner.Visibility = Visibility.Visible;

        // A main button gets the filled style and the others the ghost style; each click awaits
        // its action.
        Button BannerButton(string text, bool main, Func<Task> act)
        {
            var b = main ? new Button { Content = text } : Kit.Ghost(text);
            b.Margin = new Thickness(0, 0, 8, 0);
            b.Click += async (_, _) => await act();
            _bannerButtons.Children.Add(b);
            return b;
        }
    }

    // --- groups ---------------------------------------------------------------------------------

    /// <summary>Settles on a profile that still exists. Renaming or deleting one elsewhere would
    /// otherwise leave adds going into a profile that is gone, with the button saying the old name.</summary>
    private void ShowGroup()
    {
        // Only a nonempty group is checked, because "" always stands for outside every profile.
        if (_group != "" && W.Doc.FindBlock(_group) is null) _group = "";
        _groupButton.Content = (_group == "" ? "Not in a profile" : _group) + "  ▾";
    }

    /// <summary>The picker behind the quick-add area and the Move button.</summary>
    private void GroupMenu(Button anchor, Action<string> pick, bool offerNew)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        void Item(string text, string group)
        {
            var i = new MenuItem { Header = text };
            i.Click += (_, _) => pick(group);
            menu.Items.Add(i);
        }
        Item("Not in a profile", "");
        foreach (Block b in W.Doc.Blocks()) Item(b.Name, b.Name);
        if (offerNew)
        {
            menu.Items.Add(new Separator());
            var newProfile = new MenuItem { Header = "New profile…" };
            newProfile.Click += (_, _) =>
            {
                string? name = PromptDialog.Ask(Window.GetWindow(this), "New profile", "Name of the profile", "", "Create", n => W.NameProblem(n, 0));
                if (name is not null) Regroup("\n" + name);
            };
            menu.Items.Add(newProfile);
        }
        else if (W.Profiles().Any(p => W.Doc.FindBlock(p.Name) is null))
        {
            menu.Items.Add(new MenuItem { Header = "Profiles that are off are not listed: switch one on first", IsEnabled = false });
        }
        menu.IsOpen = true;
    }

    // --- selection ------------------------------------------------------------------------------

    private List<RowVm> Selected => _list.SelectedItems.Cast<RowVm>().OrderBy(r => r.Index).ToList();

    /// <summary>The checkbox in a row's first column. A row that is not selected switches alone;
    /// one that is takes every selected row.</summary>
    public void Toggle(RowVm row, bool on)
    {
        // A checked row inside the selection carries the whole selection; a row outside it
        // switches alone.
        var rows = _list.SelectedItems.Contains(row) ? Selected : [row];
        // Posted to the dispatcher so the edit runs after the binding update in RowVm's setter has
        // returned, not inside it.
        Dispatcher.BeginInvoke(new Action(() => Switch(rows, on)));
    }

    private void Switch(List<RowVm> rows, bool on)
    {
        if (rows.Count == 0) return;
        // Indexes are captured before the edit, and each line is replaced by its switched text.
        var at = rows.Select(r => r.Index).ToList();
        W.Edit(doc =>
        {
            foreach (int i in at) doc.Replace(doc.Lines[i], doc.Lines[i].Switched(on));
        });
        Say("");
    }

    private void SwitchSelected(bool on) { if (Need()) Switch(Selected, on); }
    /// <summary>
    /// An empty set makes the next rebuild select nothing, instead of restoring indexes that may
    /// now hold other lines.
    /// </summary>
    private void Undo() { _select = new HashSet<int>(); W.Undo(); Say(""); }
    private void Redo() { _select = new HashSet<int>(); W.Redo(); Say(""); }
    private bool Need()
    {
        if (_list.SelectedItems.Count > 0) return true;
        Say("Select one or more rows first.", Kit.Watch);
        return false;
    }

    // --- quick add ------------------------------------------------------------------------------

    private void QuickAdd()
    {
        // An empty box gets a prompt instead of an attempt.
        if (_quickName.Text.Trim() == "") { Say("Type a host name to add.", Kit.Watch); _quickName.Focus(); return; }
        // The box is cleared only when something was added, so rejected text stays there to be
        // fixed.
        if (AddLines(_quickName.Text)) _quickName.Clear();
        _quickName.Focus();
    }

    /// <summary>Adds lines the way a hosts file holds them: bare names go under the address chosen
    /// next to the box, and whole <c>127.0.0.1  name  # note</c> lines pass through. Returns
    /// whether anything was added.</summary>
    private bool AddLines(string text)
    {
        string ip = _quickIp.Text.Trim();
        // With an invalid address the text still goes ahead if no nonblank line, parsed alone, is
        // Invalid. Lines that stand as hosts lines on their own do not need the address box.
        if (!Hosts.IsIp(ip))
        {
            bool allValid = text.Split('\n').All(l =>
                l.Trim() == "" || HostLine.Parse(l.Trim(), "").Kind != LineKind.Invalid);
            if (!allValid)
            {
                Say($"\"{ip}\" is not an IP address.", Kit.Bad);
                return false;
            }
        }

        // The line count before adding gives how many lines the workspace inserted, which may
        // exceed count.
        int before = W.Doc.Lines.Count;
        var (count, skipped) = W.AddLines(text, ip, _group);
        if (count > 0)
        {
            // Ours are the last lines inside a profile's block when one is chosen, otherwise
            // among the stray entries.
            int made = W.Doc.Lines.Count - before;
            // In a profile the new lines are the last `made` before the block's End: End 20 and 3
            // lines made give 17, 18 and 19.
            _select = (W.Doc.FindBlock(_group) is { } block && _group != "")
                ? Enumerable.Range(block.End - made, made).ToHashSet()
                : NewLines(made).ToHashSet();
            RebuildRows();
            if (_list.SelectedItem is not null) _list.ScrollIntoView(_list.SelectedItem);
        }
        // Up to three unusable lines are quoted, separated by bars. The colour is bad when nothing
        // was added, watch when some lines were skipped, good otherwise.
        Say(count == 0
            ? "Nothing was added. Not usable: " + string.Join("  |  ", skipped.Take(3))
            : $"Added {Fmt.N(count, "line")}" + (_group == "" ? "" : $" to \"{_group}\"") + ". Nothing is written until you press Save."
              + (skipped.Count > 0 ? $" {Fmt.N(skipped.Count, "line")} left out as not usable: " + string.Join("  |  ", skipped.Take(3)) : ""),
            count == 0 ? Kit.Bad : skipped.Count > 0 ? Kit.Watch : Kit.Good);
        return count > 0;

        static IEnumerable<int> NewLines(int count)
        {
            // Stray entries sit above the first profile's block and the blank line before it.
            HostsDoc doc = W.Doc;
            List<Block> blocks = doc.Blocks();
            int first = doc.Lines.Count;
            if (blocks.Count > 0)
            {
                first = blocks.Min(b => b.Begin);
                if (first > 0 && doc.Lines[first - 1].Kind == LineKind.Blank) first--;
            }
            return Enumerable.Range(Math.Max(0, first - count), Math.Min(count, first));
        }
    }

    private void PasteLines()
    {
        string clip = "";
        // A clipboard failure is treated as an empty clipboard.
        try { clip = Clipboard.GetText(); } catch { }
        if (clip.Trim() == "") { Say("The clipboard has no text on it.", Kit.Watch); return; }
        AddLines(clip);
    }

    /// <summary>Adds one entry through the entry dialog.</summary>
    private void AddEntry()
    {
        // The dialog starts from the quick-add address. Its result goes through AddLines, so
        // placement, selection and messages match quick add.
        var dlg = new EntryDialog(Window.GetWindow(this), "Add an entry", _quickIp.Text.Trim(), [], "", true);
        if (dlg.ShowDialog() != true) return;
        AddLines(HostLine.Format(dlg.Ip, dlg.Names, dlg.Comment, dlg.On));
    }

    /// <summary>Edits the first selected row.</summary>
    private void EditSelected()
    {
        if (!Need()) return;
        // With several rows selected, the first in file order is edited.
        RowVm row = Selected[0];
        HostLine l = row.Line;
        var dlg = new EntryDialog(Window.GetWindow(this), "Edit entry", l.Ip, l.Names, l.Comment, l.On);
        if (dlg.ShowDialog() != true) return;
        _select = new HashSet<int> { row.Index };
        W.Edit(doc =>
        {
            HostLine line = doc.Lines[row.Index];
            string raw = line.Edited(dlg.Ip, dlg.Names, dlg.Comment);
            // The edited text is parsed again. If its on state differs from the dialog's switch,
            // the text is switched to match before it replaces the line.
            HostLine parsed = HostLine.Parse(raw, line.Eol);
            if (parsed.IsRow && parsed.On != dlg.On) raw = parsed.Switched(dlg.On);
            doc.Replace(line, raw);
        });
        Say("");
    }

    /// <summary>Copies the selected rows, each right below itself.</summary>
    private void Duplicate()
    {
        if (!Need()) return;
        var at = Selected.Select(r => r.Index).ToList();
        W.Edit(doc =>
        {
            var copies = new List<HostLine>();
            foreach (int i in at.OrderByDescending(i => i))
            {
                HostLine line = doc.Lines[i];
                // A line without an ending, such as the last line of the file, gets the document's
                // default first. The original and its copy then stay separate lines.
                if (line.Eol == "") line.Eol = doc.DefaultEol;
                HostLine copy = HostLine.Parse(line.Raw, line.Eol);
                doc.Lines.Insert(i + 1, copy);
                copies.Add(copy);
            }
            // Indexes are looked up after every insert, so they point at the copies' final places.
            _select = copies.Select(c => doc.Lines.IndexOf(c)).ToHashSet();
        });
        Say("Duplicated. An exact copy of a line that is on is flagged as a repeat until you change it.");
    }

    private void Delete()
    {
        if (!Need()) return;
        var at = Selected.Select(r => r.Index).ToList();
        _select = new HashSet<int>();
        W.Edit(doc =>
        {
            // Removing from the highest index down keeps the lower ones valid.
            foreach (int i in at.OrderByDescending(i => i)) doc.Lines.RemoveAt(i);
        });
        Say($"Removed {Fmt.N(at.Count, "row")} from the copy being edited. Undo brings them back; nothing is written until you press Save.");
    }

    private void Regroup(string group)
    {
        if (!Need()) return;
        var at = Selected.Select(r => r.Index).ToList();
        // A leading newline marks a profile that GroupMenu asked to create; it is stripped before
        // use.
        bool create = group.StartsWith('\n');
        group = group.TrimStart('\n');
        W.Edit(doc =>
        {
            // Lines are held as objects, so they can be found by IndexOf after Regroup moves them.
            var lines = at.Select(i => doc.Lines[i]).ToList();
            if (create) doc.AddBlock(group, "");
            List<HostLine> moved = doc.Regroup(lines, group);
            _select = moved.Select(l => doc.Lines.IndexOf(l)).ToHashSet();
        });
        Say(group == ""
            ? $"Moved {Fmt.N(at.Count, "row")} out of their profile."
            : $"Moved {Fmt.N(at.Count, "row")} into \"{group}\"{(create ? ", a new profile that goes into the file when you save" : "")}.");
    }

    private async void TestSelected()
    {
        if (!Need() || _busy) return;
        // Only the first name of the first selected row is looked up; a row without names does
        // nothing.
        RowVm row = Selected[0];
        if (row.Line.Names.Count == 0) return;
        string name = row.Line.Names[0];
        _busy = true;
        Say($"Looking up {name}…");
        // The lookup runs on a worker thread, and _busy keeps a second test or a save from
        // starting meanwhile.
        string report = await Task.Run(() => W.Test(name));
        _busy = false;
        Say(report, Kit.Fg);
    }

    // --- jump / save ----------------------------------------------------------------------------

    public void SelectLine(int line)
    {
        // line is a 0-based index into the document, while the editor numbers lines from 1.
        // Out-of-range lines are ignored.
        if (_textView)
        {
            if (line < _editor.Document.LineCount)
            {
                _editor.ScrollToLine(line + 1);
                _editor.CaretOffset = _editor.Document.GetLineByNumber(line + 1).Offset;
                _editor.Focus();
            }
            return;
        }
        // The row may be filtered out of the table: clear the search first.
        if (_search.Text != "") _search.Clear();
        if (_list.Items.Cast<RowVm>().FirstOrDefault(r => r.Index == line) is not { } row) return;
        _list.SelectedItems.Clear();
        _list.SelectedItem = row;
        _list.ScrollIntoView(row);
    }

    public async Task Save()
    {
        if (_busy) return;
        // Pushes first so text typed in the last 350 ms is part of what gets saved.
        PushEditor();
        _busy = true;
        // _busy is reset in finally even if the save throws.
        try { await _pending.Save(); }
        finally { _busy = false; }
    }

    private void Keys(object sender, System.Windows.Input.KeyEventArgs e)
    {
        bool ctrl = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0;
        // Ctrl+S is handled everywhere on the page, the editor and text boxes included.
        if (ctrl && e.Key == System.Windows.Input.Key.S) { e.Handled = true; _ = Save(); return; }
        // The other shortcuts apply only to the table, and not while a TextBox has focus, so
        // Ctrl+Z or Ctrl+V in the search or quick-add boxes keep their usual meaning.
        if (_textView || System.Windows.Input.Keyboard.FocusedElement is TextBox) return;
        if (ctrl && e.Key == System.Windows.Input.Key.Z) { Undo(); e.Handled = true; return; }
        if (ctrl && e.Key == System.Windows.Input.Key.Y) { Redo(); e.Handled = true; return; }
        if (ctrl && e.Key == System.Windows.Input.Key.D) { Duplicate(); e.Handled = true; return; }
        if (ctrl && e.Key == System.Windows.Input.Key.V) { PasteLines(); e.Handled = true; return; }
        if (ctrl && e.Key == System.Windows.Input.Key.F) { _search.Focus(); e.Handled = true; return; }
        if (e.Key == System.Windows.Input.Key.Delete && _list.SelectedItems.Count > 0) { Delete(); e.Handled = true; return; }
        if (e.Key == System.Windows.Input.Key.Enter && _list.SelectedItems.Count > 0) { EditSelected(); e.Handled = true; return; }
        // Space sets every selected row to the opposite of the first selected row's state, so a
        // mixed selection ends up uniform.
        if (e.Key == System.Windows.Input.Key.Space && _list.SelectedItems.Count > 0) { Switch(Selected, !Selected[0].Line.On); e.Handled = true; }
    }

    // --- drag & drop ----------------------------------------------------------------------------

    private static RowVm? RowAt(object source) => Inputs.Up<ListBoxItem>(source)?.DataContext as RowVm;

    private void WireList()
    {
        // Double-clicking the checkbox only toggles; it does not open the editor.
        _list.MouseDoubleClick += (_, e) => { if (RowAt(e.OriginalSource) is not null && Inputs.Up<CheckBox>(e.OriginalSource) is null) EditSelected(); };
        _list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _defer = false;
            // A press on the checkbox never starts a drag.
            _downRow = Inputs.Up<CheckBox>(e.OriginalSource) is not null ? null : RowAt(e.OriginalSource);
            _down = e.GetPosition(_list);
            if (_downRow is null) return;
            // A plain single click on a row already in a multi-row selection is swallowed, so the
            // selection survives for a drag. The release collapses it if no drag starts.
            if (_list.SelectedItems.Count > 1 && _list.SelectedItems.Contains(_downRow)
                && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None && e.ClickCount == 1)
            { _defer = true; e.Handled = true; _list.Focus(); }
        };
        // Collapsing a selection of several to the row you pressed on has to wait for the
        // release: doing it on the press would forfeit a drag that starts there.
        _list.PreviewMouseLeftButtonUp += (_, _) =>
        {
            // Collapses only when the press was deferred and no drag has cleared _downRow since.
            if (_defer && _downRow is not null)
            {
                _list.SelectedItems.Clear();
                _list.SelectedItem = _downRow;
            }
            _downRow = null;
            _defer = false;
        };
        _list.PreviewMouseMove += (_, e) =>
        {
            if (_downRow is null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            Point p = e.GetPosition(_list);
            // A drag starts only after the pointer moves 6 pixels or more on either axis.
            if (Math.Abs(p.X - _down.X) < 6 && Math.Abs(p.Y - _down.Y) < 6) return;
            RowVm row = _downRow;
            // Clearing the pressed row means one press can start at most one drag.
            _downRow = null;
            _defer = false;
            // A filtered table hides rows, so a drop between two visible ones could land among
            // rows that are not on screen. Reordering only makes sense on the whole file.
            if (_search.Text.Trim() != "") { Say("Clear the search before dragging rows into a new order.", Kit.Watch); return; }
            // Dragging an unselected row drags only that row.
            if (!_list.SelectedItems.Contains(row)) { _list.SelectedItems.Clear(); _list.SelectedItem = row; }
            // The data carries the selected line indexes in file order. DoDragDrop returns only
            // when the drag ends, so the drop line is hidden afterwards.
            DragDrop.DoDragDrop(_list, new DataObject("alias-rows", Selected.Select(r => r.Index).ToList()), DragDropEffects.Move);
            _dropLine.Visibility = Visibility.Collapsed;
        };
        _list.DragOver += (_, e) =>
        {
            e.Handled = true;
            // Only this page's own row format is accepted; anything else shows no drop effect.
            if (!e.Data.GetDataPresent("alias-rows")) { e.Effects = DragDropEffects.None; return; }
            e.Effects = DragDropEffects.Move;
            var (_, _, top) = DropTarget(e);
            // Moved up one pixel so the two-pixel line straddles the row boundary.
            _dropLine.Margin = new Thickness(8, Math.Max(0, top - 1), 20, 0);
            _dropLine.Visibility = Visibility.Visible;
            if (Inputs.Scroller(_list) is { } scroll)
            {
                Point pos = e.GetPosition(_list);
                // The list scrolls a step while the pointer is within 24 pixels of its top or
                // bottom edge.
                if (pos.Y < 24) scroll.ScrollToVerticalOffset(scroll.VerticalOffset - 1);
                else if (pos.Y > _list.ActualHeight - 24) scroll.ScrollToVerticalOffset(scroll.VerticalOffset + 1);
            }
        };
        _list.DragLeave += (_, _) => _dropLine.Visibility = Visibility.Collapsed;
        _list.Drop += (_, e) =>
        {
            _dropLine.Visibility = Visibility.Collapsed;
            // Drops whose data is not a list of indexes are ignored.
            if (e.Data.GetData("alias-rows") is not List<int> moving) return;
            var (target, after, _) = DropTarget(e);
            MoveRows(moving, target, after);
            e.Handled = true;
        };
    }

    /// <summary>Where a drag would put the rows: the row the pointer is over, and whether the drop
    /// lands above or below it. An empty list, or the gap past its end, means the end — below the
    /// bottom row, not on it.</summary>
    private (RowVm target, bool after, double top) DropTarget(System.Windows.DragEventArgs e)
    {
        var hit = Inputs.Up<ListBoxItem>(_list.InputHitTest(e.GetPosition(_list)));
        if (hit?.DataContext is RowVm row)
        {
            // The lower half of a row means after it: in a 30-pixel row, a pointer at 20 lands
            // below it.
            bool after = e.GetPosition(hit).Y > hit.ActualHeight / 2;
            double atTop = hit.TranslatePoint(new Point(0, 0), _list).Y;
            return (row, after, after ? atTop + hit.ActualHeight : atTop);
        }
        // Past the last row, the target is the last row with after set. With no rows the target is
        // null, and MoveRows turns that into -1, which MoveLines ignores.
        RowVm? last = _list.Items.Count > 0 ? (RowVm)_list.Items[_list.Items.Count - 1] : null;
        // The line goes at the last container's bottom edge, or at 0 if that container has not
        // been generated.
        double end = last is null ? 0
            : _list.ItemContainerGenerator.ContainerFromItem(last) is ListBoxItem c
            ? c.TranslatePoint(new Point(0, c.ActualHeight), _list).Y
            : 0;
        return (last!, true, end);
    }

    /// <summary>Files <paramref name="moving"/> right before or after <paramref name="target"/>.</summary>
    public void MoveRows(List<int> moving, RowVm? target, bool after) => MoveLines(moving, target?.Index ?? -1, after);

    /// <summary>Same, by position.</summary>
    public void MoveLines(List<int> moving, int target, bool after)
    {
        if (target < 0 || moving.Count == 0) return;
        W.Edit(doc =>
        {
            var rows = moving.Select(i => doc.Lines[i]).ToList();
            // Dropping after the target means in front of the line that follows it. When that
            // index is past the end, Move is given null.
            int at = after ? target + 1 : target;
            doc.Move(rows, at < doc.Lines.Count ? doc.Lines[at] : null);
            // The moved lines are found again by object, so the selection follows them to their
            // new indexes.
            _select = rows.Select(l => doc.Lines.IndexOf(l)).ToHashSet();
        });
        Say("");
    }
}

/*
 * Builds the main window: a sidebar with the logo, one navigation radio button per page, a licence
 * label and a save-status line, beside a body that shows the page title and the current page.
 * Pages are registered by key; checking a button shows its page, and Go is handed to Kit.Navigate
 * so other code navigates the same way. ShowLicence runs at construction and on every
 * Licensing.Changed, and while Licensing.Full is false it swaps the app grid for the trial-ended
 * cover and drops any built page. RefreshAll rebuilds the status line from App.Work and then
 * refreshes the current page.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Alias.Core;
using Alias.Ui;
using Mint.Client;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;

namespace Alias;
public sealed class MainWindow : System.Windows.Window
{
    /// <summary>
    /// _pages and _nav share the keys given to AddPage, so Go and the Checked handlers can look a
    /// key up in both.
    /// </summary>
    readonly Dictionary<string, PageBase> _pages = [];
    readonly Dictionary<string, RadioButton> _nav = [];
    readonly ScrollViewer _scroll;
    readonly Border _fill;
    readonly TextBlock _title, _status, _licence, _machine;
    readonly Ellipse _statusDot;
    readonly Grid _app;
    readonly TrialEnded _ended = new();
    PageBase? _current;
    /// <summary>
    /// Holds !Licensing.Full as of the last ShowLicence; RefreshAll compares it with the live value
    /// to catch a change that has not yet been applied.
    /// </summary>
    bool _locked;
    /// <summary>
    /// While false, the Closing handler cancels the close and only hides the window.
    /// </summary>
    public bool Quitting;

    public MainWindow()
    {
        Title = "Alias"; Width = 1280; Height = 840;
        MinWidth = 1080; MinHeight = 640;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // Pages must be added before the sidebar is built, because the nav panel is filled from
        // _nav at that point; a page added later would get no button.
        AddPage("Hosts", "\uE8FD", new HostsPage());
        AddPage("Profiles", "\uE8F1", new ProfilesPage());
        AddPage("History", "\uE81C", new HistoryPage());
        AddPage("Settings", "\uE713", new SettingsPage());
        AddPage("Licence", "\uE8D7", new LicencePage());
        Kit.Navigate = Go;

        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(26, 0, 14, 0),
        };
        // _fill holds pages that fill the body (page.Fill), while _scroll holds the rest; Show
        // keeps only the one in use visible.
        _fill = new Border { Padding = new Thickness(26, 0, 26, 20) };
        _title = Kit.T("", 22, bold: true);
        _machine = Kit.T("", 12.5, Kit.Dim);
        _status = Kit.T("", 12, Kit.Dim, wrap: true);
        _statusDot = Kit.Dot(Kit.Grey, 9);
        _licence = Kit.T("", 12, Kit.Dim, bold: true);

        // Logo plus wordmark at the top.
        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 22, 0, 22) };
        top.Children.Add(Logo(26));
        var word = Kit.T("Alias", 19, bold: true);
        word.Margin = new Thickness(11, 0, 0, 0);
        word.VerticalAlignment = VerticalAlignment.Center;
        top.Children.Add(word);

        // Navigation under the logo, the save status at the bottom-left and
        // the licence link above it.
        var nav = new StackPanel();
        foreach (var r in _nav.Values) nav.Children.Add(r);

        var status = new DockPanel { Margin = new Thickness(22, 12, 14, 18) };
        _statusDot.VerticalAlignment = VerticalAlignment.Top;
        _statusDot.Margin = new Thickness(0, 4, 9, 0);
        DockPanel.SetDock(_statusDot, Dock.Left);
        status.Children.Add(_statusDot); status.Children.Add(_status);
        _licence.Margin = new Thickness(22, 0, 14, 0);
        _licence.Cursor = Cursors.Hand;
        _licence.MouseLeftButtonUp += delegate { Go("Licence"); };

        // DockPanel docks children in the order they are added, so the logo row takes the top
        // first, then status takes the bottom with _licence above it, and nav, added last, fills
        // the middle.
        var side = new DockPanel { Background = Kit.Side };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        DockPanel.SetDock(_licence, Dock.Bottom);
        side.Children.Add(top);
        side.Children.Add(status);
        side.Children.Add(_licence);
        side.Children.Add(nav);

        // The page title, with the machine name to its right.
        var head = new DockPanel { Margin = new Thickness(26, 22, 26, 16) };
        _machine.VerticalAlignment = VerticalAlignment.Bottom;
        _machine.Margin = new Thickness(0, 0, 0, 4);
        DockPanel.SetDock(_machine, Dock.Right);
        head.Children.Add(_machine);
        head.Children.Add(_title);
        var body = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        body.Children.Add(head);
        // _scroll and _fill share one grid cell, so their Visibility decides which one shows.
        body.Children.Add(new Grid { Children = { _scroll, _fill } });

        _app = new Grid { Background = Kit.Bg };
        _app.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(212) });
        _app.ColumnDefinitions.Add(new ColumnDefinition());
        // The 1px line that divides the sidebar.
        var divider = new Border { Width = 1, Background = Kit.Line, HorizontalAlignment = HorizontalAlignment.Right };
        _app.Children.Add(side);
        _app.Children.Add(divider);
        Grid.SetColumn(body, 1);
        _app.Children.Add(body);

        // `_ended` covers the app while it is locked.
        var root = new Grid { Background = Kit.Bg };
        root.Children.Add(_app);
        // _ended is added after _app, so it draws on top of it.
        root.Children.Add(_ended);
        Content = root;
        Licensing.Changed += ShowLicence;
        ShowLicence();

        SourceInitialized += delegate { DialogBase.TitleBar(this); };
        // The title bar follows theme changes.
        Kit.ThemeChanged += () => DialogBase.TitleBar(this);

        // Closing hides the window unless the app is quitting.
        Closing += (_, e) => { if (Quitting) return; e.Cancel = true; Hide(); };

        // If the icon cannot be read, the error is ignored and the window keeps its default icon.
        try { using var ico = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!); if (ico is not null) Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(ico.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()); } catch { }
    }

    void AddPage(string key, string glyph, PageBase page)
    {
        _pages[key] = page;
        var r = new RadioButton
        {
            Content = page.Title,
            Tag = glyph,
            Style = (Style)Application.Current.FindResource("Nav"),
            GroupName = "Nav",
        };
        // Checked fires only when a button goes from unchecked to checked, so selecting the
        // current page again does not reach Show; Go handles that case.
        r.Checked += delegate { Show(_pages[key]); };
        _nav[key] = r;
    }

    public static UIElement Logo(double size)
    {
        var image = new System.Windows.Controls.Image
        {
            Width = size,
            Height = size,
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")),
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }

    void ShowLicence()
    {
        var s = Licensing.Status;
        _licence.Text = Licensing.ShortLabel(s);
        _licence.Foreground = s.State == LicenceState.Licensed ? Kit.Dim : Kit.Accent;

        bool was = _locked;
        _locked = !Licensing.Full;
        _app.Visibility = _locked ? Visibility.Collapsed : Visibility.Visible;
        _ended.Visibility = _locked ? Visibility.Visible : Visibility.Collapsed;
        // The page is detached from its container, and all buttons are unchecked, so that
        // unlocking later checks Hosts and builds the page afresh.
        if (_locked)
        {
            // No page may stay built.
            _scroll.Content = null; _fill.Child = null; _current = null;
            foreach (var r in _nav.Values) r.IsChecked = false;
            _ended.Render();
        }
        else if (_current is null) _nav["Hosts"].IsChecked = true;
        // Runs only when the lock state actually flips, not on every call.
        if (was != _locked) App.LicenceFlipped();
    }

    public IEnumerable<string> PageKeys => _pages.Keys;
    public PageBase Page(string key) => _pages[key];
    public void Go(string key)
    {
        // While locked, navigation is refused and the lock view is applied again.
        if (!Licensing.Full) { ShowLicence(); return; }
        if (!_nav.TryGetValue(key, out var target)) return;
        // When the target is already checked, setting IsChecked again raises nothing, so Show is
        // called directly; this scrolls to the top and calls Shown again.
        if (target.IsChecked != true) target.IsChecked = true; else Show(_pages[key]);
    }
    void Show(PageBase page)
    {
        // Checked can fire from places other than Go, so the licence is checked again here.
        if (!Licensing.Full) return;
        _current = page;
        _title.Text = page.Title;
        // Out of any scroll viewer or tray that still holds it.
        if (page.Parent is Border b) b.Child = null;
        _scroll.Content = null;
        _fill.Child = null;
        if (page.Fill)
        {
            _fill.Child = page;
            _scroll.Visibility = Visibility.Collapsed;
            _fill.Visibility = Visibility.Visible;
        }
        else
        {
            // A new padded Border wraps the page each time; the old wrapper is let go through the
            // detach step on the next Show.
            _scroll.Content = new Border { Child = page, Padding = new Thickness(0, 0, 12, 26) };
            _scroll.ScrollToTop();
            _fill.Visibility = Visibility.Collapsed;
            _scroll.Visibility = Visibility.Visible;
        }
        page.Shown();
    }

    // Store screenshots leave out the machine name and the test copy note.
    static readonly bool StoreShots = Environment.GetCommandLineArgs() is var args && args.Contains("--shot") && args.Contains("--store-shots");
    public void RefreshAll()
    {
        // ShowLicence runs again only if the lock flag disagrees with Licensing.Full or the label
        // no longer matches, for example when the trial's days left drop.
        if (_locked != !Licensing.Full || !_licence.Text.StartsWith(Licensing.ShortLabel(Licensing.Status))) ShowLicence();
        // While locked, only the cover is redrawn, and no data from the hosts document is shown.
        if (_locked) { _ended.Render(); return; }
        var ws = App.Work;
        _machine.Text = StoreShots ? "" : Environment.MachineName;
        // Entries count only lines of kind Entry, and profiles count the document's blocks.
        int entries = ws.Doc.Lines.Count(l => l.Kind == LineKind.Entry);
        int profs = ws.Doc.Blocks().Count;
        // Red takes priority for a read problem or errors; otherwise a change made outside Alias
        // or unsaved changes give the watch colour; otherwise the dot is green.
        _statusDot.Fill = ws.ReadProblem != "" || ws.Errors > 0 ? Kit.Bad : ws.External is not null || ws.Dirty ? Kit.Watch : Kit.Good;
        // A read problem replaces the whole text; otherwise the text is built from optional
        // "changed outside" and "unsaved" lines, then the counts, then the test-copy note, which
        // store shots leave out.
        _status.Text = ws.ReadProblem != "" ? "The hosts file could not be read" : (ws.External is not null ? "Changed outside Alias\n" : "") + (ws.Dirty ? "Unsaved changes\n" : "") + Fmt.N(entries, "entry", "entries") + " on, " + Fmt.N(profs, "profile") + " on" + (Paths.TestCopy && !StoreShots ? "\nTest copy, not the real file" : "");
        // A hidden window, such as one closed to the tray, skips the page refresh.
        if (IsVisible) _current?.Refresh();
    }
}

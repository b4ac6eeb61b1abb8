/*
 * Two pages of the app: a history viewer for the hosts file and a settings page. HistoryPage
 * rebuilds its version list in Refresh only when a signature changes. The signature is built from
 * the newest version id, the version count and a hash of the bytes on disk. Each selection or pill
 * click then redraws the diff in ShowVersion, and Restore hands a version id to the workspace
 * before forcing a rebuild. SettingsPage loads stored settings into its controls in Shown, guarded
 * by _loaded. Each later control change is written back at once by loading the settings, changing
 * one field and saving. Autostart lives in the current user's Run registry key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alias.Core;
using Microsoft.Win32;

namespace Alias.Ui
{
    /// <summary>
    /// The left column lists stored versions; the right column shows a diff of the selected one,
    /// against either the version before it or the file on disk, plus a restore button.
    /// </summary>
    public sealed class HistoryPage : PageBase
    {
        public override string Title => "History";
        public override bool Fill => true;

        private static Workspace W => App.Work;

        private readonly ListBox _versions;
        private readonly ListBox _diff;
        private readonly TextBlock _head, _sub, _result, _leftTitle, _rightTitle;
        private readonly Button _restore;

        /// <summary>
        /// Later code treats index 0 as the newest version and index + 1 as the one before it, so
        /// it relies on Versions returning newest first.
        /// </summary>
        private List<FileVersion> _all = new();
        /// <summary>
        /// Id of the shown version; 0 when the list is empty, which matches no version and makes
        /// ShowVersion show the empty state.
        /// </summary>
        private long _selected;
        private int _against = 1;            // 0 against the file as it is now, 1 what it changed
        private bool _whole;                 // whole file rather than changes only
        /// <summary>
        /// _busy stops a second restore while one is awaited; _loading silences the selection
        /// handler while Refresh clears and refills the list.
        /// </summary>
        private bool _busy, _loading;
        /// <summary>
        /// An empty signature can never equal a computed one, because every computed signature
        /// contains "/", so setting it to "" forces the next Refresh to rebuild.
        /// </summary>
        private string _signature = "";

        public HistoryPage()
        {
            _versions = new ListBox { Style = (Style)System.Windows.Application.Current.FindResource("Rows") };
            _diff = new ListBox { Style = (Style)System.Windows.Application.Current.FindResource("Rows") };
            _diff.ItemTemplate = (DataTemplate)System.Windows.Application.Current.FindResource("DiffRow");
            _diff.ItemContainerStyle = (Style)System.Windows.Application.Current.FindResource("PlainItem");
            _head = Kit.T("", 15, null, true, true); _sub = Kit.T("", 12.5, Kit.Dim, false, true);
            _result = Kit.T("", 12.5, Kit.Dim, false, true);
            _leftTitle = Kit.T("", 11.5, Kit.Dim, true, false);
            _rightTitle = Kit.T("", 11.5, Kit.Dim, true, false);
            _restore = new Button { Content = "Restore this version" };

            _versions.SelectionChanged += (_, _) =>
            {
                // Items.Clear and the SelectedItem assignment in Refresh both raise this event;
                // Refresh calls ShowVersion itself once at the end instead.
                if (_loading) return;
                // The Tag is the version id stored as a long in Refresh; a null or differently
                // tagged selection is ignored.
                if (_versions.SelectedItem is ListBoxItem { Tag: long id }) { _selected = id; ShowVersion(); }
            };
            _restore.Click += async (_, _) => await Restore();

            // Pill value 1 compares with the version before, 0 with the file on disk; a click only
            // redraws the diff and does not reload the list.
            var againstPills = Kit.Pills(new[] { ("What this version changed", 1), ("Against the file as it is now", 0) },
                _against, v => { _against = v; ShowVersion(); });
            var wholePills = Kit.Pills(new[] { ("Changes only", 0), ("Whole file", 1) },
                _whole ? 1 : 0, v => { _whole = v == 1; ShowVersion(); });

            var list = Kit.Card(_versions, padding: 8);

            _rightTitle.Margin = new Thickness(52, 0, 0, 0);
            _leftTitle.Margin = new Thickness(52, 0, 0, 0);

            var headsGrid = new Grid { Margin = new Thickness(0, 10, 12, 6) };
            headsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            headsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(_rightTitle, 1);
            headsGrid.Children.Add(_leftTitle);
            headsGrid.Children.Add(_rightTitle);

            // One block for the header and the diff, so they share a background.
            var detail = new DockPanel();
            var buttonArea = new DockPanel();
            _restore.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(_restore, Dock.Right);
            buttonArea.Children.Add(_restore);
            buttonArea.Children.Add(Kit.Stack(4, _head, _sub, _result));
            _result.Visibility = Visibility.Collapsed;

            var panels = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            panels.Children.Add(againstPills);
            panels.Children.Add(wholePills);

            // Elements docked Top stack downward in this order, and _diff, added last without a
            // dock, fills the space left below them.
            foreach (var above in new FrameworkElement[] { buttonArea, panels, headsGrid })
            {
                DockPanel.SetDock(above, Dock.Top);
                detail.Children.Add(above);
            }
            detail.Children.Add(_diff);

            var inner = new Grid();
            // The version list gets a fixed 330-pixel column; the detail card takes the rest of
            // the width.
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
            inner.ColumnDefinitions.Add(new ColumnDefinition());
            var right = Kit.Card(detail, padding: 16);
            right.Margin = new Thickness(14, 0, 0, 0);
            Grid.SetColumn(right, 1);
            inner.Children.Add(list);
            inner.Children.Add(right);

            Content = inner;
        }

        public override void Shown()
        {
            _signature = "";   // force a rebuild the next time the page is looked at
            Refresh();
        }

        /// <summary>
        /// Any source other than the three named ones, null included, falls to the discard case and
        /// reads as saved by Alias.
        /// </summary>
        private static string Who(FileVersion v) => v.Source switch
        {
            "original" => "Original",
            "external" => "Changed outside Alias",
            "restore" => "Restored",
            _ => "Saved by Alias",
        };

        public override void Refresh()
        {
            _all = App.Data.Versions(1000);
            // For example, newest id 42 and 17 versions give "42/17/" plus the disk hash. A new
            // version, a different count or an outside edit to the file changes it; an empty list
            // gives "/0/" plus the hash.
            var signature = string.Join(",", _all.Take(1).Select(v => v.Id)) + "/" + _all.Count + "/" + TextCodec.Sha(W.DiskBytes);
            if (signature == _signature) return;
            _signature = signature;
            _loading = true;
            _versions.Items.Clear();
            var now = Fmt.Now;
            var current = TextCodec.Sha(W.DiskBytes);
            // If the selected id is no longer listed, or nothing was selected yet, fall back to
            // the first entry, or to 0 when there are none.
            if (_all.All(v => v.Id != _selected)) _selected = _all.FirstOrDefault()?.Id ?? 0;
            foreach (var v in _all)
            {
                var isOriginal = v.Source == "original";
                // Only the first entry can carry the "the file now" tag, and only when its stored
                // hash equals the hash of the bytes on disk. An older version with identical
                // content is not tagged.
                var isCurrent = ReferenceEquals(v, _all[0]) && v.Sha == current;
                var when = Kit.T(isOriginal ? "Original" : Fmt.When(v.Ts, now), 13, null, true, false);
                var tags = new List<UIElement>();
                if (isCurrent) tags.Add(Kit.Tag("the file now", Kit.Good));
                if (isOriginal) tags.Add(Kit.Tag("kept for good", Kit.Accent, "The hosts file as it was before Alias first saved it. It is never removed from the history."));
                if (v.Source == "external") tags.Add(Kit.Tag("not by Alias", Kit.Watch));
                // The original's heading says "Original" instead of a time, so its subtitle
                // carries the full timestamp.
                var sub = Kit.T(isOriginal ? v.Summary + ", " + Fmt.Full(v.Ts) : v.Summary, 12, Kit.Dim, false, true);
                var item = new ListBoxItem { Tag = v.Id, Content = Kit.Stack(2, Kit.Named(when, tags), sub), Padding = new Thickness(0), Margin = new Thickness(0, 0, 0, 2) };
                ((FrameworkElement)item.Content).Margin = new Thickness(2, 7, 2, 7);
                _versions.Items.Add(item);
                // Reselecting the matching item keeps the selection across a rebuild; _loading
                // keeps this from re-entering ShowVersion.
                if (v.Id == _selected) _versions.SelectedItem = item;
            }
            _loading = false;
            ShowVersion();
        }

        private void ShowVersion()
        {
            var v = _all.FirstOrDefault(x => x.Id == _selected);
            if (v is null)
            {
                _head.Text = "No versions yet."; _sub.Text = "";
                _diff.ItemsSource = null; _restore.Visibility = Visibility.Collapsed; return;
            }
            var index = _all.IndexOf(v);
            // The next entry in _all is the version before this one; the oldest entry has none.
            var earlier = index + 1 < _all.Count ? _all[index + 1] : null;
            var mine = Decode(v.Sha);
            var fileNow = W.DiskText;
            // The restore button is hidden when this version's hash equals the hash of the bytes
            // on disk.
            var isCurrent = v.Sha == TextCodec.Sha(W.DiskBytes);

            _head.Text = (v.Source == "original" ? "The original hosts file" : "Version of " + Fmt.Full(v.Ts)) + "  ·  " + Who(v);
            _restore.Visibility = isCurrent ? Visibility.Collapsed : Visibility.Visible;

            string a, b;
            // Against 0, the left side is this version and the right is the disk text. Otherwise
            // the left is the previous version, or empty text for the oldest, and the right is
            // this version.
            if (_against == 0) { a = mine; b = fileNow; _leftTitle.Text = "THIS VERSION"; _rightTitle.Text = "THE FILE AS IT IS NOW"; }
            else { a = earlier is null ? "" : Decode(earlier.Sha); b = mine;
                _leftTitle.Text = earlier is null ? "(NOTHING BEFORE IT)" : "THE VERSION BEFORE IT"; _rightTitle.Text = "THIS VERSION"; }

            // Passing !_whole requests changes only unless the whole-file pill is set; count is
            // turned into text and lower-cased so it reads mid-sentence.
            var rows = DiffRowVm.Build(a, b, !_whole, out var count);
            _diff.ItemsSource = rows;
            _sub.Text = v.Summary + ". " + Fmt.Size(v.Size) + ". " +
                (_against == 0
                    ? (isCurrent ? "This is the file as it is now." : "Compared with the file now: " + count.ToString().ToLowerInvariant() + ". Restoring makes the file read like the left side again.")
                    : (earlier is null ? "This is the first version on record." : "What this version changed: " + count.ToString().ToLowerInvariant() + "."));
        }

        private static string Decode(string sha)
        {
            // Content is looked up by hash; when nothing is stored for it the text is empty, so
            // the diff runs against empty text instead of failing.
            var b = App.Data.GetContent(sha);
            return b is null ? "" : TextCodec.Decode(b).Text;
        }

        private async Task Restore()
        {
            // A second click while the permission prompt is pending returns here.
            if (_busy) return;
            var v = _all.FirstOrDefault(x => x.Id == _selected);
            if (v is null) return;
            var what = v.Source == "original" ? "the original hosts file" : "the version of " + Fmt.Full(v.Ts);
            // The confirmation mentions dropped edits only when the workspace is dirty.
            var unsaved = W.Dirty ? "\n\nYour unsaved edits on the Hosts page will be dropped." : "";
            if (MessageBox.Show(Window.GetWindow(this), $"Make the hosts file read like {what} again?\n\nThe file as it is now stays in the history, so this can be undone the same way." + unsaved,
                    "Alias", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

            _busy = true;
            // The status line depends on Paths.TestCopy: one message for the test copy, another
            // for the permission prompt.
            Say(Paths.TestCopy ? "Restoring the test copy…" : "Waiting for the Windows permission prompt…", Kit.Dim);
            SaveResult r;
            // Any exception becomes a SaveResult carrying its message, so the busy flag is cleared
            // and the list refreshed in both outcomes.
            try { r = await W.RestoreVersion(v.Id); }
            catch (Exception e) { r = new SaveResult { Message = "Something went wrong: " + e.Message }; }
            _busy = false;
            // The forced rebuild picks up the version that RestoreVersion adds for the file as it
            // was.
            _signature = "";
            Refresh();
            // Green on success, the watch colour when the result is marked Declined, and the bad
            // colour for any other failure.
            Say(r.Ok ? "Restored. " + r.Message : r.Message, r.Ok ? Kit.Good : r.Declined ? Kit.Watch : Kit.Bad);
        }

        private void Say(string text, System.Windows.Media.Brush color)
        {
            _result.Text = text; _result.Foreground = color;
            // Empty text hides the line, so it takes no space under the header.
            _result.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Shows theme, autostart and change-notice options, facts about the hosts file, and buttons to
    /// flush DNS or open folders.
    /// </summary>
    public sealed class SettingsPage : PageBase
    {
        public override string Title => "Settings";

        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// A pill value is an index into this array: 0 system, 1 light, 2 dark. Shown maps back
        /// with IndexOf, and an unknown stored name gives -1, which Math.Max turns into 0.
        /// </summary>
        private static readonly string[] ThemeNames = { "system", "light", "dark" };

        private readonly CheckBox _autostart = Inputs.Check("Start Alias when I sign in to Windows, in the notification area");
        private readonly CheckBox _notify = Inputs.Check("Tell me when something other than Alias changes the hosts file");
        private readonly Table _facts = new(("", 1, false), ("", 3.2, false));
        private readonly WrapPanel _themes;
        private readonly TextBlock _flushNote = Kit.T("", 12.5, Kit.Dim, false, false);
        /// <summary>
        /// False while Shown sets the controls, so the theme callback does nothing if it fires
        /// during that load.
        /// </summary>
        private bool _loaded;

        public SettingsPage()
        {
            _themes = Kit.Pills(new[] { ("Match Windows", 0), ("Light", 1), ("Dark", 2) }, 0, v =>
            {
                if (!_loaded) return;
                // Each change reloads the stored settings and changes one field, so other fields
                // saved elsewhere are not overwritten by values this page read earlier.
                var s = App.Data.LoadSettings();
                s.Theme = ThemeNames[v];
                App.Data.SaveSettings(s);
                Kit.ApplyTheme(s.Theme);
            });
            // Click is raised by the user, not by Shown assigning IsChecked, so loading the page
            // does not rewrite the registry.
            _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);
            _notify.Click += (_, _) =>
            {
                var s = App.Data.LoadSettings(); s.NotifyChanges = _notify.IsChecked == true; App.Data.SaveSettings(s);
            };

            var flush = Kit.Ghost("Flush the DNS cache now");
            // The note colour and wording follow the bool that Saver.Flush returns.
            flush.Click += (_, _) => { var ok = Saver.Flush(); _flushNote.Foreground = ok ? Kit.Good : Kit.Bad; _flushNote.Text = ok ? "The DNS cache was emptied." : "The DNS cache could not be emptied."; };
            var folder = Kit.Ghost("Open the hosts file's folder");
            // GetDirectoryName can return null, which is why Open accepts a nullable path.
            folder.Click += (_, _) => Open(System.IO.Path.GetDirectoryName(Paths.HostsFile));
            var dataFolder = Kit.Ghost("Open Alias's data folder");
            dataFolder.Click += (_, _) => Open(Paths.DataDir);

            var notice = new Table(("", 1, false), ("", 3.2, false));
            notice.SetRows(new[]
            {
                new[] { "Nothing until Save", "Edits change a copy held in memory. The hosts file is written only when you press Save, switch a profile, or restore a version, and each of those is one Windows permission prompt." },
                new[] { "A safe write", "The new file is written beside the old one, read back and compared, and only then swapped in, so a crash can never leave half a hosts file. The file keeps its permissions, its encoding and its line endings." },
                new[] { "Lines Alias does not manage", "Comments, blank lines, spacing and order outside Alias's own profile blocks come back exactly as they were. Opening and saving without a change leaves the file identical, byte for byte." },
                new[] { "Profiles", "Each profile that is on sits in the file between two marker lines that name it. Alias never touches anything outside those blocks unless you edit it yourself." },
                new[] { "Protection is respected", "If the file is read-only, or security software refuses the write, Alias says so and tells you what to do. It never removes a protection by itself." },
                new[] { "After a save", "The DNS cache is emptied and one of the changed names is looked up, to confirm that Windows now answers as saved." },
                new[] { "Nothing else leaves the PC", "Alias contacts a web address only when you import a profile from one, and otherwise only its licence and update server." },
            }, (_, c) => c == 0 ? Kit.Fg : Kit.Dim);

            Content = Kit.Stack(14,
                Kit.Titled("Appearance", _themes),
                Kit.Titled("Behaviour", Kit.Stack(4,
                    _autostart, _notify,
                    Kit.T("The notice is worded as a notice, not an alarm: VPNs, Docker, Tailscale and ad blockers all edit the hosts file, and so does malware. Every such change is recorded in History whether or not the notice is shown.", 12, Kit.Faint, false, true))),
                Kit.Titled("The hosts file", Kit.Stack(12, _facts, Kit.Row(10, flush, folder, dataFolder, _flushNote))),
                Kit.Titled("How Alias treats the file", notice)
            );
        }

        public override void Shown()
        {
            _loaded = false;
            var s = App.Data.LoadSettings();
            Kit.SelectPill(_themes, Math.Max(0, Array.IndexOf(ThemeNames, s.Theme)));
            _autostart.IsChecked = AutostartOn();
            _notify.IsChecked = s.NotifyChanges;
            _flushNote.Text = "";
            _loaded = true;
            Refresh();
        }

        public override void Refresh()
        {
            var w = App.Work;
            var doc = HostsDoc.Parse(w.DiskText);
            // Lines are counted per ending style; only styles with at least one line are joined
            // into the description below.
            var crlf = doc.Lines.Count(l => l.Eol == "\r\n");
            var lf = doc.Lines.Count(l => l.Eol == "\n");
            var cr = doc.Lines.Count(l => l.Eol == "\r");
            var eol = string.Join(", ", new[] { (crlf, "Windows (CR LF)"), (lf, "Unix (LF)"), (cr, "old Mac (CR)") }
                .Where(x => x.Item1 > 0).Select(x => x.Item2 + " on " + Fmt.N(x.Item1, "line")));
            var versions = App.Data.Versions(1000);
            _facts.SetRows(new[]
            {
                new[] { "File", Paths.HostsFile + (Paths.TestCopy ? "   (a test copy; Windows does not read it)" : "") },
                new[] { "Size", w.Missing ? "The file does not exist yet" : $"{Fmt.Size(w.DiskBytes.Length)}, {Fmt.N(doc.Lines.Count, "line")}, {Fmt.N(doc.Lines.Count(l => l.Kind == LineKind.Entry), "entry", "entries")} switched on" },
                new[] { "Encoding", TextCodec.Name(w.Enc) },
                new[] { "Line endings", eol == "" ? "–" : eol + (crlf > 0 && lf + cr > 0 ? ". Mixed endings are kept line by line." : "") },
                new[] { "History", Fmt.N(versions.Count, "version") + " on record" + (versions.Count > 0 ? ", the original from " + Fmt.Full(versions[^1].Ts) : "") + $". Database {Fmt.Size(Db.FileSize())}." },
                new[] { "Data folder", Paths.DataDir },
            }, (_, c) => c == 0 ? Kit.Fg : Kit.Dim);
        }

        internal static void Open(string? path)
        {
            // Shell execute lets a folder path open in the shell's default viewer; the returned
            // process handle is disposed at once, and failures are logged instead of thrown.
            try { Process.Start(new ProcessStartInfo(path!) { UseShellExecute = true })?.Dispose(); }
            catch (Exception e) { Alias.Core.Log.Write("Open: " + e.Message); }
        }

        // Start with Windows ------------------------------------------------

        public static bool AutostartOn()
        {
            // Autostart counts as on whenever a value named Alias exists under the Run key,
            // whatever command it holds.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue("Alias") is not null;
        }

        /// <summary>Starts in the notification area.</summary>
        public static void SetAutostart(bool on)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
                // The program path is quoted so a path containing spaces stays one argument ahead
                // of --tray.
                if (on) key.SetValue("Alias", $"\"{Environment.ProcessPath}\" --tray");
                else key.DeleteValue("Alias", throwOnMissingValue: false);
            }
            catch (Exception e) { Alias.Core.Log.Write("Autostart: " + e.Message); }
        }

        /// <summary>Turns autostart on once after a fresh install; an installed copy
        /// is recognised by its uninstaller beside the program.</summary>
        public static void AutostartFirstRun()
        {
            try
            {
                if (!System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, "unins000.exe")))
                    return; // only asked of an installed copy, never of the source folder
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\Alias")!;
                if (key.GetValue("AutostartSet") is not null) return;   // already decided, either way
                // The marker is written before autostart is turned on, so a failed SetAutostart,
                // which only logs, is not retried. A later choice to turn autostart off is also
                // never undone here.
                key.SetValue("AutostartSet", 1);
                SetAutostart(true);
            }
            catch (Exception e) { Alias.Core.Log.Write("Autostart: " + e.Message); }
        }
    }
}

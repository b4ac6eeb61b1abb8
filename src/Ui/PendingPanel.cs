/*
 * Shows a bordered status panel for the shared workspace's pending edits: whether anything differs
 * from disk, up to three issues, a diff of the changes, and buttons to settle conflicts, discard
 * or save. Render reads all state from App.Work and rebuilds the issue lines on every call, but
 * rebuilds the diff only when the workspace text differs from the text it last diffed. Save runs
 * one workspace save at a time, guarded by _saving, then re-renders and shows the outcome in a
 * colour for success, decline or failure.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alias.Core;

namespace Alias.Ui;

/// The face of the one thing this app does: puts changes to the hosts file. It sits above the
/// list, shows what pressing Save would write and any problems found in the file, long before
/// anything reaches Windows. Saving needs permission to write to the protected hosts file; the
/// button itself needs none.
public sealed class PendingPanel : Border
{
    private readonly HostsPage _page;
    private readonly TextBlock _head = Kit.T("", 13.5, null, bold: true, wrap: true);
    private readonly TextBlock _result = Kit.T("", 12.5, Kit.Dim, bold: false, wrap: true);
    private readonly StackPanel _issues = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly ListBox _changes = new() { Style = (Style)Application.Current.FindResource("Rows"), ItemTemplate = (DataTemplate)Application.Current.FindResource("ChangeRow"), ItemContainerStyle = (Style)Application.Current.FindResource("PlainItem"), MaxHeight = 92, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _save = new() { Content = "Save", MinWidth = 110 }, _discard = Kit.Ghost("Discard changes"), _resolve = Kit.Ghost("Settle the conflict…");
    private readonly System.Windows.Shapes.Ellipse _dot = Kit.Dot(Kit.Grey, 9);
    /// <summary>
    /// Text the diff list was last built for. A single NUL character means nothing is shown, so the
    /// first dirty Render builds the diff.
    /// </summary>
    private string _shownFor = "\0";
    /// <summary>
    /// True while a save is awaited; Render keeps Save disabled then, and a second Save call
    /// returns at once.
    /// </summary>
    private bool _saving;
    private static Workspace W => App.Work;

    public PendingPanel(HostsPage page)
    {
        _page = page;
        Background = Kit.Panel;
        BorderBrush = Kit.Line;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(16, 10, 16, 10);

        _save.Click += async (_, _) => await _page.Save();
        _save.ToolTip = "Writes the hosts file (Ctrl+S). Windows asks for permission at that moment.";
        _discard.Click += (_, _) => W.Discard();
        _discard.Margin = _resolve.Margin = new Thickness(0, 0, 8, 0);
        _resolve.Click += (_, _) =>
        {
            // Conflicts are recomputed from the current document at click time, so if none remain
            // the dialog is not opened.
            var list = Validate.Conflicts(W.Doc);
            if (list.Count == 0) return;
            var winner = ConflictDialog.Ask(Window.GetWindow(this), list, "");
            // A null winner means the dialog was dismissed, and the document is left as it is.
            if (winner != null) W.Edit(doc => Validate.Resolve(doc, winner));
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        buttons.Children.Add(_resolve);
        buttons.Children.Add(_discard);
        buttons.Children.Add(_save);
        _dot.Margin = new Thickness(0, 5, 10, 0);
        _dot.VerticalAlignment = VerticalAlignment.Top;

        var top = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        DockPanel.SetDock(_dot, Dock.Left);
        top.Children.Add(buttons);
        top.Children.Add(_dot);
        top.Children.Add(Kit.Stack(3, _head, _result));

        var stack = new StackPanel();
        stack.Children.Add(top);
        stack.Children.Add(_issues);
        stack.Children.Add(_changes);
        Child = stack;
    }

    public void Render()
    {
        bool dirty = W.Dirty;
        int errors = W.Errors, warnings = W.Warnings;
        _save.IsEnabled = dirty && !_saving;
        // Dimming follows only dirtiness; during a save the button stays full strength but
        // disabled.
        _save.Opacity = dirty ? 1 : 0.45;
        _discard.Visibility = dirty ? Visibility.Visible : Visibility.Collapsed;
        _resolve.Visibility = W.Issues.Any(i => i.Conflict) ? Visibility.Visible : Visibility.Collapsed;
        // Errors outrank pending edits: a saved file that still has errors shows Kit.Bad, not
        // Kit.Good.
        _dot.Fill = errors > 0 ? Kit.Bad : dirty ? Kit.Watch : Kit.Good;

        _issues.Children.Clear();
        // Ordering by the bool puts errors before warnings, and Take(3) caps the lines shown.
        foreach (var issue in W.Issues.OrderByDescending(i => i.Error).Take(3))
        {
            var t = Kit.T($"{(issue.Error ? "Error" : "Warning")}, line {issue.Line + 1}: {issue.Message}", 12.5, issue.Error ? Kit.Bad : Kit.Watch, wrap: true);
            t.Cursor = System.Windows.Input.Cursors.Hand;
            t.Margin = new Thickness(19, 2, 0, 0);
            t.MouseLeftButtonUp += (_, _) => _page.SelectLine(issue.Line);
            _issues.Children.Add(t);
        }
        // With 5 issues, three lines are shown and this reads "… and 2 more".
        if (W.Issues.Count > 3)
        {
            var more = Kit.T($"… and {W.Issues.Count - 3} more. Each row with a problem carries a mark; point at it to read why.", 12, Kit.Faint, wrap: true);
            more.Margin = new Thickness(19, 2, 0, 0);
            _issues.Children.Add(more);
        }
        _issues.Visibility = W.Issues.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        if (!dirty)
        {
            _head.Text = "No pending changes. What you see is the hosts file exactly as it is saved.";
            _changes.Visibility = Visibility.Collapsed;
            _changes.ItemsSource = null;
            // Clearing the marker makes a later dirty state rebuild the diff even if its text
            // matches the last one shown.
            _shownFor = "\0";
            return;
        }
        // Clears a previous save outcome once the panel renders again outside a save.
        if (!_saving) Result("");
        // Skips the costly diff when the text is unchanged since the last render.
        if (_shownFor == W.Text) return;
        _shownFor = W.Text;

        var lines = Diff.Texts(W.DiskText, W.Text);
        var rows = ChangeVm.From(lines, 400, out _);
        var count = Diff.Count(lines);
        // Errors take precedence over warnings in the message; if the diff yields no rows, the
        // header says only line endings or trailing spacing differ.
        _head.Text = "Pending, not saved yet: " + count.ToString().ToLowerInvariant() + "."
            + (errors > 0 ? " " + Fmt.N(errors, "error") + " must be put right before this can be saved."
                : warnings > 0 ? " " + Fmt.N(warnings, "warning") + "; warnings do not stop a save." : "")
            + (rows.Count == 0 ? " Only line endings or spacing at the very end differ." : "");
        _changes.ItemsSource = rows;
        _changes.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Result(string text, Brush? color = null) { _result.Text = text; _result.Foreground = color ?? Kit.Dim; _result.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible; }

    public async Task Save()
    {
        if (_saving || !W.Dirty) return;
        _saving = true;
        _save.IsEnabled = false;
        // No waiting message is shown while errors exist.
        Result(W.Errors > 0 ? "" : Paths.TestCopy ? "Saving the test copy…" : "Waiting for the Windows permission prompt…");
        SaveResult r;
        // Exceptions are logged and turned into a SaveResult, so _saving is still reset and Render
        // still runs.
        try { r = await W.Save(); }
        catch (System.Exception e) { Log.Write("Save: " + e); r = new SaveResult { Message = "Something went wrong: " + e.Message }; }
        _saving = false;
        Render();
        // This must come after Render, because Render clears the result text when not saving.
        Result(r.Message, r.Ok ? Kit.Good : r.Declined ? Kit.Watch : Kit.Bad);
    }
}

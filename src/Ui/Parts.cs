using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alias.Core;

namespace Alias.Ui;

/// <summary>One page of the main window.</summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }
    /// <summary>A page that fills the whole area does its own scrolling.</summary>
    public virtual bool Fill => false;
    /// <summary>The page was opened.</summary>
    public virtual void Shown() => Refresh();
    /// <summary>The workspace or the licence changed while the page is open.</summary>
    public abstract void Refresh();
}

/// <summary>A table of elements in star-sized columns. The heads show only when a column has one.</summary>
public class Cells : Grid
{
    private readonly (string Head, double Width, bool Mono)[] _columns;

    public Cells(params (string Head, double Width, bool Mono)[] columns)
    {
        _columns = columns;
        foreach (var c in columns) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Width, GridUnitType.Star) });
        Clear();
    }

    /// <summary>Takes every row out, keeping the heads.</summary>
    protected void Clear()
    {
        Children.Clear();
        RowDefinitions.Clear();
        if (_columns.Any(c => c.Head != "")) Add(_columns.Select(c => (UIElement)Kit.Caption(c.Head)).ToArray());
    }

    public void Add(params UIElement[] cells)
    {
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < cells.Length; i++)
        {
            if (cells[i] is FrameworkElement e) e.Margin = new Thickness(0, 4, 12, 4);
            if (_columns[i].Mono && cells[i] is TextBlock t) t.FontFamily = Kit.Mono;
            SetRow(cells[i], RowDefinitions.Count - 1);
            SetColumn(cells[i], i);
            Children.Add(cells[i]);
        }
    }

    /// <summary>A note across the whole width.</summary>
    public void Empty(string text)
    {
        var note = Kit.T(text, 12.5, Kit.Dim, wrap: true);
        Add(note);
        SetColumnSpan(note, _columns.Length);
    }
}

/// <summary>A table of texts, each coloured by its row and column.</summary>
public sealed class Table(params (string Head, double Width, bool Mono)[] columns) : Cells(columns)
{
    public void SetRows(IEnumerable<string[]> rows, Func<int, int, Brush> color)
    {
        Clear();
        foreach (var (row, r) in rows.Select((row, r) => (row, r)))
            Add(row.Select((text, c) => (UIElement)Kit.T(text, 13, color(r, c), wrap: true)).ToArray());
    }
}

/// <summary>One row of the two-pane diff on the History page: a line number and text on each side.</summary>
public sealed class DiffRowVm
{
    public string OldNo { get; private init; } = "";
    public string Old { get; private init; } = "";
    public Brush OldBack { get; private init; } = Brushes.Transparent;
    public string NewNo { get; private init; } = "";
    public string New { get; private init; } = "";
    public Brush NewBack { get; private init; } = Brushes.Transparent;

    /// <summary>The rows from <paramref name="before"/> to <paramref name="after"/>: the changed ones alone, or the whole file.</summary>
    public static List<DiffRowVm> Build(string before, string after, bool changesOnly, out DiffCount count)
    {
        List<DiffLine> lines = Diff.Texts(before, after);
        count = Diff.Count(lines);
        Brush gone = Kit.Alpha(Kit.Bad, 34), come = Kit.Alpha(Kit.Good, 34);
        return Diff.Pairs(lines).Where(p => p.Changed || !changesOnly).Select(p => new DiffRowVm
        {
            OldNo = p.OldNo == 0 ? "" : p.OldNo.ToString(), Old = p.Old ?? "", OldBack = p.Changed && p.Old is not null ? gone : Brushes.Transparent,
            NewNo = p.NewNo == 0 ? "" : p.NewNo.ToString(), New = p.New ?? "", NewBack = p.Changed && p.New is not null ? come : Brushes.Transparent,
        }).ToList();
    }
}

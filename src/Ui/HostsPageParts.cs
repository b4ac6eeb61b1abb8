using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Alias.Core;

using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace Alias.Ui;

/// <summary>One row of the grid.</summary>
public sealed class RowVm
{
    readonly HostsPage _page;
    bool _on;

    public RowVm(HostsPage page, int index, HostLine line, string group, Issue issue)
    {
        _page = page; Index = index; Line = line; _on = line.On;
        // Names are joined with two spaces so separate names stand apart in the grid.
        Ip = line.Ip; Names = string.Join("  ", line.Names); Comment = line.Comment; Group = group;
        Fade = line.On ? 1.0 : 0.5;
        IpBrush = line.Kind == LineKind.Invalid ? Kit.Bad : Kit.Fg;

        if (issue != null)
        {
            Tip = issue.Message;
            // Errors and warnings get different glyphs and colours; lines without an issue keep an
            // empty mark and transparent brush.
            Mark = issue.Error ? "\uEA39" : "\uE7BA";
            MarkBrush = issue.Error ? Kit.Bad : Kit.Watch;
        }
    }

    public int Index { get; }
    public HostLine Line { get; }
    public string Ip { get; }
    public string Names { get; }
    public string Comment { get; }
    public string Group { get; }

    public string Mark { get; } = "";
    public Brush MarkBrush { get; } = Brushes.Transparent;

    /// <summary>Reads faded, not greyed out. A greyed pill stops looking like a button, and the switch has to.</summary>
    public double Fade { get; }

    public Brush IpBrush { get; }

    public string Tip { get; }

    /// <summary>Bound two-way: clicking the pill is the whole interaction for turning a line on or off.</summary>
    public bool On
    {
        get => _on;
        // Ignores setting the current value, so binding refreshes do not toggle the line again.
        set { if (value == _on) return; _on = value; _page.Toggle(this, value); }
    }
}

/// <summary>What Changes lists.</summary>
public sealed class ChangeVm
{
    public ChangeVm(string what, string no, string text, Brush ink, Brush back) { What = what; No = no; Text = text; Ink = ink; Back = back; }

    public string What { get; }
    public string No { get; }
    public string Text { get; }
    public Brush Ink { get; }
    public Brush Back { get; }

    /// <summary>
    /// The diff already arrives reordered so each run of edits reads as one block: everything gone, then
    /// everything that came in its place. Splitting back on runs of one op reproduces the same groups in
    /// the same order, so a removed line and the line that replaced it always land in the same pass.
    /// </summary>
    public static List<ChangeVm> From(List<DiffLine> lines, int cap, out int total)
    {
        var rows = new List<ChangeVm>();
        var gone = new List<DiffLine>();
        var come = new List<DiffLine>();
        Brush red = Kit.Alpha(Kit.Bad, 34), green = Kit.Alpha(Kit.Good, 34), amber = Kit.Alpha(Kit.Watch, 30);

        // Flushes one run of edits: removals and additions pair up in order as changes, and extras
        // become plain removes or adds. For 3 gone and 1 come this gives one was/now pair and two
        // removes.
        void Close()
        {
            int paired = Math.Min(gone.Count, come.Count);
            for (int i = 0; i < paired; i++)
            {
                rows.Add(new ChangeVm("Change: was", gone[i].OldNo.ToString(), Shown(gone[i].Text), Kit.Watch, amber));
                rows.Add(new ChangeVm("now", come[i].NewNo.ToString(), Shown(come[i].Text), Kit.Watch, amber));
            }
            for (int i = paired; i < gone.Count; i++) rows.Add(new ChangeVm("Remove", gone[i].OldNo.ToString(), Shown(gone[i].Text), Kit.Bad, red));
            for (int i = paired; i < come.Count; i++) rows.Add(new ChangeVm("Add", come[i].NewNo.ToString(), Shown(come[i].Text), Kit.Good, green));
            gone.Clear(); come.Clear();
        }

        foreach (var l in lines)
        {
            // An unchanged line ends the current run; unchanged lines themselves are never listed.
            if (l.Op == DiffOp.Same) Close();
            else if (l.Op == DiffOp.Remove) gone.Add(l);
            else come.Add(l);
        }
        // Flushes a run that reaches the end of the diff.
        Close();

        // The total counts display rows, with a change counting as two, taken before the cap.
        total = rows.Count;
        // Past the cap one summary row is added, so the list can hold cap + 1 rows.
        if (rows.Count > cap)
        {
            rows.RemoveRange(cap, rows.Count - cap);
            rows.Add(new ChangeVm("", "", $"… and {total - cap:N0} more lines. The History page shows a saved version in full.", Kit.Dim, Brushes.Transparent));
        }
        return rows;
    }

    /// <summary>A blank line reads as nothing at all, which is first impression for a list that exists to be read.</summary>
    static string Shown(string text) => text.Trim() == "" ? "(blank line)" : text;
}

/// <summary>
/// Colours each line the editor draws by how HostLine.Parse classifies it, so the colours cannot
/// disagree with what the parser accepts.
/// </summary>
sealed class HostsColorizer : DocumentColorizingTransformer
{
    static readonly Typeface Bold = new Typeface(Kit.Mono, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    protected override void ColorizeLine(DocumentLine line)
    {
        // Empty lines have nothing to colour, and it skips parsing them.
        if (line.Length == 0) return;
        string text = CurrentContext.Document.GetText(line);
        // Parses the line alone, so colours depend only on its own text, not on neighbouring lines
        // or profiles.
        var parsed = HostLine.Parse(text, "");
        int start = line.Offset, len = text.Length;

        switch (parsed.Kind)
        {
            case LineKind.Comment:
                Tint(0, len, Kit.Good);
                break;
            case LineKind.Begin: case LineKind.End:
                Tint(0, len, Kit.Accent, bold: true);
                break;
            case LineKind.Disabled:
                Tint(0, len, Kit.Faint);
                break;
            case LineKind.Entry:
                Tint(parsed.IpStart, parsed.IpEnd, Kit.Accent);
                // A trailing comment on an entry gets comment colour from the '#' to the end of
                // the line.
                if (parsed.HashAt >= 0) Tint(parsed.HashAt, len, Kit.Good);
                break;
            case LineKind.Invalid:
                // The whole part before any comment is red, not just the address.
                Tint(0, parsed.HashAt >= 0 ? parsed.HashAt : len, Kit.Bad);
                if (parsed.HashAt >= 0) Tint(parsed.HashAt, len, Kit.Good);
                break;
        }
        void Tint(int a, int b, Brush brush, bool bold = false)
        {
            // Empty or reversed ranges are skipped, e.g. an Invalid line that starts with '#' has
            // nothing before the comment.
            if (b <= a) return;
            ChangeLinePart(start + a, start + b, e =>
            {
                e.TextRunProperties.SetForegroundBrush(brush);
                if (bold) e.TextRunProperties.SetTypeface(Bold);
            });
        }
    }
}

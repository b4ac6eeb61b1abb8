using System;
using System.Collections.Generic;
using System.Linq;

namespace Alias.Core;

public sealed class Settings
{
    public string Theme { get; set; } = "system";
    public bool NotifyChanges { get; set; } = true;
}

public sealed class Profile
{
    public long Id;
    public string Name = "";
    public string Body = "";
    public bool Active;
    public string Source = "";
    public long Created;
}

public sealed class FileVersion
{
    public long Id;
    public long Ts;
    public int Size;
    public int Added;
    public int Removed;
    public int Changed;
    public string Source = "";
    public string Summary = "";
    public string Sha = "";
}

/// <summary>
/// One edit that reached the hosts file without going through Alias.
/// </summary>
public sealed class ExternalChange
{
    public long Ts { get; set; }
    public string BeforeSha { get; set; } = "";
    public string AfterSha { get; set; } = "";
    public bool WhileClosed { get; set; }
    public string Summary { get; set; } = "";
    public string Sample { get; set; } = "";
}

/// <summary>
/// One line of a diff. <paramref name="OldNo"/> and <paramref name="NewNo"/> are
/// 1-based line numbers, 0 on the side the line is not on.
/// </summary>
public sealed record DiffLine(DiffOp Op, string Text, int OldNo, int NewNo);

/// <summary>
/// One row of a two-pane diff. <see cref="Old"/>/<see cref="New"/> are null on the
/// side that has nothing to show; <see cref="Changed"/> is derived unless the row is set as changed.
/// </summary>
public sealed record DiffPair(int OldNo, string? Old, int NewNo, string? New)
{
    /// <summary>
    /// A padded row compares a text with null and so counts as changed, while a Same row holds one
    /// text on both sides. A row paired within a run of changes is set as changed, since its two
    /// lines can differ in their endings alone.
    /// </summary>
    public bool Changed { get; init; } = Old != New;
}

public sealed record DiffCount(int Added, int Removed, int Changed)
{
    public bool Any => Added + Removed + Changed > 0;
    public override string ToString()
    {
        var parts = new List<string>();
        if (Added > 0) parts.Add($"{Fmt.N(Added, "line")} added");
        if (Removed > 0) parts.Add($"{Fmt.N(Removed, "line")} removed");
        if (Changed > 0) parts.Add($"{Fmt.N(Changed, "line")} changed");
        // Pluralising is left to Fmt.N; parts appear in the order added, removed, changed.
        return parts.Count > 0 ? string.Join(", ", parts) : "No lines changed";
    }
}

public static class Diff
{
    const int Cap = 3000;

    public static (string[] Keys, string[] Shown) Split(string text)
    {
        var doc = HostsDoc.Parse(text);
        return (doc.Lines.Select(l => l.Raw + l.Eol).ToArray(), doc.Lines.Select(l => l.Raw).ToArray());
    }

    /// <summary>
    /// Line diff of two texts: lines are compared with their line endings and
    /// shown without them.
    /// </summary>
    public static List<DiffLine> Texts(string before, string after)
    {
        var (os, oshow) = Split(before);
        var (ns, nshow) = Split(after);

        // A common prefix and suffix is held back from the comparison: on a
        // large file most of it is identical.
        int head = 0;
        while (head < os.Length && head < ns.Length && os[head] == ns[head]) head++;
        int tail = 0;
        // The tail is bounded by what the head left, so the two never overlap; for two equal files
        // head takes everything and tail is zero.
        while (tail < os.Length - head && tail < ns.Length - head
               && os[os.Length - 1 - tail] == ns[ns.Length - 1 - tail]) tail++;

        var lines = new List<DiffLine>(Math.Max(os.Length, ns.Length) + 16);
        for (int i = 0; i < head; i++) lines.Add(new DiffLine(DiffOp.Same, oshow[i], i + 1, i + 1));
        foreach (var (op, a, b) in Myers(os, head, os.Length - tail, ns, head, ns.Length - tail))
        {
            lines.Add(op switch
            {
                DiffOp.Same => new DiffLine(op, oshow[a], a + 1, b + 1),
                DiffOp.Remove => new DiffLine(op, oshow[a], a + 1, 0),
                _ => new DiffLine(op, nshow[b], 0, b + 1),
            });
        }
        for (int i = 0; i < tail; i++)
        {
            int oi = os.Length - tail + i, ni = ns.Length - tail + i;
            lines.Add(new DiffLine(DiffOp.Same, oshow[oi], oi + 1, ni + 1));
        }
        return lines;
    }

    /// <summary>Myers over keys; past <see cref="Cap"/> edits the whole range is shown as removed and added.</summary>
    static List<(DiffOp Op, int A, int B)> Myers(string[] a, int a0, int a1, string[] b, int b0, int b1)
    {
        int n = a1 - a0, m = b1 - b0;
        var ops = new List<(DiffOp, int, int)>(n + m);
        void Coarse()
        {
            for (int i = 0; i < n; i++) ops.Add((DiffOp.Remove, a0 + i, -1));
            for (int j = 0; j < m; j++) ops.Add((DiffOp.Add, -1, b0 + j));
        }
        // With one side empty there is nothing to match, and the coarse listing is exact.
        if (n == 0 || m == 0) { Coarse(); return ops; }

        // Edits are capped so the trace stays bounded; a file needing more than Cap edits falls
        // back to the coarse remove-then-add listing.
        int max = Math.Min(n + m, Cap);
        int off = max + 1;
        var v = new int[2 * max + 3];
        var trace = new List<int[]>();
        int d = -1;
        for (int e = 0; e <= max && d < 0; e++)
        {
            var snap = new int[2 * e + 3];
            // The snapshot taken before round e holds diagonals -e-1 to e+1, which the backtrack
            // reads as the state round e started from.
            Array.Copy(v, off - e - 1, snap, 0, snap.Length);
            trace.Add(snap);
            for (int k = -e; k <= e; k += 2)
            {
                // Step down from the diagonal above when it reaches further, otherwise right from
                // the one below; at the edges of the band only one neighbour exists.
                int x = k == -e || (k != e && v[off + k - 1] < v[off + k + 1]) ? v[off + k + 1] : v[off + k - 1] + 1;
                int y = x - k;
                while (x < n && y < m && a[a0 + x] == b[b0 + y]) { x++; y++; }
                v[off + k] = x;
                if (x >= n && y >= m) { d = e; break; }
            }
        }
        if (d < 0) { Coarse(); return ops; }

        int x2 = n, y2 = m;
        for (int d2 = d; d2 > 0; d2--)
        {
            var pv = trace[d2];
            int k = x2 - y2;
            int po = d2 + 1;
            // Repeats the forward choice on the saved snapshot, so the path is rebuilt the way it
            // was found.
            int prevk = k == -d2 || (k != d2 && pv[po + k - 1] < pv[po + k + 1]) ? k + 1 : k - 1;
            int prevx = pv[po + prevk];
            int prevy = prevx - prevk;
            // Walk back along the diagonal to its start, emitting matched lines; ops come out
            // last-first and are reversed below.
            while (x2 > prevx && y2 > prevy) { x2--; y2--; ops.Add((DiffOp.Same, a0 + x2, b0 + y2)); }
            if (x2 == prevx) { y2--; ops.Add((DiffOp.Add, -1, b0 + y2)); }
            else { x2--; ops.Add((DiffOp.Remove, a0 + x2, -1)); }
        }
        // Lines matched before the first edit still remain once every edit is undone.
        while (x2 > 0 && y2 > 0) { x2--; y2--; ops.Add((DiffOp.Same, a0 + x2, b0 + y2)); }
        ops.Reverse();
        return ops;
    }

    /// <summary>
    /// Counts coalesce within a modified run: a removal and an addition in the
    /// same run between unchanged lines count as one changed line, because in a
    /// two-column display those two lines sit side by side.
    /// </summary>
    public static DiffCount Count(List<DiffLine> lines)
    {
        int added = 0, removed = 0, changed = 0;
        int leftRun = 0, rightRun = 0;
        void Close()
        {
            // A run of 3 removals then 2 additions gives 2 changed and 1 removed.
            int pair = Math.Min(leftRun, rightRun);
            changed += pair; removed += leftRun - pair; added += rightRun - pair;
            leftRun = rightRun = 0;
        }
        foreach (var l in lines)
        {
            // Only an unchanged line ends a run, so removals and additions interleaved in one run
            // still pair up.
            if (l.Op == DiffOp.Same) Close();
            else if (l.Op == DiffOp.Remove) leftRun++;
            else rightRun++;
        }
        Close();
        return new DiffCount(added, removed, changed);
    }

    /// <summary>
    /// One row per line for a two-pane view: within a run of changes each removal
    /// is put beside the addition at the same position, so the rows agree with
    /// the counts.
    /// </summary>
    public static List<DiffPair> Pairs(List<DiffLine> lines)
    {
        var rows = new List<DiffPair>(lines.Count);
        var gone = new List<DiffLine>();
        var come = new List<DiffLine>();
        void Close()
        {
            // The shorter side of the run is padded with empty cells.
            int n = Math.Max(gone.Count, come.Count);
            // Rows pair by position within the run: with 2 removals and 3 additions the third row
            // has an empty left cell with number 0.
            for (int i = 0; i < n; i++)
                rows.Add(new DiffPair(i < gone.Count ? gone[i].OldNo : 0, i < gone.Count ? gone[i].Text : null,
                                      i < come.Count ? come[i].NewNo : 0, i < come.Count ? come[i].Text : null) { Changed = true });
            gone.Clear(); come.Clear();
        }
        foreach (var l in lines)
        {
            if (l.Op == DiffOp.Same) { Close(); rows.Add(new DiffPair(l.OldNo, l.Text, l.NewNo, l.Text)); }
            else if (l.Op == DiffOp.Remove) gone.Add(l);
            else come.Add(l);
        }
        Close();
        return rows;
    }

    /// <summary>
    /// Up to <paramref name="take"/> of the added or removed non-blank lines,
    /// each cut at 70 characters.
    /// </summary>
    public static string Sample(List<DiffLine> lines, int take = 3)
    {
        // Blank lines are skipped before Take, so they never use up the limit; the sample follows
        // diff order, not counts.
        var shown = lines.Where(l => l.Op != DiffOp.Same && l.Text.Trim() != "")
                         .Take(take).Select(l => (l.Op == DiffOp.Add ? "+ " : "− ")
                             + (l.Text.Length > 70 ? l.Text[..70] + "…" : l.Text));
        return string.Join("\n", shown);
    }
}

/// <summary>A problem found on one line of the file; <paramref name="Line"/> is 0-based.</summary>
public sealed record Issue(bool Error, int Line, string Message, bool Conflict);

/// <summary>One line that gives a name its address, and the profile it is in ("" for none).</summary>
public sealed record Side(string Group, string Ip, int Line);

/// <summary>A name that profiles send to different addresses.</summary>
public sealed record Conflict(string Name, List<Side> Sides);

/// <summary>What came of a write to the hosts file.</summary>
public sealed class SaveResult
{
    public bool Ok { get; set; }
    /// <summary>"" when nothing stood in the way, else why: "locked", "invalid", "blocked", "changed", "conflict", "declined", "cancelled".</summary>
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public List<Conflict> Conflicts { get; set; } = [];
    /// <summary>The Windows permission prompt was refused.</summary>
    public bool Declined { get; set; }
    /// <summary>The steps the write took, one line each.</summary>
    public List<string> Log { get; set; } = [];
    public bool PermissionsKept { get; set; }
    public string Lookup { get; set; } = "";
}

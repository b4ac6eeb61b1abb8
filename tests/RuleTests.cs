/*
 * Covers the rule layer: Validate.Check lists problems per line, Validate.Conflicts finds names
 * that groups point at different addresses, Validate.Resolve settles them for one profile, Diff
 * compares texts line by line and counts changes, and ImportPreview turns a foreign list into a
 * block body with counts of what it left out. Documents are built from literals, so line indexes
 * in the expectations are zero-based positions in that text.
 */
using Alias.Core;
using Xunit;

namespace Alias.Tests;

/// <summary>The problems found in a file, the conflicts between profiles, and settling them.</summary>
public sealed class ValidateTests
{
    /// <summary>
    /// Wraps rows in real marker lines and ends with LF, so several blocks join into one file.
    /// </summary>
    static string Block(string name, params string[] lines) =>
        string.Join("\n", [HostLine.BeginText(name), .. lines, HostLine.EndText(name)]) + "\n";

    [Fact]
    public void Check_finds_each_problem_on_its_line_worst_first()
    {
        // Rows: a.test, a bad name, a.test spelled differently at another address, an exact repeat
        // of the first, ten names on one row, a.test over IPv6, and a begin with no end.
        var doc = HostsDoc.Parse("1.1.1.1 a.test\n1.1.1.2 bad!\n2.2.2.2 A.test.\n1.1.1.1 a.test\n" +
            "3.3.3.3 " + string.Join(" ", Enumerable.Range(0, 10).Select(i => $"n{i}.test")) + "\n::1 a.test\n" + HostLine.BeginText("Lost") + "\n");
        var issues = Validate.Check(doc, TextCodec.Utf8);
        // Pairs are line index and whether it is an error; errors sort before warnings on a line,
        // and the IPv6 row gives nothing.
        Assert.Equal([(0, true), (1, true), (2, true), (3, true), (3, false), (4, false), (6, false)], issues.Select(i => (i.Line, i.Error)));
        // Messages count lines from one, and A.test. is keyed as the same name as a.test.
        Assert.Equal("a.test points to two different addresses: 1.1.1.1 (line 1) and 2.2.2.2 (line 3). Windows would use the first and ignore the other.", issues[0].Message);
        // This is the warning on the repeated row.
        Assert.Equal("a.test → 1.1.1.1 is already on line 1. This line repeats it.", issues[4].Message);
        // No profiles are involved, so nothing is a conflict.
        Assert.All(issues, i => Assert.False(i.Conflict));

        // The euro sign cannot be written as Latin-1, an error on that line.
        var latin = Validate.Check(HostsDoc.Parse("1.1.1.1 a.test # €\n"), TextCodec.Latin1);
        Assert.Equal((0, true), (latin.Single().Line, latin.Single().Error));
    }

    [Fact]
    public void A_disagreement_between_profiles_is_a_conflict_and_one_inside_a_profile_is_not()
    {
        // Loose rows set a.test and b.test, P gives a.test another address and c.test two of its
        // own, and Q gives b.test another address.
        var doc = HostsDoc.Parse("1.1.1.1 a.test b.test\n" + Block("P", "2.2.2.2 a.test", "3.3.3.3 c.test", "4.4.4.4 c.test") + Block("Q", "5.5.5.5 b.test"));
        var conflicts = Validate.Conflicts(doc);
        // c.test is absent: a disagreement inside one profile is no conflict.
        Assert.Equal(["a.test", "b.test"], conflicts.Select(c => c.Name));
        // A Side is the group, empty for loose rows, with address and line index.
        Assert.Equal([new Side("", "1.1.1.1", 0), new Side("P", "2.2.2.2", 2)], conflicts[0].Sides);
        var flagged = Validate.Check(doc).Where(i => i.Conflict).Select(i => i.Line);
        Assert.Equal([0, 0, 2, 7], flagged);
    }

    [Fact]
    public void Resolve_switches_off_only_the_losing_names()
    {
        // a.test clashes between loose rows and P, c.test among loose rows, P and Q, and d.test
        // only between Q and R.
        var doc = HostsDoc.Parse("1.1.1.1 a.test b.test # mine\n9.9.9.9 c.test\n" + Block("P", "2.2.2.2 a.test", "8.8.8.8 c.test") +
            Block("Q", "7.7.7.7 c.test", "6.6.6.6 d.test") + Block("R", "5.5.5.5 d.test"));
        // Resolving for P, matched without case, switches off three losers: loose a.test, loose
        // c.test and Q's c.test.
        Assert.Equal(3, Validate.Resolve(doc, "p"));
        // The losing a.test is split off its shared row into a new disabled line with a tab, while
        // b.test keeps the row and its comment; P is untouched.
        Assert.StartsWith("1.1.1.1 b.test # mine\n# 1.1.1.1\ta.test\n# 9.9.9.9 c.test\n# >>> Alias profile: P >>>\n2.2.2.2 a.test\n8.8.8.8 c.test\n", doc.Serialize());
        // Q loses its c.test row whole but keeps d.test.
        Assert.Contains("\n# 7.7.7.7 c.test\n6.6.6.6 d.test\n", doc.Serialize());
        // A conflict that the winner takes no part in is left for the user.
        Assert.Equal([("Q", "6.6.6.6"), ("R", "5.5.5.5")], Validate.Conflicts(doc).Single().Sides.Select(s => (s.Group, s.Ip)));
    }
}

/// <summary>The line diff behind History and the pending changes.</summary>
public sealed class DiffTests
{
    [Fact]
    public void Texts_lists_each_line_with_its_numbers_on_both_sides()
    {
        // Numbers count from one, and zero marks the side a line is not on.
        var lines = Diff.Texts("a\nb\nc\nd\n", "a\nX\nc\nd\ne\n");
        Assert.Equal([(DiffOp.Same, "a", 1, 1), (DiffOp.Remove, "b", 2, 0), (DiffOp.Add, "X", 0, 2), (DiffOp.Same, "c", 3, 3),
            (DiffOp.Same, "d", 4, 4), (DiffOp.Add, "e", 0, 5)], lines.Select(l => (l.Op, l.Text, l.OldNo, l.NewNo)));
        // Only a line ending differs, and that is a change too.
        Assert.Equal(new DiffCount(0, 0, 1), Diff.Count(Diff.Texts("a\nb\n", "a\r\nb\n")));
        // With nothing changed, the text says so instead of giving zero counts.
        Assert.Equal("No lines changed", Diff.Count(Diff.Texts("a\n", "a\n")).ToString());
    }

    [Fact]
    public void A_run_of_removals_and_additions_pairs_up_as_changes()
    {
        var lines = Diff.Texts("k\n1\n2\n3\nk\n", "k\nA\nB\nk\n");
        var count = Diff.Count(lines);
        // DiffCount is added, removed, changed; two removals pair with two additions as changes,
        // leaving one removal.
        Assert.Equal(new DiffCount(0, 1, 2), count);
        Assert.Equal("1 line removed, 2 lines changed", count.ToString());
        // A change puts old and new on one row; the unpaired removal has new number 0 and null
        // text.
        Assert.Equal([(1, "k", 1, "k"), (2, "1", 2, "A"), (3, "2", 3, "B"), (4, "3", 0, null), (5, "k", 4, "k")],
            Diff.Pairs(lines).Select(p => (p.OldNo, p.Old, p.NewNo, p.New)));
        // Sample gives only the first two differing lines, each marked as a removal.
        Assert.Equal("− 1\n− 2", Diff.Sample(lines, 2));
    }

    [Fact]
    public void Texts_past_the_edit_cap_still_list_every_line()
    {
        // Every line differs, so the edit script is as long as both texts together.
        string before = string.Concat(Enumerable.Range(0, 4000).Select(i => $"a{i}\n"));
        string after = string.Concat(Enumerable.Range(0, 4000).Select(i => $"b{i}\n"));
        var count = Diff.Count(Diff.Texts(before, after));
        // Past the cap the 4000 lines still all appear, paired as changes.
        Assert.Equal(new DiffCount(0, 0, 4000), count);
    }
}

/// <summary>What an imported hosts list would make, before anything is made.</summary>
public sealed class ImportPreviewTests
{
    [Fact]
    public void Read_keeps_what_works_and_counts_what_it_leaves_out()
    {
        var p = ImportPreview.Read("127.0.0.1 localhost\n::1 ip6-localhost localhost.\n1.2.3.4 a.test A.test. b.test\n1.2.3.4 b.test\n" +
            "not a line\n# 5.5.5.5 off.test\n# 6.6.6.6 localhost\n# words\n0.0.0.0 " + string.Join(" ", Enumerable.Range(0, 20).Select(i => $"n{i}.test")) + " # why\n", "src");
        // Skipped counts only not a line, while plain comments such as # words are dropped
        // uncounted; the two repeats are A.test. and the second b.test.
        Assert.Equal((4, 22, 1, 3, 2, 1, false), (p.Entries, p.Names, p.Skipped, p.System, p.Repeats, p.Off, p.Large));
        Assert.Equal(["not a line"], p.SkippedSamples);
        // The body uses CRLF and a tab after the address, keeps the disabled row, and splits the
        // twenty names into rows of at most nine, the comment staying on the first.
        Assert.Equal("1.2.3.4\ta.test b.test\r\n# 5.5.5.5\toff.test\r\n0.0.0.0\tn0.test n1.test n2.test n3.test n4.test n5.test n6.test n7.test n8.test # why\r\n" +
            "0.0.0.0\tn9.test n10.test n11.test n12.test n13.test n14.test n15.test n16.test n17.test\r\n0.0.0.0\tn18.test n19.test\r\n", p.Body);
        Assert.Equal(4, p.First.Count);
        // Exactly LargeList rows already counts as large.
        Assert.True(ImportPreview.Read(string.Concat(Enumerable.Range(0, Validate.LargeList).Select(i => $"0.0.0.0 n{i}.test\n")), "").Large);
    }
}

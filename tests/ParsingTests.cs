/*
 * Pins down the text layer with xUnit facts: how HostLine sorts, switches and edits one line, how
 * Hosts judges addresses and names, how HostsDoc splits a file into lines and profile blocks, and
 * how TextCodec turns bytes into text and back. Each fact parses a literal, calls one operation
 * and compares the result with an exact string or tuple, so spacing and line endings are part of
 * what is checked. No state is shared; every document is built fresh.
 */
using System.Text;
using Alias.Core;
using Xunit;

namespace Alias.Tests;

/// <summary>The rules for one line: what it is, switching it, editing it, and what counts as an address and a name.</summary>
public sealed class HostLineTests
{
    [Fact]
    public void Parse_tells_each_kind_of_line()
    {
        // Spaces and a tab alone count as blank.
        Assert.Equal(LineKind.Blank, HostLine.Parse(" \t", "\n").Kind);
        Assert.Equal(LineKind.Entry, HostLine.Parse("1.2.3.4 a.test b.test # note", "\n").Kind);
        // Spaces before and after the hash are allowed, a tab may separate address and name, and
        // the comment comes back without its hash or padding.
        var off = HostLine.Parse("  #  1.2.3.4\ta.test # note", "\n");
        Assert.Equal((LineKind.Disabled, "1.2.3.4", "note"), (off.Kind, off.Ip, off.Comment));
        // A commented line is a row only when all of it would be a valid one.
        var comment = HostLine.Parse("# 1.2.3.4 bad_name!", "\n");
        // So this commented line yields no address and no names at all, not a partial row.
        Assert.Equal((LineKind.Comment, "", 0), (comment.Kind, comment.Ip, comment.Names.Count));
        // An address with nothing after it is not a full row either, so it also stays a comment.
        Assert.Equal(LineKind.Comment, HostLine.Parse("# 1.2.3.4", "\n").Kind);
        // On a line that is on, the same case is a Problem, because text after the hash is comment
        // and never counts as a name.
        Assert.Equal("There is an address but no host name after it.", HostLine.Parse("1.2.3.4 # a.test", "").Problem);
        // An octet of 256 is out of range, so the address itself is the problem.
        Assert.Equal("\"1.2.3.256\" is not an IP address.", HostLine.Parse("1.2.3.256 a.test", "").Problem);
        // Names are checked one by one, so a valid first name does not hide a bad second one.
        Assert.StartsWith("\"-a.test\" is not a valid host name", HostLine.Parse("1.2.3.4 a.test -a.test", "").Problem);
        // The profile name is trimmed of the spaces around it, but the space inside it is kept.
        var begin = HostLine.Parse(" # >>> Alias profile:  Dev work >>>", "");
        Assert.Equal((LineKind.Begin, "Dev work"), (begin.Kind, begin.Marker));
        Assert.Equal(LineKind.End, HostLine.Parse("# <<< Alias profile: Dev <<<", "").Kind);
        // A marker with an empty name is not a marker and stays a comment.
        Assert.Equal(LineKind.Comment, HostLine.Parse("# >>> Alias profile:  >>>", "").Kind);
    }

    [Fact]
    public void Switching_off_and_on_again_gives_back_the_same_line()
    {
        // Leading, inner and trailing spaces are all uneven, so the round trip shows nothing is
        // normalised.
        const string raw = "  1.2.3.4   a.test  # note ";
        string off = HostLine.Parse(raw, "").Switched(false);
        // Switching off only puts a hash and one space in front of the untouched text.
        Assert.Equal("# " + raw, off);
        Assert.Equal(raw, HostLine.Parse(off, "").Switched(true));
        // A hash with no space after it is removed too.
        Assert.Equal("1.2.3.4 a.test", HostLine.Parse("#1.2.3.4 a.test", "").Switched(true));
        // A comment that is not a row, and a row already on, come back unchanged.
        Assert.Equal("# just a comment", HostLine.Parse("# just a comment", "").Switched(true));
        Assert.Equal("1.2.3.4 a.test", HostLine.Parse("1.2.3.4 a.test", "").Switched(true));
    }

    [Fact]
    public void Editing_keeps_the_lines_own_spacing()
    {
        // The gaps before the address, between names and before the comment differ in width to
        // show which survive each edit.
        var line = HostLine.Parse("  10.0.0.1   a.test  b.test   # hi  ", "");
        // Changing only the address keeps every other character, trailing spaces included.
        Assert.Equal("  10.0.0.2   a.test  b.test   # hi  ", line.Edited("10.0.0.2", ["a.test", "b.test"], "hi"));
        // New names are joined by single spaces while the gaps around them stay; the new comment
        // loses the old trailing spaces.
        Assert.Equal("  10.0.0.1   c.test d.test   # new", line.Edited("10.0.0.1", ["c.test", "d.test"], "new"));
        // An empty comment removes the hash and the spaces before it.
        Assert.Equal("  10.0.0.1   a.test  b.test", line.Edited("10.0.0.1", ["a.test", "b.test"], ""));
        // A disabled row stays disabled when edited, and the new comment is added after one space
        // and a hash.
        Assert.Equal("# 1.1.1.1 a.test # why", HostLine.Parse("# 1.1.1.1 a.test", "").Edited("1.1.1.1", ["a.test"], "why"));
        // A line that was not a row is written afresh, switched on.
        Assert.Equal("1.1.1.1\ta.test", HostLine.Parse("# words", "").Edited("1.1.1.1", ["a.test"], ""));
    }

    [Fact]
    public void Addresses_and_names_follow_what_Windows_reads()
    {
        // Both an IPv4 and an IPv6 address count.
        Assert.True(Hosts.IsIp("0.0.0.0"));
        Assert.True(Hosts.IsIp("fe80::1"));
        // A leading zero, three parts, non-ASCII digits and a port suffix are each refused.
        Assert.False(Hosts.IsIp("01.2.3.4"));
        Assert.False(Hosts.IsIp("1.2.3"));
        Assert.False(Hosts.IsIp("\u0661.\u0662.\u0663.\u0664"));
        Assert.False(Hosts.IsIp("1.2.3.4:80"));
        // IpKey gives one spelling per address, so 0:0::1 and ::1 compare equal.
        Assert.Equal("::1", Hosts.IpKey("0:0::1"));
        // NameKey lowercases and drops the trailing dot, so both spellings are one name.
        Assert.Equal("example.com", Hosts.NameKey("Example.COM."));

        // Null means no problem: underscores and a trailing dot pass.
        Assert.Null(Hosts.NameProblem("a_b.test."));
        // Each reason is a sentence fragment that follows the quoted name in a line's Problem.
        Assert.Equal("it has an empty part between two dots.", Hosts.NameProblem("a..test"));
        Assert.Equal("it is empty.", Hosts.NameProblem("."));
        Assert.Equal("Windows does not accept wildcards in the hosts file.", Hosts.NameProblem("*.test"));
        Assert.Equal("it looks like an address, not a name.", Hosts.NameProblem("1.2.3.4"));
        Assert.Equal("a part starts or ends with a hyphen.", Hosts.NameProblem("a-.test"));
        // Non-ASCII letters are refused rather than converted.
        Assert.StartsWith("it has characters outside a-z", Hosts.NameProblem("bücher.test"));
        // The 63 limit is per dot-separated part, so 64 letters fail.
        Assert.Equal("one part is longer than 63 characters.", Hosts.NameProblem(new string('a', 64) + ".test"));
    }
}

/// <summary>The whole file: lines kept exactly, their endings, and the profile blocks.</summary>
public sealed class HostsDocTests
{
    [Fact]
    public void Parse_keeps_every_ending_and_the_file_comes_back_exactly()
    {
        // CRLF, LF, a lone CR, an empty line, and a last line with no ending.
        const string text = "a\r\nb\nc\rd\n\ne";
        var doc = HostsDoc.Parse(text);
        // Each line keeps its own ending; the last is empty because the text stops without one.
        Assert.Equal(["\r\n", "\n", "\r", "\n", "\n", ""], doc.Lines.Select(l => l.Eol));
        Assert.Equal(text, doc.Serialize());
        // DefaultEol is the most used ending: three LF here.
        Assert.Equal("\n", doc.DefaultEol);
        // With one LF and one CRLF the tie goes to CRLF, and two CRs beat one LF.
        Assert.Equal("\r\n", HostsDoc.Parse("a\nb\r\n").DefaultEol);
        Assert.Equal("\r", HostsDoc.Parse("a\rb\rc\n").DefaultEol);
        // Empty text gives no lines, not one empty line.
        Assert.Empty(HostsDoc.Parse("").Lines);
    }

    [Fact]
    public void A_block_added_and_removed_leaves_the_file_as_it_was()
    {
        var doc = HostsDoc.Parse("1.1.1.1 a.test\nb");
        // The body has CRLF endings and holds a begin marker of its own.
        doc.AddBlock("Dev", "2.2.2.2 dev.test\r\n# >>> Alias profile: X >>>\r\n");
        // The last line first gets the default ending, an empty line leads into the block, the
        // body keeps its CRLF, and its marker gains a second hash so it opens no block.
        Assert.Equal("1.1.1.1 a.test\nb\n\n# >>> Alias profile: Dev >>>\n2.2.2.2 dev.test\r\n## >>> Alias profile: X >>>\r\n# <<< Alias profile: Dev <<<",
            doc.Serialize());
        Assert.Equal(["Dev"], doc.Blocks().Select(b => b.Name));
        // Names match without case, so this replaces the body of Dev rather than making a second
        // block.
        doc.AddBlock("dev", "3.3.3.3 other.test");
        // The body comes back with the default ending added to its last line.
        Assert.Equal("3.3.3.3 other.test\n", doc.Body(doc.FindBlock("DEV")!));
        // The block goes together with the empty line and the ending added before it, so the file
        // is as it was.
        Assert.True(doc.RemoveBlock("Dev"));
        Assert.Equal("1.1.1.1 a.test\nb", doc.Serialize());
        // Nothing is left to remove, so false.
        Assert.False(doc.RemoveBlock("Dev"));
    }

    [Fact]
    public void Blocks_pair_a_begin_with_the_end_just_after_it()
    {
        // BeginText and EndText build the markers, so the test does not rest on their wording.
        var doc = HostsDoc.Parse(string.Join("\n",
            HostLine.BeginText("A"), HostLine.BeginText("B"), "1.1.1.1 b.test", HostLine.EndText("b"),
            HostLine.BeginText("B"), HostLine.EndText("B"), HostLine.BeginText("C"), HostLine.EndText("D")) + "\n");
        // The second begin pairs with the lowercase end two lines on; a Block is the name with its
        // begin and end index.
        Assert.Equal([new Block("B", 1, 3)], doc.Blocks());
        // Begin A meets another begin, the later B pair repeats a name already paired, and C is
        // closed by D, so all those markers are strays.
        Assert.Equal([0, 4, 5, 6, 7], doc.StrayMarkers());
        // Each line gets its block's name, markers included, or an empty string outside every
        // block.
        Assert.Equal(["", "B", "B", "B", "", "", "", ""], doc.Groups());
    }

    [Fact]
    public void Rows_are_added_outside_every_block_or_at_the_end_of_their_own()
    {
        var doc = HostsDoc.Parse("1.1.1.1 a.test\r\n\r\n# >>> Alias profile: P >>>\r\n2.2.2.2 p.test\r\n# <<< Alias profile: P <<<");
        // A row with no group goes after the loose row, ahead of the empty line before block P.
        doc.Add("3.3.3.3 loose.test");
        // The group matches P without case, and the row goes just before the end marker.
        doc.Add("4.4.4.4 in.test", "p");
        // An unknown group counts as none, so this row joins the loose rows.
        doc.Add("5.5.5.5 unknown.test", "Nowhere");
        Assert.Equal("1.1.1.1 a.test\r\n3.3.3.3 loose.test\r\n5.5.5.5 unknown.test\r\n\r\n# >>> Alias profile: P >>>\r\n" +
            "2.2.2.2 p.test\r\n4.4.4.4 in.test\r\n# <<< Alias profile: P <<<", doc.Serialize());

        var plain = HostsDoc.Parse("1.1.1.1 a.test");
        plain.Add("2.2.2.2 b.test");
        // After FixEols every line, the last included, ends in CRLF.
        plain.FixEols();
        Assert.Equal("1.1.1.1 a.test\r\n2.2.2.2 b.test\r\n", plain.Serialize());
    }

    [Fact]
    public void Moved_rows_keep_their_order_and_their_own_lines()
    {
        var doc = HostsDoc.Parse("a\nb\nc\nd");
        // The moved lines come out in file order, b then d, whatever the order of the list, and d
        // gains an ending now that it is not last.
        doc.Move([doc.Lines[3], doc.Lines[1]], doc.Lines[0]);
        Assert.Equal("b\nd\na\nc\n", doc.Serialize());
        // A null target moves the lines to the end.
        doc.Move([doc.Lines[0]], null);
        Assert.Equal("d\na\nc\nb\n", doc.Serialize());

        var grouped = HostsDoc.Parse("1.1.1.1 a.test\n\n# >>> Alias profile: P >>>\n# <<< Alias profile: P <<<\n");
        var moved = grouped.Regroup([grouped.Lines[0]], "P");
        // The row goes before P's end marker; the empty line that led into the block stays at the
        // top.
        Assert.Equal("\n# >>> Alias profile: P >>>\n1.1.1.1 a.test\n# <<< Alias profile: P <<<\n", grouped.Serialize());
        // The returned row is the very object now held at index 2.
        Assert.Same(grouped.Lines[2], moved[0]);
        // WithoutBlocks drops each block with its markers and the empty line before it.
        Assert.Equal("1.1.1.1 a.test\n", HostsDoc.WithoutBlocks("1.1.1.1 a.test\n\n# >>> Alias profile: P >>>\n2.2.2.2 p.test\n# <<< Alias profile: P <<<\n"));
    }

    [Fact]
    public void Active_gives_each_name_of_the_rows_that_are_on()
    {
        var doc = HostsDoc.Parse("1.1.1.1 a.test b.test\n# 2.2.2.2 off.test\n300.1.1.1 bad.test\n");
        // Only the row that is on and valid counts; each name gives name, address and line index.
        Assert.Equal([("a.test", "1.1.1.1", 0), ("b.test", "1.1.1.1", 0)], doc.Active());
    }
}

/// <summary>The encodings a hosts file comes in, each written back byte for byte.</summary>
public sealed class TextCodecTests
{
    [Fact]
    public void Each_encoding_is_found_by_its_mark_and_written_back_the_same()
    {
        const string text = "1.2.3.4 é.test\r\n";
        // Plain UTF-8 has no mark, the other Unicode forms start with theirs, and Latin-1 text,
        // not valid as UTF-8, is read as Latin-1.
        foreach (var (bytes, enc) in new (byte[], string)[]
        {
            (Encoding.UTF8.GetBytes(text), TextCodec.Utf8),
            ([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(text)], TextCodec.Utf8Bom),
            ([0xFF, 0xFE, .. Encoding.Unicode.GetBytes(text)], TextCodec.Utf16Le),
            ([0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(text)], TextCodec.Utf16Be),
            (Encoding.Latin1.GetBytes(text), TextCodec.Latin1),
        })
        {
            var decoded = TextCodec.Decode(bytes);
            Assert.Equal((text, enc), decoded);
            // Encoding back with the encoding found gives the input bytes, marks included.
            Assert.Equal(bytes, TextCodec.Encode(decoded.Text, decoded.Enc));
        }
        // A lone surrogate pair half after a mark does not decode, and the bytes are kept as they are.
        byte[] broken = [0xFF, 0xFE, 0x00, 0xD8];
        // Such bytes fall back to Latin-1, where every byte maps to one character, so nothing is
        // lost.
        Assert.Equal(TextCodec.Latin1, TextCodec.Decode(broken).Enc);
        Assert.Equal(broken, TextCodec.Encode(TextCodec.Decode(broken).Text, TextCodec.Latin1));
        // Empty input is empty text taken as UTF-8.
        Assert.Equal(("", TextCodec.Utf8), TextCodec.Decode([]));
    }

    [Fact]
    public void Only_characters_the_encoding_holds_fit()
    {
        // Fits tells whether the text survives the encoding: the euro sign is not in Latin-1, and
        // UTF-8 refuses a lone surrogate.
        Assert.True(TextCodec.Fits("é", TextCodec.Latin1));
        Assert.False(TextCodec.Fits("€", TextCodec.Latin1));
        Assert.True(TextCodec.Fits("€", TextCodec.Utf8));
        Assert.False(TextCodec.Fits("\uD800", TextCodec.Utf8));
    }
}

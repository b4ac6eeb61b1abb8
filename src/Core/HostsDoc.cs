namespace Alias.Core;

// All lines of one hosts file, kept exactly as read.
public sealed class HostsDoc
{
    public List<HostLine> Lines = [];

    // The file's own separator is used when a new line has to be made.
    public string DefaultEol = "\r\n";

    /// <summary>
    /// Each line keeps its own separator: "\r\n", a lone "\r" or "\n". Text ending in a separator
    /// adds no empty last line; text without one leaves the last line with Eol "". Empty text gives
    /// no lines.
    /// </summary>
    public static HostsDoc Parse(string text)
    {
        var doc = new HostsDoc();
        int start = 0, crlf = 0, lf = 0, cr = 0;
        int n = text.Length;
        for (int i = 0; i < n; i++)
        {
            char c = text[i];
            if (c is not ('\r' or '\n')) continue;

            string eol = c == '\r' && i + 1 < n && text[i + 1] == '\n' ? "\r\n" : c == '\r' ? "\r" : "\n";
            doc.Lines.Add(HostLine.Parse(text[start..i], eol));
            if (eol == "\r\n") { crlf++; i++; } else if (c == '\n') lf++; else cr++;
            start = i + 1;
        }
        if (start < n) doc.Lines.Add(HostLine.Parse(text[start..], ""));

        // The most used separator wins; ties go to "\r\n", and "\n" beats "\r". Example: 3 "\n"
        // and 2 "\r\n" give "\n"; no separators at all give "\r\n".
        doc.DefaultEol = lf > crlf && lf >= cr ? "\n" : cr > crlf && cr > lf ? "\r" : "\r\n";
        return doc;
    }

    public string Serialize()
    {
        var sb = new System.Text.StringBuilder();
        // Raw plus Eol for every line gives back exactly the text Parse was given.
        foreach (var l in Lines) sb.Append(l.Raw).Append(l.Eol);
        return sb.ToString();
    }

    public HostLine Make(string raw) => HostLine.Parse(raw, DefaultEol);

    // Every line but the last gets a separator.
    public void FixEols()
    {
        for (int i = 0; i < Lines.Count - 1; i++)
            if (Lines[i].Eol == "") Lines[i].Eol = DefaultEol;
    }

    public void Replace(HostLine line, string raw)
    {
        // Found by reference; a line no longer in the list is ignored. The new text keeps the old
        // separator.
        int i = Lines.IndexOf(line);
        if (i >= 0) Lines[i] = HostLine.Parse(raw, line.Eol);
    }

    // ---- blocks -------------------------------------------------------------------
    public List<Block> Blocks()
    {
        var blocks = new List<Block>();
        int open = -1;
        for (int i = 0; i < Lines.Count; i++)
        {
            var l = Lines[i];
            // A Begin always restarts, so an earlier Begin with no End becomes stray.
            if (l.Kind == LineKind.Begin) open = i;
            else if (l.Kind == LineKind.End)
            {
                // An End pairs only with the Begin just before it, same name with case ignored. A
                // name already used makes no second block. Begin and End are indices at the time
                // of the call and go stale after any insert or remove.
                if (open >= 0 && string.Equals(Lines[open].Marker, l.Marker, StringComparison.OrdinalIgnoreCase)
                    && !blocks.Any(b => Same(b.Name, l.Marker)))
                    blocks.Add(new Block(Lines[open].Marker, open, i));
                open = -1;
            }
        }
        return blocks;
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public Block? FindBlock(string name) => Blocks().FirstOrDefault(b => Same(b.Name, name));

    public List<int> StrayMarkers()
    {
        var used = new HashSet<int>();
        foreach (var b in Blocks()) { used.Add(b.Begin); used.Add(b.End); }
        return Enumerable.Range(0, Lines.Count)
            .Where(i => Lines[i].Kind is LineKind.Begin or LineKind.End && !used.Contains(i)).ToList();
    }

    // Which block each line belongs to, shared by the list and the lookup tables.
    public string[] Groups()
    {
        var groups = new string[Lines.Count];
        // Lines outside every block, stray markers included, get "". Marker lines belong to their
        // block.
        Array.Fill(groups, "");
        foreach (var b in Blocks())
            for (int i = b.Begin; i <= b.End; i++) groups[i] = b.Name;
        return groups;
    }

    public string Body(Block b)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = b.Begin + 1; i < b.End; i++)
        {
            sb.Append(Lines[i].Raw);
            // A last line with no separator still gets one, so the body always ends on a line end.
            sb.Append(Lines[i].Eol == "" ? DefaultEol : Lines[i].Eol);
        }
        return sb.ToString();
    }

    // Block markers inside a body would open or close a block of their own,
    // so they are kept as comments.
    private List<HostLine> BodyLines(string body)
    {
        var defs = Parse(body).Lines;
        foreach (var l in defs)
        {
            // Without this the end marker would join the body's last line.
            if (l.Eol == "") l.Eol = DefaultEol;
            if (l.Kind is LineKind.Begin or LineKind.End)
            {
                // With a second '#' the marker pattern no longer matches, so "## >>> Alias
                // profile: x >>>" stays a comment when read again.
                l.Raw = "#" + l.Raw;
                l.Kind = LineKind.Comment;
            }
        }
        return defs;
    }

    public void AddBlock(string name, string body)
    {
        // A name already in the file, case ignored, gets its body replaced instead of a second
        // block.
        if (FindBlock(name) != null) { SetBody(name, body); return; }

        // The file's last line may have no separator. It gets one, and the block's
        // end line goes without, as the file did.
        bool addedNewline = Lines.Count > 0 && Lines[^1].Eol == "";
        if (addedNewline) Lines[^1].Eol = DefaultEol;
        // An empty line goes above the block; RemoveBlock takes it out again.
        Lines.Add(HostLine.Parse("", DefaultEol));
        Lines.Add(HostLine.Parse(HostLine.BeginText(name), DefaultEol));
        Lines.AddRange(BodyLines(body));
        Lines.Add(HostLine.Parse(HostLine.EndText(name), addedNewline ? "" : DefaultEol));
    }

    public void SetBody(string name, string body)
    {
        var b = FindBlock(name);
        if (b == null) return;
        // Marker lines stay, with their text and separators unchanged.
        Lines.RemoveRange(b.Begin + 1, b.End - b.Begin - 1);
        Lines.InsertRange(b.Begin + 1, BodyLines(body));
    }

    public bool RemoveBlock(string name)
    {
        var b = FindBlock(name);
        if (b == null) return false;
        bool wasLast = b.End == Lines.Count - 1;
        bool noFinalNewline = Lines[b.End].Eol == "";
        // One empty line just above the block goes with it.
        int start = b.Begin > 0 && Lines[b.Begin - 1].Kind == LineKind.Blank ? b.Begin - 1 : b.Begin;
        Lines.RemoveRange(start, b.End - start + 1);
        // A file that ended without a separator still does: "a\r\n\r\n" plus a block ending
        // without one becomes "a".
        if (wasLast && noFinalNewline && Lines.Count > 0) Lines[^1].Eol = "";
        return true;
    }

    public void RenameBlock(string from, string to)
    {
        var b = FindBlock(from);
        if (b == null) return;
        Lines[b.Begin] = HostLine.Parse(HostLine.BeginText(to), Lines[b.Begin].Eol);
        Lines[b.End] = HostLine.Parse(HostLine.EndText(to), Lines[b.End].Eol);
    }

    // ---- editing the file by hand ---------------------------------------------------
    // A row for a block goes at the end of that block. Any other row goes before the
    // first block, so it stays outside every block.
    public HostLine Add(string raw, string group = "")
    {
        var line = Make(raw);
        if (group != "" && FindBlock(group) is { } b)
        {
            // Inserting at the end marker's index puts the row last in the block.
            Lines.Insert(b.End, line);
            return line;
        }
        var blocks = Blocks();
        if (blocks.Count == 0)
        {
            // The old last line needs a separator or the new row would join it.
            if (Lines.Count > 0 && Lines[^1].Eol == "") Lines[^1].Eol = DefaultEol;
            Lines.Add(line);
            return line;
        }
        int pos = blocks.Min(x => x.Begin);
        if (pos > 0 && Lines[pos - 1].Kind == LineKind.Blank) pos--; // stay above the empty line before the block
        Lines.Insert(pos, line);
        return line;
    }

    public void Move(IReadOnlyCollection<HostLine> moving, HostLine? before)
    {
        var set = new HashSet<HostLine>(moving);
        // Moved rows keep their order in the file, not the order of moving.
        var taken = Lines.Where(set.Contains).ToList();
        // before is the line to land in front of. If it is moving too, the next line that is not
        // is used; null means the end.
        while (before != null && set.Contains(before))
        {
            int i = Lines.IndexOf(before) + 1;
            before = i < Lines.Count ? Lines[i] : null;
        }
        Lines.RemoveAll(set.Contains);
        int at = before == null ? Lines.Count : Lines.IndexOf(before);
        // A row that was last may land mid-file, so it gets a separator.
        foreach (var l in taken)
            if (l.Eol == "") l.Eol = DefaultEol;
        // Placed after the file's last line, which then needs the file's own
        // separator, or two rows end up on the same line.
        if (at == Lines.Count && Lines.Count > 0 && Lines[^1].Eol == "") Lines[^1].Eol = DefaultEol;
        Lines.InsertRange(at, taken);
    }

    // Put rows in a block. Each is parsed again and added to it.
    public List<HostLine> Regroup(IReadOnlyCollection<HostLine> moving, string group)
    {
        var set = new HashSet<HostLine>(moving);
        var take = Lines.Where(set.Contains).ToList();
        // Rows are taken out first so Add finds the block bounds without them.
        Lines.RemoveAll(set.Contains);
        var made = new List<HostLine>();
        foreach (var l in take)
        {
            // Add parses again, so the returned lines are new objects and the old ones are gone
            // from Lines. Each goes before the end marker, keeping their order; an unknown group
            // puts them outside every block.
            var n = Add(l.Raw, group);
            n.Eol = l.Eol == "" ? DefaultEol : l.Eol;
            made.Add(n);
        }
        return made;
    }

    public IEnumerable<(string Host, string Ip, int Line)> Active()
    {
        // Only Entry rows count; Invalid rows are on but left out. One item per name, with the
        // line index.
        for (int i = 0; i < Lines.Count; i++)
            if (Lines[i].Kind == LineKind.Entry)
                foreach (string n in Lines[i].Names) yield return (n, Lines[i].Ip, i);
    }

    // The text with every block taken out.
    public static string WithoutBlocks(string text)
    {
        var doc = Parse(text);
        // Names are listed first because each removal shifts indices; RemoveBlock finds each again
        // by name.
        foreach (string name in doc.Blocks().Select(b => b.Name).ToList()) doc.RemoveBlock(name);
        return doc.Serialize();
    }
}

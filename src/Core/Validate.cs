using System;
using System.Collections.Generic;
using System.Linq;

namespace Alias.Core;

/// <summary>
/// Problems that keep a hosts file from doing what it looks like it does.
/// None of them stop anyone saving — yours might be a fragment that relies
/// on another file further down the custom list — they are explained and
/// left as the writer wrote them.
/// </summary>
public static class Validate
{
    /// <summary>
    /// Windows reads the first nine names on a hosts line and ignores the
    /// rest, so a line with more is a line that names things it will never reach.
    /// </summary>
    public const int NamesPerLine = 9;

    public const int LargeList = 10000;

    public static List<Issue> Check(HostsDoc doc, string? encoding = null)
    {
        var issues = new List<Issue>();
        var groups = doc.Groups();

        // Every active name, with the profile it is in and where.
        var seen = new Dictionary<string, List<Side>>();

        for (int i = 0; i < doc.Lines.Count; i++)
        {
            var line = doc.Lines[i];
            if (line.Kind == LineKind.Invalid)
                issues.Add(new Issue(true, i, line.Problem, false));

            if (line.Kind != LineKind.Entry)
                continue;

            if (line.Names.Count > NamesPerLine)
                issues.Add(new Issue(false, i,
                    $"This line has {line.Names.Count} names. Windows reads only the first {NamesPerLine} on a line; " +
                    "put the rest on a line of their own.", false));

            string f = Hosts.IsV6(line.Ip) ? "6" : "4";
            string ipKey = Hosts.IpKey(line.Ip);
            // Distinct stops a name written twice on one line from counting as a repeat of itself.
            foreach (string name in line.Names.Select(Hosts.NameKey).Distinct())
            {
                // The "4" or "6" prefix keeps a name's IPv4 and IPv6 addresses apart, since giving
                // a name one of each is not a conflict; key[1..] strips it again.
                string key = f + name;
                if (!seen.TryGetValue(key, out var list))
                    seen[key] = list = new List<Side>();
                list.Add(new Side(groups[i], ipKey, i));
            }
        }

        foreach (var (key, list) in seen)
        {
            if (list.Count < 2) continue;
            string name = key[1..];
            if (list.Select(s => s.Ip).Distinct().Count() > 1)
            {
                // A conflict is flagged as spanning profiles only when its sides sit in different
                // groups, compared without regard to case.
                bool spans = list.Select(s => s.Group).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
                string where = string.Join(" and ", list.GroupBy(s => s.Ip)
                    .Select(g => $"{g.Key} (line {g.First().Line + 1}{Of(g.First().Group)})"));
                foreach (var s in list)
                    issues.Add(new Issue(true, s.Line,
                        $"{name} points to two different addresses: {where}. Windows would use the first and ignore the other.",
                        spans));
            }
            // The first line holding each address is kept unflagged; only the later lines with the
            // same name and address are reported as repeats.
            foreach (var dup in list.GroupBy(s => s.Ip).Where(g => g.Count() > 1).SelectMany(g => g.Skip(1)))
                issues.Add(new Issue(false, dup.Line,
                    $"{name} → {dup.Ip} is already on line {list.First(s => s.Ip == dup.Ip).Line + 1}. This line repeats it.", false));
        }

        foreach (int i in doc.StrayMarkers())
            issues.Add(new Issue(false, i,
                $"This profile marker for \"{doc.Lines[i].Marker}\" has no matching partner, so Alias treats the lines around it as ordinary lines.", false));

        if (encoding is not null && !TextCodec.Fits(doc.Serialize(), encoding))
            issues.Add(new Issue(true, 0,
                $"The file is stored as {TextCodec.Name(encoding)}, which cannot hold some of the characters typed. " +
                "Use plain English letters, or remove them.", false));

        // Errors sort before warnings on the same line, so the worst problem about a line is
        // listed first.
        return issues.OrderBy(i => i.Line).ThenByDescending(i => i.Error).ToList();
    }

    static string Of(string group) => group == "" ? "" : $", profile \"{group}\"";

    /// <summary>Which names are given two addresses by different profiles.</summary>
    public static List<Conflict> Conflicts(HostsDoc doc)
    {
        var groups = doc.Groups();
        var byName = new Dictionary<string, List<Side>>();
        foreach (var (name, ip, i) in doc.Active())
        {
            string key = (Hosts.IsV6(ip) ? "6" : "4") + Hosts.NameKey(name);
            if (!byName.TryGetValue(key, out var list))
                byName[key] = list = new List<Side>();
            list.Add(new Side(groups[i], Hosts.IpKey(ip), i));
        }
        return byName.Where(p => p.Value.Select(s => s.Ip).Distinct().Count() > 1
                && p.Value.Select(s => s.Group).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            .Select(p => new Conflict(p.Key[1..], p.Value))
            .OrderBy(c => c.Name).ToList();
    }

    /// <summary>Keeps each conflicted name on the line <paramref name="winner"/> already owns.</summary>
    public static int Resolve(HostsDoc doc, string winner)
    {
        int fixes = 0;
        // Each pass fixes one conflict and then recomputes them all, because inserting a line
        // shifts every later line index. The guard caps the loop at 100000 passes.
        for (int guard = 0; guard < 100000; guard++)
        {
            // Only conflicts where the winner holds one side are settled; conflicts between two
            // other profiles are left alone.
            var c = Conflicts(doc).FirstOrDefault(x => x.Sides.Any(s => Same(s.Group, winner)));
            if (c is null) break;

            var keep = c.Sides.First(s => Same(s.Group, winner));
            // Only one losing side is handled per pass; any other losing side is found again on a
            // later pass.
            var loser = c.Sides.First(s => s.Ip != keep.Ip);
            var line = doc.Lines[loser.Line];
            var rest = line.Names.Where(n => Hosts.NameKey(n) != c.Name).ToList();
            var moved = line.Names.Where(n => Hosts.NameKey(n) == c.Name).ToList();

            // When the line has other names, the conflicted name moves to a switched-off line
            // directly below it and the rest stay active. A line holding nothing else is switched
            // off whole.
            if (rest.Count > 0)
            {
                doc.Lines[loser.Line] = HostLine.Parse(line.Edited(line.Ip, rest, line.Comment), line.Eol);
                doc.Lines.Insert(loser.Line + 1, HostLine.Parse(HostLine.Format(line.Ip, moved, "", false),
                    line.Eol == "" ? doc.DefaultEol : line.Eol));
                // The old line keeps a blank ending and is no longer last; FixEols is called to
                // settle the endings again after the insert.
                doc.FixEols();
            }
            else
                doc.Lines[loser.Line] = HostLine.Parse(line.Switched(false), line.Eol);

            fixes++;
        }
        return fixes;
    }

    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

public sealed class ImportPreview
{
    public string Source = "";
    public int Entries;     // lines that will be written
    public int Names;       // hostnames across them
    public int Skipped;
    public int System;      // built-in names left out
    public int Repeats;
    public int Off;         // kept, switched off
    public bool Large => Names >= Validate.LargeList;
    public string Body = ""; // what will be written into the profile
    public List<string> SkippedSamples = new();
    public List<string> First = new();

    static readonly HashSet<string> SystemNames = new(StringComparer.OrdinalIgnoreCase)
    { "localhost", "localhost.localdomain", "local", "broadcasthost",
      "ip6-localhost", "ip6-loopback", "ip6-localnet", "ip6-mcastprefix",
      "ip6-allnodes", "ip6-allrouters", "ip6-allhosts", "0.0.0.0" };

    /// <summary>
    /// Works out what a hosts file would add, without writing anything.
    /// </summary>
    public static ImportPreview Read(string text, string source)
    {
        var p = new ImportPreview { Source = source };
        var body = new global::System.Text.StringBuilder();
        var seen = new HashSet<string>();

        foreach (var line in HostsDoc.Parse(text).Lines)
        {
            if (line.Kind == LineKind.Disabled)
            {
                // A switched-off line keeps its status: bringing an archive in
                // with a computer must not turn archived rules on.
                if (line.Names.Any(n => SystemNames.Contains(n.TrimEnd('.'))) || line.Names.Count > Validate.NamesPerLine)
                    continue;
                body.Append(HostLine.Format(line.Ip, line.Names, line.Comment, false)).Append("\r\n");
                p.Off++;
                continue;
            }
            // A line is counted as system rather than skipped only when every name on it is a
            // system name. That can make an otherwise valid line parse as invalid.
            if (line.Kind == LineKind.Invalid && Hosts.IsIp(line.Ip) && line.Names.Count > 0 && line.Names.All(n => SystemNames.Contains(n.TrimEnd('.'))))
            {
                p.System += line.Names.Count;
                continue;
            }
            if (line.Kind == LineKind.Invalid)
            {
                p.Skipped++;
                if (p.SkippedSamples.Count < 5) p.SkippedSamples.Add(line.Raw.Trim() is { Length: > 80 } s ? s[..80] + "…" : line.Raw.Trim());
                continue;
            }
            if (line.Kind != LineKind.Entry) continue;

            var kept = new List<string>();
            foreach (string name in line.Names)
            {
                // Repeats are keyed on address and name together, so one name given two addresses
                // is kept both times and left for Check to report.
                string key = Hosts.IpKey(line.Ip) + " " + Hosts.NameKey(name);
                // A trailing dot is trimmed before the lookup, so "localhost." counts as
                // "localhost".
                if (SystemNames.Contains(name.TrimEnd('.'))) p.System++;
                else if (!seen.Add(key)) p.Repeats++;
                else kept.Add(name);
            }
            // A long line goes in as two: Windows reads only the first nine.
            string comment = line.Comment;
            foreach (var chunk in kept.Chunk(Validate.NamesPerLine))
            {
                string one = HostLine.Format(line.Ip, chunk, comment, true);
                // The comment goes only on the first chunk of a split line. A line with 20 kept
                // names becomes 9, 9 and 2, and the comment appears once.
                comment = "";
                body.Append(one).Append("\r\n");
                p.Entries++;
                p.Names += chunk.Length;
                // Only the first 40 written lines are kept as a sample; Entries and Names still
                // count every line.
                if (p.First.Count < 40) p.First.Add(one);
            }
        }
        p.Body = body.ToString();
        return p;
    }
}

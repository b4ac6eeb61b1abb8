using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Alias.Core;

// One line of a hosts file. The raw text and separator are all kept so that the
// file on disk is written back exactly; the other fields are for showing the list.
public sealed class HostLine
{
    public string Raw = "";
    public string Eol = "";
    public LineKind Kind;

    public string Ip = "";
    public List<string> Names = [];
    public string Comment = "";

    public string Marker = "";
    public string Problem = "";

    public int BodyStart;
    public int IpStart, IpEnd;
    public int NamesStart, NamesEnd;
    public int HashAt = -1;

    public bool IsRow => Kind is LineKind.Entry or LineKind.Disabled or LineKind.Invalid;
    /// <summary>
    /// An Invalid row is not commented out, so it is still live in the file.
    /// </summary>
    public bool On => Kind is LineKind.Entry or LineKind.Invalid;

    private static readonly Regex BeginMark = new(@"^\s*#\s*>>>\s*Alias profile:\s*(.*?)\s*>>>\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex EndMark = new(@"^\s*#\s*<<<\s*Alias profile:\s*(.*?)\s*<<<\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string BeginText(string profile) => "# >>> Alias profile: " + profile + " >>>";
    public static string EndText(string profile) => "# <<< Alias profile: " + profile + " <<<";

    public static HostLine Parse(string raw, string eol)
    {
        var line = new HostLine { Raw = raw, Eol = eol };
        int p = 0;
        while (p < raw.Length && char.IsWhiteSpace(raw[p])) p++;

        if (p == raw.Length)
        {
            line.Kind = LineKind.Blank;
            return line;
        }

        if (raw[p] == '#')
        {
            var begin = BeginMark.Match(raw);
            // A marker with an empty name does not count and is read as an ordinary comment.
            if (begin.Success && begin.Groups[1].Length > 0)
            {
                line.Kind = LineKind.Begin;
                line.Marker = begin.Groups[1].Value;
                return line;
            }

            var end = EndMark.Match(raw);
            if (end.Success && end.Groups[1].Length > 0)
            {
                line.Kind = LineKind.End;
                line.Marker = end.Groups[1].Value;
                return line;
            }

            // A commented line is a switched-off row only if its text after '#' would be a fully
            // valid row: an address, at least one name, every name valid. Anything else is a plain
            // comment, and its row fields are cleared so it shows no address or names.
            line.BodyStart = p + 1;
            line.Fill(line.BodyStart);

            line.Kind = line.Names.Count > 0 && Hosts.IsIp(line.Ip) && line.Names.All(n => Hosts.NameProblem(n) == null)
                ? LineKind.Disabled
                : LineKind.Comment;
            if (line.Kind == LineKind.Comment)
            {
                line.Ip = "";
                line.Names = [];
                line.Comment = "";
                line.HashAt = -1;
            }
            return line;
        }

        line.Fill(0);
        line.Problem = Hosts.IsIp(line.Ip)
            ? (line.Names.Count == 0
                ? "There is an address but no host name after it."
                : line.Names.Select(n => Hosts.NameProblem(n) is { } e ? "\"" + n + "\" is not a valid host name: " + e : null)
                  .FirstOrDefault(p => p != null) ?? "")
            : "\"" + line.Ip + "\" is not an IP address.";
        line.Kind = line.Problem == "" ? LineKind.Entry : LineKind.Invalid;
        return line;
    }

    private void Fill(int from)
    {
        string s = Raw;
        var words = new List<(int Start, int End)>();
        int i = from;
        while (i < s.Length)
        {
            char c = s[i];
            if (c == '#') { HashAt = i; break; }
            if (char.IsWhiteSpace(c)) { i++; continue; }
            int start = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '#') i++;
            words.Add((start, i));
        }

        if (words.Count > 0)
        {
            (IpStart, IpEnd) = words[0];
            Ip = s[IpStart..IpEnd];
        }
        if (words.Count > 1)
        {
            NamesStart = words[1].Start;
            NamesEnd = words[^1].End;
            Names = words.Skip(1).Select(t => s[t.Start..t.End]).ToList();
        }
        else
        {
            // With no names, NamesStart and NamesEnd both sit at the end of the address, or at 0
            // when there is no word at all.
            NamesEnd = IpEnd;
            NamesStart = NamesEnd;
        }
        Comment = HashAt < 0 ? "" : s[(HashAt + 1)..].Trim();
    }

    // raw text for a row an editor has filled in
    public static string Format(string ip, IEnumerable<string> names, string comment, bool on) =>
        (on ? "" : "# ") + ip.Trim() + "\t" + string.Join(" ", names) + (comment.Trim() == "" ? "" : " # " + comment.Trim());

    // Turn a row on or off, changing nothing else on the line.
    public string Switched(bool on)
    {
        // Lines that are not rows, and rows already in the asked state, come back unchanged.
        if (on == On || !IsRow) return Raw;
        // This is the same prefix Format gives a switched-off row; its one space is taken out
        // again when switched back on.
        if (!on) return "# " + Raw;

        // drop the one space that followed the marker, so it goes back exactly
        int drop = BodyStart < Raw.Length && Raw[BodyStart] == ' ' ? 1 : 0;
        return Raw[..(BodyStart - 1)] + Raw[(BodyStart + drop)..];
    }

    // A row with new values keeps its own spacing everywhere else.
    public string Edited(string ip, IReadOnlyList<string> names, string comment)
    {
        ip = ip.Trim();
        comment = comment.Trim();
        // Rows with no names, and lines that are not rows, are rebuilt by Format and come back
        // switched on.
        if (!IsRow || Names.Count == 0) return Format(ip, names, comment, true);

        var sb = new System.Text.StringBuilder();
        // Raw up to IpStart includes a disabled row's '#', so an edit keeps the row on or off as
        // it was.
        sb.Append(Raw, 0, IpStart).Append(ip).Append(Raw, IpEnd, NamesStart - IpEnd);
        // Names left as they were keep their own spacing; changed names are joined by single
        // spaces.
        if (names.SequenceEqual(Names)) sb.Append(Raw, NamesStart, NamesEnd - NamesStart);
        else sb.Append(string.Join(" ", names));

        // An unchanged comment keeps everything after the names, trailing spaces included. A new
        // comment keeps the spacing before the old '#', or gets one space. An emptied comment
        // drops the whole tail.
        if (comment == Comment) sb.Append(Raw, NamesEnd, Raw.Length - NamesEnd);
        else if (comment != "") sb.Append(HashAt < 0 ? " " : Raw[NamesEnd..HashAt]).Append("# ").Append(comment);

        return sb.ToString();
    }
}

public static class Hosts
{
    /// <summary>
    /// ASCII digits only, four parts; range and leading zeros are checked in TryIp.
    /// </summary>
    private static readonly Regex V4 = new(@"^[0-9]{1,3}(\.[0-9]{1,3}){3}$", RegexOptions.Compiled);

    // IPAddress.TryParse also takes shorthand forms, so an IPv4 address is only
    // taken in its full four-part form, and an IPv6 one only with a colon in it.
    public static bool IsIp(string s) => TryIp(s, out _);

    public static bool TryIp(string s, out System.Net.IPAddress ip)
    {
        ip = System.Net.IPAddress.None;
        if (s.Length == 0) return false;
        if (V4.IsMatch(s))
        {
            foreach (string part in s.Split('.'))
                if (part.Length > 1 && part[0] == '0' || int.Parse(part) > 255) return false;
            return System.Net.IPAddress.TryParse(s, out ip);
        }
        return s.Contains(':') && System.Net.IPAddress.TryParse(s, out ip)
            && ip.AddressFamily == AddressFamily.InterNetworkV6;
    }

    // A different spelling of the same address is still the same address.
    public static string IpKey(string s) => TryIp(s, out var ip) ? ip.ToString().ToLowerInvariant() : s.ToLowerInvariant();

    public static bool IsV6(string s) => TryIp(s, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6;

    /// <summary>
    /// Removes every trailing dot and ignores case, so "Example.com." and "example.com" are one
    /// name.
    /// </summary>
    public static string NameKey(string name) => name.TrimEnd('.').ToLowerInvariant();

    // null if the name is fine, otherwise a sentence saying what is wrong.
    public static string? NameProblem(string name)
    {
        // One trailing dot is allowed; "a.." still has a second one and then fails on the empty
        // part. "." alone is empty.
        if (name.EndsWith('.')) name = name[..^1];
        if (name.Length == 0) return "it is empty.";
        if (name.Contains('*')) return "Windows does not accept wildcards in the hosts file.";
        // Limits apply to the name without its trailing dot: 253 for the whole name, 63 for each
        // dot-separated part.
        if (name.Length > 253) return "it is longer than 253 characters.";
        // A dotted four-number name, or anything with a colon, would be read as an address.
        if (V4.IsMatch(name) || name.Contains(':'))
            return "it looks like an address, not a name.";
        foreach (string part in name.Split('.'))
        {
            if (part.Length == 0) return "it has an empty part between two dots.";
            if (part.Length > 63) return "one part is longer than 63 characters.";
            if (part[0] == '-' || part[^1] == '-') return "a part starts or ends with a hyphen.";
            foreach (char c in part)
            {
                // any character above 127 is one a typed name would never contain, so
                // say so plainly instead of naming the character that happened to come first
                if (c > 127)
                    return "it has characters outside a-z, 0-9 and hyphen. Write an international name in its xn-- form.";
                // Underscore is let through beside letters, digits and hyphen.
                if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')
                    return $"\"{c}\" is not allowed in a host name.";
            }
        }
        return null;
    }
}

namespace Alias.Core;

// What a loaded line is. Only Entry and Invalid are switched on.
public enum LineKind
{
    /// <summary>
    /// IsRow covers Entry, Disabled and Invalid; On covers Entry and Invalid.
    /// </summary>
    Blank, Comment, Entry, Disabled,
    Begin, End,     // block markers
    Invalid         // switched-on host line whose IP or host name is wrong
}

// A block written into the hosts file: its name, the line it begins and the one it ends on.
public sealed record Block(string Name, int Begin, int End);

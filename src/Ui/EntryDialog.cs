/*
 * Dialogs that collect and check input before the hosts page or the workspace acts on it. Each one
 * derives from DialogBase and overrides Accept, which shows a message through Say and returns
 * false to refuse the input. EntryDialog edits an address, its names and a comment. PromptDialog
 * checks one line of text with a function the caller supplies. LinesDialog parses a block of hosts
 * text with HostsDoc.Parse. ConflictDialog picks which group wins a name clash. Each static Ask
 * builds its dialog, shows it modally and returns the result, or null on cancel. ProfileSwitch
 * calls Workspace.SwitchProfile and only involves ConflictDialog when that call reports a
 * conflict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using Alias.Core;

namespace Alias.Ui;

/// <summary>
/// The two-field form for a single line: the address and the name(s) it answers to. A host can have
/// several names ("127.0.0.1 localhost myapp.test www.myapp.test"), and Windows resolves all of them,
/// so the form takes the names as one space-separated field rather than pretending a line has one.
/// </summary>
public sealed class EntryDialog : DialogBase
{
    readonly TextBox _ip;
    readonly TextBox _names;
    readonly TextBox _comment;

    /// <summary>
    /// The names arrive as a sequence and are shown joined by single spaces. The Names property
    /// splits them again, so a round trip through this dialog keeps the same list.
    /// </summary>
    public EntryDialog(Window owner, string title, string ip, IEnumerable<string> names, string comment, bool on) : base(owner, title, 520)
    {
        _ip = new TextBox { FontFamily = Kit.Mono };
        _names = new TextBox();
        _comment = new TextBox();
        // The switch is created here even though its field is declared further down; readonly
        // fields can be assigned anywhere in the constructor.
        _on = new CheckBox { Style = (Style)Application.Current.FindResource("Switch"), HorizontalAlignment = HorizontalAlignment.Left };

        _ip.Text = ip;
        _names.Text = string.Join(" ", names);
        _comment.Text = comment;
        _on.IsChecked = on;

        Body.Children.Add(Field("IP address", _ip, "IPv4 such as 127.0.0.1, or IPv6 such as ::1"));
        Body.Children.Add(Field("Host name(s)", _names, "Several names for the same address: separate them with spaces"));
        Body.Children.Add(Field("Comment (optional)", _comment, null));
        Body.Children.Add(Kit.Row(10, _on, Kit.T("On. Off keeps the line in the file, commented out.", 12.5, Kit.Dim)));

        OkButton.Content = "Done";
        // With an empty address, focus starts in the address box. Otherwise it starts in the names
        // box, which is the usual case when adding under a preset address or editing.
        Loaded += delegate { (ip == "" ? _ip : _names).Focus(); };
    }

    readonly CheckBox _on;

    public string Ip => _ip.Text.Trim();
    /// <summary>
    /// The text is split afresh on every read, on spaces, tabs or commas, with empties dropped:
    /// "a.test,  b.test" gives two names. Accept and the caller therefore see the same list.
    /// </summary>
    public List<string> Names => _names.Text.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    /// <summary>
    /// Trims, strips any leading '#' characters and trims again, so "  ## note" becomes "note". A
    /// typed hash does not end up doubled in front of the comment.
    /// </summary>
    public string Comment => _comment.Text.Trim().TrimStart('#').Trim();
    /// <summary>
    /// IsChecked is a nullable bool, so only an explicit true counts as on; an indeterminate state
    /// reads as off.
    /// </summary>
    public bool On => _on.IsChecked == true;

    /// <summary>
    /// Checks run in order and stop at the first failure: the address, at least one name, each name
    /// through Hosts.NameProblem, then the comment. Only that first problem is reported.
    /// </summary>
    protected override bool Accept()
    {
        if (!Hosts.IsIp(Ip)) { Say($"\"{Ip}\" is not an IP address."); return false; }
        if (Names.Count == 0) { Say("Enter at least one host name."); return false; }
        foreach (string name in Names)
        {
            string problem = Hosts.NameProblem(name);
            if (problem != null) { Say($"\"{name}\" is not a valid host name: {problem}"); return false; }
        }
        // The comment belongs to the single line being edited, so any carriage return or line feed
        // in it is refused.
        if (Comment.Contains('\n') || Comment.Contains('\r')) { Say("A comment is a single line."); return false; }
        return true;
    }
}

/// <summary>One line of text, for naming or renaming a profile. Returns null on cancel.</summary>
public sealed class PromptDialog : DialogBase
{
    readonly TextBox _box = new TextBox();
    /// <summary>
    /// Returns null when the text is acceptable, otherwise the message to show; Accept passes it
    /// the trimmed Value.
    /// </summary>
    readonly Func<string, string> _check;

    PromptDialog(Window owner, string title, string caption, string initial, string okLabel, Func<string, string> check) : base(owner, title, 440)
    {
        _check = check;
        _box.Text = initial;
        Body.Children.Add(Field(caption, _box, null));
        OkButton.Content = okLabel;
        // Selecting everything on load lets typing replace the initial text, as when renaming.
        Loaded += delegate { _box.Focus(); _box.SelectAll(); };
    }

    public string Value => _box.Text.Trim();

    protected override bool Accept()
    {
        string problem = _check(Value);
        if (problem != null) { Say(problem); return false; }
        return true;
    }

    /// <summary>
    /// Returns the trimmed text on OK and null on cancel, so an empty string still means an
    /// accepted empty answer.
    /// </summary>
    public static string Ask(Window owner, string title, string caption, string initial, string ok, Func<string, string> check)
    {
        var d = new PromptDialog(owner, title, caption, initial, ok, check);
        return d.ShowDialog() == true ? d.Value : null;
    }
}

/// <summary>A multi-line text editor that refuses to save a file Windows could not read.</summary>
public sealed class LinesDialog : DialogBase
{
    readonly TextBox _box;

    LinesDialog(Window owner, string title, string caption, string initial, string okLabel) : base(owner, title, 640)
    {
        _box = new TextBox
        {
            Text = initial, FontFamily = Kit.Mono, Height = 320, AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Body.Children.Add(Field(caption, _box, "One hosts-file line each: an address, then its names. A line starting with # stays in, switched off or as a comment."));
        OkButton.Content = okLabel;
        Loaded += Ready;
    }

    /// <summary>The lines as accepted, or null on cancel.</summary>
    public static string? Ask(Window owner, string title, string caption, string initial, string ok)
    {
        var d = new LinesDialog(owner, title, caption, initial, ok);
        return d.ShowDialog() == true ? d.Value : null;
    }

    public string Value
    {
        get
        {
            string normalised = _box.Text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n').Replace("\n", "\r\n");
            return string.IsNullOrEmpty(normalised) ? "" : normalised + "\r\n";
        }
    }

    protected override bool Accept()
    {
        // The normalised Value is parsed, the same text the caller receives, and the first bad
        // line is reported counting from 1.
        List<HostLine> lines = HostsDoc.Parse(Value).Lines;
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].Kind == LineKind.Invalid)
            {
                Say($"Line {i + 1}: {lines[i].Problem}");
                return false;
            }
            // Begin and End lines are profile markers, and this text goes inside a profile, so one
            // would nest a block.
            if (lines[i].Kind is LineKind.Begin or LineKind.End)
            {
                Say($"Line {i + 1} is one of Alias's own profile markers, which cannot be inside a profile.");
                return false;
            }
        }
        return true;
    }

    void Ready(object _, RoutedEventArgs __) => _box.Focus();
}

/// <summary>
/// Tells you two lines disagree about the same host name and lets you keep whichever side you meant
/// rather than whichever you typed last.
/// </summary>
public sealed class ConflictDialog : DialogBase
{
    /// <summary>
    /// The group name to return. An empty string stands for lines outside every profile, as Where
    /// shows.
    /// </summary>
    string _winner;

    ConflictDialog(Window owner, List<Conflict> conflicts, string switching) : base(owner, "These disagree about the same host name", 660)
    {
        // Every group that appears on any side of any conflict, compared case-insensitively, in
        // first-seen order; these become the radio choices.
        var groups = conflicts.SelectMany(c => c.Sides.Select(s => s.Group)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The profile being switched is preselected when it takes part; otherwise the first group
        // found is.
        _winner = groups.FirstOrDefault(g => string.Equals(g, switching, StringComparison.OrdinalIgnoreCase)) ?? groups[0];

        Body.Children.Add(Kit.T($"{Fmt.N(conflicts.Count, "host name")} would point to two different addresses. Windows would silently use whichever line comes first, so choose which side wins. The losing lines are switched off (commented out), not deleted, and you can switch them back on later.", 13, null, false, true));

        var grid = new Cells(("Host name", 1.6, false), ("Address", 1.2, false), ("Where", 1.5, false)) { Margin = new Thickness(0, 14, 0, 0) };
        foreach (Conflict conflict in conflicts.Take(12))
        {
            // Sides repeating the same group, ignoring case, and the same address show once. Two
            // lines of one profile pointing a name at the same address take one row.
            foreach (Side side in conflict.Sides.GroupBy(s => (s.Group.ToLowerInvariant(), s.Ip)).Select(g => g.First()))
                grid.Add(Kit.T(conflict.Name), Kit.T(side.Ip, 12.5, Kit.Dim), Kit.T(Where(side.Group), 12.5, Kit.Accent));
        }
        if (conflicts.Count > 12) grid.Empty($"… and {conflicts.Count - 12} more host names.");
        Body.Children.Add(new ScrollViewer { Content = grid, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        TextBlock caption = Kit.Caption("Which wins?");
        caption.Margin = new Thickness(0, 16, 0, 8);
        Body.Children.Add(caption);

        var sides = new WrapPanel();
        string group = Guid.NewGuid().ToString();                                 // scope the radio buttons to this dialog
        foreach (string choice in groups)
        {
            // Starts checked only for the preselected group; choices come from the same list as
            // _winner, so exactly one matches.
            var radio = new RadioButton { Content = Where(choice), Style = (Style)Application.Current.FindResource("Pill"), GroupName = group, IsChecked = choice == _winner, Margin = new Thickness(0, 0, 0, 6) };
            // Checking a radio records its group, and Ask returns that value when the dialog
            // closes with OK.
            radio.Checked += delegate { _winner = choice; };
            sides.Children.Add(radio);
        }
        Body.Children.Add(sides);

        OkButton.Content = "Use this one";
    }

    /// <summary>
    /// Turns a group name into the label used both in the table and on the radio buttons.
    /// </summary>
    static string Where(string group) => group == "" ? "Lines outside every profile" : $"Profile \"{group}\"";

    /// <summary>Null if cancelled; otherwise the profile whose lines should win.</summary>
    public static string Ask(Window owner, List<Conflict> conflicts, string switching = "")
    {
        var d = new ConflictDialog(owner, conflicts, switching);
        return d.ShowDialog() == true ? d._winner : null;
    }
}

/// <summary>
/// Turning a profile on or off. A conflict there means switching this profile would change what other
/// applications resolve a host name to, so the user chooses which side wins before anything is written.
/// </summary>
public static class ProfileSwitch
{
    /// <summary>
    /// Tries the switch first without a winner, and returns any result other than "conflict"
    /// unchanged. On a conflict the user picks a side, with this profile preselected, and the
    /// switch is retried with that winner. Cancelling writes nothing and reports the profile's
    /// state before the attempt: cancelling "switch on" says it was left off.
    /// </summary>
    public static async Task<SaveResult> Run(Window owner, string name, bool on)
    {
        SaveResult result = await App.Work.SwitchProfile(name, on);
        if (result.Code != "conflict") return result;

        string winner = ConflictDialog.Ask(owner, result.Conflicts, switching: name);
        if (winner == null) return new SaveResult { Code = "cancelled", Message = $"\"{name}\" was left {(on ? "off" : "on")}; nothing was written." };
        return await App.Work.SwitchProfile(name, on, winner);
    }
}

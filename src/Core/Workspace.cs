using System.Diagnostics;
using System.IO;

namespace Alias.Core;

/// <summary>
/// Everything the program keeps about the hosts file being edited: what it was at the start, what is on
/// screen now, what is on disk now, and whether the two are the same. Saving first checks that the file is
/// still what was last read, then writes it with a helper process.
/// </summary>
public sealed class Workspace(Db db)
{
    private readonly Db db = db;

    public byte[] DiskBytes { get; private set; } = [];
    public string DiskText { get; private set; } = "";
    public string Enc { get; private set; } = "utf8";
    public bool Missing { get; private set; }
    public string ReadProblem { get; private set; } = "";
    public string Text { get; private set; } = "";
    public HostsDoc Doc { get; private set; } = new();
    public List<Issue> Issues { get; private set; } = [];

    public bool Dirty => Text != DiskText;
    public bool Stale { get; private set; }
    public ExternalChange? External { get; private set; }
    public event Action? Changed;

    public int Errors => Issues.Count(i => i.Error);
    public int Warnings => Issues.Count(i => !i.Error);

    /// <summary>Read the file and settle what every later comparison is measured against. Runs once, at start.</summary>
    public void Start(bool watch = true)
    {
        byte[]? bytes = ReadDisk(out string problem);
        ReadProblem = problem;
        // A missing file is not a read problem: it counts as empty and is still accepted, so the
        // first save creates it.
        Missing = bytes is null && problem == "";
        // When the file cannot be read, nothing is accepted and no version is recorded, so the
        // history is never measured against bytes that were not actually read.
        if (problem != "") return;
        bytes ??= [];
        Accept(bytes, false);

        FileVersion? last = db.Latest();
        if (last is null)
        {
            db.AddVersion(Fmt.Now, "original", "The hosts file as Alias first found it", DiskBytes, null);
        }
        else if (watch && last.Sha != TextCodec.Sha(DiskBytes))
        {
            // The file is not what Alias last saved, and nothing watched it while Alias was closed, so the
            // difference came from outside. Record it rather than silently pretending it did not happen.
            RecordExternal(db.GetContent(last.Sha) ?? [], DiskBytes, true);
        }
        // This reads back a notice left by an earlier run as well as one RecordExternal just made,
        // so a change seen while Alias was open is still offered at the next start.
        External = db.GetState<ExternalChange>("external");
        // The notice is still real only while the file is what it was when the change was recorded. If it
        // changed again while Alias was closed, nobody ever saw that, so forget the old record rather than
        // offer to restore a state that is no longer the last one: the change is already in the history.
        if (External is not null && External.AfterSha != TextCodec.Sha(DiskBytes))
        {
            Dismiss();
        }
    }

    /// <summary>Put what is on disk, decoded, into this copy. When Alias has its own edits in hand, keep
    /// them in hand and only move what they are measured against: that state is shown as stale instead.</summary>
    private void Accept(byte[] bytes, bool keepEdits)
    {
        // Dirty has to be taken before DiskText moves, because afterwards it would compare the
        // edits with the new disk text.
        bool wasDirty = Dirty;
        DiskBytes = bytes;
        (DiskText, Enc) = TextCodec.Decode(bytes);
        SyncProfiles();
        if (wasDirty && keepEdits)
        {
            // Set runs again even though Text is unchanged, because Enc may have changed and the
            // issues are checked against it.
            Set(Text);
        }
        else
        {
            Stale = false;
            Set(DiskText);
        }
    }

    private void Set(string text)
    {
        Text = text;
        Doc = HostsDoc.Parse(text);
        Issues = Validate.Check(Doc, Enc);
    }

    /// <summary>
    /// Read the file without locking it against other programs. Returns null when it is not there; when it
    /// cannot be read, the reason is given.
    /// </summary>
    private static byte[]? ReadDisk(out string problem)
    {
        problem = "";
        FileShare share = FileShare.ReadWrite | FileShare.Delete;
        try
        {
            using FileStream s = new(Paths.HostsFile, FileMode.Open, FileAccess.Read, share);
            byte[] bytes = new byte[s.Length];
            s.ReadExactly(bytes);
            return bytes;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return null; }
        catch (Exception ex) { problem = ex.Message; return null; }
    }

    private void RecordExternal(byte[] before, byte[] after, bool whileClosed)
    {
        ExternalChange? previous = db.GetState<ExternalChange>("external");
        // Changes that come one after another fold into the first notice: its BeforeSha stays the
        // state before the first outside change, so a revert goes all the way back. The version
        // entry counts only this latest step.
        byte[] was = previous is not null ? (db.GetContent(previous.BeforeSha) ?? before) : before;
        List<DiffLine> changed = Diff.Texts(TextCodec.Decode(was).Text, TextCodec.Decode(after).Text);
        DiffCount count = Diff.Count(Diff.Texts(TextCodec.Decode(before).Text, TextCodec.Decode(after).Text));
        db.AddVersion(Fmt.Now, "external",
            (whileClosed ? "Changed outside Alias while Alias was closed: " : "Changed outside Alias: ") + count.ToString().ToLowerInvariant(),
            after, count);
        External = new ExternalChange
        {
            Ts = Fmt.Now,
            BeforeSha = db.PutContent(was),
            AfterSha = TextCodec.Sha(after),
            Summary = Diff.Count(changed).ToString(),
            Sample = Diff.Sample(changed, 3),
            WhileClosed = whileClosed
        };
        db.SetState("external", External);
        Log.Write($"The hosts file was changed by something other than Alias: {External.Summary}.");
    }

    /// <summary>Called when Windows tells us the file changed. Returns whether the copy changed.</summary>
    public bool CheckDisk()
    {
        if (Saver.Busy) return false; // our own write, still in progress
        byte[]? current = ReadDisk(out string problem);
        if (problem != "") return false;
        bool gone = current is null;
        current ??= [];
        // Comparing bytes rather than text catches a change in encoding or line endings that
        // decodes to the same text, and it also lets an empty read match an empty or missing file.
        if (current.SequenceEqual(DiskBytes)) return false; // our own write, or a spurious notification
        // Let the file settle and read it again before recording the difference.
        Thread.Sleep(200);
        byte[] settled = ReadDisk(out problem) ?? [];
        if (problem != "" || !settled.SequenceEqual(current) || Saver.Busy) return false;
        // This runs before Accept, so DiskBytes is still the old copy and the recorded "before" is
        // what Alias last knew, not the new bytes.
        RecordExternal(DiskBytes, current, false);
        bool had = Dirty;
        Missing = gone;
        Accept(current, true);
        // Stale is only set when edits were in hand before the change and still differ from the
        // new disk text; edits that now match the file are not stale.
        Stale = had && Dirty;
        Changed?.Invoke();
        return true;
    }

    private void Dismiss()
    {
        External = null;
        db.ClearState("external");
    }

    public void Keep()
    {
        Dismiss();
        Changed?.Invoke();
    }

    public async Task<SaveResult> Revert()
    {
        if (External is null || db.GetContent(External.BeforeSha) is not { } bytes)
        {
            return new SaveResult { Message = "There is nothing to revert." };
        }
        var result = await SaveBytes(bytes, "restore", "Reverted a change made outside Alias", true);
        if (result.Ok) Keep();
        return result;
    }

    /// <summary>
    /// Bring the record of profiles in step with the file: remember every profile the file uses, the way
    /// it uses it, and switch off any that is no longer there. The record is what the next reinstall is
    /// restored from, so it has to follow the file by itself.
    /// </summary>
    private void SyncProfiles()
    {
        // This parses DiskText, not Text: profiles follow the file on disk, and unsaved edits do
        // not count as switching one on or off.
        HostsDoc now = HostsDoc.Parse(DiskText);
        List<Block> blocks = now.Blocks();
        List<Profile> profiles = db.Profiles();
        foreach (Block block in blocks)
        {
            string body = now.Body(block);
            // Names match case-insensitively, so a block whose name differs only in case updates
            // the existing profile and does not add a second one.
            Profile? mine = profiles.FirstOrDefault(p => Same(p.Name, block.Name));
            if (mine is null)
            {
                db.SaveProfile(new Profile { Name = block.Name, Active = true, Body = body });
            }
            else if (!mine.Active || mine.Body != body)
            {
                mine.Active = true;
                mine.Body = body;
                db.SaveProfile(mine);
            }
        }
        // A profile Alias knew about and that is no longer in the file has been switched off, whether or
        // not Alias did it. Its body is kept so that switching it on again needs no typing.
        foreach (Profile gone in profiles.Where(p => p.Active && !blocks.Any(b => Same(b.Name, p.Name))))
        {
            gone.Active = false;
            db.SaveProfile(gone);
        }
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    public List<Profile> Profiles() => db.Profiles();

    /// <summary>Why a profile cannot be called this, or null when it can.</summary>
    public string? NameProblem(string name, long exceptId = 0)
    {
        name = name.Trim();
        if (name == "") return "Give the profile a name.";
        if (name.Length > MaxName) return $"Keep the name under {MaxName} characters.";
        if (name.Contains(">>>") || name.Contains("<<<") || name.Any(char.IsControl))
        {
            return "The name cannot contain >>> or <<<.";
        }
        // Editing passes its own id to exceptId. A new name, where exceptId is 0, is also checked
        // against blocks in the edited text that are not yet profiles.
        if (db.Profiles().Any(p => p.Id != exceptId && Same(p.Name, name)) ||
            (exceptId == 0 && Doc.FindBlock(name) is not null))
        {
            return $"There is already a profile called \"{name}\".";
        }
        return null;
    }

    public Profile CreateProfile(string name, string body, string source = "")
    {
        var p = new Profile { Name = name.Trim(), Body = body, Source = source, Created = Fmt.Now };
        db.SaveProfile(p);
        Changed?.Invoke();
        return p;
    }
    public void UpdateProfile(Profile p) { db.SaveProfile(p); Changed?.Invoke(); }
    public void DeleteProfile(Profile p) { db.DeleteProfile(p.Id); Changed?.Invoke(); }

    /// <summary>A profile's lines as the hosts file has them now, which is where edits made by hand land.</summary>
    public string BodyOf(Profile p)
    {
        Block? block = Doc.FindBlock(p.Name);
        return block is null ? p.Body : Doc.Body(block);
    }

    /// <summary>Switch one profile on or off, writing only that: the edit rests on the file as it is on disk now, so anything else is left as it is.</summary>
    public async Task<SaveResult> SwitchProfile(string name, bool on, string? winner = null)
    {
        if (!Licensing.Full) return LockedResult;
        Profile? profile = db.FindProfile(name);
        if (profile is null) return new SaveResult { Message = $"There is no profile called \"{name}\"." };
        // Reading the disk first lets an outside change be recorded, and the edit below rests on
        // that state rather than on an older copy.
        CheckDisk();
        HostsDoc now = HostsDoc.Parse(DiskText);
        // The edits are kept aside so the same switch can be made to them after the save, without
        // losing work that is still in hand.
        string edited = Text;
        bool dirty = Dirty;
        if (on)
        {
            if (now.FindBlock(profile.Name) is not null)
            {
                return new SaveResult { Ok = true, Message = $"\"{profile.Name}\" is already on." };
            }
            now.AddBlock(profile.Name, profile.Body);
            List<Conflict> conflicts = Validate.Conflicts(now);
            if (conflicts.Count > 0)
            {
                if (winner is null)
                {
                    return new SaveResult { Code = "conflict", Conflicts = conflicts,
                        Message = $"\"{profile.Name}\" disagrees with what is already on about {Fmt.N(conflicts.Count, "host name")}." };
                }
                // Settling a conflict rewrites lines outside the block, so these edits could not
                // simply be carried over afterwards; the switch is refused while edits are in
                // hand.
                if (dirty)
                {
                    return new SaveResult { Code = "invalid",
                        Message = "Save or discard your pending changes first, then switch this profile on: settling the conflict changes other lines too." };
                }
                Validate.Resolve(now, winner);
            }
            Block added = now.FindBlock(profile.Name)!;
            // Only errors strictly between the begin and end markers count, so problems elsewhere
            // in the file do not stop a profile from being switched on. The message numbers lines
            // from the marker; for example, an error on file line 12 with Begin at 10 is reported
            // as line 2.
            Issue? bad = Validate.Check(now, null).FirstOrDefault(i => i.Error && i.Line > added.Begin && i.Line < added.End);
            if (bad is not null)
            {
                return new SaveResult { Code = "invalid",
                    Message = $"\"{profile.Name}\" was not switched on because of line {bad.Line - added.Begin} in it: {bad.Message}" };
            }
        }
        else
        {
            Block? block = now.FindBlock(profile.Name);
            if (block is null) return new SaveResult { Ok = true, Message = $"\"{profile.Name}\" is already off." };
            // Switch off what is on screen, not what was last switched on: the stored record of a profile can
            // be a version that is not the one in use once the user has been editing.
            if (dirty)
            {
                Block? shown = Doc.FindBlock(profile.Name);
                // When the block on screen has been edited so that it differs from disk, switching
                // it off would throw those edits away without a word, so this is refused until
                // they are saved or discarded.
                if (shown is null || Doc.Body(shown) != now.Body(block))
                {
                    return new SaveResult { Code = "invalid",
                        Message = $"Save or discard your pending changes to \"{profile.Name}\" first, then switch it off." };
                }
            }
            now.RemoveBlock(profile.Name);
        }
        now.FixEols();
        SaveResult result = await SaveBytes(TextCodec.Encode(now.Serialize(), Enc), "alias",
            $"Profile \"{profile.Name}\" switched {(on ? "on" : "off")}", true);
        if (result.Ok && dirty)
        {
            HostsDoc again = HostsDoc.Parse(edited);
            if (on) again.AddBlock(profile.Name, profile.Body); else again.RemoveBlock(profile.Name);
            again.FixEols();
            Set(again.Serialize());
            // The carried-over edits now rest on the new disk text, so they are not stale even
            // when they still differ from it.
            Stale = false;
            Changed?.Invoke();
        }
        return result;
    }

    /// <summary>The answer when the trial has ended. Nothing is written.</summary>
    private static SaveResult LockedResult => new()
    {
        Code = "locked", Message = "The trial has ended. Enter a licence key to use Alias again."
    };

    public Task<SaveResult> Save()
    {
        if (!Licensing.Full) return Task.FromResult(LockedResult);
        if (!Dirty) return Task.FromResult(new SaveResult { Ok = true, Message = "There is nothing to save." });
        if (Errors > 0)
        {
            return Task.FromResult(new SaveResult
            {
                Code = "invalid",
                Message = $"Not saved: {Fmt.N(Errors, "problem")} must be put right first. " +
                    $"The first is on line {Issues.First(i => i.Error).Line + 1}: {Issues.First(i => i.Error).Message}"
            });
        }
        return SaveBytes(TextCodec.Encode(Text, Enc), "alias", null, false);
    }

    private async Task<SaveResult> SaveBytes(byte[] bytes, string source, string? summary, bool keepEdits, string op = "save")
    {
        byte[]? current = ReadDisk(out string why);
        if (why != "") return new SaveResult { Code = "blocked", Message = "The hosts file could not be read: " + why };
        // This is the check that the file is still what was last read. On a mismatch nothing is
        // written, and CheckDisk records the outside change so that a notice appears.
        if (!(current ?? []).SequenceEqual(DiskBytes))
        {
            CheckDisk();
            return new SaveResult { Code = "changed",
                Message = "The hosts file was changed by something else a moment ago. Nothing was written. " +
                "Look at the notice about that change, then try again." };
        }
        if (bytes.SequenceEqual(DiskBytes))
        {
            // Edits that come to the bytes already on disk are dropped, so Dirty does not stay set
            // because of a difference that only comes from encoding.
            if (!keepEdits && Dirty) { Set(DiskText); Changed?.Invoke(); }
            return new SaveResult { Ok = true, Message = "The hosts file already reads exactly that way, so nothing was written." };
        }
        string before = DiskText;
        string after = TextCodec.Decode(bytes).Text;
        // An empty hash is passed when the file did not exist; otherwise the hash of what was last
        // read is passed.
        SaveResult result = await Task.Run(() => Saver.Write(bytes, op, current is null ? "" : TextCodec.Sha(DiskBytes)));
        foreach (string line in result.Log) Log.Write("  helper: " + line);
        if (!result.Ok)
        {
            Log.Write($"Save not done ({result.Code}): {result.Message}");
            return result;
        }
        DiffCount count = Diff.Count(Diff.Texts(before, after));
        db.AddVersion(Fmt.Now, source, summary ?? Cap(count.ToString()), bytes, count);
        Missing = false;
        Accept(bytes, keepEdits);
        // A successful write replaces whatever an outside change had left, so any pending notice
        // is cleared.
        Dismiss();
        bool flushed = Saver.Flush();
        // Ask one thing about one changed name: whether what the system now answers with is what was saved.
        // When it is not, the cause cannot be picked apart here and the message says so rather than guess.
        result.Lookup = await Task.Run(() => Lookup(HostsDoc.Parse(before), HostsDoc.Parse(after)));
        result.Message = "Saved (" + count.ToString().ToLowerInvariant() + "). " +
            (flushed ? "The DNS cache was emptied. " : "The DNS cache could not be emptied. ") +
            result.Lookup +
            (result.PermissionsKept ? "" : " The file's permissions could not be kept exactly as they were; check them.");
        Log.Write($"{source}: {summary ?? count.ToString()} - {result.Message}");
        // Undo texts were measured against the old disk contents. They are dropped here so that an
        // undo cannot silently bring back text that was just saved over.
        undo.Clear();
        redo.Clear();
        Changed?.Invoke();
        return result;
    }

    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Ask the system about the first entry that changed or went away, when there is one: it shows whether
    /// the file is being read at all and whether something else is giving the answer.
    /// </summary>
    private static string Lookup(HostsDoc before, HostsDoc after)
    {
        Dictionary<string, string> First(HostsDoc doc)
        {
            // IPv4 and IPv6 entries are kept apart, so an IPv6 entry is looked for as such.
            var map = new Dictionary<string, string>();
            foreach (var (name, ip, _) in doc.Active())
            {
                // TryAdd keeps the first line for each name and address kind, which matches "first
                // line wins" and the order in which answers are looked for.
                map.TryAdd((Hosts.IsV6(ip) ? "6" : "4") + Hosts.NameKey(name), Hosts.IpKey(ip));
            }
            return map;
        }
        Dictionary<string, string> was = First(before);
        Dictionary<string, string> now = First(after);
        // Changed and added names are looked at before ones that went away; when there are
        // several, only the first in order is checked.
        KeyValuePair<string, string> changed = now.FirstOrDefault(p => !was.TryGetValue(p.Key, out var old) || old != p.Value);
        KeyValuePair<string, string> gone = was.FirstOrDefault(p => !now.ContainsKey(p.Key));
        if (changed.Key is null && gone.Key is null)
        {
            return "No host name changed, so there was nothing to look up.";
        }
        // The key has the address kind as its first character; the rest is the name.
        string key = changed.Key ?? gone.Key!;
        // This drops the one-character "4"/"6" prefix added in First.
        string fname = key[1..];
        List<string> answers = Saver.Resolve(fname, 5000);
        string shown = answers.Count == 0 ? "nothing" : string.Join(", ", answers);
        if (Paths.TestCopy)
        {
            return $"This is a test copy, which Windows does not read, so the look-up proves nothing ({fname} resolves to {shown}).";
        }
        if (changed.Key is not null)
        {
            return answers.Contains(changed.Value)
                ? $"Checked: {fname} now resolves to {changed.Value}, as saved."
                : $"Checked: {fname} resolves to {shown}, not {changed.Value}. An earlier line for the same name, or a program with its own DNS, may be answering first.";
        }
        return answers.Contains(gone.Value)
            ? $"Checked: {fname} still resolves to {gone.Value}, though the hosts file no longer says so. Something else is giving that answer."
            : $"Checked: {fname} no longer comes from the hosts file; it now resolves to {shown}.";
    }

    /// <summary>Put an earlier version of the file back, going through the saving and the helper like any other write.</summary>
    public Task<SaveResult> RestoreVersion(long id)
    {
        if (!Licensing.Full) return Task.FromResult(LockedResult);
        CheckDisk();
        FileVersion? v = db.GetVersion(id);
        if (v is null || db.GetContent(v.Sha) is not { } bytes)
        {
            return Task.FromResult(new SaveResult { Message = "That version is no longer on record." });
        }
        string summary = v.Source == "original"
                ? "Restored the original hosts file"
                : $"Restored the version of {Fmt.Local(v.Ts):d MMM yyyy, HH:mm}";
        return SaveBytes(bytes, "restore", summary, false);
    }

    public Task<SaveResult> RestoreOriginal()
    {
        CheckDisk();
        if (db.Original() is not { } v || db.GetContent(v.Sha) is not { } bytes)
        {
            return Task.FromResult(new SaveResult { Message = "Alias has no original on record yet: it has never saved this hosts file." });
        }
        return SaveBytes(bytes, "restore", "Restored the original hosts file", false, op: "original");
    }

    public Task<SaveResult> ProfilesOff()
    {
        CheckDisk();
        if (HostsDoc.Parse(DiskText).Blocks().Count == 0)
        {
            return Task.FromResult(new SaveResult { Ok = true, Message = "No Alias profile is switched on, so there is nothing to turn off." });
        }
        return SaveBytes(TextCodec.Encode(HostsDoc.WithoutBlocks(DiskText), Enc), "alias", "All Alias profiles switched off", false, op: "profiles-off");
    }

    public int ProfilesOn => HostsDoc.Parse(DiskText).Blocks().Count;

    /// <summary>True once the file no longer reads as it did when Alias first saw it.</summary>
    public bool DiffersFromOriginal => db.Original() is { } o && o.Sha != TextCodec.Sha(DiskBytes);

    // ---------- undo and redo ----------

    private readonly List<string> undo = [];
    private readonly List<string> redo = [];
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;

    /// <summary>Keep earlier texts so that undo works well past the last save, up to a point that does not balloon.</summary>
    private void Push()
    {
        undo.Add(Text);
        redo.Clear();
        // This holds at most 100 texts. Beyond 5 entries it also trims while the total goes over
        // 40 million characters, so at least 5 steps are always kept, however large the file.
        while (undo.Count > 100 || (undo.Count > 5 && undo.Sum(t => (long)t.Length) > 40_000_000))
        {
            undo.RemoveAt(0);
        }
    }

    public void Edit(Action<HostsDoc> change)
    {
        if (!Licensing.Full) return;
        var doc = HostsDoc.Parse(Text);
        change(doc);
        doc.FixEols();
        string next = doc.Serialize();
        if (next == Text) return;
        Push();
        Set(next);
        Changed?.Invoke();
    }

    public void SetText(string text)
    {
        if (!Licensing.Full || text == Text) return;
        Push();
        Set(text);
        Changed?.Invoke();
    }

    public void Undo() => Step(undo, redo);
    public void Redo() => Step(redo, undo);

    private void Step(List<string> from, List<string> to)
    {
        if (from.Count == 0) return;
        // The current text is pushed onto the other stack before stepping, so undo and redo stay
        // each other's inverse. Step calls Set directly, not Push, so redo is not cleared.
        to.Add(Text);
        Set(from[^1]);
        from.RemoveAt(from.Count - 1);
        Changed?.Invoke();
    }

    public void Discard()
    {
        if (!Dirty) return;
        // Discarding can be undone: the edited text goes onto the undo stack first.
        Push();
        Stale = false;
        Set(DiskText);
        Changed?.Invoke();
    }

    /// <summary>
    /// Add every line of a paste that makes sense, and return the rest unchanged for the messages area.
    /// A line of bare names takes the default address typed beside the box. </summary>
    public (int added, List<string> rejected) AddLines(string pasted, string defaultIp, string group)
    {
        var got = new List<string>();
        var gave = new List<string>();
        foreach (string raw in pasted.Split('\n'))
        {
            string line = raw.Trim('\r', ' ', '\t');
            if (line == "") continue;
            HostLine parsed = HostLine.Parse(line, "");
            if (parsed.Kind is LineKind.Entry or LineKind.Disabled or LineKind.Comment)
            {
                got.Add(line);
            }
            else if (parsed.Kind == LineKind.Invalid && !Hosts.IsIp(parsed.Ip))
            {
                int hash = line.IndexOf('#');
                string[] names = (hash >= 0 ? line[..hash] : line).Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries);
                // If any name is bad, or the default address is not an address, the whole line
                // goes back untouched. A partly fixed line is never added.
                if (names.Length != 0 && Hosts.IsIp(defaultIp) && names.All(n => Hosts.NameProblem(n) is null))
                {
                    got.Add(HostLine.Format(defaultIp, names, hash < 0 ? "" : line[(hash + 1)..], true));
                }
                else
                {
                    gave.Add(line);
                }
            }
            else
            {
                gave.Add(line);
            }
        }
        if (got.Count > 0)
        {
            // Every accepted line goes in through one Edit, so the whole paste is undone in one
            // step.
            Edit(doc => { foreach (string line in got) doc.Add(line, group); });
        }
        return (got.Count, gave);
    }

    private const int MaxName = 60;

    /// <summary>Ask DNS for a name the way the system does, using the hosts file (which is what we want) and the DNS cache.</summary>
    public string Test(string name)
    {
        var answers = Saver.Resolve(name, 5000);
        var want = HostsDoc.Parse(DiskText).Active().Where(a => Hosts.NameKey(a.Host) == Hosts.NameKey(name))
            // The first saved entry of each address kind.
            .GroupBy(a => Hosts.IsV6(a.Ip)).Select(g => g.First()).ToList();
        var would = Doc.Active().Where(a => Hosts.NameKey(a.Host) == Hosts.NameKey(name)).Select(a => Hosts.IpKey(a.Ip)).Distinct().ToList();

        string whole = answers.Count == 0
            ? $"{name} does not resolve to anything on this PC right now."
            : $"{name} resolves to {string.Join(" and ", answers)} on this PC right now.";
        string copy = Paths.TestCopy ? " Alias is working on a test copy, which Windows does not read." : "";

        if (want.Count == 0)
        {
            return whole +
                (answers.Count == 0 ? "" : " That does not come from the hosts file: no line that is switched on in the saved file names it, so the answer is from DNS.") +
                (would.Count > 0 ? $" Your unsaved changes would send it to {string.Join(" and ", would)} once saved." : "") + copy;
        }
        var wantKeys = want.Select(s => Hosts.IpKey(s.Ip)).ToList();
        string lines = string.Join(" and ", want.Select(s => $"line {s.Line + 1} ({Hosts.IpKey(s.Ip)})"));
        // Any one of the saved addresses appearing among the answers counts as a match; the two
        // kinds are not both required.
        bool match = wantKeys.Any(answers.Contains);
        return whole +
            (match ? $" That comes from the hosts file, {lines}." : $" The hosts file says otherwise on {lines}, so something else is answering first, or Windows has not read the file again yet.") +
            (would.Count > 0 && !would.SequenceEqual(wantKeys) ? $" Your unsaved changes would send it to {string.Join(" and ", would)} once saved." : "") + copy;
    }
}

public enum DiffOp { Same, Add, Remove }

/*
 * Drives Workspace end to end on a test copy of the hosts file and a database opened with it:
 * saving and what stops it, undo and redo, switching a profile with unsaved edits, adding pasted
 * lines and noticing outside changes. Each test writes the starting file with Hosts, opens the
 * database and workspace together, and disposes the database at the end. Results carry Ok, a Code
 * and a Message, and the tests check both the file on disk and the text in hand.
 */
using Alias.Core;
using Mint.Client;
using Xunit;

namespace Alias.Tests;

/// <summary>The workspace: when it refuses to save, undo and redo, switching a profile with edits in hand, and adding lines.</summary>
public sealed class WorkspaceTests : TestCopy
{
    /// <summary>
    /// CRLF one-liner that most tests start from.
    /// </summary>
    const string Start = "127.0.0.1 localhost\r\n";

    [Fact]
    public async Task Save_refuses_text_with_errors_and_a_file_changed_underneath()
    {
        Hosts(Start);
        var (db, ws) = Open();
        using (db)
        {
            // The third line has a bad name, so the save must stop before writing.
            ws.SetText(Start + "1.2.3.4 ok.test\r\n1.2.3.4 bad!\r\n");
            var invalid = await ws.Save();
            Assert.Equal("invalid", invalid.Code);
            // The message counts the problems, gives the first one's line from one, and repeats
            // the name check's reason.
            Assert.Equal("Not saved: 1 problem must be put right first. The first is on line 3: \"bad!\" is not a valid host name: \"!\" is not allowed in a host name.", invalid.Message);

            ws.SetText(Start + "1.2.3.4 ok.test\r\n");
            // The file changes on disk behind the workspace.
            File.AppendAllText(HostsFile, "6.6.6.6 outside.test\r\n");
            var changed = await ws.Save();
            Assert.Equal("changed", changed.Code);
            // The outside change stays on disk and is not written over.
            Assert.Equal(Start + "6.6.6.6 outside.test\r\n", Read());
            Assert.Equal("1 line added", ws.External!.Summary);
            // The workspace is marked stale with a summary, and the unsaved text stays in hand.
            Assert.True(ws.Stale);
            Assert.Equal(Start + "1.2.3.4 ok.test\r\n", ws.Text);
        }
    }

    [Fact]
    public async Task An_ended_trial_stops_every_edit_and_save()
    {
        Hosts(Start);
        var (db, ws) = Open();
        using (db)
        {
            ws.SetText(Start + "1.2.3.4 a.test\r\n");
            // Forces the ended trial; finally reloads the licence so later tests are not locked.
            Licensing.Set(new LicenceStatus(LicenceState.TrialEnded, "The trial has ended."));
            try
            {
                Assert.Equal("locked", (await ws.Save()).Code);
                Assert.Equal("locked", (await ws.SwitchProfile("Any", true)).Code);
                // SetText is ignored while locked, so neither the text nor the file changes.
                ws.SetText("");
                Assert.Equal(Start + "1.2.3.4 a.test\r\n", ws.Text);
                Assert.Equal(Start, Read());
            }
            finally { Licensing.Reload(); }
        }
    }

    [Fact]
    public async Task Save_refuses_a_read_only_file_and_keeps_the_permissions_of_one_it_writes()
    {
        Hosts(Start);
        var (db, ws) = Open();
        using (db)
        {
            // Read-only makes Save refuse before writing anything.
            File.SetAttributes(HostsFile, FileAttributes.ReadOnly);
            ws.SetText(Start + "1.2.3.4 a.test\r\n");
            var refused = await ws.Save();
            Assert.Equal("blocked", refused.Code);
            Assert.StartsWith("The hosts file is marked read-only, so nothing was written.", refused.Message);

            // Owner write access lets the save through, and this exact mode must survive it.
            File.SetUnixFileMode(HostsFile, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead);
            var saved = await ws.Save();
            Assert.True(saved.Ok);
            Assert.True(saved.PermissionsKept);
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead, File.GetUnixFileMode(HostsFile));
            Assert.Equal(Start + "1.2.3.4 a.test\r\n", Read());
        }
    }

    [Fact]
    public async Task A_missing_file_is_made_by_the_first_save()
    {
        // No Hosts call, so the workspace opens with no file.
        var (db, ws) = Open();
        using (db)
        {
            Assert.True(ws.Missing);
            ws.SetText("1.2.3.4 a.test\r\n");
            Assert.True((await ws.Save()).Ok);
            Assert.Equal("1.2.3.4 a.test\r\n", Read());
            Assert.False(ws.Missing);
            // The first save records two versions, the alias one first.
            Assert.Equal(["alias", "original"], db.Versions(10).Select(v => v.Source));
        }
    }

    [Fact]
    public async Task Undo_and_redo_step_through_the_edits_until_a_save()
    {
        Hosts(Start);
        var (db, ws) = Open();
        using (db)
        {
            ws.SetText("a\r\n");
            ws.Edit(doc => doc.Add("1.1.1.1 b.test"));
            // Discard returns to the loaded text and is itself a step undo can take back.
            ws.Discard();
            Assert.Equal(Start, ws.Text);
            ws.Undo();
            Assert.Equal("a\r\n1.1.1.1 b.test\r\n", ws.Text);
            // Two more undos pass the SetText and reach the start, leaving nothing to undo.
            ws.Undo();
            ws.Undo();
            Assert.Equal(Start, ws.Text);
            Assert.False(ws.CanUndo);
            ws.Redo();
            Assert.Equal("a\r\n", ws.Text);
            // A new edit after undoing clears the redo steps.
            ws.SetText("1.1.1.1 c.test\r\n");
            Assert.False(ws.CanRedo);
            Assert.True((await ws.Save()).Ok);
            // A save clears the undo history.
            Assert.False(ws.CanUndo);
        }
    }

    [Fact]
    public async Task Switching_a_profile_carries_the_edits_in_hand_over()
    {
        Hosts(Start);
        var (db, ws) = Open();
        using (db)
        {
            ws.CreateProfile("Dev", "1.2.3.4 dev.test\r\n");
            ws.SetText(Start + "5.5.5.5 mine.test\r\n");
            // The name matches without case, and switching on writes the block to disk at once.
            var on = await ws.SwitchProfile("dev", true);
            Assert.True(on.Ok);
            string block = "\r\n# >>> Alias profile: Dev >>>\r\n1.2.3.4 dev.test\r\n# <<< Alias profile: Dev <<<\r\n";
            Assert.Equal(Start + block, Read());
            // Disk gets only the block, while the text in hand keeps the unsaved row before it, so
            // the workspace stays dirty.
            Assert.Equal(Start + "5.5.5.5 mine.test\r\n" + block, ws.Text);
            Assert.True(ws.Dirty);
            Assert.True(db.FindProfile("DEV")!.Active);

            ws.Edit(doc => doc.SetBody("Dev", "9.9.9.9 dev.test\r\n"));
            // With the block body changed in hand, switching off is refused and the file keeps the
            // block as written.
            var off = await ws.SwitchProfile("Dev", false);
            Assert.Equal("invalid", off.Code);
            Assert.Equal(Start + block, Read());
            Assert.Equal("There is no profile called \"Gone\".", (await ws.SwitchProfile("Gone", true)).Message);
        }
    }

    [Fact]
    public void Added_lines_take_the_default_address_and_bad_ones_come_back()
    {
        Hosts(Start + "\r\n# >>> Alias profile: P >>>\r\n# <<< Alias profile: P <<<\r\n");
        var (db, ws) = Open();
        using (db)
        {
            // Bare names take the default address, and everything goes into P.
            var (added, rejected) = ws.AddLines("a.test, b.test # note\n# 2.2.2.2 off.test\r\n\n3.3.3.3 bad!\nc.test -d.test\n", "10.0.0.1", "P");
            // The bare names and the disabled row are added; the empty line is neither added nor
            // rejected.
            Assert.Equal(2, added);
            // A line with any bad name comes back whole, as typed.
            Assert.Equal(["3.3.3.3 bad!", "c.test -d.test"], rejected);
            // Added lines take CRLF and a tab after the address.
            Assert.Equal(Start + "\r\n# >>> Alias profile: P >>>\r\n10.0.0.1\ta.test b.test # note\r\n# 2.2.2.2 off.test\r\n# <<< Alias profile: P <<<\r\n", ws.Text);
            // An invalid default address adds nothing for lines holding only names.
            Assert.Equal(0, ws.AddLines("e.test", "not-an-ip", "").added);
        }
    }

    [Fact]
    public void Outside_changes_made_while_closed_fold_into_one_notice()
    {
        Hosts(Start);
        // Opening and closing once records the file as it stood.
        Open().Item1.Dispose();
        File.AppendAllText(HostsFile, "6.6.6.6 a.test\r\n");
        var (db, ws) = Open();
        // A change made while closed is noticed at the next open.
        using (db) Assert.True(ws.External!.WhileClosed);
        File.AppendAllText(HostsFile, "7.7.7.7 b.test\r\n");
        (db, ws) = Open();
        using (db)
        {
            // The notice counts both additions together, while each open recorded its own external
            // version, the latest summing up only its one line.
            Assert.Equal("2 lines added", ws.External!.Summary);
            Assert.Equal(["external", "external", "original"], db.Versions(10).Select(v => v.Source));
            Assert.Equal("Changed outside Alias while Alias was closed: 1 line added", db.Latest()!.Summary);
        }
    }
}

using System.Net;
using System.Net.Sockets;
using System.Text;
using Alias.Core;
using Mint.Client;
using Xunit;

namespace Alias.Tests;

/// <summary>Each headless feature, run through Program.Main on a test copy.</summary>
public sealed class FeatureTests : TestCopy
{
    const string Start = "127.0.0.1\tlocalhost\r\n# a comment\r\n10.0.0.1 one.test two.test\r\n";

    [Fact]
    public void Roundtrip_gives_back_the_same_bytes()
    {
        byte[] bytes = [0xFF, 0xFE, .. Encoding.Unicode.GetBytes("1.2.3.4 a.test\n# x\r\n\r5.6.7.8 b.test")];
        File.WriteAllBytes(In("utf16"), bytes);
        var (code, report) = Alias("--roundtrip", In("utf16"));
        Assert.Equal(0, code);
        Assert.True(report.GetProperty("same").GetBoolean());
        Assert.Equal(2, report.GetProperty("rows").GetInt32());
    }

    [Fact]
    public void Flush_reports_whether_it_could()
    {
        var (code, report) = Alias("--flush");
        Assert.Equal(0, code);
        Assert.Equal(System.Text.Json.JsonValueKind.False, report.GetProperty("wrote").ValueKind);
    }

    [Fact]
    public void Status_lists_rows_profiles_and_problems()
    {
        Hosts(Start + "300.1.1.1 bad.test\r\n\r\n# >>> Alias profile: Dev >>>\r\n# 1.2.3.4 dev.test\r\n# <<< Alias profile: Dev <<<\r\n");
        var (code, report) = Alias("--status");
        Assert.Equal(0, code);
        var rows = report.GetProperty("rows").EnumerateArray().ToList();
        Assert.Equal([1, 3, 4, 7], rows.Select(r => r.GetProperty("line").GetInt32()));
        Assert.Equal("Dev", rows[3].GetProperty("group").GetString());
        Assert.False(rows[3].GetProperty("on").GetBoolean());
        Assert.Equal("Dev", report.GetProperty("profiles")[0].GetProperty("name").GetString());
        Assert.Equal(3, report.GetProperty("issues")[0].GetProperty("Line").GetInt32());
    }

    [Fact]
    public void Save_text_writes_the_file_through_the_safe_save()
    {
        Hosts(Start);
        File.WriteAllText(In("new.txt"), "1.2.3.4 new.test\r\n");
        var (code, report) = Alias("--save-text", In("new.txt"));
        Assert.Equal(0, code);
        Assert.True(report.GetProperty("Ok").GetBoolean());
        Assert.Equal("1.2.3.4 new.test\r\n", Read());
        Assert.False(File.Exists(HostsFile + ".alias-new"));
    }

    [Fact]
    public void Add_puts_a_line_into_a_profiles_block_and_saves()
    {
        Hosts(Start + "\r\n# >>> Alias profile: Dev >>>\r\n# <<< Alias profile: Dev <<<\r\n");
        var (code, _) = Alias("--add", "127.0.0.1", "a.test,b.test", "--group", "Dev");
        Assert.Equal(0, code);
        Assert.Equal(Start + "\r\n# >>> Alias profile: Dev >>>\r\n127.0.0.1 a.test b.test\r\n# <<< Alias profile: Dev <<<\r\n", Read());
    }

    [Fact]
    public void Add_of_nothing_usable_saves_nothing()
    {
        Hosts(Start);
        var (code, report) = Alias("--add", "127.0.0.1", "bad_name!");
        Assert.Equal(1, code);
        Assert.Equal("127.0.0.1 bad_name!", report.GetProperty("warnings")[0].GetString());
        Assert.Equal(Start, Read());
    }

    [Fact]
    public async Task Import_reads_a_web_address_and_keeps_the_source()
    {
        Hosts(Start);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var answer = Task.Run(async () =>
        {
            var call = await server.GetContextAsync();
            call.Response.OutputStream.Write("0.0.0.0 ads.test\n0.0.0.0 track.test\n127.0.0.1 localhost\n"u8);
            call.Response.Close();
        });
        string url = $"http://127.0.0.1:{port}/hosts.txt";

        var (code, report) = Alias("--import", url, "Ads");
        await answer;
        Assert.Equal(0, code);
        Assert.Equal(2, report.GetProperty("entries").GetInt32());
        Assert.Equal(1, report.GetProperty("secondaryNames").GetInt32());
        var profile = Alias("--status").Report.GetProperty("profiles")[0];
        Assert.Equal(url, profile.GetProperty("kind").GetString());
        Assert.Equal(2, profile.GetProperty("rows").GetInt32());
        Assert.Equal(Start, Read());
    }

    [Fact]
    public void Profile_new_reads_a_file_and_keeps_no_source()
    {
        Hosts(Start);
        File.WriteAllText(In("list"), "1.2.3.4 a.test\n");
        Assert.Equal(0, Alias("--profile-new", "Mine", In("list")).Code);
        var profile = Alias("--status").Report.GetProperty("profiles")[0];
        Assert.Equal("Mine", profile.GetProperty("name").GetString());
        Assert.Equal("", profile.GetProperty("kind").GetString());
        Assert.Equal(1, Alias("--profile-new", "mine", In("list")).Code);
    }

    [Fact]
    public void Export_writes_the_lines_that_import_back_the_same()
    {
        Hosts(Start);
        File.WriteAllText(In("list"), "1.2.3.4 a.test b.test\n# 5.6.7.8 off.test\n");
        Alias("--profile-new", "Mine", In("list"));
        var (code, _) = Alias("--export", "MINE", In("out.txt"));
        Assert.Equal(0, code);
        byte[] written = File.ReadAllBytes(In("out.txt"));
        Assert.NotEqual(0xEF, written[0]);
        var back = ImportPreview.Read(Encoding.UTF8.GetString(written), "");
        Assert.Equal(ImportPreview.Read(File.ReadAllText(In("list")), "").Body, back.Body);
        Assert.Equal(1, Alias("--export", "Other", In("other.txt")).Code);
    }

    [Fact]
    public void Profile_on_and_off_switch_its_block_in_the_file()
    {
        Hosts(Start);
        File.WriteAllText(In("list"), "1.2.3.4 a.test\n");
        Alias("--profile-new", "Mine", In("list"));
        Assert.Equal(0, Alias("--profile-on", "Mine").Code);
        Assert.Equal(Start + "\r\n# >>> Alias profile: Mine >>>\r\n1.2.3.4\ta.test\r\n# <<< Alias profile: Mine <<<\r\n", Read());
        Assert.True(Alias("--status").Report.GetProperty("profiles")[0].GetProperty("active").GetBoolean());
        Assert.Equal(0, Alias("--profile-off", "Mine").Code);
        Assert.Equal(Start, Read());
    }

    [Fact]
    public void Profile_on_reports_a_conflict_and_settles_it_for_the_winner()
    {
        Hosts(Start);
        File.WriteAllText(In("list"), "10.9.9.9 one.test\n");
        Alias("--profile-new", "Mine", In("list"));
        var (code, report) = Alias("--profile-on", "Mine");
        Assert.Equal(1, code);
        Assert.Equal("conflict", report.GetProperty("Code").GetString());
        Assert.Equal("one.test", report.GetProperty("Conflicts")[0].GetProperty("Name").GetString());
        Assert.Equal(Start, Read());

        Assert.Equal(0, Alias("--profile-on", "Mine", "--winner", "Mine").Code);
        Assert.StartsWith("127.0.0.1\tlocalhost\r\n# a comment\r\n10.0.0.1 two.test\r\n# 10.0.0.1\tone.test\r\n", Read());
        Assert.Empty(Alias("--status").Report.GetProperty("issues").EnumerateArray());
    }

    [Fact]
    public void History_lists_the_versions_newest_first()
    {
        Hosts(Start);
        Alias("--add", "127.0.0.1", "a.test");
        var (code, report) = Alias("--history");
        Assert.Equal(0, code);
        Assert.Equal(["alias", "original"], report.EnumerateArray().Select(v => v.GetProperty("source").GetString()));
        Assert.Equal(1, report[0].GetProperty("Added").GetInt32());
    }

    [Fact]
    public void Restore_version_brings_back_the_bytes()
    {
        byte[] original = [0xEF, 0xBB, 0xBF, .. "1.1.1.1 a.test\n\n"u8];
        File.WriteAllBytes(HostsFile, original);
        File.WriteAllText(In("new.txt"), "2.2.2.2 b.test\n");
        Alias("--save-text", In("new.txt"));
        long first = Alias("--history").Report[1].GetProperty("Id").GetInt64();
        Assert.Equal(0, Alias("--restore-version", first.ToString()).Code);
        Assert.Equal(original, File.ReadAllBytes(HostsFile));
        Assert.Equal(1, Alias("--restore-version", "999").Code);
    }

    [Fact]
    public void Check_finds_an_edit_made_by_hand()
    {
        Hosts(Start);
        Assert.Equal(System.Text.Json.JsonValueKind.Null, Alias("--check").Report.GetProperty("External").ValueKind);
        File.AppendAllText(HostsFile, "6.6.6.6 evil.test\r\n");
        var (code, report) = Alias("--check");
        Assert.Equal(0, code);
        Assert.Equal("1 line added", report.GetProperty("External").GetProperty("Summary").GetString());
        Assert.Equal(2, Alias("--history").Report.GetArrayLength());
    }

    [Fact]
    public void Revert_undoes_the_outside_change()
    {
        Hosts(Start);
        Alias("--check");
        File.AppendAllText(HostsFile, "6.6.6.6 evil.test\r\n");
        Alias("--check");
        File.AppendAllText(HostsFile, "7.7.7.7 worse.test\r\n");
        var (code, _) = Alias("--revert");
        Assert.Equal(0, code);
        Assert.Equal(Start, Read());
        Assert.Equal(1, Alias("--revert").Code);
    }

    [Fact]
    public void Keep_leaves_the_outside_change_and_drops_the_notice()
    {
        Hosts(Start);
        Alias("--check");
        File.AppendAllText(HostsFile, "6.6.6.6 evil.test\r\n");
        Assert.Equal(0, Alias("--keep").Code);
        Assert.Equal(System.Text.Json.JsonValueKind.Null, Alias("--status").Report.GetProperty("external").ValueKind);
        Assert.EndsWith("evil.test\r\n", Read());
    }

    [Fact]
    public void Test_tells_whether_the_answer_comes_from_the_hosts_file()
    {
        Hosts(Start + "# 127.0.0.1 off.invalid\r\n");
        string note = Alias("--test", "localhost").Report.GetProperty("note").GetString()!;
        Assert.Contains("That comes from the hosts file, line 1 (127.0.0.1).", note);
        string none = Alias("--test", "off.invalid").Report.GetProperty("note").GetString()!;
        Assert.StartsWith("off.invalid does not resolve to anything", none);
        Assert.DoesNotContain("line", none);
    }

    [Fact]
    public void An_ended_trial_writes_nothing_and_exits_locked()
    {
        Hosts(Start);
        Licensing.Set(new LicenceStatus(LicenceState.TrialEnded, "The trial has ended."));
        try
        {
            var (code, report) = Alias("--add", "127.0.0.1", "a.test");
            Assert.Equal(2, code);
            Assert.Equal("locked", report.GetProperty("Code").GetString());
            Assert.Equal(Start, Read());
        }
        finally { Licensing.Reload(); }
    }

    [Fact]
    public void A_missing_value_is_reported()
    {
        var (code, report) = Alias("--restore-version");
        Assert.Equal(1, code);
        Assert.Equal("--restore-version needs 1 value.", report.GetProperty("error").GetString());
    }
}

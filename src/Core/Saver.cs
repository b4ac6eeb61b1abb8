using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.AccessControl;
using System.Text.Json;

namespace Alias.Core;

/// <summary>
/// The safe write: the file must still be what was last read; the new bytes go into a file beside it,
/// are read back and compared, and only then swapped in, keeping the file's permissions. A test copy is
/// written in this process; the real hosts file by a helper, this program started elevated.
/// </summary>
public static class Saver
{
    /// <summary>The option that starts this program as the helper.</summary>
    public const string HelperOption = "--write-hosts";

    private static volatile bool busy;
    public static bool Busy => busy;

    /// <summary><paramref name="expectedSha"/> is the SHA-256 of the file as last read, or "" when it did not exist.</summary>
    public static SaveResult Write(byte[] bytes, string op, string expectedSha)
    {
        busy = true;
        try { return Paths.TestCopy ? WriteHere(Paths.HostsFile, bytes, op, expectedSha) : WriteElevated(bytes, op, expectedSha); }
        finally { busy = false; }
    }

    /// <summary>The helper's side: writes the bytes from one file and leaves its result as JSON in another.</summary>
    public static int Helper(string bytesFile, string op, string expectedSha, string resultFile)
    {
        SaveResult result = WriteHere(Paths.HostsFile, File.ReadAllBytes(bytesFile), op, expectedSha);
        File.WriteAllText(resultFile, JsonSerializer.Serialize(result));
        return result.Ok ? 0 : 1;
    }

    private static SaveResult WriteElevated(byte[] bytes, string op, string expectedSha)
    {
        string dir = Directory.CreateTempSubdirectory("alias-").FullName;
        string bytesFile = Path.Combine(dir, "hosts.new"), resultFile = Path.Combine(dir, "result.json");
        try
        {
            File.WriteAllBytes(bytesFile, bytes);
            var start = new ProcessStartInfo(Environment.ProcessPath!)
            {
                Arguments = $"{HelperOption} \"{bytesFile}\" {op} \"{expectedSha}\" \"{resultFile}\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using (Process helper = Process.Start(start)!) helper.WaitForExit();
            return File.Exists(resultFile)
                ? JsonSerializer.Deserialize<SaveResult>(File.ReadAllText(resultFile))!
                : new SaveResult { Code = "blocked", Message = "The helper that writes the hosts file stopped without saying what happened. Nothing is known to be written." };
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            return new SaveResult { Code = "declined", Declined = true, Message = "Windows asked for permission and it was not given, so nothing was written." };
        }
        catch (Exception e)
        {
            return new SaveResult { Code = "blocked", Message = "The helper that writes the hosts file could not be started: " + e.Message };
        }
        finally
        {
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }
    }

    private static SaveResult WriteHere(string file, byte[] bytes, string op, string expectedSha)
    {
        var result = new SaveResult();
        string fresh = file + ".alias-new";
        try
        {
            result.Log.Add($"{op}: {Fmt.N(bytes.Length, "byte")} for {file}");
            bool existed = File.Exists(file);
            string sha = existed ? TextCodec.Sha(File.ReadAllBytes(file)) : "";
            if (sha != expectedSha)
            {
                result.Log.Add("The file is not what was last read; nothing was written.");
                result.Code = "changed";
                result.Message = "The hosts file was changed by something else since it was read. Nothing was written.";
                return result;
            }
            if (existed && File.GetAttributes(file).HasFlag(FileAttributes.ReadOnly))
            {
                result.Log.Add("The file is read-only; nothing was written.");
                result.Code = "blocked";
                result.Message = "The hosts file is marked read-only, so nothing was written. Alias removes no protection by itself: " +
                    "clear the read-only mark in the file's properties if you want Alias to write it.";
                return result;
            }
            string? permissions = existed ? Permissions(file) : null;
            using (var stream = new FileStream(fresh, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            result.Log.Add("Wrote " + fresh);
            if (!File.ReadAllBytes(fresh).AsSpan().SequenceEqual(bytes))
            {
                File.Delete(fresh);
                result.Log.Add("The new file did not read back the same; it was removed.");
                result.Code = "blocked";
                result.Message = "The new file did not read back as written, so the hosts file was left as it was.";
                return result;
            }
            result.Log.Add("Read it back: the same bytes.");
            if (existed && !OperatingSystem.IsWindows()) File.SetUnixFileMode(fresh, File.GetUnixFileMode(file));
            // Replacing keeps the old file's security settings and attributes on Windows.
            if (existed) File.Replace(fresh, file, null);
            else File.Move(fresh, file);
            result.Log.Add("Swapped it in.");
            result.PermissionsKept = permissions is null || Permissions(file) == permissions;
            result.Ok = true;
            result.Message = "Written.";
            return result;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            try { File.Delete(fresh); } catch (Exception) { }
            result.Log.Add("Refused: " + e.Message);
            result.Code = "blocked";
            result.Message = "The hosts file could not be written: " + e.Message + " Security software may be guarding it; Alias removes no protection by itself.";
            return result;
        }
    }

    private static string Permissions(string file) => OperatingSystem.IsWindows()
        ? new FileInfo(file).GetAccessControl().GetSecurityDescriptorSddlForm(AccessControlSections.Access)
        : File.GetUnixFileMode(file).ToString();

    /// <summary>Empties Windows' DNS cache; false when that could not be done.</summary>
    public static bool Flush()
    {
        try
        {
            using Process? p = Process.Start(new ProcessStartInfo("ipconfig", "/flushdns") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true });
            if (p is null) return false;
            p.StandardOutput.ReadToEnd();
            return p.WaitForExit(10000) && p.ExitCode == 0;
        }
        catch (Exception e)
        {
            Log.Write("Flush: " + e.Message);
            return false;
        }
    }

    /// <summary>What the system's resolver answers for a name within the time given, as Hosts.IpKey writes each address; none on failure.</summary>
    public static List<string> Resolve(string name, int timeoutMs)
    {
        try
        {
            Task<IPAddress[]> lookup = Dns.GetHostAddressesAsync(name);
            return lookup.Wait(timeoutMs) ? lookup.Result.Select(a => Hosts.IpKey(a.ToString())).Distinct().ToList() : [];
        }
        catch (Exception) { return []; }
    }
}

/// <summary>Hosts lists brought in from elsewhere, and a profile's lines sent out.</summary>
public static class Importer
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Reads a web address (http or https) or a file, decoded as the hosts file is.</summary>
    public static async Task<string> Fetch(string source)
    {
        bool web = Uri.TryCreate(source, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        byte[] bytes = web ? await Http.GetByteArrayAsync(uri) : await File.ReadAllBytesAsync(source);
        return TextCodec.Decode(bytes).Text;
    }

    /// <summary>A profile's lines as a hosts file of their own, under a comment naming the profile.</summary>
    public static string ExportText(string name, string body) => $"# Alias profile: {name}\r\n{body}";
}

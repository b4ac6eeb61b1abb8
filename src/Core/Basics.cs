using System.Globalization;

namespace Alias.Core;

/// <summary>
/// Where Alias keeps its data and which hosts file it works on. ALIAS_DATA_DIR names a data folder
/// of its own, and then the file "hosts" in it is a test copy that Windows does not read.
/// </summary>
public static class Paths
{
    private static string? Named => Environment.GetEnvironmentVariable("ALIAS_DATA_DIR") is { Length: > 0 } dir ? dir : null;

    public static bool TestCopy => Named is not null;

    public static string HostsFile => Named is { } dir
        ? Path.Combine(dir, "hosts")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    public static string DataDir => Made(Named ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alias"));

    public static string LicenceDir => Made(Path.Combine(DataDir, "licence"));

    private static string Made(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }
}

public static class Log
{
    private static readonly object Gate = new();

    /// <summary>Appends one line with its time to the log in the data folder. A log that cannot be written is not worth a failure.</summary>
    public static void Write(string line)
    {
        try
        {
            lock (Gate) File.AppendAllText(Path.Combine(Paths.DataDir, "alias.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch (Exception) { }
    }
}

/// <summary>Times are kept as Unix seconds and shown in local time.</summary>
public static class Fmt
{
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>"1 entry", "3 entries", "2 profiles".</summary>
    public static string N(long count, string one, string? many = null) => $"{count:N0} {(count == 1 ? one : many ?? one + "s")}";

    public static DateTime Local(long ts) => DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime;

    public static string Full(long ts) => Local(ts).ToString("d MMM yyyy, HH:mm:ss", CultureInfo.CurrentCulture);

    /// <summary>How long ago, capitalised as the start of a sentence: "Just now", "5 minutes ago".</summary>
    public static string When(long ts, long now)
    {
        long ago = Math.Max(0, now - ts);
        return ago < 60 ? "Just now"
            : ago < 3600 ? N(ago / 60, "minute") + " ago"
            : ago < 86400 ? N(ago / 3600, "hour") + " ago"
            : N(ago / 86400, "day") + " ago";
    }

    public static string Size(long bytes) => bytes < 1024 ? N(bytes, "byte")
        : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB"
        : $"{bytes / (1024.0 * 1024):0.#} MB";
}

public static class Dev
{
    /// <summary>ALIAS_EXPIRED=1 runs Alias as if the trial had ended. It can only lock, never unlock.</summary>
    public static bool Expired => Environment.GetEnvironmentVariable("ALIAS_EXPIRED") == "1";
}

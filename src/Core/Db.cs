using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Alias.Core;

/// <summary>
/// The one database file in the data folder: every version of the hosts file, their contents by
/// SHA-256, the profiles, and keyed state kept as JSON.
/// </summary>
public sealed class Db : IDisposable
{
    private readonly SqliteConnection conn;

    private static string Location => Path.Combine(Paths.DataDir, "alias.db");

    public Db()
    {
        conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Location, Pooling = false }.ToString());
        conn.Open();
        Run("""
            CREATE TABLE IF NOT EXISTS versions (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, source TEXT NOT NULL,
                summary TEXT NOT NULL, sha TEXT NOT NULL, size INTEGER NOT NULL, added INTEGER NOT NULL, removed INTEGER NOT NULL, changed INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS contents (sha TEXT PRIMARY KEY, bytes BLOB NOT NULL);
            CREATE TABLE IF NOT EXISTS profiles (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, body TEXT NOT NULL,
                active INTEGER NOT NULL, source TEXT NOT NULL, created INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            """);
    }

    public static long FileSize() => File.Exists(Location) ? new FileInfo(Location).Length : 0;

    public void Dispose() => conn.Dispose();

    private SqliteCommand Command(string sql, params (string Name, object? Value)[] values)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in values) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private int Run(string sql, params (string, object?)[] values)
    {
        using var cmd = Command(sql, values);
        return cmd.ExecuteNonQuery();
    }

    private List<T> Rows<T>(Func<SqliteDataReader, T> read, string sql, params (string, object?)[] values)
    {
        using var cmd = Command(sql, values);
        using var reader = cmd.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read()) rows.Add(read(reader));
        return rows;
    }

    // ---- versions ----

    private const string VersionColumns = "SELECT id, ts, source, summary, sha, size, added, removed, changed FROM versions";

    private static FileVersion Version(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), Ts = r.GetInt64(1), Source = r.GetString(2), Summary = r.GetString(3), Sha = r.GetString(4),
        Size = r.GetInt32(5), Added = r.GetInt32(6), Removed = r.GetInt32(7), Changed = r.GetInt32(8),
    };

    /// <summary>Newest first.</summary>
    public List<FileVersion> Versions(int max) => Rows(Version, VersionColumns + " ORDER BY id DESC LIMIT $max", ("$max", max));

    public void AddVersion(long ts, string source, string summary, byte[] bytes, DiffCount? count)
    {
        Run("INSERT INTO versions (ts, source, summary, sha, size, added, removed, changed) VALUES ($ts, $source, $summary, $sha, $size, $added, $removed, $changed)",
            ("$ts", ts), ("$source", source), ("$summary", summary), ("$sha", PutContent(bytes)), ("$size", bytes.Length),
            ("$added", count?.Added ?? 0), ("$removed", count?.Removed ?? 0), ("$changed", count?.Changed ?? 0));
    }

    public FileVersion? Latest() => Versions(1).FirstOrDefault();

    /// <summary>The file as Alias first found it.</summary>
    public FileVersion? Original() => Rows(Version, VersionColumns + " WHERE source = 'original' ORDER BY id LIMIT 1").FirstOrDefault();

    public FileVersion? GetVersion(long id) => Rows(Version, VersionColumns + " WHERE id = $id", ("$id", id)).FirstOrDefault();

    // ---- contents ----

    public byte[]? GetContent(string sha) => Rows(r => (byte[])r["bytes"], "SELECT bytes FROM contents WHERE sha = $sha", ("$sha", sha)).FirstOrDefault();

    /// <summary>Keeps the bytes once, under their SHA-256, and returns that.</summary>
    public string PutContent(byte[] bytes)
    {
        string sha = TextCodec.Sha(bytes);
        Run("INSERT OR IGNORE INTO contents (sha, bytes) VALUES ($sha, $bytes)", ("$sha", sha), ("$bytes", bytes));
        return sha;
    }

    // ---- state ----

    public T? GetState<T>(string key) where T : class =>
        Rows(r => r.GetString(0), "SELECT value FROM state WHERE key = $key", ("$key", key)).FirstOrDefault() is { } json
            ? JsonSerializer.Deserialize<T>(json) : null;

    public void SetState<T>(string key, T value) =>
        Run("INSERT OR REPLACE INTO state (key, value) VALUES ($key, $value)", ("$key", key), ("$value", JsonSerializer.Serialize(value)));

    public void ClearState(string key) => Run("DELETE FROM state WHERE key = $key", ("$key", key));

    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();

    public void SaveSettings(Settings s) => SetState("settings", s);

    // ---- profiles ----

    public List<Profile> Profiles() => Rows(r => new Profile
    {
        Id = r.GetInt64(0), Name = r.GetString(1), Body = r.GetString(2), Active = r.GetInt64(3) != 0, Source = r.GetString(4), Created = r.GetInt64(5),
    }, "SELECT id, name, body, active, source, created FROM profiles ORDER BY id");

    /// <summary>Case is ignored, as it is for the blocks in the file.</summary>
    public Profile? FindProfile(string name) => Profiles().FirstOrDefault(p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>A profile with Id 0 is new and gets its id here.</summary>
    public void SaveProfile(Profile p)
    {
        var values = new (string, object?)[] { ("$id", p.Id), ("$name", p.Name), ("$body", p.Body), ("$active", p.Active), ("$source", p.Source), ("$created", p.Created) };
        if (p.Id != 0)
        {
            Run("UPDATE profiles SET name = $name, body = $body, active = $active, source = $source, created = $created WHERE id = $id", values);
            return;
        }
        Run("INSERT INTO profiles (name, body, active, source, created) VALUES ($name, $body, $active, $source, $created)", values);
        p.Id = Rows(r => r.GetInt64(0), "SELECT last_insert_rowid()")[0];
    }

    public void DeleteProfile(long id) => Run("DELETE FROM profiles WHERE id = $id", ("$id", id));
}

using System.Text.Json;
using Alias.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Alias.Tests;

/// <summary>
/// A fresh data folder for each test, whose file "hosts" is the test copy Alias works on. The tests
/// share the process's environment and licence state, so they run one at a time.
/// </summary>
public abstract class TestCopy : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("alias-test-").FullName;

    protected TestCopy() => Environment.SetEnvironmentVariable("ALIAS_DATA_DIR", Dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ALIAS_DATA_DIR", null);
        Directory.Delete(Dir, true);
    }

    protected string HostsFile => Path.Combine(Dir, "hosts");

    protected void Hosts(string text) => File.WriteAllText(HostsFile, text);

    protected string Read() => File.ReadAllText(HostsFile);

    protected string In(string name) => Path.Combine(Dir, name);

    /// <summary>Runs Alias as its user would start it, and returns the exit code and the JSON it reported.</summary>
    protected static (int Code, JsonElement Report) Alias(params string[] args)
    {
        var was = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            int code = Program.Main(args);
            return (code, JsonDocument.Parse(output.ToString()).RootElement);
        }
        finally { Console.SetOut(was); }
    }

    /// <summary>A workspace started as the window starts it.</summary>
    protected static (Db, Workspace) Open()
    {
        var db = new Db();
        var ws = new Workspace(db);
        ws.Start(Licensing.Full);
        return (db, ws);
    }
}

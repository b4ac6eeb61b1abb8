/*
 * Runs either the elevated hosts-file helper, the WPF window, or one headless feature chosen by
 * the first argument. Main sends exactly five arguments led by Saver.HelperOption to Saver.Helper.
 * It opens the window when there are no arguments or the first one is not a listed feature.
 * Otherwise Feature runs with three local helpers: after reads positional values, report prints
 * the result and logs it, and saved maps save outcomes to exit codes. Exit codes are 0 for
 * success, 1 for failure and Locked (2) when a save comes back "locked".
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Alias.Core;

namespace Alias;

/// <summary>Headless features, for diagnosing on another machine without clicks. Every one writes its result to the feature log.</summary>
public static class Program
{
  /// <summary>The exit code when the trial has ended and nothing was done.</summary>
  const int Locked = 2;

  /// <summary>The options that <see cref="Feature"/> handles; any other start opens the window.</summary>
  static readonly string[] Features = ["--roundtrip", "--flush", "--status", "--save-text", "--add", "--import", "--profile-new",
    "--export", "--profile-on", "--profile-off", "--history", "--restore-version", "--check", "--keep", "--revert", "--test"];

  /// <summary>
  /// Indented for reading in a console; the relaxed encoder leaves non-ASCII and HTML-sensitive
  /// characters unescaped.
  /// </summary>
  static readonly JsonSerializerOptions Printed = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

  [STAThread]
  public static int Main(string[] args)
  {
    // The elevated helper that writes the real hosts file for Saver.
    if (args is [Saver.HelperOption, var bytesFile, var op, var expectedSha, var resultFile]) return Saver.Helper(bytesFile, op, expectedSha, resultFile);
    // Only the first argument selects a feature, so a listed option elsewhere in args still opens
    // the window.
    if (args.Length == 0 || !Features.Contains(args[0]))
    {
      Window();
      return 0;
    }

    var feature = args[0];
    string? after(string option, int n)
    {
      int at = Array.IndexOf(args, option);
      return at >= 0 && at + n < args.Length ? args[at + n] : null;
    }
    // The console gets indented JSON, while the log gets one compact line with time and feature. A
    // log write failure only goes to stderr and does not change the exit code.
    int report(object result, bool ok)
    {
      Console.WriteLine(JsonSerializer.Serialize(result, Printed));
      try { File.AppendAllText(Path.Combine(Paths.DataDir, "features.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {feature} {JsonSerializer.Serialize(result)}{Environment.NewLine}"); }
      catch (Exception e) { Console.Error.WriteLine("The feature log could not be written: " + e.Message); }
      return ok ? 0 : 1;
    }
    // A "locked" result is still reported, but it overrides the 0/1 code with Locked.
    int saved(SaveResult result)
    {
      int code = report(result, result.Ok);
      return result.Code == "locked" ? Locked : code;
    }
    // Any exception, including ArgumentException from Need and parse errors, becomes an error
    // report with exit code 1.
    try { return Feature(feature, after, report, saved); }
    catch (Exception e) { return report(new { error = e.Message }, false); }
  }

  /// <summary>The window and the tray. Kept apart so that the headless features never touch WPF.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  static void Window()
  {
    var app = new App();
    app.InitializeComponent();
    app.Run();
  }

  /// <summary>Runs one headless feature and reports its outcome; the return value is the exit code.</summary>
  static int Feature(string feature, Func<string, int, string?> after, Func<object, bool, int> report, Func<SaveResult, int> saved)
  {
    // Reads the n-th value after the feature option; throwing here ends the feature through Main's
    // catch.
    string Need(int n = 1)
    {
      var value = after(feature, n);
      if (value == null) throw new ArgumentException($"{feature} needs {n} value{(n == 1 ? "" : "s")}.");
      return value;
    }

    // Decodes, parses, serializes and re-encodes with the detected encoding, then compares bytes.
    // It runs before the database is opened. The exit code is 0 only when the bytes are identical.
    if (feature == "--roundtrip")
    {
      var raw = File.ReadAllBytes(Need());
      var (text, enc) = TextCodec.Decode(raw);
      var doc = HostsDoc.Parse(text);
      var same = TextCodec.Encode(doc.Serialize(), enc).AsSpan().SequenceEqual(raw);
      return report(new { same, codeset = TextCodec.Name(enc), lines = doc.Lines.Count, rows = doc.Lines.Count(l => l.IsRow) }, same);
    }

    if (feature == "--flush") return report(new { wrote = Saver.Flush() }, true);

    using var db = new Db();
    var ws = new Workspace(db);
    ws.Start(Licensing.Full);
    switch (feature)
    {
      case "--status":
        var groups = ws.Doc.Groups();
        return report(new
        {
          hostsFile = Paths.HostsFile,
          encoding = TextCodec.Name(ws.Enc),
          missing = ws.Missing,
          unavailable = ws.ReadProblem,
          rows = ws.Doc.Lines.Select((l, i) => (l, i)).Where(x => x.l.IsRow)
            .Select(x => new { line = x.i + 1, on = x.l.On, ip = x.l.Ip, names = x.l.Names, comment = x.l.Comment,
              group = groups[x.i], kind = x.l.Kind.ToString() }),
          profiles = ws.Profiles().Select(p => new { name = p.Name, active = p.Active,
            rows = HostsDoc.Parse(p.Body).Lines.Count(l => l.IsRow), kind = p.Source }),
          issues = ws.Issues,
          external = ws.External,
        }, true);

      case "--save-text":
        ws.SetText(TextCodec.Decode(File.ReadAllBytes(Need())).Text);
        return saved(Sync(ws.Save()));

      case "--add":
        // Builds one line "address names", with commas in the names turned into spaces. The group
        // defaults to "" when --group is absent. If nothing was added, the rejections are reported
        // and no save happens.
        var addition = ws.AddLines($"{Need(1)} {Need(2).Replace(',', ' ')}", Need(1), after("--group", 1) ?? "");
        return addition.added == 0 ? report(new { warnings = addition.rejected }, false)
          : saved(Sync(ws.Save()));

      case "--import":
      case "--profile-new":
        // The two features take the same values in opposite order: "--import list.txt Work" and
        // "--profile-new Work list.txt" both name the profile "Work" with source "list.txt".
        var importAsked = feature == "--import";
        var createdName = importAsked ? Need(2) : Need();
        var source = importAsked ? Need() : Need(2);
        // The name is checked before the source is fetched, so an unusable name costs no fetch.
        if (ws.NameProblem(createdName) is { } unusable) return report(new { reason = unusable }, false);

        var preview = ImportPreview.Read(Sync(Importer.Fetch(source)), source);
        // Only imports record their source on the profile.
        ws.CreateProfile(createdName, preview.Body, importAsked ? source : "");
        return report(new { entries = preview.Entries, names = preview.Names, addressAloneFixed = preview.Skipped,
          secondaryNames = preview.System, sameAddressAgain = preview.Repeats, switchedOff = preview.Off, large = preview.Large,
          skippedSamples = preview.SkippedSamples }, true);

      case "--export":
        // Matches the profile name case-insensitively and takes the first match; the file is
        // written as UTF-8 without a byte order mark.
        var exported = ws.Profiles().FirstOrDefault(p => string.Equals(p.Name, Need(1), StringComparison.OrdinalIgnoreCase));
        if (exported == null) return report(new { reason = "No such profile." }, false);
        File.WriteAllText(Need(2), Importer.ExportText(exported.Name, ws.BodyOf(exported)), new System.Text.UTF8Encoding(false));
        return report(new { name = exported.Name }, true);

      case "--profile-off":
      case "--profile-on":
        var attempt = Sync(ws.SwitchProfile(Need(1), on: feature == "--profile-on", winner: after("--winner", 1)));
        // A conflict is reported directly with exit 1, so it never maps to Locked.
        return attempt.Code == "conflict" ? report(new { attempt.Code, attempt.Message, attempt.Conflicts }, false) : saved(attempt);

      case "--history":
        return report(db.Versions(1000).Select(v => new { v.Id, at = Fmt.Full(v.Ts), source = v.Source, summary = v.Summary, v.Sha, v.Size, v.Added, v.Removed, v.Changed }), true);

      case "--restore-version":
        // long.Parse throws on a non-numeric id, and Main turns that into an error report.
        return saved(Sync(ws.RestoreVersion(long.Parse(Need()))));

      case "--check":
        ws.CheckDisk();
        return report(new { ws.External }, true);

      case "--keep":
        ws.Keep();
        return report(new { watched = true }, true);

      case "--revert":
        return saved(Sync(ws.Revert()));

      case "--test":
        return report(new { note = ws.Test(Need()) }, true);
    }
    // Reached only for a feature the switch does not handle; every entry in Features is handled
    // above.
    return 1;
  }

  /// <summary>
  /// Blocks until the task ends; GetResult rethrows the task's own exception rather than an
  /// AggregateException.
  /// </summary>
  internal static T Sync<T>(Task<T> task) => task.GetAwaiter().GetResult();
}

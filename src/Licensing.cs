using System.Reflection;
using System.Windows;
using Microsoft.Win32;
using Mint.Client;

namespace Alias;
public static class Licensing
{
    public const string ServerUrl = "https://ralsatia.com";
    public const string Product = "alias";

    // The public half of the licence signing key. Public by design: it can
    // only check that a licence is genuine, never make one.
    private const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";

    // The public half of the release signing key, used to verify a downloaded
    // installer before it runs.
    private const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";

    // When this build was produced.
    public static readonly DateOnly ReleasedOn = new(2026, 10, 10);

    public const int TrialDays = 14;

    // The trial markers are kept in the registry (HKCU\Software\Mint\alias),
    // so they survive a reinstall.
    const string RegistryKey = @"Software\Mint\alias";

    static MintClient? _client;
    // The cached answer and when it was taken. It is refreshed once a minute
    // and on demand.
    static LicenceStatus _status = new(LicenceState.Trial, "");
    /// <summary>
    /// Far enough in the past that the first read of Status always reloads.
    /// </summary>
    static long _statusAt = -1_000_000;

    /// <summary>
    /// Decided once at start; when true the app stays locked whatever the licence says.
    /// </summary>
    static readonly bool ForceLocked = Core.Dev.Expired || (Environment.GetCommandLineArgs() is var args && args.Contains("--shot") && args.Contains("--locked"));
    static readonly object Gate = new();

    public static string StoreUrl => ServerUrl + "/p/" + Product;
    public static string ManageUrl => ServerUrl + "/licence";

    public static string Version
    {
        // Only three parts of the assembly version are shown; the revision is dropped.
        get { var v = Assembly.GetExecutingAssembly().GetName().Version!; return $"{v.Major}.{v.Minor}.{v.Build}"; }
    }

    static DateTimeOffset Clock() => DateTimeOffset.UtcNow;

    // Raised when the answer changes so the windows that show it refresh.
    public static event Action? Changed;

    // A release found by the background check.
    public static UpdateInfo? PendingUpdate { get; set; }

    /// <summary>
    /// Made on first use and kept for the life of the process.
    /// </summary>
    public static MintClient Client => _client ??= new MintClient(new MintOptions
    {
        ServerUrl = ServerUrl, Product = Product,
        AppVersion = Version, ReleasedOn = ReleasedOn,
        LicencePublicKey = LicencePublicKey,
        ReleasePublicKey = ReleasePublicKey,
        TrialDays = TrialDays,
        DataDirectory = Core.Paths.LicenceDir,
        TrialRegistryKey = RegistryKey,
        Clock = Clock,
    });

    // Reads never throw. If the status cannot be read the last answer stays,
    // which starts out as a trial.
    public static LicenceStatus Status
    {
        get
        {
            // TickCount64 counts from boot and ignores the wall clock, so moving the clock cannot
            // stop or force the refresh.
            if (Environment.TickCount64 - _statusAt >= 60_000) Reload();
            return _status;
        }
    }

    public static bool Full => !ForceLocked && Status.CanRun;

    public static void Reload()
    {
        // The time is taken before the call, so a failing read still waits a minute before the
        // next try.
        lock (Gate) { _statusAt = Environment.TickCount64; try { _status = Guard(Client.GetStatus()); } catch (Exception ex) { Core.Log.Write("Licence: " + ex.Message); } }
    }

    /// <summary>
    /// Set makes the given answer current at once and restarts the minute, without asking the
    /// client.
    /// </summary>
    public static void Set(LicenceStatus status) { _status = Guard(status); _statusAt = Environment.TickCount64; Changed?.Invoke(); }

    // Two rules kept in the registry: a trial that has once ended stays
    // ended, and a clock set more than a day earlier than the latest time
    // seen ends the trial.
    static LicenceStatus Guard(LicenceStatus s)
    {
        try
        {
            // CreateSubKey opens the key or makes it, so the first run starts with no marks: Seen
            // reads as 0 and the trial is not ended.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
            var now = Clock().ToUnixTimeSeconds();
            var seen = key.GetValue("Seen") is long v1 ? v1 : 0;
            var ended = key.GetValue("TrialEnded") is not null;

            if (s.State == LicenceState.TrialEnded && !ended)
                key.SetValue("TrialEnded", 1, RegistryValueKind.DWord);
            // Seen only moves forward, so setting the clock back never lowers the latest time
            // kept.
            if (now > seen)
                key.SetValue("Seen", now, RegistryValueKind.QWord);

            // Only a trial is held by the marks; a licence or any other state passes through
            // unchanged.
            if (s.State != LicenceState.Trial) return s;
            if (ended) return new LicenceStatus(LicenceState.TrialEnded,
                "The trial has ended.") { LicenceFileRejected = s.LicenceFileRejected };
            // A day of slack lets time zone and small clock corrections pass. Seen at 1,000,000
            // and now at 900,000 is 100,000 seconds back, over 86,400, so the trial ends.
            if (seen - now > 86_400)
                return new LicenceStatus(LicenceState.TrialEnded,
                    "The PC's clock is set earlier than the last time Alias ran, so the trial cannot continue. Correct the clock, or enter a licence key.")
                    { LicenceFileRejected = s.LicenceFileRejected };
        }
        catch (Exception ex) { Core.Log.Write("Licence marks: " + ex.Message); }
        // If the registry cannot be read or written, the status passes through unchanged.
        return s;
    }

    // The short label the sidebar shows.
    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
        LicenceState.TrialEnded => "Trial ended",
        LicenceState.Revoked => "Licence revoked",
        LicenceState.Stale => "Licence needs a check",
        LicenceState.NotCovered => "Version not covered",
        _ => s.State.ToString(),
    };
}

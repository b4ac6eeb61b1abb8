// Stand-in for the maker's licence client (namespace Mint.Client), which no package registry
// here serves. It keeps the trial for real, and has no licence server behind it: every key is
// refused, no licence is ever made and no update is offered. The trial's start is kept as
// TrialStart under TrialRegistryKey in the current user's registry where there is a registry
// (Windows), and in the data folder's file "trial" where there is not; a start that cannot be
// read or kept ends the trial.
using Microsoft.Win32;

namespace Mint.Client;

public enum LicenceState { Licensed, Trial, TrialEnded, Revoked, Stale, NotCovered, Expired, Unverifiable }

public sealed class LicenceStatus(LicenceState state, string message)
{
    public LicenceState State { get; } = state;
    public string Message { get; } = message;
    public int TrialDaysLeft { get; init; }
    public bool LicenceFileRejected { get; init; }
    public bool CanRun => State is LicenceState.Licensed or LicenceState.Trial;
}

public sealed record UpdateInfo(string Version);

/// <summary>The answer to a refresh, an update check or an activation.</summary>
public sealed class MintResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public LicenceStatus Status { get; init; } = new(LicenceState.Unverifiable, "");
    public UpdateInfo? Update { get; init; }
}

public sealed class MintUnreachableException(string message) : Exception(message);

public sealed class MintOptions
{
    public string ServerUrl { get; init; } = "";
    public string Product { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public DateOnly ReleasedOn { get; init; }
    public string LicencePublicKey { get; init; } = "";
    public string ReleasePublicKey { get; init; } = "";
    public int TrialDays { get; init; }
    public string DataDirectory { get; init; } = "";
    public string TrialRegistryKey { get; init; } = "";
    public Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.UtcNow;
}

public sealed class MintClient(MintOptions options)
{
    /// <summary>The trial starts on the first status asked for.</summary>
    public LicenceStatus GetStatus()
    {
        var now = options.Clock();
        DateTimeOffset start;
        try { start = DateTimeOffset.FromUnixTimeSeconds(TrialStart(now.ToUnixTimeSeconds())); }
        catch (Exception) { start = DateTimeOffset.MaxValue; }
        // A clock set earlier than the trial's start is a clock set back; a start that cannot be
        // read counts as one.
        var left = now < start ? 0 : (int)Math.Ceiling(options.TrialDays - (now - start).TotalDays);
        return left > 0
            ? new LicenceStatus(LicenceState.Trial, $"The trial has {left} day{(left == 1 ? "" : "s")} left.") { TrialDaysLeft = left }
            : new LicenceStatus(LicenceState.TrialEnded, "The trial has ended.");
    }

    // The kept start in Unix seconds; the first call keeps now as the start.
    long TrialStart(long now)
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.CreateSubKey(options.TrialRegistryKey);
            if (key.GetValue("TrialStart") is null) key.SetValue("TrialStart", now, RegistryValueKind.QWord);
            return (long)key.GetValue("TrialStart")!;
        }
        var file = Path.Combine(options.DataDirectory, "trial");
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(options.DataDirectory);
            File.WriteAllText(file, now.ToString());
        }
        return long.Parse(File.ReadAllText(file).Trim());
    }

    public Task<MintResult> RefreshAsync() => Task.FromResult(new MintResult { Success = true, Status = GetStatus() });

    public Task<MintResult> CheckForUpdateAsync() => Task.FromResult(new MintResult { Success = true, Status = GetStatus() });

    /// <summary>There is no licence server to ask, so no key is ever accepted.</summary>
    public Task<MintResult> ActivateAsync(string key) => Task.FromResult(new MintResult
    {
        Message = "The key was not accepted: there is no licence server here to confirm it.",
        Status = GetStatus(),
    });

    /// <summary>There is no release server to fetch an installer from.</summary>
    public Task InstallUpdateAsync(UpdateInfo update) =>
        Task.FromException(new MintUnreachableException($"Alias {update.Version} could not be fetched: the release server cannot be reached."));
}

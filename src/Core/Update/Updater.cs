namespace RemoteDesktop.Core.Update;

public enum UpdateOutcome { UpToDate, Applied, Corrupt, Blocked, Unavailable }

public sealed record UpdateInfo(Version Version, Version? Minimum, string Url, long Size, string Sha256);

public sealed record UpdateResult(UpdateOutcome Outcome, string? Detail, Version? Version);

public static class Updater
{
    public static string? LastFetchError { get; private set; }
    public static string CurrentPath => throw new NotImplementedException("#8");
    public static void CleanupOldFiles() { }
    public static Task<UpdateInfo?> FetchAsync(string url, CancellationToken ct) => throw new NotImplementedException("#8");
    public static Task<UpdateResult> ApplyAsync(UpdateInfo info, Version current, IProgress<int>? progress, CancellationToken ct) => throw new NotImplementedException("#8");
}

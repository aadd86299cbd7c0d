using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace RemoteDesktop.Core.Update;

public enum UpdateOutcome { UpToDate, Applied, Corrupt, Blocked, Unavailable }

/// <summary>A published version as its manifest states it; Url is absolute.</summary>
public sealed record UpdateInfo(Version Version, Version? Minimum, string Url, long Size, string Sha256);

public sealed record UpdateResult(UpdateOutcome Outcome, string? Detail, Version? Version);

/// <summary>
/// Reads the update manifest (JSON: version, minimum, file, size, sha256; the file URL may be
/// relative to the manifest) and replaces the running program file with the published one.
/// </summary>
public static class Updater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static string? LastFetchError { get; private set; }

    /// <summary>The running program file. Under Mono the process image is the runtime, so the entry assembly names it.</summary>
    public static string CurrentPath { get; internal set; } = Assembly.GetEntryAssembly()?.Location ?? "";

    /// <summary>Where an update moves the replaced program file until the next start.</summary>
    private static string OldPath => CurrentPath + ".old";

    public static void CleanupOldFiles()
    {
        try
        {
            if (CurrentPath.Length > 0 && File.Exists(OldPath))
                File.Delete(OldPath);
        }
        catch
        { }
    }

    public static async Task<UpdateInfo?> FetchAsync(string url, CancellationToken ct)
    {
        try
        {
            using var response = await Http.GetAsync(url, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var manifest = JsonSerializer.Deserialize<Manifest>(await response.Content.ReadAsStringAsync().ConfigureAwait(false), Json)!;
            LastFetchError = null;
            return new UpdateInfo(Version.Parse(manifest.Version),
                manifest.Minimum is { Length: > 0 } minimum ? Version.Parse(minimum) : null,
                new Uri(new Uri(url), manifest.File).AbsoluteUri, manifest.Size, manifest.Sha256);
        }
        catch (Exception ex)
        {
            LastFetchError = ex.GetBaseException().Message;
            return null;
        }
    }

    /// <summary>
    /// Downloads beside the program file, checks size and SHA-256, then moves the program file to
    /// OldPath and the download into its place. Nothing is replaced unless the download is whole.
    /// </summary>
    public static async Task<UpdateResult> ApplyAsync(UpdateInfo info, Version current, IProgress<int>? progress, CancellationToken ct)
    {
        if (info.Version <= current)
            return new(UpdateOutcome.UpToDate, null, current);

        var path = CurrentPath;
        var temp = path + ".new";
        Stream target;
        try
        {
            target = File.Create(temp);
        }
        catch (Exception ex)
        {
            return new(UpdateOutcome.Blocked, ex.Message, info.Version);
        }

        try
        {
            long size;
            string hash;
            using (target)
                size = await DownloadAsync(info, target, progress, ct).ConfigureAwait(false);
            using (var written = File.OpenRead(temp))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(written).ConfigureAwait(false));
            if (size != info.Size || !hash.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(temp);
                return new(UpdateOutcome.Corrupt, null, info.Version);
            }
        }
        catch (Exception ex)
        {
            Delete(temp);
            return new(UpdateOutcome.Unavailable, ex.GetBaseException().Message, info.Version);
        }

        try
        {
            File.Move(path, OldPath, overwrite: true);
            File.Move(temp, path);
            return new(UpdateOutcome.Applied, null, info.Version);
        }
        catch (Exception ex)
        {
            Delete(temp);
            return new(UpdateOutcome.Blocked, ex.Message, info.Version);
        }
    }

    /// <summary>Copies the published file into target, reporting whole percents of the stated size; returns the byte count.</summary>
    private static async Task<long> DownloadAsync(UpdateInfo info, Stream target, IProgress<int>? progress, CancellationToken ct)
    {
        using var response = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        var buffer = new byte[81920];
        long done = 0;
        int read, shown = -1;
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
            done += read;
            var percent = (int)Math.Min(100, done * 100 / Math.Max(1, info.Size));
            if (percent != shown)
                progress?.Report(shown = percent);
        }
        return done;
    }

    private static void Delete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        { }
    }

    private sealed record Manifest(string Version, string? Minimum, string File, long Size, string Sha256);
}

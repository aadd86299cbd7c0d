using RemoteDesktop.Core.Files;

namespace RemoteDesktop.Core.Session;

public sealed partial class ViewerClient
{
    public enum RemoteFolder { Desktop, Temp }

    public sealed record ListResult(bool Ok, string Error, string Path, FileEntry[] Entries);

    public event Action<bool, string>? RunResultReceived;

    private partial bool HandleFiles(byte type, byte[] payload) => false;

    public Task<string> GetRemoteFolderAsync(RemoteFolder folder, CancellationToken ct) => throw new NotImplementedException("#4");
    public Task<ListResult> ListAsync(string path, CancellationToken ct) => throw new NotImplementedException("#4");
    public Task UploadAsync(string localPath, string remotePath, IProgress<long>? progress, CancellationToken ct) => throw new NotImplementedException("#4");
    public Task DownloadAsync(string remotePath, string localPath, IProgress<long>? progress, CancellationToken ct) => throw new NotImplementedException("#4");
    public Task<List<TransferItem>> BuildDownloadPlanAsync(FileEntry[] entries, string localFolder, CancellationToken ct) => throw new NotImplementedException("#4");
    public Task CreateRemoteDirectoryAsync(string path, CancellationToken ct) => throw new NotImplementedException("#4");
    public Task DeleteRemoteAsync(string path, bool isDirectory, CancellationToken ct) => throw new NotImplementedException("#4");
    public void RequestRun(string fileName, string arguments, string sha256, long length) => throw new NotImplementedException("#4");
}

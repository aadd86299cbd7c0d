namespace RemoteDesktop.Core.Files;

public sealed record FileEntry(string Name, string FullPath, bool IsDirectory, long Size, DateTime ModifiedUtc);

public sealed record TransferItem(string Source, string Destination, long Size);

public static class FileService
{
    public static string HumanSize(long bytes) => throw new NotImplementedException("#4");
    public static string Parent(string path) => throw new NotImplementedException("#4");
    public static IEnumerable<FileEntry> List(string path) => throw new NotImplementedException("#4");
}

public static class TransferPlan
{
    public static List<TransferItem> ForUpload(IEnumerable<string> localPaths, string remoteFolder, Action<string> report) => throw new NotImplementedException("#4");
    public static long TotalBytes(IEnumerable<TransferItem> items) => throw new NotImplementedException("#4");
}

public static class TransferLog
{
    public static string Path => throw new NotImplementedException("#4");
    public static void Append(string line) => throw new NotImplementedException("#4");
}

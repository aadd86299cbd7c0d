using System.IO;
using RemoteDesktop.Core.Config;

namespace RemoteDesktop.Core.Files;

public sealed record FileEntry(string Name, string FullPath, bool IsDirectory, long Size, DateTime ModifiedUtc);

public sealed record TransferItem(string Source, string Destination, long Size);

public static class FileService
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    public static string HumanSize(long bytes)
    {
        double value = bytes;
        var unit = 0;
        for (; value >= 1024 && unit < Units.Length - 1; unit++)
            value /= 1024;
        return unit == 0 ? $"{bytes} B" : $"{value:0.#} {Units[unit]}";
    }

    /// <summary>The folder above a local or remote (Windows) path; a root gives "", the drive list.</summary>
    public static string Parent(string path)
    {
        var trimmed = path.TrimEnd('\\', '/');
        var cut = trimmed.LastIndexOfAny(['\\', '/']);
        if (cut < 0)
            return "";
        return trimmed.Substring(0, cut == 0 || trimmed[cut - 1] == ':' ? cut + 1 : cut);
    }

    /// <summary>The entries of a folder, or the drives (roots) for an empty path; throws on a bad path.</summary>
    public static IEnumerable<FileEntry> List(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return Directory.GetLogicalDrives().Select(d => new FileEntry(d, d, true, 0, DateTime.MinValue)).ToArray();
        return new DirectoryInfo(path).EnumerateFileSystemInfos().Select(i => i is FileInfo f
            ? new FileEntry(f.Name, f.FullName, false, f.Length, f.LastWriteTimeUtc)
            : new FileEntry(i.Name, i.FullName, true, 0, i.LastWriteTimeUtc)).ToArray();
    }
}

public static class TransferPlan
{
    /// <summary>Expands files and folders into one item per file under the remote folder; what cannot be read is reported and skipped.</summary>
    public static List<TransferItem> ForUpload(IEnumerable<string> localPaths, string remoteFolder, Action<string> report)
    {
        var items = new List<TransferItem>();
        foreach (var path in localPaths)
        {
            var root = path.TrimEnd('\\', '/');
            var name = Path.GetFileName(root);
            try
            {
                if (Directory.Exists(root))
                    items.AddRange(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Select(file =>
                        new TransferItem(file, Path.Combine(remoteFolder, name + file.Substring(root.Length)), new FileInfo(file).Length)));
                else
                    items.Add(new TransferItem(root, Path.Combine(remoteFolder, name), new FileInfo(root).Length));
            }
            catch (Exception ex)
            {
                report(Texts.ItemFailed(name, ex.Message));
            }
        }
        return items;
    }

    public static long TotalBytes(IEnumerable<TransferItem> items) => items.Sum(i => i.Size);
}

/// <summary>A text file beside the user settings with one timestamped line per transfer.</summary>
public static class TransferLog
{
    private static readonly object Gate = new();

    public static string Path => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(AppConfig.UserPath)!, "aktarimlar.log");

    public static void Append(string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
            }
        }
        catch
        { }
    }
}

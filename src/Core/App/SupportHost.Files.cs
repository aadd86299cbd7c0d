/*
 * Serves the viewer's file requests on the host: listing folders, uploading and downloading in
 * chunks, creating and deleting, and starting a sent file. HandleFiles reads each request's
 * transfer id and keys its state by viewer number and that id. It answers with FileReply or
 * FileError, both led by the id. An upload lives in _uploads from UploadBegin until an empty
 * FileChunk arrives. A download runs on the pool in SendFile, with a token in _downloads that
 * FileCancel or the viewer leaving cancels. Every remote path goes through Resolve before any file
 * access.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Files;
using RemoteDesktop.Core.Protocol;
using static RemoteDesktop.Core.Protocol.MessageType;

namespace RemoteDesktop.Core.App;

public sealed partial class SupportHost
{
    /// <summary>
    /// Download chunk size. A 1 MiB file goes out as 16 FileChunk messages followed by an empty
    /// FileReply.
    /// </summary>
    private const int ChunkSize = 64 * 1024;
    /// <summary>
    /// Keyed by (viewer number, transfer id), so two viewers can use the same id without clashing.
    /// </summary>
    private readonly ConcurrentDictionary<(int, int), FileStream> _uploads = new();
    private readonly ConcurrentDictionary<(int, int), CancellationTokenSource> _downloads = new();

    /// <summary>This host's writable staging folder (the viewer's Temp): files sent to run or to the clipboard.</summary>
    internal string StagingFolder => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DeskWarp", "destek-" + _config.SessionId)).FullName;

    private partial bool HandleFiles(Viewer viewer, byte type, byte[] payload)
    {
        // All file request types lie in the numeric range FolderRequest to FileChunk. Anything
        // outside it returns false so that Dispatch tries the other handlers.
        if (type is < FolderRequest or > FileChunk)
            return false;
        using var r = new PayloadReader(payload);
        // RunRequest carries no transfer id. It is therefore handled before the id is read, and
        // its outcome goes back as RunResult instead of FileReply.
        if (type == RunRequest)
        {
            Run(viewer, r.Text(), r.Text(), r.Text(), r.Long());
            return true;
        }
        var id = r.Int();
        var key = (viewer.No, id);
        // Every FileReply starts with the request's id so the viewer can match it to its request.
        var reply = W().Int(id);
        try
        {
            // Throwing sends control to the catch below, so a refused request still reaches the
            // viewer as FileError with this text.
            if (!_config.AllowFiles)
                throw new IOException(Texts.FilesNotAllowed);
            switch (type)
            {
                case FolderRequest:
                    // A zero byte selects the desktop. Any other value selects the staging folder,
                    // a per-session folder under the temp folder that is created on every access.
                    var folder = r.Byte() == 0 ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop) : StagingFolder;
                    reply.Text(Directory.CreateDirectory(folder).FullName);
                    break;
                case ListRequest:
                    var path = r.Text();
                    // A blank path goes to FileService.List as an empty string. Passing it through
                    // Resolve instead would refuse it as not rooted.
                    var normalized = string.IsNullOrWhiteSpace(path) ? "" : Resolve(path);
                    var entries = FileService.List(normalized).ToArray();
                    reply.Text(normalized).Int(entries.Length);
                    foreach (var e in entries)
                        reply.Text(e.Name).Text(e.FullPath).Bool(e.IsDirectory).Long(e.Size).Long(e.ModifiedUtc.Ticks);
                    break;
                case UploadBegin:
                    var target = Resolve(r.Text());
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // File.Create truncates an existing file. No reply is sent here; the first
                    // answer comes after the final empty chunk.
                    _uploads[key] = File.Create(target);
                    // If the viewer leaves mid-upload, the partial file is closed and deleted.
                    // After a finished upload the key is gone, so DropUpload does nothing.
                    viewer.Stop.Token.Register(() => DropUpload(key));
                    return true;
                case FileChunk:
                    // Chunks for an unknown or already dropped upload are ignored without a reply.
                    if (!_uploads.TryGetValue(key, out var upload))
                        return true;
                    var data = r.Bytes();
                    upload.Write(data, 0, data.Length);
                    // Only a zero-length chunk ends the upload. Data chunks get no reply.
                    if (data.Length > 0)
                        return true;
                    _uploads.TryRemove(key, out _);
                    upload.Dispose();
                    break;
                case DownloadRequest:
                    // The file is opened here rather than in SendFile, so a missing or locked file
                    // is reported at once as FileError.
                    var source = File.OpenRead(Resolve(r.Text()));
                    // The token is linked to the viewer's Stop token, so either FileCancel or the
                    // viewer leaving stops the transfer.
                    var stop = _downloads[key] = CancellationTokenSource.CreateLinkedTokenSource(viewer.Stop.Token);
                    _ = Task.Run(() => SendFile(viewer, id, source, stop.Token));
                    return true;
                case MakeDirectory:
                    Directory.CreateDirectory(Resolve(r.Text()));
                    break;
                case DeleteRequest:
                    var doomed = Resolve(r.Text());
                    // True deletes a directory recursively; false deletes a single file.
                    if (r.Bool())
                        Directory.Delete(doomed, true);
                    else
                        File.Delete(doomed);
                    break;
                case FileCancel:
                    // Cancel covers both directions: a running download is cancelled and a partial
                    // upload under the same key is deleted. Neither sends a reply.
                    if (_downloads.TryRemove(key, out var cancel))
                        cancel.Cancel();
                    DropUpload(key);
                    return true;
            }
            Send(viewer, FileReply, reply.ToArray());
        }
        catch (Exception ex)
        {
            // Any failure discards an upload under this key, so a half-written file never stays
            // open.
            DropUpload(key);
            Send(viewer, FileError, W().Int(id).Text(ex.Message).ToArray());
        }
        return true;
    }

    private void DropUpload((int, int) key)
    {
        if (!_uploads.TryRemove(key, out var partial))
            return;
        partial.Dispose();
        // The stream is disposed before the delete because an open handle would block it.
        File.Delete(partial.Name);
    }

    /// <summary>A remote path with either separator as a full local path; a relative path or ".." is refused.</summary>
    private static string Resolve(string path)
    {
        // Both separators become the native one, so on Windows "C:/Temp\a" becomes "C:\Temp\a".
        var native = path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
        // A segment equal to ".." is refused even in a rooted path such as "C:\a\..\b".
        if (!Path.IsPathRooted(native) || native.Split(Path.DirectorySeparatorChar).Contains(".."))
            throw new IOException(Texts.InvalidFileName(path));
        return Path.GetFullPath(native);
    }

    private void SendFile(Viewer viewer, int id, FileStream source, CancellationToken ct)
    {
        try
        {
            using (source)
            {
                var data = new byte[ChunkSize];
                // Read returns 0 only at end of file. Cancellation is checked after each read, so
                // at most one more chunk is read after a cancel.
                for (int n; (n = source.Read(data, 0, data.Length)) > 0;)
                {
                    ct.ThrowIfCancellationRequested();
                    // A short last read is trimmed to its length. With a 100,000-byte file, the
                    // second chunk carries 34,464 bytes.
                    Send(viewer, FileChunk, W().Int(id).Bytes(n == data.Length ? data : data.Take(n).ToArray()).ToArray());
                }
            }
            // An empty FileReply after the chunks marks the download as complete.
            Send(viewer, FileReply, W().Int(id).ToArray());
        }
        catch (OperationCanceledException)
        { }
        catch (Exception ex)
        {
            Send(viewer, FileError, W().Int(id).Text(ex.Message).ToArray());
        }
        // Runs whether the transfer finished, failed or was cancelled, so the token entry is
        // always removed afterwards.
        _downloads.TryRemove((viewer.No, id), out _);
    }

    /// <summary>Starts a file sent to the staging folder once its length and SHA-256 match, when running is allowed.</summary>
    private void Run(Viewer viewer, string name, string arguments, string sha256, long length)
    {
        try
        {
            if (!_config.AllowRun)
                throw new IOException(Texts.SendAndRunNotAllowed);
            // Only a bare file name is accepted, so the combined path always stays directly inside
            // the staging folder.
            if (name is "" or "." or ".." || name.IndexOfAny(['\\', '/', ':']) >= 0)
                throw new IOException(Texts.InvalidFileName(name));
            var path = Path.Combine(StagingFolder, name);
            using (var file = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                // Both the length and the SHA-256 must match what the viewer announced. The hex
                // comparison ignores case because ToHexString produces uppercase.
                if (file.Length != length || !Convert.ToHexString(sha.ComputeHash(file)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException(Texts.RunCheckFailed);
            }
            // Shell execute lets a document open with its associated program. Any returned Process
            // is disposed at once, without waiting for it.
            Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = true, WorkingDirectory = StagingFolder })?.Dispose();
            Send(viewer, RunResult, W().Bool(true).Text(Texts.RunStarted(name)).ToArray());
        }
        catch (Exception ex)
        {
            // Every failure, including a refused permission or a mismatched hash, is reported as a
            // RunResult with false and the message.
            Send(viewer, RunResult, W().Bool(false).Text(ex.Message).ToArray());
        }
    }
}

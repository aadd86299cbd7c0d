/*
 * Adds remote file operations to the viewer. Each request gets an Int id and a pending Call
 * registered before the frame is sent. HandleFiles, run for incoming frames, finds the Call by id,
 * feeds download chunks to it and completes it with the reply or an error. FinishAsync awaits that
 * completion, turns cancellation into a FileCancel to the host, and always unregisters the id.
 * Uploads stream chunks and finish with an empty chunk, while downloads write chunks as they
 * arrive.
 */
using System.Collections.Concurrent;
using System.IO;
using RemoteDesktop.Core.Files;
using RemoteDesktop.Core.Protocol;
using static RemoteDesktop.Core.Protocol.MessageType;

namespace RemoteDesktop.Core.Protocol
{
    public static partial class MessageType
    {
        // Viewer to host; each request but RunRequest starts with its Int id.
        public const byte FolderRequest = 50;
        public const byte ListRequest = 51;
        public const byte UploadBegin = 52;
        public const byte DownloadRequest = 53;
        public const byte MakeDirectory = 54;
        public const byte DeleteRequest = 55;
        public const byte FileCancel = 56;
        public const byte RunRequest = 57;

        // Both ways: Int id, Bytes data; an empty chunk ends an upload.
        public const byte FileChunk = 60;

        // Host to viewer.
        public const byte FileReply = 61;
        public const byte FileError = 62;
        public const byte RunResult = 63;
    }
}

namespace RemoteDesktop.Core.Session
{
    public sealed partial class ViewerClient
    {
        /// <summary>
        /// Uploads are read and sent in pieces of this size.
        /// </summary>
        private const int ChunkSize = 64 * 1024;

        public enum RemoteFolder { Desktop, Temp }

        public sealed record ListResult(bool Ok, string Error, string Path, FileEntry[] Entries);

        public event Action<bool, string>? RunResultReceived;

        /// <summary>A file request waiting for its reply; Chunk receives downloaded data.</summary>
        private sealed class Call
        {
            /// <summary>
            /// Continuations run asynchronously, so code awaiting a reply does not run inline on
            /// the thread that called HandleFiles.
            /// </summary>
            public readonly TaskCompletionSource<byte[]> Reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
            public Action<byte[]>? Chunk;
        }

        private readonly ConcurrentDictionary<int, Call> _calls = new();
        private int _nextCall;

        private partial bool HandleFiles(byte type, byte[] payload)
        {
            // Returns false for other frame types, so the caller can pass those frames elsewhere.
            if (type is not (FileChunk or FileReply or FileError or RunResult))
                return false;
            using var r = new PayloadReader(payload);
            if (type == RunResult)
            {
                // RunResult carries no id, so it goes straight to the event.
                RunResultReceived?.Invoke(r.Bool(), r.Text());
                return true;
            }
            // Replies for ids no longer registered, such as cancelled calls, are consumed and
            // dropped.
            if (!_calls.TryGetValue(r.Int(), out var call))
                return true;
            try
            {
                if (type == FileChunk)
                    call.Chunk?.Invoke(r.Bytes());
                else if (type == FileReply)
                    call.Reply.TrySetResult(payload);
                else
                    call.Reply.TrySetException(new IOException(r.Text()));
            }
            catch (Exception ex)
            {
                // A failure in the chunk callback, such as a local write error, fails the call
                // instead of the receive path.
                call.Reply.TrySetException(ex);
            }
            return true;
        }

        private int Open(out Call call)
        {
            // Ids start at 1 and are unique across concurrent calls.
            var id = Interlocked.Increment(ref _nextCall);
            _calls[id] = call = new Call();
            return id;
        }

        /// <summary>Waits for the reply; a cancel also tells the host to drop the transfer.</summary>
        private async Task<PayloadReader> FinishAsync(int id, Call call, CancellationToken ct)
        {
            try
            {
                using (ct.Register(() => call.Reply.TrySetCanceled()))
                {
                    var reply = new PayloadReader(await call.Reply.Task.ConfigureAwait(false));
                    // Skips the echoed id, so callers read the reply body directly.
                    reply.Int();
                    return reply;
                }
            }
            catch (OperationCanceledException)
            {
                // Tells the host to drop the transfer, then rethrows the cancellation to the
                // caller.
                Send(FileCancel, W().Int(id).ToArray());
                throw;
            }
            finally
            {
                // Runs on success, error and cancel alike, so late frames for this id are ignored.
                _calls.TryRemove(id, out _);
            }
        }

        private Task<PayloadReader> RequestAsync(byte type, CancellationToken ct, Func<PayloadWriter, PayloadWriter> body, Action<byte[]>? chunk = null)
        {
            // The call is registered before sending, so even an immediate reply finds it.
            var id = Open(out var call);
            call.Chunk = chunk;
            Send(type, body(W().Int(id)).ToArray());
            return FinishAsync(id, call, ct);
        }

        public async Task<string> GetRemoteFolderAsync(RemoteFolder folder, CancellationToken ct)
        {
            using var r = await RequestAsync(FolderRequest, ct, w => w.Byte((byte)folder)).ConfigureAwait(false);
            return r.Text();
        }

        public async Task<ListResult> ListAsync(string path, CancellationToken ct)
        {
            try
            {
                using var r = await RequestAsync(ListRequest, ct, w => w.Text(path)).ConfigureAwait(false);
                var normalized = r.Text();
                // Each entry is read as name, full path, directory flag, size and last-write ticks
                // in UTC.
                var entries = new FileEntry[r.Int()];
                for (var i = 0; i < entries.Length; i++)
                    entries[i] = new FileEntry(r.Text(), r.Text(), r.Bool(), r.Long(), new DateTime(r.Long(), DateTimeKind.Utc));
                return new ListResult(true, "", normalized, entries);
            }
            catch (IOException ex)
            {
                return new ListResult(false, ex.Message, path, []);
            }
        }

        /// <summary>Sends the file in chunks while the host writes it; progress is the bytes sent so far.</summary>
        public Task UploadAsync(string localPath, string remotePath, IProgress<long>? progress, CancellationToken ct) => Task.Run(async () =>
        {
            using var file = File.OpenRead(localPath);
            var id = Open(out var call);
            Send(UploadBegin, W().Int(id).Text(remotePath).ToArray());
            var sent = 0L;
            var data = new byte[ChunkSize];
            // Sending stops at end of file, on cancellation, or once the host has already replied,
            // for example with an error.
            for (int n; !call.Reply.Task.IsCompleted && !ct.IsCancellationRequested && (n = file.Read(data, 0, data.Length)) > 0;)
            {
                // A short last piece is copied to its exact length. For example, 150 KB goes out
                // as 65536, 65536 and 22528 bytes, with progress reported at 65536, 131072 and
                // 153600.
                Send(FileChunk, W().Int(id).Bytes(n == data.Length ? data : data.Take(n).ToArray()).ToArray());
                progress?.Report(sent += n);
            }
            if (!ct.IsCancellationRequested)
                Send(FileChunk, W().Int(id).Bytes([]).ToArray());
            await FinishAsync(id, call, ct).ConfigureAwait(false);
        });

        public async Task DownloadAsync(string remotePath, string localPath, IProgress<long>? progress, CancellationToken ct)
        {
            var received = 0L;
            // Creates or truncates the local file before anything is requested.
            using var file = File.Create(localPath);
            try
            {
                await RequestAsync(DownloadRequest, ct, w => w.Text(remotePath), data =>
                {
                    // Runs from HandleFiles as each chunk arrives, so data is written in the order
                    // received.
                    file.Write(data, 0, data.Length);
                    progress?.Report(received += data.Length);
                });
                // Progress<T> posts reports to the caller's context; ending there, behind them, lets
                // the last report arrive before the download completes.
                await Task.Yield();
            }
            catch
            {
                // The stream is closed first so the partial file can be deleted.
                file.Dispose();
                File.Delete(localPath);
                throw;
            }
        }

        /// <summary>One item per remote file under localFolder\entry.Name; names that would leave the folder are skipped.</summary>
        public async Task<List<TransferItem>> BuildDownloadPlanAsync(FileEntry[] entries, string localFolder, CancellationToken ct)
        {
            var items = new List<TransferItem>();
            async Task AddAsync(FileEntry entry, string folder)
            {
                // Skips empty, dot and dot-dot names and any name with characters invalid in a
                // file name, so each target stays inside its folder.
                if (entry.Name is "" or "." or ".." || entry.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    return;
                var target = Path.Combine(folder, entry.Name);
                if (!entry.IsDirectory)
                    items.Add(new TransferItem(entry.FullPath, target, entry.Size));
                else if (await ListAsync(entry.FullPath, ct).ConfigureAwait(false) is { Ok: true } list)
                    foreach (var child in list.Entries)
                        await AddAsync(child, target).ConfigureAwait(false);
            }
            foreach (var entry in entries)
                await AddAsync(entry, localFolder).ConfigureAwait(false);
            return items;
        }

        public Task CreateRemoteDirectoryAsync(string path, CancellationToken ct) => RequestAsync(MakeDirectory, ct, w => w.Text(path));

        /// <summary>
        /// The directory flag travels with the path.
        /// </summary>
        public Task DeleteRemoteAsync(string path, bool isDirectory, CancellationToken ct) => RequestAsync(DeleteRequest, ct, w => w.Text(path).Bool(isDirectory));

        /// <summary>Asks the host to start a file already sent to its Temp folder; the answer comes as RunResultReceived.</summary>
        public void RequestRun(string fileName, string arguments, string sha256, long length) =>
            Send(RunRequest, W().Text(fileName).Text(arguments).Text(sha256).Long(length).ToArray());
    }
}

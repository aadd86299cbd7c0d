/*
 * Shows a local and a remote directory side by side and moves files between them through a
 * ViewerClient. Local listing, folder creation and deletion use FileService and System.IO
 * directly, while the remote ones are awaited calls on the client. Buttons, drag-and-drop and
 * Ctrl+V end in UploadPathsAsync or DownloadEntriesAsync. These build a list of TransferItem
 * records and hand it to RunTransferAsync, which processes it in order while updating the progress
 * bar, the queue tab and the log. The shared _busy flag, set through SetBusy, keeps a second
 * upload, download, send-and-run or drag from starting. _transferCts is replaced for each transfer
 * so Stop and form closing cancel the current one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Files;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Core.Ui;
using static RemoteDesktop.Core.Ui.UiTheme;

namespace RemoteDesktop.App.Ui.Remote;

/// <summary>
/// Subscribes to the client's RunResultReceived in the constructor and unsubscribes in
/// OnFormClosing, so run results for send-and-run reach this form's log only while it is open.
/// </summary>
internal sealed class FileTransferForm : Form
{
    private readonly ViewerClient _client;
    private readonly TextBox _localPath;
    private readonly TextBox _remotePath;
    private readonly ListView _localList;
    private readonly ListView _remoteList;
    private readonly ProgressBar _progress;
    private readonly Label _progressLabel;
    private readonly ListBox _log;
    private readonly ListView _queue;
    private readonly Label _localSelected;
    private readonly Label _remoteSelected;
    private readonly Button _send;
    private readonly Button _sendAndRun;
    private readonly Button _receive;
    private readonly Button _cancel;
    /// <summary>
    /// Replaced with a new source at the start of each transfer and each send-and-run, with the
    /// previous one disposed first. The Stop button and OnFormClosing cancel whichever source is
    /// current, and Dispose releases the last one.
    /// </summary>
    private CancellationTokenSource? _transferCts;
    /// <summary>
    /// True while a transfer, a remote folder scan or a send-and-run is in progress. Upload,
    /// download, send-and-run, drag start and both drag-effect checks return early while it is set.
    /// </summary>
    private bool _busy;

    public FileTransferForm(ViewerClient client)
    {
        _client = client;
        // The handler marshals to the UI thread with BeginInvoke, so the client may raise this
        // event from any thread.
        _client.RunResultReceived += OnRunResult;
        // With a 96 DPI base and Dpi scaling, the pixel sizes and SetBounds values below are meant
        // for 100% scaling and are scaled up on higher-DPI screens.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Texts.FileTransferTitle;
        AppIcon.Apply(this);
        BackColor = Background;
        Font = Body;
        ForeColor = UiTheme.Text;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1000, 660);
        MinimumSize = new Size(820, 520);

        // Three columns (local panel, a fixed 120-pixel button column, remote panel) and two rows.
        // The lists take the remaining height, and a 190-pixel status area spans all three
        // columns.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 2,
            Padding = new Padding(10),
            BackColor = Background
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 190F));

        // BuildPanel returns the assembled panel and hands back the controls this form wires up
        // through its out parameters; the path box, list and selection label are kept in fields.
        var localPanel = BuildPanel(Texts.ThisComputerPanel, out _localPath, out _localList,
            out var localUp, out var localRefresh, out var localNewFolder, out var localDelete,
            out _localSelected);
        localNewFolder.Click += (_, _) => CreateLocalFolder();
        localDelete.Click += (_, _) => DeleteLocal();
        _localList.SelectedIndexChanged += (_, _) =>
            _localSelected.Text = Texts.SelectedCount(_localList.SelectedItems.Count);
        localUp.Click += (_, _) => NavigateLocal(FileService.Parent(_localPath.Text));
        localRefresh.Click += (_, _) => NavigateLocal(_localPath.Text);
        _localPath.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key press keeps the Enter key from also being delivered to the
                // text box after navigation.
                e.SuppressKeyPress = true;
                NavigateLocal(_localPath.Text);
            }
        };
        // ItemActivate fires on double-click or Enter; OpenLocalSelection only acts when the first
        // selected item is a folder, so activating a file does nothing.
        _localList.ItemActivate += (_, _) => OpenLocalSelection();
        layout.Controls.Add(localPanel, 0, 0);

        var sendColumn = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Background
        };
        _send = PrimaryButton(Texts.SendArrow);
        // Bounds are absolute inside the 120-pixel column, giving each button 104 pixels of width
        // with 8-pixel margins.
        _send.SetBounds(8, 120, 104, 36);
        _send.Click += async (_, _) => await SendSelectionAsync();
        _receive = PrimaryButton(Texts.ReceiveArrow);
        _receive.SetBounds(8, 166, 104, 36);
        _receive.Click += async (_, _) => await ReceiveSelectionAsync();
        _sendAndRun = SecondaryButton(Texts.SendAndRun);
        // The send-and-run caption may need more room than the other buttons, so its height is the
        // measured text height plus 18 pixels, but never below 44.
        var runHeight = TextRenderer.MeasureText(Texts.SendAndRun, Body).Height + 18;
        _sendAndRun.SetBounds(8, 206, 104, Math.Max(44, runHeight));
        _sendAndRun.Click += async (_, _) => await SendAndRunAsync();
        _cancel = SecondaryButton(Texts.Stop);
        // Stop is placed 16 pixels below the send-and-run button because that button's height
        // varies with the measured text.
        _cancel.SetBounds(8, _sendAndRun.Bottom + 16, 104, 30);
        // Disabled until SetBusy(true) runs, since there is nothing to cancel before a transfer
        // starts.
        _cancel.Enabled = false;
        // The null check covers a click before any transfer has created a source.
        _cancel.Click += (_, _) => _transferCts?.Cancel();
        var gestureHint = new Label
        {
            Text = Texts.GestureHint,
            Font = Caption,
            ForeColor = TextMuted,
            AutoSize = false
        };
        gestureHint.SetBounds(8, _cancel.Bottom + 14, 104, 110);
        sendColumn.Controls.AddRange(new Control[] { _send, _receive, _sendAndRun, _cancel, gestureHint });
        layout.Controls.Add(sendColumn, 1, 0);

        var remotePanel = BuildPanel(Texts.RemoteComputerPanel, out _remotePath, out _remoteList,
            out var remoteUp, out var remoteRefresh, out var remoteNewFolder, out var remoteDelete,
            out _remoteSelected);
        // Remote actions are awaited inside async event handlers, so the UI stays responsive while
        // the client works.
        remoteNewFolder.Click += async (_, _) => await CreateRemoteFolderAsync();
        remoteDelete.Click += async (_, _) => await DeleteRemoteAsync();
        _remoteList.SelectedIndexChanged += (_, _) =>
            _remoteSelected.Text = Texts.SelectedCount(_remoteList.SelectedItems.Count);
        remoteUp.Click += async (_, _) => await NavigateRemoteAsync(
            FileService.Parent(_remotePath.Text));
        remoteRefresh.Click += async (_, _) => await NavigateRemoteAsync(_remotePath.Text);
        _remotePath.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                await NavigateRemoteAsync(_remotePath.Text);
            }
        };
        _remoteList.ItemActivate += async (_, _) => await OpenRemoteSelectionAsync();
        layout.Controls.Add(remotePanel, 2, 0);

        var statusPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Background,
            Padding = new Padding(0, 8, 0, 0)
        };
        // The bar shows overall percent across the whole queue, not the percent of the current
        // file.
        _progress = new ProgressBar { Dock = DockStyle.Top, Height = 8, Style = ProgressBarStyle.Continuous };
        _progressLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 22,
            Font = Caption,
            ForeColor = TextMuted,
            Text = Texts.Ready
        };
        _log = new ListBox
        {
            Dock = DockStyle.Fill,
            Font = Caption,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Surface,
            ForeColor = TextMuted,
            IntegralHeight = false
        };
        _queue = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Surface,
            ForeColor = UiTheme.Text,
            Font = Caption
        };
        _queue.Columns.Add(Texts.QueueColumnFile, 380);
        _queue.Columns.Add(Texts.QueueColumnSize, 90, HorizontalAlignment.Right);
        _queue.Columns.Add(Texts.QueueColumnState, 160);
        var output = new TabControl { Dock = DockStyle.Fill };
        var queueTab = new TabPage(Texts.QueueTab) { BackColor = Background, Padding = new Padding(2) };
        queueTab.Controls.Add(_queue);
        var logTab = new TabPage(Texts.LogTab) { BackColor = Background, Padding = new Padding(2) };
        logTab.Controls.Add(_log);
        output.TabPages.Add(queueTab);
        output.TabPages.Add(logTab);
        // WinForms docks controls from the last one added to the first. _progress ends up at the
        // very top, _progressLabel under it, and the tab control fills the rest.
        statusPanel.Controls.Add(output);
        statusPanel.Controls.Add(_progressLabel);
        statusPanel.Controls.Add(_progress);
        layout.Controls.Add(statusPanel, 0, 1);
        layout.SetColumnSpan(statusPanel, 3);

        Controls.Add(layout);
        // Must run after both lists exist, because it sets AllowDrop and attaches drag and key
        // handlers to them.
        WireGestures();

        NavigateLocal(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        // The constructor cannot await, so the task is discarded. NavigateRemoteAsync catches its
        // own exceptions, and an empty path lets the remote side report which folder it lists.
        _ = NavigateRemoteAsync(string.Empty);
    }

    /// <summary>
    /// Builds one side of the form: a header with title, path box, Up and Refresh, then a toolbar
    /// with New folder and Delete, the file list, and a selection-count label.
    /// </summary>
    private static Panel BuildPanel(string title, out TextBox path, out ListView list,
        out Button up, out Button refresh, out Button newFolder, out Button delete,
        out Label selected)
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Surface, Padding = new Padding(1) };
        var header = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Surface };
        header.Controls.Add(new Label
        {
            Text = title,
            Font = Caption,
            ForeColor = TextMuted,
            AutoSize = true,
            Location = new Point(8, 6)
        });
        path = new TextBox
        {
            Location = new Point(8, 26),
            Width = 300,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = SurfaceRaised,
            ForeColor = UiTheme.Text,
            BorderStyle = BorderStyle.FixedSingle
        };
        up = SecondaryButton(Texts.Up);
        refresh = SecondaryButton(Texts.Refresh);
        // Out parameters cannot be captured by a lambda in C#, so the Resize handler uses these
        // local copies instead.
        var pathBox = path;
        var upButton = up;
        var refreshButton = refresh;
        header.Resize += (_, _) =>
        {
            var width = header.ClientSize.Width;
            // The path box gets the width minus 158, with at least 80, to leave room for the two
            // 68-pixel buttons. For a header 400 wide: path 8 to 250, Up 254 to 322, Refresh 326
            // to 394, leaving a 6-pixel right margin.
            pathBox.SetBounds(8, 26, Math.Max(80, width - 158), 24);
            upButton.SetBounds(width - 146, 25, 68, 26);
            refreshButton.SetBounds(width - 74, 25, 68, 26);
        };
        header.Controls.Add(path);
        header.Controls.Add(up);
        header.Controls.Add(refresh);

        list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = true,
            HideSelection = false,
            BorderStyle = BorderStyle.None,
            Font = Body,
            BackColor = Surface,
            ForeColor = UiTheme.Text
        };
        list.Columns.Add(Texts.ColumnName, 250);
        list.Columns.Add(Texts.ColumnSize, 90, HorizontalAlignment.Right);
        list.Columns.Add(Texts.ColumnModified, 130);

        var toolbar = new Panel { Dock = DockStyle.Top, Height = 32, BackColor = Surface };
        newFolder = SecondaryButton(Texts.NewFolderShort);
        newFolder.SetBounds(8, 2, 104, 26);
        delete = SecondaryButton(Texts.DeleteShort);
        delete.SetBounds(118, 2, 70, 26);
        // Delete is drawn in the theme's Danger color to mark it as destructive.
        delete.ForeColor = Danger;
        toolbar.Controls.Add(newFolder);
        toolbar.Controls.Add(delete);

        selected = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 20,
            Font = Caption,
            ForeColor = TextMuted,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0),
            Text = Texts.SelectedCount(0)
        };
        // Docking runs from the last added control. The header sits at the top, the toolbar below
        // it, the selection label at the bottom, and the list fills what remains.
        panel.Controls.Add(list);
        panel.Controls.Add(selected);
        panel.Controls.Add(toolbar);
        panel.Controls.Add(header);
        return panel;
    }

    /// <summary>
    /// Directories come first (OrderByDescending on a bool puts true before false), then names
    /// compare case-insensitively in the current culture. Each item's Tag holds its FileEntry,
    /// which Selected casts back later.
    /// </summary>
    private static void Fill(ListView list, IEnumerable<FileEntry> entries)
    {
        // BeginUpdate and EndUpdate suppress repainting while the whole list is cleared and
        // refilled.
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var entry in entries.OrderByDescending(e => e.IsDirectory).ThenBy(
                     e => e.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var item = new ListViewItem(entry.IsDirectory ? $"[{entry.Name}]" : entry.Name)
            {
                Tag = entry,
                ForeColor = entry.IsDirectory ? Accent : UiTheme.Text
            };
            // Directories show no size.
            item.SubItems.Add(entry.IsDirectory ? string.Empty : FileService.HumanSize(entry.Size));
            // A DateTime.MinValue timestamp means no modification time and shows as blank; other
            // values are converted from UTC to local time.
            item.SubItems.Add(entry.ModifiedUtc == DateTime.MinValue
                ? string.Empty
                : entry.ModifiedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            list.Items.Add(item);
        }
        list.EndUpdate();
    }

    /// <summary>
    /// Relies on every item's Tag being a FileEntry, which holds for lists filled by Fill; items
    /// come back in SelectedItems order.
    /// </summary>
    private static IEnumerable<FileEntry> Selected(ListView list) =>
        list.SelectedItems.Cast<ListViewItem>().Select(i => (FileEntry)i.Tag!);

    private void NavigateLocal(string path)
    {
        try
        {
            // The listing happens first, so on failure the path box and list are left untouched
            // and only a log entry is added.
            var entries = FileService.List(path);
            // A blank path is passed to FileService.List as is, and the box is cleared rather than
            // calling Path.GetFullPath, which throws on an empty string.
            _localPath.Text = string.IsNullOrWhiteSpace(path)
                ? string.Empty
                : Path.GetFullPath(path);
            Fill(_localList, entries);
        }
        catch (Exception ex)
        {
            AppendLog(Texts.LocalFolderFailed(ex.Message));
        }
    }

    private void OpenLocalSelection()
    {
        var entry = Selected(_localList).FirstOrDefault();
        if (entry is { IsDirectory: true })
        {
            NavigateLocal(entry.FullPath);
        }
    }

    private async Task NavigateRemoteAsync(string path)
    {
        try
        {
            // Uses CancellationToken.None, so the Stop button never interrupts a listing.
            var result = await _client.ListAsync(path, CancellationToken.None);
            if (!result.Ok)
            {
                AppendLog(Texts.RemoteFolderFailed(result.Error));
                return;
            }
            // The box takes the path the remote returned rather than the requested one, so an
            // empty request shows the folder the remote chose.
            _remotePath.Text = result.Path;
            Fill(_remoteList, result.Entries);
        }
        catch (Exception ex)
        {
            AppendLog(Texts.RemoteFolderFailed(ex.Message));
        }
    }

    private async Task OpenRemoteSelectionAsync()
    {
        var entry = Selected(_remoteList).FirstOrDefault();
        if (entry is { IsDirectory: true })
        {
            await NavigateRemoteAsync(entry.FullPath);
        }
    }

    private async Task SendSelectionAsync()
    {
        var selection = Selected(_localList).ToArray();
        if (selection.Length == 0)
        {
            AppendLog(Texts.SelectFilesToSend);
            return;
        }
        await UploadPathsAsync(selection.Select(e => e.FullPath));
    }

    /// <summary>
    /// Uploads exactly one local file to the remote temp folder, then asks the remote side to run
    /// it with the prompted arguments; the outcome arrives later through OnRunResult.
    /// </summary>
    private async Task SendAndRunAsync()
    {
        if (_busy)
        {
            return;
        }
        if (!_client.RemoteAllowsRun)
        {
            AppendLog(Texts.SendAndRunNotAllowed);
            return;
        }
        // Folders are filtered out before the count check, so one file selected together with
        // folders still passes.
        var selection = Selected(_localList).Where(e => !e.IsDirectory).ToArray();
        if (selection.Length != 1)
        {
            AppendLog(Texts.SendAndRunPickOne);
            return;
        }
        var source = selection[0].FullPath;
        var name = Path.GetFileName(source);
        var arguments = PromptDialog.Show(this, Texts.SendAndRunArgsTitle, Texts.SendAndRunArgsPrompt, string.Empty);
        // Null means the prompt was cancelled; an empty string is accepted and sends no arguments.
        if (arguments is null)
        {
            return;
        }
        try
        {
            _busy = true;
            SetBusy(true);
            AppendLog(Texts.SendAndRunSending(name));
            // A fresh source, as for a transfer, so Stop and form closing cancel this upload too.
            _transferCts?.Dispose();
            _transferCts = new CancellationTokenSource();
            var folder = await _client.GetRemoteFolderAsync(
                ViewerClient.RemoteFolder.Temp, _transferCts.Token);
            var info = new FileInfo(source);
            // The hash and the file length are computed locally and sent with the run request.
            var hash = await HashFileAsync(source);
            // No progress reporter is passed, so the bar and queue tab stay unchanged during this
            // upload.
            await _client.UploadAsync(source, Path.Combine(folder, name), null, _transferCts.Token);
            AppendLog(Texts.SendAndRunAsking);
            // Not awaited; the request is only sent, and success or failure is reported through
            // RunResultReceived.
            _client.RequestRun(name, arguments, hash, info.Length);
        }
        catch (Exception ex)
        {
            AppendLog(Texts.Error(ex.Message));
        }
        finally
        {
            _busy = false;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Reads the whole file as a stream and returns its SHA-256 digest as 64 uppercase hex
    /// characters.
    /// </summary>
    private static async Task<string> HashFileAsync(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Uploads the given local paths into the folder shown in the remote path box, then reloads
    /// that folder even if the transfer was stopped or partly failed.
    /// </summary>
    private async Task UploadPathsAsync(IEnumerable<string> paths)
    {
        if (_busy)
        {
            return;
        }
        var directory = _remotePath.Text;
        if (string.IsNullOrWhiteSpace(directory))
        {
            AppendLog(Texts.OpenRemoteFolderFirst);
            return;
        }
        // TransferPlan.ForUpload turns the paths into the transfer queue and receives AppendLog so
        // it can report problems while building it.
        var plan = TransferPlan.ForUpload(paths, directory, AppendLog);
        await RunTransferAsync(plan, upload: true);
        await NavigateRemoteAsync(_remotePath.Text);
    }

    private async Task ReceiveSelectionAsync()
    {
        var selection = Selected(_remoteList).ToArray();
        if (selection.Length == 0)
        {
            AppendLog(Texts.SelectFilesToReceive);
            return;
        }
        await DownloadEntriesAsync(selection);
    }

    /// <summary>
    /// Takes remote entries, expands folders into their files, and downloads them under the local
    /// folder shown in the path box. An empty selection returns silently because drop and paste
    /// callers do not pre-check it.
    /// </summary>
    private async Task DownloadEntriesAsync(FileEntry[] selection)
    {
        if (_busy || selection.Length == 0)
        {
            return;
        }
        var localDirectory = _localPath.Text;
        if (string.IsNullOrWhiteSpace(localDirectory))
        {
            AppendLog(Texts.OpenLocalFolderFirst);
            return;
        }
        // Busy is held during the folder scan so the transfer buttons are disabled. It is released
        // before RunTransferAsync, which sets it again itself.
        SetBusy(true);
        var queue = new List<TransferItem>();
        try
        {
            foreach (var entry in selection)
            {
                // Each name is checked by LocalTarget; a name that would land outside the local
                // folder is logged and skipped.
                var target = LocalTarget(localDirectory, entry.Name);
                if (target is null)
                {
                    AppendLog(Texts.ItemFailed(entry.Name, "Invalid file name"));
                    continue;
                }
                if (entry.IsDirectory)
                {
                    await CollectRemoteFolderAsync(entry.FullPath, target, queue);
                }
                else
                {
                    queue.Add(new(entry.FullPath, target, entry.Size));
                }
            }
        }
        catch (Exception ex)
        {
            // If the scan fails partway, the items already collected are still transferred below.
            AppendLog(Texts.FolderScanFailed(ex.Message));
        }
        finally
        {
            SetBusy(false);
        }
        await RunTransferAsync(queue, upload: false);
        NavigateLocal(_localPath.Text);
    }

    /// <summary>
    /// Walks a remote folder depth-first, adding each file with a local target that mirrors its
    /// relative position. Folders are not queued themselves, so empty remote folders are not
    /// recreated locally, and a folder whose listing fails adds nothing.
    /// </summary>
    private async Task CollectRemoteFolderAsync(
        string remoteDirectory, string localDirectory, List<TransferItem> queue)
    {
        var result = await _client.ListAsync(remoteDirectory, CancellationToken.None);
        if (!result.Ok)
        {
            return;
        }
        foreach (var entry in result.Entries)
        {
            var target = LocalTarget(localDirectory, entry.Name);
            if (target is null)
            {
                AppendLog(Texts.ItemFailed(entry.Name, "Invalid file name"));
                continue;
            }
            if (entry.IsDirectory)
            {
                await CollectRemoteFolderAsync(entry.FullPath, target, queue);
            }
            else
            {
                queue.Add(new(entry.FullPath, target, entry.Size));
            }
        }
    }

    /// <summary>
    /// Returns the full local path for a name only if it lies strictly inside the folder, otherwise
    /// null. With root C:\Data, "a.txt" gives C:\Data\a.txt, while "..\a.txt" resolves to C:\a.txt
    /// and "." resolves to C:\Data itself; both fail the prefix test.
    /// </summary>
    private static string? LocalTarget(string localDirectory, string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        var root = Path.GetFullPath(localDirectory);
        var target = Path.GetFullPath(Path.Combine(root, name));
        // The separator is appended so a sibling such as C:\Data2 does not match the prefix
        // C:\Data.
        var prefix = Path.EndsInDirectorySeparator(root)
            ? root
            : root + Path.DirectorySeparatorChar;
        return target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? target : null;
    }

    /// <summary>
    /// Processes the queue in order and tracks done, failed and completed bytes for the progress
    /// bar and final message. A cancel stops the loop at the current item, leaving later rows
    /// marked as waiting.
    /// </summary>
    private async Task RunTransferAsync(List<TransferItem> queue, bool upload)
    {
        if (queue.Count == 0)
        {
            AppendLog(Texts.NothingToTransfer);
            return;
        }
        _transferCts?.Dispose();
        _transferCts = new CancellationTokenSource();
        var ct = _transferCts.Token;
        SetBusy(true);

        var totalBytes = queue.Sum(i => i.Size);
        long completedBytes = 0;
        var done = 0;
        var failed = 0;
        _progress.Value = 0;
        AppendLog(Texts.TransferSummary(queue.Count.ToString(), FileService.HumanSize(totalBytes)));
        // Rows are written once here, in queue order, so row N of the queue list matches queue[N]
        // and SetQueueState can address rows by index.
        FillQueue(queue);
        foreach (var item in queue)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }
            var itemBase = completedBytes;
            // Each item either increments done or failed or breaks the loop, so done plus failed
            // always equals the current position in the queue and the row index.
            var index = done + failed;
            SetQueueState(index, Texts.QueueActive);
            // Progress<T> posts its callback to the context where it was created, here the UI
            // thread, so the callback may update controls directly.
            var progress = new Progress<long>(sent =>
            {
                // Overall bytes are the sizes of finished items plus bytes of the current one.
                // Queue 300 and 700 bytes, 350 sent of the second: 300 + 350 = 650 of 1000, so the
                // bar shows 65 and the row 50 percent.
                var overall = itemBase + sent;
                _progress.Value = totalBytes <= 0
                    ? 0
                    : (int)Math.Clamp(overall * 100L / totalBytes, 0L, 100L);
                _progressLabel.Text = $"{Path.GetFileName(item.Source)} — " +
                    $"{FileService.HumanSize(overall)} / {FileService.HumanSize(totalBytes)}";
                // Zero-byte items skip the per-item percent to avoid dividing by zero.
                if (item.Size > 0)
                {
                    SetQueueState(index, $"{Texts.QueueActive} %{Math.Clamp(sent * 100 / item.Size, 0, 100)}");
                }
            });
            try
            {
                if (upload)
                {
                    await _client.UploadAsync(item.Source, item.Destination, progress, ct);
                }
                else
                {
                    // Nested items from CollectRemoteFolderAsync may target folders that do not
                    // exist locally yet, so the parent folder is created first.
                    var parent = Path.GetDirectoryName(item.Destination);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }
                    await _client.DownloadAsync(item.Source, item.Destination, progress, ct);
                }
                done++;
                SetQueueState(index, Texts.QueueDone);
                // Successful items are recorded through TransferLog rather than the form log.
                var verb = upload ? "Gonderildi ->" : "Alindi <-";
                TransferLog.Append($"{verb} {Path.GetFileName(item.Source)} " +
                    $"({FileService.HumanSize(item.Size)})  [{item.Destination}]");
            }
            catch (OperationCanceledException)
            {
                // The cancelled item counts as neither done nor failed.
                SetQueueState(index, Texts.QueueCancelled);
                AppendLog(Texts.TransferStopped);
                break;
            }
            catch (Exception ex)
            {
                failed++;
                SetQueueState(index, Texts.QueueFailed);
                AppendLog(Texts.ItemFailed(Path.GetFileName(item.Source), ex.Message));
            }
            // Failed items still add their size, so the bar reaches 100 once every item has been
            // tried. An empty total shows 100 after each item.
            completedBytes += item.Size;
            _progress.Value = totalBytes <= 0
                ? 100
                : (int)Math.Clamp(completedBytes * 100L / totalBytes, 0L, 100L);
        }

        SetBusy(false);
        _progressLabel.Text = failed == 0
            ? Texts.TransferDone(done.ToString())
            : Texts.TransferDoneWithErrors(done.ToString(), failed.ToString());
        AppendLog(_progressLabel.Text);
    }

    /// <summary>
    /// Writes one waiting row per item with the file name and size; SetQueueState later changes
    /// only the third column.
    /// </summary>
    private void FillQueue(IReadOnlyList<TransferItem> queue)
    {
        _queue.BeginUpdate();
        _queue.Items.Clear();
        foreach (var item in queue)
        {
            var row = new ListViewItem(Path.GetFileName(item.Source));
            row.SubItems.Add(FileService.HumanSize(item.Size));
            row.SubItems.Add(Texts.QueueWaiting);
            _queue.Items.Add(row);
        }
        _queue.EndUpdate();
    }

    /// <summary>
    /// Ignores indexes outside the list and rows without a state column. An unchanged text returns
    /// early, so repeated progress reports with the same percent do not redraw or scroll.
    /// </summary>
    private void SetQueueState(int index, string state)
    {
        if (index < 0 || index >= _queue.Items.Count)
        {
            return;
        }
        var row = _queue.Items[index];
        if (row.SubItems.Count < 3)
        {
            return;
        }
        if (row.SubItems[2].Text == state)
        {
            return;
        }
        row.SubItems[2].Text = state;
        // Scrolls the queue so the row being updated stays in view.
        row.EnsureVisible();
    }

    private async Task CreateRemoteFolderAsync()
    {
        var directory = _remotePath.Text;
        if (string.IsNullOrWhiteSpace(directory))
        {
            AppendLog(Texts.OpenRemoteFolderFirst);
            return;
        }
        // The prompt is prefilled with the default folder name; a blank or cancelled answer does
        // nothing, and the name is trimmed before use.
        var name = PromptDialog.Show(this, Texts.NewFolder, Texts.FolderName, Texts.NewFolder);
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        try
        {
            await _client.CreateRemoteDirectoryAsync(
                Path.Combine(directory, name.Trim()), CancellationToken.None);
            // Reloads the folder captured at the start, not the current box text.
            await NavigateRemoteAsync(directory);
        }
        catch (Exception ex)
        {
            AppendLog(Texts.FolderCreateFailed(ex.Message));
        }
    }

    private void CreateLocalFolder()
    {
        var directory = _localPath.Text;
        // Unlike the remote case, the local folder must also exist before a child folder is
        // created in it.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            AppendLog(Texts.OpenLocalFolderFirst);
            return;
        }
        var name = PromptDialog.Show(this, Texts.NewFolder, Texts.FolderName, string.Empty);
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.Combine(directory, name.Trim()));
            NavigateLocal(directory);
        }
        catch (Exception ex)
        {
            AppendLog(Texts.Error(ex.Message));
        }
    }

    /// <summary>
    /// Deletes the selected local items after a confirmation. Folders are removed with their
    /// contents, and each failure is logged without stopping the rest.
    /// </summary>
    private void DeleteLocal()
    {
        var selection = Selected(_localList).ToArray();
        if (selection.Length == 0)
        {
            return;
        }
        if (MessageBox.Show(this, Texts.DeleteConfirm(selection.Length.ToString()),
                Texts.FileTransferTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
            != DialogResult.Yes)
        {
            return;
        }
        foreach (var entry in selection)
        {
            try
            {
                if (entry.IsDirectory)
                {
                    Directory.Delete(entry.FullPath, recursive: true);
                }
                else
                {
                    File.Delete(entry.FullPath);
                }
                AppendLog(Texts.DeletedItem(entry.Name));
            }
            catch (Exception ex)
            {
                AppendLog(Texts.DeleteFailed(entry.Name, ex.Message));
            }
        }
        NavigateLocal(_localPath.Text);
    }

    /// <summary>
    /// Deletes the selected remote items one at a time after a confirmation, logging each result,
    /// then reloads the remote folder.
    /// </summary>
    private async Task DeleteRemoteAsync()
    {
        var selection = Selected(_remoteList).ToArray();
        if (selection.Length == 0)
        {
            return;
        }
        if (MessageBox.Show(this, Texts.DeleteConfirm(selection.Length.ToString()),
                Texts.FileTransferTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
            != DialogResult.Yes)
        {
            return;
        }
        foreach (var entry in selection)
        {
            try
            {
                await _client.DeleteRemoteAsync(
                    entry.FullPath, entry.IsDirectory, CancellationToken.None);
                AppendLog(Texts.DeletedItem(entry.Name));
            }
            catch (Exception ex)
            {
                AppendLog(Texts.DeleteFailed(entry.Name, ex.Message));
            }
        }
        await NavigateRemoteAsync(_remotePath.Text);
    }

    /// <summary>
    /// Only the transfer buttons and Stop change here; navigation, new folder and delete stay
    /// enabled while busy.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        _send.Enabled = !busy;
        _sendAndRun.Enabled = !busy;
        _receive.Enabled = !busy;
        _cancel.Enabled = busy;
        UseWaitCursor = busy;
    }

    /// <summary>
    /// Newest entries go to the top, and the list is capped at 300 by dropping the oldest from the
    /// bottom.
    /// </summary>
    private void AppendLog(string message)
    {
        _log.Items.Insert(0, $"{DateTime.Now:HH:mm:ss}  {message}");
        while (_log.Items.Count > 300)
        {
            _log.Items.RemoveAt(_log.Items.Count - 1);
        }
    }

    /// <summary>
    /// Marshals a run result onto the UI thread; failed runs are wrapped with Texts.Error.
    /// </summary>
    private void OnRunResult(bool started, string message)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            // The form can close between the handle check and this call, so the exceptions
            // BeginInvoke throws then are swallowed.
            BeginInvoke(() => AppendLog(started ? message : Texts.Error(message)));
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Runs each time the form's window handle is created, so the DragDropFilter calls are repeated
    /// if the handle is ever recreated.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        DragDropFilter.Allow(this);
        DragDropFilter.Allow(_localList);
        DragDropFilter.Allow(_remoteList);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Unsubscribes before cancelling, so no further run results are marshalled to this form.
        _client.RunResultReceived -= OnRunResult;
        _transferCts?.Cancel();
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _transferCts?.Dispose();
        }
        base.Dispose(disposing);
    }

    // --- Surukle-birak ve kisayollar ---------------------------------

    private const string InternalFormat = "DeskWarp.Items";

    /// <summary>
    /// Holds the dragged entries only for the duration of DoDragDrop, because the drag data itself
    /// carries only a marker string, not the entries.
    /// </summary>
    private FileEntry[]? _dragging;
    /// <summary>
    /// Keeps its last value after a drag ends; drop handlers check the internal format first, so a
    /// stale value does not matter for external drops.
    /// </summary>
    private bool _draggingFromRemote;
    /// <summary>
    /// Remote entries copied with Ctrl+C in the remote list, downloaded by Ctrl+V in the local
    /// list, and cleared by Ctrl+C in the local list.
    /// </summary>
    private FileEntry[] _remoteClipboard = Array.Empty<FileEntry>();

    private void WireGestures()
    {
        _localList.AllowDrop = true;
        _remoteList.AllowDrop = true;
        _localList.ItemDrag += (_, _) => StartDrag(_localList, fromRemote: false);
        _remoteList.ItemDrag += (_, _) => StartDrag(_remoteList, fromRemote: true);
        _remoteList.DragEnter += (_, e) => e.Effect = UploadEffect(e);
        _remoteList.DragOver += (_, e) => e.Effect = UploadEffect(e);
        _remoteList.DragDrop += (_, e) => DropOnRemote(e);
        _localList.DragEnter += (_, e) => e.Effect = DownloadEffect(e);
        _localList.DragOver += (_, e) => e.Effect = DownloadEffect(e);
        _localList.DragDrop += (_, e) => DropOnLocal(e);
        _localList.KeyDown += (_, e) => LocalKey(e);
        _remoteList.KeyDown += (_, e) => RemoteKey(e);
    }

    /// <summary>
    /// DoDragDrop blocks until the drag ends, so the drop handlers run while _dragging is still
    /// set. They capture the array before the finally block clears it.
    /// </summary>
    private void StartDrag(ListView list, bool fromRemote)
    {
        if (_busy) return;
        var items = Selected(list).ToArray();
        if (items.Length == 0) return;
        _dragging = items;
        _draggingFromRemote = fromRemote;
        try
        {
            var data = new DataObject();
            data.SetData(InternalFormat, fromRemote ? "remote" : "local");
            list.DoDragDrop(data, DragDropEffects.Copy);
        }
        finally
        {
            _dragging = null;
        }
    }

    /// <summary>
    /// The remote list accepts file drops from outside the form, or internal drags that started in
    /// the local list.
    /// </summary>
    private DragDropEffects UploadEffect(DragEventArgs e)
    {
        if (_busy || e.Data is null)
        {
            return DragDropEffects.None;
        }
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return DragDropEffects.Copy;
        }
        if (e.Data.GetDataPresent(InternalFormat) && !_draggingFromRemote)
        {
            return DragDropEffects.Copy;
        }
        return DragDropEffects.None;
    }

    /// <summary>
    /// The local list accepts only internal drags that started in the remote list.
    /// </summary>
    private DragDropEffects DownloadEffect(DragEventArgs e)
    {
        if (_busy || e.Data is null)
        {
            return DragDropEffects.None;
        }
        return e.Data.GetDataPresent(InternalFormat) && _draggingFromRemote
            ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void DropOnRemote(DragEventArgs e)
    {
        // Outside file paths take priority; a drag from this form's local list carries no paths
        // and uses _dragging instead.
        var paths = PathsFrom(e);
        if (paths.Length > 0)
        {
            Run(() => UploadPathsAsync(paths));
            return;
        }
        if (e.Data?.GetDataPresent(InternalFormat) != true || _draggingFromRemote)
        {
            return;
        }
        var entries = _dragging ?? Array.Empty<FileEntry>();
        if (entries.Length > 0)
        {
            Run(() => UploadPathsAsync(entries.Select(x => x.FullPath).ToArray()));
        }
    }

    private void DropOnLocal(DragEventArgs e)
    {
        if (e.Data?.GetDataPresent(InternalFormat) != true || !_draggingFromRemote)
        {
            return;
        }
        var entries = _dragging ?? Array.Empty<FileEntry>();
        if (entries.Length > 0)
        {
            Run(() => DownloadEntriesAsync(entries));
        }
    }

    /// <summary>
    /// Returns the dropped file paths, or an empty array when the data has no file list or is not a
    /// string array.
    /// </summary>
    private static string[] PathsFrom(DragEventArgs e)
    {
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) != true)
        {
            return Array.Empty<string>();
        }
        return e.Data.GetData(DataFormats.FileDrop) as string[] ?? Array.Empty<string>();
    }

    /// <summary>
    /// Ctrl+C puts local paths on the system clipboard; Ctrl+V downloads the remote entries copied
    /// earlier; F5 reloads; Backspace goes to the parent folder.
    /// </summary>
    private void LocalKey(KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.C)
        {
            CopyLocalSelection();
            e.Handled = true;
        }
        else if (e.Control && e.KeyCode == Keys.V)
        {
            if (_remoteClipboard.Length > 0)
            {
                Run(() => DownloadEntriesAsync(_remoteClipboard));
            }
            else
            {
                AppendLog(Texts.NoRemoteClipboard);
            }
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.F5)
        {
            NavigateLocal(_localPath.Text);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Back)
        {
            NavigateLocal(FileService.Parent(_localPath.Text));
            e.Handled = true;
        }
    }

    /// <summary>
    /// Ctrl+C keeps remote entries only in this form, not on the system clipboard. Ctrl+V uploads
    /// whatever file list the system clipboard holds, Delete asks for confirmation, F5 reloads and
    /// Backspace goes up.
    /// </summary>
    private void RemoteKey(KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.C)
        {
            _remoteClipboard = Selected(_remoteList).ToArray();
            AppendLog(_remoteClipboard.Length > 0
                ? Texts.CopiedForLocal(_remoteClipboard.Length.ToString())
                : Texts.SelectItemsToCopy);
            e.Handled = true;
        }
        else if (e.Control && e.KeyCode == Keys.V)
        {
            Run(PasteToRemoteAsync);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Delete)
        {
            Run(DeleteRemoteAsync);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.F5)
        {
            Run(() => NavigateRemoteAsync(_remotePath.Text));
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Back)
        {
            Run(() => NavigateRemoteAsync(FileService.Parent(_remotePath.Text)));
            e.Handled = true;
        }
    }

    private void CopyLocalSelection()
    {
        var paths = Selected(_localList).Select(x => x.FullPath).ToArray();
        if (paths.Length == 0)
        {
            AppendLog(Texts.SelectItemsToCopy);
            return;
        }
        // Clearing the remote entries means a later Ctrl+V in the local list reports that nothing
        // remote was copied.
        _remoteClipboard = Array.Empty<FileEntry>();
        try
        {
            var list = new System.Collections.Specialized.StringCollection();
            list.AddRange(paths);
            // Setting the clipboard can throw, for example when another process holds it open; the
            // catch below logs that case.
            Clipboard.SetFileDropList(list);
            AppendLog(Texts.CopiedForRemote(paths.Length.ToString()));
        }
        catch (Exception ex)
        {
            AppendLog(Texts.ClipboardCopyFailed(ex.Message));
        }
    }

    private async Task PasteToRemoteAsync()
    {
        string[] paths;
        try
        {
            // Null entries are dropped from the clipboard's file list before the paths are
            // uploaded.
            paths = Clipboard.ContainsFileDropList()
                ? Clipboard.GetFileDropList().Cast<string>()
                    .Where(x => x is not null).ToArray()
                : Array.Empty<string>();
        }
        catch (Exception ex)
        {
            AppendLog(Texts.ClipboardReadFailed(ex.Message));
            return;
        }
        if (paths.Length == 0)
        {
            AppendLog(Texts.ClipboardEmpty);
            return;
        }
        await UploadPathsAsync(paths);
    }

    /// <summary>Klavye/surukle-birak aksiyonlarini guvenli calistirir.</summary>
    private void Run(Func<Task> work) => _ = RunSafeAsync(work);

    /// <summary>
    /// Run discards the task it gets from here, so every exception from the work is caught and
    /// logged rather than left on a task nobody observes.
    /// </summary>
    private async Task RunSafeAsync(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            AppendLog(Texts.Error(ex.Message));
        }
    }
}

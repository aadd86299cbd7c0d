using RemoteDesktop.App.Update;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Ui;
using RemoteDesktop.Core.Update;

namespace RemoteDesktop.App.Ui;

internal sealed partial class MainForm
{
    private readonly Panel _updateBar = new() { Dock = DockStyle.Bottom, Height = 40, Visible = false, BackColor = UiTheme.Surface, Padding = new Padding(12, 6, 12, 6) };
    private readonly Label _updateText = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private readonly ProgressBar _updateProgress = new() { Dock = DockStyle.Right, Width = 180, Visible = false };
    private readonly Button _updateInstall = UiTheme.PrimaryButton(Texts.UpdateInstallNow);
    private readonly CancellationTokenSource _updateStop = new();
    private SelfUpdate.Available _updateOffer;
    private bool _updating;

    /// <summary>Service states written before this desktop asked are not its business.</summary>
    private DateTime _updateAsked = DateTime.MaxValue;

    /// <summary>Checks for an update once shown and every DesktopCheckInterval; an installed service updates itself when asked.</summary>
    private void StartUpdateChecks()
    {
        _updateInstall.Dock = DockStyle.Right;
        _updateInstall.Width = 150;
        _updateInstall.Click += async (_, _) => await InstallUpdateAsync(_updateOffer);
        _updateBar.Controls.AddRange([_updateText, _updateProgress, _updateInstall]);
        Controls.Add(_updateBar);
        var check = new System.Windows.Forms.Timer { Interval = (int)SelfUpdate.DesktopCheckInterval.TotalMilliseconds };
        var poll = new System.Windows.Forms.Timer { Interval = 1000 };
        check.Tick += (_, _) => CheckForUpdate();
        poll.Tick += (_, _) => ShowServiceUpdate();
        Shown += (_, _) => CheckForUpdate();
        FormClosed += (_, _) =>
        {
            check.Dispose();
            poll.Dispose();
            _updateStop.Cancel();
        };
        check.Start();
        poll.Start();
    }

    private async void CheckForUpdate()
    {
        if (_updating)
            return;
        if (ServiceState.Detect().Mode != ServiceMode.None)
        {
            _updateAsked = DateTime.UtcNow;
            UpdateRelay.Request();
            return;
        }
        string? note = null;
        var available = await SelfUpdate.CheckAsync(_config, text => note = text, _updateStop.Token);
        ShowUpdate(note);
        if (available is not { } found)
            return;
        if (found.Forced)
        {
            await InstallUpdateAsync(found);
            return;
        }
        _updateOffer = found;
        ShowUpdate(Texts.UpdateOffer(found.Info.Version.ToString()));
        _updateInstall.Visible = true;
    }

    /// <summary>Downloads and puts the new version in place, then starts it and closes this copy.</summary>
    private async Task InstallUpdateAsync(SelfUpdate.Available available)
    {
        _updating = true;
        ShowUpdate(Texts.UpdateAvailable(available.Info.Version.ToString()), 0);
        string? note = null;
        var result = await SelfUpdate.ApplyAsync(available, text => note = text,
            new Progress<int>(percent => _updateProgress.Value = percent), _updateStop.Token);
        ShowUpdate(note);
        _updating = result.Outcome == UpdateOutcome.Applied;
        if (_updating && SelfUpdate.StartNewVersion())
            Close();
    }

    /// <summary>Shows the stages the service reports after this desktop asked it to update.</summary>
    private void ShowServiceUpdate()
    {
        if (UpdateRelay.Read() is not { } state || state.WrittenUtc < _updateAsked)
            return;
        var downloading = state.Stage == UpdateRelay.Stage.Downloading;
        ShowUpdate(state.Stage switch
        {
            UpdateRelay.Stage.Downloading => Texts.UpdateAvailable(state.Version),
            UpdateRelay.Stage.Installed => Texts.UpdateRestarting,
            UpdateRelay.Stage.Failed => state.Detail,
            _ => null
        }, downloading ? state.Percent : null);
    }

    /// <summary>The bar at the bottom of the window: a text, with a progress bar when percent is given; no text hides it.</summary>
    private void ShowUpdate(string? text, int? percent = null)
    {
        _updateBar.Visible = text is { Length: > 0 };
        _updateText.Text = text;
        _updateProgress.Visible = percent is not null;
        _updateProgress.Value = percent ?? 0;
        _updateInstall.Visible = false;
    }
}

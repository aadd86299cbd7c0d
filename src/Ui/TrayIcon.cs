/*
 * Shows a notification-area icon whose context menu opens the interface, copies the session
 * number, opens the transfer log, controls the installed service, switches language, and exits or
 * hides the icon. Open and exit clicks only raise OpenRequested and ExitRequested for the owner to
 * handle. The other items act here: service commands relaunch the current executable with an
 * argument, and a language pick is saved to the user config before the labels change. Each time
 * the menu opens, service visibility and the configured language are read again. The owner pushes
 * state through SetStatus and SetSessionId, and Dispose makes later status and balloon calls do
 * nothing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;
using RemoteDesktop.App.Service;
using RemoteDesktop.Core;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Files;

namespace RemoteDesktop.App.Ui;

internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _open;
    private readonly ToolStripMenuItem _copyId;
    private readonly ToolStripMenuItem _startService;
    private readonly ToolStripMenuItem _stopService;
    private readonly ToolStripMenuItem _restartService;
    private readonly ToolStripSeparator _serviceSeparator;
    private readonly ToolStripMenuItem _log;
    private readonly ToolStripMenuItem _language;
    private readonly ToolStripMenuItem _exit;
    /// <summary>
    /// Kept so Relabel can choose the same exit caption and tooltip that the constructor chose.
    /// </summary>
    private readonly TrayMode _mode;
    /// <summary>
    /// Set once by Dispose and checked by SetStatus, Notify and Dispose itself so they do nothing
    /// after teardown.
    /// </summary>
    private bool _disposed;

    public event Action? OpenRequested;
    public event Action? ExitRequested;

    /// <summary>
    /// Starts empty, so copying stays a no-op until SetSessionId supplies a value that passes
    /// Credentials.IsValidSessionId.
    /// </summary>
    private string _sessionId = string.Empty;

    public TrayIcon(TrayMode mode = TrayMode.Window)
    {
        _open = new ToolStripMenuItem(Texts.OpenInterface) { Font = new Font(SystemFonts.MenuFont, FontStyle.Bold) };
        _open.Click += (_, _) => OpenRequested?.Invoke();
        _copyId = new ToolStripMenuItem(Texts.CopyNumber);
        _copyId.Click += (_, _) => CopySessionId();
        _log = new ToolStripMenuItem(Texts.OpenTransferLog);
        _log.Click += (_, _) => OpenTransferLog();
        _language = new ToolStripMenuItem(Texts.LanguageMenu);
        BuildLanguageItems();

        _startService = new ToolStripMenuItem(Texts.StartService);
        _startService.Click += (_, _) => RunServiceCommand("/servis-baslat");
        _stopService = new ToolStripMenuItem(Texts.StopService);
        _stopService.Click += (_, _) => RunServiceCommand("/servis-durdur");
        _restartService = new ToolStripMenuItem(Texts.RestartService);
        _restartService.Click += (_, _) => RunServiceCommand("/servis-yeniden");
        _serviceSeparator = new ToolStripSeparator();

        _mode = mode;
        // In Helper mode the last item hides the icon instead of exiting, but both captions raise
        // the same ExitRequested event.
        _exit = new ToolStripMenuItem(mode == TrayMode.Helper ? Texts.HideIcon : Texts.Exit);
        if (mode == TrayMode.Helper)
        {
            _exit.ToolTipText = Texts.HideIconHint;
        }
        _exit.Click += (_, _) => ExitRequested?.Invoke();

        _menu = new ContextMenuStrip();
        _menu.Items.AddRange(new ToolStripItem[]
        {
            _open,
            new ToolStripSeparator(),
            _copyId,
            _log,
            _serviceSeparator,
            _startService,
            _stopService,
            _restartService,
            new ToolStripSeparator(),
            _language,
            _exit
        });
        // Refreshing on every opening lets the menu show service state and language changes made
        // outside this class since it was last shown.
        _menu.Opening += (_, _) => { RefreshServiceItems(); SyncLanguage(); };

        _icon = new NotifyIcon
        {
            Icon = AppIcon.Value ?? SystemIcons.Application,
            Text = "DeskWarp",
            ContextMenuStrip = _menu,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke();
    }

    public void SetStatus(string status)
    {
        if (_disposed) return;
        var text = "DeskWarp — " + status;
        // Text longer than 63 characters is cut to its first 60 plus an ellipsis, so a
        // 70-character string becomes 61.
        _icon.Text = text.Length <= 63 ? text : text[..60] + "…";
    }

    public void SetSessionId(string? sessionId)
    {
        _sessionId = sessionId ?? string.Empty;
        // Disabling the item keeps users from copying an invalid number, and CopySessionId checks
        // the same rule again.
        _copyId.Enabled = Credentials.IsValidSessionId(_sessionId);
    }

    public void Notify(string title, string message)
    {
        if (_disposed) return;
        try
        {
            _icon.BalloonTipTitle = title;
            _icon.BalloonTipText = message;
            // A balloon failure is swallowed so a notification can never break the caller.
            _icon.ShowBalloonTip(4000);
        }
        catch
        {
        }
    }

    private void OpenTransferLog()
    {
        try
        {
            var path = TransferLog.Path;
            // A missing log means nothing has been transferred yet, so the user gets a balloon
            // instead of a shell error.
            if (!File.Exists(path))
            {
                Notify("DeskWarp", Texts.NoTransfersYet);
                return;
            }
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Notify("DeskWarp", Texts.LogOpenFailed(ex.Message));
        }
    }

    private void CopySessionId()
    {
        if (!Credentials.IsValidSessionId(_sessionId)) return;
        // Clipboard errors are ignored, so the copy may silently do nothing.
        try { Clipboard.SetText(_sessionId); } catch { }
    }

    private void RefreshServiceItems()
    {
        var installed = ServiceIdentity.IsInstalled();
        _serviceSeparator.Visible = installed;
        _startService.Visible = installed;
        _stopService.Visible = installed;
        _restartService.Visible = installed;
        // Without an installed service the items stay hidden and their enabled state is left as it
        // was.
        if (!installed) return;

        var running = ServiceControl.GetStatus() == ServiceControllerStatus.Running;
        _startService.Enabled = !running;
        _stopService.Enabled = running;
        // Restart stays enabled whether the service is running or not.
        _restartService.Enabled = true;
    }

    private void RunServiceCommand(string argument)
    {
        try
        {
            // Falls back to the executable next to the app's base directory when the process path
            // is unavailable.
            var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "DeskWarp.exe");
            // The service work runs in a separate process, so only a failure to launch it is
            // reported here.
            Process.Start(new ProcessStartInfo { FileName = exe, Arguments = argument, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Notify("DeskWarp", Texts.ServiceCommandFailed(ex.Message));
        }
    }

    private void BuildLanguageItems()
    {
        _language.DropDownItems.Clear();
        // The current language is read only to place the check mark on the matching entry.
        var current = AppConfig.LoadForUi().Language;
        foreach (var code in Texts.AvailableCodes())
        {
            var chosen = code;
            var item = new ToolStripMenuItem(Texts.DisplayName(chosen))
            {
                Checked = string.Equals(current, chosen, StringComparison.OrdinalIgnoreCase)
            };
            item.Click += (_, _) => ApplyLanguage(chosen);
            _language.DropDownItems.Add(item);
        }
    }

    private void ApplyLanguage(string code)
    {
        try
        {
            var config = AppConfig.Load(AppConfig.UserPath);
            // Picking the language that is already saved returns early, so the texts are not
            // switched and the menu is not rebuilt.
            if (string.Equals(config.Language, code, StringComparison.OrdinalIgnoreCase)) return;

            config.Language = code;
            config.Save(AppConfig.UserPath);
        }
        catch (Exception ex)
        {
            Notify("DeskWarp", Texts.SettingNotSaved(Texts.LanguageMenu, ex.Message));
            // Returning here keeps the displayed language in step with what was actually saved.
            return;
        }

        Texts.Use(code);
        Relabel();
    }

    /// <summary>Ayar penceresinden değişen dili tepsi menüsüne yansıtır; aksi hâlde tepsi
    /// açıldığı anki dilde kalırdı.</summary>
    private void SyncLanguage()
    {
        string? desired;
        try { desired = AppConfig.LoadForUi().Language; }
        catch { return; }

        // A blank or already active language leaves the labels untouched, which avoids rebuilding
        // the menu on every opening.
        if (string.IsNullOrWhiteSpace(desired)) return;
        if (string.Equals(desired, Texts.Code, StringComparison.OrdinalIgnoreCase)) return;

        Texts.Use(desired);
        Relabel();
    }

    private void Relabel()
    {
        _open.Text = Texts.OpenInterface;
        _copyId.Text = Texts.CopyNumber;
        _log.Text = Texts.OpenTransferLog;
        _startService.Text = Texts.StartService;
        _stopService.Text = Texts.StopService;
        _restartService.Text = Texts.RestartService;
        _language.Text = Texts.LanguageMenu;
        _exit.Text = _mode == TrayMode.Helper ? Texts.HideIcon : Texts.Exit;
        if (_mode == TrayMode.Helper) _exit.ToolTipText = Texts.HideIconHint;
        // Rebuilding the submenu moves the check mark and refreshes each entry's display name.
        BuildLanguageItems();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Hiding the icon before disposing it removes it from the notification area right away.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }
}

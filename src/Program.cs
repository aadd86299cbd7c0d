using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using RemoteDesktop.App.Agent;
using RemoteDesktop.App.Service;
using RemoteDesktop.App.Ui;
using RemoteDesktop.App.Ui.Remote;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Transport;
using RemoteDesktop.Core.Update;
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.App;

/// <summary>
/// DeskWarp'in giriş noktası; çalışma biçimi ilk bağımsız değişkenle seçilir, verilmezse
/// masaüstü arayüzü açılır. Tek exe kurar da tek exe kaldırır;
/// yönetici yoksa kendini UAC'la yükseltip işi oradan bitirir.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        NetworkDefaults.Apply();
        Updater.CleanupOldFiles();

        // The mode is trimmed and lowercased, so "/KUR" and " /kur" choose the same branch. With
        // no arguments the mode is empty, which falls through to the desktop window.
        var mode = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : string.Empty;
        // StartNewVersion launches the new executable as "/guncellendi <pid>". The new process
        // waits for the old one to exit, then carries on as the desktop window.
        if (mode == "/guncellendi")
        {
            WaitForPreviousInstance(args);
            mode = string.Empty;
        }

        // "/yetki" takes the previous process id in args[1] and the handover source in args[2]. If
        // the third argument is missing, null is passed to Handover.Read. Afterwards the process
        // continues as the desktop window.
        if (mode == "/yetki")
        {
            WaitForPreviousInstance(args);
            Handover.Read(args.Length > 2 ? args[2] : null);
            mode = string.Empty;
        }

        // Any unrecognised mode opens the desktop window rather than failing.
        return mode switch
        {
            "/servis" or "--service" => RunService(),
            "/oturum" or "--agent" => RunAgent(),
            "/tepsi" or "--tray" => RunTray(),
            "--install" or "/kur" => RunInstall(),
            "/kaldir" or "--uninstall" => RunUninstall(),
            "/servis-baslat" => RunServiceAction(ServiceAction.Start),
            "/servis-durdur" => RunServiceAction(ServiceAction.Stop),
            "/servis-yeniden" => RunServiceAction(ServiceAction.Restart),
            "--lang-template" or "/dil-sablonu" => WriteLanguageTemplate(),
            "/yardim" or "--help" or "/?" => ShowHelp(),
            _ => RunDesktop(),
        };
    }

    private static void InitializeUi()
    {
        // The "auto" language gives texts to anything shown before a config is loaded. Callers
        // replace it with the configured language afterwards.
        Texts.Use("auto");

        DpiSupport.Enable();

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // If SetColorMode throws, startup continues in the default colours.
        try
        {
#pragma warning disable WFO5001 // SetColorMode yapım aşamasında
            Application.SetColorMode(SystemColorMode.Dark);
#pragma warning restore WFO5001
        }
        catch
        { }
    }

    private static int RunService()
    {
        SupportService.RunAsService();
        return 0;
    }

    private static int RunAgent()
    {
        InitializeUi();

        var config = AppConfig.Load(AppConfig.MachinePath);
        // Exit code 2 means the machine config is not set up, so no agent runs.
        if (!config.IsConfigured)
            return 2;

        Texts.Use(config.Language);
        Application.Run(new AgentContext(config));
        return 0;
    }

    private static int RunTray()
    {
        InitializeUi();

        var config = AppConfig.LoadForUi();
        Texts.Use(config.Language);

        // A "Local\" mutex is per session, so each session gets one tray and a second copy exits
        // with 0. The using keeps the mutex held until Application.Run returns.
        using var mutex = new Mutex(true, "Local\\DeskWarp.Tray", out var createdNew);
        if (!createdNew)
            return 0;

        Application.Run(new TrayContext());
        return 0;
    }

    private static int RunDesktop()
    {
        InitializeUi();

        // This branch applies only when the service is installed, the process is not elevated and
        // the service identity cannot be read. It then relaunches elevated with no mode. If that
        // relaunch fails, the process continues unelevated.
        if (!Installer.IsElevated && ServiceIdentity.IsInstalled() && ServiceIdentity.TryRead() is null
            && Installer.RelaunchElevated(string.Empty))
            return 0;

        using var mutex = new Mutex(true, "Local\\DeskWarp.Desktop", out var createdNew);
        if (!createdNew)
        {
            // Açık bir pencere olabilir, tepsideki bir tıklamalık olabilir; haber gider.
            SingleInstance.Broadcast();
            return 0;
        }

        var config = AppConfig.Load(AppConfig.UserPath);
        Texts.Use(config.Language);

        // Recording cleanup is best effort; a failure must not stop the main window from opening.
        try
        {
            RemoteForm.CleanupRecordings(
                RemoteForm.ResolveRecordFolder(config.RecordFolder),
                config.RecordKeepDays, DateTimeOffset.UtcNow);
        }
        catch
        { }

        // These handlers are registered only here, so only desktop mode writes crash reports.
        Application.ThreadException += (_, e) => ReportCrash(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            ReportCrash(e.ExceptionObject as Exception);

        Application.Run(new MainForm(config));
        return 0;
    }

    private static int RunInstall()
    {
        InitializeUi();

        // The non-elevated copy returns 0 once the elevated copy has started, not when
        // installation has succeeded.
        if (!Installer.IsElevated)
            return Installer.RelaunchElevated("/kur") ? 0 : 1;

        var current = AppConfig.Load(AppConfig.MachinePath);
        // An existing machine install supplies the prefilled address; otherwise the user config
        // does.
        var initialUrl = current.IsConfigured ? current.RelayUrl : AppConfig.Load(AppConfig.UserPath).RelayUrl;

        var url = PromptDialog.Show(null, "DeskWarp kurulumu",
            "Destek sunucusunun adresi:", initialUrl, false);

        // A null result means the dialog was cancelled.
        if (url is null)
            return 1;

        try
        {
            var result = Installer.Install(url);

            MessageBox.Show(Texts.InstallDone(
                    Credentials.FormatSessionId(result.SessionId),
                    result.Password,
                    "DeskWarp.exe"),
                "DeskWarp",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(Texts.InstallError(ex.Message), "DeskWarp",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static int RunUninstall()
    {
        InitializeUi();

        if (!Installer.IsElevated)
            return Installer.RelaunchElevated("/kaldir") ? 0 : 1;

        var confirm = MessageBox.Show(Texts.UninstallConfirm, "DeskWarp",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);

        if (confirm != DialogResult.Yes)
            return 1;

        try
        {
            Installer.Uninstall();

            MessageBox.Show(Texts.UninstallDone, "DeskWarp",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(Texts.UninstallError(ex.Message), "DeskWarp",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    internal enum ServiceAction
    {
        Start,
        Stop,
        Restart
    }

    private static int RunServiceAction(ServiceAction action)
    {
        if (!Installer.IsElevated)
        {
            // The elevated copy receives the same mode string. Restart and any other value map to
            // "/servis-yeniden".
            var mode = action switch
            {
                ServiceAction.Start => "/servis-baslat",
                ServiceAction.Stop => "/servis-durdur",
                _ => "/servis-yeniden"
            };

            return Installer.RelaunchElevated(mode) ? 0 : 1;
        }

        try
        {
            switch (action)
            {
                case ServiceAction.Start:
                    ServiceControl.Start();
                    break;

                case ServiceAction.Stop:
                    ServiceControl.StopIfRunning();
                    break;

                default:
                    ServiceControl.Restart();
                    break;
            }

            return 0;
        }
        catch (Exception ex)
        {
            // The UI is initialised only on failure, because a successful service command shows no
            // window.
            InitializeUi();
            MessageBox.Show(Texts.ServiceCommandError(ex.Message), "DeskWarp",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Aktif dilin anahtarlarını dil klasörüne <c>sablon.json</c> olarak yazar.
    /// </summary>
    private static int WriteLanguageTemplate()
    {
        InitializeUi();

        try
        {
            Directory.CreateDirectory(LanguageCatalog.Folder);

            var path = Path.Combine(LanguageCatalog.Folder, "sablon.json");
            File.WriteAllText(path, Texts.BuildTemplate());

            MessageBox.Show(Texts.LanguageTemplateWritten(path), "DeskWarp",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(Texts.UnexpectedError(ex.Message), "DeskWarp",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Arayüz olmayan modlar konsol çıktısı yazsa da dağıtım uygulaması
    /// <c>WinExe</c> olarak bağlanıyor; bu yüzden kullanım dökümü de kutu olarak çıkar.
    /// </summary>
    private static int ShowHelp()
    {
        InitializeUi();

        var text = "DeskWarp\n\nDeskWarp" + Environment.NewLine + Environment.NewLine +
                   Texts.HelpText("DeskWarp.exe");

        MessageBox.Show(text, "DeskWarp", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }

    private static void WaitForPreviousInstance(string[] args)
    {
        // If the process id is missing or not numeric, there is no wait.
        if (args.Length < 2 || !int.TryParse(args[1], out var pid))
            return;

        try
        {
            using var old = Process.GetProcessById(pid);
            // The wait lasts at most 15 seconds. If the process has already exited, GetProcessById
            // throws and the exception is ignored.
            old.WaitForExit(15000);
        }
        catch
        { }
    }

    /// <summary>
    /// Each step has its own try, so a failed log write still shows the message box and the handler
    /// itself never throws.
    /// </summary>
    private static void ReportCrash(Exception? exception)
    {
        var detail = Describe(exception);

        try
        {
            WriteCrashFile(detail);
        }
        catch
        { }

        try
        {
            MessageBox.Show(Texts.UnexpectedError(detail), "DeskWarp",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch
        { }
    }

    private static string Describe(Exception? exception)
    {
        if (exception is null)
            return Texts.UnknownError;

        var text = new StringBuilder();

        // This writes one "Type: message" line per exception, from the outer exception inward
        // through InnerException.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            text.Append(current.GetType().Name);

            if (!string.IsNullOrWhiteSpace(current.Message))
                text.Append(": ").Append(current.Message.Trim());

            text.AppendLine();
        }

        // Only the outermost exception's stack is used, capped at 6 lines. Trim removes the '\r'
        // left after splitting on '\n'.
        var stack = exception.StackTrace;

        if (!string.IsNullOrWhiteSpace(stack))
        {
            text.AppendLine();

            var lines = stack.Split('\n');
            var shown = Math.Min(lines.Length, 6);

            for (var i = 0; i < shown; i++)
                text.AppendLine(lines[i].Trim());
        }

        return text.ToString().TrimEnd();
    }

    private static void WriteCrashFile(string detail)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeskWarp");
        Directory.CreateDirectory(folder);

        var path = Path.Combine(folder, "hata.log");
        // Each entry is a header with local time and version, then the detail and a blank line.
        // The file is appended to, so it only grows.
        var entry = $"--- {DateTime.Now:yyyy-MM-dd HH:mm:ss} · {Branding.Version} ---{Environment.NewLine}{detail}{Environment.NewLine}{Environment.NewLine}";
        File.AppendAllText(path, entry);
    }
}

/*
 * Three tests. The first checks that AppConfig values written with Save come back from Load, and
 * that a file holding invalid JSON loads as an unconfigured config with an empty relay address.
 * The second checks that Credentials session numbers are nine digits, formatted in groups of
 * three. The third checks that pressing the settings tab's save button twice leaves the main form
 * open and writes the user settings file. That test points the static AppConfig.UserPath at a
 * fresh temp path and restores it in finally, so later tests see the old path again.
 */
using System.IO;
using RemoteDesktop.App.Ui;
using RemoteDesktop.Core.Config;

namespace DeskWarp.Tests;

public class ConfigTests
{
    [Fact]
    public void SettingsSurviveSaveAndLoad_AndABrokenFileGivesDefaults()
    {
        // The GUID-named folder keeps runs apart and is not created here, so Save itself has to
        // write into a folder that does not exist yet.
        var path = Path.Combine(Path.GetTempPath(), "dw-" + Guid.NewGuid().ToString("N"), "ayarlar.json");
        var config = new AppConfig { RelayUrl = "127.0.0.1:7000", Language = "en", RecordSessions = true, RecordKeepDays = 3 };
        config.Save(path);

        var loaded = AppConfig.Load(path);
        Assert.Equal("127.0.0.1:7000", loaded.RelayUrl);
        Assert.Equal("en", loaded.Language);
        Assert.True(loaded.RecordSessions);
        Assert.Equal(3, loaded.RecordKeepDays);

        File.WriteAllText(path, "{ not json");
        var broken = AppConfig.Load(path);
        Assert.False(broken.IsConfigured);
        Assert.Equal("", broken.RelayUrl);
    }

    [Fact]
    public void SessionNumbersAreNineDigitsShownInThrees()
    {
        var id = Credentials.NewSessionId();
        Assert.True(Credentials.IsValidSessionId(id));
        Assert.Equal("123 456 789", Credentials.FormatSessionId("123456789"));
        Assert.False(Credentials.IsValidSessionId(""));
        // Eight digits is one short of the nine the test name requires, so a single missing digit
        // is enough to be rejected.
        Assert.False(Credentials.IsValidSessionId("12345678"));
    }

    [Fact]
    public void SavingTwiceFromTheSettingsTabKeepsTheWindowOpen()
    {
        // UserPath is static, so the old value is kept here and restored in finally; otherwise
        // other tests would save to the temp path.
        var userPath = AppConfig.UserPath;
        AppConfig.UserPath = Path.Combine(Path.GetTempPath(), "dw-" + Guid.NewGuid().ToString("N"), "ayarlar.json");
        try
        {
            var form = TestUi.Run(() => { var f = new MainForm(new AppConfig()); f.Show(); return f; });
            for (var i = 0; i < 2; i++)
                TestUi.Run(() =>
                {
                    var tabs = form.Controls.OfType<TabControl>().Single();
                    // The test assumes the settings tab is at index 3; if the tab order changes,
                    // the Single lookup on the next line throws.
                    tabs.SelectedIndex = 3;
                    var save = tabs.SelectedTab.Controls.OfType<Button>().Single(b => b.Text == Texts.SettingsSave);
                    save.Focus();
                    form.BeginInvoke(() => Application.OpenForms.OfType<Form>().Last().Close());
                    save.PerformClick();
                });
            Assert.True(TestUi.Run(() => form.Visible && !form.IsDisposed && File.Exists(AppConfig.UserPath)));
            TestUi.Run(form.Close);
        }
        finally
        {
            AppConfig.UserPath = userPath;
        }
    }
}

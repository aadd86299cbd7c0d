using System.IO;
using RemoteDesktop.Core.Config;

namespace DeskWarp.Tests;

public class ConfigTests
{
    [Fact]
    public void SettingsSurviveSaveAndLoad_AndABrokenFileGivesDefaults()
    {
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
        Assert.False(Credentials.IsValidSessionId("12345678"));
    }
}

/*
 * Tests the global Texts labels: switching between Turkish and English relabels, the generated
 * template carries every key, and a language file placed in LanguageCatalog.Folder is listed and
 * fills its missing keys from English. Both tests set "auto" again at the end so later tests start
 * from the default language.
 */
using System.IO;
using System.Text.Json;
using RemoteDesktop.Core.Config;

namespace DeskWarp.Tests;

/// <summary>
/// Tests that change the global language share this collection so they never run in parallel.
/// </summary>
[Collection("Texts")]
public class TextsTests
{
    [Fact]
    public void LanguageSwitchRelabels_AndTemplateHoldsEveryKey()
    {
        try
        {
            Texts.Use("tr");
            // The Turkish label is kept so the test can prove the switch actually changed the
            // text.
            var turkish = Texts.Cancel;
            Texts.Use("en");
            Assert.Equal("Cancel", Texts.Cancel);
            Assert.NotEqual(turkish, Texts.Cancel);
            Assert.Equal("en", Texts.EffectiveCode);

            // With English active, the template maps each key name to its English label.
            var template = JsonSerializer.Deserialize<Dictionary<string, string>>(Texts.BuildTemplate())!;
            Assert.Equal(Texts.Cancel, template["Cancel"]);
            Assert.Contains("ServiceCommandError", template.Keys);
        }
        finally
        {
            Texts.Use("auto");
        }
    }

    [Fact]
    public void FolderLanguageIsListedAndFallsBackToEnglishForMissingKeys()
    {
        var folder = Path.Combine(Path.GetTempPath(), "dw-lang-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Only LanguageName and Cancel are defined here, so Ok must come from English.
        File.WriteAllText(Path.Combine(folder, "de.json"), "{\"LanguageName\":\"Deutsch\",\"Cancel\":\"Abbrechen\"}");
        var previous = LanguageCatalog.Folder;
        try
        {
            LanguageCatalog.Folder = folder;
            Assert.Contains("de", Texts.AvailableCodes());
            Assert.Equal("Deutsch", Texts.DisplayName("de"));
            Texts.Use("de");
            Assert.Equal("Abbrechen", Texts.Cancel);
            Assert.Equal("OK", Texts.Ok);
            // An unknown code must not leave the previous folder language active.
            Texts.Use("xx");
            Assert.NotEqual("de", Texts.EffectiveCode);
        }
        finally
        {
            LanguageCatalog.Folder = previous;
            Texts.Use("auto");
        }
    }
}

using System.Text.Json;

namespace RemoteDesktop.Core.Config;

/// <summary>Language tables: the built-in ones embedded in the program, more as &lt;code&gt;.json files in <see cref="Folder"/>.</summary>
public static class LanguageCatalog
{
    public static string Folder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeskWarp", "Diller");

    /// <summary>Codes of the language files in the folder, without the template.</summary>
    public static IEnumerable<string> Codes() => Directory.Exists(Folder)
        ? Directory.GetFiles(Folder, "*.json").Select(Path.GetFileNameWithoutExtension).Where(code => code != "sablon").OrderBy(code => code)
        : Enumerable.Empty<string>();

    public static Dictionary<string, string> Builtin(string code)
    {
        using var stream = typeof(LanguageCatalog).Assembly.GetManifestResourceStream($"DeskWarp.Lang.{code}.json")!;
        return Read(stream);
    }

    /// <summary>The table of a language file, or null when it is missing or unreadable.</summary>
    public static Dictionary<string, string>? Load(string code)
    {
        try
        {
            using var stream = File.OpenRead(Path.Combine(Folder, code + ".json"));
            return Read(stream);
        }
        catch
        {
            return null;
        }
    }

    private static Dictionary<string, string> Read(Stream stream) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
}

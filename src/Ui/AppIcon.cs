using System.Drawing;
using System.Reflection;

namespace RemoteDesktop.App.Ui;

/// <summary>
/// <c>DeskWarp.ico</c> gömülü kaynağı; pencere simgesi olarak kullanılır.
/// Yüklenemezse null döner ve çağıran kendi öntanımlı simgesini kullanmaya devam eder.
/// </summary>
internal static class AppIcon
{
    private const string ResourceName = "DeskWarp.ico";

    /// <summary>
    /// Lazy loads the icon once per process. A null result is cached too, so a failed load is not
    /// retried.
    /// </summary>
    private static readonly Lazy<Icon?> Cached = new(Load);

    public static Icon? Value => Cached.Value;

    private static Icon? Load()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            // The name must match the manifest resource name exactly. A missing resource gives
            // null.
            return stream is null ? null : new Icon(stream);
        }
        catch
        {
            // Yüklenemeyen bir simge açılışı düşürmesin; Windows'un öntanımlısı kalır.
            return null;
        }
    }

    public static void Apply(Form form)
    {
        var icon = Value;

        // A null icon leaves the form's current icon in place.
        if (icon is not null)
            form.Icon = icon;
    }
}

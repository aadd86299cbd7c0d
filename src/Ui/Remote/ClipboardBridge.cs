using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography;

namespace RemoteDesktop.App.Ui.Remote;

/// <summary>
/// Watches this machine's clipboard and reports what the user copies: files, text or an image (as
/// PNG). What it writes itself is not reported back.
/// </summary>
internal sealed class ClipboardBridge : IDisposable
{
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 500 };
    // What the clipboard held at the last look; null until the first look, which reports nothing.
    private string? _last;

    public event Action<string>? WriteFailed;
    public event Action<string>? TextCopied;
    public event Action<byte[]>? ImageCopied;
    public event Action<string[]>? FilesCopied;

    public ClipboardBridge()
    {
        _poll.Tick += (_, _) => Poll();
        _poll.Start();
    }

    private void Poll()
    {
        string key;
        Action? report = null;
        try
        {
            var data = Clipboard.GetDataObject();
            // Mono gives the file list as a StringCollection when it was set as one (SetFileDropList).
            var drop = data?.GetData(DataFormats.FileDrop);
            if ((drop as string[] ?? (drop as StringCollection)?.Cast<string>().ToArray()) is { Length: > 0 } files)
                (key, report) = ("F" + string.Join("\n", files), () => FilesCopied?.Invoke(files));
            else if (data?.GetData(DataFormats.UnicodeText) is string { Length: > 0 } text)
                (key, report) = ("T" + text, () => TextCopied?.Invoke(text));
            else if (Png(data) is { } png)
                (key, report) = (Key(png), () => ImageCopied?.Invoke(png));
            else
                key = "";
        }
        catch
        {
            return;
        }
        if (key == _last)
            return;
        var first = _last is null;
        _last = key;
        if (!first)
            report?.Invoke();
    }

    /// <summary>The clipboard image as PNG: the "PNG" format if there is one, else the bitmap encoded.</summary>
    private static byte[]? Png(IDataObject? data)
    {
        if (data?.GetData("PNG") is MemoryStream stream)
            return stream.ToArray();
        if (data?.GetData(DataFormats.Bitmap) is not Image image)
            return null;
        using var encoded = new MemoryStream();
        image.Save(encoded, System.Drawing.Imaging.ImageFormat.Png);
        return encoded.ToArray();
    }

    private static string Key(byte[] png)
    {
        using var md5 = MD5.Create();
        return "I" + Convert.ToBase64String(md5.ComputeHash(png));
    }

    /// <summary>
    /// Writes the text without the "System.String" format that Clipboard.SetText adds: Mono reads that
    /// format as serialized from then on, so text that another program offers under every format (as
    /// xclip does) would make each later read throw.
    /// </summary>
    public void SetText(string text) => Write("T" + text, () =>
    {
        var data = new DataObject();
        data.SetData(DataFormats.UnicodeText, false, text);
        data.SetData(DataFormats.Text, false, text);
        Clipboard.SetDataObject(data, true);
    });

    public void SetImage(byte[] png) => Write(Key(png), () =>
    {
        using var image = Image.FromStream(new MemoryStream(png));
        var data = new DataObject();
        data.SetData(DataFormats.Bitmap, new Bitmap(image));
        data.SetData("PNG", new MemoryStream(png));
        Clipboard.SetDataObject(data, true);
    });

    public void SetFiles(string[] paths) => Write("F" + string.Join("\n", paths),
        () => Clipboard.SetDataObject(new DataObject(DataFormats.FileDrop, paths), true));

    /// <summary>Writes to the clipboard and remembers the content, so the next look does not report it.</summary>
    private void Write(string key, Action write)
    {
        try
        {
            write();
            _last = key;
        }
        catch (Exception ex)
        {
            WriteFailed?.Invoke(ex.Message);
        }
    }

    public void Dispose() => _poll.Dispose();
}

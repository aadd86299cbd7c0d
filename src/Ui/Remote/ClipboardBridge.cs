namespace RemoteDesktop.App.Ui.Remote;

internal sealed class ClipboardBridge : IDisposable
{
    public event Action<string>? WriteFailed;
    public event Action<string>? TextCopied;
    public event Action<byte[]>? ImageCopied;
    public event Action<string[]>? FilesCopied;
    public void SetText(string text) => throw new NotImplementedException("#5");
    public void SetImage(byte[] png) => throw new NotImplementedException("#5");
    public void SetFiles(string[] paths) => throw new NotImplementedException("#5");
    public void Dispose() { }
}

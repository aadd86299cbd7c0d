/*
 * Connects a Camera to three callbacks. Each captured frame is JPEG-encoded at quality 60, passed
 * to sendFrame and disposed. Enable starts or stops capture; it reports the new state only on
 * success and reports the error message otherwise.
 */
using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.App.Ui.Chat;

/// <summary>The camera of a support session: while on, its frames go to the other side as JPEG.</summary>
internal sealed class VideoController : IDisposable
{
    private readonly Camera _camera = new();
    private readonly Action<bool> _sendState;
    private readonly Action<string> _failed;

    public VideoController(Action<byte[]> sendFrame, Action<bool> sendState, Action<string> failed)
    {
        _sendState = sendState;
        _failed = failed;
        _camera.Frame += bitmap =>
        {
            using (bitmap)
                sendFrame(JpegCodec.Encode(bitmap, 60));
        };
    }

    public void Enable(bool on)
    {
        try
        {
            if (on)
                _camera.Start();
            else
                _camera.Stop();
        }
        catch (Exception ex)
        {
            _failed(ex.Message);
            return;
        }
        _sendState(on);
    }

    public void Dispose() => _camera.Dispose();
}

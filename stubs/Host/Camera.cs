// Stand-in for the webcam: a moving 640x360 test pattern at about ten frames a second.
using System.Drawing.Imaging;

namespace RemoteDesktop.Core.Capture;

public sealed class Camera : IDisposable
{
    private static readonly Color[] Bars =
        [Color.White, Color.Yellow, Color.Cyan, Color.Lime, Color.Magenta, Color.Red, Color.Blue, Color.Black];
    private Thread? _thread;
    private volatile bool _running;

    /// <summary>Raised on the camera's thread; the handler owns the bitmap.</summary>
    public event Action<Bitmap>? Frame;

    public void Start()
    {
        if (_running)
            return;
        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "Camera" };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        if (_thread != Thread.CurrentThread)
            _thread?.Join();
    }

    public void Dispose() => Stop();

    private void Run()
    {
        for (var n = 0; _running; n++)
        {
            var bitmap = new Bitmap(640, 360, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bitmap))
            {
                for (var i = 0; i < Bars.Length; i++)
                {
                    using var bar = new SolidBrush(Bars[i]);
                    g.FillRectangle(bar, i * 80, 0, 80, 360);
                }
                for (var x = 0; x < 640; x += 8)
                    g.DrawLine(Pens.Gray, x, 300, x, 360);
                g.FillEllipse(Brushes.Orange, n * 12 % 600, 150, 40, 40);
                g.DrawString(DateTime.Now.ToString("HH:mm:ss.f"), SystemFonts.DefaultFont, Brushes.Black, 280, 20);
            }
            if (Frame is { } frame)
                frame(bitmap);
            else
                bitmap.Dispose();
            Thread.Sleep(100);
        }
    }
}

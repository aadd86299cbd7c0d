/*
 * Tests the session recording file. It checks writing, reading back, playing and refusing damaged
 * or foreign files, and that recording started in the middle of a live session first stores a
 * frame covering the whole screen.
 */
using System.IO;
using RemoteDesktop.App.Ui;
using RemoteDesktop.Core.App;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Protocol;
using RemoteDesktop.Core.Session;

namespace DeskWarp.Tests;

public sealed class RecordingTests : IDisposable
{
    /// <summary>
    /// A unique folder for each test instance, deleted with everything in it by Dispose.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "dwr-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }

    [Fact]
    public void RecordingPlaysBackAndACutOrForeignFileGivesItsMessage()
    {
        // The Kayitlar subfolder does not exist yet, so the recorder has to create it.
        var path = Path.Combine(_folder, "Kayitlar", "a.dwr");
        var header = new RecordingHeader("123456789", "Ayşe", 64, 48, new DateTimeOffset(2026, 3, 1, 9, 30, 0, TimeSpan.Zero));
        using var bitmap = new Bitmap(32, 16);
        // A frame payload holds a patch count and then, for each patch, x, y, width, height and
        // its JPEG bytes; here it is one 32×16 patch at (8, 8).
        var frame = new PayloadWriter().Int(1).Int(8).Int(8).Int(32).Int(16).Bytes(JpegCodec.Encode(bitmap, 65)).ToArray();
        using (var recorder = new SessionRecorder(path, header))
        {
            recorder.Write(MessageType.ScreenInfo, new PayloadWriter().Int(80).Int(60).ToArray());
            recorder.Write(MessageType.Frame, frame);
            recorder.WriteEvent("oturum bitti");
            // Bytes counts everything written, so it must exceed the frame payload alone.
            Assert.True(recorder.Bytes > frame.Length);
        }
        using (var again = new SessionRecorder(path, header))
            Assert.True(again.Failed);

        using (var reader = RecordingReader.Open(path)!)
        {
            Assert.Equal(header, reader.Header);
            // Records come back in the order written, and the event has its own record type.
            Assert.Equal(new[] { MessageType.ScreenInfo, MessageType.Frame, SessionRecorder.EventRecord }, reader.Read().Select(r => r.Type));
        }
        using var player = TestUi.Run(() => new RecordingPlayer());
        // Load returns null on success, and the summary shows the size from the ScreenInfo record
        // (80×60), not the header's.
        Assert.Null(TestUi.Run(() => player.Load(path)));
        Assert.EndsWith("80×60", player.Summary);

        // Header 37 bytes, size record 17, then the frame record cut 3 bytes short.
        File.WriteAllBytes(path, File.ReadAllBytes(path).Take(60 + frame.Length).ToArray());
        // A file that stops inside its only frame record counts as empty.
        Assert.Equal(Texts.RecordingEmpty, TestUi.Run(() => player.Load(path)));
        File.WriteAllText(path, "DWRS değil");
        // A file that does not start with the expected header is reported as unreadable.
        Assert.Equal(Texts.RecordingUnreadable, TestUi.Run(() => player.Load(path)));
    }

    [Fact]
    public async Task RecordingFromTheMiddleOfASessionStartsWithTheWholeScreen()
    {
        var relay = new RelayFixture();
        var config = new AppConfig { RelayUrl = relay.Url, SessionId = Credentials.NewSessionId(), Password = "gizli123" };
        using var host = new SupportHost(config, permanentInstall: false, elevated: false);
        var client = await RelayFixture.ViewerAsync(config);
        var frames = 0;
        client.FrameUpdated += _ => frames++;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        _ = client.RunAsync(cts.Token);
        client.SendIdentity("Operatör");
        while (frames == 0)
            await Task.Delay(100, cts.Token);
        // Waiting past the first frame makes the recording start in the middle of the session.
        await Task.Delay(1000, cts.Token);

        var path = Path.Combine(_folder, "b.dwr");
        var recorder = new SessionRecorder(path, new RecordingHeader(config.SessionId, "Operatör", 0, 0, DateTimeOffset.UtcNow));
        client.Recorder = recorder;
        // The recorder is attached before the host is told recording has started, so the frame the
        // host sends in response is captured.
        client.SendRecordingState(true);
        var seen = frames;
        while (frames == seen)
            await Task.Delay(100, cts.Token);
        client.Recorder = null;
        client.SendRecordingState(false);
        recorder.Dispose();
        await client.DisconnectAsync();

        using var reader = RecordingReader.Open(path)!;
        // Only the first frame record matters: it must cover the screen.
        using var patches = new PayloadReader(reader.Read().First(r => r.Type == MessageType.Frame).Payload);
        var area = 0;
        // Adds up width × height of every patch, skipping the position and the JPEG bytes.
        for (var count = patches.Int(); count > 0; count--, patches.Bytes())
        {
            patches.Int();
            patches.Int();
            area += patches.Int() * patches.Int();
        }
        // The total equals the screen area, so the first frame recorded repaints the whole screen.
        Assert.Equal(client.ScreenSize.Width * client.ScreenSize.Height, area);
    }
}

/*
 * Tests of meeting media parts driven directly, without sessions. Two MeetingAudio objects are
 * joined by handing one's output frames to the other's Receive. MeetingCamera frames are fed into
 * a MeetingVideoReceiver. Background effects run on a synthetic striped frame. A real window is
 * shared and then closed, and CaptionClient is run against a relay fixture. The class joins the
 * "Static" collection because it sets the speaker environment variable and opens desktop windows.
 */
using System.Collections.Concurrent;
using System.IO;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Meeting;
using RemoteDesktop.Core.Video.Segmentation;

namespace DeskWarp.Tests;

[Collection("Static")]
public class MeetingMediaTests
{
    [Fact]
    public void MicrophoneToneLightsBothSidesAndReachesTheOtherSpeaker_OffStopsBoth()
    {
        var wav = Path.Combine(Path.GetTempPath(), "dw-" + Guid.NewGuid().ToString("N") + ".wav");
        Environment.SetEnvironmentVariable("DESKWARP_SPEAKER_WAV", wav);
        try
        {
            var sent = new ConcurrentQueue<(byte Codec, byte[] Data)>();
            using var other = new MeetingAudio((_, _) => { });
            // other discards what it would send, while me queues every codec and data pair so the
            // test can deliver them to other by hand.
            using var me = new MeetingAudio((codec, data) => sent.Enqueue((codec, data)));
            me.MicrophoneOn = true;
            Thread.Sleep(300);
            // After 300 ms with the microphone on, both the local level and the number of frames
            // sent must be non-zero.
            Assert.True(me.MyLevel >= 8);
            var seq = 0;
            while (sent.TryDequeue(out var frame))
                other.Receive(0, frame.Codec, seq++, frame.Data);
            Assert.True(seq >= 5);
            Assert.True(other.Level(0) >= 8);
            Thread.Sleep(400);
            // After 400 ms the speaker file must hold at least the five delivered 640-byte frames
            // behind its 44-byte header, and since nothing more arrived, speaker 0's level must
            // have dropped back to 0.
            Assert.True(new FileInfo(wav).Length >= 44 + 5 * 640);
            Assert.Equal(0, other.Level(0));

            me.MicrophoneOn = false;
            // Turning the microphone off zeroes the level at once; after the queue is drained, 100
            // ms must pass with nothing new sent.
            Assert.Equal(0, me.MyLevel);
            while (sent.TryDequeue(out _)) { }
            Thread.Sleep(100);
            Assert.Empty(sent);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DESKWARP_SPEAKER_WAV", null);
            File.Delete(wav);
        }
    }

    [Fact]
    public void CameraFramesShowOnTheOtherSideFromAKeyFrame_AndClearWhenOff()
    {
        var frames = new BlockingCollection<VideoFrame>();
        // Frames are collected with their key flag and size. Bitmaps passed to the second callback
        // are disposed, and the third callback is ignored.
        using var camera = new MeetingCamera((key, w, h, data) => frames.Add(new VideoFrame(key, w, h, data)), b => b.Dispose(), _ => { });
        camera.Enable(true);
        VideoFrame Next() => frames.TryTake(out var f, 5000) ? f : throw new TimeoutException();
        var first = Next();
        var second = Next();
        camera.RequestKeyFrame();
        // Either of the next two frames may be the requested key frame, since one frame can
        // already be under way when the request is made.
        Assert.Contains(new[] { Next(), Next() }, f => f.Key);
        camera.Enable(false);
        // The stream must open with a key frame followed by a non-key frame.
        Assert.True(first.Key);
        Assert.False(second.Key);

        var asked = new List<int>();
        var shown = new List<Bitmap?>();
        using var receiver = new MeetingVideoReceiver(asked.Add, (_, b) => shown.Add(b));
        // A non-key frame from participant 3 before any key frame shows nothing and asks for a key
        // frame for 3.
        receiver.Receive(3, second);
        Assert.Equal([3], asked);
        Assert.Empty(shown);
        // After the key frame both frames show, each as a 640x360 bitmap; Clear(3) then shows null
        // as the third entry.
        receiver.Receive(3, first);
        receiver.Receive(3, second);
        Assert.Equal(2, shown.Count);
        Assert.Equal(new Size(640, 360), shown[0]!.Size);
        receiver.Clear(3);
        Assert.Null(shown[2]);
    }

    [Fact]
    public void BackgroundIsBlurredOrReplacedAroundThePerson()
    {
        // One-pixel stripes: a blur turns them grey, while the person in the middle keeps them.
        const int width = 160, height = 90;
        // Four bytes per pixel, and i / 4 % 2 alternates pixels: bytes 0 to 3 are 0, bytes 4 to 7
        // are 255, and so on along every row.
        var frame = new byte[width * height * 4];
        for (var i = 0; i < frame.Length; i++)
            frame[i] = (byte)(i / 4 % 2 * 255);
        // Row 45, column 80 is the middle of the 160x90 frame; column 20 on the same row lies in
        // the background.
        var centre = (45 * width + 80) * 4;
        var side = (45 * width + 20) * 4;

        var blurred = (byte[])frame.Clone();
        BackgroundEffect.Blur(width, height, 5).Apply(blurred, width, height);
        Assert.Equal(frame[centre], blurred[centre]);
        // Blurred stripes average to mid grey, so the background pixel must fall between 100 and
        // 155 while the centre keeps its stripe value.
        Assert.InRange(blurred[side], 100, 155);

        using var red = new Bitmap(10, 10);
        using (var g = Graphics.FromImage(red))
            g.Clear(Color.Red);
        var pictured = (byte[])frame.Clone();
        BackgroundEffect.Picture(red, width, height).Apply(pictured, width, height);
        // Pixel bytes are in blue, green, red order, so 0, 0, 255 means the side pixel now comes
        // from the red picture.
        Assert.Equal(new byte[] { 0, 0, 255 }, pictured.Skip(side).Take(3));
        Assert.Equal(frame[centre], pictured[centre]);
    }

    [Fact]
    public void ASharedWindowIsSentFromAKeyFrame_AndItsClosingStopsTheShare()
    {
        var form = TestUi.Run(() =>
        {
            var window = new Form { Text = "dw-share-" + Guid.NewGuid().ToString("N"), StartPosition = FormStartPosition.Manual,
                                    Bounds = new Rectangle(10, 10, 300, 200) };
            window.Show();
            return window;
        });
        Thread.Sleep(300);
        var target = Assert.Single(ShareCapture.Targets().OfType<ShareTarget.Window>(), t => t.Name == form.Text);

        var frames = new BlockingCollection<(bool Key, int Width)>();
        var stopped = new BlockingCollection<string?>();
        // Only the key flag and width of each frame are kept.
        using var share = new MeetingScreenShare((key, w, _, _) => frames.Add((key, w)), () => 0);
        share.Stopped += stopped.Add;
        share.Start(target);
        Assert.True(frames.TryTake(out var first, 5000));
        Assert.True(first.Key);
        Assert.InRange(first.Width, 250, 300);
        share.RequestKeyFrame();
        Assert.True(frames.TryTake(out var asked, 5000));
        Assert.True(asked.Key);

        TestUi.Run(form.Close);
        // Closing the shared window must end the share within five seconds, giving
        // MeetingShareWindowClosed as the reason.
        Assert.True(stopped.TryTake(out var reason, 5000));
        Assert.Equal(Texts.MeetingShareWindowClosed, reason);
    }

    [Fact]
    public async Task CaptionsAreRefusedForAnUnlicensedOrganizer()
    {
        var relay = new RelayFixture();
        var problems = new List<string>();
        // RunAsync must return rather than hang, reporting exactly one problem, "license".
        await new CaptionClient(relay.Url).RunAsync("123456789", 0, (_, _) => { }, problems.Add, CancellationToken.None);
        Assert.Equal(["license"], problems);
    }
}

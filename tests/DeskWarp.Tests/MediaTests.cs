/*
 * Tests of chat, clipboard text, images and files, voice, and camera between a ViewerClient and a
 * SupportHost through a relay fixture. Next attaches an event handler and waits up to five seconds
 * for its first value, while Until polls a condition. The customer-side test builds the host on
 * the window thread with HostMedia attached, and then uses the real clipboard, a visible chat
 * window, and a WAV file named by DESKWARP_SPEAKER_WAV.
 */
using System.IO;
using RemoteDesktop.App.Ui.Chat;
using RemoteDesktop.Core.App;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Session;

namespace DeskWarp.Tests;

/// <summary>
/// Classes in the same xUnit collection do not run in parallel. These tests share process-wide
/// state such as the clipboard, open forms and the speaker environment variable.
/// </summary>
[Collection("Static")]
public class MediaTests
{
    private static async Task<ViewerClient> ViewerAsync(AppConfig config)
    {
        var client = await RelayFixture.ViewerAsync(config);
        _ = client.RunAsync(CancellationToken.None);
        client.SendIdentity("Ayşe");
        return client;
    }

    private static AppConfig Config() =>
        new() { RelayUrl = new RelayFixture().Url, SessionId = Credentials.NewSessionId(), Password = Credentials.NewPassword() };

    /// <summary>
    /// Because Next is async, subscribe runs before Next first awaits, so callers can call Next
    /// without await and the handler is attached before they trigger the event. TrySetResult keeps
    /// only the first value, and the handler is never removed. The five-second WhenAny turns a
    /// missing event into a failed Assert.Same instead of a hang.
    /// </summary>
    private static async Task<T> Next<T>(Action<Action<T>> subscribe)
    {
        var got = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(v => got.TrySetResult(v));
        Assert.Same(got.Task, await Task.WhenAny(got.Task, Task.Delay(5000)));
        return got.Task.Result;
    }

    [Fact]
    public async Task ChatAndCopiedFilesCrossBetweenViewerAndHost()
    {
        var config = Config();
        using var host = await Task.Run(() => new SupportHost(config, permanentInstall: false, elevated: false));
        var client = await ViewerAsync(config);

        var chat = Next<(string, string)>(f => host.ChatReceived += (n, t) => f((n, t)));
        client.SendChat("merhaba");
        Assert.Equal(("Ayşe", "merhaba"), await chat);
        var reply = Next<string>(f => client.ChatReceived += f);
        host.SendChat("buyrun");
        Assert.Equal("buyrun", await reply);

        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, new byte[1234]);
        var offered = Next<ViewerClient.RemoteClipboardFiles>(f => client.RemoteFilesCopied += f);
        host.SendClipboardFiles([file]);
        var entry = Assert.Single((await offered).Entries);
        // The offered entry carries the host-side full path, no directory flag, and the 1,234
        // bytes written above.
        Assert.Equal((Path.GetFileName(file), file, false, 1234L), (entry.Name, entry.FullPath, entry.IsDirectory, entry.Size));

        var placed = Next<string[]>(f => host.ClipboardFilesReceived += f);
        var set = client.SetRemoteClipboardFilesAsync([file], CancellationToken.None);
        Assert.Equal([file], await placed);
        // The set call must also finish within five seconds after the host has received the paths.
        Assert.Same(set, await Task.WhenAny(set, Task.Delay(5000)));
    }

    [Fact]
    public async Task CustomerSideShowsChat_SharesItsClipboard_PlaysVoice_AndSeesTheCamera()
    {
        var speaker = Path.Combine(Path.GetTempPath(), "dw-speaker-" + Guid.NewGuid().ToString("N") + ".wav");
        Environment.SetEnvironmentVariable("DESKWARP_SPEAKER_WAV", speaker);
        var config = Config();
        // Created and attached through TestUi.Run, and disposed the same way in finally.
        var host = TestUi.Run(() =>
        {
            var created = new SupportHost(config, permanentInstall: false, elevated: false);
            HostMedia.Attach(created);
            return created;
        });
        try
        {
            var client = await ViewerAsync(config);
            var copied = new List<string>();
            client.ClipboardReceived += copied.Add;

            client.SendChat("merhaba");
            // A chat message from the viewer must open a visible ChatForm on the customer side.
            await Until(() => TestUi.Run(() => Application.OpenForms.OfType<ChatForm>().Any(f => f.Visible)));

            client.SendClipboard("operatörden");
            await Until(() => TestUi.Run(() => Clipboard.GetText()) == "operatörden");
            await Task.Delay(1200);
            TestUi.Run(() => Clipboard.SetText("müşteriden"));
            await Until(() => copied.Count > 0);
            Assert.Equal(["müşteriden"], copied);

            var png = Png(Color.Red);
            client.SendClipboardImage(png);
            // The PNG clipboard format comes back as a MemoryStream, which is compared byte by
            // byte with what was sent.
            await Until(() => TestUi.Run(() => Clipboard.GetData("PNG")) is MemoryStream m && m.ToArray().SequenceEqual(png));
            var image = Next<byte[]>(f => client.ClipboardImageReceived += f);
            var blue = Png(Color.Blue);
            TestUi.Run(() => Clipboard.SetDataObject(new DataObject("PNG", new MemoryStream(blue)), true));
            Assert.Equal(blue, await image);

            var file = Path.GetTempFileName();
            var offered = Next<ViewerClient.RemoteClipboardFiles>(f => client.RemoteFilesCopied += f);
            TestUi.Run(() => Clipboard.SetFileDropList([file]));
            Assert.Equal(file, Assert.Single((await offered).Entries).FullPath);

            client.SendVoiceState(true);
            await Task.Delay(500);
            // 640 bytes whose values wrap from 255 back to 0. Ten packets give 6,400 bytes, so the
            // WAV must be exactly that plus its 44-byte header. Its last 640 bytes must equal the
            // packet, showing the data is written unchanged.
            var packet = Enumerable.Range(0, 640).Select(i => (byte)i).ToArray();
            for (var i = 0; i < 10; i++)
                client.SendVoice(packet);
            await Until(() => File.Exists(speaker) && new FileInfo(speaker).Length >= 44 + 6400);
            var wav = File.ReadAllBytes(speaker);
            Assert.Equal(44 + 6400, wav.Length);
            Assert.Equal(packet, wav.Skip(wav.Length - 640));

            var state = Next<bool>(f => host.VideoStateReceived += f);
            var frame = Next<byte[]>(f => host.VideoReceived += f);
            // The third callback is ignored. Enabling must send state true and a frame that
            // decodes to a 640x360 image.
            var video = new VideoController(client.SendVideo, client.SendVideoState, _ => { });
            video.Enable(true);
            Assert.True(await state);
            using (var picture = Image.FromStream(new MemoryStream(await frame)))
                Assert.Equal(new Size(640, 360), picture.Size);
            // The waiter is attached before Enable(false) so the false state is not missed.
            var off = Next<bool>(f => host.VideoStateReceived += f);
            video.Enable(false);
            Assert.False(await off);
            video.Dispose();
        }
        finally
        {
            TestUi.Run(host.Dispose);
            Environment.SetEnvironmentVariable("DESKWARP_SPEAKER_WAV", null);
        }
    }

    /// <summary>
    /// An 8x8 bitmap filled with one colour and encoded as PNG. Red and blue give different bytes,
    /// so the image comparisons can tell the two directions apart.
    /// </summary>
    private static byte[] Png(Color color)
    {
        using var bitmap = new Bitmap(8, 8);
        using (var g = Graphics.FromImage(bitmap))
            g.Clear(color);
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 50 && !done(); i++)
            await Task.Delay(100);
    }
}

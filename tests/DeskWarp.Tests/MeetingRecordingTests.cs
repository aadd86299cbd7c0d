/*
 * Checks that a meeting recording leaves nothing at its target path until it is stopped. The
 * finished file must be an MP4 whose moov index is the last box and holds a jpeg video track and a
 * sound track covering the half second of sound added from each side. The two helpers read the raw
 * bytes: one finds a box by its four-letter type, the other reads the big-endian sizes and counts.
 */
using System.IO;
using System.Text;
using RemoteDesktop.Core.Meeting;

namespace DeskWarp.Tests;

public class MeetingRecordingTests
{
    /// <summary>Start of the first box of this type at or after <paramref name="from"/>.</summary>
    private static int Find(byte[] file, string box, int from = 0)
    {
        // Each box starts with a four-byte size and then its four-letter type, so a match at i
        // means the box starts at i - 4. Any four bytes that read as the name will match, even
        // inside a payload, so callers pass a start offset to search only inside a known box; -1
        // means not found.
        for (var i = Math.Max(4, from); i + 4 <= file.Length; i++)
            if (Encoding.ASCII.GetString(file, i, 4) == box)
                return i - 4;
        return -1;
    }

    /// <summary>
    /// Reads four bytes in big-endian order, as MP4 stores box sizes and counts.
    /// </summary>
    private static uint U32(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);

    [Fact]
    public void RecordingIsMovedIntoPlaceWithItsIndexAndTheSoundMixed()
    {
        // A unique name in the temp folder keeps parallel runs from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), "dw-rec-" + Guid.NewGuid().ToString("N") + ".mp4");
        var people = new List<RecordingPerson> { new(0, "Ayşe", true, true), new(1, "Mehmet", false, false) };
        using var canvas = new RecordingCanvas(() => people, () => null);
        using (var camera = new Bitmap(64, 36))
            canvas.SetCamera(0, camera);

        var recorder = TestUi.Run(() => MeetingRecorder.Start(path, canvas));
        // The file appears at its path only after Stop, never while recording is still going on.
        Assert.False(File.Exists(path));
        // Each side gets half a second of silence at the recorder's sample rate.
        var half = MeetingRecorder.SampleRate / 2;
        recorder.AddLocal(new short[half]);
        recorder.AddRemote(1, new short[half]);
        // Elapsed time as a sample count gives the upper bound, because the mix may run as long as
        // the recording itself.
        var elapsed = (uint)(recorder.Elapsed.TotalSeconds * MeetingRecorder.SampleRate);
        TestUi.Run(recorder.Stop);

        var file = File.ReadAllBytes(path);
        Assert.Equal("ftyp", Encoding.ASCII.GetString(file, 4, 4));
        var moov = Find(file, "moov");
        // The moov size added to its offset must reach the file length exactly, so the index is
        // the last box.
        Assert.Equal(file.Length, moov + (int)U32(file, moov));
        Assert.True(Find(file, "jpeg", moov) > 0);
        // Skipping size, type, version/flags and the fixed sample size (16 bytes) reaches the
        // sample count in stsz, searched only after the sowt entry so it belongs to the sound
        // track.
        var samples = U32(file, Find(file, "stsz", Find(file, "sowt", moov)) + 16);
        Assert.InRange(samples, (uint)half, (uint)half + elapsed);
    }
}

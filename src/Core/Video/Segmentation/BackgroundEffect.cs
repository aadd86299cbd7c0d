using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Core.Video.Segmentation;

/// <summary>Blurs or replaces what is behind the person in a camera frame.</summary>
public sealed class BackgroundEffect
{
    private readonly byte[]? _picture;

    private BackgroundEffect(byte[]? picture, int level)
    {
        _picture = picture;
        BlurLevel = level;
    }

    public static BackgroundEffect Blur(int width, int height, int level) => new(null, level);

    /// <summary>The picture, scaled to cover the frame; the bitmap is copied.</summary>
    public static BackgroundEffect Picture(Bitmap bitmap, int width, int height)
    {
        using var scaled = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(scaled))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            var scale = Math.Max((float)width / bitmap.Width, (float)height / bitmap.Height);
            var size = new SizeF(bitmap.Width * scale, bitmap.Height * scale);
            g.DrawImage(bitmap, (width - size.Width) / 2, (height - size.Height) / 2, size.Width, size.Height);
        }
        return new(Bgra.Read(scaled), 0);
    }

    /// <summary>1 (slight) to 10 (strong); changed while the camera runs.</summary>
    public int BlurLevel { get; set; }

    /// <summary>Applies the effect to a BGRA frame in place.</summary>
    public void Apply(byte[] bgra, int width, int height)
    {
        var mask = PersonSegmenter.Mask(bgra, width, height);
        var back = _picture ?? BoxBlur(bgra, width, height, BlurLevel * 3);
        for (var i = 0; i < mask.Length; i++)
        {
            int person = mask[i];
            for (var c = i * 4; c < i * 4 + 3 && person < 255; c++)
                bgra[c] = (byte)((bgra[c] * person + back[c] * (255 - person)) / 255);
        }
    }

    private static byte[] BoxBlur(byte[] source, int width, int height, int radius)
    {
        var rows = new byte[source.Length];
        var result = new byte[source.Length];
        Pass(source, rows, width, height, 4, width * 4, radius);
        Pass(rows, result, height, width, width * 4, 4, radius);
        return result;
    }

    /// <summary>Averages each of <paramref name="lines"/> lines of <paramref name="count"/> pixels over
    /// 2 * radius + 1 of them, the edge pixels repeated beyond the ends.</summary>
    private static void Pass(byte[] source, byte[] target, int count, int lines, int step, int stride, int radius)
    {
        for (var line = 0; line < lines; line++)
        {
            for (var c = 0; c < 3; c++)
            {
                var start = line * stride + c;
                var sum = 0;
                for (var k = -radius; k <= radius; k++)
                    sum += source[start + Math.Clamp(k, 0, count - 1) * step];
                for (var i = 0; i < count; i++)
                {
                    target[start + i * step] = (byte)(sum / (2 * radius + 1));
                    sum += source[start + Math.Min(i + radius + 1, count - 1) * step] - source[start + Math.Max(i - radius, 0) * step];
                }
            }
        }
    }
}

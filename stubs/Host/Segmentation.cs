// Stand-in for the person segmentation model: the person is taken to fill an ellipse around the frame centre.
namespace RemoteDesktop.Core.Video.Segmentation;

public static class PersonSegmenter
{
    /// <summary>How much of each pixel of a BGRA frame is the person, 0-255.</summary>
    public static byte[] Mask(byte[] bgra, int width, int height)
    {
        var mask = new byte[width * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var dx = (x - width / 2.0) / (width * 0.3);
                var dy = (y - height / 2.0) / (height * 0.45);
                // A soft edge: fully the person inside 0.8, fading out to 1.
                mask[y * width + x] = (byte)(255 * Math.Clamp((1 - (dx * dx + dy * dy)) / 0.2, 0, 1));
            }
        }
        return mask;
    }
}

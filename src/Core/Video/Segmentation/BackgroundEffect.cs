namespace RemoteDesktop.Core.Video.Segmentation;

public sealed class BackgroundEffect
{
    public static BackgroundEffect Blur(int width, int height, int level) => throw new NotImplementedException("#10");
    public static BackgroundEffect Picture(Bitmap bitmap, int width, int height) => throw new NotImplementedException("#10");
    public int BlurLevel { get; set; }
}

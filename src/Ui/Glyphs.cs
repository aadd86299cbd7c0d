namespace RemoteDesktop.App.Ui;

/// <summary>
/// Small hand-drawn line glyphs (stroke only, no unicode): a chevron for the native
/// dropdowns, and an arrow pair + calendar for the in-process date field.
/// </summary>
internal static class Glyphs
{
    public static void Chevron(Graphics g, Rectangle r, Pen pen)
    {
        // The chevron spans two thirds of the width and is half as tall. Width 12 gives s = 4:
        // points at c±4, m-2, and the tip at c, m+2.
        float c = r.X + r.Width / 2f, m = r.Y + r.Height / 2f, s = r.Width / 3f;
        g.DrawLines(pen, [
            new PointF(c - s, m - s / 2f), new PointF(c, m + s / 2f), new PointF(c + s, m - s / 2f),
        ]);
    }

    public static void Arrow(Graphics g, Rectangle r, Pen pen, bool left)
    {
        float c = r.X + r.Width / 2f, m = r.Y + r.Height / 2f, s = r.Width / 4f;
        // dx mirrors the shape. With left the tip sits at c-s and the arms at c+s; the total
        // height is 4s, the full width.
        float dx = left ? 1 : -1;
        g.DrawLines(pen, [
            new PointF(c + dx * s, m - s * 2), new PointF(c - dx * s, m), new PointF(c + dx * s, m + s * 2),
        ]);
    }

    public static void Calendar(Graphics g, Rectangle r, Pen pen)
    {
        // The 0.5 offsets put one-pixel strokes on pixel centres. The top 15% is left free for the
        // binding rings.
        var body = new RectangleF(r.X + 0.5f, r.Y + r.Height * 0.15f,
            r.Width - 1f, r.Height * 0.8f);
        g.DrawRectangle(pen, body.X, body.Y, body.Width, body.Height);
        g.DrawLine(pen, body.Left, body.Top + body.Height * 0.32f,
            body.Right, body.Top + body.Height * 0.32f);
        // Rings sit 28% in from each side and run from the box top to 2 px into the body.
        g.DrawLine(pen, body.Left + body.Width * 0.28f, r.Y,
            body.Left + body.Width * 0.28f, body.Top + 2);
        g.DrawLine(pen, body.Right - body.Width * 0.28f, r.Y,
            body.Right - body.Width * 0.28f, body.Top + 2);
    }

    /// Clock face — the same hand-drawn-icon style the calendar uses, for the
    /// time-of-day companion on datetime fields.
    public static void Clock(Graphics g, Rectangle r, Pen pen)
    {
        g.DrawEllipse(pen, r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f);
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
        // One hand points up 28% of the height, the other down-right.
        g.DrawLines(pen, [
            new PointF(cx, cy - r.Height * 0.28f),
            new PointF(cx, cy),
            new PointF(cx + r.Width * 0.22f, cy + r.Height * 0.12f),
        ]);
    }
}

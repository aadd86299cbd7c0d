/*
 * Shows a month as a grid of six weeks by seven days and lets the user pick a day with the mouse
 * or keyboard, raising Picked with the chosen date or Cancelled on Escape. Layout sizes are
 * computed once from a scale factor, and hit testing reuses the rectangles that painting uses, so
 * what is clicked is what was drawn. The shown month, the hovered cell index and an optional
 * keyboard-focused day form the shared state: input handlers change it and call Invalidate, and
 * OnPaint redraws everything from it. Days outside the min..max range are drawn muted and ignored
 * by clicks, and keyboard focus is clamped into that range.
 */
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.App.Ui;

/// <summary>
/// A lean in-process date grid: month navigation with chevrons, the selected day filled
/// in the accent, today ringed.
/// </summary>
internal sealed class CalendarView : Control
{
    /// <summary>
    /// Stored without its time part, because grid days are midnight values and are compared with ==
    /// during painting and picking.
    /// </summary>
    private readonly DateTime _selected;
    /// <summary>
    /// Min and max are kept as given and compared directly with midnight days. With a max of 10:00
    /// on the 5th, the 5th still counts as in range, but with a min of 10:00 on the 5th, the 5th
    /// does not.
    /// </summary>
    private readonly DateTime _min;
    private readonly DateTime _max;
    private readonly System.Globalization.CultureInfo _culture;
    /// <summary>
    /// Pixel sizes: outer padding, header height (also the side of each arrow box), weekday row
    /// height and day cell side. At scale 1.5 a cell is 54 px.
    /// </summary>
    private readonly int _pad;
    private readonly int _header;
    private readonly int _week;
    private readonly int _cell;

    /// <summary>
    /// Always the first day of a month, because the constructor, ShowMonth (AddMonths on day 1) and
    /// MoveFocus all keep it that way.
    /// </summary>
    private DateTime _month;
    /// <summary>
    /// Grid index 0..41 of the hovered cell, or -1 when the pointer is outside the grid.
    /// </summary>
    private int _hover = -1;
    /// <summary>
    /// Null until a navigation key is pressed; readers then fall back to the selected day.
    /// </summary>
    private DateTime? _focus;

    public event Action<DateTime>? Picked;
    public event Action? Cancelled;

    public CalendarView(DateTime selected, DateTime min, DateTime max,
        System.Globalization.CultureInfo culture, float scale)
    {
        // All drawing happens in OnPaint through a double buffer with no separate background
        // erase, and any resize forces a full repaint.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        _selected = selected.Date;
        _min = min;
        _max = max;
        _culture = culture;
        _month = new DateTime(selected.Year, selected.Month, 1);
        _pad = (int)(10 * scale);
        _header = (int)(34 * scale);
        _week = (int)(24 * scale);
        _cell = (int)(36 * scale);
        Font = UiTheme.Body;
        BackColor = UiTheme.Surface;
        // At scale 1 this gives 20 + 252 = 272 px wide and 20 + 34 + 24 + 216 = 294 px tall, which
        // fits the header, the weekday row and six rows of cells.
        Size = new Size(_pad * 2 + _cell * 7, _pad * 2 + _header + _week + _cell * 6);
        Cursor = Cursors.Hand;
    }

    private DayOfWeek FirstDay => _culture.DateTimeFormat.FirstDayOfWeek;

    /// <summary>The first cell of the 6×7 grid: the last configured first day of the week
    /// on or before the first of the shown month (at most six days earlier).</summary>
    private DateTime GridStart
    {
        get
        {
            // For a month starting on Wednesday (3) in a Monday-first culture (1), the shift is (3
            // - 1 + 7) % 7 = 2, so the grid opens two days earlier. The +7 keeps a month starting
            // on Sunday non-negative, giving 6.
            int shift = ((int)_month.DayOfWeek - (int)FirstDay + 7) % 7;
            return _month.AddDays(-shift);
        }
    }

    /// <summary>
    /// Both arrow boxes are squares in the top corners and lie on top of the centred title area.
    /// </summary>
    private Rectangle PrevBox => new(_pad, _pad, _header, _header);
    private Rectangle NextBox => new(Width - _pad - _header, _pad, _header, _header);

    /// <summary>
    /// Paging stops at the months that contain min and max, even when only part of those months is
    /// in range.
    /// </summary>
    private bool CanPrev => _month > new DateTime(_min.Year, _min.Month, 1);
    private bool CanNext => _month < new DateTime(_max.Year, _max.Month, 1);

    /// <summary>
    /// Cells are numbered row by row. For example, index 8 is column 1, row 1, directly under the
    /// weekday row.
    /// </summary>
    private Rectangle Cell(int index) => new(
        _pad + (index % 7) * _cell, _pad + _header + _week + (index / 7) * _cell, _cell, _cell);

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // ToTitleCase capitalises month names that a culture formats in lower case.
        string title = _culture.TextInfo.ToTitleCase(_month.ToString("MMMM yyyy", _culture));
        TextRenderer.DrawText(g, title, UiTheme.BodyBold, new Rectangle(_pad, _pad,
            Width - _pad * 2, _header), UiTheme.Text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
            TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

        // The stroke grows with the cell size but never drops below 1.4. A 36 px cell gives 1.5.
        float stroke = Math.Max(1.4f, _cell / 24f);
        using (var strong = new Pen(UiTheme.Text, stroke))
        using (var muted = new Pen(UiTheme.Border, stroke))
        {
            // An arrow is drawn muted when it cannot page further; a click on it still reaches
            // ShowMonth, which ignores it.
            Glyphs.Arrow(g, Inset(PrevBox, _header / 3), CanPrev ? strong : muted, left: true);
            Glyphs.Arrow(g, Inset(NextBox, _header / 3), CanNext ? strong : muted, left: false);
        }

        string[] weekdays = _culture.DateTimeFormat.AbbreviatedDayNames;
        for (int i = 0; i < 7; i++)
        {
            // AbbreviatedDayNames starts at Sunday, so indexes are rotated by the culture's first
            // day. Trailing dots are trimmed from the abbreviations.
            string name = weekdays[((int)FirstDay + i) % 7].TrimEnd('.');
            TextRenderer.DrawText(g, name, UiTheme.Caption, new Rectangle(
                _pad + i * _cell, _pad + _header, _cell, _week), UiTheme.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }

        DateTime start = GridStart;
        DateTime today = DateTime.Today;
        DateTime focus = _focus ?? _selected;
        // All 42 cells are always drawn, so days from the neighbouring months fill the first and
        // last rows in the muted colour.
        for (int i = 0; i < 42; i++)
        {
            DateTime day = start.AddDays(i);
            Rectangle lane = Cell(i);
            Rectangle dot = Inset(lane, (int)(_cell * 0.1));
            bool inRange = day >= _min && day <= _max;
            bool inMonth = day.Month == _month.Month;
            Color color = !inRange ? UiTheme.Border
                                   : inMonth ? UiTheme.Text : UiTheme.TextMuted;

            // The selected day takes the accent fill over any hover or focus highlight, and it
            // gets no today ring because the ring would sit on the fill.
            if (day == _selected)
            {
                using var fill = new SolidBrush(UiTheme.Accent);
                g.FillEllipse(fill, dot);
                color = UiTheme.AccentText;
            }
            else if (inRange && (i == _hover || day == focus))
            {
                using var fill = new SolidBrush(UiTheme.SurfaceRaised);
                g.FillEllipse(fill, dot);
            }
            if (day == today && day != _selected)
            {
                using var ring = new Pen(UiTheme.Accent, 1.2f);
                g.DrawEllipse(ring, dot);
            }
            TextRenderer.DrawText(g, day.Day.ToString(_culture),
                day == _selected ? UiTheme.BodyBold : Font, lane, color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }

        // The one-pixel frame is drawn without anti-aliasing. Width - 1 and Height - 1 keep its
        // right and bottom edges inside the client area.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        using var frame = new Pen(UiTheme.Border);
        g.DrawRectangle(frame, 0, 0, Width - 1, Height - 1);
    }

    private static Rectangle Inset(Rectangle r, int by) =>
        Rectangle.Inflate(r, -by, -by);

    /// <summary>
    /// Returns -1 for points in the header, the weekday row or the padding.
    /// </summary>
    private int DayIndexAt(Point p)
    {
        for (int i = 0; i < 42; i++)
            if (Cell(i).Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int h = DayIndexAt(e.Location);
        // Repaints only when the pointer crosses into a different cell.
        if (h == _hover) return;
        _hover = h;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = -1;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Only the left button acts. The arrow boxes are tested before the day cells.
        if (e.Button != MouseButtons.Left) return;
        if (PrevBox.Contains(e.Location)) { ShowMonth(-1); return; }
        if (NextBox.Contains(e.Location)) { ShowMonth(1); return; }
        int index = DayIndexAt(e.Location);
        if (index < 0) return;
        // The day comes from the currently shown month's grid, so the leading and trailing days of
        // neighbouring months can be picked too, within the range.
        DateTime day = GridStart.AddDays(index);
        if (day >= _min && day <= _max) Picked?.Invoke(day);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // A positive delta (wheel away from the user) pages back one month.
        ShowMonth(e.Delta > 0 ? -1 : 1);
    }

    private void ShowMonth(int delta)
    {
        // The && operators bind tighter than ||, so each direction is checked against its own
        // limit.
        if (delta < 0 && !CanPrev || delta > 0 && !CanNext) return;
        _month = _month.AddMonths(delta);
        // Cleared because the same cell index now maps to a different day. Hover returns on the
        // next mouse move.
        _hover = -1;
        Invalidate();
    }

    /// Take the keys we act on so they reach OnKeyDown.
    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) switch
        {
            Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown
            or Keys.Enter or Keys.Escape => true,
            _ => base.IsInputKey(keyData),
        };

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Navigation starts from the selected day until focus has been moved once.
        DateTime focus = _focus ?? _selected;
        switch (e.KeyCode)
        {
            case Keys.Left: MoveFocus(focus.AddDays(-1)); break;
            case Keys.Right: MoveFocus(focus.AddDays(1)); break;
            case Keys.Up: MoveFocus(focus.AddDays(-7)); break;
            case Keys.Down: MoveFocus(focus.AddDays(7)); break;
            // AddMonths clamps the day of month, so PageUp from 31 March lands on the last day of
            // February.
            case Keys.PageUp: MoveFocus(focus.AddMonths(-1)); break;
            case Keys.PageDown: MoveFocus(focus.AddMonths(1)); break;
            // Enter reports the focused day, or the selected day when no key has moved focus yet.
            case Keys.Enter: Picked?.Invoke(focus); break;
            case Keys.Escape: Cancelled?.Invoke(); break;
            // Other keys return without setting Handled, so they pass on unchanged.
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>Moves keyboard focus within the selectable range, paging the shown month
    /// along when the focused day leaves it.</summary>
    private void MoveFocus(DateTime day)
    {
        if (day < _min) day = _min;
        if (day > _max) day = _max;
        _focus = day;
        // The shown month always follows the focus, which pages the view when the focus crosses a
        // month edge and replaces any month reached with the arrows or the wheel.
        _month = new DateTime(day.Year, day.Month, 1);
        Invalidate();
    }
}

using System.ComponentModel;
using System.Globalization;

using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.App.Ui;

/// <summary>
/// A closed field: one recessed line showing the value, with the same border and
/// tab stop as the boxes beside it.
///
/// The selector opens on click, Enter, Space, Alt+Down or F4, and closes on
/// Escape, a click outside it or a pick from the list or calendar it shows.
/// Up and Down step the value directly.
///
/// Drawn 30 px high by default; chrome scales with the height from there.
/// </summary>
internal abstract class DropField : Control
{
    private ToolStripDropDown? _popup;
    private ToolStripDropDown? _spent;
    private long _closedAt;
    private bool _hover;

    protected DropField()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        BackColor = UiTheme.SurfaceRaised;
        ForeColor = UiTheme.Text;
        Font = UiTheme.Body;
        Height = 30;
    }

    public event EventHandler? ValueChanged;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;

    protected abstract string Display { get; }
    protected abstract Control CreatePopup(Action close);
    protected abstract void Step(int delta);

    /// <summary>
    /// The open marker. The date field overrides it with a calendar.
    /// </summary>
    protected virtual void DrawGlyph(Graphics g, Rectangle area, Pen pen) => Glyphs.Chevron(g, area, pen);

    /// <summary>Geometry scales with the row.</summary>
    protected float Scale => MathF.Max(1, Height / 30f);

    protected void Changed()
    {
        Invalidate();
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);

        var open = _popup is { Visible: true };
        using (var line = new Pen(Focused || open ? UiTheme.Accent : _hover ? UiTheme.TextMuted : UiTheme.Border))
            g.DrawRectangle(line, 0, 0, Width - 1, Height - 1);

        // Scale never drops below 1, so fields under 30 px keep full-size chrome; at 45 px, Scale
        // is 1.5, the inset is 15 and the glyph is 21.
        var inset = (int)(10 * Scale);
        var arrow = (int)(14 * Scale);
        var text = new Rectangle(inset, 0, Width - inset * 2 - arrow - (int)(6 * Scale), Height);
        TextRenderer.DrawText(
            g, Display, Font, text,
            Enabled ? ForeColor : UiTheme.TextMuted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var pen = new Pen(open ? UiTheme.Accent : UiTheme.TextMuted, 1.4f * Scale);
        DrawGlyph(g, new Rectangle(Width - inset - arrow, (Height - arrow) / 2, arrow, arrow), pen);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.Button != MouseButtons.Left)
            return;

        // A click on the field's own face is also the click that closed its
        // popup, since the popup takes the press with it on the way out. Not
        // reopening here leaves the selector as clicking beside it left it.
        if (Environment.TickCount64 - _closedAt < 250)
            return;

        Open();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        var bare = keyData & ~Keys.Modifiers;
        // Up and Down would otherwise be taken as focus navigation and never reach OnKeyDown.
        // Modifiers are stripped so Alt+Down arrives as well.
        return bare == Keys.Up || bare == Keys.Down || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // && binds tighter than ||, so Alt matters only for Down. Alt+Down is caught here before
        // the plain Down branch below.
        if (e.KeyCode is Keys.Enter or Keys.Space or Keys.F4 || e.KeyCode == Keys.Down && e.Alt)
        {
            Open();
        }
        else if (e.KeyCode == Keys.Up)
        {
            Step(-1);
        }
        else if (e.KeyCode == Keys.Down)
        {
            Step(1);
        }
        else
        {
            return;
        }

        // SuppressKeyPress stops Enter and Space from also producing a KeyPress once the selector
        // has opened.
        e.Handled = e.SuppressKeyPress = true;
    }

    private void Open()
    {
        // Only one popup at a time; the Closed handler clears this field so the next Open can run.
        if (_popup is not null)
            return;

        var popup = UiTheme.ApplyDark(new ToolStripDropDown
        {
            Padding = Padding.Empty,
            AutoClose = true
        });

        // The body gets a way to close its own popup on a pick or Escape, which ends in the Closed
        // handler below.
        var body = CreatePopup(() => popup.Close());
        // AutoSize is off so the host keeps exactly the size the body chose.
        var host = new ToolStripControlHost(body)
        {
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            AutoSize = false,
            Size = body.Size
        };
        popup.Items.Add(host);
        popup.Closed += (_, _) =>
        {
            _popup = null;
            // Read by OnMouseDown's 250 ms check, so the click that closed the popup does not
            // reopen it.
            _closedAt = Environment.TickCount64;
            Invalidate();
            // The list or calendar is disposed, posted so it is not torn down inside its own pick.
            // The drop-down is kept: Mono's input handling holds a closed one until a click beside
            // it, Escape or the next drop-down, and reads it on each key and click till then. It
            // goes when the next one opens; one the field leaves behind is left to the collector.
            BeginInvoke(host.Dispose);
            _spent = popup;
        };

        _popup = popup;
        // Shown just under the field, with a gap of 2 px times Scale.
        popup.Show(this, new Point(0, Height + (int)(2 * Scale)));
        _spent?.Dispose();
        // Focus goes to the list or calendar so its arrow, Enter and Escape keys work at once.
        body.Focus();
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _popup?.Close();
        base.Dispose(disposing);
    }
}

internal sealed class DateField : DropField
{
    private DateTime _value = DateTime.Today;

    /// <summary>
    /// The dates the calendar will let through.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DateTime MinDate { get; set; } = DateTime.MinValue;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DateTime MaxDate { get; set; } = DateTime.MaxValue.Date;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DateTime Value
    {
        get => _value;
        set
        {
            // Only the date is kept, clamped into MinDate..MaxDate.
            var day = value.Date < MinDate.Date ? MinDate.Date : value.Date > MaxDate.Date ? MaxDate.Date : value.Date;
            // ValueChanged is raised only when the stored day actually changes.
            if (day == _value) return;
            _value = day;
            Changed();
        }
    }

    protected override string Display => _value.ToString("d MMMM yyyy, dddd", Culture);
    protected override void Step(int delta) => Value = _value.AddDays(delta);

    protected override Control CreatePopup(Action close)
    {
        var calendar = new CalendarView(_value, MinDate.Date, MaxDate.Date, Culture, Scale);
        calendar.Picked += day => { Value = day; close(); };
        calendar.Cancelled += close;
        return calendar;
    }

    protected override void DrawGlyph(Graphics g, Rectangle area, Pen pen) => Glyphs.Calendar(g, area, pen);
}

internal sealed class TimeField : DropField
{
    private const int StepMinutes = 15;

    private TimeSpan _value = TimeSpan.FromHours(9);

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public TimeSpan Value
    {
        get => _value;
        // Negative and oversized totals wrap: -15 min gives (-15 % 1440 + 1440) % 1440 = 1425,
        // shown as 23:45, and 1440 gives 00:00. Seconds are dropped.
        set
        {
            // Wrapped into one day, whole minutes only.
            var t = new TimeSpan(((int)value.TotalMinutes % 1440 + 1440) % 1440 / 60, ((int)value.TotalMinutes % 60 + 60) % 60, 0);
            if (t == _value) return;
            _value = t;
            Changed();
        }
    }

    protected override string Display => Format(_value);

    private static string Format(TimeSpan t) => $"{t.Hours:00}:{t.Minutes:00}";

    protected override void Step(int delta)
    {
        int cur = (int)_value.TotalMinutes;
        // Only the sign of delta matters; it moves to the next or previous quarter hour. From 37
        // min, up gives 45 and down gives (51 / 15 * 15) - 15 = 30. Down from 00:00 gives -15,
        // which wraps to 23:45.
        int target = delta > 0 ? (cur / StepMinutes + 1) * StepMinutes : ((cur + StepMinutes - 1) / StepMinutes * StepMinutes) - StepMinutes;
        Value = TimeSpan.FromMinutes(target);
    }

    protected override Control CreatePopup(Action close)
    {
        var times = new List<TimeSpan>();
        for (int m = 0; m < 1440; m += StepMinutes)
            times.Add(TimeSpan.FromMinutes(m));

        // A value off the grid still has to be listed.
        if (!times.Contains(_value))
            times.Add(_value);
        // The grid has 96 entries; an off-grid value is sorted into place so IndexOf finds it.
        times.Sort();

        var list = new PickList(times.Select(Format).ToList(), times.IndexOf(_value), Width, Scale);
        list.Picked += i => { Value = times[i]; close(); };
        list.Cancelled += close;
        return list;
    }

    protected override void DrawGlyph(Graphics g, Rectangle area, Pen pen) => Glyphs.Clock(g, area, pen);
}

internal sealed class ChoiceField : DropField
{
    private int _selected = -1;

    public List<string> Items { get; } = [];

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // An empty list always gives -1. Otherwise stepping past either end stops at the end
            // without wrapping, and stepping up from -1 lands on 0.
            var i = Items.Count == 0 ? -1 : Math.Clamp(value, 0, Items.Count - 1);
            if (i == _selected) return;
            _selected = i;
            Changed();
        }
    }

    /// <summary>
    /// Items can shrink after a pick, so an index past the end shows nothing.
    /// </summary>
    protected override string Display => _selected < 0 || _selected >= Items.Count ? string.Empty : Items[_selected];
    protected override void Step(int delta) => SelectedIndex = _selected + delta;

    protected override Control CreatePopup(Action close)
    {
        var list = new PickList(Items, _selected, Width, Scale);
        list.Picked += i => { SelectedIndex = i; close(); };
        list.Cancelled += close;
        return list;
    }
}

/// <summary>
/// The drop-down behind every closed selector that is not the date one: up to
/// eight rows shown, the row under the pointer tinted, the picked row marked at
/// its edge, and a thin scroller only when there is more than fits. Arrows move
/// the pick and keep it in view, Enter picks, Escape leaves it alone.
/// </summary>
internal sealed class PickList : Control
{
    private const int MaxRows = 8;

    private readonly IReadOnlyList<string> _items;
    private readonly int _selected;
    private readonly int _row;
    private readonly int _rows;
    private int _top;
    private int _hover = -1;

    public event Action<int>? Picked;
    public event Action? Cancelled;

    public PickList(IReadOnlyList<string> items, int selected, int width, float scale)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        _items = items;
        _selected = selected;
        _row = (int)(30 * scale);
        // At least one row is sized even when there are no items.
        _rows = Math.Max(1, Math.Min(MaxRows, items.Count));
        // Puts the pick near the middle: with item 20 of 30 and 8 rows, the top is 16. With -1,
        // the top is 0.
        _top = Math.Clamp(selected - _rows / 2, 0, Math.Max(0, items.Count - _rows));
        Font = UiTheme.Body;
        BackColor = UiTheme.Surface;
        // The 2 px leave room for the one-pixel frame at the top and bottom.
        Size = new Size(width, _rows * _row + 2);
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);

        var pad = (int)(_row / 3.0);
        for (int i = 0; i < _rows && _top + i < _items.Count; i++)
        {
            int item = _top + i;
            var box = new Rectangle(1, 1 + i * _row, Width - 2, _row);
            if (item == _hover)
                using (var tint = new SolidBrush(UiTheme.SurfaceRaised)) g.FillRectangle(tint, box);
            bool picked = item == _selected;
            if (picked)
                using (var mark = new SolidBrush(UiTheme.Accent)) g.FillRectangle(mark, box.X, box.Y + 6, 3, box.Height - 12);
            TextRenderer.DrawText(g, _items[item], picked ? UiTheme.BodyBold : Font,
                new Rectangle(box.X + pad, box.Y, box.Width - pad * 2, box.Height),
                picked ? UiTheme.Accent : UiTheme.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        if (_items.Count > _rows)
        {
            // Each row is 30 px times scale. With 8 rows of 30 px and 96 items, the track is 238
            // and the thumb is max(15, 238 * 8 / 96) = 19.
            int track = Height - 4, thumb = Math.Max(_row / 2, track * _rows / _items.Count);
            int at = 2 + (track - thumb) * _top / (_items.Count - _rows);
            using var grip = new SolidBrush(UiTheme.Border);
            g.FillRectangle(grip, Width - 5, at, 3, thumb);
        }

        using var frame = new Pen(UiTheme.Border);
        g.DrawRectangle(frame, 0, 0, Width - 1, Height - 1);
    }

    private int IndexAt(Point p)
    {
        // Row positions start under the top frame line. Points below the last shown row map to -1.
        int index = _top + (p.Y - 1) / _row;
        return p.Y < 1 || index < 0 || index >= _items.Count || index >= _top + _rows ? -1 : index;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int index = IndexAt(e.Location);
        if (index != _hover) { _hover = index; Invalidate(); }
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
        int index = IndexAt(e.Location);
        if (e.Button == MouseButtons.Left && index >= 0) Picked?.Invoke(index);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each notch moves three rows whatever its size.
        Scroll(-Math.Sign(e.Delta) * 3);
        // Rows have moved under the pointer, so the tinted row is looked up again.
        _hover = IndexAt(PointToClient(Cursor.Position));
    }

    private void Scroll(int rows)
    {
        int top = Math.Clamp(_top + rows, 0, Math.Max(0, _items.Count - _rows));
        if (top == _top) return;
        _top = top;
        Invalidate();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        return (keyData & ~Keys.Modifiers) is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Enter or Keys.Escape || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys move from the tinted row, else the picked one. With neither, Down starts at 0.
        int at = _hover >= 0 ? _hover : _selected;
        switch (e.KeyCode)
        {
            case Keys.Up: MoveTo(at - 1); break;
            case Keys.Down: MoveTo(at + 1); break;
            case Keys.PageUp: MoveTo(at - _rows); break;
            case Keys.PageDown: MoveTo(at + _rows); break;
            case Keys.Enter:
                // With no row tinted or picked, Enter is left unhandled.
                if (at < 0) return;
                Picked?.Invoke(at);
                break;
            case Keys.Escape: Cancelled?.Invoke(); break;
            default:
                return;
        }
        e.Handled = true;
    }

    private void MoveTo(int index)
    {
        if (_items.Count == 0) return;
        _hover = Math.Clamp(index, 0, _items.Count - 1);
        // The tinted row serves as the keyboard cursor and is scrolled into view from either side.
        if (_hover < _top) _top = _hover;
        if (_hover >= _top + _rows) _top = _hover - _rows + 1;
        Invalidate();
    }
}

/*
 * Holds the shared colours and fonts and builds buttons, text boxes and tool strips already set to
 * them. The three button kinds differ only in their background and text colours. Tool strips get a
 * renderer whose colour table maps every gradient, highlight and separator to a few palette
 * entries, so strips and menus draw flat. Items render muted when disabled.
 */
namespace RemoteDesktop.Core.Ui;

/// <summary>The dark palette, fonts and themed controls every window shares.</summary>
public static class UiTheme
{
    public static Color Background { get; } = Color.FromArgb(0x1E, 0x21, 0x27);
    public static Color Surface { get; } = Color.FromArgb(0x26, 0x2A, 0x31);
    public static Color SurfaceRaised { get; } = Color.FromArgb(0x30, 0x35, 0x3D);
    public static Color Border { get; } = Color.FromArgb(0x3A, 0x40, 0x4A);
    public static Color Text { get; } = Color.FromArgb(0xE6, 0xE8, 0xEB);
    public static Color TextMuted { get; } = Color.FromArgb(0x9A, 0xA1, 0xAC);
    public static Color Accent { get; } = Color.FromArgb(0x3D, 0x8B, 0xF2);
    public static Color AccentHover { get; } = Color.FromArgb(0x5A, 0x9E, 0xF5);
    public static Color AccentText { get; } = Color.White;
    public static Color Danger { get; } = Color.FromArgb(0xE0, 0x4F, 0x4F);
    public static Color Warning { get; } = Color.FromArgb(0xE8, 0x9B, 0x2F);
    public static Color Success { get; } = Color.FromArgb(0x3F, 0xB9, 0x6B);

    /// <summary>
    /// Each font is created once and shared by every control that uses it, so no caller may dispose
    /// one.
    /// </summary>
    public static Font Body { get; } = new("Segoe UI", 9.5f);
    public static Font BodyBold { get; } = new("Segoe UI", 9.5f, FontStyle.Bold);
    public static Font Caption { get; } = new("Segoe UI", 8.5f);
    public static Font Heading { get; } = new("Segoe UI", 13f, FontStyle.Bold);
    public static Font CodeSmall { get; } = new("Consolas", 14f, FontStyle.Bold);

    public static Button PrimaryButton(string text) => MakeButton(text, Accent, AccentText);

    public static Button SecondaryButton(string text) => MakeButton(text, SurfaceRaised, Text);

    public static Button DangerButton(string text) => MakeButton(text, Danger, Color.White);

    public static TextBox Input(int maxLength)
    {
        var box = Style(new TextBox());
        // A maxLength of zero or less keeps the TextBox default limit.
        if (maxLength > 0)
            box.MaxLength = maxLength;
        return box;
    }

    /// <summary>
    /// Returns the same instance it was given, so it can wrap a constructor inside a field
    /// initializer.
    /// </summary>
    public static T Style<T>(T box) where T : TextBoxBase
    {
        box.BackColor = SurfaceRaised;
        box.ForeColor = Text;
        box.Font = Body;
        box.BorderStyle = BorderStyle.FixedSingle;
        return box;
    }

    public static T ApplyDark<T>(T strip) where T : ToolStrip
    {
        strip.Renderer = new DarkRenderer();
        strip.BackColor = Surface;
        strip.ForeColor = Text;
        return strip;
    }

    private static Button MakeButton(string text, Color back, Color fore)
    {
        var button = new Button
        {
            Text = text, Height = 30, AutoSize = false, FlatStyle = FlatStyle.Flat,
            BackColor = back, ForeColor = fore, Font = Body, UseVisualStyleBackColor = false,
            Cursor = Cursors.Hand
        };
        // A flat border in the background colour shows no outline. Only secondary buttons get a
        // visible Border outline.
        button.FlatAppearance.BorderColor = back == SurfaceRaised ? Border : back;
        // Width is the text width plus 24, with 80 as the minimum: text measuring 40 px gives 80,
        // and text measuring 100 px gives 124.
        button.Width = Math.Max(80, TextRenderer.MeasureText(text, Body).Width + 24);
        return button;
    }

    private sealed class DarkRenderer() : ToolStripProfessionalRenderer(new DarkColors())
    {
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items draw in TextMuted, enabled ones in Text.
            e.TextColor = e.Item.Enabled ? Text : TextMuted;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = Text;
            base.OnRenderArrow(e);
        }
    }

    private sealed class DarkColors : ProfessionalColorTable
    {
        /// <summary>
        /// Begin, middle and end share one colour, so each gradient draws as a flat fill.
        /// </summary>
        public override Color ToolStripGradientBegin => Surface;
        public override Color ToolStripGradientMiddle => Surface;
        public override Color ToolStripGradientEnd => Surface;
        public override Color ToolStripDropDownBackground => SurfaceRaised;
        public override Color ToolStripBorder => Border;
        public override Color MenuBorder => Border;
        public override Color MenuItemBorder => Accent;
        public override Color MenuItemSelected => Border;
        public override Color MenuItemSelectedGradientBegin => Border;
        public override Color MenuItemSelectedGradientEnd => Border;
        public override Color MenuItemPressedGradientBegin => SurfaceRaised;
        public override Color MenuItemPressedGradientEnd => SurfaceRaised;
        public override Color ButtonSelectedHighlight => Border;
        public override Color ButtonSelectedGradientBegin => Border;
        public override Color ButtonSelectedGradientEnd => Border;
        public override Color ButtonPressedGradientBegin => Accent;
        public override Color ButtonPressedGradientEnd => Accent;
        public override Color ButtonCheckedGradientBegin => Accent;
        public override Color ButtonCheckedGradientEnd => Accent;
        public override Color ImageMarginGradientBegin => SurfaceRaised;
        public override Color ImageMarginGradientMiddle => SurfaceRaised;
        public override Color ImageMarginGradientEnd => SurfaceRaised;
        public override Color SeparatorDark => Border;
        public override Color SeparatorLight => Border;
        public override Color StatusStripGradientBegin => Surface;
        public override Color StatusStripGradientEnd => Surface;
    }
}

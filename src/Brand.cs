/*
 * The product's colours and images, and the two painted controls of the settings window. There is
 * no art in the project: the images are plain shapes drawn in code.
 */
using System.Drawing.Drawing2D;

static class Brand
{
    public static readonly Color Teal = Color.FromArgb(0, 122, 128);
    public static readonly Color Cyan = Color.FromArgb(72, 202, 222);
    public static readonly Color Dark = Color.FromArgb(22, 36, 46);
    public static readonly Color Page = Color.FromArgb(244, 247, 248);
    static readonly Color Green = Color.FromArgb(30, 158, 58);

    /// <summary>Made once, so the window and the tray can tell a change by reference.</summary>
    static readonly Icon[] icons = { ToIcon(32, false), ToIcon(32, true) };
    static readonly Icon[] trays = { ToIcon(16, false), ToIcon(16, true) };

    public static Icon Icon(bool active = false) => icons[active ? 1 : 0];
    public static Icon Tray(bool active) => trays[active ? 1 : 0];

    /// <summary>The status picture, teal or green when a technician is connected; a new image each call.</summary>
    public static Image Mark(int size, bool active) => Draw(size, active ? Green : Teal, Color.White);
    public static Image Logo(int size) => Draw(size, Teal, Cyan);
    public static Image AppLogo(int size) => Draw(size, Dark, Cyan);

    /// <summary>A filled disc with a smaller disc in its middle.</summary>
    static Bitmap Draw(int size, Color fill, Color dot)
    {
        var b = new Bitmap(size, size);
        using var g = Graphics.FromImage(b);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var br = new SolidBrush(fill)) g.FillEllipse(br, 1, 1, size - 2, size - 2);
        using (var br = new SolidBrush(dot)) g.FillEllipse(br, size * 0.35f, size * 0.35f, size * 0.3f, size * 0.3f);
        return b;
    }

    static Icon ToIcon(int size, bool active)
    {
        using var b = Draw(size, active ? Green : Teal, Color.White);
        return System.Drawing.Icon.FromHandle(b.GetHicon());
    }
}

/// <summary>An entry of the settings window's dark sidebar: a glyph and the page's name.</summary>
class NavItem : Control
{
    readonly string icon;
    public bool Selected;

    public NavItem(string icon, string text)
    {
        this.icon = icon;
        Text = text;
        ForeColor = Color.White;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var bg = new SolidBrush(Selected ? Color.FromArgb(40, 62, 76) : Brand.Dark)) g.FillRectangle(bg, ClientRectangle);
        var h = ClientSize.Height;
        if (Selected) using (var bar = new SolidBrush(Brand.Cyan)) g.FillRectangle(bar, 0, 0, h / 11, h);
        // The glyph: the icon name's first letter in a ring.
        var ring = new RectangleF(h * 0.4f, h * 0.25f, h * 0.5f, h * 0.5f);
        using (var pen = new Pen(Selected ? Brand.Cyan : Color.Gray, Math.Max(1, h / 30f))) g.DrawEllipse(pen, ring);
        using var f = new Font(Font.FontFamily, Font.Size * 0.75f, FontStyle.Bold);
        TextRenderer.DrawText(g, icon.Substring(0, 1).ToUpperInvariant(), f, Rectangle.Round(ring), ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, Text, Font, new Rectangle((int)(h * 1.2f), 0, ClientSize.Width - (int)(h * 1.2f), h), ForeColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>The white panel a stat sits in on the Status page, with a soft border.</summary>
class Card : Panel
{
    public Card()
    {
        BackColor = Color.White;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Color.FromArgb(222, 228, 232));
        e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }
}

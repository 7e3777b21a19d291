/*
 * --render-pages DIR [SCALE]: draws each page of the settings window into DIR/<page>.png, with the
 * same sample settings and state every time, laid out at SCALE times the size it has on this
 * screen (as on a screen of SCALE times its DPI), to check the pages by eye.
 */
using System.Drawing.Imaging;

static class Audit
{
    /// <summary>Set while rendering: the window shows fixed sample text where it would show this machine's.</summary>
    public static bool Sampling;

    public static void Run(string dir, float scale)
    {
        Sampling = true;
        var s = Settings.Current;
        s.ComputerName = "FRONT-DESK-01";
        s.Server = "https://support.example.com";
        s.DeviceId = "3f2a9c71-8d4e-4b1a-9f60-2c5e7a1b0d93";
        s.DeployedBy = "Example Dental Practice";
        s.Contact = "it@example.com";
        State.Conn = "Connected";
        Compat.dpi *= scale;
        Directory.CreateDirectory(dir);

        using var form = new SettingsForm { StartPosition = FormStartPosition.Manual, Location = Point.Empty };
        form.Scale(new SizeF(scale, scale));
        Enlarge(form, scale, Type.GetType("Mono.Runtime") != null);
        form.Show();
        for (var i = 0; i < form.PageNames.Length; i++)
        {
            form.SelectPage(i);
            Application.DoEvents();
            using var bmp = Render(form.Pages[i]);
            bmp.Save(Path.Combine(dir, form.PageNames[i] + ".png"), ImageFormat.Png);
        }
    }

    /// <summary>
    /// What Scale leaves alone: the fonts controls set themselves (the rest follow the form's), and
    /// under Mono, whose Scale only moves and sizes, the spacing and size limits too.
    /// </summary>
    static void Enlarge(Control c, float k, bool spacing)
    {
        foreach (Control child in c.Controls) Enlarge(child, k, spacing);
        if (c.Parent == null || !ReferenceEquals(c.Font, c.Parent.Font))
            c.Font = new Font(c.Font.FontFamily, c.Font.Size * k, c.Font.Style, c.Font.Unit);
        if (!spacing) return;
        Padding P(Padding p) => new((int)(p.Left * k), (int)(p.Top * k), (int)(p.Right * k), (int)(p.Bottom * k));
        Size S(Size z) => new((int)(z.Width * k), (int)(z.Height * k));
        c.Margin = P(c.Margin);
        c.Padding = P(c.Padding);
        c.MinimumSize = S(c.MinimumSize);
        c.MaximumSize = S(c.MaximumSize);
    }

    /// <summary>Mono's DrawToBitmap paints the control alone: its children are drawn over it, back to front, each clipped to it.</summary>
    static Bitmap Render(Control c)
    {
        var b = new Bitmap(Math.Max(1, c.Width), Math.Max(1, c.Height));
        c.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size));
        using var g = Graphics.FromImage(b);
        for (var i = c.Controls.Count - 1; i >= 0; i--)
            if (c.Controls[i] is { Visible: true } child)
                using (var cb = Render(child)) g.DrawImage(cb, new Rectangle(child.Location, cb.Size));
        return b;
    }
}

/*
 * Issue 11: --render-pages draws every page of the settings window into a picture of its own, at
 * the scale asked.
 */
public class AuditTests : Base
{
    /// <summary>
    /// Kept in alphabetical order because it is compared with the sorted file names, so a page
    /// drawn but not listed here, or listed but not drawn, fails that comparison.
    /// </summary>
    static readonly string[] Pages = { "About", "Advanced", "Security", "Settings", "Status" };

    /// <summary>The box around what is drawn over the page's background.</summary>
    static Rectangle Ink(Bitmap b)
    {
        // Left and top start at the far edges and right and bottom at zero, so the first differing
        // pixel sets all four; a picture that is all background gives a box of negative width
        // (left = Width, right + 1 = 1).
        int l = b.Width, t = b.Height, r = 0, bo = 0;
        for (var y = 0; y < b.Height; y++)
            for (var x = 0; x < b.Width; x++)
                if (b.GetPixel(x, y).ToArgb() != Brand.Page.ToArgb())
                { l = Math.Min(l, x); t = Math.Min(t, y); r = Math.Max(r, x); bo = Math.Max(bo, y); }
        // The +1 makes right and bottom exclusive, so a single differing pixel at (5, 7) gives a
        // 1×1 box at (5, 7).
        return Rectangle.FromLTRB(l, t, r + 1, bo + 1);
    }

    [Fact]
    public void RenderPagesDrawsEachPageAtTheScaleAsked()
    {
        var data = H.NewDataDir("audit");
        string Render(string dir, string scale)
        {
            // An empty scale leaves the program's default, which is the reference the 1.5 run is
            // measured against.
            var p = H.Start(data, $"--render-pages \"{Path.Combine(data, dir)}\" {scale}");
            Assert.True(p.WaitForExit(60000), "--render-pages did not end");
            Assert.Equal(Pages, Directory.GetFiles(Path.Combine(data, dir)).Select(Path.GetFileNameWithoutExtension).OrderBy(n => n));
            return Path.Combine(data, dir);
        }
        var one = Render("out", "");
        var big = Render("big", "1.5");

        var seen = new List<Rectangle>();
        foreach (var n in Pages)
        {
            using var a = new Bitmap(Path.Combine(one, n + ".png"));
            using var b = new Bitmap(Path.Combine(big, n + ".png"));
            // Integer arithmetic: a page 401 pixels wide must come out 601 wide at 1.5 (401 * 3 /
            // 2 = 601).
            Assert.Equal(new Size(a.Width * 3 / 2, a.Height * 3 / 2), b.Size);
            Rectangle ia = Ink(a), ib = Ink(b);
            Assert.True(ia.Width > 100 && ia.Height > 100, n + " shows nothing");
            // Compares the far edges of what is drawn, with 0.1 of room either way around 1.5.
            Assert.InRange(ib.Right / (double)ia.Right, 1.4, 1.6);
            Assert.InRange(ib.Bottom / (double)ia.Bottom, 1.4, 1.6);
            seen.Add(ia);
        }
        // All five boxes must differ, so no two files hold the same layout.
        Assert.Equal(Pages.Length, seen.Distinct().Count());
    }
}

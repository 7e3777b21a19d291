/*
 * The technician's view and hands. StartScreen runs the frame loop of an authorized session: the
 * chosen monitor is captured on DesktopWorker.Capture, scaled, sent as a JPEG and paced by the fps
 * and any bandwidth limit; in low bandwidth the Lb figures apply, the quality follows the byte
 * budget and nothing is sent while the screen is still. Input plays the technician's mouse and key
 * messages on DesktopWorker.Input through SendInput.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;

static partial class Link
{
    static int screenRun;
    static readonly ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    /// <summary>Starts the frame loop; it stops when the session ends or a later session starts its own.</summary>
    static void StartScreen()
    {
        int run = Interlocked.Increment(ref screenRun);
        _ = Task.Run(() => Frames(run));
    }

    static async Task Frames(int run)
    {
        int lbQuality = Opts.LbQualityStart;
        byte[] last = null;
        while (Authorized && run == screenRun)
        {
            long start = Environment.TickCount64;
            bool lowBw = Opts.LowBw;
            int fps = lowBw ? Math.Min(Opts.Fps, Opts.LbMaxFps) : Opts.Fps, bytes = 0;
            if (!lowBw) last = null;
            if (!Opts.FilesOnly)
            {
                int scale = lowBw ? Opts.LbScale : Opts.Scale;
                int quality = lowBw ? lbQuality : Opts.Quality != 0 ? Opts.Quality : Settings.Current.Quality;
                bool cursor = Opts.Cursor;
                (int W, int H, byte[] Jpeg, byte[] Pixels) f;
                // A failed capture (say, while a desktop cannot be read) is logged and tried again a second later.
                try { f = await DesktopWorker.Capture.Run(() => Grab(scale, quality, cursor, lowBw)); }
                catch (Exception ex) { Log.Write("screen capture: " + ex.Message); await Task.Delay(1000); continue; }
                if (last == null || !f.Pixels.AsSpan().SequenceEqual(last))
                {
                    last = f.Pixels;
                    bytes = f.Jpeg.Length;
                    await SendJson(new { t = "frame", w = f.W, h = f.H, d = Convert.ToBase64String(f.Jpeg) });
                    if (lowBw)
                        lbQuality = Math.Max(Opts.LbQualityMin, Math.Min(Opts.LbQualityMax,
                            lbQuality + (bytes * fps > Opts.LbBudgetBytesPerSec ? -2 : 1)));
                }
            }
            // The next frame waits out the frame interval and, with a limit set, the time the bytes take at it.
            long wait = Math.Max(1000 / fps, Opts.BudgetKBps > 0 ? bytes / Opts.BudgetKBps : 0) - (Environment.TickCount64 - start);
            if (wait > 0) await Task.Delay((int)wait);
        }
    }

    static Rectangle Shown()
    {
        var all = Screen.AllScreens;
        int i = Mon.Index;
        return (i >= 0 && i < all.Length ? all[i] : Screen.PrimaryScreen).Bounds;
    }

    /// <summary>One picture of the shown monitor as JPEG; with pixels, its scaled pixels too.</summary>
    static (int W, int H, byte[] Jpeg, byte[] Pixels) Grab(int scale, int quality, bool cursor, bool pixels)
    {
        Rectangle b = Shown();
        using var shot = new Bitmap(b.Width, b.Height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(shot))
        {
            g.CopyFromScreen(b.Location, Point.Empty, b.Size);
            if (cursor)
            {
                Point p = Cursor.Position;
                Cursors.Default.Draw(g, new Rectangle(p.X - b.X, p.Y - b.Y, Cursors.Default.Size.Width, Cursors.Default.Size.Height));
            }
        }
        using var scaled = scale == 100 ? null : new Bitmap(shot, Math.Max(1, b.Width * scale / 100), Math.Max(1, b.Height * scale / 100));
        Bitmap pic = scaled ?? shot;
        using var ms = new MemoryStream();
        using var ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
        pic.Save(ms, jpeg, ep);
        byte[] px = null;
        if (pixels)
        {
            var data = pic.LockBits(new Rectangle(Point.Empty, pic.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            px = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, px, 0, px.Length);
            pic.UnlockBits(data);
        }
        return (pic.Width, pic.Height, ms.ToArray(), px);
    }

    // ---- input ----

    [DllImport("user32.dll", SetLastError = true)]
    static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)]
    struct INPUT { public uint type; public INPUTUNION u; }
    [StructLayout(LayoutKind.Explicit)]
    struct INPUTUNION { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
    [StructLayout(LayoutKind.Sequential)]
    struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }
    [StructLayout(LayoutKind.Sequential)]
    struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }

    /// <summary>Plays a "mouse" or "key" message; x and y are fractions of the shown monitor.</summary>
    static void Input(string t, JsonElement e)
    {
        const uint MOVE = 0x1, WHEEL = 0x800, VIRTUALDESK = 0x4000, ABSOLUTE = 0x8000;
        const uint EXTENDEDKEY = 0x1, KEYUP = 0x2;
        if (t == "key")
        {
            int vk = e.GetProperty("vk").GetInt32();
            // Arrows, the navigation block, the Windows keys, right Ctrl/Alt, NumLock and Divide are extended keys.
            bool ext = vk is (>= 0x21 and <= 0x2E) or 0x5B or 0x5C or 0x5D or 0x6F or 0x90 or 0xA3 or 0xA5;
            uint kf = (ext ? EXTENDEDKEY : 0) | (e.TryGetProperty("up", out var up) && up.GetBoolean() ? KEYUP : 0);
            var key = new INPUT { type = 1, u = new INPUTUNION { ki = new KEYBDINPUT { wVk = (ushort)vk, dwFlags = kf } } };
            DesktopWorker.Input.Post(() => SendInput(1, new[] { key }, Marshal.SizeOf<INPUT>()));
            return;
        }
        double x = e.GetProperty("x").GetDouble(), y = e.GetProperty("y").GetDouble();
        string a = e.GetProperty("a").GetString();
        // Down flags are 2 (left), 8 (right) and 0x20 (middle); each up flag is twice its down flag.
        uint button = (e.TryGetProperty("b", out var b) ? b.GetString() : "left") switch { "right" => 0x8u, "middle" => 0x20u, _ => 0x2u };
        uint flags = MOVE | VIRTUALDESK | ABSOLUTE | a switch { "down" => button, "up" => button * 2, "wheel" => WHEEL, _ => 0u };
        int wheel = a == "wheel" && e.TryGetProperty("d", out var d) ? d.GetInt32() : 0;
        DesktopWorker.Input.Post(() =>
        {
            // Absolute positions run 0..65535 over the whole virtual desktop.
            Rectangle s = Shown(), v = SystemInformation.VirtualScreen;
            var mouse = new INPUT { type = 0, u = new INPUTUNION { mi = new MOUSEINPUT {
                dx = (int)((s.X - v.X + x * s.Width) * 65535 / v.Width),
                dy = (int)((s.Y - v.Y + y * s.Height) * 65535 / v.Height),
                mouseData = (uint)wheel, dwFlags = flags } } };
            SendInput(1, new[] { mouse }, Marshal.SizeOf<INPUT>());
        });
    }
}

/*
 * Follows this computer's clipboard with a timer on the UI thread. During an authorized session a
 * change is noticed by comparing what the clipboard holds with what it held at the last look:
 * copied text goes to the technician, and copied files are offered through Files, while Opts.R2C
 * is on. What was there when the session began and what the technician just put there are not sent
 * back. Text from the technician is put on the clipboard while Opts.C2R is on.
 */

/// <summary>Clipboard text both ways, and copied files offered to the technician.</summary>
internal static class ClipSync
{
    /// <summary>What the clipboard held at the last look ("files:" and the list, or the text);
    /// null outside a session, so the first look in one only takes note.</summary>
    static string? last;

    /// <summary>Called on the UI thread, which owns the clipboard.</summary>
    public static void Start()
    {
        var timer = new System.Windows.Forms.Timer { Interval = 500 };
        timer.Tick += (_, _) => Poll();
        timer.Start();
    }

    static void Poll()
    {
        if (!Link.Authorized) { last = null; return; }
        try
        {
            bool files = Clipboard.ContainsFileDropList();
            var now = files ? "files:" + string.Join("|", Clipboard.GetFileDropList().Cast<string>())
                : Clipboard.ContainsText() ? Clipboard.GetText() : "";
            if (now == last) return;
            bool first = last == null;
            last = now;
            if (first || !Opts.R2C) return;
            if (files) Files.OfferClipboardFiles();
            else if (now != "") Link.SendJson(new { t = "clip", text = now });
        }
        catch (Exception ex) { Log.Write("clipboard: " + ex.Message); }
    }

    /// <summary>Text the technician copied; put on this clipboard only while Opts.C2R is on.</summary>
    public static void FromTech(string text)
    {
        if (!Opts.C2R) return;
        Ui.Host.BeginInvoke(new Action(() =>
        {
            try
            {
                Clipboard.SetText(text);
                last = text;
            }
            catch (Exception ex) { Log.Write("clipboard: " + ex.Message); }
        }));
    }
}

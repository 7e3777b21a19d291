/*
 * Holds the technician's options for the current connection in static volatile fields, which other
 * threads read without locking. Reset restores every option to its default. Apply overwrites only
 * the options present in a JSON message, snapping each to its allowed values, then passes the
 * sound setting to Audio and logs the result. The Lb constants are the low-bandwidth figures, and
 * Apply's log text quotes three of them.
 */
using System.Text.Json;

// The options the technician picked for the current connection.
internal static class Opts
{
    public static volatile bool C2R;
    public static volatile bool R2C;
    public static volatile bool LowBw;
    public static volatile int BudgetKBps;
    public static volatile bool FilesOnly;
    public static volatile bool Sound;

    public const int LbScale = 50;
    public const int LbMaxFps = 5;
    public const int LbQualityStart = 30;
    public const int LbQualityMin = 15;
    public const int LbQualityMax = 35;
    public const int LbBudgetBytesPerSec = 300000;

    public static void Reset()
    {
        Scale = 100;
        Quality = 0;
        Fps = 10;
        Cursor = true;
        C2R = false;
        R2C = false;
        LowBw = false;
        Sound = false;
        FilesOnly = false;
        BudgetKBps = 0;
        // Reset also sets Mon.Index to -1.
        Mon.Index = -1;
    }

    public static void Apply(JsonElement e)
    {
        // Only the listed steps are accepted; anything else falls back to the default.
        if (e.TryGetProperty("res", out JsonElement res) && res.TryGetInt32(out int resValue))
            Scale = resValue is 35 or 50 or 75 or 100 ? resValue : 100;
        // A missing or non-integer property leaves the current value alone, whereas an integer
        // outside the list resets it. For example, q 90 becomes 0, which the log shows as
        // "default".
        if (e.TryGetProperty("q", out JsonElement q) && q.TryGetInt32(out int qValue))
            Quality = qValue is 35 or 55 or 80 or 85 ? qValue : 0;
        if (e.TryGetProperty("fps", out JsonElement fps) && fps.TryGetInt32(out int fpsValue))
            Fps = fpsValue is 5 or 10 or 15 or 30 ? fpsValue : 10;
        // The on/off flags treat any non-zero integer as on.
        if (e.TryGetProperty("cur", out JsonElement cur) && cur.TryGetInt32(out int curValue))
            Cursor = curValue != 0;
        if (e.TryGetProperty("c2r", out JsonElement c2r) && c2r.TryGetInt32(out int c2rValue))
            C2R = c2rValue != 0;
        if (e.TryGetProperty("r2c", out JsonElement r2c) && r2c.TryGetInt32(out int r2cValue))
            R2C = r2cValue != 0;
        if (e.TryGetProperty("lb", out JsonElement lb) && lb.TryGetInt32(out int lbValue))
            LowBw = lbValue != 0;
        // Accepted range is 50 to 20000 inclusive; 40 or 25000 become 0, which skips the log line
        // below.
        if (e.TryGetProperty("bw", out JsonElement bw) && bw.TryGetInt32(out int bwValue))
            BudgetKBps = bwValue >= 50 && bwValue <= 20000 ? bwValue : 0;
        // This logs whenever a budget is set, even if this message carried no "bw".
        if (BudgetKBps > 0)
            Log.Write($"bandwidth limit {BudgetKBps} KB/s requested by the technician");
        if (e.TryGetProperty("fo", out JsonElement fo) && fo.TryGetInt32(out int foValue))
            FilesOnly = foValue != 0;
        if (e.TryGetProperty("snd", out JsonElement snd) && snd.TryGetInt32(out int sndValue))
            Sound = sndValue != 0;

        // Sound reaches Audio only when Link.Authorized is also true. The call runs on every
        // Apply, whether or not "snd" was present.
        Audio.Update(Sound && Link.Authorized, LowBw);

        // LbBudgetBytesPerSec / 1000 is integer division, so 300000 shows as 300 KB/s.
        string lowBw = LowBw
            ? " LOW BANDWIDTH mode on (picture " + LbScale + "%, up to " + LbMaxFps + " fps, about "
              + (LbBudgetBytesPerSec / 1000) + " KB/s, nothing sent while the screen is still),"
            : "";
        Log.Write($"connection options:{lowBw} size {Scale}%, quality {(Quality == 0 ? "default" : Quality.ToString())}, {Fps} fps, pointer {(Cursor ? "drawn" : "hidden")}, clipboard to PC {(C2R ? "on" : "off")}, from PC {(R2C ? "on" : "off")}{(FilesOnly ? ", FILES ONLY (no screen pictures)" : "")}");
    }

    /// <summary>
    /// Although declared last, these initializers run before any member of Opts is first used, so
    /// the defaults 100, 0, 10 and true hold before any call to Reset or Apply.
    /// </summary>
    public static volatile int Scale = 100;
    public static volatile int Quality = 0;
    public static volatile int Fps = 10;
    public static volatile bool Cursor = true;
}

/*
 * Runs the program as separate processes on the X display and works it as a person would, through
 * the tray menu and by starting it a second time. Viewable asks xwininfo about a window by its
 * title and checks for IsViewable, so a window that exists but is hidden counts as not shown.
 */
using System.Diagnostics;

public class ProgramTests : Base
{
    static bool Viewable(string title)
    {
        var p = Process.Start(new ProcessStartInfo("xwininfo", $"-name \"{title}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o.Contains("IsViewable");
    }

    [Fact]
    public void TheTrayMenuOpensTheWindowAndExitAsksThenEnds()
    {
        var data = H.NewDataDir("tray");
        // The data folder starts with a settings file holding a device id, a secret and the test
        // server.
        File.WriteAllText(Path.Combine(data, "settings.json"), JsonSerializer.Serialize(new { DeviceId = "x", DeviceSecret = "y", Server = H.Server }));
        // trayer provides a tray on the display where the program's icon can sit.
        var tray = Process.Start("trayer", "--edge top --align right --width 10 --height 24");
        var p = H.Start(data, "--background");
        try
        {
            Assert.True(H.LogHas(data, "started as Legacy"));
            Thread.Sleep(1000);
            var panel = X.Find("panel");
            // The icon is clicked 12 pixels in from the panel's right and top edges.
            int x = panel.Right - 12, y = panel.Y + 12;
            // A right click (button 3) opens the menu. A left click 100 pixels to the left then
            // picks item 0, 1 or 2 by its offset below the icon.
            void Menu(int item) { X.Click(x, y, 3); X.Click(x - 100, y + new[] { 11, 34, 63 }[item]); }
            Menu(0);
            Assert.True(H.Until(() => Viewable("RalriTra Streamer")));
            Menu(1);
            X.Click("OK");     // "Chat is available while a technician is connected."
            Assert.DoesNotContain("RalriTra - chat with your technician", X.Names());
            Menu(2);
            X.Click("Yes");
            Assert.True(p.WaitForExit(10000));
            Assert.True(H.LogHas(data, "exit chosen from the tray menu"));
        }
        finally { H.Kill(p); H.Kill(tray); }
    }

    [Fact]
    public void ASecondStartBringsTheFirstWindowUpInsteadOfRunningTwice()
    {
        var data = H.NewDataDir("second");
        File.WriteAllText(Path.Combine(data, "settings.json"), JsonSerializer.Serialize(new { DeviceId = "x", DeviceSecret = "y", Server = H.Server }));
        var first = H.Start(data, "--background");
        try
        {
            Assert.True(H.LogHas(data, "started as Legacy"));
            Assert.False(Viewable("RalriTra Streamer"));
            var second = H.Start(data);
            // The second start must end within 10 seconds and bring up the first copy's window.
            // The log must still hold a single "started as Legacy" line.
            Assert.True(second.WaitForExit(10000));
            Assert.True(H.Until(() => Viewable("RalriTra Streamer")));
            Assert.False(first.HasExited);
            Assert.Single(H.LogText(data).Split('\n'), l => l.Contains("started as Legacy"));
        }
        finally { H.Kill(first); }
    }
}

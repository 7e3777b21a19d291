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
            Assert.True(second.WaitForExit(10000));
            Assert.True(H.Until(() => Viewable("RalriTra Streamer")));
            Assert.False(first.HasExited);
            Assert.Single(H.LogText(data).Split('\n'), l => l.Contains("started as Legacy"));
        }
        finally { H.Kill(first); }
    }
}

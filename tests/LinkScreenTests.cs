/*
 * The technician's screen and input, and the server's commands, through the link and the stand-in
 * server; what the Win32 stand-in and the stubs/bin programs were given is read from their logs.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

public class LinkScreenTests : Base
{
    /// <summary>
    /// Reads the log file whose path an environment variable names. It gives an empty string while
    /// the variable is unset or the file does not exist yet.
    /// </summary>
    static string Read(string env) => File.Exists(Environment.GetEnvironmentVariable(env)) ? File.ReadAllText(Environment.GetEnvironmentVariable(env)) : "";
    /// <summary>
    /// Polls until the log holds the text, so a line written a little later still counts.
    /// </summary>
    static bool Logged(string env, string text) => H.Until(() => Read(env).Contains(text));
    static void Cmd(string id, string c) => H.Push(id, new { t = "cmd", c });

    [Fact]
    public void FramesComeAtTheAskedScaleAndStopWithTheSession()
    {
        var id = H.BeginSession();
        Rectangle s = Screen.PrimaryScreen.Bounds;
        try
        {
            // after marks the last message already sent, so Next only looks at what comes after
            // the options.
            int after = H.Last(id);
            H.Push(id, new { t = "opts", res = 75, q = 35 });
            JsonElement f = default;
            // Frames taken before the options came may still be on their way.
            Assert.True(H.Until(() => (f = H.Next(id, "frame", ref after)).GetProperty("w").GetInt32() == s.Width * 3 / 4));
            // The frame's d field is a base64 image. Its decoded size must match the scaled screen
            // and the frame's own h.
            using (var img = Image.FromStream(new MemoryStream(Convert.FromBase64String(f.GetProperty("d").GetString()))))
                Assert.Equal((s.Width * 3 / 4, s.Height * 3 / 4, s.Height * 3 / 4), (img.Width, img.Height, f.GetProperty("h").GetInt32()));

            // Low bandwidth: the Lb picture size, and nothing more while the screen is still.
            H.Push(id, new { t = "opts", lb = 1 });
            Assert.True(H.Until(() => H.Next(id, "frame", ref after).GetProperty("w").GetInt32() == s.Width * Opts.LbScale / 100));
            // After a short settle, no frame may arrive for 1.5 seconds while the screen stays
            // unchanged.
            Thread.Sleep(500);
            Assert.Empty(H.Sent(id, "frame", H.Last(id), 1500));
        }
        finally { H.EndSession(); }
        // Once the session has ended, a further second with no frames shows that capture stopped
        // with it.
        Thread.Sleep(500);
        Assert.Empty(H.Sent(id, "frame", H.Last(id), 1000));
    }

    [Fact]
    public void AMouseClickIsPlayed()
    {
        var id = H.BeginSession();
        try
        {
            H.Push(id, new { t = "mouse", x = 0.5, y = 0.25, a = "down", b = "left" });
            H.Push(id, new { t = "mouse", x = 0.5, y = 0.25, a = "up", b = "left" });
            // Absolute over the virtual desktop (0..65535), moved there with the left button down, then up.
            Assert.True(Logged("DALNELIO_WIN32_LOG", "SendInput mouse x=32767 y=16383 data=0 flags=c003\nSendInput mouse x=32767 y=16383 data=0 flags=c005"));
        }
        finally { H.EndSession(); }
    }

    [Fact]
    public void RenamePolicyWakeOnLanAndRebootDoTheirPart()
    {
        var id = H.Linked();
        // The test expects the wake packet on loopback port 9. The 10-second timeout makes Receive
        // fail instead of hanging.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9));
        udp.Client.ReceiveTimeout = 10000;
        // The name is sent with spaces and a tab, and the saved name is expected to be Desk01,
        // with every whitespace character dropped.
        Cmd(id, "rename:  Desk\t01 ");
        Cmd(id, "policy:{\"IdleMinutes\":45}");
        Cmd(id, "wol:aa-bb-cc-dd-ee-ff|127.0.0.1");
        Cmd(id, "reboot");

        Assert.True(H.Until(() => H.SavedSettings(Settings.Dir).GetProperty("ComputerName").GetString() == "Desk01"));
        // The policy both locks IdleMinutes and sets it to 45.
        Assert.True(H.Until(() => Settings.IsLocked("IdleMinutes")));
        Assert.Equal(45, Settings.Current.IdleMinutes);
        IPEndPoint from = null;
        byte[] packet = udp.Receive(ref from);
        // A wake packet is six 0xFF bytes followed by the MAC sixteen times: 6 + 16 × 6 = 102
        // bytes. Its last byte is the MAC's final 0xFF.
        Assert.Equal(102, packet.Length);
        Assert.Equal(new byte[] { 255, 255, 255, 255, 255, 255, 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF }, packet.Take(12));
        Assert.Equal(0xFF, packet[101]);
        Assert.True(Logged("DALNELIO_STUB_LOG", "shutdown.exe /r /t 60 /c RalriTra support is restarting this computer in 60 seconds"));
        // An empty policy unlocks IdleMinutes again for later tests.
        Cmd(id, "policy:{}");
        Assert.True(H.Until(() => !Settings.IsLocked("IdleMinutes")));
    }

    [Fact]
    public void TheAgentSetsASafeModeBootAndAPlainRebootClearsIt()
    {
        static string Bcd()
        {
            using var p = Process.Start(new ProcessStartInfo("bcdedit.exe", "/enum") { UseShellExecute = false, RedirectStandardOutput = true });
            return p.StandardOutput.ReadToEnd();
        }
        // Commands run as the agent here. The finally sets Legacy back for the tests that expect
        // it.
        Role.Mode = Mode.Agent;
        try
        {
            Commands.Run("safemode-reboot");
            Assert.True(SafeBoot.Marked);
            // bcdedit is read back to show the network safeboot entry set, and gone again after
            // the plain reboot.
            Assert.Contains("safeboot                network", Bcd());
            Assert.True(Logged("DALNELIO_STUB_LOG", "computer in safe mode in 60 seconds"));
            Commands.Run("reboot");
            Assert.False(SafeBoot.Marked);
            Assert.DoesNotContain("safeboot", Bcd());
        }
        finally { Role.Mode = Mode.Legacy; }
    }

    [Fact]
    public void RestartStreamerStartsTheProgramAgainAndEnds()
    {
        string data = H.NewDataDir("restart"), id = null;
        // A separate copy with its own data folder and name, so restarting it leaves this test
        // process alone.
        var p = H.Start(data, $"--server {H.Server} --key {H.Key} --name restart-pc --background");
        try
        {
            // Finds the new device by its name once it shows online, waiting up to 30 seconds.
            Assert.True(H.Until(() => (id = H.Get("/api/devices").EnumerateArray()
                .Where(d => d.GetProperty("name").GetString() == "restart-pc" && d.GetProperty("online").GetBoolean())
                .Select(d => d.GetProperty("id").GetString()).FirstOrDefault()) != null, 30000));
            Cmd(id, "restart-streamer");
            Assert.True(p.WaitForExit(15000));
            // Two "started as" lines in that copy's log mean a second copy began.
            Assert.True(H.Until(() => Regex.Matches(H.LogText(data), "started as").Count == 2, 30000));
        }
        finally
        {
            // Entries in /proc/<pid>/environ end with a NUL. The "\0" therefore matches this data
            // folder exactly and not a longer path that starts with it.
            H.Kill(p);
            // The copy started again (by cmd.exe) is known by its data folder.
            foreach (var dir in Directory.GetDirectories("/proc"))
                try { if (File.ReadAllText(dir + "/cmdline").Contains("DalneLio.exe") && File.ReadAllText(dir + "/environ").Contains("DALNELIO_DATA=" + data + "\0")) H.Kill(Process.GetProcessById(int.Parse(Path.GetFileName(dir)))); }
                catch { }
        }
    }
}

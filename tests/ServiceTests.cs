/*
 * The service version as the README starts it: the service (which starts the agent) and the tray
 * companion, each its own process, against the stand-in server. The companion's window is read and
 * used on the X display, as a person would.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

public sealed class ServiceVersion : IDisposable
{
    /// <summary>
    /// One data folder is shared by the service, the agent it starts and the companion.
    /// </summary>
    public readonly string Data = H.NewDataDir("svc");
    public readonly Process Service, Ui;
    /// <summary>The companion said it waits for the service before the service was started.</summary>
    public readonly bool Waited;

    public ServiceVersion()
    {
        H.Init();
        // Each process gets a temp folder inside the data folder.
        var env = new Dictionary<string, string> { ["TMPDIR"] = Directory.CreateDirectory(Path.Combine(Data, "tmp")).FullName };
        // The settings begin with a name and a pending deploy for the test server and key, but no
        // DeviceId; Id waits until one is saved.
        File.WriteAllText(Path.Combine(Data, "settings.json"), JsonSerializer.Serialize(new {
            ComputerName = "svc-pc", PendingDeploy = Deploy.ToJson(new DeployCfg(H.Server, H.Key, "", "", "")) }));
        // The companion starts before the service, so Waited can record that its waiting window
        // was shown first.
        Ui = H.Start(Data, "--ui", env: env);
        Waited = H.Until(() => X.Names().Contains("Waiting for the streamer service..."));
        Service = H.Start(Data, "--service", env: env);
    }

    /// <summary>
    /// Polls the saved settings for up to 30 seconds for a non-empty DeviceId, and returns "" if
    /// none appears in that time.
    /// </summary>
    public string Id
    {
        get
        {
            string id = "";
            H.Until(() => H.SavedSettings(Data).TryGetProperty("DeviceId", out var e) && (id = e.GetString()) != "", 30000);
            return id;
        }
    }

    /// <summary>
    /// line is used as a regular expression over the whole service.log. Tests therefore compare
    /// counts taken before and after an action.
    /// </summary>
    public int Count(string line) => Regex.Matches(H.LogText(Data, "service.log"), line).Count;

    public void Dispose()
    {
        Process.Start("kill", "-TERM " + Service.Id).WaitForExit();    // a stop; the service ends the agent
        // The service must exit within 15 seconds of SIGTERM. The companion is killed outright.
        Assert.True(Service.WaitForExit(15000));
        H.Kill(Ui);
    }
}

/// <summary>The X display: the windows' names (a control's text) and places, a person's clicks and keys.</summary>
static class X
{
    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
    [DllImport("libX11.so.6")] static extern int XFlush(IntPtr d);
    [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr d, IntPtr sym);
    [DllImport("libX11.so.6")] static extern IntPtr XStringToKeysym(string s);
    [DllImport("libXtst.so.6")] static extern int XTestFakeMotionEvent(IntPtr d, int screen, int x, int y, IntPtr delay);
    [DllImport("libXtst.so.6")] static extern int XTestFakeButtonEvent(IntPtr d, uint button, bool press, IntPtr delay);
    [DllImport("libXtst.so.6")] static extern int XTestFakeKeyEvent(IntPtr d, uint key, bool press, IntPtr delay);
    static readonly IntPtr d = XOpenDisplay(null);

    /// <summary>
    /// Each window line from xwininfo -root -tree gives a quoted name, a bracketed class, the size
    /// as WxH and the place as +X+Y. Groups 4 and 5 become X and Y, and groups 2 and 3 become width
    /// and height.
    /// </summary>
    static List<(string name, Rectangle r)> Windows()
    {
        var p = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true });
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return Regex.Matches(o, @"""([^""]*)"": \([^)]*\)\s+(\d+)x(\d+)\S*\s+\+(-?\d+)\+(-?\d+)").Cast<Match>()
            .Select(m => (m.Groups[1].Value, new Rectangle(int.Parse(m.Groups[4].Value), int.Parse(m.Groups[5].Value),
                int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value)))).ToList();
    }

    public static List<string> Names() => Windows().Select(w => w.name).ToList();

    /// <summary>
    /// Waits for a window with that exact name and returns the last one listed. A default Rectangle
    /// means it is not shown yet.
    /// </summary>
    public static Rectangle Find(string name)
    {
        Rectangle r = default;
        Assert.True(H.Until(() => (r = Windows().LastOrDefault(w => w.name == name).r) != default), name + " is not shown");
        return r;
    }

    /// <summary>
    /// Clicks the middle of the named window: a 100×30 button at +40+60 is clicked at 90, 75.
    /// </summary>
    public static void Click(string name) { var r = Find(name); Click(r.X + r.Width / 2, r.Y + r.Height / 2); }

    /// <summary>Answers the permission prompt, and waits until it is gone, so the next prompt's button is not this one.</summary>
    public static void Answer(string button) { Click(button); Assert.True(H.Until(() => !Names().Contains(button)), "the prompt is still shown"); }

    /// <summary>
    /// Moves the pointer, then presses and releases the button. The flush sends the events to the
    /// server at once, and the half-second pause lets the window react. Button 1 is the left button
    /// and 3 the right.
    /// </summary>
    public static void Click(int x, int y, uint button = 1)
    {
        XTestFakeMotionEvent(d, -1, x, y, IntPtr.Zero);
        XTestFakeButtonEvent(d, button, true, IntPtr.Zero);
        XTestFakeButtonEvent(d, button, false, IntPtr.Zero);
        XFlush(d);
        Thread.Sleep(500);
    }

    /// <summary>Page i of the settings window, from its sidebar (items 48 px apart below the name).</summary>
    public static void Page(int i) { var r = Find("streamer"); Click(r.X - 67 + 95, r.Y - 38 + 92 + 48 * i + 22); }

    /// <summary>Keys by their X names: "Tab", "Return", or each character of a text.</summary>
    public static void Keys(params string[] keys)
    {
        // A text longer than one character that starts with an uppercase letter is a key name sent
        // as one key. Any other text is typed one character at a time, so "abc12345" is eight keys
        // and "A" is one.
        foreach (var k in keys.SelectMany(k => k.Length > 1 && char.IsUpper(k[0]) ? new[] { k } : k.Select(c => c.ToString())))
        {
            // The named keysym is turned into this display's keycode before it is pressed and
            // released.
            uint code = XKeysymToKeycode(d, XStringToKeysym(k));
            XTestFakeKeyEvent(d, code, true, IntPtr.Zero);
            XTestFakeKeyEvent(d, code, false, IntPtr.Zero);
            XFlush(d);
            Thread.Sleep(50);
        }
        Thread.Sleep(300);
    }
}

public class ServiceTests : Base, IClassFixture<ServiceVersion>
{
    readonly ServiceVersion v;
    public ServiceTests(ServiceVersion v) => this.v = v;

    [Fact]
    public void TheServiceStartsTheAgentWhichConnects()
    {
        Assert.True(H.LogHas(v.Data, "agent started", "service.log"));
        Assert.True(H.LogHas(v.Data, "started as Agent", "streamer.log"));
        // The agent's device must show online on the server within 30 seconds.
        Assert.True(H.Until(() => H.Device(v.Id).GetProperty("online").GetBoolean(), 30000));
    }

    [Fact]
    public void TheCompanionWaitsForTheAgentThenShowsItsState()
    {
        Assert.True(v.Waited);
        // Once connected, the companion shows the agent's state as a window text.
        Assert.True(H.Until(() => X.Names().Contains("Connected - no session"), 30000));
    }

    [Fact]
    public void ASettingAndTheSecurityCodeAreSavedByTheAgentAndShownBack()
    {
        _ = v.Id;       // enrolled first: enrolling saves the settings afresh
        JsonElement Saved() => H.SavedSettings(v.Data);
        // Reads the current value first, so the check holds whichever way the box started.
        bool awake = Saved().GetProperty("KeepAwake").GetBoolean();
        X.Page(1);
        X.Click("Keep this computer awake while the streamer is running");
        Assert.True(H.Until(() => Saved().GetProperty("KeepAwake").GetBoolean() != awake));

        X.Page(2);
        X.Click("Require security code");
        // Tab moves into the code box and then into the confirm box, and the same code is typed
        // into both.
        X.Keys("Tab", "abc12345", "Tab", "abc12345");
        X.Click("Save");
        Assert.True(H.Until(() => Saved().GetProperty("CodeHash").GetString() != ""));
        // nothing typed: the code is kept once the agent's state has told the window there is one
        Assert.True(H.Until(() => { X.Click("Save"); return X.Names().Contains("Security code unchanged."); }));
        // Choosing no password and saving empties the saved hash.
        X.Click("No additional password");
        X.Click("Save");
        Assert.True(H.Until(() => Saved().GetProperty("CodeHash").GetString() == ""));
    }

    [Fact]
    public void ARenameInTheCompanionReachesTheServer()
    {
        var id = v.Id;
        X.Page(0);
        X.Click("Rename");
        X.Keys("desk42", "Return");
        // The new name entered in the companion must appear on the server's device record.
        Assert.True(H.Until(() => H.Device(id).GetProperty("name").GetString() == "desk42"));
    }

    [Fact]
    public void TheTechniciansPromptIsAnsweredInTheCompanion()
    {
        var id = v.Id;
        int after = H.Last(id);
        // Each prompt is answered in the companion's window. The first session is ended before
        // Bob's request, so his comes with no session open.
        H.Push(id, new { t = "session", tech = "Ann" });
        X.Answer("Allow");
        Assert.True(H.Next(id, "session", ref after).GetProperty("ok").GetBoolean());
        H.Push(id, new { t = "end" });
        H.Next(id, "ended", ref after);

        H.Push(id, new { t = "session", tech = "Bob" });
        X.Answer("Deny");
        Assert.Equal("denied", H.Next(id, "session", ref after).GetProperty("why").GetString());
    }

    [Fact]
    public void ChatGoesBothWaysThroughTheAgentAndTheCompanion()
    {
        var id = v.Id;
        int after = H.Last(id);
        H.Push(id, new { t = "session", tech = "Ann" });
        X.Answer("Allow");
        H.Next(id, "session", ref after);
        // A technician's chat message opens the chat window in the companion.
        H.Push(id, new { t = "chat", text = "Hello from Ann", from = "Ann" });
        const string chat = "RalriTra - chat with your technician";
        Assert.True(H.Until(() => X.Names().Contains(chat)));
        // The reply typed there reaches the server as a chat message whose m is "thanks".
        X.Keys("thanks", "Return");
        Assert.Equal("thanks", H.Next(id, "chat", ref after).GetProperty("m").GetString());
        // chatclose makes the chat window go away.
        H.Push(id, new { t = "chatclose" });
        Assert.True(H.Until(() => !X.Names().Contains(chat)));
        H.Push(id, new { t = "end" });
        H.Next(id, "ended", ref after);
    }

    [Fact]
    public void RestartStreamerEndsTheAgentAndTheServiceStartsItAgain()
    {
        var id = v.Id;
        Assert.True(H.Until(() => H.Device(id).GetProperty("online").GetBoolean(), 30000));
        // Counts are taken before the command, so lines from earlier restarts are not counted.
        int ended = v.Count("the agent ended"), started = v.Count("agent started");
        H.Push(id, new { t = "cmd", c = "restart-streamer" });
        // The service log must gain both an end of the agent and a new start.
        Assert.True(H.Until(() => v.Count("the agent ended") > ended && v.Count("agent started") > started, 30000));
        Assert.True(H.Until(() => H.Device(id).GetProperty("online").GetBoolean(), 30000));
    }

    [Fact]
    public void ASecondCompanionBringsTheFirstWindowUp()
    {
        // A second companion with its own data folder, separate from the fixture's.
        var data = H.NewDataDir("ui2");
        var env = new Dictionary<string, string> { ["TMPDIR"] = Directory.CreateDirectory(Path.Combine(data, "tmp")).FullName };
        var first = H.Start(data, "--ui --background", env: env);
        try
        {
            Assert.True(H.LogHas(data, "started as Ui"));
            // Counts windows with this title that are already shown, since the fixture's companion
            // may have one too.
            int windows = X.Names().Count(n => n == "RalriTra Streamer");
            var second = H.Start(data, "--ui", env: env);
            Assert.True(second.WaitForExit(15000));
            // The second start exits, and one more window with the title appears while the first
            // copy keeps running.
            Assert.True(H.Until(() => X.Names().Count(n => n == "RalriTra Streamer") == windows + 1));
            Assert.False(first.HasExited);
        }
        finally { H.Kill(first); }
    }
}

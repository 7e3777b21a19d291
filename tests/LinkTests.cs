/// <summary>
/// Drives the in-process link against the test server: a test pushes messages to its device and
/// reads back what the device sent. Ask sets the permission, pushes a session request with an
/// optional code, answers the prompt on the UI thread when an answer is given, and returns the next
/// session reply. It ends any session it authorized, so each call starts with no session open.
/// Tests that change shared settings, such as the code or IdleMinutes, set them back before they
/// finish.
/// </summary>
public class LinkTests : Base
{
    static JsonElement Ask(string id, int permission, DialogResult? answer, object code = null)
    {
        Settings.Current.Permission = permission;
        int after = H.Last(id);
        H.Push(id, new { t = "session", tech = "Ann", code });
        if (answer is { } a)
        {
            Assert.True(H.Until(() => Ui.Prompt != null), "no prompt");
            H.OnUi(() => { Ui.Prompt.DialogResult = a; Ui.Prompt.Close(); });
        }
        var res = H.Next(id, "session", ref after);
        if (Link.Authorized) H.EndSession();
        return res;
    }

    /// <summary>
    /// Turns a session reply into "ok" or into its why text, such as "denied", "code" or
    /// "cancelled".
    /// </summary>
    static string Why(JsonElement r) => r.GetProperty("ok").GetBoolean() ? "ok" : r.GetProperty("why").GetString();

    [Fact]
    public void ConnectsAndSaysHello()
    {
        var id = H.Linked();
        int after = 0;
        var hello = H.Next(id, "hello", ref after);
        Assert.Equal(SysInfo.Version, hello.GetProperty("ver").GetString());
        Assert.Equal("Connected", State.Conn);
    }

    [Fact]
    public void TheSessionAsksAsThePermissionSays()
    {
        var id = H.Linked();
        Settings.Current.SetCode(null);
        // Permission 0 grants without a prompt; 1 grants only on Yes and treats Ignore, the
        // countdown's result, as a refusal; 2 grants unless No is chosen.
        Assert.Equal("ok", Why(Ask(id, 0, null)));
        Assert.Equal("ok", Why(Ask(id, 1, DialogResult.Yes)));
        Assert.Equal("denied", Why(Ask(id, 1, DialogResult.No)));
        Assert.Equal("denied", Why(Ask(id, 1, DialogResult.Ignore)));   // what the countdown gives
        Assert.Equal("ok", Why(Ask(id, 2, DialogResult.Ignore)));
        Assert.Equal("denied", Why(Ask(id, 2, DialogResult.No)));

        // the technician gives up while the prompt is open: it closes, and nothing starts
        int after = H.Last(id);
        H.Push(id, new { t = "session", tech = "Ann" });
        Assert.True(H.Until(() => Ui.Prompt != null));
        // A cancel that arrives while the prompt is open gets the reply "cancelled", the prompt
        // goes away and no session is authorized.
        H.Push(id, new { t = "cancel" });
        Assert.Equal("cancelled", Why(H.Next(id, "session", ref after)));
        Assert.True(H.Until(() => Ui.Prompt == null));
        Assert.False(Link.Authorized);
    }

    [Fact]
    public void TheSecurityCodeIsRequiredWhenSet()
    {
        var id = H.Linked();
        Settings.Current.SetCode("abc12345");
        // With a code set, a request with no code or a wrong one is refused with "code", and only
        // the exact code passes.
        Assert.Equal("code", Why(Ask(id, 0, null)));
        Assert.Equal("code", Why(Ask(id, 0, null, "abc12346")));
        Assert.Equal("ok", Why(Ask(id, 0, null, "abc12345")));
        Settings.Current.SetCode(null);
    }

    [Fact]
    public void OptionsAreAppliedInASession()
    {
        var id = H.BeginSession();
        H.Push(id, new { t = "opts", res = 50, q = 35, fps = 5, cur = 0 });
        Assert.True(H.LogHas(Settings.Dir, "connection options: size 50%, quality 35, 5 fps, pointer hidden"));
        H.EndSession();
        Assert.Equal(100, Opts.Scale);
    }

    [Fact]
    public void TheIdleTimeoutEndsASession()
    {
        var id = H.BeginSession();
        int after = H.Last(id);
        Settings.Current.IdleMinutes = 1;
        // IdleMinutes 1 is 60 000 ms. Activity 59 000 ms ago must keep the session for the half
        // second watched, and activity 61 000 ms ago must end it with a reason starting "no
        // activity".
        Link.LastActivity = Environment.TickCount64 - 59_000;
        Assert.False(H.Until(() => !Link.Authorized, 500));
        Link.LastActivity = Environment.TickCount64 - 61_000;
        Assert.StartsWith("no activity", H.Next(id, "ended", ref after).GetProperty("why").GetString());
        Settings.Current.IdleMinutes = 30;
    }

    [Fact]
    public void TheStatusPageShowsTheSessionAndItsBytes()
    {
        long before = Settings.Current.TotalSent;
        var id = H.BeginSession("Bea");
        var f = H.OnUi(() => new SettingsForm());
        // A 3000-character notice pushes the sent-byte counter past 3000.
        Link.Notify(new string('x', 3000));
        Assert.True(H.Until(() => State.Sent > 3000));
        H.OnUi(f.ShowFront);
        var labels = H.OnUi(() => H.All(f).OfType<Label>().Select(l => l.Text).ToList());
        Assert.Contains("Bea is connected to this computer", labels);
        Assert.Contains("Bea", labels);
        // At least one label shows a byte count in KB other than zero.
        Assert.Contains(labels, l => l.EndsWith(" KB") && l != "0.0 KB");
        H.EndSession();
        // Bytes sent in the session are added to the lifetime total kept in the settings.
        Assert.True(Settings.Current.TotalSent > before + 3000);
        H.OnUi(f.Dispose);
    }

}

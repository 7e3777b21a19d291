/// <summary>
/// Works the settings window inside this process. Each form is built and changed on the UI thread
/// through H.OnUi. The results are then checked in settings.json, the per-user Run value and a
/// freshly loaded window. Tests start from Settings.Load and put back what they changed, such as
/// proxy, file transfer, code and policy, because later tests share these settings.
/// </summary>
public class SettingsTests : Base
{
    /// <summary>
    /// Returns the first control of type T whose text starts with the given text. First throws when
    /// none matches, which fails the test.
    /// </summary>
    static T Find<T>(Control f, string text) where T : Control => H.All(f).OfType<T>().First(c => c.Text.StartsWith(text));

    /// <summary>
    /// Builds the window, brings it to the front and opens the given page, all on the UI thread.
    /// </summary>
    static SettingsForm Window(int page)
    {
        var f = H.OnUi(() => new SettingsForm());
        H.OnUi(() => { f.ShowFront(); f.SelectPage(page); });
        return f;
    }

    static void Close(Form f) => H.OnUi(f.Dispose);

    // the per-user Run entry, in the key Windows always has
    static object RunEntry() { using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"); return k.GetValue("DalneLio"); }

    [Fact]
    public void EveryControlChangesItsSettingAndIsShownAfterARestart()
    {
        Settings.Load();
        var f = Window(1);
        // CreateSubKey inside RunEntry makes the Run key exist before the box writes to it.
        RunEntry();
        // The box is unchecked and then checked, so its change runs even if it started checked.
        H.OnUi(() => { var box = Find<CheckBox>(f, "Enable auto launch"); box.Checked = false; box.Checked = true; });
        // The Run value is the quoted exe path followed by --background.
        Assert.EndsWith("\" --background", (string)RunEntry());
        H.OnUi(() => {
            Find<CheckBox>(f, "Enable auto launch").Checked = false;
            Find<CheckBox>(f, "Keep this computer awake").Checked = true;
            H.All(f).OfType<NumericUpDown>().First().Value = 90;
            f.SelectPage(2);
            Find<RadioButton>(f, "No permission required").Checked = true;
            Find<CheckBox>(f, "Lock this computer at the end").Checked = true;
            Find<CheckBox>(f, "Lock this computer at the start").Checked = true;
            Find<CheckBox>(f, "Allow file transfer").Checked = false;
            f.SelectPage(3);
            // Only the visible text boxes on page 3 are taken: the first is the proxy host and the
            // second the port.
            var boxes = H.All(f).OfType<TextBox>().Where(t => t.Visible).ToList();
            boxes[0].Text = "proxy.example"; boxes[1].Text = "3128";
            Find<Button>(f, "Apply").PerformClick();
            // Picks the third quality choice, which after the reload is expected to read as
            // Quality 80.
            H.All(f).OfType<ComboBox>().First().SelectedIndex = 2;
        });
        Close(f);

        var saved = H.SavedSettings(Settings.Dir);
        Assert.False(saved.GetProperty("AutoLaunch").GetBoolean());
        // Unchecking auto launch removed the Run value.
        Assert.Null(RunEntry());
        Assert.Equal(3128, saved.GetProperty("ProxyPort").GetInt32());

        // Settings are reloaded from disk into a new window, to show that each value survived.
        Settings.Load();
        f = Window(1);
        H.OnUi(() => {
            Assert.False(Find<CheckBox>(f, "Enable auto launch").Checked);
            Assert.True(Find<CheckBox>(f, "Keep this computer awake").Checked);
            Assert.Equal(90, H.All(f).OfType<NumericUpDown>().First().Value);
            Assert.True(Find<RadioButton>(f, "No permission required").Checked);
            Assert.True(Find<CheckBox>(f, "Lock this computer at the end").Checked);
            Assert.True(Find<CheckBox>(f, "Lock this computer at the start").Checked);
            Assert.False(Find<CheckBox>(f, "Allow file transfer").Checked);
            Assert.Equal("proxy.example", H.All(f).OfType<TextBox>().First(t => t.Text == "proxy.example").Text);
            Assert.Equal(2, H.All(f).OfType<ComboBox>().First().SelectedIndex);
        });
        Close(f);
        Assert.Equal(80, Settings.Current.Quality);
        // Puts back the proxy and file transfer for later tests.
        Settings.Current.ProxyHost = ""; Settings.Current.ProxyPort = 0; Settings.Current.AllowFiles = true; Settings.Save();
    }

    [Fact]
    public void SecurityCodeIsRefusedSetAndRemovedFromTheSecurityPage()
    {
        Settings.Load();
        Settings.RequestCode(null);
        var f = Window(2);
        // Picks the radio, fills the two password boxes, clicks Save and returns the text of the
        // first status label.
        string Save(bool require, string code, string confirm) => H.OnUi(() => {
            Find<RadioButton>(f, require ? "Require security code" : "No additional password").Checked = true;
            var boxes = H.All(f).OfType<TextBox>().Where(t => t.UseSystemPasswordChar).ToList();
            boxes[0].Text = code; boxes[1].Text = confirm;
            Find<Button>(f, "Save").PerformClick();
            return H.All(f).OfType<Label>().First(l => l.Text.StartsWith("Security code") || l.Text.StartsWith("Use 8") || l.Text.StartsWith("The codes")).Text;
        });

        Assert.StartsWith("Use 8 to 20", Save(true, "", ""));
        // Eight letters alone are still refused, and no code is stored.
        Assert.StartsWith("Use 8 to 20", Save(true, "abcdefgh", "abcdefgh"));
        Assert.False(Settings.Current.HasCode);
        Assert.Equal("The codes do not match.", Save(true, "abc12345", "abc12346"));
        Assert.Equal("Security code saved.", Save(true, "abc12345", "abc12345"));
        Settings.Load();
        Assert.True(Settings.Current.CheckCode("abc12345"));
        Assert.False(Settings.Current.CheckCode("abc12346"));
        // The settings file holds no plain copy of the code.
        Assert.DoesNotContain("abc12345", File.ReadAllText(Path.Combine(Settings.Dir, "settings.json")));
        Assert.Equal("Security code removed.", Save(false, "", ""));
        Settings.Load();
        Assert.False(Settings.Current.HasCode);
        Close(f);
    }

    [Fact]
    public void APolicyLocksTheFileSwitchGreyedOutAndUnchanged()
    {
        Settings.Load();
        // The policy names DeviceSecret as well, and the check below shows that it is not applied.
        Commands.Run("policy:{\"AllowFiles\":false,\"DeviceSecret\":\"x\"}");
        Assert.True(Settings.IsLocked("AllowFiles"));
        var f = Window(2);
        H.OnUi(() => {
            var box = Find<CheckBox>(f, "Allow file transfer");
            Assert.False(box.Enabled);
            Assert.False(box.Checked);
            Assert.EndsWith("(set by RalriTra support)", box.Text);
        });
        Close(f);

        // the window's edits over the pipe leave a locked name as it is
        var ui = JsonDocument.Parse("{\"AllowFiles\":true,\"KeepAwake\":false}").RootElement;
        // ApplyFromUi returns the locked names it skipped. AllowFiles stays false while KeepAwake,
        // which is not locked, is open to change.
        Assert.Equal(new[] { "AllowFiles" }, Settings.ApplyFromUi(ui, Settings.Current));
        Assert.False(Settings.Current.AllowFiles);
        Assert.NotEqual("x", Settings.Current.DeviceSecret);

        Commands.Run("policy:{}");
        Assert.False(Settings.IsLocked("AllowFiles"));
        // Unlocks the switch and turns file transfer back on for later tests.
        Settings.Current.AllowFiles = true; Settings.Save();
    }

    [Fact]
    public void TheSnapshotForTheWindowCarriesNoSecret()
    {
        Settings.Load();
        Settings.Current.DeviceSecret = "very-secret";
        Settings.Current.SetCode("abc12345");
        // The snapshot sent to the window leaves out the device secret and the code hash.
        var json = JsonSerializer.Serialize(Settings.Snapshot());
        Assert.DoesNotContain("very-secret", json);
        Assert.DoesNotContain(Settings.Current.CodeHash, json);

        var window = new Settings();
        // Applied to a fresh Settings, the snapshot still gives HasCode true and the same
        // Permission.
        Settings.ApplyFrom(JsonDocument.Parse(json).RootElement, window);
        Assert.True(window.HasCode);
        Assert.Equal(Settings.Current.Permission, window.Permission);
        // Reloads from disk, replacing the secret and code set in memory here.
        Settings.Load();
    }
}

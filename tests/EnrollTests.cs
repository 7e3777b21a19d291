/*
 * Checks the ways a computer enrolls with the test server, and one rename. The setup form must
 * refuse a blank key and then a wrong key before it accepts the right one. On the command line, a
 * refused key leaves no settings file, and an address with no scheme is never reached. A pending
 * deploy configuration in settings.json enrolls the computer, and so does a deploy block written
 * into a copy of the executable. A rename from the status page must reach the server and the saved
 * settings. ByName finds devices on the server by name.
 */
using System.Diagnostics;

public class EnrollTests : Base
{

    /// <summary>
    /// Cast to the nullable type so that FirstOrDefault gives null, not a default JsonElement, when
    /// no device has the name, and callers can use ?. on the result.
    /// </summary>
    static JsonElement? ByName(string name) =>
        H.Get("/api/devices").EnumerateArray().Where(d => d.GetProperty("name").GetString() == name).Cast<JsonElement?>().FirstOrDefault();

    [Fact]
    public void TheSetupFormEnrollsWithTheRightKeyOnly()
    {
        var file = Path.Combine(Settings.Dir, "settings.json");   // this process's identity is the link's: kept
        // The text is kept beforehand. The finally puts it back, or deletes a file that did not
        // exist before, then reloads, so later in-process tests keep the same identity.
        var before = File.Exists(file) ? File.ReadAllText(file) : null;
        try { EnrollFromTheForm(); }
        finally { if (before != null) File.WriteAllText(file, before); else File.Delete(file); Settings.Load(); }
    }

    static void EnrollFromTheForm()
    {
        var f = H.OnUi(() => SetupForm.Create("setup-pc"));
        H.OnUi(f.Show);
        // Fills the first text box with the address and the second with the key, then clicks the
        // form's only button. It waits until the button is enabled again next to a non-empty red
        // label, or until the dialog result is OK. It returns the red label's text, which is empty
        // on success.
        string Connect(string server, string key) {
            var boxes = H.OnUi(() => H.All(f).OfType<TextBox>().ToList());
            H.OnUi(() => { boxes[0].Text = server; boxes[1].Text = key; H.All(f).OfType<Button>().Single().PerformClick(); });
            H.Until(() => H.OnUi(() => H.All(f).OfType<Button>().Single().Enabled && H.All(f).OfType<Label>().Any(l => l.ForeColor == Color.Firebrick && l.Text != "")) || f.DialogResult == DialogResult.OK);
            return H.OnUi(() => H.All(f).OfType<Label>().Single(l => l.ForeColor == Color.Firebrick).Text);
        }
        // A key that is only a space gets the missing-fields message rather than a refusal from
        // the server.
        Assert.Equal("Enter the server address and enrollment key.", Connect(H.Server, " "));
        Assert.Equal("That enrollment key was not accepted.", Connect(H.Server, "wrong"));
        // A refused key leaves the form open for another try.
        Assert.True(f.Visible);
        Assert.Equal("", Connect(H.Server, H.Key));
        Assert.Equal(DialogResult.OK, f.DialogResult);
        var saved = H.SavedSettings(Settings.Dir);
        // The id saved locally must be the one the server gave the device named setup-pc.
        Assert.Equal(ByName("setup-pc")?.GetProperty("id").GetString(), saved.GetProperty("DeviceId").GetString());
        Assert.NotEqual("", saved.GetProperty("DeviceSecret").GetString());
        H.OnUi(f.Dispose);
    }

    [Fact]
    public void TheCommandLineEnrollsWithoutTheForm()
    {
        var data = H.NewDataDir("cmdline");
        var p = H.Start(data, $"--server {H.Server} --key {H.Key} --name cmd-pc");
        // Allows up to 30 seconds for the program to enroll, connect and show as online; the
        // finally kills it whether or not this passes.
        try { Assert.True(H.Until(() => ByName("cmd-pc")?.GetProperty("online").GetBoolean() == true, 30000)); }
        finally { H.Kill(p); }
        Assert.Equal(H.Server, H.SavedSettings(data).GetProperty("Server").GetString());

        data = H.NewDataDir("refused");
        p = H.Start(data, $"--server {H.Server} --key wrong --name refused-pc");
        try { Assert.True(H.LogHas(data, "enroll failed: ")); }
        finally { H.Kill(p); }
        // A refused enrollment must leave no settings file behind.
        Assert.False(File.Exists(Path.Combine(data, "settings.json")));

        // an address without a scheme is reached over HTTPS, which the stand-in does not speak
        data = H.NewDataDir("bare");
        p = H.Start(data, $"--server {H.Server.Substring("http://".Length)} --key {H.Key} --name bare-pc");
        try { Assert.True(H.LogHas(data, "enroll failed: ")); }
        finally { H.Kill(p); }
        // The failed attempt must not have created a device on the server.
        Assert.Null(ByName("bare-pc"));
    }

    [Fact]
    public void ADeployBlockOrAPendingConfigurationEnrollsWithoutAsking()
    {
        var cfg = new DeployCfg(H.Server, H.Key, "pending-group", "Acme IT", "help@acme.example");
        var data = H.NewDataDir("pending");
        // The configuration sits in settings.json as PendingDeploy, next to a computer name, so
        // the program is started with no arguments and still enrolls.
        File.WriteAllText(Path.Combine(data, "settings.json"), JsonSerializer.Serialize(new { PendingDeploy = Deploy.ToJson(cfg), ComputerName = "pending-pc" }));
        var p = H.Start(data);
        try { Assert.True(H.Until(() => ByName("pending-pc")?.GetProperty("online").GetBoolean() == true, 30000)); }
        finally { H.Kill(p); }
        var saved = H.SavedSettings(data);
        // On enrollment the pending entry is emptied and the deployer's name is kept as
        // DeployedBy.
        Assert.Equal("", saved.GetProperty("PendingDeploy").GetString());
        Assert.Equal("Acme IT", saved.GetProperty("DeployedBy").GetString());
        Assert.Equal("pending-group", ByName("pending-pc")?.GetProperty("group").GetString());

        // the same from a copy that carries the block (and is told not to install itself)
        var exe = Path.Combine(H.Bin, "DalneLio-deploy.exe");
        // The with expression copies the record with only the group changed, so a device found in
        // block-group shows that the block in the executable was used.
        Deploy.Write(Path.Combine(H.Bin, "DalneLio.exe"), exe, cfg with { Group = "block-group" });
        // The copy gets a .config file next to it, named after the copied executable.
        File.Copy(Path.Combine(H.Bin, "DalneLio.exe.config"), exe + ".config", true);
        data = H.NewDataDir("block");
        p = H.Start(data, "--no-install", exe);
        try { Assert.True(H.Until(() => H.Get("/api/devices").EnumerateArray().Any(d => d.GetProperty("group").GetString() == "block-group" && d.GetProperty("online").GetBoolean()), 30000)); }
        finally { H.Kill(p); }
    }

    [Fact]
    public void RenamingFromTheStatusPageReachesTheServer()
    {
        var id = H.Linked();
        var f = H.OnUi(() => new SettingsForm());
        H.OnUi(f.ShowFront);
        // BeginInvoke queues the click without holding the test thread, which must go on to find
        // and fill the prompt that the click opens.
        Ui.Host.BeginInvoke(new Action(() => H.All(f).OfType<Button>().First(b => b.Text == "Rename").PerformClick()));
        Form prompt = null;
        // The prompt is found among the open forms by its title.
        Assert.True(H.Until(() => (prompt = H.OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "Computer name"))) != null));
        H.OnUi(() => { prompt.Controls.OfType<TextBox>().Single().Text = "renamed-pc"; prompt.AcceptButton.PerformClick(); });
        Assert.True(H.Until(() => H.Device(id).GetProperty("name").GetString() == "renamed-pc"));
        // The new name must also be saved in the local settings.
        Assert.Equal("renamed-pc", H.SavedSettings(Settings.Dir).GetProperty("ComputerName").GetString());
        H.OnUi(f.Dispose);
    }
}

/*
 * A deploy copy made for the stand-in server installs itself, and --uninstall removes it; with an
 * install folder, a registry and a temp folder of their own.
 */
public sealed class Installation : IDisposable
{
    /// <summary>
    /// Root is a fresh folder for this fixture. Data and Reg are created under it, but Dir is only
    /// a path, so setup has to create the program folder and uninstall is checked by that folder
    /// being gone.
    /// </summary>
    public readonly string Root = H.NewDataDir("install"), Data, Dir, Reg, Setup;
    public readonly Dictionary<string, string> Env;
    /// <summary>
    /// One install serves every test that shares this fixture. A test that uninstalls clears the
    /// flag, so the next Install runs setup again and Dispose does not uninstall a second time.
    /// </summary>
    public bool Installed;

    public Installation()
    {
        H.Init();
        string Sub(string n) => Directory.CreateDirectory(Path.Combine(Root, n)).FullName;
        (Data, Dir, Reg) = (Sub("data"), Path.Combine(Root, "program"), Sub("registry"));
        // Every process started through Run gets these: the install folder, the registry folder, a
        // private temp folder, and the log that the stub programs append to and Stubs reads.
        Env = new() { ["DALNELIO_INSTALL_DIR"] = Dir, ["MONO_REGISTRY_PATH"] = Reg, ["TMPDIR"] = Sub("tmp"),
            ["DALNELIO_STUB_LOG"] = Path.Combine(Root, "stubs.log") };
        string dl = Sub("download");
        // The libraries, native .so files and config are copied next to the deploy copy, so it can
        // run from the download folder alone.
        foreach (var f in Directory.GetFiles(H.Bin, "*.dll").Concat(Directory.GetFiles(H.Bin, "*.so")).Append(Path.Combine(H.Bin, "DalneLio.exe.config")))
            File.Copy(f, Path.Combine(dl, Path.GetFileName(f)));
        Setup = Path.Combine(dl, "DalneLio.exe");
        // The deploy copy is written at Setup from the built exe, carrying the server, key and
        // deployer name.
        Deploy.Write(Path.Combine(H.Bin, "DalneLio.exe"), Setup, new DeployCfg(H.Server, H.Key, "", "Acme IT", ""));
    }

    public string Exe => Path.Combine(Dir, "DalneLio.exe");
    public string Stubs => File.ReadAllText(Path.Combine(Root, "stubs.log"));
    /// <summary>
    /// Registry keys are folders under Reg/LocalMachine, with a key's values in a values.xml inside
    /// its folder, as these tests read them.
    /// </summary>
    public string Key(string k) => Path.Combine(Reg, "LocalMachine", k);

    /// <summary>
    /// The test fails unless the process exits within 60 seconds. The process runs with Data as its
    /// data folder and Env added.
    /// </summary>
    public void Run(string exe, string args = "") => Assert.True(H.Start(Data, args, exe, Env).WaitForExit(60000));

    public void Install() { if (!Installed) Run(Setup); Installed = true; }

    /// <summary>The processes whose command line names the install folder.</summary>
    public List<int> Running() => Directory.GetDirectories("/proc").Where(p => {
        // A process can end between the listing and the read, so a read that throws counts as not
        // running.
        try { return File.ReadAllText(p + "/cmdline").Contains(Dir); } catch { return false; }
    }).Select(p => int.Parse(Path.GetFileName(p))).ToList();

    public void Dispose()
    {
        // Uninstalls only if a test left the program installed. It then waits for every process
        // from the install folder to end and kills any still left.
        if (Installed) Run(Exe, "--uninstall");
        H.Until(() => Running().Count == 0);
        foreach (var p in Running()) H.Kill(System.Diagnostics.Process.GetProcessById(p));
    }
}

public class InstallerTests : Base, IClassFixture<Installation>
{
    readonly Installation i;
    public InstallerTests(Installation i) => this.i = i;

    [Fact]
    public void ADeployCopyInstallsItselfAndTheInstalledCopyRunsEnrolled()
    {
        i.Install();
        Assert.True(File.Exists(i.Exe));
        // The installed copy carries no deploy settings, so Read finds none.
        Assert.Null(Deploy.Read(i.Exe));
        Assert.Contains($"icacls.exe {i.Data} /inheritance:r", i.Stubs);
        Assert.True(Directory.Exists(i.Key("system/currentcontrolset/services/dalneliosvc")));
        Assert.Contains(i.Exe, File.ReadAllText(i.Key("software/microsoft/windows/currentversion/run/values.xml")));
        Assert.True(H.LogHas(i.Data, "started as Agent", "streamer.log"));
        Assert.True(H.LogHas(i.Data, "started as Ui"));
        string id = "";
        // DeviceId is polled for up to 30 seconds until enrolment saves a non-empty value, which
        // is captured in id for the online check.
        Assert.True(H.Until(() => H.SavedSettings(i.Data).TryGetProperty("DeviceId", out var e) && (id = e.GetString()) != "", 30000));
        Assert.True(H.Until(() => H.Device(id).GetProperty("online").GetBoolean()));
        Assert.Equal("Acme IT", H.SavedSettings(i.Data).GetProperty("DeployedBy").GetString());
    }

    [Fact]
    public void StartedFromTheInstallFolderItDoesNotInstallAgain()
    {
        i.Install();
        int Installs() => H.LogText(i.Data).Split('\n').Count(l => l.Contains("installing"));
        // Counts the "installing" lines before the run, so any new one changes the total.
        int installs = Installs();
        // even the deploy copy itself in the installed copy's place, started as the service starts it
        File.Move(i.Exe, i.Exe + ".was");
        File.Copy(i.Setup, i.Exe);
        // The finally restores the installed exe even when the run times out, so later tests and
        // Dispose still find it.
        try { i.Run(i.Exe, "--agent"); }
        finally { File.Delete(i.Exe); File.Move(i.Exe + ".was", i.Exe); }
        Assert.Equal(installs, Installs());
    }

    [Fact]
    public void UninstallRemovesItAll()
    {
        i.Install();
        Assert.True(H.Until(() => i.Running().Count >= 3, 30000));     // the service, the agent, the companion
        i.Run(i.Exe, "--uninstall");
        // Cleared so Dispose skips a second uninstall and a later Install runs setup again.
        i.Installed = false;
        // Waits until the program folder is gone and no process names it.
        Assert.True(H.Until(() => !Directory.Exists(i.Dir) && i.Running().Count == 0, 30000));
        Assert.False(Directory.Exists(i.Key("system/currentcontrolset/services/dalneliosvc")));
        Assert.DoesNotContain(i.Exe, File.ReadAllText(i.Key("software/microsoft/windows/currentversion/run/values.xml")));
    }
}

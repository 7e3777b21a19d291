/*
 * What the tests share: a data folder of their own, the stand-in support server, a technician acting
 * through it, a UI thread for the program's windows, and the program started as its own process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test class derives from this, so the shared setup runs before its first test.
/// </summary>
public abstract class Base
{
    protected Base() => H.Init();
}

public static class H
{
    /// <summary>
    /// Walks up from the test binaries' folder to the first folder that holds stubs/server.
    /// </summary>
    public static readonly string Root = FindRoot();
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The process id in the name gives each test run its own temp folder.
    /// </summary>
    public static readonly string Temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dalnelio-tests-" + Process.GetCurrentProcess().Id)).FullName;
    public static readonly string Updates = Directory.CreateDirectory(Path.Combine(Temp, "updates")).FullName;
    public const string Key = "test-key", InstallCode = "test-code";
    public static string Server { get; private set; }
    static Process server;
    static readonly HttpClient http = new();

    static string FindRoot()
    {
        var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(d.FullName, "stubs", "server"))) d = d.Parent;
        return d.FullName;
    }

    static bool started;
    public static void Init()
    {
        // Runs once per process; test parallelization is switched off above, so calls don't
        // overlap.
        if (started) return;
        started = true;
        // Variables set here are read by in-process code and inherited by every program process
        // that Start launches.
        Environment.SetEnvironmentVariable("DALNELIO_DATA", Directory.CreateDirectory(Path.Combine(Temp, "data")).FullName);
        Environment.SetEnvironmentVariable("DALNELIO_WIN32_LOG", Path.Combine(Temp, "win32.log"));
        Environment.SetEnvironmentVariable("DALNELIO_STUB_LOG", Path.Combine(Temp, "stubs.log"));
        // stubs/bin goes first on the PATH, so commands that the program runs resolve there first;
        // the separator is the Unix colon.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Directory.CreateDirectory(Path.Combine(Temp, "registry")).FullName);
        ServicePointManager.DefaultConnectionLimit = 16;
        // Binding port 0 lets the system pick a free port, which is released again for the server
        // to take.
        int port = FreePort();
        Server = "http://127.0.0.1:" + port;
        server = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(Root, "stubs/server/bin/Debug/net10.0/standin-server.dll")}\" --urls {Server} --key {Key} --code {InstallCode} --updates \"{Updates}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // Standard output is read and dropped so the server never waits on a full pipe.
        server.OutputDataReceived += (_, _) => { };
        server.BeginOutputReadLine();
        AppDomain.CurrentDomain.DomainUnload += (_, _) => { try { server.Kill(); } catch { } };
        // Waits up to 30 seconds for /api/devices to answer with success before the tests go on.
        Until(() => { try { return http.GetAsync(Server + "/api/devices").Result.IsSuccessStatusCode; } catch { return false; } }, 30000);
        StartUiThread();
    }

    static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>Waits for a condition, polling; false when the time runs out.</summary>
    public static bool Until(Func<bool> f, int ms = 15000)
    {
        var sw = Stopwatch.StartNew();
        // Polls every 100 ms, then takes one last look when the time is up, so ms = 0 means a
        // single check.
        while (sw.ElapsedMilliseconds < ms) { if (f()) return true; Thread.Sleep(100); }
        return f();
    }

    // ---- the UI thread the program's windows and Ui.Host live on ----

    static void StartUiThread()
    {
        var ready = new ManualResetEventSlim();
        var t = new Thread(() => {
            // Ui.Host is made on this thread and its handle is forced, so Invoke from test threads
            // runs on this thread's message loop.
            Ui.Host = new Control();
            Ui.Host.CreateControl();
            _ = Ui.Host.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        // The clipboard and Windows Forms need a single-threaded apartment.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Init returns only once Ui.Host exists.
        ready.Wait();
    }

    /// <summary>
    /// Invoke blocks until f has run on the UI thread and hands back its result.
    /// </summary>
    public static T OnUi<T>(Func<T> f) => (T)Ui.Host.Invoke(f);
    /// <summary>Every control inside c, at any depth.</summary>
    public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    public static void OnUi(Action a) => Ui.Host.Invoke(a);

    // ---- the technician, through the stand-in server ----

    public static JsonElement Get(string path) =>
        JsonDocument.Parse(http.GetStringAsync(Server + path).Result).RootElement.Clone();

    /// <summary>
    /// Throws when no device has the id.
    /// </summary>
    public static JsonElement Device(string id) => Get("/api/devices").EnumerateArray().First(d => d.GetProperty("id").GetString() == id);

    /// <summary>Pushes one message to the computer; waits until it is connected.</summary>
    public static void Push(string id, object msg)
    {
        // A string is sent as it is; any other object is serialized to JSON.
        string body = msg as string ?? JsonSerializer.Serialize(msg);
        // Retries the POST every 100 ms for up to 15 seconds, so a push made before the device
        // connects is tried again.
        Assert.True(Until(() => http.PostAsync(Server + "/api/devices/" + id + "/push",
            new StringContent(body, Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode), "not connected");
    }

    /// <summary>What the computer sent after seq, of type t, waiting up to ms for one.</summary>
    public static List<(int seq, JsonElement msg)> Sent(string id, string t = null, int after = 0, int ms = 0) =>
        Get($"/api/devices/{id}/sent?after={after}&wait={ms}" + (t != null ? "&t=" + t : "")).EnumerateArray()
            .Select(x => (x.GetProperty("seq").GetInt32(), x.GetProperty("msg"))).ToList();

    /// <summary>The next message of type t after seq; fails when none comes.</summary>
    public static JsonElement Next(string id, string t, ref int after, int ms = 15000)
    {
        // The server holds the request for up to ms; got[0] is the earliest match, and After moves
        // to its seq.
        var got = Sent(id, t, after, ms);
        Assert.True(got.Count > 0, "nothing of type " + t + " came");
        after = got[0].seq;
        return got[0].msg;
    }

    /// <summary>
    /// 0 when the device has sent nothing yet.
    /// </summary>
    public static int Last(string id) => Sent(id).Select(x => x.seq).DefaultIfEmpty(0).Max();

    // ---- this test process enrolled, with its link running (one identity for all in-process tests) ----

    static string linked;
    public static string Linked()
    {
        // Enrolls once per process; later calls reuse the same device id.
        if (linked != null) return linked;
        Program.Enroll(Server, Key, "test-pc").GetAwaiter().GetResult();
        linked = Settings.Current.DeviceId;
        // The loop runs on the thread pool and is never awaited, so it keeps serving every
        // in-process test.
        _ = Task.Run(Link.Loop);
        Assert.True(Until(() => Device(linked).GetProperty("online").GetBoolean()), "the link did not connect");
        return linked;
    }

    /// <summary>An authorized session of the in-process link, asked for without a prompt.</summary>
    public static string BeginSession(string tech = "Ann")
    {
        var id = Linked();
        // Both settings are set before the push, so the link accepts the session request without
        // asking.
        Settings.Current.Permission = 0;
        Settings.Current.SetCode(null);
        // Read before the push, so the session answer is the first match after it.
        int after = Last(id);
        Push(id, new { t = "session", tech });
        Assert.True(Next(id, "session", ref after).GetProperty("ok").GetBoolean());
        Assert.True(Link.Authorized);
        return id;
    }

    public static void EndSession()
    {
        // Read before the end is pushed, so the ended message that follows it is the one awaited.
        int after = Last(linked);
        Push(linked, new { t = "end" });
        Next(linked, "ended", ref after);
        Assert.False(Link.Authorized);
    }

    // ---- the program as its own process ----

    public static string NewDataDir(string name) => Directory.CreateDirectory(Path.Combine(Temp, name + "-" + Guid.NewGuid().ToString("N")[..6])).FullName;

    /// <summary>Starts DalneLio.exe under Mono with its own data folder.</summary>
    public static Process Start(string data, string args = "", string exe = null, Dictionary<string, string> env = null)
    {
        // Runs DalneLio.exe from the test binaries, or the given executable, under mono with args
        // appended.
        var psi = new ProcessStartInfo("mono", $"\"{exe ?? Path.Combine(Bin, "DalneLio.exe")}\" {args}") { UseShellExecute = false };
        // Replaces the data folder inherited from Init with this run's own.
        psi.EnvironmentVariables["DALNELIO_DATA"] = data;
        // Extra variables are applied last, so they override the inherited ones.
        foreach (var kv in env ?? new()) psi.EnvironmentVariables[kv.Key] = kv.Value;
        return Process.Start(psi);
    }

    public static string LogText(string data, string file = "DalneLio.log")
    {
        // FileShare.ReadWrite lets the log be read while the program still writes it; a missing
        // file or folder gives "".
        try { using var s = new FileStream(Path.Combine(data, "logs", file), FileMode.Open, FileAccess.Read, FileShare.ReadWrite); return new StreamReader(s).ReadToEnd(); }
        catch (IOException) { return ""; }
    }

    public static bool LogHas(string data, string text, string file = "DalneLio.log", int ms = 30000) =>
        Until(() => LogText(data, file).Contains(text), ms);

    public static JsonElement SavedSettings(string data) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "settings.json"))).RootElement.Clone();

    /// <summary>
    /// Any error in killing or waiting is ignored, such as a process that ended between the check
    /// and Kill.
    /// </summary>
    public static void Kill(Process p) { try { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); } catch { } }
}

/*
 * The live link to the support server, in the standalone program and in the agent. Loop keeps one
 * connection open (enrolling first from a pending deploy configuration when there is no identity):
 * the server streams the technician's messages as JSON lines, and everything this computer says
 * goes back as JSON lines posted by one sender, in order. A session starts only after the security
 * code and the person's permission; while it is authorized the technician's messages reach the
 * options, files, clipboard, chat, screen and input, and it ends on the technician's word, on a lost
 * link or after the idle timeout.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

static partial class Link
{
    public static volatile bool Authorized;
    /// <summary>When the technician last did something (TickCount64); the idle timeout counts from it.</summary>
    internal static long LastActivity;

    static volatile HttpClient? http;   // the connected link's client; null while not connected
    static volatile HttpResponseMessage? stream;
    static string server = "";
    static long lastRead;
    static volatile bool asking, askCancelled;
    static readonly object sessionGate = new();
    static readonly Channel<(string line, TaskCompletionSource<bool> done)> outbox =
        Channel.CreateUnbounded<(string, TaskCompletionSource<bool>)>();

    public static async Task Loop()
    {
        _ = Task.Run(SendLoop);
        _ = Task.Run(Watch);
        while (true)
        {
            try { await Connect(); }
            catch (Exception e) { Log.Write("link: " + e.Message); }
            finally { Disconnected(); }
            await Task.Delay(5000);
        }
    }

    static async Task Connect()
    {
        var s = Settings.Current;
        if (s.DeviceId == "")
        {
            var d = Deploy.Read() ?? s.Pending();
            if (d == null) { State.Conn = "Not registered with a server"; return; }
            State.Conn = "Registering with the server...";
            await Program.Enroll(d.Server, d.Key, s.ComputerName != "" ? s.ComputerName : Environment.MachineName, d);
            s = Settings.Current;
        }
        State.Conn = "Connecting...";
        var h = Net.Http(s.ServerPin);
        h.Timeout = Timeout.InfiniteTimeSpan;
        h.DefaultRequestHeaders.Add("X-Device-Id", s.DeviceId);
        h.DefaultRequestHeaders.Add("X-Device-Secret", s.DeviceSecret);
        using var r = await h.GetAsync(s.Server + "/api/agent/link", HttpCompletionOption.ResponseHeadersRead);
        r.EnsureSuccessStatusCode();
        using var reader = new StreamReader(await r.Content.ReadAsStreamAsync(), Encoding.UTF8);
        server = s.Server;
        lastRead = Environment.TickCount64;
        stream = r;
        http = h;
        State.Conn = "Connected";
        Log.Write("connected to " + server);
        _ = SendJson(SysInfo.Hello());
        while (await reader.ReadLineAsync() is string line)
        {
            lastRead = Environment.TickCount64;
            if (line.Trim() == "") continue;    // the server's keep-alive
            if (Authorized) Interlocked.Add(ref State.Recv, Encoding.UTF8.GetByteCount(line));
            try { Handle(line); }
            catch (Exception e) { Log.Write("link message: " + e.Message); }
        }
    }

    static void Disconnected()
    {
        bool was = http != null;
        http = null;
        stream = null;
        if (asking) { askCancelled = true; Ui.ClosePrompt(); }
        End("the connection was lost");
        if (was) Log.Write("disconnected from " + server);
        if (State.Conn != "Not registered with a server") State.Conn = "Not connected - trying again";
    }

    /// <summary>Sends one message; it completes once the server has it (or the link failed).</summary>
    public static Task SendJson(object o)
    {
        if (http == null) return Task.CompletedTask;
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        outbox.Writer.TryWrite((o as string ?? JsonSerializer.Serialize(o), done));
        return done.Task;
    }

    /// <summary>A notice the technician reads.</summary>
    public static void Notify(string m) => _ = SendJson(new { t = "notice", m });

    // One sender, so the messages keep their order; what has queued up goes in one request.
    static async Task SendLoop()
    {
        var batch = new List<(string line, TaskCompletionSource<bool> done)>();
        while (await outbox.Reader.WaitToReadAsync())
        {
            batch.Clear();
            int size = 0;
            while (size < 1 << 20 && outbox.Reader.TryRead(out var m)) { batch.Add(m); size += m.line.Length; }
            bool ok = false;
            if (http is { } h)
            {
                try
                {
                    string body = string.Join("\n", batch.Select(m => m.line));
                    using var r = await h.PostAsync(server + "/api/agent/send", new StringContent(body, Encoding.UTF8, "application/x-ndjson"));
                    ok = r.IsSuccessStatusCode;
                    if (ok && Authorized) Interlocked.Add(ref State.Sent, Encoding.UTF8.GetByteCount(body));
                }
                catch (Exception e) { Log.Write("link send: " + e.Message); }
            }
            foreach (var m in batch) m.done.TrySetResult(ok);
        }
    }

    static async Task Watch()
    {
        long lastInfo = Environment.TickCount64;
        while (true)
        {
            await Task.Delay(1000);
            long now = Environment.TickCount64;
            int idle = Settings.Current.IdleMinutes;
            if (Authorized && idle > 0 && now - Interlocked.Read(ref LastActivity) > idle * 60_000L)
                End("no activity for " + idle + " minutes");
            if (http == null) continue;
            if (now - lastInfo > 60_000) { lastInfo = now; _ = SendJson(SysInfo.Info()); }
            if (now - lastRead > 60_000) stream?.Dispose();   // the server's keep-alives stopped: connect again
        }
    }

    static string Str(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    static void Handle(string line)
    {
        using var doc = JsonDocument.Parse(line);
        var e = doc.RootElement;
        string t = Str(e, "t");
        switch (t)
        {
            case "session":
            {
                string tech = Str(e, "tech"), code = Str(e, "code");   // the document is gone when Begin runs
                _ = Task.Run(() => Begin(tech, code));
                return;
            }
            case "cancel": if (asking) { askCancelled = true; Ui.ClosePrompt(); } return;
            case "cmd": Commands.Run(Str(e, "c")); return;
        }
        if (!Authorized) return;
        Interlocked.Exchange(ref LastActivity, Environment.TickCount64);
        switch (t)
        {
            case "end": End("ended by the technician"); break;
            case "opts": Opts.Apply(e); break;
            case "mon": Mon.Index = e.GetProperty("i").GetInt32(); break;
            case "mouse": case "key": Input(t, e.Clone()); break;
            case "clip": ClipSync.FromTech(Str(e, "text")); break;
            case "chat":
                if (Role.IsAgent) UiPipe.Send(new { t = "chat", text = Str(e, "text"), from = Str(e, "from") });
                else Chat.ShowFromTech(Str(e, "text"), Str(e, "from"));
                break;
            case "chatclose":
                if (Role.IsAgent) UiPipe.Send(new { t = "chatclose" });
                else Chat.CloseLocal();
                break;
            case "fls": case "fmk": case "fdel": case "fren": case "fget": case "fput": case "fchunk":
            case "fend": case "fack": case "fcancel": case "fclip":
                Files.Handle(t, e.Clone());
                break;
        }
    }

    /// <summary>The technician asks for a session: the security code, then the person's permission.</summary>
    static void Begin(string tech, string code)
    {
        object No(string why) { Log.Write($"session from {tech} refused ({why})"); return new { t = "session", ok = false, why }; }
        if (Authorized || asking) { _ = SendJson(No("busy")); return; }
        var s = Settings.Current;
        if (s.HasCode && !s.CheckCode(code)) { _ = SendJson(No("code")); return; }
        if (s.Permission != 0)
        {
            asking = true;
            askCancelled = false;
            bool? answer;
            try { answer = Ui.Ask(tech, 30); }
            finally { asking = false; }
            if (askCancelled) { _ = SendJson(No("cancelled")); return; }
            if (!(answer ?? s.Permission == 2)) { _ = SendJson(No("denied")); return; }
        }
        lock (sessionGate)
        {
            Opts.Reset();
            Interlocked.Exchange(ref State.Sent, 0);
            Interlocked.Exchange(ref State.Recv, 0);
            State.Tech = tech;
            State.SessionStartTicks = Environment.TickCount64;
            Interlocked.Exchange(ref LastActivity, Environment.TickCount64);
            Authorized = true;
            State.Active = true;
        }
        if (s.LockAtStart && Role.IsAgent) Sys.LockWorkStation();
        Log.Write("session started by " + tech);
        _ = SendJson(new { t = "session", ok = true });
        StartScreen();
    }

    static void End(string why)
    {
        lock (sessionGate)
        {
            if (!Authorized) return;
            Authorized = false;
            State.Active = false;
            State.Tech = "";
            Files.Reset();
            Opts.Reset();
            Audio.Update(false, false);
            var s = Settings.Current;
            if (s.LockAtEnd) Sys.LockWorkStation();
            s.TotalSent += Interlocked.Exchange(ref State.Sent, 0);
            s.TotalRecv += Interlocked.Exchange(ref State.Recv, 0);
            Settings.Save();
        }
        Log.Write("session ended: " + why);
        _ = SendJson(new { t = "ended", why });
    }
}

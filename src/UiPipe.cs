/*
 * Runs the service's side of a local named pipe that carries newline-delimited JSON to and from
 * the settings window. An accept loop creates one pipe instance, admits only a client in the
 * console session whose executable path matches this program's, then reads lines and hands each to
 * Handle, which routes prompt answers, chat, settings, security-code and rename messages. A
 * separate timer loop pushes a state line every 500 ms while a client is connected. Ask sends a
 * prompt and blocks until Handle completes the matching entry in asks, the wait runs out, or a
 * disconnect releases it with null.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// The service's end of the local pipe to the config window. Everything the UI shows comes
/// from here (a "state" line every half second while the window is open), and everything it does
/// - change a setting, post a chat message - goes back over the same pipe. No HTTP, no port.
/// </summary>
static class UiPipe
{
    /// <summary>
    /// Per-line cap in characters for incoming messages; a longer line makes ReadLineCapped throw
    /// InvalidDataException, which ends the connection in AcceptLoop.
    /// </summary>
    const int MaxLine = 64 * 1024;
    /// <summary>
    /// Serializes every write so that lines from the push loop, Ask and Handle never interleave on
    /// the pipe.
    /// </summary>
    static readonly object writeGate = new();
    static StreamWriter? writer;   // null whenever no client is connected
    /// <summary>
    /// Read without the lock by the push loop and Ask, hence volatile.
    /// </summary>
    static volatile bool connected;
    public static bool Connected => connected;

    /// <summary>One open localhost-server prompt, waiting for the tech to answer in the window.</summary>
    static readonly ConcurrentDictionary<int, TaskCompletionSource<bool?>> asks = new();

    /// <summary>
    /// These kernel32 imports serve only ClientAllowed, to find the connecting process's session
    /// and image path.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeClientSessionId(SafePipeHandle h, out uint session);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeClientProcessId(SafePipeHandle h, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);

    public static void Start()
    {
        // Two independent background loops; the push loop below idles until AcceptLoop sets
        // connected.
        _ = Task.Run(AcceptLoop);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(500);
                if (!connected) continue;       // nobody is listening - skip the work
                PushState();
            }
        });
    }

    /// <summary>
    /// The pipe itself: SYSTEM and the administrators get full control, signed-in users may
    /// read and write. Only one instance exists at a time.
    /// </summary>
    static NamedPipeServerStream Create()
    {
        // Grants SYSTEM and Administrators full control and authenticated users read/write;
        // ClientAllowed narrows this further per connection.
        var acl = new PipeSecurity();
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                                             PipeAccessRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                                             PipeAccessRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                                             PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // One instance at most, and FirstPipeInstance makes creation throw if the name already
        // exists, so AcceptLoop logs it and retries a second later.
        return NamedPipeServerStreamAcl.Create(Role.PipeName, PipeDirection.InOut, 1,
                                               PipeTransmissionMode.Byte,
                                               PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
                                               0, 0, acl);
    }

    /// <summary>
    /// Checks run in order (session, process id, process handle, image path); any failure logs the
    /// reason and returns false.
    /// </summary>
    static bool ClientAllowed(NamedPipeServerStream s)
    {
        if (!GetNamedPipeClientSessionId(s.SafePipeHandle, out uint session) ||
            session != UserCtx.ConsoleSession)
        {
            Log.Write("ui pipe: refused a connection from another session");
            return false;
        }
        // Insist on the exact executable rather than any process in the console session;
        // the check is on the full image path, not the name.
        if (!GetNamedPipeClientProcessId(s.SafePipeHandle, out uint pid)) {
            Log.Write("ui pipe: refused a connection (could not identify the program)");
            return false;
        }
        var h = OpenProcess(0x1000, false, pid);   // PROCESS_QUERY_LIMITED_INFORMATION
        if (h == IntPtr.Zero) {
            Log.Write("ui pipe: refused a connection (cannot inspect process " + pid + ")");
            return false;
        }
        try {
            var sb = new StringBuilder(1024);
            // n goes in as the buffer size and comes back as the number of characters written.
            int n = sb.Capacity;
            if (!QueryFullProcessImageName(h, 0, sb, ref n)) {
                Log.Write("ui pipe: refused a connection (no image path for process " + pid + ")");
                return false;
            }
            // Both sides go through GetFullPath before the case-insensitive comparison.
            string got = Path.GetFullPath(sb.ToString());
            string me = Path.GetFullPath(Environment.ProcessPath!);
            if (string.Equals(got, me, StringComparison.OrdinalIgnoreCase)) return true;
            Log.Write("ui pipe: refused a connection from another program: " + got);
            return false;
        } finally {
            // Runs on every path once OpenProcess has returned a handle, including the refusals
            // above.
            CloseHandle(h);
        }
    }

    static async Task AcceptLoop()
    {
        while (true)
        {
            try
            {
                // The using disposes this instance at the end of every iteration, a refused client
                // included, so the next pass can create the single allowed instance again.
                using var s = Create();
                await s.WaitForConnectionAsync();
                if (!ClientAllowed(s)) continue;          // disposes and re-creates the pipe
                var reader = new StreamReader(s, Encoding.UTF8);
                var w = new StreamWriter(s, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                // Clearing lastSettings makes the PushState below include the full settings.
                lock (writeGate) { writer = w; connected = true; lastSettings = ""; }   // push the state right away
                Log.Write("ui connected");
                PushState();
                // Ends when the window closes its end, since ReadLineCapped then returns null.
                while (await PipeIo.ReadLineCapped(reader, MaxLine) is string line)
                {
                    // Containment for the whole message - never let one bad message take the
                    // pipe down.
                    try { Handle(line); }
                    catch (Exception ex) { Log.Write("ui pipe message: " + ex.Message); }
                }
            }
            catch (InvalidDataException) { Log.Write("ui pipe: dropped a connection that sent an oversized message"); }
            catch (Exception ex) { Log.Write("ui pipe: " + ex.Message); await Task.Delay(1000); }
            finally
            {
                lock (writeGate) { connected = false; writer = null; }
                // Completes every pending Ask with null so no caller waits out its full timeout.
                foreach (var ask in asks.Values.ToList()) ask.TrySetResult(null);   // nobody to ask
                Log.Write("ui disconnected");
            }
        }
    }

    /// <summary>
    /// Writes one JSON line; it does nothing when no client is connected, and write errors are
    /// swallowed.
    /// </summary>
    public static void Send(object o)
    {
        lock (writeGate)
        {
            try { writer?.WriteLine(JsonSerializer.Serialize(o)); } catch { }
        }
    }

    /// <summary>
    /// Asks the open window whether a local technician session may go ahead, and waits for
    /// the answer. Null when no window is connected or none answers in time.
    /// </summary>
    public static bool? Ask(string tech, int seconds)
    {
        if (!Connected) return null;                  // no window or helper open: decide offline
        // RunContinuationsAsynchronously keeps continuations of TrySetResult, called from Handle
        // on the reader task, off that task.
        var tcs = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
        int id;
        // Draws random ids until one is free, so each concurrent prompt has its own key.
        do { id = RandomNumberGenerator.GetInt32(1_000_000, int.MaxValue); } while (!asks.TryAdd(id, tcs));
        Send(new { t = "ask", id, tech, secs = seconds });
        // With seconds = 30 the wait lasts 33000 ms; a timeout and an answer whose ok is neither
        // true nor false both return null.
        try
        {
            // A little longer than the prompt's own countdown - the window answers at the end.
            return Task.WhenAny(tcs.Task, Task.Delay((seconds + 3) * 1000)).Result == tcs.Task
                ? tcs.Task.Result : null;
        }
        finally { asks.TryRemove(id, out _); }
    }

    /// <summary>
    /// JSON of the settings last sent; an empty string forces the next PushState to include them.
    /// </summary>
    static string lastSettings = "";

    static void PushState()
    {
        var settings = Settings.Snapshot();
        string sj = JsonSerializer.Serialize(settings);
        object? sObj = null;
        // Comparing serialized text means an unchanged snapshot sends settings as null.
        if (sj != lastSettings) { lastSettings = sj; sObj = settings; }
        // ms is the elapsed session time in milliseconds when a technician is present, otherwise
        // 0.
        Send(new
        {
            t = "state",
            conn = State.Conn,
            tech = State.Tech,
            active = State.Active,
            sent = State.Sent,
            recv = State.Recv,
            ms = State.Tech != "" ? Environment.TickCount64 - State.SessionStartTicks : 0L,
            // The settings only ride along when they changed (or on connect).
            settings = sObj,
            svc = true
        });
    }

    static void Handle(string line)
    {
        // Invalid JSON or a missing "t" throws here and is caught per message in AcceptLoop;
        // unknown types are ignored.
        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;
        switch (root.GetProperty("t").GetString())
        {
            case "answer":                           // a localhost-server prompt, answered in the window
                // Answers for ids no longer in asks, such as a prompt that has already timed out,
                // are dropped.
                if (root.GetProperty("id").TryGetInt32(out int id) && asks.TryGetValue(id, out var ask))
                    ask.TrySetResult(root.GetProperty("ok").ValueKind switch
                    {
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => null
                    });
                break;
            case "chat":                             // agent -> vendor
                // Chat from the window is dropped unless Link reports an authorized connection.
                if (!Link.Authorized) break;
                string m = root.GetProperty("m").GetString()?.Trim() ?? "";
                // Trimmed, then cut to its first 1000 characters.
                Link.SendJson(new { t = "chat", m = m.Length > 1000 ? m[..1000] : m });
                break;
            case "set":                              // the full settings object, filled in
            {
                // ApplyFromUi returns the names of fields it did not apply; they are only logged.
                var ignored = Settings.ApplyFromUi(root.GetProperty("settings"), Settings.Current);
                Settings.Save();
                // Queued to the thread that owns Ui.Host rather than run on the pipe reader.
                Ui.Host.BeginInvoke(new Action(Sys.ApplyKeepAwake));
                lastSettings = "";                   // push the settings back so the window confirms them
                Log.Write("settings changed from the settings window" +
                          (ignored.Count > 0 ? " (ignored: " + string.Join(", ", ignored) + ")" : ""));
                break;
            }
            case "setcode":                          // the security code (empty = remove)
            {
                string code = root.GetProperty("code").GetString() ?? "";
                // ValidateCode returns null for an acceptable code, otherwise the reason that is
                // logged.
                if (code == "") { Settings.Current.SetCode(null); Settings.Save(); Log.Write("security code removed from the settings window"); }
                else if (Settings.ValidateCode(code) is null) { Settings.Current.SetCode(code); Settings.Save(); Log.Write("security code changed from the settings window"); }
                else Log.Write("security code refused: " + Settings.ValidateCode(code));
                lastSettings = "";
                break;
            }
            case "rename":                           // this agent's name
                // A missing or null name reaches Rename as an empty string.
                Program.Rename(root.GetProperty("name").GetString() ?? "");
                break;
        }
    }

}

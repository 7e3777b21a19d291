/*
 * Runs the settings window's side of the same pipe: a loop connects, reads capped JSON lines and
 * dispatches them, reconnecting every second after any failure. State lines refresh the shared
 * State and, when present, the current settings; ask lines open a modal prompt on the UI thread
 * whose result goes back as an answer. Settings and security-code saves are routed through Send by
 * delegates that Start installs on Settings.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

/// <summary>
/// The config window's end of the local pipe: it takes the service's state and prompts,
/// and sends settings, the security code and prompt answers back.
/// </summary>
static class UiClient
{
    /// <summary>
    /// Serializes writes from the UI thread and the pipe reader so that lines never interleave.
    /// </summary>
    static readonly object writeGate = new();
    static StreamWriter? writer;
    public static bool Connected;

    /// <summary>
    /// Installs the save delegates before the loop starts, so a save made while disconnected is
    /// dropped by Send.
    /// </summary>
    public static void Start()
    {
        // Save path: hand the edits to the service; the state push brings the saved values back.
        Settings.UiSave = s => Send(new { t = "set", settings = s });
        // Security code save path (empty = remove).
        Settings.SendSetCode = c => Send(new { t = "setcode", code = c });
        Task.Run(Loop);
    }

    public static void Send(object o)
    {
        lock (writeGate)
        {
            try { writer?.WriteLine(JsonSerializer.Serialize(o)); } catch { }
        }
    }

    static async Task Loop()
    {
        while (true)
        {
            try
            {
                using var s = new NamedPipeClientStream(".", Role.PipeName, PipeDirection.InOut,
                                                        PipeOptions.Asynchronous);
                // Gives up after 2000 ms; the TimeoutException is swallowed and the loop tries
                // again a second later.
                await s.ConnectAsync(2000);
                var reader = new StreamReader(s, Encoding.UTF8);
                var w = new StreamWriter(s, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                lock (writeGate) { writer = w; }
                Connected = true;
                Log.Write("connected to the streamer service");
                // The cap is larger than the service's because state lines can carry the whole
                // settings object.
                while (await PipeIo.ReadLineCapped(reader, 256 * 1024) is string line)
                    try { Handle(line); }
                    catch (Exception ex) { Log.Write("pipe message: " + ex.Message); }
            }
            catch (TimeoutException) { }
            catch (IOException) { }
            catch (InvalidDataException) { Log.Write("pipe: the streamer service sent an oversized message; reconnecting"); }
            catch (Exception ex) { Log.Write("pipe: " + ex.Message); }
            finally
            {
                // Clears the writer and resets the displayed status so the window shows that it is
                // waiting rather than stale session data.
                lock (writeGate) { writer = null; }
                if (Connected) Log.Write("lost the streamer service");
                Connected = false;
                State.Conn = "Waiting for the streamer service...";
                State.Active = false;
                State.Tech = "";
            }
            await Task.Delay(1000);
        }
    }

    static void Handle(string line)
    {
        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;
        switch (root.GetProperty("t").GetString())
        {
            case "state":
                State.Conn = root.GetProperty("conn").GetString() ?? "";
                State.Tech = root.GetProperty("tech").GetString() ?? "";
                State.Active = root.GetProperty("active").GetBoolean();
                State.Sent = root.GetProperty("sent").GetInt64();
                State.Recv = root.GetProperty("recv").GetInt64();
                // Rebuilds the start in local ticks: ms = 5000 with TickCount64 = 100000 gives
                // 95000, so elapsed time keeps counting between pushes.
                State.SessionStartTicks = Environment.TickCount64 - root.GetProperty("ms").GetInt64();
                // The service sends settings as null when unchanged; only an object is applied.
                if (root.TryGetProperty("settings", out var s) && s.ValueKind == JsonValueKind.Object)
                    Settings.ApplyFrom(s, Settings.Current);      // unsaved settings: last pushed values
                break;
            case "ask":                              // a localhost-server prompt -> the window's dialog
                int askId = root.GetProperty("id").GetInt32();
                string askTech = root.GetProperty("tech").GetString() ?? "";
                int askSecs = root.GetProperty("secs").GetInt32();
                // The dialog is queued on the UI thread so this handler returns at once and the
                // pipe keeps reading while the prompt is open.
                Ui.Host.BeginInvoke(new Action(() =>
                {
                    bool? ok;
                    using (var dlg = new PromptForm(askTech, askSecs))
                    {
                        Ui.Prompt = dlg;
                        var res = dlg.ShowDialog();
                        Ui.Prompt = null;
                        // Any result other than Yes or No, such as a dialog closed by askcancel,
                        // is sent as null.
                        ok = res == DialogResult.Yes ? true : res == DialogResult.No ? false : null;
                    }
                    Send(new { t = "answer", id = askId, ok });
                }));
                break;
            case "askcancel":                        // the prompt is no longer wanted - close our dialog too
                Ui.Host.BeginInvoke(new Action(() => Ui.Prompt?.Close()));
                break;
            case "chat":                             // vendor -> agent
                Chat.ShowFromTech(root.GetProperty("text").GetString() ?? "", root.GetProperty("from").GetString() ?? "");
                break;
            case "chatclose":                        // the vendor closed the chat window
                Chat.CloseLocal();
                break;
        }
    }
}

static class PipeIo
{
    /// <summary>
    /// Reads one character at a time and returns the line without its '\n' and trailing '\r'; at
    /// end of stream it returns any partial text, or null if none. A line is rejected once maxChars
    /// characters are buffered and the next one is not '\n': with maxChars = 3, "abc\n" returns
    /// "abc" but "abcd\n" throws InvalidDataException.
    /// </summary>
    public static async Task<string?> ReadLineCapped(StreamReader r, int maxChars)
    {
        var sb = new StringBuilder();
        var one = new char[1];
        while (true) {
            if (await r.ReadAsync(one, 0, 1) == 0) return sb.Length == 0 ? null : sb.ToString();
            if (one[0] == '\n') return sb.ToString().TrimEnd('\r');
            if (sb.Length >= maxChars) throw new InvalidDataException("message too long");
            sb.Append(one[0]);
        }
    }
}

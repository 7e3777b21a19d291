/*
 * Starts the DalneLio remote-support program in one of four roles: a Windows service, a background
 * agent, a tray companion that talks to the service, or a standalone copy. Main reads the command
 * line and saved settings, installs or enrolls when needed, and takes a single-instance mutex. It
 * then creates a hidden control so worker threads can reach the UI thread, and runs the message
 * loop with a tray icon. Ui and PromptForm ask the local user to allow a technician. In agent mode
 * the question is passed over the pipe to the companion instead.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;

static class Program {
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    [STAThread]
    static void Main(string[] args) {
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Page rendering takes the value after the flag as its input, plus an optional scale
        // parsed with the invariant culture (1 when absent), so "--render-pages x 1.5" reads 1.5
        // on any locale.
        if (args.Contains("--render-pages")) {
            int i = Array.IndexOf(args, "--render-pages");
            Audit.Run(args[i + 1], args.Length > i + 2 ? float.Parse(args[i + 2],
                System.Globalization.CultureInfo.InvariantCulture) : 1f);
            return;
        }
        if (args.Contains("--uninstall")) { Installer.Uninstall(args); return; }
        if (args.Contains("--service")) {
            Role.Mode = Mode.Service;
            Log.FileName = "service.log";
            ServiceHost.Run();
            return;
        }

        // The unhandled-exception handlers are registered only for the interactive roles; the
        // service and page rendering return before this point.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Log.Write("ui error: " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => {
            Log.Write("fatal: " + e.ExceptionObject);
            // An installed standalone copy starts itself again after a short pause, so the
            // computer does not stay unreachable after a crash.
            try {
                // Only an installed standalone copy restarts itself; it goes through cmd so the
                // ping delay runs in a detached process and the new copy gets --background.
                if (Installer.IsInstalled && Role.Mode == Mode.Legacy)
                    Process.Start(new ProcessStartInfo("cmd.exe",
                        $"/c ping -n 4 127.0.0.1 >nul & start \"\" \"{Environment.ProcessPath}\" --background --restarted") {
                        CreateNoWindow = true, UseShellExecute = false });
            } catch { }
        };
        TaskScheduler.UnobservedTaskException += (_, e) => {
            Log.Write("task error: " + e.Exception);
            e.SetObserved(); // do not let one failed request bring the daemon down
        };

        // The deploy configuration, when present, decides both whether a first install happens
        // here and which server the enrollment below uses.
        var deploy = Deploy.Read();

        // Starting the program files directly (the ZIP) installs as a real program the first
        // time, instead of running once from a folder and dying when that folder is closed.
        if (deploy != null && !Installer.IsInstalled && !args.Contains("--no-install")) {
            Installer.Install(args);
            return;
        }

        // Role choice: --agent always wins; otherwise --ui, or an installed service without
        // --legacy, gives the companion; anything else is Legacy. For example, no arguments with
        // the service installed means Ui.
        bool agentArg = args.Contains("--agent");
        bool asUi = !agentArg &&
            (args.Contains("--ui") || (!args.Contains("--legacy") && Role.ServiceInstalled()));
        Role.Mode = agentArg ? Mode.Agent : asUi ? Mode.Ui : Mode.Legacy;
        if (Role.IsAgent) Log.FileName = "streamer.log";
        // The agent name uses the Global prefix, so it is single across all sessions; the other
        // two names are per session.
        string instance = Role.IsAgent ? "Global\\DalneLioAgent"
            : Role.IsUi ? "DalneLioUi" : "DalneLioSingleton";

        // The mutex is taken before settings are loaded, so a second copy exits without touching
        // them.
        using var mutex = new Mutex(true, instance, out var first);
        using var showEv = new EventWaitHandle(false, EventResetMode.AutoReset, "DalneLioShow" + (Role.IsAgent ? "Agent" : ""));
        if (!first) {
            // A second start wakes the running copy's window, except for background starts and
            // agents, which have no window to show.
            if (!args.Contains("--background") && !Role.IsAgent) showEv.Set();
            return; // already running
        }
        // The companion skips loading settings; it only shows what the service reports.
        if (!Role.IsUi) Settings.Load();

        // An unattended batch file can both install and enroll in one run. Always take the
        // server and code from the batch file when one is given, so a changed link in a new
        // batch file replaces what this computer knows. Without one, keep what is saved.
        DeployCfg pending = Role.IsUi ? null : (deploy ?? Settings.Current.Pending());

        // A background start of an enrolled standalone copy ends here when starting with
        // Windows is switched off.
        if (!Role.IsUi && !Role.IsAgent && args.Contains("--background") && !args.Contains("--restarted") &&
            !Settings.Current.AutoLaunch && Settings.Current.DeviceId != "") {
            return;
        }

        // The window stays hidden on a background start, and when an unattended enrollment from a
        // pending configuration is about to run.
        bool relaunched = args.Contains("--background") || (pending != null && Settings.Current.DeviceId == "");

        if (Role.Mode == Mode.Legacy && Settings.Current.DeviceId == "" && pending == null) {
            // Both --server and --key are needed to enroll from the command line; with either
            // missing the setup form asks instead, and closing it ends the program.
            string server = OneOpt(args, "--server"), key = OneOpt(args, "--key");
            if (server == null || key == null) {
                if (!SetupForm.Run(OneOpt(args, "--name") ?? Environment.MachineName)) return;
            } else {
                try {
                    // This call blocks the UI thread until enrollment finishes; --pin, when given,
                    // goes into the configuration used for the connection.
                    Enroll(server, key, OneOpt(args, "--name") ?? Environment.MachineName,
                        new DeployCfg(server, key, "", "", "", OneOpt(args, "--pin") ?? ""), false).GetAwaiter().GetResult();
                } catch (Exception e) {
                    Log.Write("enroll failed: " + e.Message);
                    MessageBox.Show("Could not register with the RalriTra server:\n" + e.Message, "RalriTra Streamer");
                    return;
                }
            }
        }

        // a hidden control on this thread lets the worker threads invoke onto the UI thread
        Ui.Host = new Control();
        Ui.Host.CreateControl();
        // Reading Handle ensures the window handle exists on this thread before any worker calls
        // Invoke or BeginInvoke on it.
        _ = Ui.Host.Handle;

        Log.Write($"started as {Role.Mode} (v{SysInfo.Version})");
        // The agent has no tray or settings window; Application.Run here only keeps the message
        // loop alive for Ui.Host while the link and pipe work in the background.
        if (Role.IsAgent) {
            ClipSync.Start();
            Sys.ApplyKeepAwake();
            UiPipe.Start();                      // the service talks to the icon over this
            _ = Task.Run(Link.Loop);
            SelfUpdate.Start();
            Application.Run();
            return;
        }

        if (Role.Mode == Mode.Legacy) ClipSync.Start();
        Sys.ApplyAutoLaunch();
        if (Role.Mode == Mode.Legacy) Sys.ApplyKeepAwake();
        if (Role.IsUi) {
            State.Conn = "Waiting for the streamer service...";
            UiClient.Start();
            SelfUpdate.WatchUi();
        }

        var form = new SettingsForm();
        using var tray = new NotifyIcon { Icon = Brand.Tray(false), Text = "RalriTra Streamer", Visible = true };
        bool shown = false;
        // The icon is swapped only when State.Active differs from the last applied value, so the
        // 700 ms poll does no work most of the time.
        void ApplyTray() {
            bool on = State.Active;
            if (on == shown) return;
            shown = on;
            tray.Icon = Brand.Tray(on);
            tray.Text = on ? "DalneLio - a technician is connected" : "RalriTra Streamer";
        }

        var poll = new System.Windows.Forms.Timer { Interval = 700 };
        poll.Tick += (_, _) => ApplyTray();
        poll.Start();
        Ui.Tray = tray;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open DalneLio", null, (_, _) => form.ShowFront());
        menu.Items.Add("Chat with technician", null, (_, _) => {
            if (State.Active) Chat.Open();
            else MessageBox.Show("Chat is available while a technician is connected.", "RalriTra");
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitFromTray(tray));
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => form.ShowFront();

        // a second start signals this event to bring the window up rather than run twice
        new Thread(() => {
            // The event is auto-reset, so each Set from a second start brings the window forward
            // once.
            while (true) {
                showEv.WaitOne();
                // BeginInvoke queues the call on the UI thread; this background thread never
                // touches the form directly.
                Ui.Host.BeginInvoke(new Action(form.ShowFront));
            }
        }) { IsBackground = true }.Start();
        if (Role.Mode == Mode.Legacy) _ = Task.Run(Link.Loop);
        if (!relaunched) form.ShowFront();
        Application.Run();
    }

    /// <summary>
    /// Returns the argument after the named flag, or null when the flag is missing or is the last
    /// argument.
    /// </summary>
    static string OneOpt(string[] args, string name) {
        int i = Array.IndexOf(args, name);
        if (i < 0 || i + 1 >= args.Length) return null;
        return args[i + 1];
    }

    // Asked for from the tray. In the companion this ends only the tray program: the Windows
    // service keeps working.
    static void ExitFromTray(NotifyIcon tray) {
        bool appOnly = Role.IsUi;
        string ask = appOnly
            ? "Close the DalneLio icon?\n\nRemote support keeps running in the background (it is a Windows service), " +
              "so a technician can still connect when you have agreed to it. The icon comes back the next time you " +
              "sign in to Windows."
            : "Exit DalneLio?\n\nTechnicians will not be able to connect to this computer until it is started again. " +
              "It starts again by itself when you sign in to Windows, or from the Start menu.";
        // No is the default button, so pressing Enter keeps the program running.
        if (MessageBox.Show(ask, "RalriTra Streamer", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        Log.Write("exit chosen from the tray menu" + (appOnly ? " (tray program only; the service keeps running)" : ""));
        try { tray.Visible = false; tray.Dispose(); } catch { }
        // Environment.Exit ends the whole process, including the link loop of a standalone copy.
        Environment.Exit(0);
    }

    // saves the new computer name and tells the server about it
    public static async Task Rename(string name) {
        // A null or blank name is ignored and nothing is saved.
        name = (name ?? "").Trim();
        if (name == "") return;
        var s = Settings.Current;
        try {
            s.ComputerName = name;
            // The name is saved locally before the server call, so a failed request still keeps
            // the new name on this computer.
            Settings.Save();
            using var h = Net.Http(s.ServerPin);
            h.DefaultRequestHeaders.Add("X-Device-Id", s.DeviceId);
            h.DefaultRequestHeaders.Add("X-Device-Secret", s.DeviceSecret);
            await h.PostAsJsonAsync(s.Server + "/api/agent/rename", new { name });
        } catch (Exception e) { Log.Write("rename: " + e.Message); }
    }

    public static async Task Enroll(string server, string key, string name, DeployCfg d = null,
        bool isCode = false) {
        server = server.Trim().TrimEnd('/');
        if (!server.Contains("://")) server = "https://" + server;
        using var h = Net.Http(d?.Pin ?? "");
        // isCode chooses whether the key is sent as an install code or an enroll key; the server
        // sees only one of the two headers.
        h.DefaultRequestHeaders.Add(isCode ? "X-Install-Code" : "X-Enroll-Key", key);
        var r = await h.PostAsJsonAsync(server + "/api/enroll", new {
            name,
            os = Environment.OSVersion.ToString(),
            group = d?.Group,
        });
        // A rejected request throws here, before the saved settings are cleared, so a failed
        // enrollment leaves the old identity in place.
        r.EnsureSuccessStatusCode();
        var j = await r.Content.ReadFromJsonAsync<JsonElement>();
        // enrolling again is a clean start: identity and anything from the old one goes
        Settings.BeginFresh();
        var s = Settings.Current;
        s.Server  = server;
        s.ServerPin  = d?.Pin ?? "";
        s.ComputerName = name;
        s.PendingDeploy = "";
        // DeployedBy and Contact are taken only when the configuration has a non-blank value.
        if (!string.IsNullOrWhiteSpace(d?.DeployedBy)) s.DeployedBy = d.DeployedBy;
        if (!string.IsNullOrWhiteSpace(d?.Contact))    s.Contact    = d.Contact;
        s.DeviceId = j.GetProperty("deviceId").GetString()!;
        s.DeviceSecret = j.GetProperty("deviceSecret").GetString()!;
        Settings.Save();
        Log.Write("enrolled as " + name);
    }
}

static class Sys {
    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint f);
    [DllImport("user32.dll")]
    public static extern bool LockWorkStation();

    /// <summary>
    /// Calls the Windows execution-state API; the continuous flag keeps the request in force, and
    /// the low bit asks the system to stay awake only when KeepAwake is on.
    /// </summary>
    public static void ApplyKeepAwake() =>
        SetThreadExecutionState(0x80000000u | (Settings.Current.KeepAwake ? 1u : 0u));

    public static void ApplyAutoLaunch() {
        // an installed copy does not use the per-user Run entry
        if (Installer.IsInstalled) return;
        try {
            using var k = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)!;
            // The Run entry starts the program with --background, so a sign-in start stays in the
            // tray.
            if (Settings.Current.AutoLaunch)
                k.SetValue("DalneLio", $"\"{Environment.ProcessPath}\" --background");
            else
                k.DeleteValue("DalneLio", false);
        } catch (Exception e) { Log.Write("autolaunch: " + e.Message); }
    }
}

static class Ui {
    public static Control Host;
    public static PromptForm Prompt;
    public static NotifyIcon Tray;

    // the one application that can show the permission prompt; from the service, the
    // window comes up in this user's own session and the answer comes back
    public static bool? Ask(string tech, int seconds) {
        // In agent mode the question goes over the pipe to the companion in the user's session.
        // Otherwise the dialog runs on the UI thread, and Invoke blocks the caller until it
        // closes. Result: true for Allow, false for Deny, null for timeout or any other close.
        if (Role.IsAgent) return UiPipe.Ask(tech, seconds);
        bool? res = null;
        Host.Invoke(new Action(() => {
            using var f = new PromptForm(tech, seconds);
            // Prompt holds the open dialog so ClosePrompt can dismiss it from another thread.
            Prompt = f;
            var r = f.ShowDialog();
            Prompt = null;
            res = r == DialogResult.Yes ? true : r == DialogResult.No ? false : null;
        }));
        return res;
    }
    public static void ClosePrompt() {
        // The cancel request goes to the companion over the pipe; locally the close is queued on
        // the UI thread.
        if (Role.IsAgent) UiPipe.Send(new { t = "askcancel" });
        else Host.BeginInvoke(new Action(() => Prompt?.Close()));
    }
}

class PromptForm : Form {
    /// <summary>
    /// Seconds left on the countdown, decreased once per timer tick.
    /// </summary>
    int left;
    public PromptForm(string tech, int seconds) {
        left = seconds;
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "RalriTra";
        Icon = Brand.Icon();
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        BackColor = Brand.Page;
        Font = new Font("Segoe UI", 10f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(22, 20, 22, 16);

        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill,
            MinimumSize = new Size(380, 0) };

        var heading = new Label {
            AutoSize = true, MaximumSize = new Size(440, 0),
            Text = $"{tech} from RalriTra wants to connect to this computer.\r\n\r\nAllow this connection?",
            Font = new Font("Segoe UI", 10.5f),
        };

        var cnt = new Label { AutoSize = true, MaximumSize = new Size(440, 0), ForeColor = Color.Gray,
            Margin = new Padding(0, 12, 0, 0) };
        // The countdown text says "allowed" when Settings.Current.Permission is 2 and "denied"
        // otherwise; the dialog itself only returns Ignore on timeout.
        void Tick() => cnt.Text = $"Automatically {(Settings.Current.Permission == 2 ? "allowed" : "denied")} in {left}s if you do not answer.";
        Tick();

        var allow = new Button {
            Text = "Allow", AutoSize = true, MinimumSize = new Size(110, 36), DialogResult = DialogResult.Yes,
            BackColor = Brand.Teal, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(8, 0, 0, 0) };
        var deny = new Button {
            Text = "Deny", AutoSize = true, MinimumSize = new Size(110, 36), DialogResult = DialogResult.No,
            Margin = new Padding(0) };
        deny.FlatAppearance.BorderSize = 0;
        // With right-to-left flow, Allow, added first, sits at the far right and Deny to its left.
        var buttons = new FlowLayoutPanel {
            AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Right,
            Margin = new Padding(0, 16, 0, 0) };
        buttons.Controls.Add(allow);
        buttons.Controls.Add(deny);

        layout.Controls.Add(heading);
        layout.Controls.Add(cnt);
        layout.Controls.Add(buttons);
        Controls.Add(layout);

        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        // With seconds set to 30, the thirtieth tick brings left to 0 and closes the dialog with
        // Ignore, which Ui.Ask turns into null.
        timer.Tick += (_, _) => { if (--left <= 0) { timer.Stop(); DialogResult = DialogResult.Ignore; Close(); } else Tick(); };
        timer.Start();
        // The timer is disposed on close, so a dialog closed by a button or by ClosePrompt stops
        // counting.
        FormClosed += (_, _) => timer.Dispose();
    }
}

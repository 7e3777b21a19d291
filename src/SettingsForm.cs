/*
 * Builds a tray-style settings window with a dark sidebar of five nav items, each showing one of
 * five stacked pages in a shared content panel. Each page builder creates its controls and appends
 * an update step to the shared refresh delegate. A one-second timer, page switches and ShowFront
 * run that delegate, so every page's status text and stats are updated together while the window
 * is visible. Most edits write to Settings.Current and call Settings.Save immediately; the
 * security code is applied only from its Save button. Closing by the user hides the window rather
 * than disposing it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Pages are built once in the constructor and kept for the life of the form; hiding it keeps all
/// controls and handlers alive.
/// </summary>
internal class SettingsForm : Form
{
    private static Settings S => Settings.Current;
    /// <summary>
    /// Fill panel that holds all five pages stacked; only one is Visible at a time.
    /// </summary>
    private readonly Panel content = new() { Dock = DockStyle.Fill, BackColor = Brand.Page };
    /// <summary>
    /// navButtons and pages are filled in step, so index n in one always matches index n in the
    /// other.
    /// </summary>
    private readonly List<NavItem> navButtons = new();
    private readonly List<Control> pages = new();
    /// <summary>
    /// One-second timer that drives refresh; it is only enabled at the end of the constructor,
    /// after every page has added its step.
    /// </summary>
    private readonly System.Windows.Forms.Timer tick = new() { Interval = 1000 };
    private readonly ToolTip toolTip;
    public string[] PageNames { get; } = { "Status", "Settings", "Security", "Advanced", "About" };
    /// <summary>
    /// Multicast delegate starting as a no-op; each page builder and the constructor add steps with
    /// +=, and one call runs them all in the order they were added.
    /// </summary>
    private Action refresh = () => { };
    /// <summary>
    /// Stays true during construction so Check boxes don't report changes while the form is being
    /// built; cleared once construction is done.
    /// </summary>
    private bool loading = true;

    public SettingsForm()
    {
        // Layout numbers below are written for 96 DPI and scaled to the actual display DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        Text = "RalriTra Streamer";
        Icon = Brand.Icon(false);
        Font = new Font("Segoe UI", 9.5F);
        ClientSize = new Size(860, 600);
        // Converts the minimum client area to a full window size, so borders and the caption bar
        // are added on top of 780 by 520.
        MinimumSize = SizeFromClientSize(new Size(780, 520));
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Brand.Page;

        toolTip = new ToolTip();

        var side = new Panel { Dock = DockStyle.Left, Width = 190, BackColor = Brand.Dark };
        var logoBox = new PictureBox { Image = Brand.Logo(44), SizeMode = PictureBoxSizeMode.Zoom, Left = 16, Top = 16, Width = 44, Height = 44 };
        side.Controls.Add(logoBox);
        side.Controls.Add(new Label { Text = "RalriTra", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 11F), Left = 66, Top = 16, AutoSize = true });
        side.Controls.Add(new Label { Text = "streamer", ForeColor = Brand.Cyan, Left = 67, Top = 38, AutoSize = true });

        var icons = new[] { "monitor", "gear", "lock", "globe", "info" };
        // All pages are built here, before Show(0), so their refresh steps are already attached
        // when the first page is shown.
        var built = new Control[] { StatusPage(), SettingsPage(), SecurityPage(), AdvancedPage(), AboutPage() };
        for (var i = 0; i < PageNames.Length; i++)
        {
            // Copies the loop index because a for-loop variable is shared across iterations;
            // without the copy every nav item would show page 5.
            var idx = i;
            // Stacks nav items 48 px apart from 92, e.g. item 2 sits at Top 196.
            var nav = new NavItem(icons[i], PageNames[i]) { Left = 0, Top = 92 + (i * 48), Width = 190, Height = 44 };
            nav.Click += (_, _) => Show(idx);
            side.Controls.Add(nav);
            navButtons.Add(nav);
            pages.Add(built[i]);
            content.Controls.Add(built[i]);
        }

        // Content is added before the sidebar so the left-docked sidebar is laid out first and the
        // Fill panel takes the remaining width.
        Controls.Add(content);
        Controls.Add(side);

        Show(0);

        // Added after Show(0), so the window icon first follows State.Active on a later refresh or
        // tick; it is reassigned only when Brand.Icon returns a different object.
        refresh += () =>
        {
            var active = State.Active;
            var icon = Brand.Icon(active);
            if (!ReferenceEquals(Icon, icon)) Icon = icon;
        };
        // Skips refresh while the window is hidden, so a hidden form does no status or
        // network-interface work each second.
        tick.Tick += (_, _) => { if (!Visible) return; refresh(); };
        tick.Enabled = true;
        loading = false;
        FormClosing += (_, e) =>
        {
            // Only a user close is cancelled and turned into Hide; other close reasons such as
            // application exit or Windows shutdown let the form close.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        };
    }
    public IReadOnlyList<Control> Pages => pages;
    public void SelectPage(int i) => Show(i);
    /// <summary>
    /// Restores a minimised window and refreshes at once instead of waiting up to a second for the
    /// timer.
    /// </summary>
    public void ShowFront()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate(); BringToFront(); refresh();
    }
    /// <summary>
    /// i must be a valid page index, 0 to 4, or the indexing throws.
    /// </summary>
    private void Show(int i)
    {
        for (var n = 0; n < pages.Count; n++)
        {
            pages[n].Visible = n == i;
            navButtons[n].Selected = n == i;
            navButtons[n].Invalidate();
        }
        // Re-applies wrap widths for the page being shown so it matches the current panel size.
        if (pages[i] is FlowLayoutPanel fp) Rewrap(fp);
        refresh();
    }

    // ---- shared builders ----
    private static FlowLayoutPanel Page()
    {
        // Single top-down column that scrolls instead of wrapping; created hidden so Show decides
        // which page appears.
        var p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(24, 16, 12, 12), BackColor = Brand.Page, Visible = false };
        // Recomputes wrap widths whenever the page is resized, e.g. when the window is resized
        // while this page is visible.
        p.SizeChanged += (_, _) => Rewrap(p);
        return p;
    }
    // FlowLayoutPanel is a fixed-width strip down the page, so without this the cards clip at its width and nothing
    // spans the panel.
    private static void Rewrap(FlowLayoutPanel p)
    {
        // Usable width is the client width minus left and right padding, but never below 240
        // scaled px; at 96 DPI a 670 px wide page gives 670 - 36 = 634.
        var width = Math.Max(p.LogicalToDeviceUnits(240), p.ClientSize.Width - p.Padding.Horizontal);

        void Walk(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                // The stats grid, marked by the "cards" tag, is stretched to the full usable width
                // and is not walked into.
                if (c is TableLayoutPanel t && t.Tag as string == "cards")
                {
                    t.Width = width;
                    // Height is set in scaled units so the grid keeps its proportion at higher
                    // DPI.
                    t.Height = p.LogicalToDeviceUnits(240);     // the 2 x 3 status grid needs room for 6 stat boxes
                }
                else
                {
                    // Cap the wrap width to the page so the labels wrap; the computer name
                    // gets a narrower cap so the Rename button beside it stays on the page.
                    if (c is Label or CheckBox or RadioButton)
                    {
                        // Height 0 leaves height unbounded so text grows downward; with width 634
                        // the name label is capped at 484, and never below 60.
                        if (c.AutoSize) c.MaximumSize = new Size(c.Tag as string == "name"
                                ? Math.Max(60, width - p.LogicalToDeviceUnits(150)) : width, 0);
                    }
                    // Card contents are not walked because stat labels use fixed sizes with
                    // ellipsis; other containers such as groups and rows are walked so their
                    // labels wrap too.
                    if (c is not Card) Walk(c);
                }
            }
        }
        Walk(p);
    }
    private static Label Head(string t) { return new Label { Text = t, Font = new Font("Segoe UI Semibold", 10.5F), AutoSize = true, Margin = new Padding(0, 12, 0, 2) }; }
    private static Label Desc(string t) { return new Label { Text = t, ForeColor = Color.Gray, AutoSize = true, Margin = new Padding(0, 0, 0, 6) }; }
    private static FlowLayoutPanel Group() { return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0) }; }
    private static RadioButton Radio(string t, bool on, Action<bool> changed, bool enabled = true)
    {
        var r = new RadioButton { Text = t, Checked = on, AutoSize = true, Enabled = enabled, Margin = new Padding(0, 3, 0, 3) };
        // Reports only the radio that becomes checked, so a group change calls only the newly
        // selected option's callback; the unchecked one is ignored.
        r.CheckedChanged += (_, _) => { if (r.Checked) changed(true); };
        return r;
    }
    private CheckBox Check(string t, bool on, Action<bool> changed, bool enabled = true)
    {
        var c = new CheckBox { Text = t, Checked = on, AutoSize = true, Enabled = enabled, Margin = new Padding(0, 8, 0, 2), Font = new Font("Segoe UI Semibold", 10F) };
        // Reports the new state only after construction; during construction loading is still
        // true.
        c.CheckedChanged += (_, _) => { if (!loading) changed(c.Checked); };
        return c;
    }
    private static Button Btn(string t, Action a)
    {
        var b = new Button { Text = t, AutoSize = true, Padding = new Padding(8, 3, 8, 3), Margin = new Padding(0, 4, 0, 4) };
        b.Click += (_, _) => a();
        return b;
    }
    /// <summary>
    /// Uses binary units: 1023 gives "1023 B", 1536 gives "1.5 KB", 5,000,000 gives "4.8 MB"; GB
    /// gets two decimals.
    /// </summary>
    private static string Bytes(long n)
    {
        if (n < 1024) return n + " B";
        if (n < 1048576) return (n / 1024.0).ToString("0.0") + " KB";
        if (n < 1073741824) return (n / 1048576.0).ToString("0.0") + " MB";
        return (n / 1073741824.0).ToString("0.00") + " GB";
    }

    /// <summary>
    /// Returns the card for the grid and hands back its value label through out, so the refresh
    /// step can update it later with SetStat.
    /// </summary>
    private Panel Stat(string title, out Label value)
    {
        // A card, not a tinted label: the stats view was flat where the rest of the app now reads as a set of soft
        // white cards.
        var p = new Card { Dock = DockStyle.Fill, Height = 70, MinimumSize = new Size(0, 70), Margin = new Padding(0, 0, 10, 10) };
        // AutoEllipsis added alongside AutoSize=false: these sit inside half-width grid cells, and long values like
        // "Received this session" were colliding with the label beside them instead of fitting.
        p.Controls.Add(new Label { Text = title, ForeColor = Color.Gray, Left = 18, Top = 8, Width = 150, Height = 20, AutoSize = false, AutoEllipsis = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right, BackColor = Color.White });
        // Fixed-size label with ellipsis; the full value is exposed through the tooltip set in
        // SetStat.
        value = new Label { Text = "-", Font = new Font("Segoe UI Semibold", 12F), ForeColor = Brand.Teal, Left = 18, Top = 32, Width = 150, Height = 28, AutoSize = false, AutoEllipsis = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right, BackColor = Color.White };
        p.Controls.Add(value);
        return p;
    }
    private void SetStat(Label l, string text)
    {
        // Writes only on change, so the once-a-second refresh doesn't repaint or reset the tooltip
        // when nothing has changed.
        if (l.Text != text) { l.Text = text; toolTip.SetToolTip(l, text); }
    }

    // ---- Status page ----
    private Control StatusPage()
    {
        var pg = Page();
        var stRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0) };
        var stPic = new PictureBox { Width = 64, Height = 64, SizeMode = PictureBoxSizeMode.Zoom, Image = Brand.Mark(64, false) };
        var stTxt = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 12F), Margin = new Padding(10, 18, 0, 0) };
        stRow.Controls.Add(stPic); stRow.Controls.Add(stTxt);
        pg.Controls.Add(stRow);
        // Starts false to match the inactive image loaded into stPic above.
        var lastActive = false;
        refresh += () =>
        {
            // Swaps the status image only when the active state flips, and disposes the previous
            // bitmap after the new one is assigned so images don't pile up.
            if (State.Active != lastActive) { lastActive = State.Active; var old = stPic.Image; stPic.Image = Brand.Mark(64, lastActive); old?.Dispose(); }
            stTxt.Text = State.Active ? State.Tech + " is connected to this computer" : "Ready - waiting for your technician";
            stTxt.ForeColor = State.Active ? Color.FromArgb(30, 158, 58) : Brand.Teal;
        };
        pg.Controls.Add(Head("Computer Name"));
        var nameRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0) };
        var name = new Label { AutoSize = true, Font = new Font("Segoe UI", 11F), Margin = new Padding(0, 6, 8, 0), Tag = "name" };
        var rename = Btn("Rename", () =>
        {
            // Prompt returns null on Cancel, so cancelling and blank input both leave the name
            // unchanged.
            var n = Prompt("Computer name", S.ComputerName);
            if (string.IsNullOrWhiteSpace(n)) return;
            S.ComputerName = n.Trim();
            name.Text = S.ComputerName;
            // In the UI role the new name is sent through UiClient; otherwise Program.Rename runs on a
            // background task and its result is not awaited.
            if (Role.IsUi) UiClient.Send(new { t = "rename", name = S.ComputerName });
            else _ = Task.Run(() => Program.Rename(S.ComputerName));
        });
        nameRow.Controls.Add(name); nameRow.Controls.Add(rename);
        pg.Controls.Add(nameRow);
        pg.Controls.Add(Head("Connection Status"));
        var conn = new Label { AutoSize = true, ForeColor = Color.DimGray };
        pg.Controls.Add(conn);
        pg.Controls.Add(Head("Computer Deployed by"));
        var by = new Label { AutoSize = true, ForeColor = Color.DimGray };
        pg.Controls.Add(by);
        // refreshed on every navigation via Show(), so the client sees changes without restarting
        refresh += () => by.Text = S.DeployedBy + "\n" + S.Contact;
        pg.Controls.Add(Head("Live activity"));
        // Fixed-height 2 by 3 grid with equal 50 percent columns and one-third rows; its width and
        // height are set by Rewrap.
        var grid = new TableLayoutPanel { AutoSize = false, ColumnCount = 2, RowCount = 3, Margin = new Padding(0, 4, 0, 0), Tag = "cards" };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        for (var i = 0; i < 3; i++)
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / 3));
        grid.Controls.Add(Stat("Server link", out var vLink), 0, 0);
        grid.Controls.Add(Stat("Session", out var vSess), 1, 0);
        grid.Controls.Add(Stat("Session time", out var vTime), 0, 1);
        grid.Controls.Add(Stat("Total sent / received", out var vTot), 1, 1);
        grid.Controls.Add(Stat("Sent this session", out var vSent), 0, 2);
        grid.Controls.Add(Stat("Received this session", out var vRecv), 1, 2);
        pg.Controls.Add(grid);
        refresh += () =>
        {
            // Rewritten on every refresh, so a rename from elsewhere also shows up here.
            name.Text = S.ComputerName;
            conn.Text = State.Conn + " - " + State.SessionText;
            SetStat(vLink, State.Conn);
            SetStat(vSess, (State.Tech != string.Empty) ? State.Tech : "None");
            // Elapsed time is the current tick count minus the session start, in milliseconds;
            // 3,725,000 ms shows as 01:02:05.
            SetStat(vTime, (State.Tech != string.Empty) ? TimeSpan.FromMilliseconds(Environment.TickCount64 - State.SessionStartTicks).ToString("hh\\:mm\\:ss") : "-");
            SetStat(vSent, Bytes(State.Sent));
            SetStat(vRecv, Bytes(State.Recv));
            // Totals add the saved lifetime counters to the current session's counters, so the
            // figure keeps growing during a session before anything is saved.
            SetStat(vTot, Bytes(S.TotalSent + State.Sent) + " / " + Bytes(S.TotalRecv + State.Recv));
        };
        return pg;
    }

    // ---- Settings page ----
    private Control SettingsPage()
    {
        var pg = Page();
        // Each toggle saves at once and then asks Sys to apply the new value to the system.
        pg.Controls.Add(Check("Enable auto launch", S.AutoLaunch, v => { S.AutoLaunch = v; Settings.Save(); Sys.ApplyAutoLaunch(); }));
        pg.Controls.Add(Desc("Start DalneLio automatically when you sign in, so your technician can always find this computer."));
        pg.Controls.Add(Head("System power options"));
        pg.Controls.Add(Check("Keep this computer awake while the streamer is running", S.KeepAwake, v => { S.KeepAwake = v; Settings.Save(); Sys.ApplyKeepAwake(); }));
        pg.Controls.Add(Btn("Change Sleep Settings...", () => Process.Start(new ProcessStartInfo("ms-settings:powersleep") { UseShellExecute = true })));
        pg.Controls.Add(Head("Idle session timeout"));
        pg.Controls.Add(Desc("Remote sessions automatically disconnect after this many minutes of no activity (0 means no timeout)."));
        // S.IdleMinutes must be within 0 to 1440 here, or assigning Value throws.
        var up = new NumericUpDown { Minimum = 0, Maximum = 1440, Value = S.IdleMinutes, Width = 70 };
        // Subscribed after Value is set, so building the page does not trigger a save.
        up.ValueChanged += (_, _) => { S.IdleMinutes = (int)up.Value; Settings.Save(); };
        pg.Controls.Add(up);
        return pg;
    }

    // ---- Security page ----
    private Control SecurityPage()
    {
        var pg = Page();
        pg.Controls.Add(Head("Require additional password to connect"));
        var rbs = Group();
        // Both radios have no-op callbacks; the choice takes effect only when Save is pressed.
        var rbNo = Radio("No additional password", !S.HasCode, _ => { });
        var rbCode = Radio("Require security code", S.HasCode, _ => { });
        rbs.Controls.Add(rbNo); rbs.Controls.Add(rbCode);
        var code = new TextBox { UseSystemPasswordChar = true, Width = 300, PlaceholderText = S.HasCode ? "Code is set - type a new one to change it" : "Create your security code" };
        var code2 = new TextBox { UseSystemPasswordChar = true, Width = 300, PlaceholderText = "Confirm your security code" };
        var msg = new Label { AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(0, 4, 0, 0) };
        var save = Btn("Save", () =>
        {
            // Selecting "No additional password" removes the code by passing null, whatever is
            // typed in the boxes.
            if (rbNo.Checked) { Settings.RequestCode(null); msg.ForeColor = Brand.Teal; msg.Text = "Security code removed."; code.PlaceholderText = "Create your security code"; return; }
            // keeping the stored code is allowed (empty fields + the radio selected should not report "do not match")
            if (code.Text == "" && S.HasCode) { msg.ForeColor = Brand.Teal; msg.Text = "Security code unchanged."; return; }
            var c = code.Text;
            // Requires 8 to 20 characters with at least one letter and one digit: "abc12345"
            // passes, while "abcdefgh" fails for lacking a digit.
            if (c.Length < 8 || c.Length > 20 || !c.Any(char.IsLetter) || !c.Any(char.IsDigit))
            { msg.ForeColor = Color.Firebrick; msg.Text = "Use 8 to 20 characters with at least one letter and one number."; return; }
            if (c != code2.Text) { msg.ForeColor = Color.Firebrick; msg.Text = "The codes do not match."; return; }
            // Both boxes are cleared after a successful save so the typed code does not stay in
            // the form.
            Settings.RequestCode(c); code.Clear(); code2.Clear(); msg.ForeColor = Brand.Teal; msg.Text = "Security code saved.";
        });
        // The code boxes are usable only while "Require security code" is selected; the call below
        // sets the initial state.
        void SetCodeBoxes() { code.Enabled = code2.Enabled = rbCode.Checked; }
        rbCode.CheckedChanged += (_, _) => SetCodeBoxes();
        rbNo.CheckedChanged += (_, _) => SetCodeBoxes();
        SetCodeBoxes();
        pg.Controls.Add(rbs); pg.Controls.Add(code); pg.Controls.Add(code2); pg.Controls.Add(save); pg.Controls.Add(msg);

        pg.Controls.Add(Head("Request permission to connect"));
        pg.Controls.Add(Desc("Ask for your permission when a technician tries to connect to this computer."));
        var prs = Group();
        // Permission values: 1 asks and rejects on no answer, 2 asks and allows on no answer, 0
        // asks nothing; any other stored value leaves no radio checked.
        prs.Controls.Add(Radio("Ask - reject the connection if nobody answers within 30 seconds", S.Permission == 1, _ => { S.Permission = 1; Settings.Save(); }));
        prs.Controls.Add(Radio("Ask - allow the connection if nobody answers within 30 seconds", S.Permission == 2, _ => { S.Permission = 2; Settings.Save(); }));
        prs.Controls.Add(Radio("No permission required", S.Permission == 0, _ => { S.Permission = 0; Settings.Save(); }));
        pg.Controls.Add(prs);
        // When the server has locked this setting, the whole group is disabled and an explanation
        // is added below it.
        if (Settings.IsLocked("Permission"))
        {
            prs.Enabled = false;
            pg.Controls.Add(Desc("This is set by RalriTra support for your organisation and cannot be changed here."));
        }

        pg.Controls.Add(Head("Session options"));
        pg.Controls.Add(Check("Lock this computer at the end of session", S.LockAtEnd, v => { S.LockAtEnd = v; Settings.Save(); }));
        // A setting the server has deployed for this company cannot be switched off here, so the box is greyed
        // out and says why instead of silently snapping back.
        var files = Check("Allow file transfer and copying files between computers" + (Settings.IsLocked("AllowFiles") ? " (set by RalriTra support)" : ""), S.AllowFiles, v => { S.AllowFiles = v; Settings.Save(); });
        // The same lock check drives both the label suffix and the disabled state, so they always
        // agree.
        files.Enabled = !Settings.IsLocked("AllowFiles");
        pg.Controls.Add(files);
        // The suffix is added only when Role.IsUi is false.
        pg.Controls.Add(Check("Lock this computer at the start of session" + (Role.IsUi ? "" : " (needs the service version)"), S.LockAtStart, v => { S.LockAtStart = v; Settings.Save(); }));
        pg.Controls.Add(Desc("The technician then sees the Windows sign-in screen and signs in themselves. Use only if the technician has their own account on this PC."));
        pg.Controls.Add(new Label { Text = "The technician can also blank this screen or lock this keyboard and mouse during a session. Both switch off automatically when the session ends.", ForeColor = Color.DimGray, AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(0, 8, 0, 4) });
        return pg;
    }

    // ---- Advanced page ----
    private Control AdvancedPage()
    {
        var pg = Page();
        pg.Controls.Add(Head("IP Address"));
        var ips = new Label { AutoSize = true, ForeColor = Color.DimGray, MaximumSize = new Size(500, 0) };
        pg.Controls.Add(ips);
        refresh += () =>
        {
            // When Audit.Sampling is set, fixed text is shown and the interface scan is skipped.
            if (Audit.Sampling) { ips.Text = "192.168.1.25    Ethernet"; return; }
            var lines = new List<string>();
            // Lists the IPv4 unicast addresses of every up, non-loopback interface, one "address
            // interface" line each; this runs on every refresh while the window is visible.
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                foreach (var addr in ni.GetIPProperties().UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork))
                    lines.Add($"{addr.Address}    {ni.Name}");
            ips.Text = string.Join("\n", lines);
        };

        pg.Controls.Add(Head("Server"));
        var srv = Desc("");
        pg.Controls.Add(srv);
        // Shows at most the first 8 characters of the device ID; Math.Min avoids a range error
        // when the ID is shorter.
        refresh += () => srv.Text = "Connected to: " + S.Server + "\nDevice ID: " + S.DeviceId[..Math.Min(8, S.DeviceId.Length)] + "...";

        pg.Controls.Add(Head("Proxy settings"));
        pg.Controls.Add(Desc("Only needed if this network requires a proxy to reach the internet. Takes effect on the next reconnect."));
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0) };
        var host = new TextBox { Width = 220, Text = S.ProxyHost, PlaceholderText = "Proxy host" };
        // Port 0 is shown as an empty box, matching how Apply stores an empty port.
        var port = new TextBox { Width = 70, Text = S.ProxyPort == 0 ? "" : S.ProxyPort.ToString(), PlaceholderText = "Port" };
        row.Controls.Add(host); row.Controls.Add(port);
        // A port that is empty or not a number is saved as 0; the host is trimmed before saving.
        row.Controls.Add(Btn("Apply", () => { S.ProxyHost = host.Text.Trim(); S.ProxyPort = int.TryParse(port.Text, out var p) ? p : 0; Settings.Save(); }));
        pg.Controls.Add(row);

        pg.Controls.Add(Head("Picture quality"));
        pg.Controls.Add(Desc("Lower quality uses less data and is faster on slow connections."));
        var q = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        q.Items.AddRange(new object[] { "Fast (low quality)", "Balanced", "Sharp (high quality)" });
        // Maps the stored quality to a preset: 40 or below is Fast, 75 or above is Sharp, anything
        // else is Balanced, e.g. 60 shows Balanced.
        q.SelectedIndex = S.Quality <= 40 ? 0 : (S.Quality >= 75 ? 2 : 1);
        // Subscribed after the initial selection, so only user choices save, writing 35, 55 or 80;
        // a stored 60 becomes 55 once Balanced is picked again.
        q.SelectedIndexChanged += (_, _) => { S.Quality = q.SelectedIndex == 0 ? 35 : (q.SelectedIndex == 2 ? 80 : 55); Settings.Save(); };
        pg.Controls.Add(q);

        pg.Controls.Add(Head("Streamer log files"));
        // The folder is created first so Explorer always opens an existing directory.
        pg.Controls.Add(Btn("Open log folder", () => { Directory.CreateDirectory(Log.Dir); Process.Start("explorer.exe", Log.Dir); }));
        return pg;
    }

    // ---- About page ----
    private Control AboutPage()
    {
        var pg = Page();
        var logo = new PictureBox { Image = Brand.AppLogo(170), SizeMode = PictureBoxSizeMode.Zoom, Width = 170, Height = 170, Margin = new Padding(0, 0, 0, 8) };
        pg.Controls.Add(logo);
        pg.Controls.Add(new Label { Text = "RalriTra Streamer", Font = new Font("Segoe UI Semibold", 14F), AutoSize = true });
        // Shows major.minor.build of the running assembly, falling back to 0.1.0 when it has no
        // version.
        pg.Controls.Add(new Label { Text = "Version " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0"), ForeColor = Color.Gray, AutoSize = true });
        pg.Controls.Add(Head("Deployed by"));
        // Set once at construction, unlike the Status page label, which is refreshed.
        pg.Controls.Add(new Label { Text = S.DeployedBy + "\n" + S.Contact + "\nwww.support-vendor.example", AutoSize = true, ForeColor = Color.DimGray });
        pg.Controls.Add(Head("Security"));
        pg.Controls.Add(Desc("Connections to this computer go through your RalriTra server and only start after a technician signs in. Every session is recorded in the server's audit log."));
        return pg;
    }

    /// <summary>In-house rename prompt (no Microsoft.VisualBasic dependency).</summary>
    private static string? Prompt(string title, string current)
    {
        // The using disposes the dialog after ShowDialog returns; the text is read before disposal
        // because the return expression runs first.
        using var f = new Form
        {
            Text = title, AutoScaleMode = AutoScaleMode.Dpi, AutoScaleDimensions = new SizeF(96F, 96F), ClientSize = new Size(360, 110), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 9.5F)
        };
        // Starts filled with the current name and limits input to 60 characters.
        var box = new TextBox { Left = 16, Top = 16, Width = 328, Text = current, MaxLength = 60, Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right };
        var ok = new Button { Text = "OK", Left = 188, Top = 62, Width = 75, Height = 30, DialogResult = DialogResult.OK, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        var cancel = new Button { Text = "Cancel", Left = 269, Top = 62, Width = 75, Height = 30, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        f.Controls.AddRange(new Control[] { box, ok, cancel });
        // Enter confirms and Escape cancels through the accept and cancel buttons.
        f.AcceptButton = ok; f.CancelButton = cancel;
        // Any result other than OK, including closing the dialog, returns null.
        return f.ShowDialog() == DialogResult.OK ? box.Text : null;
    }
}

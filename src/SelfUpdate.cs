/*
 * Updating the installed program. In the agent, Start asks the server from time to time for an offer
 * (UpdateCore.Check: newer than this version and signed with the update key) and downloads it
 * (UpdateCore.Download, which checks it again). The new file takes the program's place, the old one
 * is moved aside, and the agent ends so that the service starts the new version. In the tray
 * companion, WatchUi sees the program's file replaced and starts the new one in its place.
 */
using System.Diagnostics;

static class SelfUpdate {
    /// <summary>What the server's offers for this program are called.</summary>
    const string Kind = "streamer";

    public static void Start() => _ = Task.Run(async () => {
        for (var wait = TimeSpan.FromMinutes(2); ; wait = TimeSpan.FromHours(6)) {
            await Task.Delay(wait);
            try { await Check(); } catch (Exception e) { Log.Write("update: " + e.Message); }
        }
    });

    /// <summary>One look at the server's offer; a verified newer version replaces this one.</summary>
    internal static async Task Check() {
        var s = Settings.Current;
        if (s.Server == "") return;
        using var http = Net.Http(s.ServerPin);
        var offer = await UpdateCore.Check(http, s.Server, Kind, SysInfo.Version);
        if (offer == null) {
            Log.Write($"update: nothing taken (v{SysInfo.Version}): the server offers no newer version signed with the update key");
            return;
        }
        string exe = Environment.ProcessPath!, next = exe + ".new";
        var (ok, err) = await UpdateCore.Download(http, s.Server, Kind, offer, next, SysInfo.Version);
        if (!ok) {
            Log.Write($"update to v{offer.Version} refused: {err}");
            return;
        }
        File.Move(exe, exe + ".old", true);
        File.Move(next, exe);
        Log.Write($"updated to v{offer.Version}; the service starts the new version");
        Ui.Host.BeginInvoke(new Action(() => Environment.Exit(0)));
    }

    /// <summary>In the tray companion: when the program's file is replaced, the new one takes over.</summary>
    public static void WatchUi() {
        string exe = Environment.ProcessPath!;
        var was = File.GetLastWriteTimeUtc(exe);
        var timer = new System.Windows.Forms.Timer { Interval = 15000 };
        timer.Tick += (_, _) => {
            if (!File.Exists(exe) || File.GetLastWriteTimeUtc(exe) == was) return;
            timer.Stop();
            Log.Write("the program was updated; starting the new version");
            Process.Start(new ProcessStartInfo("cmd.exe",
                $"/c ping -n 3 127.0.0.1 >nul & start \"\" \"{exe}\" --ui --background") {
                CreateNoWindow = true, UseShellExecute = false });
            Environment.Exit(0);
        };
        timer.Start();
    }
}

/*
 * Dispatches a command string from the support server, matching first by prefix and then by exact
 * value. "policy:" text goes to Settings.ApplyPolicy. "wol:" and "rename:" carry an argument after
 * the colon. The remaining commands are matched exactly in a switch, and unknown ones are ignored.
 * Reboots launch shutdown.exe with a 60-second delay and an on-screen message rather than
 * restarting at once. Role.IsAgent decides the path: the agent form can set and clear safe boot,
 * while the other form relaunches its own executable.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

// Commands pushed down by the support server.
internal static class Commands
{
    public static void Run(string cmd)
    {
        // Policy commands are not logged at all, and rename commands log only the word "rename"
        // rather than the text with its argument.
        if (!cmd.StartsWith("policy:"))
            Log.Write("command from server: " + (cmd.StartsWith("rename:") ? "rename" : cmd));

        if (cmd.StartsWith("policy:"))
        {
            // Substring(7) drops the seven characters of "policy:".
            Settings.ApplyPolicy(cmd.Substring(7));
            return;
        }

        if (cmd.StartsWith("wol:"))
        {
            string arg = cmd.Substring(4);
            // WakeOnLan.Send sleeps between send rounds and catches and logs its own errors, so it
            // runs on the thread pool and Run returns at once.
            Task.Run(() => WakeOnLan.Send(arg));
            return;
        }

        if (cmd.StartsWith("rename:"))
        {
            // Control characters are removed first, then the result is trimmed and cut to 60
            // characters. For example, "rename:  Desk\t01 " gives "  Desk\t01 ", then "  Desk01 ",
            // then "Desk01".
            string newName = new string(cmd.Substring(7).Where(ch => !char.IsControl(ch)).ToArray()).Trim();
            if (newName.Length > 60) newName = newName.Substring(0, 60);
            // An empty result, or a name equal to the current one, saves nothing and logs nothing.
            if (newName != "" && newName != Settings.Current.ComputerName)
            {
                Settings.Current.ComputerName = newName;
                Settings.Save();
                Log.Write("computer name is now " + newName);
            }
            return;
        }

        switch (cmd)
        {
            case "safemode-reboot":
                // Outside the agent role the server is only notified, and no registry or boot
                // setting is touched.
                if (!Role.IsAgent)
                {
                    Link.Notify("Safe-mode reboot needs the service version of the streamer.");
                    return;
                }
                try
                {
                    // The service has to be allowed to start in safe mode with networking.
                    using (RegistryKey k = Registry.LocalMachine.CreateSubKey(
                        "SYSTEM\\CurrentControlSet\\Control\\SafeBoot\\Network\\DalneLioSvc"))
                    {
                        k.SetValue("", "Service");
                    }
                    // An exception in any step before Process.Start skips the shutdown and is only
                    // logged.
                    SafeBoot.MarkFlagSet();
                    SafeBoot.Bcdedit("/set {current} safeboot network");
                    Process.Start(new ProcessStartInfo(SafeBoot.System32("shutdown.exe"),
                        "/r /t 60 /c \"RalriTra support is restarting this computer in safe mode in 60 seconds. Please save your work.\"")
                    { CreateNoWindow = true, UseShellExecute = false });
                }
                catch (Exception ex)
                {
                    Log.Write("safe-mode reboot: " + ex.Message);
                }
                break;

            case "reboot":
                if (Role.IsAgent)
                {
                    try
                    {
                        // A plain reboot in the agent role first removes the safeboot value and
                        // the marker. Errors there are swallowed so the reboot below still runs.
                        SafeBoot.Bcdedit("/deletevalue {current} safeboot");
                        SafeBoot.ClearMarker();
                    }
                    catch
                    {
                    }
                }
                // This Process.Start is outside any try, so a failure to launch shutdown.exe
                // propagates to the caller of Run.
                Process.Start(new ProcessStartInfo(SafeBoot.System32("shutdown.exe"),
                    "/r /t 60 /c \"RalriTra support is restarting this computer in 60 seconds. Please save your work. To cancel, open Command Prompt and run: shutdown /a\"")
                { CreateNoWindow = true, UseShellExecute = false });
                break;

            case "restart-streamer":
                if (Role.IsAgent)
                {
                    Log.Write("restarting: the service starts the agent again");
                    // Environment.Exit is posted through BeginInvoke to the thread that owns
                    // Ui.Host rather than called on the current thread.
                    Ui.Host.BeginInvoke(new Action(() => Environment.Exit(0)));
                    return;
                }
                // A hidden cmd waits about two seconds (three loopback pings, one second apart)
                // and then starts the same executable with --background --restarted. This gives
                // the current instance time to exit first.
                Process.Start(new ProcessStartInfo("cmd.exe",
                    "/c ping -n 3 127.0.0.1 >nul & start \"\" \"" + Environment.ProcessPath + "\" --background --restarted")
                { CreateNoWindow = true, UseShellExecute = false });
                // The UI message loop is ended only after the relaunch helper has been started.
                Ui.Host.BeginInvoke(new Action(Application.Exit));
                break;
        }
    }
}

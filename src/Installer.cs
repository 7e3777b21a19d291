/*
 * Installs the program from a deploy copy (an .exe carrying a deploy block) and removes it again.
 * Install keeps the block's configuration for enrollment, stops what runs from the install folder,
 * copies the program there without the block, locks the data folder, registers what starts it (the
 * DalneLioSvc service and the tray companion where the service can be created, the standalone
 * program otherwise; both from the machine's Run key) and starts the installed copy. Uninstall stops
 * and removes all of that. Windows' own sc.exe and icacls.exe do the system's part.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

static class Installer {
    const string Service = "DalneLioSvc", RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);

    /// <summary>The install folder: DALNELIO_INSTALL_DIR, else DalneLio under Program Files.</summary>
    static string Dir => Environment.GetEnvironmentVariable("DALNELIO_INSTALL_DIR") is { Length: > 0 } d ? d
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DalneLio");
    static string Exe => Path.GetFullPath(Path.Combine(Dir, "DalneLio.exe"));

    /// <summary>Whether this process runs the installed copy.</summary>
    public static bool IsInstalled => string.Equals(Environment.ProcessPath, Exe, StringComparison.OrdinalIgnoreCase);

    public static void Install(string[] args) {
        Log.Write($"installing v{SysInfo.Version} into {Dir}");
        Settings.Load();
        Settings.Current.PendingDeploy = Deploy.ToJson(Deploy.Read()!);
        Settings.Save();
        bool service = Role.ServiceInstalled();
        StopAll(service);

        // A file still in use (a copy that is ending) is moved aside rather than written over.
        void Put(string from, string to, Action<string, string> copy) {
            if (File.Exists(to)) File.Move(to, to + ".old", true);
            copy(from, to);
        }
        string src = Path.GetDirectoryName(Environment.ProcessPath)!;
        Directory.CreateDirectory(Dir);
        foreach (var f in Directory.GetFiles(src, "*.dll").Concat(Directory.GetFiles(src, "*.so")))
            Put(f, Path.Combine(Dir, Path.GetFileName(f)), File.Copy);
        if (File.Exists(Environment.ProcessPath + ".config"))
            Put(Environment.ProcessPath + ".config", Exe + ".config", File.Copy);
        Put(Environment.ProcessPath!, Exe, Deploy.CopyWithoutConfig);

        DataAcl.Lock(Settings.Dir, Run, Log.Write);
        if (!service) {
            var (code, output) = Run("sc.exe", $"create {Service} binPath= \"\\\"{Exe}\\\" --service\" start= auto DisplayName= \"RalriTra Streamer\"", 30000);
            service = code == 0;
            if (!service) Log.Write("no service (the standalone program is installed): " + output.Trim());
        }
        // Started at sign-in: the tray companion when the service is there, else the standalone program.
        using (var k = Registry.LocalMachine.CreateSubKey(RunKey))
            k.SetValue("DalneLio", $"\"{Exe}\" --background");
        if (service) Run("sc.exe", "start " + Service, 30000);
        Process.Start(new ProcessStartInfo(Exe) { UseShellExecute = false, WorkingDirectory = Dir });
        Log.Write("installed" + (service ? " with the service" : ""));
    }

    public static void Uninstall(string[] args) {
        bool service = Role.ServiceInstalled();
        StopAll(service);
        if (service) Run("sc.exe", "delete " + Service, 30000);
        using (var k = Registry.LocalMachine.OpenSubKey(RunKey, true))
            k?.DeleteValue("DalneLio", false);
        // The folder goes once this process has ended, as it may be running from it.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"{Dir}\"") {
            CreateNoWindow = true, UseShellExecute = false });
        Log.Write("uninstalled");
    }

    /// <summary>Stops the service (it ends the agent) and ends the other copies running from the install folder.</summary>
    static void StopAll(bool service) {
        if (service && Run("sc.exe", "stop " + Service, 30000).code == 0)
            for (int i = 0; i < 60 && !Run("sc.exe", "query " + Service, 30000).stdout.Contains("STOPPED"); i++)
                Thread.Sleep(500);
        foreach (var p in Process.GetProcesses()) {
            using (p) {
                var h = OpenProcess(0x1000, false, (uint)p.Id);     // PROCESS_QUERY_LIMITED_INFORMATION
                if (h == IntPtr.Zero) continue;
                var sb = new StringBuilder(1024);
                int n = sb.Capacity;
                bool ours = QueryFullProcessImageName(h, 0, sb, ref n) && p.Id != Process.GetCurrentProcess().Id &&
                    string.Equals(sb.ToString(), Exe, StringComparison.OrdinalIgnoreCase);
                CloseHandle(h);
                if (!ours) continue;
                try { p.Kill(); p.WaitForExit(10000); Log.Write("ended process " + p.Id); }
                catch (Exception e) { Log.Write("could not end process " + p.Id + ": " + e.Message); }
            }
        }
    }

    /// <summary>DataAcl's runner, and sc.exe's: the exit code and what the program wrote.</summary>
    static (int code, string stdout) Run(string file, string args, int waitMs) {
        using var p = Process.Start(new ProcessStartInfo(file, args) {
            CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(waitMs)) {
            try { p.Kill(); } catch { }
            return (-1, file + " did not finish");
        }
        return (p.ExitCode, output.Result);
    }
}

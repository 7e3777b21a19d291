/*
 * The Windows service DalneLioSvc. The service control manager is reached through advapi32 itself
 * (under Mono ServiceBase.Run does nothing): Run hands ServiceMain to the dispatcher, which returns
 * once the service reports itself stopped. ServiceMain reports the service running, takes the
 * computer out of a safe-mode boot that SafeBoot marked, and starts the thread that keeps the agent
 * running: this program with --agent, under the service's own token moved into the console session
 * (so it also runs at the sign-in screen), started again a few seconds after it ends. A stop ends
 * the agent first.
 */
using System.Runtime.InteropServices;
using System.Text;

static class ServiceHost {
    const string Name = "DalneLioSvc";
    const int Stopped = 1, StopPending = 3, Running = 4;
    const int ControlStop = 1, ControlShutdown = 5;

    delegate void MainFn(int argc, IntPtr argv);
    delegate int HandlerFn(int control, int type, IntPtr data, IntPtr ctx);

    [StructLayout(LayoutKind.Sequential)]
    struct TableEntry { [MarshalAs(UnmanagedType.LPWStr)] public string Name; public MainFn Main; }

    [StructLayout(LayoutKind.Sequential)]
    struct Status { public int Type, State, Accepted, ExitCode, SpecificExitCode, CheckPoint, WaitHint; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct StartupInfo {
        public int Size;
        public string Reserved, Desktop, Title;
        public int X, Y, Width, Height, Columns, Rows, Fill, Flags;
        public short Show, Reserved2;
        public IntPtr Reserved3, In, Out, Err;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ProcessInfo { public IntPtr Process, Thread; public int Pid, Tid; }

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool StartServiceCtrlDispatcherW(TableEntry[] table);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr RegisterServiceCtrlHandlerExW(string name, HandlerFn handler, IntPtr ctx);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool SetServiceStatus(IntPtr h, ref Status s);
    [DllImport("kernel32.dll")]
    static extern IntPtr GetCurrentProcess();
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool DuplicateTokenEx(IntPtr token, int access, IntPtr attrs, int level, int type, out IntPtr dup);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool SetTokenInformation(IntPtr token, int cls, ref uint value, int size);
    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);
    [DllImport("userenv.dll")]
    static extern bool DestroyEnvironmentBlock(IntPtr env);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcessAsUserW(IntPtr token, string? app, StringBuilder cmd, IntPtr pattrs, IntPtr tattrs,
        bool inherit, int flags, IntPtr env, string dir, ref StartupInfo si, out ProcessInfo pi);
    [DllImport("kernel32.dll")]
    static extern uint WaitForSingleObject(IntPtr h, uint ms);
    [DllImport("kernel32.dll")]
    static extern bool TerminateProcess(IntPtr h, uint code);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);

    // Kept here: the service control manager calls them after Run has handed them over.
    static readonly MainFn main = ServiceMain;
    static readonly HandlerFn handler = Handler;
    /// <summary>Guards agent and stopping, so a stop never misses an agent being started.</summary>
    static readonly object gate = new();
    static IntPtr status, agent;
    static bool stopping;

    public static void Run() {
        var table = new[] { new TableEntry { Name = Name, Main = main }, new TableEntry() };
        if (!StartServiceCtrlDispatcherW(table))
            Log.Write("service: not started by the service control manager (error " + Marshal.GetLastWin32Error() + ")");
    }

    static void ServiceMain(int argc, IntPtr argv) {
        status = RegisterServiceCtrlHandlerExW(Name, handler, IntPtr.Zero);
        Report(Running);
        Log.Write($"service started (v{SysInfo.Version})");
        // The safe-mode reboot sets the boot option once; left set, the computer would boot into
        // safe mode again and again.
        try {
            if (SafeBoot.Marked) {
                SafeBoot.Bcdedit("/deletevalue {current} safeboot");
                SafeBoot.ClearMarker();
                Log.Write("safe-mode boot cleared");
            }
        } catch (Exception e) { Log.Write("safe-mode boot: " + e.Message); }
        new Thread(KeepAgent) { IsBackground = true }.Start();
    }

    static int Handler(int control, int type, IntPtr data, IntPtr ctx) {
        if (control != ControlStop && control != ControlShutdown) return 0;
        Report(StopPending);
        lock (gate) {
            stopping = true;
            if (agent != IntPtr.Zero) TerminateProcess(agent, 0);
        }
        Log.Write("service stopped");
        Report(Stopped);
        return 0;
    }

    static void Report(int state) {
        // SERVICE_WIN32_OWN_PROCESS; while running it takes stop and shutdown
        var s = new Status { Type = 0x10, State = state, Accepted = state == Running ? 1 | 4 : 0 };
        SetServiceStatus(status, ref s);
    }

    static void KeepAgent() {
        while (true) {
            IntPtr p;
            lock (gate) {
                if (stopping) return;
                p = agent = StartAgent();
            }
            if (p != IntPtr.Zero) {
                WaitForSingleObject(p, 0xFFFFFFFF);
                lock (gate) {
                    agent = IntPtr.Zero;
                    CloseHandle(p);
                    if (stopping) return;
                }
                Log.Write("the agent ended; it starts again in a few seconds");
            }
            Thread.Sleep(3000);
        }
    }

    /// <summary>The agent's process handle, or zero when it could not be started.</summary>
    static IntPtr StartAgent() {
        uint session = UserCtx.ConsoleSession;
        if (session == 0xFFFFFFFF) return IntPtr.Zero;     // the console is between sessions
        IntPtr own = IntPtr.Zero, token = IntPtr.Zero, env = IntPtr.Zero;
        try {
            // TOKEN_ALL_ACCESS; MAXIMUM_ALLOWED, SecurityImpersonation, TokenPrimary; TokenSessionId
            if (!OpenProcessToken(GetCurrentProcess(), 0xF01FF, out own) ||
                !DuplicateTokenEx(own, 0x2000000, IntPtr.Zero, 2, 1, out token) ||
                !SetTokenInformation(token, 12, ref session, 4) ||
                !CreateEnvironmentBlock(out env, token, false)) {
                Log.Write("service: no token for the console session (error " + Marshal.GetLastWin32Error() + ")");
                return IntPtr.Zero;
            }
            string exe = Environment.ProcessPath!;
            var si = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
            // CREATE_UNICODE_ENVIRONMENT
            if (!CreateProcessAsUserW(token, null, new StringBuilder($"\"{exe}\" --agent"), IntPtr.Zero, IntPtr.Zero,
                    false, 0x400, env, Path.GetDirectoryName(exe)!, ref si, out var pi)) {
                Log.Write("service: could not start the agent (error " + Marshal.GetLastWin32Error() + ")");
                return IntPtr.Zero;
            }
            CloseHandle(pi.Thread);
            Log.Write("agent started (process " + pi.Pid + ")");
            return pi.Process;
        } finally {
            if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
            if (token != IntPtr.Zero) CloseHandle(token);
            if (own != IntPtr.Zero) CloseHandle(own);
        }
    }
}

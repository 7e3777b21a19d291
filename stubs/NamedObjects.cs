/*
 * Stand-in for Windows' named kernel objects (not Windows). Mono keeps a named Mutex and a named
 * EventWaitHandle inside one process, so off Windows the build compiles these two in their place:
 * being in the global namespace they take the place of System.Threading's for the program's code.
 * The mutex is an flock on a file in the temp folder (released when the process ends); the event is
 * a file that Set creates and WaitOne takes away.
 */
using System.Runtime.InteropServices;

sealed class Mutex : IDisposable
{
    [DllImport("libc", SetLastError = true)] static extern int flock(int fd, int operation);
    readonly FileStream? held;

    public Mutex(bool initiallyOwned, string name, out bool createdNew)
    {
        var f = new FileStream(NamedObject.Path(name, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        createdNew = flock((int)f.SafeFileHandle.DangerousGetHandle(), 2 | 4) == 0;   // LOCK_EX | LOCK_NB
        if (createdNew) held = f; else f.Dispose();
    }

    public void Dispose() => held?.Dispose();
}

sealed class EventWaitHandle : IDisposable
{
    readonly string path;

    public EventWaitHandle(bool initialState, EventResetMode mode, string name)
    {
        path = NamedObject.Path(name, ".event");
        if (initialState) Set();
    }

    public bool Set() { File.WriteAllText(path, ""); return true; }

    public bool WaitOne()
    {
        while (true)
        {
            try { if (File.Exists(path)) { File.Delete(path); return true; } } catch (IOException) { }
            Thread.Sleep(200);
        }
    }

    public void Dispose() { }
}

static class NamedObject
{
    public static string Path(string name, string kind) =>
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dalnelio-" + name.Replace('\\', '-') + kind);
}

/*
 * Runs jobs on two long-lived background threads, one for capture and one for input, and each
 * thread is fed by its own queue. Before each job, a thread rebinds itself to the current input
 * desktop when the desktop's name has changed, so queued work acts on whichever desktop is active.
 * Callers use Run to get a result or Post for fire-and-forget work.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

// One dedicated thread per job type, attached to the current input desktop. Each worker
// follows the active desktop before every job.
sealed class DesktopWorker
{
    public static readonly DesktopWorker Capture = new("capture");
    public static readonly DesktopWorker Input = new("input");

    readonly BlockingCollection<Action> queue = new();
    nint current;           // worker thread only - the desktop this thread is bound to
    string currentName = "";
    public volatile string DesktopName = "";

    [DllImport("user32.dll", SetLastError = true)] static extern nint OpenInputDesktop(uint f, bool h, uint a);
    [DllImport("user32.dll", SetLastError = true)] static extern bool SetThreadDesktop(nint h);
    [DllImport("user32.dll")] static extern bool CloseDesktop(nint h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool GetUserObjectInformation(nint h, int index, [Out] char[] buf, int len, out int needed);

    DesktopWorker(string name)
    {
        new Thread(Loop) { IsBackground = true, Name = "desk-" + name }.Start();
    }

    void Loop()
    {
        foreach (var job in queue.GetConsumingEnumerable())
        {
            // If the switch fails, the error is ignored and the job runs on the desktop the thread
            // was bound to before.
            try { Switch(); } catch { }
            try { job(); } catch (Exception e) { Log.Write("desktop job: " + e.Message); }
        }
    }

    void Switch()
    {
        const uint GENERIC_ALL = 0x10000000, MAXIMUM_ALLOWED = 0x02000000;
        const int UOI_NAME = 2;
        nint h = OpenInputDesktop(0, false, GENERIC_ALL);
        // Falls back to MAXIMUM_ALLOWED when full access is refused; if no handle is returned, the
        // thread stays where it is.
        if (h == nint.Zero) h = OpenInputDesktop(0, false, MAXIMUM_ALLOWED);
        if (h == nint.Zero) return;
        var buf = new char[256];
        // The length argument is in bytes, so it is twice the char count.
        string name = GetUserObjectInformation(h, UOI_NAME, buf, buf.Length * 2, out _)
            ? new string(buf).TrimEnd('\0') : "";
        if (name == currentName) { CloseDesktop(h); return; }
        if (SetThreadDesktop(h))
        {
            nint old = current;
            current = h; currentName = name; DesktopName = name;
            // The old handle is closed only after the thread has moved off it.
            if (old != nint.Zero) CloseDesktop(old);
            if (name != "") Log.Write("input desktop: " + name);
        }
        else CloseDesktop(h);
    }

    public Task<T> Run<T>(Func<T> f)
    {
        // Continuations run asynchronously, so code awaiting the result does not run on the worker
        // thread and hold it up.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Add(() => { try { tcs.SetResult(f()); } catch (Exception e) { tcs.SetException(e); } });
        return tcs.Task;
    }

    public void Post(Action a) => queue.Add(a);
}

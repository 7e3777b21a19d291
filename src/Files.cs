/*
 * Serves the technician's file requests and shares copied files through the clipboard, all over
 * Link. Handle turns each incoming message into a job on one unbounded channel, and a background
 * loop started by the static constructor runs those jobs one at a time in arrival order. A
 * download runs on its own task once started. It reads 45 KiB pieces and sends each one only after
 * taking a permit from a per-id semaphore, and fack messages return those permits. An upload
 * writes base64 pieces to a ".ckpart" side file and moves it onto the destination at fend. The
 * uploads, downloads and windows dictionaries, keyed by request id, carry state between these
 * messages, and Cancel and Reset clear them.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Forms;

/// <summary>
/// Desktop file transfer and clipboard file sharing.
/// Runs in either executable: the file engine acts on the account that is in
/// the session, through UserCtx, so with the SYSTEM service installed the drag
/// is the real person's. File transfer is refused while the AllowFiles switch
/// is off.
/// File operations run one at a time, and a download never holds more than
/// 12 unacknowledged 45 KiB pieces, so the agent->device->viewer path keeps at
/// most about 540 KiB of a download in memory however large the file is.
/// </summary>
internal static class Files
{
    /// <summary>
    /// Size of each download read; base64 turns a full 46,080-byte piece into 61,440 characters in
    /// one fchunk message.
    /// </summary>
    private const int Chunk = 45 * 1024;
    /// <summary>
    /// Checked against the file's length before a download, and against both the declared size and
    /// the running written length during an upload.
    /// </summary>
    private const long MaxSize = 2L * 1024 * 1024 * 1024;          // 2 GB cap
    /// <summary>
    /// Passing either this total or ClipMaxFiles makes an offer send a notice to the technician
    /// instead.
    /// </summary>
    private const long ClipMax = 100L * 1024 * 1024;               // clipboard: at most 100 MB
    private const int ClipMaxFiles = 200;

    /// <summary>
    /// Each entry holds the open stream of the ".ckpart" file, its path and the final destination;
    /// EndUpload or Cancel removes it.
    /// </summary>
    private static readonly ConcurrentDictionary<int, (FileStream fs, string temp, string dest)> uploads = new();
    /// <summary>
    /// Lets fcancel and Reset stop a download's read loop; the download task removes its own entry
    /// when it ends.
    /// </summary>
    private static readonly ConcurrentDictionary<int, CancellationTokenSource> downloads = new();
    // Permits returned by the technician's fack messages. Without it a download
    // read the file as fast as it could and queued every 45 KiB piece on the
    // connection ahead of the remote-control frames, so one large pull delayed
    // keyboard and mouse until the queue drained.
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> windows = new();
    /// <summary>
    /// Every staging check compares against this folder, so clipboard copies are told apart from
    /// ordinary paths in either role.
    /// </summary>
    public static readonly string ClipDir = Role.IsAgent
        ? Path.Combine(Settings.Dir, "clipboard")
        : Path.Combine(Path.GetTempPath(), "CKClipboard");
    /// <summary>
    /// Joined path list of the last clipboard set from, or offered to, the technician; an equal
    /// list is not offered again.
    /// </summary>
    private static string lastSig = "";

    // Folders and downloads the technician is shown, and folders she manages,
    // belong to whoever is at the machine. Nothing else changes - the
    // clipboard files are staged by the device process and ours live there
    // too, so they must keep working - and IsInsideStaging stops a browse of
    // those staged copies redirecting to the interactive account.
    private static T AsUser<T>(string path, Func<T> f) =>
        PathPolicy.IsInsideStaging(path, ClipDir) ? f() : UserCtx.As(f!);

    // File operations run one at a time; the network reader never waits on disk.
    private static readonly Channel<Func<Task>> Work = Channel.CreateUnbounded<Func<Task>>();
    /// <summary>
    /// Runs once, before Files is first used, so the consumer loop exists before any job is queued.
    /// </summary>
    static Files()
    {
        // A job that throws is logged, and the loop moves on to the next one.
        _ = Task.Run(async () =>
        {
            await foreach (var job in Work.Reader.ReadAllAsync())
                try { await job(); }
                catch (Exception ex) { Log.Write("file job: " + ex.Message); }
        });
    }
    /// <summary>
    /// Read when a message arrives, not when its queued job runs.
    /// </summary>
    public static bool Allowed => Settings.Current.AllowFiles;

    // --- message handling ---------------------------------------------------

    private static string Str(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// A missing or non-32-bit id reads as 0, so a reply to such a request carries id 0.
    /// </summary>
    private static int Int(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.TryGetInt32(out var n) ? n : 0;

    /// <summary>The path a single-path command refers to, expanded and resolved
    /// by PathPolicy; anything that does not resolve is refused before it
    /// reaches the filesystem.</summary>
    private static string Arg(JsonElement e, string key, bool allowEmpty = false)
    {
        // A null from Resolve, or an empty result for a command that needs a real path, throws.
        // The job's catch turns that into a failed fres reply. Only fls allows empty, where ""
        // asks for the top-level view.
        var full = PathPolicy.Resolve(PathPolicy.Expand(Str(e, key), ClipDir));
        if (full == null || (full == "" && !allowEmpty)) throw new InvalidOperationException("Invalid path.");
        return full;
    }

    /// <summary>
    /// Every reply echoes the request id so the technician can match it to her request.
    /// </summary>
    private static Task Res(int id, bool ok, string? err = null, object? extra = null)
    { return Link.SendJson(new { t = "fres", id, ok, err, extra }); }

    private static bool Protected(string full)
    {
        // The Windows directory holds what the operating system needs to
        // start; refuse to remove or rename it, anything underneath it, or a
        // drive root.
        try
        {
            // Normalising and dropping trailing backslashes makes "C:\Windows\" equal "C:\Windows"
            // and reduces a root such as "C:\" to "C:".
            full = Path.GetFullPath(full).TrimEnd('\\');
            // Two characters or fewer is a bare drive like "C:", or nothing at all, and both count
            // as protected.
            if (full.Length <= 2) return true;
            // The backslash added to the prefix keeps a sibling such as "C:\WindowsOld" from
            // matching as if it sat under "C:\Windows".
            var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
            return string.Equals(full, windir, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(windir + "\\", StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }

    /// <summary>
    /// Runs on the caller's thread and only checks the switch there. Everything else is queued in
    /// arrival order, so fput, fchunk and fend reach StartUpload, WriteChunk and EndUpload in sequence.
    /// </summary>
    public static void Handle(string t, JsonElement e)
    {
        // Read before the switch check so the refusal still names the request it answers.
        var id = Int(e, "id");
        if (!Allowed)
        {
            // Refuse every file request while the switch is off rather than
            // granting any path; other messages are dropped.
            if (t is "fls" or "fmk" or "fdel" or "fren" or "fget" or "fput")
                _ = Res(id, false, "File transfer is switched off on this computer.");
            return;
        }
        Work.Writer.TryWrite(async () =>
        {
            try
            {
                switch (t)
                {
                    case "fls":
                        await List(id, Arg(e, "p", allowEmpty: true));
                        break;
                    case "fmk":
                        {
                            // The parent comes from Arg and the leaf from SafeName, so a name such
                            // as "sub\x" is refused before anything is created.
                            var full = Path.Combine(Arg(e, "p"), SafeName(Str(e, "n")));
                            // CreateDirectory also succeeds when the folder already exists, so a
                            // repeated create reports ok.
                            AsUser(full, () => Directory.CreateDirectory(full));
                            Log.Write("file: new folder " + Str(e, "n"));
                            await Res(id, true);
                            break;
                        }
                    case "fdel":
                        {
                            var full = Arg(e, "p");
                            if (Protected(full)) { await Res(id, false, "That location is protected."); break; }
                            // A folder is removed with everything in it. A missing file does not
                            // make File.Delete throw, so that case also reports ok.
                            AsUser(full, () => { if (Directory.Exists(full)) Directory.Delete(full, true); else File.Delete(full); return 0; });
                            Log.Write("file: deleted " + full);
                            await Res(id, true);
                            break;
                        }
                    case "fren":
                        {
                            var full = Arg(e, "p");
                            if (Protected(full)) { await Res(id, false, "That location is protected."); break; }
                            // Only the leaf changes; the item stays in its folder. Only the source
                            // is checked against Protected.
                            var dest = Path.Combine(Path.GetDirectoryName(full)!, SafeName(Str(e, "n")));
                            // Neither move overwrites: an existing target throws, and the catch
                            // below reports that as a failure.
                            AsUser(full, () => { if (Directory.Exists(full)) Directory.Move(full, dest); else File.Move(full, dest); return 0; });
                            Log.Write("file: renamed " + full);
                            await Res(id, true);
                            break;
                        }
                    case "fget":
                        // Returns at once and the transfer runs on its own task. This queue must
                        // stay free, because the fack that releases a download's permits arrives
                        // through this same queue.
                        StartDownload(id, Arg(e, "p"));
                        break;
                    case "fput":
                        // A missing or non-integer size counts as 0, which passes StartUpload's
                        // check; WriteChunk still limits the written length.
                        StartUpload(id, Arg(e, "p"), e.TryGetProperty("s", out var sz) && sz.TryGetInt64(out var n) ? n : 0);
                        break;
                    case "fchunk":
                        WriteChunk(id, Str(e, "d"));
                        break;
                    case "fend":
                        EndUpload(id);
                        break;
                    case "fack":
                        // One ack frees one permit; an ack for a finished or unknown id is
                        // ignored.
                        if (windows.TryGetValue(id, out var win)) win.Release();
                        break;
                    case "fcancel":
                        Cancel(id);
                        break;
                    case "fclip":
                        // Without a names array the list is empty, and SetClipboardFiles then does
                        // nothing.
                        SetClipboardFiles(Arg(e, "dir"),
                            e.TryGetProperty("names", out var nm)
                                ? nm.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new());
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failed file operation tells the device instead of dropping
                // the connection, so one bad transfer does not end remote control.
                Log.Write("file op " + t + " failed: " + ex.Message);
                // Sending the failure can itself throw if the connection is gone; that is
                // swallowed so the queue loop keeps running.
                try { await Res(id, false, ex.Message); } catch { }
            }
        });
    }

    /// <summary>Only file/folder names - single path components with no
    /// separator, drive or parent reference - ever reach the filesystem for a
    /// create or rename; anything else is refused.</summary>
    private static string SafeName(string? n)
    {
        n ??= "";
        // Path.GetFileName differs from the input whenever it has a directory part: for
        // "sub\a.txt" it returns "a.txt", so that name is refused.
        if (n == "" || n != Path.GetFileName(n) || n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidOperationException("Invalid name.");
        return n;
    }

    private static async Task List(int id, string p)
    {
        var items = new List<object>();
        // An empty path asks for the starting view: the user's folders and the drives.
        if (p == "")
        {
            // Drives and the folders that belong to the person at the machine.
            // Found through UserCtx, because under the service the service's
            // own profile is not the one she sees on her desktop.
            var profile = UserCtx.ProfileDir();
            // When no profile is found, only the drives are listed.
            if (profile != "")
                foreach (var (label, folder) in new[] {
                    ("Desktop", Path.Combine(profile, "Desktop")),
                    ("Documents", Path.Combine(profile, "Documents")),
                    ("Downloads", Path.Combine(profile, "Downloads")) })
                {
                    if (Directory.Exists(folder))
                        items.Add(new { n = folder, d = true, s = 0L, m = 0L, label });
                }
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // Skips drives with no media. For a drive, s carries free space rather than a
                    // size, and a drive that fails while being queried is left out.
                    if (d.IsReady)
                        items.Add(new { n = d.Name, d = true, s = d.TotalFreeSpace, m = 0L, label = d.Name + " (" + d.DriveType + ")" });
                }
                catch { }
            }
            await Link.SendJson(new { t = "fres", id, ok = true, p = "", items });
            return;
        }
        string? fullName = null, parent = null;
        bool exists = true;
        // The results leave the callback through the captured locals fullName, parent and exists.
        UserCtx.As(() =>
        {
            var di = new DirectoryInfo(p);
            if (!di.Exists) { exists = false; return; }
            fullName = di.FullName;
            // A root has no parent and reports "", the same path that asks for the top-level view.
            parent = di.Parent?.FullName ?? "";
            // Only the first 5000 entries are sent; the rest of a larger folder is not listed.
            foreach (var f in di.EnumerateFileSystemInfos().Take(5000))
            {
                // An entry whose attributes or length cannot be read is skipped rather than
                // failing the whole listing.
                try
                {
                    var isDir = f.Attributes.HasFlag(FileAttributes.Directory);
                    items.Add(new
                    {
                        n = f.Name,
                        d = isDir,
                        s = isDir ? 0L : ((FileInfo)f).Length,
                        m = new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
                        label = (string?)null
                    });
                }
                catch { }
            }
        });
        if (!exists) { await Res(id, false, "Folder not found."); return; }
        // p is the resolved full name, so the technician sees the canonical path rather than what
        // she typed.
        await Link.SendJson(new { t = "fres", id, ok = true, p = fullName, parent, items });
    }

    private static void StartDownload(int id, string p)
    {
        var cts = new CancellationTokenSource();
        // Twelve permits, one per 45 KiB piece in flight: 12 × 45 KiB = 540 KiB at most before
        // acks return.
        var win = new SemaphoreSlim(12);
        // Registered before the task starts so an fcancel queued right behind this fget finds it.
        downloads[id] = cts;
        windows[id] = win;
        _ = Task.Run(async () =>
        {
            try
            {
                (FileInfo fi, FileStream? fs) = AsUser(p, () =>
                {
                    var f = new FileInfo(p);
                    // Existence and size are checked together, and the null stream tells the
                    // caller which refusal message to send.
                    return !f.Exists || f.Length > MaxSize
                        ? (f, (FileStream?)null)
                        : (f, new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, true));
                });
                if (!fi.Exists) { await Res(id, false, "File not found."); return; }
                if (fs == null) { await Res(id, false, "File is larger than 2 GB."); return; }
                using (fs)
                {
                    Log.Write($"file: sending {p} ({fi.Length} bytes)");
                    // The header with name and size goes out before any piece, so the technician
                    // knows the length in advance.
                    await Link.SendJson(new { t = "fres", id, ok = true, n = fi.Name, s = fi.Length });
                    var buf = new byte[Chunk];
                    int n, seq = 0;
                    // A zero-byte read ends the loop. Because the file stays shared, the bytes
                    // sent are whatever was read, not necessarily the size announced.
                    while ((n = await fs.ReadAsync(buf, 0, buf.Length, cts.Token)) > 0)
                    {
                        // The wait comes after the read, so with all 12 permits out the next piece
                        // sits in buf until an ack arrives.
                        await win.WaitAsync(cts.Token);
                        await Link.SendJson(new { t = "fchunk", id, i = seq++, d = Convert.ToBase64String(buf, 0, n) });
                    }
                    await Link.SendJson(new { t = "fend", id });
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { await Link.SendJson(new { t = "fend", id, err = ex.Message }); }
            finally { downloads.TryRemove(id, out _); windows.TryRemove(id, out _); }
        });
    }

    private static void StartUpload(int id, string dest, long size)
    {
        if (size > MaxSize) { Res(id, false, "File is larger than 2 GB."); return; }
        var dir = Path.GetDirectoryName(dest);
        var temp = dest + ".ckpart";
        // Open the partial file as the person at the machine (staged copies
        // excepted), creating the staging folder a clipboard upload needs.
        var (err, fsIn) = AsUser(dest, () =>
        {
            // A clipboard upload creates its staging subfolder on demand; ordinary destinations
            // must already exist.
            if (PathPolicy.IsInsideStaging(dest, ClipDir)) Directory.CreateDirectory(dir!);
            if (!Directory.Exists(dir)) return ("The destination folder does not exist.", (FileStream?)null);
            if (Directory.Exists(dest)) return ("A folder with that name already exists.", (FileStream?)null);
            // FileMode.Create truncates any ".ckpart" left from an earlier attempt, and the
            // destination stays untouched until fend.
            return ((string?)null, new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536));
        });
        if (err != null || fsIn == null) { Res(id, false, err); return; }
        // A second fput with the same id replaces the earlier entry in the dictionary.
        uploads[id] = (fsIn, temp, dest);
        Log.Write($"file: receiving {dest} ({size} bytes)");
        Res(id, true);
    }

    private static void WriteChunk(int id, string b64)
    {
        // Pieces for an id that was cancelled, finished or never opened are dropped without a
        // reply.
        if (!uploads.TryGetValue(id, out var u)) return;
        var bytes = Convert.FromBase64String(b64);
        // Counts bytes already written plus this piece. At 2 GB minus 10 KB written, a 45 KiB
        // piece goes over, so the partial file is deleted before the failure is sent.
        if (u.fs.Length + bytes.Length > MaxSize) { Cancel(id); Res(id, false, "File is larger than 2 GB."); return; }
        u.fs.Write(bytes, 0, bytes.Length);
        // One ack per piece lets the technician pace uploads the way acks pace downloads.
        Link.SendJson(new { t = "fack", id });
    }

    private static void EndUpload(int id)
    {
        // TryRemove makes a repeated fend do nothing.
        if (!uploads.TryRemove(id, out var u)) return;
        // Closing the stream before the move is needed, because the side file was opened with
        // FileShare.None.
        u.fs.Dispose();
        // Overwrite is true, so an existing file at the destination is replaced.
        AsUser(u.dest, () => { File.Move(u.temp, u.dest, true); return 0; });
        Link.SendJson(new { t = "fdone", id, ok = true });
    }

    private static void Cancel(int id)
    {
        // Only signals the download; its own task removes the entries in its finally.
        if (downloads.TryGetValue(id, out var cts)) cts.Cancel();
        if (uploads.TryRemove(id, out var u))
        {
            // Failures while closing or deleting the partial file are ignored; the entry is
            // already gone.
            try { u.fs.Dispose(); File.Delete(u.temp); } catch { }
        }
    }

    public static void Reset()
    {
        foreach (var cts in downloads.Values) cts.Cancel();
        // Copies the keys first because Cancel removes entries from uploads during the loop.
        foreach (var id in uploads.Keys.ToList()) Cancel(id);
        try
        {
            if (Directory.Exists(ClipDir))
                foreach (var d in Directory.GetDirectories(ClipDir))
                    if (Directory.GetCreationTimeUtc(d) < DateTime.UtcNow.AddHours(-12)) Directory.Delete(d, true);
        }
        catch { }
    }

    // --- clipboard file sharing ---------------------------------------------

    private static void SetClipboardFiles(string dir, List<string> names)
    {
        // Does nothing unless both Opts.C2R and Link.Authorized are set.
        if (!Opts.C2R || !Link.Authorized) return;
        // These names end up on the clipboard and get pasted from, so the folder
        // has to be the one this device staged and nothing else - otherwise
        // someone could paste a copy of any file they chose with a crafted list.
        if (!PathPolicy.IsInsideStaging(dir, ClipDir))
        {
            Log.Write("clipboard: refused a folder outside the staging area");
            return;
        }
        // Empty names are skipped and one bad name throws, failing the whole list. Names that no
        // longer exist are dropped.
        var paths = names.Where(n => n != "").Select(n => Path.Combine(dir, SafeName(n)))
                         .Where(p => File.Exists(p) || Directory.Exists(p)).ToArray();
        // With nothing left to paste, the clipboard is left as it was.
        if (paths.Length == 0) return;
        lastSig = string.Join("|", paths);
        // The clipboard is set on the UI thread through BeginInvoke, so the file queue does not
        // wait for it.
        Ui.Host.BeginInvoke(() =>
        {
            try
            {
                var col = new StringCollection(); col.AddRange(paths);
                Clipboard.SetFileDropList(col);
                Log.Write($"clipboard: {paths.Length} file(s) from the technician ready to paste");
            }
            catch (Exception ex) { Log.Write("clipboard files: " + ex.Message); }
        });
    }

    /// <summary>Our own staged copies aren't reported back as “new” copies.</summary>
    public static void OfferClipboardFiles()
    {
        try
        {
            // Nothing is offered while the file switch is off.
            if (!Allowed || !Clipboard.ContainsFileDropList()) return;
            var list = Clipboard.GetFileDropList().Cast<string>().ToList();
            // If any path is a staged copy, the list came from the technician and is not sent back
            // to her.
            if (list.Any(p => PathPolicy.IsInsideStaging(p, ClipDir))) return;
            // top carries only the top-level names, which the paste recreates on the other side.
            var names = list.Select(Path.GetFileName).ToList();
            var items = new List<object>();
            long total = 0;
            foreach (var p in list)
            {
                if (File.Exists(p))
                {
                    var len = new FileInfo(p).Length;
                    total += len;
                    items.Add(new { p, r = Path.GetFileName(p), s = len });
                }
                else if (Directory.Exists(p))
                {
                    // For a folder, send the contents with relative paths so the
                    // folder itself is recreated on the other side when pasted.
                    foreach (var f in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories))
                    {
                        var len = new FileInfo(f).Length;
                        total += len;
                        // Copying "C:\Work" that holds "C:\Work\a\b.txt" gives r = "Work\a\b.txt".
                        items.Add(new { p = f, r = Path.Combine(Path.GetFileName(p), Path.GetRelativePath(p, f)), s = len });
                        // Stops walking this folder once past 200 items; the limit check below
                        // then refuses the offer.
                        if (items.Count > ClipMaxFiles) break;
                    }
                }
                // Checked after each top-level entry, so an oversized list stops early instead of
                // walking every remaining folder.
                if (total > ClipMax || items.Count > ClipMaxFiles)
                {
                    Link.Notify("Too much to copy through the clipboard (limit 100 MB / 200 files). Use File transfer instead.");
                    return;
                }
            }
            // Built from the top-level list, so the same clipboard contents read again are not
            // resent.
            var sig = string.Join("|", list);
            if (sig == lastSig) return;
            lastSig = sig;
            // Each item carries the local path, the relative name to recreate and the size.
            Link.SendJson(new { t = "fclipoffer", files = items, top = names });
        }
        catch (Exception ex) { Log.Write("clipboard offer: " + ex.Message); }
    }
}

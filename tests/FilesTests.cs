/*
 * InSession gives each test a fresh authorized session of the in-process link. It keeps After, the
 * last sequence number already read, so Next and Ask see only what the computer sent later.
 * FilesTests uses it to drive the file requests: list, make, rename, delete, download, upload and
 * the off switch. ClipTests uses it to test clipboard sync in both directions, including offers of
 * copied files and the staging folder. Each request is pushed through the server and its answer is
 * read by message type. Dispose ends the session, so each test starts with none open.
 */
using System.Collections.Specialized;

/// <summary>An authorized session of the in-process link for each test, and the technician's requests.</summary>
public abstract class InSession : Base, IDisposable
{
    protected readonly string Id;
    protected int After;
    /// <summary>
    /// After is read once the session is open, so the handshake and messages from earlier tests are
    /// skipped.
    /// </summary>
    protected InSession() { Id = H.BeginSession(); After = H.Last(Id); }
    public void Dispose() => H.EndSession();

    protected void Push(object m) => H.Push(Id, m);
    /// <summary>
    /// Moves After to the message returned, so back-to-back calls read successive messages.
    /// </summary>
    protected JsonElement Next(string t) => H.Next(Id, t, ref After);
    /// <summary>
    /// Takes the first fres after After, so it expects answers in the order the requests were
    /// pushed.
    /// </summary>
    protected JsonElement Ask(object m) { Push(m); return Next("fres"); }
    /// <summary>What of type t came after seq, waiting up to ms for n of them.</summary>
    protected List<JsonElement> Got(string t, int after, int n, int ms = 15000)
    {
        List<JsonElement> l = null;
        // Uses its own starting point and leaves After as it is; with ms = 0, Until takes a single
        // look, which tests use to show that nothing more came.
        H.Until(() => (l = H.Sent(Id, t, after).Select(x => x.msg).ToList()).Count >= n, ms);
        return l;
    }
    protected static string S(JsonElement e, string k) => e.GetProperty(k).GetString();
    protected void SetOpts(int c2r, int r2c)
    {
        Push(new { t = "opts", c2r, r2c });
        // Waits until the link has applied both options; each one is on only when its argument is
        // 1.
        Assert.True(H.Until(() => Opts.C2R == (c2r == 1) && Opts.R2C == (r2c == 1)));
    }
}

public class FilesTests : InSession
{
    /// <summary>
    /// A six-character random suffix gives each test instance its own folder under the shared temp
    /// folder.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(H.Temp, "files-" + Guid.NewGuid().ToString("N")[..6])).FullName;

    [Fact]
    public void ListsTheTopLevelViewAndAFolder()
    {
        File.WriteAllText(Path.Combine(dir, "a.txt"), "abc");
        var top = Ask(new { t = "fls", id = 1, p = "" });
        Assert.True(top.GetProperty("ok").GetBoolean());
        // With an empty path, the top-level view must include the root "/".
        Assert.Contains(top.GetProperty("items").EnumerateArray(), i => S(i, "n") == "/");
        // An environment variable is expanded; a relative path is refused.
        Environment.SetEnvironmentVariable("FILES_TEST", dir);
        // Expands to dir/sub/.. and is answered with dir itself, even though sub does not exist.
        var ls = Ask(new { t = "fls", id = 2, p = "%FILES_TEST%/sub/.." });
        Assert.Equal(dir, S(ls, "p"));
        var a = Assert.Single(ls.GetProperty("items").EnumerateArray());
        // s is the size in bytes, and "abc" is 3.
        Assert.Equal(("a.txt", 3L), (S(a, "n"), a.GetProperty("s").GetInt64()));
        var rel = Ask(new { t = "fls", id = 3, p = "files" });
        // The refusal still carries the request's id, 3.
        Assert.Equal((3, false, "Invalid path."), (rel.GetProperty("id").GetInt32(), rel.GetProperty("ok").GetBoolean(), S(rel, "err")));
    }

    [Fact]
    public void MakesRenamesAndDeletesAFolderButNotAProtectedOne()
    {
        Assert.True(Ask(new { t = "fmk", id = 1, p = dir, n = "new" }).GetProperty("ok").GetBoolean());
        Assert.True(Directory.Exists(Path.Combine(dir, "new")));
        Assert.True(Ask(new { t = "fren", id = 2, p = Path.Combine(dir, "new"), n = "renamed" }).GetProperty("ok").GetBoolean());
        Assert.True(Directory.Exists(Path.Combine(dir, "renamed")) && !Directory.Exists(Path.Combine(dir, "new")));
        Assert.True(Ask(new { t = "fdel", id = 3, p = Path.Combine(dir, "renamed") }).GetProperty("ok").GetBoolean());
        Assert.False(Directory.Exists(Path.Combine(dir, "renamed")));
        // Asks to delete the root of dir's own drive, which must be refused.
        Assert.Equal("That location is protected.", S(Ask(new { t = "fdel", id = 4, p = Path.GetPathRoot(dir) }), "err"));
    }

    [Fact]
    public void DownloadsInPiecesPacedByAcknowledgementsAndCancels()
    {
        // 20 × 46080 bytes, which the count of 20 chunks below expects to arrive as 20 pieces.
        var data = new byte[20 * 46080];
        new Random(1).NextBytes(data);
        var f = Path.Combine(dir, "big.bin");
        File.WriteAllBytes(f, data);
        Assert.Equal(data.Length, Ask(new { t = "fget", id = 1, p = f }).GetProperty("s").GetInt32());
        int start = After;
        // 12 chunks come before any acknowledgement. A second later the count must still be 12, so
        // no more than 12 go out unacknowledged.
        Assert.Equal(12, Got("fchunk", start, 12).Count);
        Thread.Sleep(1000);
        Assert.Equal(12, Got("fchunk", start, 13, 0).Count);
        // 8 acknowledgements release the other 8 chunks (12 + 8 = 20), after which fend arrives.
        for (int i = 0; i < 8; i++) Push(new { t = "fack", id = 1 });
        Next("fend");
        // Each chunk carries its index i; sorting by it and joining the decoded data rebuilds the
        // file.
        var got = Got("fchunk", start, 20).OrderBy(c => c.GetProperty("i").GetInt32()).SelectMany(c => Convert.FromBase64String(S(c, "d")));
        Assert.Equal(data, got.ToArray());

        Ask(new { t = "fget", id = 2, p = f });
        start = After;
        Assert.Equal(12, Got("fchunk", start, 12).Count);
        // Once cancelled, later acknowledgements must release no 13th chunk and no fend.
        Push(new { t = "fcancel", id = 2 });
        for (int i = 0; i < 8; i++) Push(new { t = "fack", id = 2 });
        Thread.Sleep(1500);
        Assert.Equal(12, Got("fchunk", start, 13, 0).Count);
        Assert.Empty(H.Sent(Id, "fend", start));
    }

    [Fact]
    public void UploadsInPieces()
    {
        // 100000 bytes go in pieces of 40000, 40000 and 20000, each of which waits for its fack
        // before the next is sent.
        var data = new byte[100000];
        new Random(2).NextBytes(data);
        var f = Path.Combine(dir, "up.bin");
        Assert.True(Ask(new { t = "fput", id = 5, p = f, s = data.Length }).GetProperty("ok").GetBoolean());
        for (int o = 0; o < data.Length; o += 40000)
        {
            Push(new { t = "fchunk", id = 5, d = Convert.ToBase64String(data, o, Math.Min(40000, data.Length - o)) });
            Next("fack");
        }
        // fend closes the upload, and fdone with ok must follow before the file is compared.
        Push(new { t = "fend", id = 5 });
        Assert.True(Next("fdone").GetProperty("ok").GetBoolean());
        Assert.Equal(data, File.ReadAllBytes(f));
    }

    [Fact]
    public void RefusesEveryRequestWhileFileTransferIsOff()
    {
        // Settings.Current is shared with the in-process link, so the finally switches it back for
        // later tests.
        Settings.Current.AllowFiles = false;
        try
        {
            var ts = new[] { "fls", "fmk", "fdel", "fren", "fget", "fput" };
            // One request of each type, with every field any of them reads, numbered 1 to 6.
            for (int i = 0; i < ts.Length; i++) Push(new { t = ts[i], id = i + 1, p = dir, n = "x", s = 1 });
            var res = Got("fres", After, ts.Length);
            // Each request is answered exactly once, matched by id.
            Assert.Equal(Enumerable.Range(1, ts.Length), res.Select(r => r.GetProperty("id").GetInt32()).OrderBy(i => i));
            Assert.All(res, r => Assert.Equal("File transfer is switched off on this computer.", S(r, "err")));
            // The refused fmk must not have made the folder x.
            Assert.False(Directory.Exists(Path.Combine(dir, "x")));
        }
        finally { Settings.Current.AllowFiles = true; }
    }
}

public class ClipTests : InSession
{
    /// <summary>
    /// Static, so ClipSync.Start runs only once across all ClipTests instances.
    /// </summary>
    static bool started;
    // Runs before the session begins: what the clipboard holds then is not sent.
    readonly bool before = Before();
    /// <summary>
    /// H.Init is called here because field initializers run before the Base constructor that would
    /// call it, and OnUi needs the UI thread that Init starts.
    /// </summary>
    static bool Before()
    {
        H.Init();
        if (!started) H.OnUi(ClipSync.Start);
        started = true;
        H.OnUi(() => Clipboard.SetText("there before"));
        return true;
    }
    // Then the first look in the session.
    public ClipTests() { SetOpts(1, 1); Thread.Sleep(1200); }

    static string Clip() => H.OnUi(() => Clipboard.GetText());

    [Fact]
    public void CopiesTextEachWayOnlyWithTheOptionsOn()
    {
        H.OnUi(() => Clipboard.SetText("copied here"));
        // A text copied on this computer goes to the technician as a clip message.
        Assert.Equal("copied here", S(Next("clip"), "text"));
        Push(new { t = "clip", text = "from the technician" });
        Assert.True(H.Until(() => Clip() == "from the technician"));
        // After the technician's text is put on the clipboard, 1.2 seconds must pass with no clip
        // sent back, so it is not echoed.
        Thread.Sleep(1200);
        Assert.Empty(H.Sent(Id, "clip", After));

        // Both options are switched off before the next two copies.
        SetOpts(0, 0);
        H.OnUi(() => Clipboard.SetText("not sent"));
        Push(new { t = "clip", text = "not put" });
        Thread.Sleep(1500);
        // The local text stays on the clipboard and the technician's text is dropped.
        Assert.Equal("not sent", Clip());
        Assert.Empty(H.Sent(Id, "clip", After));
    }

    [Fact]
    public void OffersFilesCopiedHereAndPutsTheTechniciansOnTheClipboard()
    {
        var f = Path.Combine(H.Temp, "copied.txt");
        File.WriteAllText(f, "12345");
        H.OnUi(() => Clipboard.SetFileDropList(new StringCollection { f }));
        var offer = Next("fclipoffer");
        // top holds the top-level names, and files gives the size, 5 for "12345".
        Assert.Equal("copied.txt", offer.GetProperty("top")[0].GetString());
        Assert.Equal(5, offer.GetProperty("files")[0].GetProperty("s").GetInt32());

        // Uploaded into the staging folder by its token, then put on the clipboard; folders
        // outside the staging folder (a way out of it, a sibling) are refused.
        Assert.True(Ask(new { t = "fput", id = 1, p = "%CLIPBOARD%/t1/doc.txt", s = 2 }).GetProperty("ok").GetBoolean());
        Push(new { t = "fchunk", id = 1, d = "aGk=" });
        Push(new { t = "fend", id = 1 });
        Next("fdone");
        // This path leads out of the staging folder into the tests' temp folder, and is refused.
        Push(new { t = "fclip", dir = "%CLIPBOARD%/../" + Path.GetFileName(H.Temp), names = new[] { "copied.txt" } });
        // A folder named like the staging folder plus "2" shares its prefix but lies outside it,
        // and must be refused too.
        var sibling = Directory.CreateDirectory(Files.ClipDir + "2").FullName;
        File.WriteAllText(Path.Combine(sibling, "copied.txt"), "");
        Push(new { t = "fclip", dir = sibling, names = new[] { "copied.txt" } });
        // Two refusals in the log split it into three pieces.
        Assert.True(H.Until(() => H.LogText(Settings.Dir).Split(new[] { "refused a folder outside" }, 0).Length == 3));
        Push(new { t = "fclip", dir = "%CLIPBOARD%/t1", names = new[] { "doc.txt" } });
        var staged = Path.Combine(Files.ClipDir, "t1", "doc.txt");
        // The staged file must become the clipboard's only entry.
        Assert.True(H.Until(() => H.OnUi(() => Clipboard.GetFileDropList().Cast<string>().SequenceEqual(new[] { staged }))));
        Thread.Sleep(1200);
        // Putting the technician's files on the clipboard must not trigger an offer back to the
        // technician.
        Assert.Empty(H.Sent(Id, "fclipoffer", After));
    }
}

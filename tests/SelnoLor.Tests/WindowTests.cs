/*
 * Drives the page commands of one shared MainForm through its Run router with JSON messages, as an
 * automated run sends them, putting file paths in the message where a person would otherwise pick
 * them in a dialog. Make builds the form once and points the program folder at a temp folder whose
 * engines.json lists two voice model files. It also points the store there unless KB_STORE is
 * already set. The tests share that form, temp folder and store, so each one builds its ids and
 * file names from Guids. Answers that arrive later, through events or files, are caught by an
 * OnEvent handler and polled with Until.
 */
using System.Text.Json.Nodes;

namespace SelnoLor.Tests;

/// <summary>Each page command through MainForm's router, as an automated run sends it (paths in
/// the message instead of dialogs).</summary>
public class WindowTests : IClassFixture<Mirror>
{
    private readonly Mirror _m;
    public WindowTests(Mirror m) { _m = m; }
    /// <summary>
    /// One folder per test run, named with a 32-digit Guid, holds every file the tests write.
    /// </summary>
    private static readonly string Tmp = Path.Combine(Path.GetTempPath(), "kb-window-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Unique prefix for the two model file names, so they cannot collide with files already in the
    /// engines folder.
    /// </summary>
    private static readonly string Piece = "wt-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Built once, when the class is first used, and then shared by every test, so state left by
    /// one test is seen by the next.
    /// </summary>
    private static readonly MainForm Form = Make();

    // The window reads its engines.json from the program folder: here one whose two models are small files.
    private static MainForm Make()
    {
        Environment.SetEnvironmentVariable("KB_TEST", "1");
        // Only set when absent, so a store chosen from outside the run is kept.
        if (Environment.GetEnvironmentVariable("KB_STORE") == null) Environment.SetEnvironmentVariable("KB_STORE", Path.Combine(Tmp, "store"));
        Directory.CreateDirectory(Tmp);
        // Each spec claims 3 bytes, the length of the "abc" that the engines test writes into both
        // files.
        JsonObject Spec(string file) => new() { ["group"] = "voice", ["file"] = file, ["bytes"] = 3, ["sha256"] = "x", ["parts"] = new JsonArray("http://127.0.0.1:9/x") };
        File.WriteAllText(Path.Combine(Tmp, "engines.json"), new JsonObject { ["voice-t3"] = Spec(Piece + "-t3.gguf"), ["voice-s3gen"] = Spec(Piece + "-s3.gguf") }.ToJsonString());
        // NativeDir is swapped only while the constructor runs; the finally restores it even if
        // the constructor throws.
        string native = Program.NativeDir;
        Program.NativeDir = Tmp;
        // A window made here must not take over this thread's awaits: it has no message loop.
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        try { return new MainForm(null); } finally { Program.NativeDir = native; }
    }

    /// <summary>
    /// A null answer becomes an empty object, so the JsonUtil reads below work on it; tests that
    /// expect null call Form.Run directly.
    /// </summary>
    private static async Task<JsonObject> Run(JsonObject m) => await Form.Run(m) ?? new JsonObject();
    private static string File1(string name, string text) { string p = Path.Combine(Tmp, name); File.WriteAllText(p, text); return p; }
    /// <summary>
    /// Writes one second of sine wave, 24000 samples at 24000 Hz, scaled by level; a level of 0
    /// gives an all-silent file.
    /// </summary>
    private static string Wav(string name, float level)
    {
        string p = Path.Combine(Tmp, name);
        AudioIO.WriteWav(Enumerable.Range(0, 24000).Select(i => level * (float)Math.Sin(i * 0.05)).ToArray(), 24000, p, 16);
        return p;
    }
    /// <summary>
    /// Polls every 100 ms, up to secs × 10 times (60 gives 600 polls, about a minute), then checks
    /// once more so a condition met during the last sleep still counts.
    /// </summary>
    private static bool Until(Func<bool> f, int secs)
    {
        for (int i = 0; i < secs * 10 && !f(); i++) Thread.Sleep(100);
        return f();
    }

    [Fact]
    public async Task BooksAreSavedListedLoadedCleanedAndGetACover()
    {
        // "wt" plus 8 hex digits gives a book id no other test uses.
        string id = "wt" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Assert.True(JsonUtil.B(await Run(new() { ["cmd"] = "book.save", ["id"] = id, ["book"] = new JsonObject { ["title"] = "صعد", ["updated"] = 9 } }), "ok"));
        Assert.Contains((await Run(new() { ["cmd"] = "books" }))["books"]!.AsArray(), b => JsonUtil.S((JsonObject)b!, "id") == id);
        Assert.Equal("صعد", JsonUtil.S(JsonUtil.Obj(await Run(new() { ["cmd"] = "book.load", ["id"] = id }), "book"), "title"));
        // WriteAllText creates no folders, so this line also relies on book.save having made the
        // book's audio folder.
        File.WriteAllText(Path.Combine(Store.BookDir(id), "audio", "old.wav"), "");
        // With an empty keep list, the one stray file written above is removed, so removed must be
        // exactly 1.
        Assert.Equal(1, JsonUtil.D(await Run(new() { ["cmd"] = "book.clean", ["id"] = id, ["keep"] = new JsonArray() }), "removed"));
        // A blank 300 × 200 PNG; the video test reads this same cover.png as its backdrop.
        using (SkiaSharp.SKBitmap bmp = new(300, 200))
        using (SkiaSharp.SKData png = bmp.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100)) File.WriteAllBytes(Path.Combine(Tmp, "cover.png"), png.ToArray());
        Assert.True(File.Exists(JsonUtil.S(await Run(new() { ["cmd"] = "book.cover", ["id"] = id, ["path"] = Path.Combine(Tmp, "cover.png") }), "cover")));
    }

    [Fact]
    public async Task SeveralManuscriptsMakeOneBookInNaturalOrder()
    {
        // Natural order puts "part 2" before "part 10", where an ordinal sort would compare '1'
        // with '2' and reverse them.
        string ten = File1("part 10.txt", "Ten."), two = File1("part 2.txt", "Two.");
        JsonObject r = await Run(new() { ["cmd"] = "manuscript", ["paths"] = new JsonArray(ten, two) });
        Assert.Equal(new[] { "part 2", "part 10" }, JsonUtil.Objs(JsonUtil.Obj(r, "book"), "chapters").Select(c => JsonUtil.S(c, "title")));
        // The files come back in the same sorted order, not in the order they were sent.
        Assert.Equal(new[] { two, ten }, JsonUtil.Strs(r, "files"));
        // A file of no known kind is answered with the reader's error and the file.
        r = await Run(new() { ["cmd"] = "manuscript", ["path"] = File1("notes.xyz", "x") });
        Assert.Equal("type", JsonUtil.S(r, "error"));
        // A word processor's RTF (spacing, Arabic), one page and eighty, keeps every heading.
        string page = @"\pard\sb240\sa120\b\fs36 Chapter One\par\pard\sa200\b0\fs22 The keeper climbed the stairs.\par\pard\rtlpar\sa200 \u1608?\u1589?\u1604?\u1578?.\par";
        foreach (int n in new[] { 1, 80 })
        {
            // The pages are repeated n times inside one RTF header and font table.
            r = await Run(new() { ["cmd"] = "manuscript", ["paths"] = new JsonArray(File1($"story{n}.rtf", @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}" + string.Concat(Enumerable.Repeat(page, n)) + "}")) });
            string text = JsonUtil.S(JsonUtil.Objs(JsonUtil.Obj(r, "book"), "chapters").First(), "text");
            // All n headings must sit in the first chapter's text, each as its own "# Chapter One"
            // line, next to n Arabic lines: (1, 1) for one page and (80, 80) for eighty.
            Assert.Equal((n, n), (text.Split('\n').Count(l => l == "# Chapter One"), text.Split('\n').Count(l => l == "وصلت.")));
        }
    }

    [Fact]
    public async Task AVoiceIsMadeFromARecording()
    {
        JsonObject r = await Run(new() { ["cmd"] = "voice.make", ["name"] = "Test Voice", ["lang"] = "en", ["path"] = Wav("rec.wav", 0.5f) });
        string id = JsonUtil.S(r, "id"), dir = JsonUtil.S(r, "dir");
        // The id is drawn from the name: "Test Voice" gives "testvoice" after the "u:" prefix and
        // before a dash.
        Assert.StartsWith("u:testvoice-", id);
        // The recording is one second long, so anything over half a second shows the sample was
        // kept whole.
        Assert.True(File.Exists(Path.Combine(dir, "sample.wav")) && JsonUtil.D(r, "seconds") > 0.5);
        Assert.Contains("Test Voice", File.ReadAllText(Path.Combine(dir, "voice.json")));
        // The bake job waits for the studio engine; the page can drop it like any line.
        await Run(new() { ["cmd"] = "narrate.cancel", ["ids"] = new JsonArray(id) });
        // A silent recording makes no voice and leaves no folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => Form.Run(new() { ["cmd"] = "voice.make", ["name"] = "Quiet", ["path"] = Wav("quiet.wav", 0) }));
        // Form.Run is called directly, so the exception reaches ThrowsAsync; the check then makes
        // sure no "quiet-" folder was left behind.
        Assert.DoesNotContain(Directory.GetDirectories(Store.MyVoices), d => Path.GetFileName(d).StartsWith("quiet-"));
    }

    [Fact]
    public async Task NarrationIsQueuedPausedResumedAndCancelled()
    {
        // Every narration message names the fast engine.
        JsonObject Cmd(string cmd) => new() { ["cmd"] = cmd, ["engine"] = "fast" };
        JsonObject Job(string id) => new() { ["id"] = id, ["text"] = "Hello.", ["engine"] = "fast", ["sid"] = 0 };
        // Clears any lines left queued before the count below is taken.
        await Run(Cmd("narrate.cancel"));
        // Paused first, so neither line starts whether or not an engine runs.
        Assert.True(JsonUtil.B(await Run(Cmd("narrate.pause")), "paused"));
        JsonObject lines = Cmd("narrate");
        lines["jobs"] = new JsonArray(Job("n1"), Job("n2"));
        // Both jobs stay pending because the queue was paused first.
        Assert.Equal(2, JsonUtil.D(await Run(lines), "pending"));
        Assert.False(JsonUtil.B(await Run(Cmd("narrate.resume")), "paused"));
        JsonObject one = Cmd("narrate.cancel");
        one["ids"] = new JsonArray("n1");
        // After resuming, n2 may already have started, so at most one line can still be pending.
        Assert.True(JsonUtil.D(await Run(one), "pending") <= 1);
        // Cancelling with no ids drops every line, leaving 0.
        Assert.Equal(0, JsonUtil.D(await Run(Cmd("narrate.cancel")), "pending"));
        // A line narrated for a book is recorded into that book's audio folder.
        VoiceEngine.Fast.ConfigureFast(_m.Fast, _m.FastAr);
        string book = "wt" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // The same message is reused; the added id ties its jobs to this book.
        lines["id"] = book;
        lines["jobs"] = new JsonArray(Job("n3"));
        await Run(lines);
        // The wav is named after the job id, n3, inside the book's audio folder.
        Assert.True(Until(() => File.Exists(Path.Combine(Store.BookDir(book), "audio", "n3.wav")), 60));
    }

    [Fact]
    public async Task TheNarrationCheckIsAnswered()
    {
        // The handler may be called off the test thread, so it and the poll lock the same list.
        List<JsonObject> seen = [];
        Action<JsonObject> hear = o => { lock (seen) seen.Add(o); };
        TextEngine.Shared.OnEvent += hear;
        try
        {
            // The check command answers null at once; its result arrives as a "done" event from
            // TextEngine.Shared carrying the same id.
            Assert.Null(await Form.Run(new() { ["cmd"] = "check", ["id"] = "wt-check", ["wav"] = Wav("check.wav", 0.3f), ["text"] = "hello", ["lang"] = "en" }));
            Assert.True(Until(() => { lock (seen) return seen.Any(e => JsonUtil.S(e, "id") == "wt-check" && JsonUtil.S(e, "kind") == "done"); }, 60));
        }
        finally { TextEngine.Shared.OnEvent -= hear; }
    }

    [Fact]
    public async Task AFinishedVoiceDownloadIsJoinedToTheEngine()
    {
        // Both pieces are put in place by hand, three bytes each, as if the download had finished.
        foreach (string p in new[] { "-t3.gguf", "-s3.gguf" }) File.WriteAllText(Path.Combine(Engines.Dir, Piece + p), "abc");
        Assert.True(JsonUtil.B(JsonUtil.Obj(await Run(new() { ["cmd"] = "engines" }), "_all"), "installed"));
        // Nothing left to fetch: the group reports done at once, and the window configures the studio voice.
        Assert.Null(await Form.Run(new() { ["cmd"] = "engines.start", ["group"] = "voice" }));
        Assert.True(VoiceEngine.Shared.Configured);
        await Run(new() { ["cmd"] = "engines.remove", ["group"] = "voice" });
        // Removing the group deletes the model files written above.
        Assert.False(File.Exists(Path.Combine(Engines.Dir, Piece + "-t3.gguf")));
    }

    [Fact]
    public async Task APreviewAndAnExportAreMade()
    {
        List<JsonObject> seen = [];
        Action<JsonObject> hear = o => { lock (seen) seen.Add(o); };
        Studio.Shared.OnEvent += hear;
        try
        {
            // Builds a fresh job on each call, because a JsonNode that already has a parent cannot
            // be added to a second message.
            JsonObject Job() => new() { ["format"] = "wav", ["chapters"] = new JsonArray(new JsonObject { ["title"] = "One", ["items"] = new JsonArray(new JsonObject { ["path"] = Wav("line.wav", 0.3f) }) }) };
            // The token "wt" names the preview file, listen-wt.wav, in the Previews folder.
            await Form.Run(new() { ["cmd"] = "preview", ["job"] = Job(), ["token"] = "wt" });
            string to = Path.Combine(Tmp, "book.wav");
            Assert.Equal(to, JsonUtil.S(await Run(new() { ["cmd"] = "export", ["job"] = Job(), ["path"] = to }), "path"));
            // Preview and export are finished only when Studio.Shared sends "done" for each of
            // them.
            bool Ended(string ev) { lock (seen) return seen.Any(e => JsonUtil.S(e, "event") == ev && JsonUtil.S(e, "state") == "done"); }
            Assert.True(Until(() => Ended("preview") && Ended("export"), 60));
            // The export must hold more than 40000 bytes, so an empty or header-only wav fails.
            Assert.True(File.Exists(Path.Combine(Store.Previews, "listen-wt.wav")) && new FileInfo(to).Length > 40000);
        }
        finally { Studio.Shared.OnEvent -= hear; }
    }

    [Fact]
    public async Task AProjectIsSavedOpenedAndPackaged()
    {
        // The fake mp3 holds only the three bytes "ID3".
        string id = "wt" + Guid.NewGuid().ToString("N").Substring(0, 8), kbab = Path.Combine(Tmp, id + ".kbab"), bed = File1("bed.mp3", "ID3");
        JsonObject book = new() { ["title"] = "Gull", ["dir"] = Store.BookDir(id), ["music"] = new JsonObject { ["path"] = bed } };
        await Run(new() { ["cmd"] = "book.save", ["id"] = id, ["book"] = book });
        // project.save answers with the path it wrote, which must be the path it was given.
        Assert.Equal(kbab, JsonUtil.S(await Run(new() { ["cmd"] = "project.save", ["id"] = id, ["name"] = "Gull", ["media"] = new JsonArray(bed), ["path"] = kbab }), "path"));
        string opened = JsonUtil.S(await Run(new() { ["cmd"] = "project.open", ["path"] = kbab }), "id");
        // The opened book's saved text must name its own new folder, not the old one.
        Assert.Contains(Store.BookDir(opened), Store.LoadBook(opened));
        // The music bed lands in the opened book's media folder, and the book's music points at it.
        string music = Path.Combine(Store.BookDir(opened), "media", "1-bed.mp3");
        Assert.Equal((true, music), (File.Exists(music), JsonUtil.S(JsonUtil.Obj(JsonUtil.Obj(await Run(new() { ["cmd"] = "book.load", ["id"] = opened }), "book"), "music"), "path")));
        // Saved and opened again, the opened book's music travels inside its folder and lands again.
        string kbab2 = Path.Combine(Tmp, opened + ".kbab");
        // The music now lives inside the opened book's media folder, and the round trip must still
        // carry it.
        await Run(new() { ["cmd"] = "project.save", ["id"] = opened, ["name"] = "Gull", ["media"] = new JsonArray(music), ["path"] = kbab2 });
        string again = JsonUtil.S(await Run(new() { ["cmd"] = "project.open", ["path"] = kbab2 }), "id");
        string music2 = Path.Combine(Store.BookDir(again), "media", "1-bed.mp3");
        Assert.Equal((true, music2), (File.Exists(music2), JsonUtil.S(JsonUtil.Obj(JsonUtil.Obj(await Run(new() { ["cmd"] = "book.load", ["id"] = again }), "book"), "music"), "path")));
        // Packages the original book into a folder under Tmp, which must hold the project file and
        // a Contents.txt.
        string dir = JsonUtil.S(await Run(new() { ["cmd"] = "project.package", ["id"] = id, ["name"] = "Gull", ["path"] = Tmp }), "dir");
        Assert.True(File.Exists(Path.Combine(dir, "Gull.kbab")) && File.Exists(Path.Combine(dir, "Contents.txt")));
    }

    [Fact]
    public async Task ASoundIsMadeOrChosen()
    {
        // The ambience list must include "rain", and "bell" must resolve to a file that exists.
        Assert.Contains("rain", JsonUtil.Strs(await Run(new() { ["cmd"] = "sounds" }), "ambience"));
        Assert.True(File.Exists(JsonUtil.S(await Run(new() { ["cmd"] = "sound", ["id"] = "bell" }), "path")));
        // A sound file path is handed back exactly as it was sent.
        Assert.Equal("/a.mp3", JsonUtil.S(await Run(new() { ["cmd"] = "sound.file", ["path"] = "/a.mp3" }), "path"));
    }

    [Fact]
    public async Task VideoCommandsReachTheVideoMaker()
    {
        string back = Path.Combine(Tmp, "cover.png"), mp4 = Path.Combine(Tmp, "v.mp4");
        Assert.Equal(back, JsonUtil.S(await Run(new() { ["cmd"] = "video.backdrop", ["path"] = back }), "path"));
        JsonObject opts = new() { ["design"] = "aurora", ["theme"] = "tangerine", ["size"] = "1:1", ["quality"] = "720", ["title"] = "T", ["backdrop"] = back };
        // The still is always written to Previews as still.jpg.
        Assert.Equal(Path.Combine(Store.Previews, "still.jpg"), JsonUtil.S(await Run(new() { ["cmd"] = "video.still", ["opts"] = opts }), "path"));
        // opts is already attached to the still message, so it is deep-cloned before it is
        // attached again.
        Assert.Equal(mp4, JsonUtil.S(await Run(new() { ["cmd"] = "video.make", ["opts"] = opts.DeepClone(), ["path"] = mp4 }), "path"));
        // Cancelling the video answers null.
        Assert.Null(await Form.Run(new() { ["cmd"] = "video.cancel" }));
    }

    [Fact]
    public async Task ADialogCommandWithoutAPathIsCancelledInAnAutomatedRun()
    {
        // Send to phone asks for its file; nothing waits for a person, and no server starts.
        Assert.True(JsonUtil.B(await Run(new() { ["cmd"] = "phone" }), "cancelled"));
        // A name the router does not know is answered with an error instead of an exception.
        Assert.Equal("unknown command", JsonUtil.S(await Run(new() { ["cmd"] = "fly" }), "error"));
    }

    [Fact]
    public async Task TheLicenceDeskAnswersAsItIs()
    {
        // The device id must begin with "win-".
        Assert.StartsWith("win-", JsonUtil.S(JsonUtil.Obj(await Run(new() { ["cmd"] = "licence", ["op"] = "device" }), "value"), "id"));
        JsonObject post = new() { ["cmd"] = "licence", ["op"] = "post", ["path"] = "/api/licence/x/../y" };
        // A post to a path containing ".." must come back with status 0.
        Assert.Equal(0, JsonUtil.D(JsonUtil.Obj(await Run(post), "value"), "status", -1));
    }

    [Fact]
    public async Task RevealOpensTheFoldersOfTheFiles()
    {
        string bin = Path.Combine(Tmp, "bin"), log = Path.Combine(Tmp, "opened.txt"), path = Environment.GetEnvironmentVariable("PATH");
        Directory.CreateDirectory(bin);
        // A fake xdg-open put at the front of PATH appends each argument it receives to a log
        // file.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{log}'\n");
        // The script must be executable before PATH can use it.
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            Assert.Null(await Form.Run(new() { ["cmd"] = "reveal", ["paths"] = new JsonArray(File1("a.txt", "a")) }));
            // Revealing a.txt must open its folder, Tmp, rather than the file itself.
            Assert.True(Until(() => File.Exists(log) && File.ReadAllText(log).Trim() == Tmp, 10));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task TheChosenLanguageIsTheDialogs()
    {
        Assert.Equal("ar", JsonUtil.S(await Run(new() { ["cmd"] = "lang", ["lang"] = "ar" }), "lang"));
        // After switching to "ar", the same English key must come back as the Arabic text compared
        // here.
        Assert.Equal("افتح ملف مشروع", L.T("Open a project file"));
        // Switching back to "en" keeps the tests that run later in English.
        await Run(new() { ["cmd"] = "lang", ["lang"] = "en" });
        Assert.Equal("Open a project file", L.T("Open a project file"));
    }
}

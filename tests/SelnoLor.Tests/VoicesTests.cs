/*
 * Tests engine download, narration and text checking against a local copy of the engine mirror.
 * The Mirror fixture answers raw HTTP GETs from stubs/engine-mirror, logs every file asked for,
 * and can corrupt or stall one chosen file once. It sets the environment variables the program
 * reads, then has the program's own Engines class download the voice group once, so the narration
 * tests can use those model paths. The tests drive the shared VoiceEngine and TextEngine instances
 * through OnEvent handlers and polling. A test that swaps a handler or the configuration clears or
 * resets it on its way out.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace SelnoLor.Tests;

/// <summary>The engine mirror (stubs/engine-mirror) served on 127.0.0.1, one GET per connection; it
/// can spoil one part or stop halfway through one until released. (Mono's HttpListener at times
/// stops answering after other tests ran, so this is plain TCP.)</summary>
public sealed class Mirror : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port; the real one is read back into Base after Start.
    /// </summary>
    private readonly TcpListener _tcp = new(IPAddress.Loopback, 0);
    private readonly string _root;
    internal readonly string Base;
    /// <summary>
    /// Every file name requested, in arrival order; tests empty it before a run and then check
    /// which files were fetched and how often.
    /// </summary>
    internal readonly ConcurrentQueue<string> Asked = new();
    /// <summary>
    /// One-shot switches: each is cleared by the first request for that name, so only one download
    /// is spoiled or stalled.
    /// </summary>
    internal string Corrupt, Hold;
    /// <summary>
    /// Held is set once half of the held file has gone out, and that connection stays open until
    /// Release is set.
    /// </summary>
    internal readonly ManualResetEventSlim Held = new(), Release = new();
    /// <summary>
    /// File paths of the downloaded voice engines, filled in by the constructor for the narration
    /// tests.
    /// </summary>
    internal string T3, S3Gen, Fast, FastAr;

    public Mirror()
    {
        string d = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs", "engine-mirror"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        _root = Path.Combine(d, "stubs", "engine-mirror");
        _tcp.Start();
        Base = $"http://127.0.0.1:{((IPEndPoint)_tcp.LocalEndpoint).Port}/";
        new Thread(Serve) { IsBackground = true }.Start();
        // KB_ENGINES_BASE points downloads at this mirror. An existing KB_STORE is kept, otherwise
        // a fresh temporary store is used.
        Environment.SetEnvironmentVariable("KB_ENGINES_BASE", Base);
        Environment.SetEnvironmentVariable("KB_STORE", Environment.GetEnvironmentVariable("KB_STORE") ?? VoicesTests.Temp("store"));
        // The voice engines every narration test uses, downloaded once by the program's own code.
        VoicesTests.InDir(VoicesTests.Temp("engines"), () =>
        {
            Engines e = new(VoicesTests.Manifest());
            e.Start("voice");
            // Download runs in the background, so the fixture polls, for up to 30 s, until the
            // whole voice group is installed.
            VoicesTests.Until(() => e.GroupInstalled("voice"));
            (T3, S3Gen, Fast, FastAr) = (e.PathOf("voice-t3"), e.PathOf("voice-s3gen"), e.PathOf("voice-fast"), e.PathOf("voice-fast-ar"));
        });
    }

    private void Serve()
    {
        while (true)
        {
            TcpClient c;
            // Accept throws once the listener is stopped in Dispose, which ends this loop.
            try { c = _tcp.AcceptTcpClient(); } catch (Exception) { return; }
            // Each connection gets its own thread so that a held download does not block later
            // requests.
            new Thread(() => Answer(c)) { IsBackground = true }.Start();
        }
    }

    private void Answer(TcpClient c)
    {
        using (c)
            try
            {
                NetworkStream s = c.GetStream();
                StreamReader r = new(s);
                // The request line's second field is the path; the leading slash is dropped to
                // make it relative to the mirror folder.
                string name = r.ReadLine().Split(' ')[1].TrimStart('/');
                // The header lines are read up to the blank line and ignored.
                while (r.ReadLine() is { Length: > 0 }) { }
                Asked.Enqueue(name);
                string file = Path.Combine(_root, name);
                // A missing file gets a 404 with an empty body.
                byte[] b = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(File.Exists(file) ? "200 OK" : "404 Not Found")}\r\nContent-Length: {b.Length}\r\nConnection: close\r\n\r\n");
                s.Write(head, 0, head.Length);
                // The header, with the true length, is already sent, so the client receives the
                // right number of bytes with one byte changed in the middle.
                if (name == Corrupt) { Corrupt = null; b[b.Length / 2] ^= 0x5A; }
                if (name == Hold)
                {
                    Hold = null;
                    // Only the first half goes out, followed by nothing until the test releases
                    // the connection, which then closes.
                    s.Write(b, 0, b.Length / 2);
                    Held.Set();
                    Release.Wait();
                    return;
                }
                s.Write(b, 0, b.Length);
            }
            catch (Exception) { }
    }

    public void Dispose() => _tcp.Stop();
}

/// <summary>The engine download, narration with the studio and the fast voice, a voice from a
/// recording, the narration check, and the engines' error paths.</summary>
public class VoicesTests : IClassFixture<Mirror>
{
    private readonly Mirror _m;
    public VoicesTests(Mirror m) { _m = m; }

    internal static string Temp(string what)
    {
        // A fresh folder under the temp path, named by purpose plus eight hex digits of a GUID.
        string d = Path.Combine(Path.GetTempPath(), "kb-voices-" + what + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    internal static void Until(Func<bool> ok, double seconds = 30)
    {
        Stopwatch sw = Stopwatch.StartNew();
        // Polls every 30 ms and fails the test once the time limit passes.
        while (!ok()) { Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out"); Thread.Sleep(30); }
    }

    /// <summary>Engines reads KB_ENGINES_DIR on every use; it points at dir while body runs.</summary>
    internal static void InDir(string dir, Action body)
    {
        string before = Environment.GetEnvironmentVariable("KB_ENGINES_DIR");
        Environment.SetEnvironmentVariable("KB_ENGINES_DIR", dir);
        // The previous value, possibly null, is restored even when body throws.
        try { body(); } finally { Environment.SetEnvironmentVariable("KB_ENGINES_DIR", before); }
    }

    /// <summary>The shipped manifest, optionally cut down to some pieces.</summary>
    internal static string Manifest(Action<JsonObject> edit = null)
    {
        // The manifest shipped in Program.NativeDir; edit changes the parsed copy before it is
        // serialised again.
        JsonObject m = JsonNode.Parse(File.ReadAllText(Path.Combine(Program.NativeDir, "engines.json"))).AsObject();
        edit?.Invoke(m);
        return m.ToJsonString();
    }

    /// <summary>
    /// Takes the engine's OnEvent field by ref so it can install a handler that collects every
    /// event into the returned list under a lock.
    /// </summary>
    private static List<JsonObject> Listen(ref Action<JsonObject> onEvent)
    {
        List<JsonObject> ev = new();
        onEvent = o => { lock (ev) ev.Add(o); };
        return ev;
    }

    /// <summary>
    /// Reads take the same lock as the handler, since events arrive from engine threads.
    /// </summary>
    private static bool Any(List<JsonObject> ev, Func<JsonObject, bool> f) { lock (ev) return ev.Any(f); }
    private static int Count(List<JsonObject> ev, Func<JsonObject, bool> f) { lock (ev) return ev.Count(f); }
    /// <summary>
    /// A null id matches any id.
    /// </summary>
    private static bool Is(JsonObject e, string ev, string state, string id = null)
        => JsonUtil.S(e, "event") == ev && JsonUtil.S(e, "state") == state && (id == null || JsonUtil.S(e, "id") == id);

    private static void AssertSpeech(string wav)
    {
        // Read back at 16000 samples per second: more than one second of audio with an RMS level
        // above 0.02.
        float[] x = AudioIO.Read(wav, 16000);
        Assert.True(x.Length > 16000, $"{wav}: {x.Length} samples");
        Assert.True(Math.Sqrt(x.Average(v => (double)v * v)) > 0.02, wav + " is silent");
    }

    /// <summary>
    /// Builds one studio synth command that writes id.wav into dir, using 7 CFM steps.
    /// </summary>
    private static JsonObject Synth(string id, string lang, string voice, string text, string dir) => new()
    {
        ["cmd"] = "synth", ["id"] = id, ["lang"] = lang, ["text"] = text, ["voice"] = voice,
        ["out"] = Path.Combine(dir, id + ".wav"), ["cfm_steps"] = 7
    };

    private VoiceEngine Studio()
    {
        VoiceEngine v = VoiceEngine.Shared;
        // The shared engine may still have jobs from another test, so its queue is cleared before
        // it is pointed at the mirror's models.
        v.Cancel(null);
        v.Configure(_m.T3, _m.S3Gen);
        return v;
    }

    [Fact]
    public void VoiceGroupDownloadsPartByPartResumesAfterCancelAndIsRemoved()
    {
        string dir = Temp("dl");
        InDir(dir, () =>
        {
            Engines e = new(Manifest());
            List<JsonObject> ev = Listen(ref e.OnEvent);
            while (_m.Asked.TryDequeue(out _)) { }
            // The second part of the t3 model stalls halfway, so the first part is complete when
            // the cancel comes.
            _m.Hold = "voice/kbvoice-t3.gguf.002";
            _m.Held.Reset(); _m.Release.Reset();
            e.Start("voice");
            Assert.True(_m.Held.Wait(20000));
            // Cancel comes while the connection is still held; releasing afterwards lets the
            // mirror close it.
            e.Cancel();
            _m.Release.Set();
            Assert.True(Any(ev, x => Is(x, "engine", "cancelled")));
            Assert.False(e.GroupInstalled("voice"));
            // What a write cut short leaves: bytes past the last whole part, here zeros.
            string partial = Path.Combine(dir, "kbvoice-t3.gguf.partial");
            Until(() =>
            {
                // Opening with FileShare.None succeeds only once the cancelled download has let go
                // of the file. The length is then extended with zeros past what was written.
                try { using FileStream f = new(partial, FileMode.Open, FileAccess.Write, FileShare.None); f.SetLength(4096 + 1000); return true; }
                catch (IOException) { return false; }
            });
            // One start after the cancel carries on from the whole parts.
            e.Start("voice");
            Until(() => e.GroupInstalled("voice"));
            string[] asked = _m.Asked.ToArray();
            // Every part once, the interrupted one again; the whole part before it is kept.
            Assert.Equal(13, asked.Length);
            Assert.Single(asked, "voice/kbvoice-t3.gguf.001");
            Assert.Equal(2, asked.Count(a => a == "voice/kbvoice-t3.gguf.002"));
            // Four fileDone events, one for each piece of the voice group.
            Assert.True(Any(ev, x => Is(x, "engine", "progress")) && Count(ev, x => Is(x, "engine", "fileDone")) == 4);
            Assert.True(File.Exists(Path.Combine(dir, "fast-ar", "vocoder.int8.onnx")) && e.Usable("voice-fast"));

            // Removal deletes everything it put there, down to an empty engines folder.
            e.Remove("voice");
            Assert.True(Is(ev.Last(), "engine", "removed"));
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        });
    }

    [Fact]
    public void CorruptedPartFailsTheChecksumAndTheDownloadStartsAgain()
    {
        InDir(Temp("sum"), () =>
        {
            // Only the s3gen piece is left in the manifest, so the request log lists its three
            // parts alone.
            Engines e = new(Manifest(m => { foreach (string k in new[] { "voice-fast", "voice-fast-ar", "voice-t3" }) m.Remove(k); }));
            List<JsonObject> ev = Listen(ref e.OnEvent);
            while (_m.Asked.TryDequeue(out _)) { }
            _m.Corrupt = "voice/kbvoice-s3gen.gguf.002";
            e.Start("voice");
            Until(() => e.GroupInstalled("voice"));
            Assert.True(Any(ev, x => Is(x, "engine", "retrying")));
            // After the bad second part, the checksum fails on the finished file and all three
            // parts are fetched again in order: 1, 2, 3, then 1, 2, 3.
            Assert.Equal(new[] { 1, 2, 3, 1, 2, 3 }, _m.Asked.Select(a => int.Parse(a.Substring(a.Length - 3))).ToArray());
        });
    }

    [Fact]
    public void TooLittleDiskIsRefusedBeforeAByteMoves()
    {
        string dir = Temp("space");
        InDir(dir, () =>
        {
            // A piece bigger than any disk: what the code weighs is the manifest's size against free space.
            Engines e = new(Manifest(m => m["voice-t3"]["bytes"] = 1L << 60));
            List<JsonObject> ev = Listen(ref e.OnEvent);
            while (_m.Asked.TryDequeue(out _)) { }
            e.Start("voice");
            // The refusal is the only event, raised during Start itself.
            JsonObject refusal = Assert.Single(ev);
            Assert.True(Is(refusal, "engine", "error") && JsonUtil.S(refusal, "reason") == "space" && JsonUtil.D(refusal, "needed") > JsonUtil.D(refusal, "free"));
            // A short wait so that any request sent by mistake would have reached the mirror
            // before the log is checked.
            Thread.Sleep(300);
            Assert.Empty(_m.Asked);
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        });
    }

    [Fact]
    public void StudioVoiceNarratesEnglishAndArabicWithPauseResumeAndCancel()
    {
        string tmp = Temp("studio");
        VoiceEngine v = Studio();
        List<JsonObject> ev = Listen(ref v.OnEvent);
        // Paused as the first line starts, as the page's button would be pressed while it is spoken.
        Action<JsonObject> record = v.OnEvent;
        // Wraps the collecting handler so the engine is paused from inside the start event of t0.
        v.OnEvent = o => { record(o); if (Is(o, "voice", "start", "t0")) v.Pause(); };
        v.Enqueue(new[]
        {
            Synth("t0", "en", Store.VoiceDir("b:hana"), "The lighthouse keeper climbed the stairs one last time.", tmp),
            Synth("t1", "ar", Store.VoiceDir("b:layla"), "صعد حارس المنارة الدرج للمرة الأخيرة.", tmp),
            Synth("t2", "en", Store.VoiceDir("b:adam"), "This line is dropped from the queue.", tmp)
        });
        // The line already being spoken still finishes; pausing only holds back the ones after it.
        Until(() => Any(ev, e => Is(e, "voice", "done", "t0")));
        Thread.Sleep(500);
        Assert.Equal(1, Count(ev, e => Is(e, "voice", "start")));
        // t1 and t2 are still queued.
        Assert.Equal(2, v.Pending);
        // Cancel with a list drops only those ids; the null passed in Studio clears the whole
        // queue.
        v.Cancel(new List<string> { "t2" });
        Assert.Equal(1, v.Pending);
        v.Resume();
        Until(() => Any(ev, e => Is(e, "voice", "done", "t1")));
        Thread.Sleep(300);
        // t2 never started, so no event of any kind carries its id.
        Assert.False(Any(ev, e => JsonUtil.S(e, "id") == "t2"));
        Assert.Equal(Path.Combine(tmp, "t1.wav"), JsonUtil.S(ev.Last(e => Is(e, "voice", "done")), "out"));
        AssertSpeech(Path.Combine(tmp, "t0.wav"));
        AssertSpeech(Path.Combine(tmp, "t1.wav"));
        v.OnEvent = null;
    }

    [Fact]
    public void FastVoiceNarratesFiveLines()
    {
        string tmp = Temp("fast");
        VoiceEngine f = VoiceEngine.Fast;
        f.ConfigureFast(_m.Fast, _m.FastAr);
        List<JsonObject> ev = Listen(ref f.OnEvent);
        JsonObject Line(int i, int sid, string lang, string text, double pitch = 0) => new()
        {
            ["cmd"] = "synth", ["id"] = "f" + i, ["engine"] = "fast", ["sid"] = sid, ["lang"] = lang, ["speed"] = i == 1 ? 0.9 : 1.0,
            ["pitch"] = pitch, ["text"] = text, ["out"] = Path.Combine(tmp, $"fast{i}.wav")
        };
        f.Enqueue(new[]
        {
            Line(0, 3, "en", "The lighthouse keeper climbed the stairs one last time."),
            Line(1, 26, "en", "\"We've moved on from presence to prescience,\" she said, smiling at Dr. Ahmed's 3D plan."),
            Line(2, 0, "ar", "صَعِدَ حارِسُ المَنارَةِ الدَّرَجَ لِلمَرَّةِ الأَخيرَةِ."),
            Line(3, 25, "ar", "وَنَظَرَ إِلَى البَحْرِ الهَادِئِ تَحْتَ ضَوْءِ القَمَرِ."),
            Line(4, 3, "en", "Once upon a time, a little fox found a shiny red button.", 2.5)
        });
        // Waits until each of the five lines has ended either way, then demands that all five
        // succeeded.
        Until(() => Count(ev, e => Is(e, "voice", "done") || Is(e, "voice", "error")) == 5);
        Assert.Equal(5, Count(ev, e => Is(e, "voice", "done")));
        for (int i = 0; i < 5; i++)
        {
            // Besides sounding like speech, each file must be over 20000 bytes.
            Assert.True(new FileInfo(Path.Combine(tmp, $"fast{i}.wav")).Length > 20000);
            AssertSpeech(Path.Combine(tmp, $"fast{i}.wav"));
        }
        f.OnEvent = null;
    }

    [Fact]
    public void VoiceFromARecordingIsBakedListedAndNarrates()
    {
        string tmp = Temp("rec"), rec = Path.Combine(tmp, "mic.wav");
        // A recording: a spoken paragraph between stretches of room silence.
        Process.Start(new ProcessStartInfo("espeak-ng", $"-v en-gb+m2 -g 4 -w \"{rec}\" \"Good evening. This is my own voice, read slowly for the studio.\"") { UseShellExecute = false }).WaitForExit();
        string quiet = Path.Combine(tmp, "quiet.wav");
        // One second of pure zeros at 24000 Hz.
        AudioIO.WriteWav(new float[24000], 24000, quiet, 16);
        // A silent recording is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Store.PrepareSample(quiet, Path.Combine(tmp, "q.wav")));

        string folder = Store.NewVoiceFolder("My Voice");
        try
        {
            string sample = Path.Combine(folder, "sample.wav");
            // The value returned for the prepared sample must lie between 2 and 25.
            Assert.InRange(Store.PrepareSample(rec, sample), 2.0, 25.0);
            VoiceEngine v = Studio();
            List<JsonObject> ev = Listen(ref v.OnEvent);
            v.Enqueue(new[]
            {
                new JsonObject { ["cmd"] = "bake", ["id"] = "b0", ["audio"] = sample, ["dir"] = folder },
                new JsonObject { ["cmd"] = "bake", ["id"] = "b1", ["audio"] = Path.Combine(tmp, "none.wav"), ["dir"] = folder }
            });
            // Start events are skipped, so the two counted are each bake's outcome.
            Until(() => Count(ev, e => JsonUtil.S(e, "event") == "voice" && JsonUtil.S(e, "state") != "start") == 2);
            Assert.True(Any(ev, e => Is(e, "voice", "done", "b0") && JsonUtil.S(e, "cmd") == "bake" && JsonUtil.S(e, "out") == folder));
            Assert.True(Any(ev, e => Is(e, "voice", "error", "b1") && JsonUtil.S(e, "error").Length > 0));

            // A user voice is listed as u: followed by its folder's name.
            string id = "u:" + Path.GetFileName(folder);
            JsonObject listed = Store.ListVoices().OfType<JsonObject>().Single(x => JsonUtil.S(x, "id") == id);
            Assert.False(JsonUtil.B(listed, "builtin"));
            Assert.Equal(sample, JsonUtil.S(listed, "sample"));
            v.Enqueue(new[] { Synth("own", "en", Store.VoiceDir(id), "A new chapter begins in my own voice.", tmp) });
            // Waits for either outcome, so a failure shows up in the next assert rather than as a
            // timeout.
            Until(() => Any(ev, e => JsonUtil.S(e, "id") == "own" && JsonUtil.S(e, "state") is "done" or "error"));
            Assert.True(Any(ev, e => Is(e, "voice", "done", "own")));
            AssertSpeech(Path.Combine(tmp, "own.wav"));
            v.OnEvent = null;
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void CheckOfANarratedLineReturnsTheWordsHeard()
    {
        string tmp = Temp("check"), text = "The lighthouse keeper climbed the stairs one last time.";
        VoiceEngine v = Studio();
        List<JsonObject> ev = Listen(ref v.OnEvent);
        v.Enqueue(new[] { Synth("c0", "en", Store.VoiceDir("b:hana"), text, tmp) });
        Until(() => Any(ev, e => Is(e, "voice", "done", "c0")));
        v.OnEvent = null;

        TextEngine t = TextEngine.Shared;
        List<JsonObject> te = Listen(ref t.OnEvent);
        t.Enqueue(new JsonObject { ["cmd"] = "check", ["id"] = "k0", ["wav"] = Path.Combine(tmp, "c0.wav"), ["text"] = text, ["lang"] = "en" });
        Until(() => Any(te, e => JsonUtil.S(e, "kind") == "done"));
        JsonObject done = te.Last();
        Assert.True(JsonUtil.B(done, "ok"), JsonUtil.S(done, "error"));
        // Progress events for the check have an empty kind.
        Assert.True(te.Count(e => JsonUtil.S(e, "kind") == "" && JsonUtil.S(e, "cmd") == "check" && e["progress"] != null) >= 1);
        Assert.Contains("lighthouse keeper", JsonUtil.S(done, "heard"));
        // The match score must reach at least 0.6; a failure shows the whole result.
        Assert.True(JsonUtil.D(done, "score") >= 0.6, done.ToJsonString());
        t.OnEvent = null;
    }

    [Fact]
    public void MissingTextProgramFailsTheQueuedJobs()
    {
        TextEngine t = TextEngine.Shared;
        // Stopping the shared engine makes the next Enqueue start the program again, which now
        // fails.
        t.Shutdown();
        List<JsonObject> te = Listen(ref t.OnEvent);
        string before = Environment.GetEnvironmentVariable("KB_TEXT_BIN");
        // Points at a file in a new empty folder, so the program cannot be found.
        Environment.SetEnvironmentVariable("KB_TEXT_BIN", Path.Combine(Temp("bin"), "kbtext.exe"));
        // The variable is restored right after Enqueue, so the failure has to happen during that
        // call.
        try { t.Enqueue(new JsonObject { ["cmd"] = "check", ["id"] = "m0", ["wav"] = "x.wav", ["text"] = "x" }); }
        finally { Environment.SetEnvironmentVariable("KB_TEXT_BIN", before); }
        // Checked without waiting: the job's failure has to be reported by the time Enqueue
        // returns.
        JsonObject failed = Assert.Single(te);
        // ok defaults to true here, so a missing field does not count as a failure.
        Assert.True(JsonUtil.S(failed, "id") == "m0" && !JsonUtil.B(failed, "ok", true) && JsonUtil.S(failed, "error") == "engine");
        t.OnEvent = null;
    }

    [Fact]
    public void TwoFailedStartsStopTheRespawning()
    {
        string tmp = Temp("bad");
        VoiceEngine v = VoiceEngine.Shared;
        v.Cancel(null);
        List<JsonObject> ev = Listen(ref v.OnEvent);
        // A model path that is not there makes the engine end before it says ready.
        v.Configure(Path.Combine(tmp, "missing-t3.gguf"), Path.Combine(tmp, "missing-s3gen.gguf"));
        // The engine is allowed to stop or fail while it loads the missing models, before any job
        // is queued.
        Until(() => v.State is "stopped" or "error");
        v.Enqueue(new[] { Synth("x0", "en", Store.VoiceDir("b:hana"), "One.", tmp), Synth("x1", "en", Store.VoiceDir("b:hana"), "Two.", tmp) });
        Until(() => Any(ev, e => Is(e, "voiceEngine", "error")));
        Thread.Sleep(500);
        // Exactly two loading attempts: after the second failure the engine stops starting again.
        Assert.Equal(2, Count(ev, e => Is(e, "voiceEngine", "loading")));
        // Both queued jobs are failed in the order they were queued, and none is left pending.
        Assert.Equal(new[] { "x0", "x1" }, ev.Where(e => Is(e, "voice", "error")).Select(e => JsonUtil.S(e, "id")).ToArray());
        Assert.Equal("error", v.State);
        Assert.Equal(0, v.Pending);
        v.OnEvent = null;
    }
}

/*
 * Starts the program in one of three modes chosen from the arguments: an encoder check that writes
 * one short clip, a self-test, or a normal start. The encoder check is VideoTest. The self-test
 * unpacks an embedded payload into a test folder, opens the main window and drives the program's
 * modules through RunPageSelfTest. A normal start runs installation and claims the single
 * instance, then opens the window; a second start hands its file over through request files in a
 * shared folder. SelfTestDir, NativeDir and the Report log are static state read across these
 * paths. Check counts failures in _fails, which set the self-test's exit code.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Valnovik.Common;
using NAudio.Wave;

namespace SelnoLor;

internal static class Program
{
    internal const string Version = "1.0.67";
    /// <summary>
    /// Shared identity passed to AppPaths, SelfInstall, SingleInstance and the single-instance
    /// checks below.
    /// </summary>
    internal static readonly ProductInfo Product = new(
        "SelnoLor", "SelnoLor", "selnolor", Version, "", "SelnoLor", null
    );
    /// <summary>
    /// Per-user folders derived from Product; InstallDir, LocalDataDir and InstalledExe are read
    /// from it below.
    /// </summary>
    internal static readonly AppPaths Paths = AppPaths.ForCurrentUser(Product);

    /// <summary>
    /// Null outside the self-test; Log, Testing and Main's choice of path all test it.
    /// </summary>
    internal static string SelfTestDir;                 // --selftest <new empty folder>
    /// <summary>
    /// Collects every logged line for the life of the process, and doubles as the lock so lines
    /// logged from different threads never interleave.
    /// </summary>
    private static readonly StringBuilder Report = new();
    // Where the engine programs such as kbvoice.exe live.
    internal static string NativeDir = AppContext.BaseDirectory;

    // KB_TEST marks an automated run, as does the self-test.
    internal static bool Testing => SelfTestDir != null || Environment.GetEnvironmentVariable("KB_TEST") != null;
    /// <summary>
    /// Main assigns this on the self-test path only, to a preference object whose language is
    /// English; the normal path never sets it.
    /// </summary>
    internal static JsonObject TestPrefs;

    /// <summary>
    /// Adds the line to Report and, during a self-test, appends it to selftest-report.txt as well,
    /// so the report survives a crash; a failed file write is swallowed so logging never throws.
    /// </summary>
    internal static void Log(string s)
    {
        lock (Report)
        {
            Report.AppendLine(s);
            if (SelfTestDir != null) try { File.AppendAllText(Path.Combine(SelfTestDir, "selftest-report.txt"), s + "\r\n"); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Windows Forms needs the main thread in a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Encoder check: writes one short clip and reports the outcome to a file.
        int vt = Array.IndexOf(args, "--videotest");
        // The encoder check needs a folder and a mode after the flag; with fewer arguments the
        // flag is ignored and startup goes on. For example, --videotest dir sw-av returns
        // VideoTest("dir", "sw-av") with no window and no other startup work.
        if (vt >= 0 && vt + 2 < args.Length) return VideoTest(args[vt + 1], args[vt + 2]);
        int st = Array.IndexOf(args, "--selftest");
        // Whatever argument follows --selftest is taken as the folder and made absolute. With
        // nothing after the flag, the test uses SelnoLor-test under the temp folder.
        if (st >= 0) SelfTestDir = st + 1 < args.Length ? Path.GetFullPath(args[st + 1]) : Path.Combine(Path.GetTempPath(), "SelnoLor-test");
        ValnovikApp.Initialize();
        AudioIO.Startup();
        // The file to open is the first argument that is not a flag, names an existing file and
        // differs from SelfTestDir; when there is none, fileArg is null and the window opens
        // empty.
        string fileArg = args.FirstOrDefault(a => !a.StartsWith("--") && File.Exists(a) && a != SelfTestDir);

        if (SelfTestDir == null)
        {
            // A false answer from SelfInstall.Run ends this process with exit code 0 before any
            // window.
            if (!SelfInstall.Run(Product, args)) return 0;
            // A file opened while a copy is already running goes to that copy instead of a second window.
            string handedOver = fileArg != null && SingleInstance.IsRunning(Product) ? HandOver(fileArg) : null;
            using SingleInstance single = SingleInstance.Claim(Product);
            // Claim gives null when this process cannot become the single instance, and the
            // process then exits with 0.
            if (single == null) return 0;
            // Getting here with a request already written means this process became the instance
            // after all. The request file is deleted, and fileArg still opens the file through the
            // form.
            if (handedOver != null) { try { File.Delete(handedOver); } catch { } }
            // The engine programs are taken from the install when it has them, else from beside this program.
            NativeDir = File.Exists(Path.Combine(Paths.InstallDir, "kbvoice.exe")) ? Paths.InstallDir : AppContext.BaseDirectory;
            // When ProcessPath is null, the installed executable's path is registered instead; the
            // icon is taken from whichever engine folder was chosen just above.
            Project.RegisterFileType(Environment.ProcessPath ?? Paths.InstalledExe, Path.Combine(NativeDir, "KBABDocument.ico"));
            MainForm form = new(fileArg);
            // The context is installed before Application.Run so that awaits started from the form
            // resume on the UI thread; Ui.Context keeps it for other code.
            Ui.Context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(Ui.Context);
            // A second start asks this window to come forward and open what it handed over.
            single.BringForwardOnRequest(form, () =>
            {
                // A minimized window is restored first, so that activating it actually shows it.
                if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
                form.Activate();
                OpenHandedOver(form);
            });
            // Requests that arrived before the window first appeared are opened once it is shown.
            form.Shown += (_, _) => OpenHandedOver(form);
            // Blocks until the form closes; the normal path always returns 0.
            Application.Run(form);
            return 0;
        }

        // Self-test: everything goes to the report file, and the payload is unpacked into the test folder first.
        Directory.CreateDirectory(SelfTestDir);
        // Clears the report of an earlier run in the same folder; File.Delete does not throw when
        // the file is absent.
        File.Delete(Path.Combine(SelfTestDir, "selftest-report.txt"));
        Log("start: unpacking the payload");
        // Both crash hooks write to the report, so a crash in the background or in the window
        // still leaves a CRASH line.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log("CRASH " + e.ExceptionObject);
        Application.ThreadException += (_, e) => Log("CRASH (window) " + e.Exception);
        string app = Path.Combine(SelfTestDir, "app");
        Directory.CreateDirectory(app);
        // The payload is an embedded resource named payload.zip; it holds the files a normal start
        // would find in the install folder.
        using (Stream z = typeof(Program).Assembly.GetManifestResourceStream("payload.zip"))
        {
            // Without the resource, the report gets a single FAIL line and the process exits with
            // 1 before any window opens.
            if (z == null) { File.WriteAllText(Path.Combine(SelfTestDir, "selftest-report.txt"), "FAIL no payload in the exe\r\n"); return 1; }
            using ZipArchive zip = new(z);
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                string target = Path.Combine(app, e.FullName);
                // Zip entries whose names end in / are folders, so they are only created.
                if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(target); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // An entry is extracted only when its file is missing or its size differs, so a
                // rerun in the same folder reuses unpacked files; size is the only thing compared.
                if (!File.Exists(target) || new FileInfo(target).Length != e.Length) e.ExtractToFile(target, true);
            }
        }
        // From here on, the engine programs are looked for in the unpacked app folder.
        NativeDir = app;
        // Points KB_STORE at a store folder inside the test folder, for this process and any child
        // it starts.
        Environment.SetEnvironmentVariable("KB_STORE", Path.Combine(SelfTestDir, "store"));

        TestPrefs = new JsonObject { ["lang"] = "en" };

        Log("payload unpacked; opening the window");
        // The form gets no file. RunPageSelfTest sets ExitCode before closing the form, and that
        // value becomes the process exit code.
        MainForm testForm = new(null);
        Ui.Context = new WindowsFormsSynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(Ui.Context);
        Application.Run(testForm);
        return testForm.ExitCode;
    }

    // The folder where a later start leaves the files it wants the running copy to open.
    private static string HandOverDir => Path.Combine(Paths.LocalDataDir, "open-requests");

    // Writes the request under a temporary name and renames it, so the running copy never reads half of it.
    // Returns the request's path, or null when it could not be written.
    private static string HandOver(string file)
    {
        try
        {
            Directory.CreateDirectory(HandOverDir);
            // The name is the UTC ticks, zero-padded to 19 digits, then a GUID, so ordinal name
            // order is write order and two starts in the same tick still differ. For example,
            // ticks 638000000000000000 become 0638000000000000000- followed by 32 hex digits and
            // .txt.
            string p = Path.Combine(HandOverDir, $"{DateTime.UtcNow.Ticks:D19}-{Guid.NewGuid():N}.txt");
            // The full path is written because the running copy has its own current folder; the
            // text is UTF-8 without a byte-order mark.
            File.WriteAllText(p + ".tmp", Path.GetFullPath(file), new UTF8Encoding(false));
            File.Move(p + ".tmp", p);
            return p;
        }
        catch (Exception) { return null; }
    }
    // Opens the waiting requests in order; ones older than two minutes are dropped unread.
    private static void OpenHandedOver(MainForm form)
    {
        string[] asked;
        // Sorting ordinally on the tick prefix opens the oldest request first; if the folder is
        // missing or cannot be listed, nothing happens.
        try { asked = Directory.GetFiles(HandOverDir, "*.txt").OrderBy(f => f, StringComparer.Ordinal).ToArray(); }
        catch (Exception) { return; }
        foreach (string p in asked)
        {
            string file = "";
            // Only a request written within the last two minutes is read; an older one leaves file
            // empty. In both cases the request is deleted so it is handled once. A request written
            // three minutes ago is deleted unread, and if reading or deleting throws, the request
            // stays for a later call.
            try { if (File.GetLastWriteTimeUtc(p) > DateTime.UtcNow.AddMinutes(-2)) file = File.ReadAllText(p).Trim(); File.Delete(p); }
            catch (Exception) { continue; }
            // Paths that no longer exist are dropped; the others open as if dropped on the window.
            if (file.Length > 0 && File.Exists(file)) form.Dropped(file);
        }
    }

    private static int _fails;
    /// <summary>
    /// Each result becomes one report line with an ok or FAIL marker; only failures raise _fails,
    /// which decides the summary and the exit code.
    /// </summary>
    private static void Check(bool ok, string msg) { Log((ok ? "  ok   " : "  FAIL ") + msg); if (!ok) _fails++; }
    // Waits until f holds or secs have passed, then gives f's last answer.
    private static async Task<bool> Until(Func<bool> f, double secs)
    {
        Stopwatch sw = Stopwatch.StartNew();
        // Polls every 100 ms. The last call after the deadline means a condition that turns true
        // right at the end still counts; with secs 0.25, f runs about three times plus that final
        // time.
        while (sw.Elapsed.TotalSeconds < secs) { if (f()) return true; await Task.Delay(100); }
        return f();
    }
    // Whether a byte pattern occurs anywhere in a file's contents.
    private static bool Contains(byte[] hay, ReadOnlySpan<byte> needle) =>
        needle.Length > 0 && hay.AsSpan().IndexOf(needle) >= 0;
    /// <summary>
    /// Encoder check run in a child process. It writes two seconds of flat grey video and a sine
    /// tone, and notes each step in a per-mode text file that the parent reads. It returns 0 on
    /// success and 2 on any exception, with the error noted.
    /// </summary>
    private static int VideoTest(string dir, string mode)
    {
        string log = Path.Combine(dir, "videotest-" + mode + ".txt");
        void Note(string s) { try { File.AppendAllText(log, s + "\r\n"); } catch (Exception) { } }
        try
        {
            AudioIO.Startup();
            // The mode string picks the writer's switches: a leading hw turns hw on, an ending of
            // -a turns off video, and an ending of -v turns off audio. So sw-av has hw off with
            // both streams, and hw-av has hw on with both streams.
            bool hw = mode.StartsWith("hw"), v = !mode.EndsWith("-a"), a = !mode.EndsWith("-v");
            string mp4 = Path.Combine(dir, "videotest-" + mode + ".mp4");
            Note($"open hw={hw} video={v} audio={a}");
            using Mp4Writer w = new(mp4, 1280, 720, 30, 3000000, 44100, hw, v, a);
            // One NV12 frame: the luma plane at 100, the chroma plane at 128.
            byte[] frame = new byte[1280 * 720 * 3 / 2];
            // 1280 × 720 = 921600 luma bytes set to 100, followed by 460800 chroma bytes set to
            // 128.
            for (int i = 0; i < frame.Length; i++) frame[i] = (byte)(i < 1280 * 720 ? 100 : 128);
            // 176400 bytes hold 88200 little-endian 16-bit samples of a sine with peak 8000.
            byte[] tone = new byte[44100 * 2 * 2];
            for (int i = 0; i < tone.Length / 2; i++) { short s = (short)(8000 * Math.Sin(i * 0.05)); tone[i * 2] = (byte)s; tone[i * 2 + 1] = (byte)(s >> 8); }
            // 60 frames at the 30 frames per second the writer was opened with.
            for (int n = 0; n < 60; n++)    // two seconds
            {
                w.WriteVideo(frame, n);
                if (n == 0) Note("first video frame written");
                // Audio is written at frames 0 and 30, starting at sample 0 and then 44100, one
                // second each, so the sound covers the two seconds of video.
                if (n % 30 == 0) { w.WriteAudio(tone, n / 30 * 44100, 44100); if (n == 0) Note("first audio written"); }
            }
            w.Finish();
            // The clip size is noted only after Finish, once the file is complete.
            Note($"done {new FileInfo(mp4).Length} bytes");
            return 0;
        }
        catch (Exception e) { Note("error " + e.Message); return 2; }
    }

    /// <summary>
    /// Runs every self-test step in turn against the live form, logging each result through Check.
    /// At the end it writes the summary, sets form.ExitCode to 1 if anything failed, and closes the
    /// form. SelfTestDir must already be set, since the work folder and the report live there.
    /// </summary>
    internal static async Task RunPageSelfTest(MainForm form)
    {
        string tmp = Path.Combine(SelfTestDir, "work");
        Directory.CreateDirectory(tmp);
        // The first report line records the cores and the OS version, so timings can be compared
        // between machines.
        Log($"SelnoLor {Version} self-test on Windows ({Sys.Threads} cores, {Environment.OSVersion.VersionString})");

        // The settings an audio or ebook export of the two test lines is made with.
        JsonObject ExportJob(string fmt) => new()
        {
            ["format"] = fmt,
            ["speed"] = 1.1,
            ["tone"] = new JsonObject { ["warmth"] = 0.3, ["clarity"] = 0.2, ["room"] = 0.2 },
            ["loudness"] = -19,
            ["ambience"] = new JsonObject { ["path"] = SoundLib.PathOf("rain") ?? "", ["volumeDB"] = -26 },
            ["meta"] = new JsonObject { ["title"] = "The Lamp at Gull Point", ["author"] = "VALNOVIK", ["narrator"] = "Hana", ["clonedVoice"] = true },
            ["lang"] = "en",
            ["chapters"] = new JsonArray(
                new JsonObject
                {
                    ["title"] = "Chapter One",
                    ["items"] = new JsonArray(new JsonObject { ["path"] = Path.Combine(tmp, "line0.wav"), ["gapMs"] = 500, ["rate"] = 0.9, ["pitch"] = 150 }),
                    ["ids"] = new JsonArray("l1"),
                    ["lines"] = new JsonArray(new JsonObject { ["id"] = "l1", ["text"] = "The lighthouse keeper climbed the stairs one last time.", ["paraEnd"] = true })
                },
                new JsonObject
                {
                    ["title"] = "الفصل الثاني",
                    ["items"] = new JsonArray(new JsonObject { ["path"] = Path.Combine(tmp, "line1.wav"), ["gapMs"] = 500 }),
                    ["ids"] = new JsonArray("l2"),
                    ["lines"] = new JsonArray(new JsonObject { ["id"] = "l2", ["text"] = "صعد حارس المنارة الدرج للمرة الأخيرة.", ["paraEnd"] = true })
                })
        };

        // An exception anywhere in the steps below is recorded as one failure and skips the
        // remaining steps; the summary after the catch always runs.
        try
        {
            // --- manuscript text: Markdown headings keep their #
            string md = Path.Combine(tmp, "book.md");
            // The second chapter heading is written in Markdown # form.
            File.WriteAllText(md, "# Chapter One\nOnce upon a time.\n\n# الفصل الثاني\nكان يا ما كان.");
            // Passes only when the first chapter's text contains the second heading with its #
            // still in place.
            Check(JsonUtil.S(JsonUtil.Objs(Manuscript.Read(md), "chapters").First(), "text").Contains("# الفصل الثاني"), "manuscript read (markdown headings kept)");

            // --- Word and OpenDocument manuscripts made here, read back
            string inputs = Path.Combine(SelfTestDir, "inputs");
            Directory.CreateDirectory(inputs);
            // Builds a minimal .docx with one paragraph styled Heading1, a plain paragraph, and a
            // paragraph split over two runs with preserved spacing; styles.xml gives Heading1 its
            // heading name.
            using (ZipArchive z = ZipFile.Open(Path.Combine(inputs, "made-here.docx"), ZipArchiveMode.Create))
            {
                using (StreamWriter w = new(z.CreateEntry("word/document.xml").Open())) w.Write(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                    + "<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr><w:r><w:t>Chapter One</w:t></w:r></w:p>"
                    + "<w:p><w:r><w:t>The storm arrived an hour before midnight, as the old keeper had said it would.</w:t></w:r></w:p>"
                    + "<w:p><w:r><w:t xml:space=\"preserve\">\"Light the lamp,\" she said. </w:t></w:r><w:r><w:t>And he did.</w:t></w:r></w:p>"
                    + "</w:body></w:document>");
                using StreamWriter ws = new(z.CreateEntry("word/styles.xml").Open());
                ws.Write("<?xml version=\"1.0\"?><w:styles xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">"
                    + "<w:style w:styleId=\"Heading1\"><w:name w:val=\"heading 1\"/></w:style></w:styles>");
            }
            // Builds a minimal .odt whose content.xml has a level-1 heading and Arabic paragraphs,
            // one using a text:s space element.
            using (ZipArchive z = ZipFile.Open(Path.Combine(inputs, "made-here.odt"), ZipArchiveMode.Create))
            using (StreamWriter w = new(z.CreateEntry("content.xml").Open()))
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?><office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"><office:body><office:text>"
                    + "<text:h text:outline-level=\"1\">الفصل الأول</text:h>"
                    + "<text:p>وصلت العاصفة قبل منتصف الليل بساعة،<text:s/>كما قال الحارس العجوز تمامًا.</text:p>"
                    + "<text:p>قالت: أشعل المصباح.</text:p></office:text></office:body></office:document-content>");
            // Every file in the inputs folder is read in name order, including any placed there
            // besides the two made above; a failure on one file is logged and the loop goes on.
            if (Directory.Exists(inputs)) foreach (string f in Directory.GetFiles(inputs).OrderBy(x => x))
                {
                    try
                    {
                        JsonObject book = await Task.Run(() => Manuscript.Read(f));
                        int letters = JsonUtil.Objs(book, "chapters").Sum(c => JsonUtil.S(c, "text").Length);
                        string sample = string.Join(" | ", JsonUtil.S(JsonUtil.Objs(book, "chapters").First(), "text").Split('\n').Where(l => l.Trim().Length > 0).Take(3));
                        // A file passes with more than 40 characters of chapter text. The log
                        // shows up to three non-blank lines of the first chapter, cut to 140
                        // characters.
                        Check(letters > 40, $"read {Path.GetFileName(f)}: {letters} letters, title \"{JsonUtil.S(book, "title")}\": {(sample.Length > 140 ? sample[..140] : sample)}");
                    }
                    catch (Exception e) { Check(false, "read " + Path.GetFileName(f) + ": " + e.Message); }
                }

            // --- text read out of a picture of a page
            string page = Path.Combine(tmp, "page.png");
            // Draws two lines of black 56-point Arial text on a white 1400 × 500 canvas and saves
            // it as a PNG for the OCR step.
            using (SkiaSharp.SKBitmap bmp = new(1400, 500, false))
            using (SkiaSharp.SKCanvas cv = new(bmp))
            using (SkiaSharp.SKFont font = new(SkiaSharp.SKTypeface.FromFamilyName("Arial"), 56))
            using (SkiaSharp.SKPaint ink = new() { Color = SkiaSharp.SKColors.Black, IsAntialias = true })
            {
                cv.Clear(SkiaSharp.SKColors.White);
                cv.DrawText("The lighthouse keeper climbed the stairs.", 60, 180, font, ink);
                cv.DrawText("Then the storm arrived before midnight.", 60, 300, font, ink);
                using SkiaSharp.SKData d = bmp.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                File.WriteAllBytes(page, d.ToArray());
            }
            string read = await Task.Run(() => Scan.OcrImage(page));
            // Passes when both words appear in the OCR result, ignoring case.
            Check(read.Contains("lighthouse", StringComparison.OrdinalIgnoreCase) && read.Contains("storm", StringComparison.OrdinalIgnoreCase), "photo of a page read: " + read.Replace("\n", " / "));

            // --- voices list
            JsonArray voices = Store.ListVoices();
            // Passes with at least 20 voices flagged builtin; the log shows the count of all
            // voices.
            Check(voices.OfType<JsonObject>().Count(v => JsonUtil.B(v, "builtin")) >= 20, $"built-in voices: {voices.Count}");

            // The voice download only starts when KB_ENGINE_TEST is set and the group is not
            // already installed. The wait lasts up to an hour and ends early when the engine state
            // turns to error.
            if (Environment.GetEnvironmentVariable("KB_ENGINE_TEST") != null && !form.Engines.GroupInstalled("voice"))
            {
                Stopwatch dl = Stopwatch.StartNew();
                form.Engines.Start("voice");
                await Until(() => form.Engines.GroupInstalled("voice") || form.Engines.State == "error", 3600);
                bool joined = form.Engines.GroupInstalled("voice");
                Check(joined, $"voice engine downloaded, joined and checked in {dl.Elapsed.TotalSeconds:0} s");
                // Voice configuration follows the download, and the narration steps below need it.
                form.ConfigureVoice();
            }
            if (form.Engines.GroupInstalled("voice"))
            {
                // --- narrate: pause lets the line in progress finish, resume continues
                List<JsonObject> events = new();
                // The current handler is kept and chained, so the form still receives events while
                // the test records them; it is restored after narration.
                Action<JsonObject> before = VoiceEngine.Shared.OnEvent;
                VoiceEngine.Shared.OnEvent = o => { events.Add(o); before?.Invoke(o); };
                string hanaDir = Store.VoiceDir("b:hana");
                // Prefers an Arabic voice not flagged fast_only, and falls back to the first
                // voice's folder when there is none.
                JsonObject anyArabic = voices.OfType<JsonObject>().FirstOrDefault(v => JsonUtil.S(v, "lang") == "ar" && !JsonUtil.B(v, "fast_only"));
                string arabicDir = anyArabic != null ? Store.VoiceDir(JsonUtil.S(anyArabic, "id")) : hanaDir;
                JsonObject[] reqs =
                {
                    new() { ["cmd"] = "synth", ["id"] = "t0", ["lang"] = "en", ["text"] = "The lighthouse keeper climbed the stairs one last time.",
                        ["voice"] = hanaDir, ["out"] = Path.Combine(tmp, "line0.wav"), ["cfm_steps"] = 7 },
                    new() { ["cmd"] = "synth", ["id"] = "t1", ["lang"] = "ar", ["text"] = "صعد حارس المنارة الدرج للمرة الأخيرة.",
                        ["voice"] = arabicDir, ["out"] = Path.Combine(tmp, "line1.wav"), ["cfm_steps"] = 7 }
                };
                VoiceEngine.Shared.Enqueue(reqs);
                // Waits up to 900 s for the first start event, which includes loading the model,
                // then pauses at once while the first line is in progress.
                await Until(() => events.Any(e => JsonUtil.S(e, "state") == "start"), 900);    // first model load
                VoiceEngine.Shared.Pause();
                await Until(() => events.Any(e => JsonUtil.S(e, "event") == "voice" && JsonUtil.S(e, "state") is "done" or "error"), 900);
                await Task.Delay(3000);
                // Three seconds after the first line ends, pausing must have allowed exactly one
                // start and left one request waiting.
                Check(events.Count(e => JsonUtil.S(e, "state") == "start") == 1 && VoiceEngine.Shared.Pending == 1, "pause: the line in progress finished and was kept, the next one waited");
                VoiceEngine.Shared.Resume();
                // After resuming, waits up to 1200 s for both lines to end in done or error; each
                // ended line then gets its own check.
                await Until(() => events.Count(e => JsonUtil.S(e, "event") == "voice" && JsonUtil.S(e, "state") is "done" or "error") >= 2, 1200);
                foreach (JsonObject e in events.Where(e => JsonUtil.S(e, "event") == "voice" && JsonUtil.S(e, "state") != "start"))
                    Check(JsonUtil.S(e, "state") == "done", $"narrated {JsonUtil.S(e, "id")} in {JsonUtil.D(e, "ms"):0} ms {JsonUtil.S(e, "error")}");
                VoiceEngine.Shared.OnEvent = before;

                // --- fast voice: the second engine, English and Arabic lines, one with a raised pitch
                if (VoiceEngine.Fast.Configured)
                {
                    List<JsonObject> fev = new();
                    Action<JsonObject> fb = VoiceEngine.Fast.OnEvent;
                    VoiceEngine.Fast.OnEvent = o => { fev.Add(o); fb?.Invoke(o); };
                    Stopwatch fsw = Stopwatch.StartNew();
                    List<JsonObject> fr = new()
                    {
                        new() { ["cmd"] = "synth", ["id"] = "f0", ["engine"] = "fast", ["sid"] = 3, ["speed"] = 1.0,
                            ["text"] = "The lighthouse keeper climbed the stairs one last time.", ["out"] = Path.Combine(tmp, "fast0.wav") },
                        new() { ["cmd"] = "synth", ["id"] = "f1", ["engine"] = "fast", ["sid"] = 26, ["speed"] = 0.9,
                            ["text"] = "\"We've moved on from presence to prescience,\" she said, smiling at Dr. Ahmed's 3D plan.", ["out"] = Path.Combine(tmp, "fast1.wav") },
                        new() { ["cmd"] = "synth", ["id"] = "f2", ["engine"] = "fast", ["lang"] = "ar", ["sid"] = 0, ["speed"] = 1.0,
                            ["text"] = "صَعِدَ حارِسُ المَنارَةِ الدَّرَجَ لِلمَرَّةِ الأَخيرَةِ.", ["out"] = Path.Combine(tmp, "fast2.wav") },
                        new() { ["cmd"] = "synth", ["id"] = "f3", ["engine"] = "fast", ["lang"] = "ar", ["sid"] = 25, ["speed"] = 1.0,
                            ["text"] = "وَنَظَرَ إِلَى البَحْرِ الهَادِئِ تَحْتَ ضَوْءِ القَمَرِ.", ["out"] = Path.Combine(tmp, "fast3.wav") },
                        new() { ["cmd"] = "synth", ["id"] = "f4", ["engine"] = "fast", ["sid"] = 3, ["speed"] = 1.0, ["pitch"] = 2.5,
                            ["text"] = "Once upon a time, a little fox found a shiny red button.", ["out"] = Path.Combine(tmp, "fast4.wav") }
                    };
                    VoiceEngine.Fast.Enqueue(fr);
                    // Waits up to 300 s for all five fast lines to end.
                    await Until(() => fev.Count(e => JsonUtil.S(e, "event") == "voice" && JsonUtil.S(e, "state") is "done" or "error") >= 5, 300);
                    foreach (JsonObject e in fev.Where(e => JsonUtil.S(e, "event") == "voice" && JsonUtil.S(e, "state") != "start"))
                        Check(JsonUtil.S(e, "state") == "done" && JsonUtil.D(e, "ms", 99999) < 15000 && new FileInfo(Path.Combine(tmp, "fast" + JsonUtil.S(e, "id")[1..] + ".wav")).Length > 20000,
                            $"fast voice {JsonUtil.S(e, "id")} in {JsonUtil.D(e, "ms"):0} ms {JsonUtil.S(e, "error")}");
                    Log("  fast voice: 3 English lines (one with a mood's pitch) + 2 Arabic lines, model loads included, in "
                        + fsw.Elapsed.TotalSeconds.ToString("0.0") + " s");
                    // The fast clips are copied into the test folder so they can be listened to
                    // after the run; copy errors are ignored.
                    foreach (string f in new[] { "fast0.wav", "fast1.wav", "fast2.wav", "fast3.wav", "fast4.wav" })
                        try { File.Copy(Path.Combine(tmp, f), Path.Combine(SelfTestDir, f), true); } catch (Exception) { }
                    VoiceEngine.Fast.OnEvent = fb;
                }
                else Check(false, "fast voice: not configured after the voice download");
            }
            else Log("  skip narration (the voice engine is not downloaded; set KB_ENGINE_TEST to download it)");

            // --- exports of the two lines; tones stand in where narration did not make them
            for (int i = 0; i < 2; i++)
            {
                string wav = Path.Combine(tmp, $"line{i}.wav");
                // A line the narration step already made is kept, so exports use real speech when
                // the engine ran.
                if (File.Exists(wav)) continue;    // narration already made it
                float[] s = new float[3 * 24000];
                for (int n = 0; n < s.Length; n++) s[n] = (float)(0.3 * Math.Sin(2 * Math.PI * (180 + 40 * i) * n / 24000) * (0.6 + 0.4 * Math.Sin(n / 3000.0)));
                AudioIO.WriteWav(s, 24000, wav, 16);
            }
            List<JsonObject> studioEvents = new();
            // Both handlers are chained into one list, because the ebook export reports through
            // EpubMaker and the audio exports through Studio.
            Action<JsonObject> sb = Studio.Shared.OnEvent, eb = EpubMaker.Shared.OnEvent;
            Studio.Shared.OnEvent = o => { studioEvents.Add(o); sb?.Invoke(o); };
            EpubMaker.Shared.OnEvent = o => { studioEvents.Add(o); eb?.Invoke(o); };

            Stopwatch previewTime = Stopwatch.StartNew();
            Studio.Shared.Preview(ExportJob("m4b"), Path.Combine(tmp, "listen.wav"), "t");
            // The preview counts as ended at its first event that is not progress; the check then
            // needs a done state and the file on disk.
            await Until(() => studioEvents.Any(e => JsonUtil.S(e, "event") == "preview" && JsonUtil.S(e, "state") != "progress"), 300);
            Check(studioEvents.Any(e => JsonUtil.S(e, "event") == "preview" && JsonUtil.S(e, "state") == "done") && File.Exists(Path.Combine(tmp, "listen.wav")),
                $"listen preview made in {previewTime.ElapsedMilliseconds} ms");

            foreach (string fmt in new[] { "m4b", "mp3", "flac", "wav", "epub" })
            {
                // The list is cleared for each format, so the last export event is always this
                // format's own.
                studioEvents.Clear();
                string outp = Path.Combine(tmp, "Gull Point." + fmt);
                Stopwatch sw = Stopwatch.StartNew();
                if (fmt == "epub") EpubMaker.Shared.Make(ExportJob(fmt), outp);
                else Studio.Shared.Export(ExportJob(fmt), outp);
                // Waits up to 600 s for the export to end in done, error or cancelled.
                await Until(() => studioEvents.Any(e => JsonUtil.S(e, "event") == "export" && JsonUtil.S(e, "state") is "done" or "error" or "cancelled"), 600);
                JsonObject end = studioEvents.LastOrDefault(e => JsonUtil.S(e, "event") == "export");
                long size = File.Exists(outp) ? new FileInfo(outp).Length : 0;
                string info = "";
                // A file Windows cannot open through Media Foundation has its size set to 0, which
                // fails the check below while keeping the error in the log.
                if (fmt != "epub" && size > 0)
                {
                    try
                    {
                        using MediaFoundationReader r = new(outp);
                        info = $", Windows plays it: {r.TotalTime.TotalSeconds:0.0} s";
                    }
                    catch (Exception ex) { info = ", Windows can't play it: " + ex.Message; size = 0; }
                }
                if (fmt == "m4b" && size > 0)
                {
                    byte[] bytes = File.ReadAllBytes(outp);
                    // Searches the raw bytes for the chpl and chap chapter boxes and for the ©cmt
                    // tag, written as single Latin-1 bytes. Only the two chapter boxes are
                    // required; the note is logged.
                    bool nero = Contains(bytes, "chpl"u8), quickTime = Contains(bytes, "chap"u8), note = Contains(bytes, Encoding.Latin1.GetBytes("©cmt"));
                    info += $", chapters (Nero {nero}, QuickTime {quickTime}), cloned-voice note {note}";
                    if (!nero || !quickTime) size = 0;
                }
                if (fmt == "epub" && size > 0)
                {
                    using (ZipArchive z = ZipFile.OpenRead(outp))
                    {
                        // The ebook must have mimetype as its first entry and contain at least one
                        // .smil and one .m4a entry.
                        bool parts = z.Entries[0].FullName == "mimetype" && z.Entries.Any(x => x.FullName.EndsWith(".smil")) && z.Entries.Any(x => x.FullName.EndsWith(".m4a"));
                        info = $", read-along parts {parts}";
                        if (!parts) size = 0;
                    }
                    JsonObject back = Manuscript.Read(outp);
                    info += $", reads back as {JsonUtil.Objs(back, "chapters").Count()} chapter(s)";
                    // The ebook must also read back as a manuscript whose chapters contain the
                    // word lighthouse.
                    if (!JsonUtil.Objs(back, "chapters").Any(c => JsonUtil.S(c, "text").Contains("lighthouse"))) size = 0;
                }
                // Passes with a done state and more than 1000 bytes; the size is shown in whole
                // KB, so 1500 bytes shows as 1 KB.
                Check(end != null && JsonUtil.S(end, "state") == "done" && size > 1000,
                    $"export {fmt}: {size / 1024} KB in {sw.ElapsedMilliseconds} ms{info} {(end != null ? JsonUtil.S(end, "error") : null)}");
            }
            Studio.Shared.OnEvent = sb;
            EpubMaker.Shared.OnEvent = eb;

            // --- project file: saved, opened as a copy, and packaged
            string bookId = "selftest-book", bookDir = Store.BookDir(bookId);
            // The narrated first line becomes the book's audio for l1, so saving the project has
            // audio to carry.
            File.Copy(Path.Combine(tmp, "line0.wav"), Path.Combine(bookDir, "audio", "l1.wav"), true);
            Store.SaveBook(bookId, new JsonObject { ["id"] = bookId, ["title"] = "Gull Point", ["updated"] = 1, ["dir"] = bookDir }.ToJsonString());
            string projectFile = Path.Combine(tmp, "Gull Point.kbab");
            Project.Save(bookId, new List<string>(), new List<string> { Path.Combine(tmp, "line1.wav") }, projectFile);
            string opened = Project.Open(projectFile);
            // Opening must give a new book id, the copied audio, and a saved record naming the new
            // folder. Backslashes are doubled because JSON escapes them, so C:\b is searched as
            // C:\\b.
            Check(opened != bookId && File.Exists(Path.Combine(Store.BookDir(opened), "audio", "l1.wav")) && (Store.LoadBook(opened) ?? "").Contains(Store.BookDir(opened).Replace("\\", "\\\\")),
                "project saved and opened as a copy (audio, media, folder paths)");
            string package = Project.Package(bookId, "Gull Point", new List<string> { md }, new List<string>(), new List<(string, string)> { ("b:hana", "Hana") }, "", tmp);
            // The package folder must hold Contents.txt, the project file and the Markdown source
            // under Original files.
            Check(File.Exists(Path.Combine(package, "Contents.txt")) && File.Exists(Path.Combine(package, "Gull Point.kbab")) && File.Exists(Path.Combine(package, "Original files", "book.md")),
                "project packaged into a folder");

            // --- sound library and video backdrops
            Stopwatch soundsTime = Stopwatch.StartNew();
            // Counts the music, ambience and effect sounds whose file path resolves to a file over
            // 10000 bytes; the check wants exactly 25.
            int sounds = await Task.Run(() => SoundLib.Music.Concat(SoundLib.Ambience).Concat(SoundLib.Effects)
                .Count(s => SoundLib.PathOf(s) is string p && new FileInfo(p).Length > 10000));
            Check(sounds == 25, $"sound library: {sounds} of 25 sounds made in {soundsTime.ElapsedMilliseconds} ms");
            // A missing or non-object thumbs entry counts as 0 pictures.
            int thumbs = ((await Task.Run(() => VideoMaker.Shared.Thumbs("tangerine", "")))["thumbs"] as JsonObject)?.Count ?? 0;
            Check(thumbs >= 18, $"video backdrops: {thumbs} pictures");

            // --- video pictures and videos
            string still = Path.Combine(tmp, "still.jpg");
            JsonObject vopts = new()
            {
                ["design"] = "aurora",
                ["theme"] = "tangerine",
                ["title"] = "The Lamp at Gull Point",
                ["subtitle"] = "الفصل الأول",
                ["size"] = "16:9",
                ["quality"] = "720",
                ["sample"] = "The lighthouse keeper climbed the stairs one last time.",
                ["chapters"] = new JsonArray(new JsonObject
                {
                    ["title"] = "Chapter One",
                    ["items"] = new JsonArray(
                        new JsonObject { ["path"] = Path.Combine(tmp, "line0.wav"), ["gapMs"] = 400 },
                        new JsonObject { ["path"] = Path.Combine(tmp, "line1.wav"), ["gapMs"] = 400 })
                }),
                ["captionLines"] = new JsonArray(
                    new JsonObject
                    {
                        ["item"] = 0, ["b"] = 0, ["e"] = 2.6, ["text"] = "The lighthouse keeper climbed the stairs one last time.",
                        ["words"] = new JsonArray(
                            new JsonArray("The", 0, 0.3),
                            new JsonArray("lighthouse", 0.3, 0.9),
                            new JsonArray("keeper", 0.9, 1.3),
                            new JsonArray("climbed", 1.3, 1.7),
                            new JsonArray("the", 1.7, 1.8),
                            new JsonArray("stairs", 1.8, 2.3))
                    },
                    new JsonObject
                    {
                        ["item"] = 1, ["b"] = 0, ["e"] = 2.6, ["text"] = "صعد حارس المنارة الدرج للمرة الأخيرة.",
                        ["words"] = new JsonArray(
                            new JsonArray("صعد", 0, 0.4),
                            new JsonArray("حارس", 0.4, 0.8),
                            new JsonArray("المنارة", 0.8, 1.3),
                            new JsonArray("الدرج", 1.3, 1.7),
                            new JsonArray("للمرة", 1.7, 2.1),
                            new JsonArray("الأخيرة.", 2.1, 2.6))
                    })
            };
            // The preview picture must be made and be over 5000 bytes.
            Check(await Task.Run(() => VideoMaker.Shared.Still(vopts, still)) && new FileInfo(still).Length > 5000, "video preview picture");
            foreach ((string design, string size) in new[] { ("desert", "9:16"), ("paper", "16:9"), ("lanterns", "1:1"), ("pulse", "16:9") })
            {
                // Each variant works on a deep copy, so vopts stays unchanged for later steps.
                JsonObject opts = (JsonObject)vopts.DeepClone();
                opts["design"] = design;
                opts["size"] = size;
                // Only pulse uses the big caption style; the others use karaoke, and paper also
                // gets a longer Arabic sample.
                opts["capStyle"] = design == "pulse" ? "big" : "karaoke";
                if (design == "paper") opts["sample"] = "صعد حارس المنارة الدرج للمرة الأخيرة، وكانت الريح تعوي خلف النوافذ.";
                Log($"  still {design} {size}: {VideoMaker.Shared.Still(opts, Path.Combine(tmp, "still-" + design + ".jpg"))}");
            }
            // Each encoder mode runs in a child process, so a crash in the encoder cannot end the
            // self-test; an unfinished child after two minutes shows as exit -1 and is ended.
            foreach (string mode in new[] { "sw-av", "sw-v", "sw-a", "hw-av" })
            {
                using Process p = Process.Start(new ProcessStartInfo(Environment.ProcessPath, "--videotest \"" + tmp + "\" " + mode) { UseShellExecute = false });
                // Waits up to two minutes for the child.
                p.WaitForExit(120000);
                string report = Path.Combine(tmp, "videotest-" + mode + ".txt");
                string result = File.Exists(report) ? File.ReadAllText(report).Replace("\r\n", " / ") : "";
                // A child still running shows exit -1 and is killed after its line is logged.
                Log($"  encoder check {mode}: exit {(p.HasExited ? p.ExitCode : -1)}: {result}");
                if (!p.HasExited) p.Kill();
            }
            List<JsonObject> vev = new();
            Action<JsonObject> vb = VideoMaker.Shared.OnEvent;
            VideoMaker.Shared.OnEvent = o => { vev.Add(o); vb?.Invoke(o); };
            foreach ((string design, string size) in new[] { ("aurora", "16:9"), ("desert", "9:16"), ("fireplace", "1:1") })
            {
                vev.Clear();
                string mp4 = Path.Combine(tmp, "video-" + design + ".mp4");
                JsonObject opts = (JsonObject)vopts.DeepClone();
                opts["design"] = design;
                opts["size"] = size;
                Stopwatch sw = Stopwatch.StartNew();
                // KB_VIDEO_SERIAL is set to 1 only for aurora; setting it to null removes it for
                // the other designs.
                Environment.SetEnvironmentVariable("KB_VIDEO_SERIAL", design == "aurora" ? "1" : null);
                Log($"  making video {design} {size} ({(design == "aurora" ? "one frame at a time" : "frames in parallel")})");
                VideoMaker.Shared.Make(opts, mp4);
                // Waits up to 900 s for the video to end in done, error or cancelled.
                await Until(() => vev.Any(e => JsonUtil.S(e, "event") == "video" && JsonUtil.S(e, "state") is "done" or "error" or "cancelled"), 900);
                long length = File.Exists(mp4) ? new FileInfo(mp4).Length : 0;
                string played = "";
                try
                {
                    using MediaFoundationReader r = new(mp4);
                    played = $"{r.TotalTime.TotalSeconds:0.0} s";
                }
                catch (Exception ex) { played = "unreadable: " + ex.Message; length = 0; }
                JsonObject end = vev.LastOrDefault(e => JsonUtil.S(e, "event") == "video");
                // The very last event supplies the error text, even when it is not a video event.
                JsonObject last = vev.LastOrDefault();
                // Passes with a done state and a file of more than 20000 bytes that Windows can
                // read.
                Check(end != null && JsonUtil.S(end, "state") == "done" && length > 20000,
                    $"video {design} {size}: {length / 1024} KB, {played}, made in {sw.ElapsedMilliseconds} ms {(last != null ? JsonUtil.S(last, "error") : null)}");
            }
            VideoMaker.Shared.OnEvent = vb;

            // --- send to phone over the local network
            JsonObject share = PhoneShare.Shared.Start(Path.Combine(tmp, "Gull Point.mp3"), Path.Combine(tmp, "qr.png"));
            // Without a local network, the share reports a reason, and the step is logged as
            // skipped instead of failed.
            if (JsonUtil.B(share, "ok"))
            {
                using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
                // Downloads the link and compares the byte count with the mp3 export on disk.
                byte[] served = await http.GetByteArrayAsync(JsonUtil.S(share, "link"));
                Check(served.Length == new FileInfo(Path.Combine(tmp, "Gull Point.mp3")).Length && File.Exists(Path.Combine(tmp, "qr.png")),
                    $"send to phone: link {JsonUtil.S(share, "link")} served {served.Length / 1024} KB, QR code made");
                PhoneShare.Shared.Stop();
            }
            else Log("  skip send to phone (" + JsonUtil.S(share, "reason") + ": no local network on this machine)");
        }
        catch (Exception e) { Check(false, "self-test stopped: " + e); }
        // The exact pass line is written only when no check failed.
        Log(_fails == 0 ? "KBAS-SELFTEST ALL PASS" : $"{_fails} FAILED");
        form.ExitCode = _fails != 0 ? 1 : 0;
        // BeginInvoke queues the close on the form's thread, after this method's work.
        form.BeginInvoke(new Action(form.Close));
    }
}

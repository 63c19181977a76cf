/*
 * Hosts the page in a WebView2 control, runs each JSON command that the page posts, and returns
 * the outcome as a "reply" event; events from the engines are passed on in the same way. The
 * constructor subscribes Send to each engine and queues any file named at start. Load creates the
 * browser and navigates, and the first successful navigation opens the queued files. Run maps each
 * command to Store, the engines, Studio, Project and other classes; slow work goes through
 * Task.Run so the window thread stays free. Answer wraps every command, so an exception comes back
 * to the page as an "error" field instead of being lost.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SelnoLor;

/// <summary>The window: hosts the page (ui/index.html) in WebView2, carries the page's commands
/// ({"cmd": NAME, ...}) to the classes, and passes everything they report on to the page.</summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Stays 0 unless WebView2 cannot start, in which case StartPage sets it to 1 before closing.
    /// </summary>
    internal int ExitCode;
    internal readonly Engines Engines;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// One recorder per window, so record.start, record.level and record.stop all act on the same
    /// recording.
    /// </summary>
    private readonly Recorder _recorder = new();
    // Files named at start, dropped or handed over before the page could hear what became of them.
    private readonly List<string> _waiting = [];
    /// <summary>
    /// Set on the first successful navigation; until then Open only adds files to _waiting.
    /// </summary>
    private bool _loaded;
    // Project files hold paths as raw JSON text (Project.Open swaps them textually): non-ASCII stays literal.
    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly string[] AudioExts = ["wav", "mp3", "m4a", "m4b", "aac", "flac", "ogg", "wma"];
    private static readonly string[] Pictures = ["jpg", "jpeg", "png", "bmp", "gif", "webp"];
    private static readonly string[] Videos = ["mp4", "mov", "m4v", "avi", "mkv", "webm"];
    private static string ProjectFilter => L.T("Project") + "|*." + Project.Ext;
    /// <summary>
    /// A new object on each read, because Answer moves the keys out of a result; a shared instance
    /// would be emptied after its first use.
    /// </summary>
    private static JsonObject Cancelled => new() { ["cancelled"] = true };

    internal MainForm(string? file)
    {
        Text = "SelnoLor";
        ClientSize = new Size(1200, 800);
        Controls.Add(_web);
        string manifest = Path.Combine(Program.NativeDir, "engines.json");
        // A missing manifest is read as an empty JSON object.
        Engines = new(File.Exists(manifest) ? File.ReadAllText(manifest) : "{}");
        // Added, not assigned, so whoever else listens (the self-test) keeps hearing.
        VoiceEngine.Shared.OnEvent += Send;
        VoiceEngine.Fast.OnEvent += Send;
        TextEngine.Shared.OnEvent += Send;
        Studio.Shared.OnEvent += Send;
        EpubMaker.Shared.OnEvent += Send;
        VideoMaker.Shared.OnEvent += Send;
        // The download loop reports from its own thread; the engines are joined on the window thread.
        Engines.OnEvent = o =>
        {
            // When the voice download reports done, the voice engines are configured again so the
            // newly installed models are picked up.
            if (o.S("group") == "voice" && o.S("state") == "done") Ui.Post(ConfigureVoice);
            Send(o);
        };
        // At start, with whatever models are already installed.
        ConfigureVoice();
        if (file != null) _waiting.Add(file);
        // Both the form and the browser accept drops, because the browser fills the whole client
        // area.
        foreach (Control c in new Control[] { this, _web })
        {
            c.AllowDrop = true;
            // A copy cursor is shown only for file lists.
            c.DragEnter += (_, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            c.DragDrop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] files) Open(files.ToList()); };
        }
        Load += async (_, _) => await StartPage();
    }

    internal void ConfigureVoice()
    {
        // The shared engine is configured only when both of its models are installed. The fast
        // engine is always configured, with null for each model that is not usable.
        if (Engines.Installed("voice-t3") && Engines.Installed("voice-s3gen"))
            VoiceEngine.Shared.Configure(Engines.PathOf("voice-t3")!, Engines.PathOf("voice-s3gen")!);
        VoiceEngine.Fast.ConfigureFast(Engines.Usable("voice-fast") ? Engines.PathOf("voice-fast") : null,
            Engines.Usable("voice-fast-ar") ? Engines.PathOf("voice-fast-ar") : null);
    }

    private async Task StartPage()
    {
        try
        {
            // The browser's profile stays with the program's data rather than beside the exe.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Store.Support, "WebView2"));
            // Any failure to create the environment or the browser ends the window with exit code
            // 1; a test run shows no dialog.
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Exception)
        {
            ExitCode = 1;
            if (!Program.Testing) NoWebView();
            Close();
            return;
        }
        // Each message is handled without awaiting, so several commands can be in progress at
        // once.
        _web.CoreWebView2.WebMessageReceived += (_, e) => _ = Take(e.WebMessageAsJson);
        // A failed navigation is ignored; only a success loads the waiting files.
        _web.CoreWebView2.NavigationCompleted += (_, e) => { if (e.IsSuccess) PageLoaded(); };
        _web.CoreWebView2.Navigate(new Uri(Path.Combine(Program.NativeDir, "ui", "index.html")).AbsoluteUri);
    }

    // A dialog of its own because its button says "OK" in the chosen language too, which a message box can't.
    private void NoWebView()
    {
        using Form d = new()
        {
            Text = L.T("SelnoLor needs Microsoft Edge WebView2"), ClientSize = new Size(480, 140), StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            RightToLeft = L.Lang == "ar" ? RightToLeft.Yes : RightToLeft.No
        };
        Button ok = new() { Text = L.T("OK"), DialogResult = DialogResult.OK, Bounds = new Rectangle(370, 100, 96, 28) };
        d.Controls.Add(new Label
        {
            Text = L.T("Windows 10 and 11 normally have it. Install the free WebView2 Runtime from Microsoft (search for \"WebView2 Runtime\"), then open SelnoLor again."),
            Bounds = new Rectangle(12, 12, 456, 80)
        });
        d.Controls.Add(ok);
        d.AcceptButton = ok;
        d.ShowDialog();
    }

    private void PageLoaded()
    {
        // A reload of the page does not reopen the files or start the self-test again.
        if (_loaded) return;
        _loaded = true;
        if (Program.TestPrefs != null) Send(new JsonObject { ["event"] = "prefs", ["prefs"] = Program.TestPrefs.DeepClone() });
        // _loaded is already true, so Open handles these files now rather than queueing them
        // again.
        Open(_waiting.ToList());
        _waiting.Clear();
        // The self-test runs unawaited alongside the page.
        if (Program.SelfTestDir != null) _ = Program.RunPageSelfTest(this);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        VoiceEngine.Shared.Shutdown();
        VoiceEngine.Fast.Shutdown();
        TextEngine.Shared.Shutdown();
        PhoneShare.Shared.Stop();
        base.OnFormClosed(e);
    }

    /// <summary>Everything the page hears. Events come from worker threads too; the post is made on the window thread.</summary>
    private void Send(JsonObject o)
    {
        // The JSON is built on the calling thread; only the post crosses to the window thread.
        // Events that arrive before the browser exists are dropped by the ?. on CoreWebView2.
        string json = o.ToJsonString(Relaxed);
        Ui.Post(() => _web.CoreWebView2?.PostWebMessageAsJson(json));
    }

    internal void Dropped(string path) => Open([path]);

    // A project opens as a book of its own; manuscripts dropped together make one book. Each is answered
    // as the command that opens it would be.
    private void Open(List<string> files)
    {
        // After loading, each project file gets its own "project.open" reply and the other files
        // are read as one book in a single "manuscript" reply. Neither carries a req, because the
        // page did not ask. Dropping one project and two page photos gives two replies.
        if (!_loaded) { _waiting.AddRange(files); return; }
        static bool IsProject(string f) => Path.GetExtension(f).Equals("." + Project.Ext, StringComparison.OrdinalIgnoreCase);
        foreach (string kbab in files.Where(IsProject)) _ = Answer("project.open", () => OpenProject(kbab), null);
        List<string> read = files.Where(f => !IsProject(f)).ToList();
        if (read.Count > 0) _ = Answer("manuscript", () => ReadBook(read), null);
    }

    private async Task Take(string json)
    {
        JsonObject? m = null;
        // Text that is not valid JSON, or is not an object, is dropped without a reply.
        try { m = JsonNode.Parse(json) as JsonObject; } catch (Exception) { }
        if (m != null) await Answer(m.S("cmd"), () => Run(m), m["req"]);
    }

    // {"event":"reply","cmd":NAME, ...what the command returned, "req": as sent}; a failure is answered with its error.
    private async Task Answer(string cmd, Func<Task<JsonObject?>> work, JsonNode? req)
    {
        JsonObject? r;
        // An exception from the command becomes {"error": message}, which is still sent as a
        // reply.
        try { r = await work(); }
        catch (Exception e) { r = new JsonObject { ["error"] = e.Message }; }
        // Null means the command answers through events only.
        if (r == null) return;
        JsonObject o = new() { ["event"] = "reply", ["cmd"] = cmd };
        // The keys are copied first with ToList, because r is changed inside the loop. Each node
        // is removed from r before it goes into o, since a JSON node can have only one parent. A
        // result key named "event" or "cmd" would replace the ones set above.
        foreach (var (k, v) in r.ToList()) { r.Remove(k); o[k] = v; }
        // req is cloned because it still belongs to the incoming message.
        if (req != null) o["req"] = req.DeepClone();
        Send(o);
    }

    /// <summary>The router: one page command to its class. Null for commands answered by events alone.</summary>
    internal async Task<JsonObject?> Run(JsonObject m)
    {
        string id = m.S("id");
        // Only "fast" selects the fast engine; any other value or none selects the shared one. A
        // missing group defaults to "voice".
        VoiceEngine voice = m.S("engine") == "fast" ? VoiceEngine.Fast : VoiceEngine.Shared;
        string group = m.S("group").Length > 0 ? m.S("group") : "voice";
        switch (m.S("cmd"))
        {
            case "books": return new() { ["books"] = Store.ListBooks() };
            case "book.load": return new() { ["id"] = id, ["book"] = Store.LoadBook(id) is string b ? JsonNode.Parse(b) : null };
            case "book.save": return new() { ["ok"] = Store.SaveBook(id, m.Obj("book").ToJsonString(Relaxed)) };
            case "book.trash": return new() { ["ok"] = Store.TrashBook(id) };
            case "book.clean": return new() { ["removed"] = Store.CleanAudio(id, new HashSet<string>(m.Strs("keep"))) };
            case "book.cover":
                // [string pic] matches exactly one path, so a cancelled dialog (null), or several
                // paths given in a test, is answered as cancelled.
                return Pick(m, "Choose a cover picture", Filter("Pictures", Pictures)) is [string pic]
                    ? new() { ["cover"] = await Task.Run(() => Store.SetCover(id, pic)) } : Cancelled;

            case "manuscript":
                string ask = m.S("ask");
                string title = ask == "add" ? "Choose one or more files to add to this book"
                    : ask == "original" ? "Choose the original file of this book"
                    : "Choose a manuscript, or several files (photos of pages too) to make one book";
                // Several files may be chosen except when asking for the original; an empty or
                // cancelled choice gives Cancelled.
                return Pick(m, title, Filter("Manuscripts", Manuscript.AllExts), ask != "original") is { Count: > 0 } files
                    ? await ReadBook(files) : Cancelled;

            case "voices": return new() { ["voices"] = Store.ListVoices() };
            case "record.start": return new() { ["ok"] = _recorder.Start() };
            case "record.level": return _recorder.Level();
            case "record.stop": return new() { ["path"] = _recorder.Stop() };
            case "voice.file": return Pick(m, "Choose a voice recording", Filter("Audio", AudioExts)) is [string rec] ? new() { ["path"] = rec } : Cancelled;
            case "voice.make": return await MakeVoice(m);

            case "narrate":
                // A book's lines are recorded into its own audio folder, where cleaning and the project file find them.
                string recorded = id.Length > 0 ? Path.Combine(Store.BookDir(id), "audio") : Store.Previews;
                voice.Enqueue(m.Objs("jobs").Select(j =>
                {
                    // Each job is cloned out of the message. A "cmd" or "out" that the page gave
                    // is kept; only missing ones are filled in.
                    JsonObject job = (JsonObject)j.DeepClone();
                    job["cmd"] ??= "synth";
                    job["out"] ??= Path.Combine(recorded, Studio.SafeName(job.S("id")) + ".wav");
                    return job;
                }).ToList());
                // The reply reports the queue's state; the narration itself reports through
                // events.
                return Queue(voice);
            case "narrate.pause": voice.Pause(); return Queue(voice);
            case "narrate.resume": voice.Resume(); return Queue(voice);
            case "narrate.cancel": voice.Cancel(m["ids"] is JsonArray ? m.Strs("ids") : null); return Queue(voice);
            case "check":
                // The result of the check comes back as a text-engine event, so no reply is sent.
                TextEngine.Shared.Enqueue(new JsonObject { ["cmd"] = "check", ["id"] = id, ["wav"] = m.S("wav"), ["text"] = m.S("text"), ["lang"] = m.S("lang") });
                return null;

            case "engines": return Engines.Status();
            // Progress and completion come through Engines.OnEvent.
            case "engines.start": Engines.Start(group); return null;
            case "engines.cancel": Engines.Cancel(); return null;
            case "engines.remove": Engines.Remove(group); return null;

            case "preview":
                // The token is part of the file name, so each preview writes its own file.
                Studio.Shared.Preview(m.Obj("job"), Path.Combine(Store.Previews, "listen-" + Studio.SafeName(m.S("token")) + ".wav"), m.S("token"));
                return null;
            case "export": return Export(m);
            case "export.cancel": Studio.Shared.Cancel(); return null;

            case "project.save":
                // The dialog offers the book name made file-safe plus the project extension;
                // saving runs off the window thread.
                if (SaveAs(m, "Save the whole book as one project file", ProjectFilter, Studio.SafeName(m.S("name")) + "." + Project.Ext) is not string kbab) return Cancelled;
                await Task.Run(() => Project.Save(id, m.Strs("voices"), m.Strs("media"), kbab));
                return new() { ["path"] = kbab };
            case "project.open": return Pick(m, "Open a project file", ProjectFilter) is [string open] ? await OpenProject(open) : Cancelled;
            case "project.package":
                if (Folder(m, "Choose where to put the package folder") is not string parent) return Cancelled;
                // Each voice is passed as an (id, name) pair.
                List<(string, string)> cast = m.Objs("voices").Select(v => (v.S("id"), v.S("name"))).ToList();
                return new() { ["dir"] = await Task.Run(() => Project.Package(id, m.S("name"), m.Strs("sources"), m.Strs("media"), cast, m.S("cover"), parent)) };

            case "sounds": return new() { ["music"] = Arr(SoundLib.Music), ["ambience"] = Arr(SoundLib.Ambience), ["effects"] = Arr(SoundLib.Effects) };
            case "sound": return new() { ["id"] = id, ["path"] = await Task.Run(() => SoundLib.PathOf(id)) };
            case "sound.file": return Pick(m, "Choose music or ambience", Filter("Audio", AudioExts)) is [string snd] ? new() { ["path"] = snd } : Cancelled;

            case "video.thumbs": return await Task.Run(() => VideoMaker.Shared.Thumbs(m.S("theme"), m.S("cover")));
            case "video.still":
                string still = Path.Combine(Store.Previews, "still.jpg");
                return new() { ["ok"] = await Task.Run(() => VideoMaker.Shared.Still(m.Obj("opts"), still)), ["path"] = still };
            case "video.backdrop":
                return Pick(m, "Choose a picture or a video for the backdrop", Filter("Pictures and videos", Pictures.Concat(Videos))) is [string back]
                    ? new() { ["path"] = back } : Cancelled;
            case "video.make":
                if (SaveAs(m, "Save the video", "MP4|*.mp4", Studio.SafeName(m.Obj("opts").S("title")) + ".mp4") is not string mp4) return Cancelled;
                VideoMaker.Shared.Make(m.Obj("opts"), mp4);
                return new() { ["path"] = mp4 };
            case "video.cancel": VideoMaker.Shared.Cancel(); return null;

            case "phone":
                if (Pick(m, "Choose the audiobook, video or e-book to send to your phone", L.T("All files") + "|*.*") is not [string send]) return Cancelled;
                string qr = Path.Combine(Store.Previews, "phone-qr.png");
                JsonObject share = await Task.Run(() => PhoneShare.Shared.Start(send, qr));
                // A firewall that blocks the program is opened (one consent prompt), then the share is tried again.
                if (share.S("reason") == "firewall" && await Task.Run(PhoneShare.Allow)) share = await Task.Run(() => PhoneShare.Shared.Start(send, qr, false));
                return share;
            case "phone.stop": PhoneShare.Shared.Stop(); return null;

            case "licence": return new() { ["value"] = await Licence.Handle(m) };
            case "reveal": Shell.RevealMany(m.Strs("paths")); return null;
            case "lang": L.Lang = m.S("lang"); return new() { ["lang"] = L.Lang };
            // An unknown command still gets a reply, carrying the error.
            default: return new() { ["error"] = "unknown command" };
        }
    }

    /// <summary>
    /// A snapshot of the engine's queue: paused, number pending, and state.
    /// </summary>
    private static JsonObject Queue(VoiceEngine v) => new() { ["paused"] = v.Paused, ["pending"] = v.Pending, ["state"] = v.State };
    /// <summary>
    /// The cast is needed because JsonArray takes JsonNode? items; each string becomes a JSON
    /// string value.
    /// </summary>
    private static JsonArray Arr(IEnumerable<string> s) => new(s.Select(x => (JsonNode?)x).ToArray());
    private static async Task<JsonObject> OpenProject(string file) => new() { ["id"] = await Task.Run(() => Project.Open(file)) };

    // Several files make one book, in the natural order of their names (page 2 before page 10). A photo
    // of a page carries on the chapter before it; any other untitled part is titled with its file's name.
    private static async Task<JsonObject> ReadBook(List<string> files)
    {
        // Sorts the caller's list in place; the reply's "files" then lists them in this order.
        files.Sort(new NaturalOrder());
        JsonObject? book = null;
        JsonArray chapters = [];
        foreach (string f in files)
        {
            JsonObject one;
            // One unreadable file ends the whole read; the reply names that file and discards the
            // chapters gathered so far.
            try { one = await Task.Run(() => Manuscript.Read(f)); }
            catch (Exception e) { return new() { ["error"] = e.Message, ["file"] = f }; }
            // The first file's object becomes the book; its chapters are replaced below.
            book ??= one;
            foreach (JsonObject c in one.Objs("chapters").Select(c => (JsonObject)c.DeepClone()).ToList())
            {
                // Only in a book of several files: for p1.jpg and p2.jpg, both photos with one
                // untitled chapter each, p1's chapter has nothing before it and takes p1's title,
                // while p2's text joins it after a blank line.
                if (files.Count > 1 && c.S("title").Length == 0)
                {
                    if (one.B("scan") && chapters.LastOrDefault() is JsonObject last) { last["text"] = last.S("text") + "\n\n" + c.S("text"); continue; }
                    c["title"] = one.S("title");
                }
                chapters.Add(c);
            }
        }
        // The callers shown pass at least one file, so the book has been set by this point.
        book!["chapters"] = chapters;
        return new() { ["book"] = book, ["files"] = Arr(files) };
    }

    // A voice from a recording: the sample is trimmed into a new voice folder, then the engine bakes the voice from it.
    private static async Task<JsonObject> MakeVoice(JsonObject m)
    {
        // The folder is created first; if the sample cannot be prepared, the folder is deleted and
        // the error goes on to Answer.
        string dir = Store.NewVoiceFolder(m.S("name")), sample = Path.Combine(dir, "sample.wav");
        double seconds;
        try { seconds = await Task.Run(() => Store.PrepareSample(m.S("path"), sample)); }
        catch (Exception) { Directory.Delete(dir, true); throw; }
        File.WriteAllText(Path.Combine(dir, "voice.json"), new JsonObject { ["name"] = m.S("name"), ["lang"] = m.S("lang") }.ToJsonString(Relaxed));
        string id = "u:" + Path.GetFileName(dir);
        // Baking always uses the shared engine, whatever "engine" the message named.
        VoiceEngine.Shared.Enqueue([new JsonObject { ["cmd"] = "bake", ["id"] = id, ["audio"] = sample, ["dir"] = dir }], true);
        return new() { ["id"] = id, ["dir"] = dir, ["seconds"] = seconds };
    }

    private JsonObject Export(JsonObject m)
    {
        JsonObject job = m.Obj("job");
        // With no format given, m4b is used.
        string fmt = job.S("format").Length > 0 ? job.S("format") : "m4b";
        string? to = job.B("perChapter") ? Folder(m, "Choose a folder for the chapter files")
            : SaveAs(m, "Save the audiobook", fmt == "epub" ? "EPUB|*.epub" : L.T("Audio") + "|*." + fmt, Studio.SafeName(job.Obj("meta").S("title")) + "." + fmt);
        if (to == null) return Cancelled;
        // The path is returned at once; the export reports its progress through events.
        if (fmt == "epub") EpubMaker.Shared.Make(job, to); else Studio.Shared.Export(job, to);
        return new() { ["path"] = to };
    }

    // The native dialogs. In an automated run no dialog waits for a person: the path comes in the message
    // ("path", or "paths" for several). Null when the dialog is cancelled.
    private List<string>? Pick(JsonObject m, string title, string filter, bool many = false)
    {
        // In a test run the path comes from the message instead of a dialog.
        if (Program.Testing) return Given(m);
        using OpenFileDialog d = new() { Title = L.T(title), Filter = filter, Multiselect = many };
        return d.ShowDialog(this) == DialogResult.OK ? d.FileNames.ToList() : null;
    }

    private string? SaveAs(JsonObject m, string title, string filter, string name)
    {
        if (Program.Testing) return Given(m)?.FirstOrDefault();
        using SaveFileDialog d = new() { Title = L.T(title), Filter = filter, FileName = name };
        return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
    }

    private string? Folder(JsonObject m, string title)
    {
        if (Program.Testing) return Given(m)?.FirstOrDefault();
        using FolderBrowserDialog d = new() { Description = L.T(title) };
        return d.ShowDialog(this) == DialogResult.OK ? d.SelectedPath : null;
    }

    /// <summary>
    /// A "paths" array takes precedence over "path"; with neither, the result is null, the same as
    /// a cancelled dialog.
    /// </summary>
    private static List<string>? Given(JsonObject m) => m["paths"] is JsonArray ? m.Strs("paths") : m.S("path").Length > 0 ? [m.S("path")] : null;
    /// <summary>
    /// Filter("Audio", ["wav", "mp3"]) gives "Audio|*.wav;*.mp3|All files|*.*", with both labels
    /// translated.
    /// </summary>
    private static string Filter(string name, IEnumerable<string> exts) =>
        L.T(name) + "|" + string.Join(";", exts.Select(e => "*." + e)) + "|" + L.T("All files") + "|*.*";
}

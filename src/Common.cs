using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace SelnoLor;

/// <summary>Runs work on the UI thread once a context is set; inline before that.</summary>
internal static class Ui
{
    internal static SynchronizationContext? Context;

    internal static void Post(Action a)
    {
        // Before the UI context exists, calls run on the caller's thread.
        if (Context == null)
        {
            a();
            return;
        }
        Context.Post(_ => a(), null);
    }
}

/// <summary>Busy-state tracking: while any key is held, the system is kept from sleeping.</summary>
internal static class Busy
{
    private static readonly HashSet<string> Keys = [];

    /// <summary>Marshals onto the UI thread: the caller may be an engine's reader thread or a pool worker.</summary>
    internal static void Set(string key, bool on)
    {
        Ui.Post(() =>
        {
            // Add on a key that is already held, or Remove on one that is absent, changes nothing,
            // so the OS call is skipped.
            if (!(on ? Keys.Add(key) : Keys.Remove(key))) return;
            // Continuous on its own clears the earlier SystemRequired request, letting the machine
            // sleep again once the last key is released.
            SetThreadExecutionState((uint)(Keys.Count > 0 ? Esc.Continuous | Esc.SystemRequired : Esc.Continuous));
        });
    }

    [Flags]
    private enum Esc : uint
    {
        SystemRequired = 0x00000001,
        Continuous = 0x80000000
    }

    // Keeps long work from being cut off by an unattended laptop's sleep timer.
    //  Released together with the last busy key.
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
}

/// <summary>Process and path helpers for the native engines.</summary>
internal static class Sys
{
    private static nint _job;

    private const int JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE = 0x2000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformation(nint buffer, ref uint length);

    /// <summary>The models and output files live under the user's profile, whose name is typically non-ASCII.
    /// The engines receive paths as UTF-8 through a CRT whose narrow-string locale
    /// converts to the Windows ANSI code page without the UTF-8 flag, so those characters become "?"
    /// before main() sees them. 8.3 short names are ASCII by construction.</summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetShortPathName(string longPath, StringBuilder shortPath, uint size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateJobObject(nint a, string? name);

    [DllImport("kernel32.dll")]
    private static extern bool SetInformationJobObject(nint job, int cls, nint info, uint len);

    [DllImport("kernel32.dll")]
    private static extern bool AssignProcessToJobObject(nint job, nint process);

    /// <summary>Membership of a job with JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE makes Windows terminate
    /// every process in it when the last handle to the job is closed -- so the helpers die with
    /// the Studio even after a hard kill, not only on a clean exit.</summary>
    internal static void Adopt(Process p)
    {
        try
        {
            if (_job == 0)
            {
                _job = CreateJobObject(0, null);
                var size = IntPtr.Size == 8 ? 144 : 112; // extended limit info, sized per bitness
                var info = Marshal.AllocHGlobal(size);
                for (var i = 0; i < size; i++) Marshal.WriteByte(info, i, 0);
                // Offset 16 is LimitFlags in the basic limit block, which follows two 8-byte
                // fields. The rest stays zero, so no other limits apply.
                Marshal.WriteInt32(info, 16, JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE);
                SetInformationJobObject(_job, 9, info, (uint)size); // JobObjectExtendedLimitInformation
                Marshal.FreeHGlobal(info);
            }
            // The job handle is never closed, so it is released only when this process ends, which
            // triggers the kill.
            AssignProcessToJobObject(_job, p.Handle);
        }
        catch (Exception) { }
    }

    internal static int Threads
    {
        get
        {
            var cores = 0;
            try
            {
                uint len = 0;
                GetLogicalProcessorInformation(0, ref len);
                var buffer = Marshal.AllocHGlobal((int)len);
                try
                {
                    if (GetLogicalProcessorInformation(buffer, ref len))
                    {
                        // SYSTEM_LOGICAL_PROCESSOR_INFORMATION: a pointer-sized mask, then the relationship;
                        //  RelationProcessorCore is 0.
                        var recordSize = IntPtr.Size == 8 ? 32 : 24;
                        // Records are read only while a whole record fits in the returned length.
                        for (var off = 0; off + recordSize <= len; off += recordSize)
                            if (Marshal.ReadInt32(buffer, off + IntPtr.Size) == 0) cores++;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch (Exception) { }
            if (cores <= 0) cores = Environment.ProcessorCount;
            // The count is clamped to 2..8. For example, 16 physical cores gives 8 threads and 1
            // core gives 2. The logical CPU count is used only when the core query yields nothing.
            return Math.Max(2, Math.Min(8, cores));
        }
    }

    internal static string Short(string path)
    {
        // Pure ASCII paths are passed through unchanged.
        if (string.IsNullOrEmpty(path) || path.All(c => c < 128)) return path;
        // A path that does not exist yet, such as an output file, is shortened through its parent
        // directory. Its own file name is appended unchanged.
        var dir = File.Exists(path) || Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path;
        var buf = new StringBuilder(1024);
        var n = GetShortPathName(dir, buf, (uint)buf.Capacity);
        // 8.3 name creation can be disabled on the volume, and some lengths come back bigger than the buffer.
        if (n == 0 || n >= buf.Capacity) return path;
        return dir == path ? buf.ToString() : Path.Combine(buf.ToString(), Path.GetFileName(path));
    }

    /// <summary>Spawns a helper with stdin/stdout/stderr piped as UTF-8. Lines arrive on a thread-pool thread.
    ///  The helper joins the kill-on-close job and runs below normal priority so the UI stays responsive.</summary>
    internal static Process? StartHelper(string exe, string args, Action<string> line, Action ended)
    {
        if (!File.Exists(exe)) return null;
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false),
            WorkingDirectory = Path.GetDirectoryName(exe) ?? ""
        };
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        p.OutputDataReceived += (_, e) => { if (e.Data != null) line(e.Data); };
        // Stderr is read and discarded so its pipe never fills and stalls the helper.
        p.ErrorDataReceived += (_, _) => { };
        p.Exited += (_, _) => ended();
        // Start can throw when the binary is blocked; this is treated the same as a missing
        // binary.
        try { if (!p.Start()) return null; } catch (Exception) { return null; }
        Adopt(p);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception) { }
        return p;
    }

    /// <summary>Rewrites the given path-valued string fields of the job to their 8.3 form, in place,
    ///  so the engine receives ASCII paths. Callers pass a copy of the job.</summary>
    internal static JsonObject ShortPaths(JsonObject job, params string[] keys)
    {
        foreach (var k in keys)
            if (job[k] is JsonValue v && v.TryGetValue(out string? s) && s.Length > 0) job[k] = Short(s);
        return job;
    }
}

internal sealed class VoiceEngine
{
    /// <summary>studio is the main narration engine; fast is the token reader for quick previews.</summary>
    private readonly string _kind;
    internal bool Paused { get; private set; }

    /// <summary>"stopped" | "loading" | "ready" | "error".</summary>
    internal string State = "stopped";

    internal Action<JsonObject>? OnEvent;
    private Process? _proc;
    private readonly List<JsonObject> _queue = [];
    private JsonObject? _current;
    private readonly HashSet<string> _retried = [];
    private readonly HashSet<string> _dropped = [];
    private (string T3, string S3Gen)? _models;
    private string? _fastDir, _fastArDir;
    private bool _stopping;
    private string? _fastStamp;
    private int _failedStarts;

    internal static string Exe
        => Environment.GetEnvironmentVariable("KB_VOICE_BIN") ?? Path.Combine(Program.NativeDir, "kbvoice.exe");

    private string BusyKey => _kind == "fast" ? "narrating-fast" : "narrating";

    private VoiceEngine(string kind) { _kind = kind; }
    /// <summary>The studio narration engine and the fast preview reader.</summary>
    internal static readonly VoiceEngine Shared = new("studio");
    internal static readonly VoiceEngine Fast = new("fast");

    internal void Configure(string t3, string s3)
    {
        // Identical models leave a running engine alone. Any change kills it, and Ended respawns
        // it with the new arguments.
        if (_models is { } m && m.T3 == t3 && m.S3Gen == s3) return;
        _models = (t3, s3);
        if (_proc != null) Restart();
    }

    /// <summary>The stamp is each pack's .ok marker, so installing one mid-session restarts the reader too.</summary>
    internal void ConfigureFast(string? dir, string? arDir)
    {
        // A pack without a readable .ok marker contributes an empty string. The stamp then changes
        // when the marker appears.
        var stamp = string.Join("|", new[] { dir, arDir }.Where(d => d != null)
            .Select(d => { try { return File.ReadAllText(Path.Combine(d!, ".ok")); } catch (Exception) { return ""; } }));
        if (_fastDir == dir && _fastArDir == arDir && _fastStamp == stamp) return;
        _fastDir = dir; _fastArDir = arDir; _fastStamp = stamp;
        // The failure count resets, so a new pack gets two fresh start attempts.
        _failedStarts = 0; // a newly installed pack is a fresh attempt
        if (_proc != null) Restart();
    }

    /// <summary>
    /// The job in progress counts as pending.
    /// </summary>
    internal int Pending => _queue.Count + (_current != null ? 1 : 0);

    /// <summary>Id of the job in progress; blank when idle.</summary>
    internal string BusyId => (_current == null ? null : JsonUtil.S(_current, "id")) ?? "";

    /// <summary>Whether EnsureRunning has what it needs to start this engine.</summary>
    internal bool Configured => _kind == "fast" ? _fastDir != null : _models.HasValue;

    private void EnsureRunning()
    {
        if (_proc != null) return;
        string exe, args;
        if (_kind == "fast")
        {
            if (_fastDir == null) return; // no token model installed yet
            exe = Path.Combine(Program.NativeDir, "kbfast.exe");
            args = $"--model-dir \"{Sys.Short(_fastDir)}\" --threads {Sys.Threads}"
                 + (_fastArDir == null ? "" : $" --ar-model-dir \"{Sys.Short(_fastArDir)}\"");
        }
        else
        {
            if (!_models.HasValue) return;
            exe = Exe;
            args = $"--model \"{Sys.Short(_models.Value.T3)}\" --s3gen-gguf \"{Sys.Short(_models.Value.S3Gen)}\" --serve --threads {Sys.Threads}";
        }
        Process? p = null;
        // p is captured by the callbacks before it is assigned. The callbacks only run via Ui.Post
        // after the process has started, by which point p holds the started process.
        p = Sys.StartHelper(exe, args, line => Ui.Post(() => Received(p!, line)), () => Ui.Post(() => Ended(p!)));
        if (p == null)
        {
            // The error state also keeps the busy key released through UpdateBusy.
            State = "error"; // missing binary or blocked/failed start: bake must not sit on "Voice engine starting"
            Send(new JsonObject { ["event"] = "voiceEngine", ["state"] = "error", ["error"] = "start" });
            UpdateBusy();
            return;
        }
        _proc = p;
        State = "loading";
        Send(new JsonObject { ["event"] = "voiceEngine", ["state"] = "loading" });
    }

    private void Restart()
    {
        _stopping = true;
        try { _proc?.Kill(); } catch (Exception) { }
    }

    internal void Shutdown()
    {
        // _proc is set to null below, so the exit event of this process is ignored and nothing is
        // requeued or respawned.
        _stopping = true; _queue.Clear(); _current = null; Busy.Set(BusyKey, false);
        try { _proc?.StandardInput.WriteLine("{\"cmd\":\"quit\"}"); } catch (Exception) { }
        try { _proc?.Kill(); } catch (Exception) { }
        _proc = null;
    }

    internal void Enqueue(IEnumerable<JsonObject> jobs, bool front = false)
    {
        // InsertRange keeps the batch in its own order ahead of older jobs.
        if (front) _queue.InsertRange(0, jobs); else _queue.AddRange(jobs);
        EnsureRunning();
        Pump();
    }

    /// <summary>Null cancels everything and clears the pause.</summary>
    internal void Cancel(List<string>? ids)
    {
        if (ids != null)
        {
            var set = new HashSet<string>(ids);
            _queue.RemoveAll(j => set.Contains(JsonUtil.S(j, "id")));
            if (_current != null && set.Contains(JsonUtil.S(_current, "id"))) DropCurrent();
        }
        else
        {
            _queue.Clear(); Paused = false;
            if (_current != null) DropCurrent();
        }
        UpdateBusy();
    }

    /// <summary>The token model is fast enough that killing and respawning discards more speech than
    /// waiting decodes, so a cancelled fast job is left to finish and its reply is discarded.</summary>
    private void DropCurrent()
    {
        // The reply of a dropped fast job is skipped in Received through _dropped. The reader
        // keeps running and the next job is pumped immediately.
        if (_kind == "fast" && State == "ready" && _proc != null && _current != null)
        {
            _dropped.Add(JsonUtil.S(_current, "id"));
            _current = null;
            Pump();
        }
        else { _current = null; Restart(); }
    }

    internal void Pause() { Paused = true; UpdateBusy(); }

    internal void Resume()
    {
        Paused = false;
        // Only a non-empty queue spawns the engine; resuming with nothing queued starts no
        // process.
        if (_queue.Count > 0) EnsureRunning(); // paused with an idle engine: resume wakes it
        Pump();
    }

    /// <summary>An engine in error holds no busy key.</summary>
    private void UpdateBusy() => Busy.Set(BusyKey, State != "error" && (_current != null || (_queue.Count > 0 && !Paused)));

    private void Pump()
    {
        UpdateBusy();
        if (State != "ready" || _current != null || _queue.Count == 0 || _proc == null) return;
        // While paused, only bake jobs and jobs marked "always" go through.
        var i = Paused ? _queue.FindIndex(j => JsonUtil.S(j, "cmd") == "bake" || JsonUtil.B(j, "always", false)) : 0;
        if (i < 0) return;
        var job = _queue[i];
        _queue.RemoveAt(i);
        _current = job;
        Busy.Set(BusyKey, true);
        Send(new JsonObject { ["event"] = "voice", ["state"] = "start", ["id"] = JsonUtil.S(job, "id") });
        // The clone is rewritten to 8.3 paths. The queued job keeps its long paths, so the "out"
        // reported back to the UI is the path the UI asked for.
        var args = Sys.ShortPaths((JsonObject)job.DeepClone(), "voice", "out", "audio", "dir");
        try { _proc.StandardInput.WriteLine(args.ToJsonString()); _proc.StandardInput.Flush(); }
        catch (Exception) { Restart(); }
    }

    private void Received(Process p, string line)
    {
        // Lines posted from a process that has since been replaced are ignored. After a restart, a
        // late line from the killed engine must not complete or fail the job now assigned to the
        // new one.
        if (p != _proc) return;
        JsonObject? data;
        try { data = JsonNode.Parse(line) as JsonObject; } catch (Exception) { return; }
        if (data == null) return;
        if (JsonUtil.S(data, "event") == "ready")
        {
            State = "ready";
            _failedStarts = 0;
            Send(new JsonObject { ["event"] = "voiceEngine", ["state"] = "ready" });
            Pump();
            return;
        }
        // A reply whose id was dropped is swallowed. It leaves _current alone because DropCurrent
        // already cleared it and may have started the next job.
        if (JsonUtil.S(data, "id").Length > 0 && _dropped.Remove(JsonUtil.S(data, "id"))) return;
        data["event"] = "voice";
        // Any reply without "ok": true, including one missing the field, is reported as an error.
        data["state"] = JsonUtil.B(data, "ok", false) ? "done" : "error";
        if (_current is { } c)
        {
            data["cmd"] = JsonUtil.S(c, "cmd").Length > 0 ? JsonUtil.S(c, "cmd") : "synth";
            // Jobs that write a directory instead of a file report that directory as "out".
            data["out"] = JsonUtil.S(c, "out").Length > 0 ? JsonUtil.S(c, "out") : JsonUtil.S(c, "dir");
            data["id"] = JsonUtil.S(c, "id");
        }
        _current = null;
        Send(data);
        Pump();
    }

    private void Ended(Process p)
    {
        // Only the current process may reset state. An exit event from a process already replaced
        // or shut down (Shutdown sets _proc to null first) is dropped here.
        if (p != _proc) return;
        _proc = null;
        var deliberate = _stopping;
        _stopping = false;
        if (_current is { } c)
        {
            _current = null;
            if (deliberate)
            {
                // A deliberate kill (Restart from Configure, a failed write or DropCurrent) puts
                // the job back at the front. It keeps its place and does not use up its retry.
                _queue.Insert(0, c); // replaced, not failed: the next Pump picks it up
            }
            else
            {
                var id = JsonUtil.S(c, "id");
                // _retried is keyed by id and never cleared, so a given id is retried after at
                // most one crash for the engine's lifetime. A second crash on the same id reports
                // an error instead of looping.
                if (_retried.Add(id)) _queue.Insert(0, c); // one retry after a death, then fail it
                else
                    Send(new JsonObject { ["event"] = "voice", ["state"] = "error", ["id"] = id, ["error"] = "engine stopped" });
            }
        }
        // This must be read before State is overwritten below. An engine that died while still
        // "loading" never reached ready, and two such deaths in a row stop respawning. For
        // example, a bad model path fails twice and then every queued job gets an "engine" error.
        var startFailure = !deliberate && State == "loading"; // died before ever reporting ready
        State = "stopped";
        if (startFailure && ++_failedStarts >= 2)
        {
            State = "error"; // stop respawning
            var ids = _queue.Select(j => JsonUtil.S(j, "id")).ToList();
            _queue.Clear();
            foreach (var id in ids)
                Send(new JsonObject { ["event"] = "voice", ["state"] = "error", ["id"] = id, ["error"] = "engine" });
            Send(new JsonObject { ["event"] = "voiceEngine", ["state"] = "error", ["error"] = "start" });
        }
        else
        {
            Send(new JsonObject { ["event"] = "voiceEngine", ["state"] = deliberate ? "stopped" : "crashed" });
            // A crash or deliberate stop respawns the engine only when work remains.
            if (_queue.Count > 0) EnsureRunning();
        }
        UpdateBusy();
    }

    private void Send(JsonObject o) { o["engine"] = _kind; OnEvent?.Invoke(o); }
}

/// <summary>Queue for the text helper process: one job runs at a time, and its progress and result
///  lines are forwarded as "text" events.</summary>
internal sealed class TextEngine
{
    internal Action<JsonObject>? OnEvent;
    private Process? _proc;
    private readonly List<JsonObject> _queue = [];
    private JsonObject? _current;
    private bool _ready;
    private bool _stopping;
    private int _failedStarts;

    internal static string Exe
        => Environment.GetEnvironmentVariable("KB_TEXT_BIN") ?? Path.Combine(Program.NativeDir, "kbtext.exe");

    internal void Enqueue(JsonObject job, bool front = false)
    {
        if (front) _queue.Insert(0, job); else _queue.Add(job);
        EnsureRunning();
        Pump();
    }

    /// <summary>null cancels everything; otherwise every job whose id starts with the prefix.</summary>
    internal void Cancel(string? prefix)
    {
        if (prefix != null)
        {
            _queue.RemoveAll(j => JsonUtil.S(j, "id").StartsWith(prefix));
            if (_current != null && JsonUtil.S(_current, "id").StartsWith(prefix))
            {
                // With _current cleared, the kill is flagged deliberate, so Ended reports no
                // "helper stopped" error for the cancelled job.
                _current = null; // result will be discarded; respawn is how this engine cancels today
                Restart();
            }
        }
        else
        {
            _queue.Clear();
            if (_current != null) { _current = null; Restart(); }
        }
        UpdateBusy();
    }

    private void EnsureRunning()
    {
        if (_proc != null) return;
        Process? p = null;
        p = Sys.StartHelper(Exe, $"--threads {Sys.Threads}", line => Ui.Post(() => Received(p!, line)), () => Ui.Post(() => Ended(p!)));
        // A start that fails outright fails every queued job at once instead of leaving it
        // waiting.
        if (p == null) { FailQueued(); return; }
        _proc = p;
        _ready = false;
    }

    /// <summary>The helper could not be started (binary missing or start blocked/failed).</summary>
    private void FailQueued()
    {
        var jobs = _queue.ToList();
        _queue.Clear();
        foreach (var j in jobs)
            OnEvent?.Invoke(new JsonObject { ["event"] = "text", ["kind"] = "done", ["id"] = JsonUtil.S(j, "id"), ["ok"] = false, ["error"] = "engine", ["cmd"] = JsonUtil.S(j, "cmd") });
        UpdateBusy();
    }

    private void Restart()
    {
        _stopping = true; try { _proc?.Kill(); } catch (Exception) { }
    }

    internal void Shutdown()
    {
        _queue.Clear(); _stopping = true; _current = null; Busy.Set("checking", false);
        try { _proc?.StandardInput.WriteLine("{\"cmd\":\"quit\"}"); } catch (Exception) { }
        try { _proc?.Kill(); } catch (Exception) { }
        _proc = null;
    }

    private void UpdateBusy() => Busy.Set("checking", _current != null || _queue.Count > 0);

    private void Pump()
    {
        UpdateBusy();
        if (!_ready || _current != null || _queue.Count == 0 || _proc == null) return;
        var job = _queue[0];
        _queue.RemoveAt(0);
        _current = job;
        var args = Sys.ShortPaths((JsonObject)job.DeepClone(), "model", "dir", "wav");
        try { _proc.StandardInput.WriteLine(args.ToJsonString()); _proc.StandardInput.Flush(); }
        catch (Exception) { Restart(); }
    }

    private void Received(Process p, string line)
    {
        if (p != _proc) return;
        JsonObject? data;
        try { data = JsonNode.Parse(line) as JsonObject; } catch (Exception) { return; }
        if (data == null) return;
        // "ready" with no id is the helper announcing startup. A "ready" that carries an id
        // belongs to a job and falls through as a progress line.
        if (JsonUtil.S(data, "event") == "ready" && data["id"] == null) { _ready = true; _failedStarts = 0; Pump(); return; }
        // A line with "ok" is the final result; one without is a per-stage progress line
        //  ({"progress":3,"of":3,"phase":"translated"}), which must not be mistaken for the final result.
        if (_current is { } c)
        {
            data["cmd"] = JsonUtil.S(c, "cmd");
            if (c["tag"] is { } t) data["tag"] = t.DeepClone();
        }
        // Only a line carrying "ok" ends the job and frees the helper for the next one.
        var done = data["ok"] != null;
        // The helper's own event name becomes "kind". A final line with no event becomes "done",
        // and a progress line with no event becomes empty.
        data["kind"] = data["event"]?.DeepClone() ?? (done ? "done" : "");
        data["event"] = "text";
        OnEvent?.Invoke(data);
        if (done)
        {
            _current = null;
            Pump();
        }
    }

    private void Ended(Process p)
    {
        if (p != _proc) return;
        // This is captured before _ready is reset. A helper that exits before announcing ready
        // counts as a failed start.
        var startFailure = !_ready;
        _proc = null;
        _ready = false;
        var deliberate = _stopping;
        _stopping = false;
        if (_current is { } c)
        {
            _current = null;
            if (!deliberate)
                OnEvent?.Invoke(new JsonObject
                {
                    ["event"] = "text", ["kind"] = "done", ["id"] = JsonUtil.S(c, "id"), ["ok"] = false,
                    ["error"] = "helper stopped", ["cmd"] = JsonUtil.S(c, "cmd")
                });
        }
        // After two failed starts in a row the queue is failed and no respawn is tried. Any
        // successful ready resets the count.
        if (!deliberate && startFailure && ++_failedStarts >= 2)
        {
            FailQueued();
            return;
        }
        if (_queue.Count > 0) EnsureRunning();
        UpdateBusy();
    }

    public TextEngine() { }
    internal static readonly TextEngine Shared = new();
}

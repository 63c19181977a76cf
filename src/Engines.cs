using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelnoLor;

// Downloadable extras that stay out of the installer. Each arrives in parts, written one
// after another into a `.partial` file; the size on disk is the cursor, so an interrupted
// download picks up from the last whole part.
internal sealed class Engines {
  internal static string Dir {
    get {
      var d = Environment.GetEnvironmentVariable("KB_ENGINES_DIR")
        ?? Path.Combine(Store.Support, "engines");
      Directory.CreateDirectory(d);
      return d;
    }
  }

  sealed record Spec(string Id, string Group, string File, long Bytes, string Sha256, string[] Parts, long PartBytes, string? Unzip);
  readonly Dictionary<string, Spec> _specs = new();
  readonly List<string> _order = new();
  readonly List<string> _queue = new();
  CancellationTokenSource? _cts;
  Task? _loop;
  string? _currentId;
  internal string State = "idle";
  DateTime _startedAt = DateTime.UtcNow;
  long _startedBytes;
  // Last group whose bytes we heard about. When a new group starts and the old one
  // is still marked “active”, the page's overall bar is stuck high — tell it the old
  // one is done so it can restore, instead of letting the new bar jump in front.
  string? _lastGroup;
  internal Action<JsonObject>? OnEvent;

  internal Engines(string manifestJson) {
    if (JsonNode.Parse(manifestJson) is not JsonObject all) return;
    // A mirror to fetch from instead of the manifest's own host.
    string? host = Environment.GetEnvironmentVariable("KB_ENGINES_BASE");
    // Only URLs under the manifest's own download host are rewritten; any other URL is kept as is.
    string Mirror(string u) => host == null ? u
      : u.Replace("https://downloads.vendor.example/", host);
    foreach (var (id, node) in all) {
      // Keys starting with an underscore are manifest metadata, not pieces.
      if (id.StartsWith('_') || node is not JsonObject e) continue;
      _specs[id] = new(id,
        JsonUtil.S(e, "group").Length > 0 ? JsonUtil.S(e, "group") : id,
        JsonUtil.S(e, "file").Length > 0 ? JsonUtil.S(e, "file") : id,
        (long)JsonUtil.D(e, "bytes", 0),
        JsonUtil.S(e, "sha256"),
        JsonUtil.Strs(e, "parts").Select(Mirror).ToArray(),
        (long)JsonUtil.D(e, "partBytes", 256.0 * 1024 * 1024),
        e["unzip"] == null ? null : JsonUtil.S(e, "unzip"));
    }
    // Ordinal key order fixes the download order and the order of pieces within each group.
    _order.AddRange(_specs.Keys.OrderBy(k => k, StringComparer.Ordinal));
  }

  internal string? PathOf(string id) => _specs.TryGetValue(id, out var s)
    ? Path.Combine(Dir, s.Unzip ?? s.File) : null;

  // Usable means either installed, or an extracted directory that has its marker
  // and a model file in place.
  internal bool Usable(string id) =>
    Installed(id) || (_specs.TryGetValue(id, out var s) && s.Unzip != null
      && PathOf(id) is { } dir
      // Only tell a ready root from an empty one: the directory can exist with not a
      // single usable file in it.
      && File.Exists(Path.Combine(dir, ".ok"))
      && (File.Exists(Path.Combine(dir, "model.int8.onnx")) || File.Exists(Path.Combine(dir, "vocoder.int8.onnx"))));

  // Installed = the declared file, or its extracted directory with its marker.
  // A half-unzipped engine has no marker, so it isn't "installed" however far along
  // the zip is, and a killed install starts its extraction over.
  internal bool Installed(string id) {
    if (!_specs.TryGetValue(id, out var s) || PathOf(id) is not { } p) return false;
    if (s.Unzip != null) {
      // A marker from a different checksum counts as not installed, so a changed manifest triggers
      // a fresh install.
      try { return File.ReadAllText(Path.Combine(p, ".ok")).Trim() == s.Sha256; }
      catch (Exception) { return false; }
    }
    // For plain files, only an exact size match counts as installed.
    return File.Exists(p) && new FileInfo(p).Length == s.Bytes;
  }

  IEnumerable<string> IdsIn(string g) => _order.Where(i => _specs[i].Group == g);

  // All pieces of a group are installed. `Have` counts the partial files too, so
  // a dropped connection arrives back already partway along.
  internal bool GroupInstalled(string g) {
    var ids = IdsIn(g).ToList();
    return ids.Count > 0 && ids.All(Installed);
  }
  long Total(IEnumerable<string> ids) => ids.Sum(i => _specs[i].Bytes);
  string Partial(Spec s) => Path.Combine(Dir, s.File + ".partial");
  long PartialSize(Spec s) { try { return new FileInfo(Partial(s)).Length; } catch (Exception) { return 0; } }
  long Have(IEnumerable<string> ids) =>
    ids.Sum(i => Installed(i) ? _specs[i].Bytes : Math.Min(_specs[i].Bytes, PartialSize(_specs[i])));
  // What these pieces will cost on disk while they're being written: the bytes still
  // missing, plus a copy for the unzipped extract, plus 300 MB of headroom.
  long Needed(IEnumerable<string> ids) => ids.Sum(i => {
      var s = _specs[i];
      // For example, 1 GB zipped with 400 MB on disk needs 600 MB still to fetch plus 1 GB for the
      // extract.
      return s.Bytes - Math.Min(s.Bytes, PartialSize(s)) + (s.Unzip == null ? 0 : s.Bytes);
    }) + 300 * (long)1024 * 1024;
  static long Free() { try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Dir))!).AvailableFreeSpace; } catch (Exception) { return -1; } }

  string? CurrentGroup {
    get {
      lock (_queue)
        return _currentId != null ? _specs[_currentId].Group
          : _queue.Count > 0 ? _specs[_queue[0]].Group : null;
    }
  }

  internal JsonObject Status() {
    var o = new JsonObject();
    var groups = new JsonObject();
    var cur = CurrentGroup;
    foreach (var (id, s) in _specs) {
      o[id] = new JsonObject {
        ["installed"] = Installed(id), ["usable"] = Usable(id), ["path"] = PathOf(id) ?? "", ["bytes"] = s.Bytes, ["group"] = s.Group};
      if (groups[s.Group] == null) {                            // first member prints totals for the whole group
        var ids = IdsIn(s.Group).ToList();
        bool queued; lock (_queue) queued = _queue.Any(i => _specs[i].Group == s.Group);
        groups[s.Group] = new JsonObject {
          ["installed"] = GroupInstalled(s.Group), ["have"] = Have(ids), ["total"] = Total(ids),
          ["active"] = cur == s.Group, ["queued"] = queued};
      }
    }
    o["_groups"] = groups;
    var vids = IdsIn("voice").ToList();
    o["_all"] = new JsonObject {
      ["installed"] = GroupInstalled("voice"), ["state"] = State,
      ["have"] = Have(vids), ["total"] = Total(vids), ["dir"] = Dir,
      ["group"] = cur ?? ""};
    return o;
  }

  // Queue a group's still-missing pieces and get going. What doesn't fit back to back
  // is refused before a byte moves, because a full disk fails in the middle of a read.
  internal void Start(string group) {
    var ids = IdsIn(group).Where(i => !Installed(i)).ToList();
    bool running;
    lock (_queue) {
      // Pieces that are already queued are not added twice when a group is requested again.
      ids.RemoveAll(_queue.Contains);
      // Nothing left to take and nothing running: say done instead of starting a loop
      // that would find an empty queue.
      running = _cts != null;
      if (ids.Count == 0 && !running && _queue.Count == 0) { Send(group, "done"); return; }
      long must = Needed(ids), free = Free();
      // A negative free value means the drive couldn't be read, and the check is then skipped
      // rather than refusing.
      if (ids.Count > 0 && free >= 0 && free < must) {
        Send(group, "error", new JsonObject { ["reason"] = "space", ["needed"] = must, ["free"] = free });
        return;
      }
      _queue.AddRange(ids);
    }
    // A loop is already running and will pick up the newly queued pieces.
    if (running) { Send(group, "queued"); return; }
    _cts = new CancellationTokenSource();
    var g = CurrentGroup;
    _startedAt = DateTime.UtcNow;
    // Bytes already present are the speed baseline, so resumed data isn't counted as downloaded
    // now.
    _startedBytes = g != null ? Have(IdsIn(g)) : 0;
    var ct = _cts.Token;
    _loop = Task.Run(() => LoopAsync(ct));
  }

  internal void Cancel() {
    var was = CurrentGroup;
    // The cancelled loop lets go of _cts here, so a Start right after this begins a new loop
    // instead of queueing for one that is ending.
    lock (_queue) { _queue.Clear(); _cts?.Cancel(); _cts = null; }
    State = "idle";
    Send(was, "cancelled");
  }

  // Uninstall: free the space, and if the loop is mid-group, stop it first.
  internal void Remove(string group) {
    // The running group is stopped first, and its loop waited for, so the loop doesn't hold the
    // partial open while it's being deleted.
    if (CurrentGroup == group) { Cancel(); _loop?.Wait(); }
    lock (_queue) _queue.RemoveAll(i => _specs[i].Group == group);
    foreach (var id in IdsIn(group)) {
      var s = _specs[id];
      try { if (s.Unzip != null && Directory.Exists(PathOf(id)!)) Directory.Delete(PathOf(id)!, true); }
      catch (Exception) { }
      foreach (var p in new[] { Path.Combine(Dir, s.File), Partial(s) })
        try { File.Delete(p); } catch (Exception) { }
    }
    Send(group, "removed");
  }

  async Task LoopAsync(CancellationToken ct) {
    using var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    // Some CDNs answer a missing user agent differently; send the app's own name.
    http.DefaultRequestHeaders.UserAgent.ParseAdd("SelnoLor/1.0 (Windows)");
    int attempts = 0;
    try {
      while (!ct.IsCancellationRequested) {
        // An empty queue ends the loop under the same lock Start queues under, so a piece queued
        // after this starts a new loop.
        string? id; lock (_queue) if ((id = _queue.FirstOrDefault()) == null) _cts = null;
        if (id == null) break;
        var s = _specs[id];
        // The last group is finished — say so before its successor reports to the same bar.
        if (_lastGroup != null && _lastGroup != s.Group) {
          Send(_lastGroup, "done");
          _startedAt = DateTime.UtcNow; _startedBytes = Have(IdsIn(s.Group));
        }
        _lastGroup = s.Group;
        _currentId = id;
        // A piece that is already complete is dropped from the queue without any network traffic.
        if (Installed(id)) { lock (_queue) _queue.Remove(id); continue; }
        try {
          long have = PartialSize(s);
          if (have < s.Bytes) {
            // The part index comes from the bytes already on disk; with 256 MB parts, 600 MB on
            // disk resumes at part 2. If the file on disk reaches past the listed parts, the part
            // count no longer matches the declared size.
            int part = (int)(have / s.PartBytes);
            if (part >= s.Parts.Length) throw new IOException("pieces missing");   // size changed
            State = "downloading";
            await PieceAsync(http, s, part, ct);
            attempts = 0;
            // Each pass fetches one part and then loops, so a Cancel or an emptied queue is
            // noticed between parts.
            continue;            // the loop's now-empty check ends a pause cleanly
          }
          State = "verifying";
          Send(s.Group, "verifying");
          var sum = await Task.Run(() => {
            using var sha = SHA256.Create(); using var fs = File.OpenRead(Partial(s));
            return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant(); }, ct);
          // A bad sum deletes the whole partial, so the next attempt downloads from part 0.
          if (sum != s.Sha256) { File.Delete(Partial(s)); throw new IOException("checksum"); }
          if (s.Unzip != null) {
            var dir = Path.Combine(Dir, s.Unzip);
            // Stale or half-extracted output is cleared, because extraction fails on files that
            // already exist.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            ZipFile.ExtractToDirectory(Partial(s), dir);
            // The marker is written last and holds the checksum, so Installed is only true after a
            // complete extraction.
            File.WriteAllText(Path.Combine(dir, ".ok"), s.Sha256);
            File.Delete(Partial(s));
          } else {
            File.Move(Partial(s), Path.Combine(Dir, s.File), true);
          }
          attempts = 0;
          string? next;
          lock (_queue) { _queue.Remove(id); next = _queue.FirstOrDefault(); }
          Send(s.Group, "fileDone", new JsonObject { ["which"] = id });
          // Group-level "done" is sent only when the next queued piece belongs to another group or
          // nothing is left.
          if (next == null || _specs[next].Group != s.Group) { Send(s.Group, "done"); _lastGroup = null; }
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
          throw;
        } catch (Exception ex) {
          attempts++;
          Log($"{s.File}: {ex.Message} (attempt {attempts})");
          // A full disk won't be fixed by retrying – report it instead of sitting there.
          bool space = ex is IOException io && ((io.HResult & 0xFFFF) is 39 or 112);
          if (attempts > 8 || space) {
            Log($"{s.File}: gave up");
            State = "error";
            // Dropping the rest of the group keeps the loop from starting pieces of a set that
            // can't be completed.
            lock (_queue) _queue.RemoveAll(i => _specs[i].Group == s.Group);  // a broken engine stops the set
            _lastGroup = null;
            // `retrying` is for waits; giving up is `error`, with the space figures
            // when that was the cause.
            Send(s.Group, "error", space ? new JsonObject { ["reason"] = "space",
              ["needed"] = Needed(IdsIn(s.Group).Where(i => !Installed(i))),
              ["free"] = Math.Max(0, Free()) } : null);
            attempts = 0;
            // Reset and carry on, so pieces of other queued groups still download.
            continue;     // wait for another request (Start) to try again
          }
          State = "retrying";
          // Backoff grows per attempt and stays at 90 s from the eighth retry on. Attempt 1 waits
          // 2 s and attempt 3 waits 8 s.
          double wait = new[] { 2, 4, 8, 15, 30, 45, 60, 90 }[Math.Min(attempts - 1, 7)];
          Send(s.Group, "retrying", new JsonObject { ["wait"] = wait });
          await Task.Delay(TimeSpan.FromSeconds(wait), ct);
        }
      }
      // An error state stays visible after the loop empties, instead of being overwritten by
      // "done".
      if (State != "error") State = "done";
    } catch (OperationCanceledException) {
    } finally {
      _currentId = null;
      // Clearing _cts lets the next Start launch a new loop; one that a newer loop holds stays.
      lock (_queue) if (_cts?.Token == ct) _cts = null;
    }
  }

  // One piece, streamed to .partial at the right offset. Resuming truncates back to a
  // whole piece boundary (anything past it was an unfinished write) – rewriting up to
  // a piece on a flaky connection is worth never joining a short piece into the file.
  async Task PieceAsync(HttpClient http, Spec s, int part, CancellationToken ct) {
    // Only the last part may be shorter. For example, with 600 MB and 256 MB parts, part 2 expects
    // 600 − 512 = 88 MB.
    long expect = part == s.Parts.Length - 1 ? s.Bytes - (long)part * s.PartBytes : s.PartBytes;
    using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
    stall.CancelAfter(TimeSpan.FromSeconds(90));       // a stalled peer never ends a read
    using var resp = await http.GetAsync(s.Parts[part], HttpCompletionOption.ResponseHeadersRead, stall.Token);
    if (!resp.IsSuccessStatusCode) throw new IOException($"HTTP {(int)resp.StatusCode}");
    using var src = await resp.Content.ReadAsStreamAsync(stall.Token);
    using var fs = new FileStream(Partial(s), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 1 << 20);
    // Cut the partial back to the start of this part, so bytes left by an unfinished write are
    // dropped before appending.
    fs.SetLength((long)part * s.PartBytes);
    fs.Seek(0, SeekOrigin.End);
    var buf = new byte[1 << 20]; long got = 0;
    var last = DateTime.MinValue;
    var gi = IdsIn(s.Group).ToList();
    // Progress counts the group's other pieces plus the whole parts already written, so the bar
    // stays continuous across parts and files.
    long baseBytes = Have(gi.Where(i => i != s.Id)) + (long)part * s.PartBytes;
    while (true) {
      // The deadline is pushed back on every read, so the 90 seconds limit only the gap between
      // reads, not the whole part.
      stall.CancelAfter(TimeSpan.FromSeconds(90));
      int n = await src.ReadAsync(buf, stall.Token);
      if (n <= 0) break;
      await fs.WriteAsync(buf.AsMemory(0, n), stall.Token);
      got += n;
      if ((DateTime.UtcNow - last).TotalSeconds >= 0.4) {
        last = DateTime.UtcNow;
        long hv = baseBytes + got; double sec = (DateTime.UtcNow - _startedAt).TotalSeconds;
        OnEvent?.Invoke(new JsonObject {
          ["event"] = "engine", ["state"] = "progress", ["group"] = s.Group,
          ["received"] = hv, ["total"] = Total(gi),
          ["speed"] = sec > 3 ? (hv - _startedBytes) / sec : 0 });
      }
    }
    // A short or long body is trimmed off again, so the file only ever grows by whole parts.
    if (got != expect) { fs.SetLength((long)part * s.PartBytes); throw new IOException($"{got} of {expect} bytes"); }
  }

  void Send(string? group, string state, JsonObject? extra = null) {
    // Events without a group fall back to the running group, then to "voice".
    group ??= CurrentGroup ?? "voice";
    var ids = IdsIn(group).ToList();
    long h = Have(ids); double sec = (DateTime.UtcNow - _startedAt).TotalSeconds;
    var o = new JsonObject {
      ["event"] = "engine", ["state"] = state, ["group"] = group,
      ["received"] = h, ["total"] = Total(ids),
      ["speed"] = sec > 3 ? (h - _startedBytes) / sec : 0 };
    // Values are cloned, because a JsonNode can belong to only one parent.
    if (extra != null) foreach (var (k, v) in extra) o[k] = v?.DeepClone();
    OnEvent?.Invoke(o);
  }

  static void Log(string s) {
    try {
      var dir = Path.Combine(Store.Support, "logs");
      Directory.CreateDirectory(dir);
      File.AppendAllText(Path.Combine(dir, "download.log"), DateTime.UtcNow.ToString("o") + " " + s + "\r\n");
    } catch (Exception) { }
  }
}

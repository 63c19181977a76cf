// Stand-in for the maker's native engines kbvoice.exe (studio voice), kbfast.exe (fast voice) and
// kbtext.exe (text helper): one console program, built under the three names, that answers the
// JSON-lines protocol Common.cs speaks and does the work with espeak-ng, ffmpeg and pocketsphinx.
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SelnoLor.Stubs;

static class Engine {
  static readonly Dictionary<string, string> Args = new();
  static StreamWriter Out = null!;

  static int Main(string[] argv) {
    for (int i = 0; i < argv.Length; i++)
      if (argv[i].StartsWith("--"))
        Args[argv[i].Substring(2)] = i + 1 < argv.Length && !argv[i + 1].StartsWith("--") ? argv[++i] : "";
    string role = Path.GetFileNameWithoutExtension(typeof(Engine).Assembly.Location);
    // A model that is missing or is no model ends the start before "ready": the host counts a failed start.
    string? bad = role switch {
      "kbvoice" => Gguf(Arg("model")) ?? Gguf(Arg("s3gen-gguf")),
      "kbfast" => Pack(Arg("model-dir")) ?? (Args.ContainsKey("ar-model-dir") ? Pack(Args["ar-model-dir"]) : null),
      _ => null };
    if (bad != null) { Console.Error.WriteLine(bad); return 2; }
    Out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
    Say(new JsonObject { ["event"] = "ready" });
    // The reader skips the byte-order mark Mono's Process writes ahead of the first job.
    var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
    for (string? line; (line = input.ReadLine()) != null;) {
      if (line.Trim().Length == 0) continue;
      var sw = Stopwatch.StartNew();
      var reply = new JsonObject();
      try {
        var job = JsonNode.Parse(line) as JsonObject ?? throw new ArgumentException("a job is a JSON object");
        reply["id"] = job.S("id");
        string cmd = job.S("cmd");
        if (cmd == "quit") return 0;
        if (cmd == "synth" && role != "kbtext") Synth(job, role == "kbfast");
        else if (cmd == "bake" && role == "kbvoice") Bake(job);
        else if (cmd == "check" && role == "kbtext") reply = Check(job);
        else throw new ArgumentException($"unknown job \"{cmd}\"");
        reply["ok"] = true; reply["ms"] = sw.ElapsedMilliseconds;
      } catch (Exception e) { reply["ok"] = false; reply["error"] = e.Message; }
      Say(reply);
    }
    return 0;
  }

  static string Arg(string k) => Args.TryGetValue(k, out var v) ? v : "";
  static void Say(JsonObject o) => Out.WriteLine(o.ToJsonString());

  // The placeholder models carry the GGUF magic, as real ones do.
  static string? Gguf(string path) {
    try {
      using var f = File.OpenRead(path);
      var magic = new byte[4];
      return f.Read(magic, 0, 4) == 4 && Encoding.ASCII.GetString(magic) == "GGUF" ? null : "not a GGUF model: " + path;
    } catch (Exception e) { return e.Message; }
  }
  static string? Pack(string dir) =>
    File.Exists(Path.Combine(dir, "model.int8.onnx")) && File.Exists(Path.Combine(dir, "vocoder.int8.onnx")) ? null : "no model pack in " + dir;

  // One line of speech. The voice is the folder's speaker_emb.npy (a baked voice), else its
  // voice.json "espeak" voice (a built-in studio voice), else the speaker number "sid".
  static void Synth(JsonObject job, bool fast) {
    var sw = Stopwatch.StartNew();
    string text = job.S("text"), outp = job.S("out"), dir = job.S("voice");
    if (text.Trim().Length == 0 || outp.Length == 0) throw new ArgumentException("synth needs text and out");
    if (job["cfm_steps"] != null && job.D("cfm_steps") < 1) throw new ArgumentException("cfm_steps must be 1 or more");
    JsonObject meta = new();
    if (dir.Length > 0) {
      if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("no voice folder " + dir);
      var vj = Path.Combine(dir, "voice.json");
      if (File.Exists(vj)) meta = JsonNode.Parse(File.ReadAllText(vj)) as JsonObject ?? meta;
    }
    string lang = job.S("lang") is "ar" or "en" ? job.S("lang") : meta.S("lang") == "ar" ? "ar" : "en";
    if (fast && lang == "ar" && !Args.ContainsKey("ar-model-dir")) throw new InvalidOperationException("no Arabic model loaded");
    string variant; double pitch = 50, amp = 100;
    var npy = Path.Combine(dir, "speaker_emb.npy");
    if (dir.Length > 0 && File.Exists(npy)) {
      // Baked as [pitch Hz, level dB]: a high voice takes a female variant, the pitch and level follow.
      var emb = ReadNpy(npy);
      bool high = emb[0] >= 165;
      variant = high ? "f3" : "m3";
      pitch = 50 + (emb[0] - (high ? 210 : 120)) / 2;
      amp = 100 + (emb[1] + 20) * 4;
    } else if (meta.S("espeak").Length > 0) variant = meta.S("espeak").Split('+').Last();
    else {
      int sid = (int)(job["sid"] != null ? job.D("sid", -1) : meta.D("sid", -1));
      if (sid < 0) throw new ArgumentException("synth needs a voice folder or a sid");
      // Even speakers are women, odd ones men, as the built-in fast voices list them.
      variant = sid % 2 == 0 ? $"f{1 + sid / 2 % 5}" : $"m{1 + sid / 2 % 7}";
    }
    string accent = lang == "ar" ? "ar" : meta.S("espeak").Contains('+') ? meta.S("espeak").Split('+')[0] : "en-us";
    pitch += 6 * job.D("pitch");   // a unit of the job's pitch is six of espeak's 0-99 steps
    int wpm = (int)(175 * Math.Max(0.5, Math.Min(2, job.D("speed", 1))));
    // The text goes by file: quotes in it would need escaping on a command line.
    string txt = Path.GetTempFileName();
    try {
      File.WriteAllText(txt, text, new UTF8Encoding(false));
      Run("espeak-ng", $"-b 1 -v {accent}+{variant} -s {wpm} -p {(int)Math.Max(0, Math.Min(99, pitch))} -a {(int)Math.Max(20, Math.Min(200, amp))} -w \"{outp}\" -f \"{txt}\"");
    } finally { File.Delete(txt); }
    if (!File.Exists(outp) || new FileInfo(outp).Length <= 44) throw new IOException("no speech written");
    // The studio model speaks at about real time on a processor; the stand-in keeps that pace, so a
    // pause or a cancel meets a line still in progress as it would there.
    if (!fast) {
      using var f = File.OpenRead(outp);
      var head = new byte[44];
      f.Read(head, 0, 44);
      double ms = (f.Length - 44) * 1000.0 / BitConverter.ToInt32(head, 28);
      Thread.Sleep((int)Math.Max(0, ms - sw.ElapsedMilliseconds));
    }
  }

  // A voice from a recording: the sample's median pitch and its level while voiced.
  static void Bake(JsonObject job) {
    string audio = job.S("audio"), dir = job.S("dir");
    if (!File.Exists(audio) || !Directory.Exists(dir)) throw new FileNotFoundException("bake needs an audio file and a dir");
    const int sr = 8000, win = 320, hop = 160;
    var x = Decode(audio, sr);
    var rms = new List<double>();
    for (int i = 0; i + win <= x.Length; i += hop) {
      double e = 0; for (int k = 0; k < win; k++) e += x[i + k] * x[i + k];
      rms.Add(Math.Sqrt(e / win));
    }
    double top = rms.DefaultIfEmpty(0).Max();
    var f0 = new List<double>(); var lv = new List<double>();
    for (int f = 0; f < rms.Count; f++) {
      if (rms[f] < top * 0.25 || top < 1e-4) continue;
      int i = f * hop, best = 0; double bestR = 0;
      // Normalized autocorrelation over 70-400 Hz; a clear peak marks a voiced frame.
      for (int lag = sr / 400; lag <= sr / 70; lag++) {
        double xy = 0, xx = 0, yy = 0;
        for (int k = 0; k + lag < win; k++) { xy += x[i + k] * x[i + k + lag]; xx += x[i + k] * x[i + k]; yy += x[i + k + lag] * x[i + k + lag]; }
        double r = xy / Math.Sqrt(xx * yy + 1e-12);
        if (r > bestR) { bestR = r; best = lag; }
      }
      if (bestR > 0.6) { f0.Add((double)sr / best); lv.Add(rms[f]); }
    }
    if (f0.Count < 5) throw new InvalidDataException("no voice heard in the sample");
    f0.Sort();
    WriteNpy(Path.Combine(dir, "speaker_emb.npy"), new[] { (float)f0[f0.Count / 2], (float)(20 * Math.Log10(lv.Average())) });
  }

  // The narration check: what pocketsphinx hears, held to the words of the text (its general
  // model cannot follow a synthetic voice), and how much of the text it found in order.
  static JsonObject Check(JsonObject job) {
    string wav = job.S("wav"), id = job.S("id");
    var words = Words(job.S("text"));
    if (job.S("lang") is not ("" or "en")) throw new NotSupportedException("no speech model for " + job.S("lang"));
    if (!File.Exists(wav) || words.Count == 0) throw new ArgumentException("check needs a wav and a text");
    var known = words.Distinct().Where(Dict.Value.Contains).ToList();
    if (known.Count == 0) throw new InvalidDataException("no word of the text is in the dictionary");
    string tmp = Path.Combine(Path.GetTempPath(), "kbtext-" + Guid.NewGuid().ToString("N"));
    try {
      Run("ffmpeg", $"-nostdin -v error -y -i \"{wav}\" -ac 1 -ar 16000 -c:a pcm_s16le -f wav \"{tmp}.wav\"");
      Say(new JsonObject { ["id"] = id, ["progress"] = 1, ["of"] = 3, ["phase"] = "audio" });
      File.WriteAllText(tmp + ".jsgf", $"#JSGF V1.0;\ngrammar text;\npublic <s> = ( {string.Join(" | ", known)} )+ ;\n");
      var heard = Encoding.UTF8.GetString(Run("pocketsphinx_continuous", $"-infile \"{tmp}.wav\" -jsgf \"{tmp}.jsgf\" -logfn /dev/null"));
      Say(new JsonObject { ["id"] = id, ["progress"] = 2, ["of"] = 3, ["phase"] = "heard" });
      var got = Words(heard);
      // Longest common subsequence: the text's words heard in their order.
      var L = new int[words.Count + 1, got.Count + 1];
      for (int i = words.Count - 1; i >= 0; i--)
        for (int j = got.Count - 1; j >= 0; j--)
          L[i, j] = words[i] == got[j] ? L[i + 1, j + 1] + 1 : Math.Max(L[i + 1, j], L[i, j + 1]);
      var missing = new JsonArray();
      for (int i = 0, j = 0; i < words.Count;)
        if (j < got.Count && words[i] == got[j]) { i++; j++; }
        else if (j < got.Count && L[i, j + 1] >= L[i + 1, j]) j++;
        else missing.Add(words[i++]);
      Say(new JsonObject { ["id"] = id, ["progress"] = 3, ["of"] = 3, ["phase"] = "compared" });
      return new JsonObject { ["id"] = id, ["heard"] = string.Join(" ", got), ["score"] = Math.Round((decimal)L[0, 0] / words.Count, 2), ["missing"] = missing };
    } finally { foreach (var f in new[] { tmp + ".wav", tmp + ".jsgf" }) File.Delete(f); }
  }

  static readonly Lazy<HashSet<string>> Dict = new(() => new HashSet<string>(
    File.ReadLines("/usr/share/pocketsphinx/model/en-us/cmudict-en-us.dict").Select(l => l.Split(' ')[0])));
  static List<string> Words(string s) =>
    Regex.Matches(s.ToLowerInvariant(), @"[\p{L}\p{N}']+").Cast<Match>().Select(m => m.Value.Trim('\'')).Where(w => w.Length > 0).ToList();

  static float[] Decode(string path, int rate) {
    var b = Run("ffmpeg", $"-nostdin -v error -i \"{path}\" -ac 1 -ar {rate} -f f32le -");
    var x = new float[b.Length / 4];
    Buffer.BlockCopy(b, 0, x, 0, x.Length * 4);
    return x;
  }

  // NumPy's .npy: magic, version 1.0, a header padded to 64 bytes, then little-endian float32.
  static void WriteNpy(string path, float[] v) {
    string h = $"{{'descr': '<f4', 'fortran_order': False, 'shape': ({v.Length},), }}";
    h += new string(' ', 63 - (10 + h.Length) % 64) + "\n";
    using var w = new BinaryWriter(File.Create(path));
    w.Write(new byte[] { 0x93, (byte)'N', (byte)'U', (byte)'M', (byte)'P', (byte)'Y', 1, 0 });
    w.Write((ushort)h.Length); w.Write(Encoding.ASCII.GetBytes(h));
    foreach (var f in v) w.Write(f);
  }
  static float[] ReadNpy(string path) {
    var b = File.ReadAllBytes(path);
    int start = 10 + BitConverter.ToUInt16(b, 8);
    if (b.Length < start + 8 || b[0] != 0x93) throw new InvalidDataException("not a speaker embedding: " + path);
    var v = new float[(b.Length - start) / 4];
    Buffer.BlockCopy(b, start, v, 0, v.Length * 4);
    return v;
  }

  static byte[] Run(string exe, string args) {
    var psi = new ProcessStartInfo(exe, args) {
      UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    using var p = Process.Start(psi)!;
    var err = p.StandardError.ReadToEndAsync();
    var outp = new MemoryStream();
    var copy = p.StandardOutput.BaseStream.CopyToAsync(outp);
    p.StandardInput.Close();   // the helpers read no input; they must not share the job pipe
    copy.Wait(); p.WaitForExit();
    if (p.ExitCode != 0) throw new IOException($"{exe}: {err.Result.Trim().Split('\n').Last()}");
    return outp.ToArray();
  }
}

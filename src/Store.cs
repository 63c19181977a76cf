/*
 * Manages the on-disk library: each book is a folder under Books holding project.json, an audio
 * folder of .wav files and an optional cover.jpg, and each voice is a folder under the built-in or
 * user voice root. Path properties create their folders on every access, except BuiltinVoices.
 * Recycle sends folders to the Windows recycle bin through shell32. Images decodes pictures for
 * SetCover, trying SkiaSharp before System.Drawing.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace SelnoLor;

internal static class Store
{
    private static string Make(string d) { Directory.CreateDirectory(d); return d; }

    /// <summary>Test-only override so tests never touch the user's real library.</summary>
    internal static readonly string? Test = Environment.GetEnvironmentVariable("KB_STORE");

    internal static string Books => Make(Test != null ? Path.Combine(Test, "Books")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SelnoLor"));
    /// <summary>
    /// Chosen in order: the KB_STORE folder, then a support folder under Program.SelfTestDir when
    /// that is set, else Program.Paths.LocalDataDir.
    /// </summary>
    internal static string Support => Make(Test != null ? Path.Combine(Test, "Support")
        : Program.SelfTestDir != null ? Path.Combine(Program.SelfTestDir, "support") : Program.Paths.LocalDataDir);
    internal static string MyVoices => Make(Path.Combine(Support, "voices"));
    internal static string Previews => Make(Path.Combine(Support, "previews"));
    internal static string BuiltinVoices => Path.Combine(Program.NativeDir, "voices");

    /// <summary>
    /// Only letters, digits and hyphens survive, so "a/b" maps to folder "ab" and an id with none
    /// of them maps to "book". The audio subfolder is created as well, so LoadBook and TrashBook
    /// also create the folder before using it.
    /// </summary>
    internal static string BookDir(string id)
    {
        var safe = new string(id.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
        var d = Path.Combine(Books, safe.Length == 0 ? "book" : safe);
        Directory.CreateDirectory(Path.Combine(d, "audio"));
        return d;
    }

    /// <summary>
    /// Skips folders without a parseable project.json object. The id is the folder name and absent
    /// fields get defaults. A non-numeric updated value sorts as 0, and the list runs newest first.
    /// </summary>
    internal static JsonArray ListBooks()
    {
        var items = new List<(double updated, JsonObject item)>();
        foreach (var dir in Directory.GetDirectories(Books))
        {
            var manifest = Path.Combine(dir, "project.json");
            if (!File.Exists(manifest)) continue;
            JsonObject? proj;
            try { proj = JsonNode.Parse(File.ReadAllText(manifest)) as JsonObject; } catch { continue; }
            if (proj == null) continue;
            var item = new JsonObject { ["id"] = Path.GetFileName(dir), ["title"] = proj["title"]?.DeepClone() ?? "",
                                        ["author"] = proj["author"]?.DeepClone() ?? "", ["updated"] = proj["updated"]?.DeepClone() ?? 0,
                                        ["language"] = proj["language"]?.DeepClone() ?? "auto" };
            if (proj["stats"] is { } stats) item["stats"] = stats.DeepClone();
            var cover = Path.Combine(dir, "cover.jpg");
            if (File.Exists(cover)) item["cover"] = cover;
            double upd = 0; try { upd = proj["updated"]?.GetValue<double>() ?? 0; } catch { }
            items.Add((upd, item));
        }
        var result = new JsonArray();
        foreach (var (_, i) in items.OrderByDescending(x => x.updated)) result.Add(i);
        return result;
    }

    internal static string? LoadBook(string id)
    {
        try { return File.ReadAllText(Path.Combine(BookDir(id), "project.json")); } catch { return null; }
    }

    internal static bool SaveBook(string id, string json)
    {
        try
        {
            var path = Path.Combine(BookDir(id), "project.json");
            // Writing project.json.tmp and then moving it over the old file means a failed write
            // leaves the previous manifest intact. Any exception returns false.
            File.WriteAllText(path + ".tmp", json, new UTF8Encoding(false));
            File.Move(path + ".tmp", path, true);
            return true;
        }
        catch { return false; }
    }

    internal static bool TrashBook(string id) => Recycle.Send(BookDir(id));

    /// <summary>
    /// keep holds bare file names like "x.wav", not paths. Files that fail to delete are skipped
    /// and not counted.
    /// </summary>
    internal static int CleanAudio(string id, HashSet<string> keep)
    {
        int removed = 0;
        foreach (var f in Directory.GetFiles(Path.Combine(BookDir(id), "audio"), "*.wav"))
            if (!keep.Contains(Path.GetFileName(f))) { try { File.Delete(f); removed++; } catch { } }
        return removed;
    }

    /// <summary>
    /// The square's side is the longer edge capped at 1400, and the larger scale ratio makes the
    /// image fill it, cropping the overflow evenly. For 2000×1000 the size is 1400, the scale 1.4,
    /// and the 2800×1400 draw starts at x = -700. Returns null if the image cannot be loaded or the
    /// file cannot be written.
    /// </summary>
    internal static string? SetCover(string id, string from)
    {
        using var src = Images.Load(from);
        if (src == null) return null;
        int size = Math.Min(1400, Math.Max(src.Width, src.Height));
        using var surf = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(size, size));
        var canvas = surf.Canvas; canvas.Clear(SkiaSharp.SKColors.Black);
        float scale = Math.Max((float)size / src.Width, (float)size / src.Height);
        float w = src.Width * scale, h = src.Height * scale;
        using var paint = new SkiaSharp.SKPaint { IsAntialias = true };
        using var image = SkiaSharp.SKImage.FromBitmap(src);
        canvas.DrawImage(image, new SkiaSharp.SKRect((size - w) / 2, (size - h) / 2, (size + w) / 2, (size + h) / 2),
            new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell), paint);
        var path = Path.Combine(BookDir(id), "cover.jpg");
        try
        {
            using var snap = surf.Snapshot();
            using var data = snap.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 88);
            File.WriteAllBytes(path, data.ToArray());
            return path;
        }
        catch { return null; }
    }

    /// <summary>
    /// Built-in voices come before user voices, each in ordinal order. A built-in folder needs
    /// speaker_emb.npy or voice.json, a user folder only speaker_emb.npy.
    /// </summary>
    internal static IEnumerable<(string dir, bool builtin)> VoiceDirs()
    {
        if (Directory.Exists(BuiltinVoices))
            foreach (var d in Directory.GetDirectories(BuiltinVoices).OrderBy(x => x, StringComparer.Ordinal))
                if (File.Exists(Path.Combine(d, "speaker_emb.npy")) || File.Exists(Path.Combine(d, "voice.json")))
                    yield return (d, true);
        foreach (var d in Directory.GetDirectories(MyVoices).OrderBy(x => x, StringComparer.Ordinal))
            if (File.Exists(Path.Combine(d, "speaker_emb.npy"))) yield return (d, false);
    }

    internal static JsonArray ListVoices()
    {
        var arr = new JsonArray();
        foreach (var (d, builtin) in VoiceDirs())
        {
            JsonObject meta;
            try { meta = JsonNode.Parse(File.ReadAllText(Path.Combine(d, "voice.json"))) as JsonObject ?? new JsonObject(); }
            catch { meta = new JsonObject(); }
            // VoiceDir strips the b: or u: prefix to find the folder again. These keys override
            // any same-named keys read from voice.json, which may be missing or unreadable.
            meta["id"] = (builtin ? "b:" : "u:") + Path.GetFileName(d);
            meta["dir"] = d;
            meta["builtin"] = builtin;
            var sample = Path.Combine(d, "sample.wav");
            if (File.Exists(sample)) meta["sample"] = sample;
            foreach (var k in new[] { "en", "ar" })
            {
                var p = Path.Combine(d, "preview-" + k + ".m4a");
                if (File.Exists(p)) meta["preview_" + k] = p;
            }
            arr.Add(meta);
        }
        return arr;
    }

    internal static string? VoiceDir(string id)
    {
        if (id.StartsWith("b:")) return Path.Combine(BuiltinVoices, id[2..]);
        if (id.StartsWith("u:")) return Path.Combine(MyVoices, id[2..]);
        return null;
    }

    /// <summary>Trim silence and limit to ~25 s for the voice encoder.</summary>
    internal static double PrepareSample(string src, string dest)
    {
        // At 24000 samples per second the 480-sample window is 20 ms, the 2400-sample padding is
        // 100 ms and the 25 s cap is 600000 samples.
        var x = AudioIO.Read(src, 24000d);
        float max = 0f; foreach (var v in x) max = Math.Max(max, Math.Abs(v));
        if (max <= 0.003f) throw new InvalidDataException("quiet");
        float thr = max * 0.04f;
        // A window is loud when its largest absolute sample exceeds 4% of the peak, so a peak of
        // 0.5 gives a threshold of 0.02.
        bool Loud(int i) { float m = 0f; for (int k = i; k < Math.Min(x.Length, i + 480); k++) m = Math.Max(m, Math.Abs(x[k])); return m > thr; }
        int start = 0; while (start < x.Length && !Loud(start)) start += 480;
        // Start and end move in 20 ms steps to the first and last loud windows, so silence at both
        // ends is dropped before the padding is added back.
        int end = x.Length; while (end > start && !Loud(Math.Max(start, end - 480))) end -= 480;
        start = Math.Max(0, start - 2400); end = Math.Min(x.Length, end + 2400);
        x = x[start..end];
        if (x.Length > 25d * 24000) x = x[..(25 * 24000)];
        // Gain uses the peak measured before trimming and brings it to 0.8, so a peak of 0.4 gives
        // a gain of 2.
        float g = 0.8f / Math.Max(max, 0.0001f);
        for (int i = 0; i < x.Length; i++) x[i] *= g;
        AudioIO.WriteWav(x, 24000d, dest, 16);
        return x.Length / 24000d;
    }

    internal static string NewVoiceFolder(string name)
    {
        // Keeps lowercase letters and digits, up to 24, then adds Unix seconds modulo 1000000. "My
        // Voice!" at a time ending 123456 gives "myvoice-123456", and a clash appends "x" until
        // the name is free.
        var safe = new string(name.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        var folder = (safe.Length == 0 ? "voice" : safe[..Math.Min(24, safe.Length)]) + "-" + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 1000000);
        while (Directory.Exists(Path.Combine(MyVoices, folder))) folder += "x";
        return Make(Path.Combine(MyVoices, folder));
    }
}

internal static class Recycle
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd; public uint wFunc; public string pFrom; public string? pTo;
        public ushort fFlags; public int fAnyOperationsAborted; public nint hNameMappings; public string? lpszProgressTitle;
    }

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    internal static bool Send(string path)
    {
        // A missing path returns false. Success also needs the path to be gone after the shell
        // call returns 0.
        if (!File.Exists(path) && !Directory.Exists(path)) return false;
        // The shell reads pFrom as a list of paths ended by two null characters.
        var op = new SHFILEOPSTRUCT { wFunc = 3 /* FO_DELETE */, pFrom = path + '\0' + '\0', fFlags = 0x0400 | 0x0040 | 0x0010 | 0x0004 };
        return SHFileOperation(ref op) == 0 && !File.Exists(path) && !Directory.Exists(path);
    }
}

internal static class Images
{
    /// <summary>
    /// Only the SkiaSharp path applies the encoded orientation. The System.Drawing fallback
    /// re-encodes to PNG for Skia to decode, and null is returned when both fail.
    /// </summary>
    internal static SkiaSharp.SKBitmap? Load(string path)
    {
        try
        {
            using var codec = SkiaSharp.SKCodec.Create(path);
            if (codec != null)
            {
                var bmp = SkiaSharp.SKBitmap.Decode(codec);
                if (bmp != null) return Orient(bmp, codec.EncodedOrigin);
            }
        }
        catch { }
        try
        {
            using var img = new System.Drawing.Bitmap(path);
            using var ms = new System.IO.MemoryStream();
            img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            ms.Position = 0;
            return SkiaSharp.SKBitmap.Decode(ms);
        }
        catch { return null; }
    }

    /// <summary>
    /// Upright origins return b itself. Otherwise b is drawn into a new bitmap, with width and
    /// height swapped for the origins from LeftTop on, and then disposed, so callers must use only
    /// the result.
    /// </summary>
    private static SkiaSharp.SKBitmap Orient(SkiaSharp.SKBitmap b, SkiaSharp.SKEncodedOrigin o)
    {
        if (o == SkiaSharp.SKEncodedOrigin.TopLeft || o == SkiaSharp.SKEncodedOrigin.Default) return b;
        bool rot = o >= SkiaSharp.SKEncodedOrigin.LeftTop;
        var dst = new SkiaSharp.SKBitmap(rot ? b.Height : b.Width, rot ? b.Width : b.Height);
        using (var c = new SkiaSharp.SKCanvas(dst))
        {
            switch (o)
            {
                case SkiaSharp.SKEncodedOrigin.BottomRight: c.RotateDegrees(180, dst.Width / 2f, dst.Height / 2f); break;
                // Rotating 90 degrees moves the image into negative x, and the translate by the
                // new width shifts it back into dst.
                case SkiaSharp.SKEncodedOrigin.RightTop: c.Translate(dst.Width, 0); c.RotateDegrees(90); break;
                case SkiaSharp.SKEncodedOrigin.LeftBottom: c.Translate(0, dst.Height); c.RotateDegrees(270); break;
                case SkiaSharp.SKEncodedOrigin.TopRight: c.Scale(-1, 1, dst.Width / 2f, 0); break;
                case SkiaSharp.SKEncodedOrigin.BottomLeft: c.Scale(1, -1, 0, dst.Height / 2f); break;
                // Transposed and transverse: the RightTop and LeftBottom turns, then a mirror.
                case SkiaSharp.SKEncodedOrigin.LeftTop: c.Scale(-1, 1, dst.Width / 2f, 0); c.Translate(dst.Width, 0); c.RotateDegrees(90); break;
                case SkiaSharp.SKEncodedOrigin.RightBottom: c.Scale(-1, 1, dst.Width / 2f, 0); c.Translate(0, dst.Height); c.RotateDegrees(270); break;
            }
            c.DrawBitmap(b, 0, 0);
        }
        b.Dispose();
        return dst;
    }
}

using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using NAudio.MediaFoundation;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace SelnoLor;

/// <summary>Video mode: a backdrop design (or the user's own picture or video) with the title, subtitle
/// and captions over it and the book's narration under it, written as an MP4; also the backdrop
/// thumbnails and the preview picture.</summary>
internal sealed class VideoMaker
{
    internal static readonly VideoMaker Shared = new();
    internal Action<JsonObject>? OnEvent;

    private const int Fps = 30;
    private volatile bool _busy, _cancel;
    private int _percent;

    /// <summary>A caption line on the video's timeline: shown from Start to End, word i lit from At[i].</summary>
    internal sealed record Caption(double Start, double End, string[] Words, double[] At);

    /// <summary>Every design as a small JPEG data URL, in the theme's colours, with the cover in the "cover" design.</summary>
    internal JsonObject Thumbs(string theme, string cover)
    {
        JsonObject thumbs = new();
        using SKImage? img = Picture(cover);
        foreach (string d in Backdrops.Designs)
        {
            using SKBitmap bmp = new(256, 144);
            using (SKCanvas c = new(bmp)) Backdrop(c, d, ThemeOf(theme), 256, 144, 3, 0.7f, img);
            thumbs[d] = "data:image/jpeg;base64," + Convert.ToBase64String(Jpeg(bmp, 80));
        }
        return new JsonObject { ["thumbs"] = thumbs };
    }

    /// <summary>The preview picture: one frame at the size asked, the sample text as its caption.</summary>
    internal bool Still(JsonObject o, string path)
    {
        try
        {
            using Look look = new(o);
            string[] words = Tokens(JsonUtil.S(o, "sample"));
            // The sample stands for a four-second caption seen half-way, so karaoke shows lit and unlit words.
            look.Lay(words.Length > 0 ? [Line(words, [], 0, 4)] : []);
            using Frame f = new(look.W, look.H);
            look.Render(f, 2, 0.6f, look.Clip?.At(0), words.Length > 0 ? 0 : -1);
            File.WriteAllBytes(path, Jpeg(f.Bitmap, 90));
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Makes the video in the background; "video" events tell progress, done, error or cancelled.</summary>
    internal void Make(JsonObject o, string mp4)
    {
        if (_busy) { Send(new JsonObject { ["event"] = "video", ["state"] = "busy" }); return; }
        _busy = true;
        _cancel = false;
        _percent = -1;
        Busy.Set("video", true);
        Task.Run(() =>
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Written under another name and renamed when complete, so a crash or a cancel leaves no half video.
            string part = mp4 + ".part.mp4", err = null;
            double seconds = -1;
            try { if ((seconds = Build(o, part)) >= 0) File.Move(part, mp4, true); }
            catch (Exception e) { err = e.Message; }
            if (seconds < 0) try { File.Delete(part); } catch (Exception) { }
            // Busy is cleared before the last event, so the page can start another video when it hears it.
            _busy = false;
            Busy.Set("video", false);
            if (err != null) Send(new JsonObject { ["event"] = "video", ["state"] = "error", ["error"] = err });
            else if (seconds < 0) Send(new JsonObject { ["event"] = "video", ["state"] = "cancelled" });
            else Send(new JsonObject { ["event"] = "video", ["state"] = "done", ["file"] = mp4, ["seconds"] = seconds, ["ms"] = sw.ElapsedMilliseconds });
        });
    }

    internal void Cancel() => _cancel = true;

    // Returns the video's length in seconds, or -1 when cancelled.
    private double Build(JsonObject o, string path)
    {
        // The look first, so a backdrop that can't be read fails before the narration is rendered.
        using Look look = new(o);
        // The narration as an export renders it, chapter by chapter, keeping each item's start for the
        // captions; its own stop, so a cancel here leaves Studio's exports alone.
        var (s, chapters) = Studio.Parse(o);
        float[]? music = null;
        if (s.MusicPath != null) try { music = AudioIO.Read(s.MusicPath, Studio.OutRate); } catch (Exception) { }
        List<float[]> parts = new();
        List<double> starts = new(), scales = new();
        long total = 0;
        foreach (Studio.Chapter ch in chapters)
        {
            if (_cancel) return -1;
            Progress(0.1 * parts.Count / chapters.Count);
            var (audio, marks) = Studio.Shared.ChapterAudioMarked(ch, s, music, () => _cancel);
            for (int i = 0; i < ch.Items.Count; i++)
            {
                starts.Add(i < marks.Count ? total / Studio.OutRate + marks[i] : double.NaN);
                scales.Add(Math.Max(0.25, ch.Items[i].Rate) * Math.Max(0.25, s.Speed));
            }
            parts.Add(audio);
            total += audio.Length;
        }
        if (_cancel) return -1;
        if (total == 0) throw new InvalidDataException("the chapters have no audio");

        int frames = (int)Math.Ceiling(total * (double)Fps / Studio.OutRate);
        look.Lay(Captions(o, starts, scales));
        float[]? levels = look.Design == "pulse" ? Levels(parts, frames) : null;
        int batch = Environment.GetEnvironmentVariable("KB_VIDEO_SERIAL") is { Length: > 0 } ? 1 : Math.Max(1, Sys.Threads);
        Frame[] slots = Enumerable.Range(0, batch).Select(_ => new Frame(look.W, look.H)).ToArray();
        try
        {
            using Mp4Writer w = new(path, look.W, look.H, Fps, (int)Math.Min(16_000_000L, (long)look.W * look.H * Fps / 10), (int)Studio.OutRate, false, true, true);
            long heard = 0;
            for (int f0 = 0; f0 < frames; f0 += batch)
            {
                if (_cancel) return -1;
                int n = Math.Min(batch, frames - f0);
                // A chosen video is read in order here; the frames then render side by side.
                SKImage?[] pics = Enumerable.Range(f0, n).Select(f => look.Clip?.At(f / (double)Fps)).ToArray();
                Parallel.For(0, n, new ParallelOptions { MaxDegreeOfParallelism = batch }, i =>
                {
                    double t = (f0 + i) / (double)Fps;
                    look.Render(slots[i], t, levels?[f0 + i] ?? 0, pics[i], Showing(look.Captions, t));
                    slots[i].ToNv12();
                });
                look.Clip?.Drop();
                for (int i = 0; i < n; i++) w.WriteVideo(slots[i].Nv12, f0 + i);
                heard = WriteAudio(w, parts, heard, Math.Min(total, (long)(f0 + n) * (int)Studio.OutRate / Fps));
                Progress(0.1 + 0.9 * (f0 + n) / frames);
            }
            WriteAudio(w, parts, heard, total);
            w.Finish();
        }
        finally { foreach (Frame f in slots) f.Dispose(); }
        return total / Studio.OutRate;
    }

    // Samples [from, to) of the chapters' audio as 16-bit PCM, a second at a time; returns to.
    private static long WriteAudio(Mp4Writer w, List<float[]> parts, long from, long to)
    {
        byte[] pcm = new byte[(int)Studio.OutRate * 2];
        while (from < to)
        {
            int n = (int)Math.Min((int)Studio.OutRate, to - from), p = 0;
            long at = from, first = 0;
            for (int i = 0; i < n; i++, at++)
            {
                while (at - first >= parts[p].Length) first += parts[p++].Length;
                short v = (short)Math.Round(Math.Clamp(parts[p][at - first], -1f, 1f) * 32767);
                pcm[2 * i] = (byte)v;
                pcm[2 * i + 1] = (byte)(v >> 8);
            }
            w.WriteAudio(pcm, from, n);
            from += n;
        }
        return from;
    }

    // The narration's level per frame for "pulse": quick to rise, slower to fall, near 0.5 for speech at -19 LUFS.
    private static float[] Levels(List<float[]> parts, int frames)
    {
        double[] sum = new double[frames];
        int[] count = new int[frames];
        long k = 0;
        foreach (float[] p in parts)
            foreach (float x in p)
            {
                int f = (int)(k++ * Fps / (int)Studio.OutRate);
                if (f < frames) { sum[f] += x * x; count[f]++; }
            }
        float[] lv = new float[frames];
        float last = 0;
        for (int f = 0; f < frames; f++) lv[f] = last = Math.Max(Math.Min(1, (float)Math.Sqrt(sum[f] / Math.Max(1, count[f])) * 5), last * 0.85f);
        return lv;
    }

    /// <summary>The page's caption lines on the video's timeline. A line's times are seconds into its
    /// item's recording ("item" counts the items of all chapters in order), so they move with the item's
    /// start and shrink by its rate and the book's speed.</summary>
    internal static List<Caption> Captions(JsonObject o, IReadOnlyList<double> starts, IReadOnlyList<double> scales)
    {
        List<Caption> list = new();
        foreach (JsonObject l in JsonUtil.Objs(o, "captionLines"))
        {
            int item = (int)JsonUtil.D(l, "item", -1);
            if (item < 0 || item >= starts.Count || double.IsNaN(starts[item])) continue;
            double at = starts[item], k = scales[item];
            var timed = (l["words"] as JsonArray ?? new JsonArray()).OfType<JsonArray>().Where(a => a.Count >= 2)
                .Select(a => (Word: a[0]?.ToString() ?? "", At: at + Num(a[1]) / k)).ToList();
            string[] words = Tokens(JsonUtil.S(l, "text"));
            list.Add(Line(words.Length > 0 ? words : timed.Select(x => x.Word).ToArray(), timed, at + JsonUtil.D(l, "b") / k, at + JsonUtil.D(l, "e") / k));
        }
        return list.OrderBy(c => c.Start).ToList();
    }

    /// <summary>Each word of the text lights at the time of the timed word it matches (in order, letters
    /// and digits compared, up to two timed words the text lacks skipped). An unmatched first word lights
    /// at the line's start; any other at an even share of the time between its matched neighbours, the
    /// line's end closing the last run.</summary>
    internal static Caption Line(string[] words, IReadOnlyList<(string Word, double At)> timed, double start, double end)
    {
        double[] at = new double[words.Length];
        bool[] known = new bool[words.Length];
        for (int i = 0, j = 0; i < words.Length; i++)
            for (int m = j; m < Math.Min(timed.Count, j + 3); m++)
                if (Key(timed[m].Word) == Key(words[i])) { (at[i], known[i], j) = (timed[m].At, true, m + 1); break; }
        if (words.Length > 0 && !known[0]) (at[0], known[0]) = (start, true);
        for (int i = 1; i < words.Length; i++)
        {
            if (known[i]) continue;
            int next = i;
            while (next < words.Length && !known[next]) next++;
            double a = at[i - 1], z = next < words.Length ? at[next] : end;
            for (int m = i; m < next; m++) at[m] = a + (z - a) * (m - i + 1) / (next - i + 1);
            i = next;
        }
        return new Caption(start, end, words, at);
    }

    /// <summary>The caption shown at t (captions sorted by start): the latest line begun by then, while it
    /// lasts; -1 between lines.</summary>
    internal static int Showing(List<Caption> caps, double t)
    {
        int lo = 0, hi = caps.Count - 1, found = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (caps[mid].Start <= t) (found, lo) = (mid, mid + 1); else hi = mid - 1;
        }
        return found >= 0 && t < caps[found].End ? found : -1;
    }

    /// <summary>How many of the caption's words are lit at t.</summary>
    internal static int Lit(Caption c, double t) => c.At.Count(a => a <= t);

    /// <summary>The frame for a size ("16:9", "9:16", "1:1") and quality (the short side: "720", "1080"); H.264 wants even sides.</summary>
    internal static (int W, int H) SizeOf(string size, string quality)
    {
        int q = int.TryParse(new string(quality.Where(char.IsDigit).ToArray()), out int v) ? Math.Min(2160, Math.Max(144, v)) : 1080;
        int s = q / 2 * 2, l = (int)Math.Round(q * 16 / 9.0 / 2) * 2;
        return size switch { "9:16" => (s, l), "1:1" => (s, s), _ => (l, s) };
    }

    private static string[] Tokens(string text) => text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    private static string Key(string w) => new string(w.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    private static double Num(JsonNode? n) => double.TryParse(n?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
    private static Backdrops.Theme ThemeOf(string name) => Backdrops.Themes.TryGetValue(name, out var t) ? t : Backdrops.Themes["tangerine"];

    private static SKImage? Picture(string path)
    {
        if (path.Length == 0) return null;
        using SKBitmap? b = Images.Load(path);
        return b == null ? null : SKImage.FromBitmap(b);
    }

    private static byte[] Jpeg(SKBitmap b, int quality)
    {
        using SKData d = b.Encode(SKEncodedImageFormat.Jpeg, quality);
        return d.ToArray();
    }

    // Backdrops draws with y pointing up.
    private static void Backdrop(SKCanvas c, string design, Backdrops.Theme theme, int w, int h, double t, float level, SKImage? cover)
    {
        c.Save();
        c.Translate(0, h);
        c.Scale(1, -1);
        Backdrops.Draw(design, theme, c, w, h, t, level, cover);
        c.Restore();
    }

    private void Progress(double p)
    {
        int n = (int)(p * 100);
        if (n == _percent) return;
        _percent = n;
        Send(new JsonObject { ["event"] = "video", ["state"] = "progress", ["progress"] = Math.Round(p, 3) });
    }

    private void Send(JsonObject o) => Ui.Post(() => OnEvent?.Invoke(o));

    // Everything a frame is drawn from, prepared once and then only read by the rendering threads.
    private sealed class Look : IDisposable
    {
        internal readonly int W, H;
        internal readonly string Design, Style;
        internal readonly Backdrops.Theme Theme;
        internal readonly SKImage? Cover;
        internal readonly Clip? Clip;
        internal List<Caption> Captions = new();
        private readonly List<Block?> _blocks = new();
        private readonly Block? _title, _subtitle;
        private readonly SKColor _ink, _sub;

        internal Look(JsonObject o)
        {
            (W, H) = SizeOf(JsonUtil.S(o, "size"), JsonUtil.S(o, "quality"));
            Theme = ThemeOf(JsonUtil.S(o, "theme"));
            Design = JsonUtil.S(o, "design");
            Style = JsonUtil.S(o, "capStyle");
            // A chosen picture shows through the cover design in the cover's place; a chosen video's own
            // pictures fill the frame.
            string own = JsonUtil.S(o, "backdrop");
            if (own.Length > 0 && (Cover = Picture(own)) == null) Clip = new Clip(own);
            if (Cover != null) Design = "cover";
            else Cover = Picture(JsonUtil.S(o, "cover"));
            // The paper design is light: its title is dark and has no shadow.
            (_ink, _sub) = Design == "paper" && Clip == null ? (Backdrops.Rgb(0.2, 0.14, 0.08), Theme.A) : (Theme.Ink, Theme.Accent);
            // The cover's card leaves less room above it for the title.
            float m = Math.Min(W, H) * (Design == "cover" && Cover != null ? 0.7f : 1);
            _title = Block.Of(Tokens(JsonUtil.S(o, "title")), m * 0.075f, W * 0.86f, 2, false);
            _subtitle = Block.Of(Tokens(JsonUtil.S(o, "subtitle")), m * 0.048f, W * 0.86f, 1, false);
        }

        internal void Lay(List<Caption> caps)
        {
            float m = Math.Min(W, H);
            Captions = caps;
            foreach (Caption c in caps)
                _blocks.Add(Style == "big" ? Block.Of(c.Words, m * 0.15f, W * 0.9f, 1, true) : Block.Of(c.Words, m * 0.058f, W * 0.86f, 3, false));
        }

        internal void Render(Frame f, double t, float level, SKImage? pic, int caption)
        {
            SKCanvas c = f.Canvas;
            c.Clear(SKColors.Black);
            if (pic != null)
            {
                float s = Math.Max((float)W / pic.Width, (float)H / pic.Height), pw = pic.Width * s, ph = pic.Height * s;
                SKRect r = SKRect.Create((W - pw) / 2, (H - ph) / 2, pw, ph);
                if (Clip!.UpsideDown) Backdrops.DrawUpright(c, pic, r, null);
                else c.DrawImage(pic, r, new SKSamplingOptions(SKFilterMode.Linear));
                // dimmed a little so the words stay readable on any video
                using SKPaint dim = new() { Color = SKColors.Black.WithAlpha(70) };
                c.DrawRect(0, 0, W, H, dim);
            }
            else Backdrop(c, Design, Theme, W, H, t, level, Cover);

            float m = Math.Min(W, H), shadow = _ink == Theme.Ink ? m * 0.004f : 0, top = H * (Design == "cover" && Cover != null ? 0.03f : 0.07f);
            _title?.Draw(c, (W - _title.MaxW) / 2, top, _ => _ink, shadow);
            _subtitle?.Draw(c, (W - _subtitle.MaxW) / 2, top + (_title?.Height ?? 0), _ => _sub, shadow);
            if (caption < 0 || _blocks[caption] is not Block b) return;
            int lit = Lit(Captions[caption], t);
            if (Style == "big")
            {
                // one word at a time, large, in the lower middle
                if (lit > 0) b.Draw(c, (W - b.MaxW) / 2, H * 0.78f - b.Height / 2, i => i == lit - 1 ? Theme.Accent : null, m * 0.006f);
                return;
            }
            float y = H * (H > W ? 0.8f : 0.9f) - b.Height, pad = b.Size * 0.35f, x0 = (W - b.MaxW) / 2;
            // the band spans the letters, from the capitals' tops to the descenders
            using (SKPaint band = new() { IsAntialias = true, Color = SKColors.Black.WithAlpha(150) })
                c.DrawRoundRect(new SKRect(x0 + b.Left - pad, y + b.Size * 0.23f - pad, x0 + b.Right + pad, y + b.Height - b.Size * 0.13f + pad), pad, pad, band);
            // karaoke: spoken words white, the word being said in the accent, the rest dimmed
            bool karaoke = Style == "karaoke";
            b.Draw(c, x0, y, i => !karaoke || i < lit - 1 ? Theme.Ink : i == lit - 1 ? Theme.Accent : Theme.Ink.WithAlpha(140), 0);
        }

        public void Dispose()
        {
            foreach (Block? b in _blocks) b?.Dispose();
            _title?.Dispose();
            _subtitle?.Dispose();
            Cover?.Dispose();
            Clip?.Dispose();
        }
    }

    // Words shaped once (HarfBuzz joins Arabic letters) and set in centred rows, right to left for
    // Arabic or Hebrew text; stacked, every word sits alone at the same place.
    private sealed class Block : IDisposable
    {
        private static readonly SKTypeface Face = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold);
        private static readonly Dictionary<SKTypeface, SKShaper> Shapers = new();
        private readonly List<(SKTextBlob Blob, float X, float Y)> _words = new();
        internal float MaxW, Size, Height, Left = float.MaxValue, Right;

        internal static Block? Of(string[] words, float size, float maxW, int rows, bool stacked)
        {
            if (words.Length == 0) return null;
            bool rtl = words.SelectMany(w => w).FirstOrDefault(char.IsLetter) is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF';
            while (true)
            {
                var shaped = words.Select(w => Shape(w, size)).ToList();
                float space = size * 0.28f, rowH = size * 1.3f;
                // rows of word indexes, filled greedily
                List<List<int>> lines = [[]];
                float used = 0;
                for (int i = 0; i < shaped.Count && !stacked; i++)
                {
                    float need = (lines[^1].Count > 0 ? space : 0) + shaped[i].Width;
                    if (lines[^1].Count > 0 && used + need > maxW) { lines.Add([]); (used, need) = (0, shaped[i].Width); }
                    lines[^1].Add(i);
                    used += need;
                }
                // too many rows or a word too wide: smaller type
                if ((lines.Count > rows || shaped.Any(x => x.Width > maxW)) && size > 8)
                {
                    foreach (var x in shaped) x.Blob.Dispose();
                    size *= 0.88f;
                    continue;
                }
                Block b = new() { MaxW = maxW, Size = size, Height = lines.Count * rowH };
                if (stacked) foreach (var x in shaped) b.Add(x.Blob, (maxW - x.Width) / 2, size, x.Width);
                for (int r = 0; r < lines.Count && !stacked; r++)
                {
                    float width = lines[r].Sum(i => shaped[i].Width) + space * (lines[r].Count - 1), x = (maxW - width) / 2, y = r * rowH + size * 0.95f;
                    foreach (int i in lines[r])
                    {
                        b.Add(shaped[i].Blob, rtl ? x + width - shaped[i].Width : x, y, shaped[i].Width);
                        width -= shaped[i].Width + space;
                        if (!rtl) x += shaped[i].Width + space;
                    }
                }
                return b;
            }
        }

        private void Add(SKTextBlob blob, float x, float y, float width)
        {
            _words.Add((blob, x, y));
            (Left, Right) = (Math.Min(Left, x), Math.Max(Right, x + width));
        }

        private static (SKTextBlob Blob, float Width) Shape(string word, float size)
        {
            // A word in a script the UI font lacks gets a font that has it.
            int ch = word.FirstOrDefault(char.IsLetter);
            SKTypeface face = ch == 0 || Face.ContainsGlyph(ch) ? Face : SKFontManager.Default.MatchCharacter(Face.FamilyName, SKFontStyle.Bold, null, ch) ?? Face;
            lock (Shapers)
            {
                if (!Shapers.TryGetValue(face, out SKShaper shaper)) Shapers[face] = shaper = new SKShaper(face);
                using SKFont font = new(face, size);
                SKShaper.Result r = shaper.Shape(word, font);
                using SKTextBlobBuilder builder = new();
                builder.AddPositionedRun(r.Codepoints.Select(g => (ushort)g).ToArray(), font, r.Points);
                return (builder.Build(), r.Width);
            }
        }

        internal void Draw(SKCanvas c, float x0, float y0, Func<int, SKColor?> color, float shadow)
        {
            using SKPaint p = new() { IsAntialias = true };
            for (int i = 0; i < _words.Count; i++)
            {
                if (color(i) is not SKColor col) continue;
                var (blob, x, y) = _words[i];
                if (shadow > 0)
                {
                    p.Color = SKColors.Black.WithAlpha((byte)(col.Alpha * 0.45));
                    c.DrawText(blob, x0 + x + shadow, y0 + y + shadow, p);
                }
                p.Color = col;
                c.DrawText(blob, x0 + x, y0 + y, p);
            }
        }

        public void Dispose() { foreach (var w in _words) w.Blob.Dispose(); }
    }

    // One picture being drawn, and the NV12 bytes it becomes.
    private sealed class Frame : IDisposable
    {
        internal readonly SKBitmap Bitmap;
        internal readonly SKCanvas Canvas;
        internal readonly byte[] Nv12;

        internal Frame(int w, int h)
        {
            Bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
            Canvas = new SKCanvas(Bitmap);
            Nv12 = new byte[w * h * 3 / 2];
        }

        // BT.601 studio range, as the H.264 encoder reads untagged NV12; chroma from each 2×2 block's average.
        internal unsafe void ToNv12()
        {
            Canvas.Flush();
            int w = Bitmap.Width, h = Bitmap.Height, rb = Bitmap.RowBytes;
            byte* px = (byte*)Bitmap.GetPixels();
            fixed (byte* o = Nv12)
            {
                for (int y = 0; y < h; y++)
                {
                    byte* r = px + y * rb, l = o + y * w;
                    for (int x = 0; x < w; x++, r += 4) l[x] = (byte)(((66 * r[0] + 129 * r[1] + 25 * r[2] + 128) >> 8) + 16);
                }
                byte* uv = o + w * h;
                for (int y = 0; y < h; y += 2)
                {
                    byte* a = px + y * rb, b = a + rb;
                    for (int x = 0; x < w; x += 2, a += 8, b += 8, uv += 2)
                    {
                        int R = a[0] + a[4] + b[0] + b[4], G = a[1] + a[5] + b[1] + b[5], B = a[2] + a[6] + b[2] + b[6];
                        uv[0] = (byte)(((-38 * R - 74 * G + 112 * B + 512) >> 10) + 128);
                        uv[1] = (byte)(((112 * R - 94 * G - 18 * B + 512) >> 10) + 128);
                    }
                }
            }
        }

        public void Dispose() { Canvas.Dispose(); Bitmap.Dispose(); }
    }

    // A chosen video's pictures in order through Media Foundation's source reader, begun again at its
    // end, so a short clip loops under a long book.
    private sealed class Clip : IDisposable
    {
        private const int First = MediaFoundationInterop.MF_SOURCE_READER_FIRST_VIDEO_STREAM;
        private readonly string _path;
        private IMFSourceReader _r;
        private int _w, _h, _stride;
        private double _offset, _end, _nextAt, _step = 1.0 / Fps;
        private SKImage? _cur, _next;
        private readonly List<SKImage> _old = new();

        internal Clip(string path) { _path = path; Open(); }

        // A negative stride: rows bottom-up in the buffer.
        internal bool UpsideDown => _stride < 0;

        private void Open()
        {
            IMFAttributes a = MediaFoundationApi.CreateAttributes(1);
            a.SetUINT32(Mp4Writer.VideoProcessing, 1);   // the reader decodes and converts to RGB32
            MediaFoundationInterop.MFCreateSourceReaderFromURL(_path, a, out _r);
            Mp4Writer.Release(a);
            _r.SetStreamSelection(MediaFoundationInterop.MF_SOURCE_READER_ALL_STREAMS, false);
            _r.SetStreamSelection(First, true);
            IMFMediaType t = MediaFoundationApi.CreateMediaType();
            t.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Video);
            t.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, Mp4Writer.Rgb32);
            _r.SetCurrentMediaType(First, IntPtr.Zero, t);
            Mp4Writer.Release(t);
            _r.GetCurrentMediaType(First, out t);
            t.GetUINT64(Mp4Writer.FrameSize, out long size);
            (_w, _h) = ((int)(size >> 32), (int)size);
            try { t.GetUINT32(Mp4Writer.Stride, out _stride); } catch (COMException) { _stride = _w * 4; }
            Mp4Writer.Release(t);
        }

        // The next picture and its time in the clip, or null at the clip's end.
        private SKImage? Read(out double at)
        {
            while (true)
            {
                _r.ReadSample(First, 0, out _, out MF_SOURCE_READER_FLAG flags, out ulong ts, out IMFSample s);
                at = ts / 1e7;
                if ((flags & MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM) != 0) { Mp4Writer.Release(s); return null; }
                if (s == null) continue;   // a gap in the stream, no picture
                s.ConvertToContiguousBuffer(out IMFMediaBuffer b);
                try
                {
                    b.Lock(out IntPtr p, out _, out _);
                    try { return SKImage.FromPixelCopy(new SKImageInfo(_w, _h, SKColorType.Bgra8888, SKAlphaType.Opaque), p, Math.Abs(_stride)); }
                    finally { b.Unlock(); }
                }
                finally { Mp4Writer.Release(b); Mp4Writer.Release(s); }
            }
        }

        /// <summary>The clip's picture showing t seconds into the video.</summary>
        internal SKImage At(double t)
        {
            while (true)
            {
                if (_next == null)
                {
                    double before = _nextAt;
                    _next = Read(out double at);
                    if (_next == null)
                    {
                        Mp4Writer.Release(_r);
                        (_offset, _r) = (_end, null);
                        Open();
                        _next = Read(out at) ?? throw new InvalidDataException("the backdrop video has no pictures");
                    }
                    _nextAt = _offset + at;
                    if (_nextAt > before) _step = _nextAt - before;
                    _end = _nextAt + _step;
                }
                if (_cur != null && _nextAt > t) return _cur;
                if (_cur != null) _old.Add(_cur);
                (_cur, _next) = (_next, null);
            }
        }

        // Pictures passed over are freed once the frames drawn from them are done.
        internal void Drop() { foreach (SKImage i in _old) i.Dispose(); _old.Clear(); }

        public void Dispose()
        {
            Drop();
            _cur?.Dispose();
            _next?.Dispose();
            Mp4Writer.Release(_r);
        }
    }
}

using System.Diagnostics;
using System.Text.Json.Nodes;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using WinForms = System.Windows.Forms;

namespace SelnoLor;

/// <summary>Audiobook Studio — one complete book: ordered chapters, each a list
/// of audio passages with gaps between. Export joins them into one finished file
/// (m4b by default, or MP3, FLAC or WAV), or writes one file per chapter, with
/// the music bed and ambience mixed in.</summary>
internal sealed partial class Studio
{
    internal static readonly Studio Shared = new();
    internal Action<JsonObject>? OnEvent;

    internal sealed record Item(
        string Path, double GapMs, float Rate, float Pitch, double GainDB, double OverlapMs,
        bool Tidy = false, float Warmth = 0, float Clarity = 0, bool KeepGaps = false);
    internal sealed record Chapter(string Title, List<Item> Items);

    // One export at a time, so a second export can't clobber the first.
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Previews run one at a time as well, in the order they were submitted.
    private readonly SemaphoreSlim _listenGate = new(1, 1);
    private static readonly Dictionary<string, float[]> Beds = new();

    internal sealed class Settings
    {
        public float Speed = 1f; public Tone? Tone;
        public double Loudness = -19, Ceiling = -3;
        public string? MusicPath; public double MusicDB = -24, DuckDB = -9, FadeIn = 3, FadeOut = 4;
        public double HeadMs = 700, TailMs = 2000;
        public string? AmbPath; public double AmbDB = -26, AmbFadeIn = 3, AmbFadeOut = 4;
    }

    internal static (Settings, List<Chapter>) Parse(JsonObject o)
    {
        var s = new Settings { Speed = (float)JsonUtil.D(o, "speed", 1) };
        if (o["tone"] is JsonObject tn)
            s.Tone = new Tone
            {
                Warmth = (float)JsonUtil.D(tn, "warmth"),
                Clarity = (float)JsonUtil.D(tn, "clarity"),
                Room = (float)JsonUtil.D(tn, "room")
            };
        s.Loudness = JsonUtil.D(o, "loudness", -19);
        s.Ceiling = JsonUtil.D(o, "ceiling", -3);
        if (o["music"] is JsonObject m && JsonUtil.S(m, "path").Length > 0)
        {
            s.MusicPath = JsonUtil.S(m, "path"); s.MusicDB = JsonUtil.D(m, "volumeDB", -24);
            s.DuckDB = JsonUtil.D(m, "duckDB", -9);
            s.FadeIn = JsonUtil.D(m, "fadeIn", 3); s.FadeOut = JsonUtil.D(m, "fadeOut", 4);
        }
        // ambient room tone, bridging the gaps underneath everything
        if (o["ambience"] is JsonObject amb && JsonUtil.S(amb, "path").Length > 0)
        {
            s.AmbPath = JsonUtil.S(amb, "path");
            s.AmbDB = JsonUtil.D(amb, "volumeDB", -26);
            s.AmbFadeIn = JsonUtil.D(amb, "fadeIn", 3);
            s.AmbFadeOut = JsonUtil.D(amb, "fadeOut", 4);
        }
        if (o["headMs"] is not null) s.HeadMs = JsonUtil.D(o, "headMs", 700);
        if (o["tailMs"] is not null) s.TailMs = JsonUtil.D(o, "tailMs", 2000);
        var chapters = JsonUtil.Objs(o, "chapters").Select(c => new Chapter(
            JsonUtil.S(c, "title"),
            JsonUtil.Objs(c, "items").Select(i => new Item(
                JsonUtil.S(i, "path"), JsonUtil.D(i, "gapMs", 400),
                (float)JsonUtil.D(i, "rate", 1), (float)JsonUtil.D(i, "pitch"),
                JsonUtil.D(i, "gainDB"), JsonUtil.D(i, "overlapMs"),
                JsonUtil.B(i, "tidy"), (float)JsonUtil.D(i, "warmth"),
                (float)JsonUtil.D(i, "clarity"), JsonUtil.B(i, "keepGaps"))).ToList())).ToList();
        return (s, chapters);
    }

    /// <summary>The ambient bed, read once and held, so rebuilding a chapter
    /// while its settings are dialled in doesn't reload it every time. Capped
    /// small because a full night of ambience is several hundred megabytes.</summary>
    internal static float[]? CachedBed(string p, double rate)
    {
        lock (Beds)
        {
            // The read happens inside the lock, so callers asking for the same path at once decode
            // it only once.
            if (Beds.TryGetValue(p, out var hit)) return hit;
            float[] a;
            try { a = AudioIO.Read(p, rate); }
            catch (Exception) { return null; }
            // Up to five beds are held. Adding a sixth clears the whole cache. A failed read is
            // never cached, so it is retried on the next call.
            if (Beds.Count > 4) Beds.Clear();
            Beds[p] = a;
            return a;
        }
    }

    /// <summary>Told by the frontend the moment anything changes that would make
    /// a queued export irrelevant: every request submitted so far counts as
    /// cancelled, and each one checks that before and while it runs.</summary>
    internal void Cancel() { _cancelled = true; Interlocked.Exchange(ref _cancelledUpTo, Interlocked.Read(ref _submitted)); }

    /// <summary>One chapter, rendered and leveled to its own targets, with the
    /// music bed and ambience mixed under it. Item start times are measured on
    /// the parts themselves and offset by the head silence.</summary>
    internal (float[] Audio, List<double> Starts) ChapterAudioMarked(
        Chapter ch, Settings s, float[]? bed, Func<bool>? stop = null)
    {
        // The caller's stop predicate is checked between items, so a cancelled
        // run doesn't go on decoding and rendering the rest of the chapter.
        stop ??= () => _cancelled;
        const double rate = 44100;
        var parts = new List<float>();
        var slots = new List<double>();
        int gap = 0;
        foreach (var it in ch.Items)
        {
            // A stopped render also returns an empty pair, which callers skip like an empty
            // chapter.
            if (stop()) return ([], []);
            float[] x;
            // A passage that can't be read fails the whole render, naming the file, rather than
            // leaving its narration out of a book that reports done.
            try { x = AudioIO.Read(it.Path, rate); }
            catch (Exception e) { throw new IOException(Path.GetFileName(it.Path) + ": " + e.Message, e); }
            if (it.Tidy) x = DSP.Tidy(x, rate, !it.KeepGaps);   // mouth noises before anything else
            if (Math.Abs(it.GainDB) > 0.05) DSP.Gain(x, it.GainDB);
            // Room is always 0 per item. Room applies only through the chapter-level tone.
            var tone = new Tone { Warmth = it.Warmth, Clarity = it.Clarity, Room = 0 };
            if (Math.Abs(it.Rate - 1) > 0.001 || Math.Abs(it.Pitch) > 0.5 || !tone.IsFlat)
                x = DSP.Render(x, rate, it.Rate, it.Pitch, tone);
            // A negative gap counts as none. 400 ms is 17640 samples.
            int pad = (int)(Math.Max(0, it.GapMs) / 1000.0 * rate);
            if (it.OverlapMs > 0 && parts.Count > 0)
            {
                // Overlap is measured back from the end of the previous item's audio, not from the
                // end of its trailing gap, so `gap` (the previous pad) is stepped over first.
                // Example: a 400 ms gap is 17640 samples and a 200 ms overlap is 8820, so this
                // item starts 26460 samples before the current end. It is clamped at 0.
                int at = Math.Max(0, parts.Count - gap - (int)(it.OverlapMs / 1000.0 * rate));
                while (parts.Count < at + x.Length) parts.Add(0);
                for (int k = 0; k < x.Length; k++) parts[at + k] += x[k];
                slots.Add(at);
                parts.AddRange(new float[pad]);
            }
            else { slots.Add(parts.Count); parts.AddRange(x); parts.AddRange(new float[pad]); }
            gap = pad;
        }
        // No items: an empty pair. Callers treat empty audio as nothing to add.
        if (parts.Count == 0) return ([], []);
        // The whole chapter is mastered at the output rate.
        // Marks are measured before the speed stage and scaled by it afterwards. Example: an item
        // 88200 samples in (2 s) at speed 1.25 with a 700 ms head lands at 0.7 + 1.6 = 2.3 s. The
        // 0.25 floor keeps the division finite for a zero or negative speed.
        var marks = slots.Select(m => s.HeadMs / 1000.0 + m / rate / Math.Max(0.25, s.Speed)).ToList();
        var chapter = AudioIO.Resample(parts.ToArray(), rate, OutRate);
        chapter = DSP.Render(chapter, OutRate, s.Speed, 0, s.Tone ?? default);
        if (bed is { Length: > 0 })
            chapter = DSP.MixBed(chapter, bed, OutRate, s.MusicDB, s.DuckDB, s.FadeIn, s.FadeOut);
        // and the ambience rides under the narration too, ducked less than the music
        if (s.AmbPath != null)
        {
            var amb = CachedBed(s.AmbPath, OutRate);
            if (amb is { Length: > 0 })
                chapter = DSP.MixBed(chapter, amb, OutRate, s.AmbDB, -4, s.AmbFadeIn, s.AmbFadeOut);
        }
        var lu = DSP.Loudness(chapter, OutRate);
        // Near-silent output (−69 or lower) is not gained up to the target. Otherwise: target −19
        // and measured −25 give +6 dB.
        if (lu > -69) DSP.Gain(chapter, s.Loudness - lu);
        // Limiting comes after the loudness gain, so that gain can't push peaks past the ceiling.
        DSP.Limit(chapter, OutRate, s.Ceiling);
        int head = (int)(s.HeadMs / 1000.0 * OutRate);
        int tail = (int)(s.TailMs / 1000.0 * OutRate);
        // Head and tail silence are added after leveling, so they don't lower the measured
        // loudness. The marks already include HeadMs.
        var padded = new float[head + chapter.Length + tail];
        Array.Copy(chapter, 0, padded, head, chapter.Length);
        return (padded, marks);
    }

    /// <summary>
    /// Music is decoded for each preview and export, not cached like ambience. An unreadable file
    /// means no music, with no error.
    /// </summary>
    private static float[]? Bed(Settings s)
    {
        if (s.MusicPath == null) return null;
        try { return AudioIO.Read(s.MusicPath, OutRate); } catch (Exception) { return null; }
    }

    /// <summary>Request counters. Every preview and export takes a number; Cancel
    /// marks everything submitted so far as cancelled, and a preview gives way as
    /// soon as a newer preview has been requested, so an older one can never
    /// finish after a newer one and point the player at a stale file.</summary>
    private long _submitted, _cancelledUpTo;
    private long _latestPreview;

    /// <summary>Stamped before the queue is entered precisely because the entry wait is
    /// the whole vulnerability. CAS, because two tasks, neither behind the gate, can
    /// submit at once and the later submission must never be the one that loses.</summary>
    internal void Preview(JsonObject o, string path, string token)
    {
        long my = Interlocked.Increment(ref _submitted);
        long seen;
        do seen = Interlocked.Read(ref _latestPreview);
        while (my > seen && Interlocked.CompareExchange(ref _latestPreview, my, seen) != seen);
        // This stop looks only at newer previews.
        Func<bool> stop = () => my < Interlocked.Read(ref _latestPreview);
        // Returns at once. The result arrives only as a preview event carrying the token.
        Task.Run(async () =>
        {
            await _listenGate.WaitAsync();
            try
            {
                // Checked after the gate is taken, so previews that queued behind a newer one
                // finish without rendering.
                if (stop())
                {
                    Send(new JsonObject { ["event"] = "preview", ["state"] = "cancelled", ["token"] = token });
                    return;
                }
                var sw = Stopwatch.StartNew();
                // Each chapter's start and each item's mark, in seconds into the preview.
                var all = new List<float>();
                var starts = new JsonArray();
                var marks = new JsonArray();
                bool ok = false;
                try
                {
                    var (s, chapters) = Parse(o);
                    var bed = Bed(s);
                    foreach (var c in chapters)
                    {
                        if (stop()) break;
                        // The chapter start is the sample count before this chapter's audio is
                        // added.
                        double at = all.Count / OutRate;
                        starts.Add(at);
                        var (au, pm) = ChapterAudioMarked(c, s, bed, stop);
                        // item marks come from the chapter render, offset by where the chapter starts
                        foreach (double m in pm) marks.Add(m + at);
                        all.AddRange(au);
                    }
                    if (!stop() && all.Count > 0)
                    { AudioIO.WriteWav(all.ToArray(), OutRate, path, 16); ok = true; }
                }
                catch (Exception) { ok = false; }
                // Re-read: a newer request may have arrived while this one was being written.
                bool cancelled = stop();
                Send(new JsonObject
                {
                    ["event"] = "preview", ["state"] = ok ? "done" : cancelled ? "cancelled" : "error",
                    ["token"] = token, ["path"] = path,
                    ["seconds"] = all.Count / OutRate, ["starts"] = starts, ["marks"] = marks,
                    ["ms"] = sw.ElapsedMilliseconds
                });
            }
            finally { _listenGate.Release(); }
        });
    }

    internal void Export(JsonObject o, string outPath)
    {
        long my = Interlocked.Increment(ref _submitted);
        // Previews and exports share the `_submitted` numbering. Any Cancel taken after this
        // submission stops it.
        Func<bool> stop = () => my <= Interlocked.Read(ref _cancelledUpTo);
        Task.Run(async () =>
        {
            await _gate.WaitAsync();
            try
            {
                if (stop())
                {
                    Send(new JsonObject { ["event"] = "export", ["state"] = "cancelled" });
                    return;
                }
                ExportNow(o, outPath, stop);
            }
            finally { _gate.Release(); }
        });
    }

    private void ExportNow(JsonObject o, string outPath, Func<bool> stop)
    {
        // Cleared again in the finally block, whatever happens.
        Busy.Set("export", true);
        bool perChapter = JsonUtil.B(o, "perChapter");
        var sw = Stopwatch.StartNew();
        var files = new JsonArray();
        PcmSpool? spool = null;
        long frames = 0;
        string? err = null;
        bool full = false;
        try
        {
            var (s, chapters) = Parse(o);
            string fmt = JsonUtil.S(o, "format").Length > 0 ? JsonUtil.S(o, "format") : "m4b";
            // The bitrate defaults to 192 kbps for MP3 and 96 for everything else.
            int kbps = (int)JsonUtil.D(o, "kbps", fmt == "mp3" ? 192 : 96);
            var meta = MetaOf(o);
            var bed = Bed(s);
            // Chapter starts in seconds, from the frames spooled before each chapter.
            var marks = new List<(string Title, double At)>();
            for (int i = 0; i < chapters.Count; i++)
            {
                // Re-checked per chapter, so a cancelled export stops between
                // chapters instead of rendering and encoding the rest.
                if (stop()) break;
                Send(new JsonObject
                {
                    ["event"] = "export", ["state"] = "progress",
                    ["progress"] = (double)i / Math.Max(1, chapters.Count) * 0.9, ["chapter"] = i
                });
                var c = chapters[i];
                var (au, _) = ChapterAudioMarked(c, s, bed, stop);
                // An empty chapter gets no file and no mark. Per-chapter numbering still uses its
                // index, so numbers skip.
                if (au.Length == 0) continue;
                if (perChapter)
                {
                    // Title fallback order: chapter title, then book title, then "Chapter". It is
                    // prefixed with a two-digit position, e.g. "03 Night Train".
                    string title = $"{i + 1:00} {SafeName(c.Title.Length == 0 ? meta.Title.Length == 0 ? "Chapter" : meta.Title : c.Title)}";
                    string p = Path.Combine(outPath, title + "." + fmt);
                    try
                    {
                        Write(au, fmt, p, kbps, [(c.Title, 0)], meta, i + 1);
                        files.Add(p);
                    }
                    catch (Exception e)
                    {
                        // Stop at the first chapter that can't be written; the
                        // reason, and whether the disk was full, go back to the UI.
                        err = e.Message;
                        full = PcmSpool.IsDiskFull(e);
                        break;
                    }
                }
                else
                {
                    // An untitled chapter is marked with its 1-based number. Its time is the
                    // samples spooled before it.
                    marks.Add((c.Title.Length == 0 ? (i + 1).ToString() : c.Title, frames / OutRate));
                    // The spool is created only once a chapter has produced audio.
                    spool ??= new PcmSpool(fmt == "wav" || fmt == "flac");
                    spool.Add(au); frames += au.Length;
                }
            }
            // The single file is written only when not cancelled, with no error so far and
            // something spooled.
            if (!perChapter && !stop() && err == null && frames > 0 && spool != null)
            {
                Send(new JsonObject { ["event"] = "export", ["state"] = "progress", ["progress"] = 0.92, ["chapter"] = chapters.Count });
                try { Write(spool, fmt, outPath, kbps, marks, meta); files.Add(outPath); }
                catch (Exception we) { err = we.Message; full = PcmSpool.IsDiskFull(we); }
            }
        }
        catch (Exception e) { err ??= e.Message; full |= PcmSpool.IsDiskFull(e); }
        finally { spool?.Dispose(); Busy.Set("export", false); }
        // A cancelled run reports as cancelled rather than as an error.
        if (stop())
        {
            Send(new JsonObject { ["event"] = "export", ["state"] = "cancelled" });
            return;
        }
        // A run that wrote nothing, with no exception, still reports an error.
        if (err != null || files.Count == 0)
        {
            var fail = new JsonObject { ["event"] = "export", ["state"] = "error", ["error"] = err ?? "nothing to export" };
            if (full) fail["reason"] = "space";
            Send(fail);
            return;
        }
        Send(new JsonObject
        {
            ["event"] = "export", ["state"] = "done", ["files"] = files, ["ms"] = sw.ElapsedMilliseconds,
            ["seconds"] = perChapter ? 0 : frames / OutRate
        });
    }

    /// <summary>Tags and cover art for the finished file, from the request's meta
    /// object. Anything not given stays empty.</summary>
    internal static Encode.Meta MetaOf(JsonObject o)
    {
        var m = new Encode.Meta();
        if (o["meta"] is JsonObject j)
        {
            m.Title = JsonUtil.S(j, "title");
            m.Author = JsonUtil.S(j, "author");
            m.Narrator = JsonUtil.S(j, "narrator");
            m.Year = JsonUtil.S(j, "year");
            // A cloned voice is disclosed in the file's comment tag.
            if (JsonUtil.B(j, "clonedVoice"))
                m.Comment = "Narrated with an AI voice made from a recording (cloned voice), using SelnoLor.";
            var cover = JsonUtil.S(j, "cover");
            // An unreadable cover is left unset without failing the export.
            if (cover.Length > 0) { try { m.Cover = File.ReadAllBytes(cover); } catch (Exception) { } }
        }
        return m;
    }

    private static void Write(float[] x, string fmt, string path, int kbps, List<(string, double)> chapters, Encode.Meta meta, int track)
        => Write(new[] { x }, fmt, path, kbps, chapters, meta, track);

    private static void Write(IReadOnlyList<float[]> x, string fmt, string path, int kbps, List<(string, double)> chapters, Encode.Meta meta, int track)
    {
        // WAV and FLAC take one joined array, at 24 bits for WAV. MP3 and AAC take the parts as a
        // list.
        if (fmt == "wav") { AudioIO.WriteWav(Joined(x), OutRate, path, 24); return; }
        if (fmt == "flac") { Encode.Flac(Joined(x), OutRate, path); return; }
        // Any other format string, m4b included, is encoded as AAC.
        if (fmt == "mp3") Encode.Mp3(x, OutRate, path, kbps, meta, track);
        else Encode.Aac(x, (int)OutRate, path, kbps, chapters, meta);
    }

    /// <summary>From a spool, so the whole book never has to sit in memory as one array.</summary>
    private static void Write(PcmSpool sp, string fmt, string path, int kbps, List<(string, double)> chapters, Encode.Meta meta)
    {
        if (fmt == "wav") AudioIO.WriteWav(sp, OutRate, path, 24);
        else if (fmt == "flac") FlacWriter.Write(sp, (int)OutRate, path);
        else if (fmt == "mp3") Encode.Mp3(sp, OutRate, path, kbps, meta, 0);
        else Encode.Aac(sp, (int)OutRate, path, kbps, chapters, meta);
    }

    private static float[] Joined(IReadOnlyList<float[]> parts)
    {
        // A single part is returned as it is, not copied.
        if (parts.Count == 1) return parts[0];
        // The length is summed as long, so the total can't overflow int while summing.
        var j = new float[parts.Sum(p => (long)p.Length)];
        long at = 0;
        foreach (var p in parts) { Array.Copy(p, 0, j, at, p.Length); at += p.Length; }
        return j;
    }

    /// <summary>Sample rate of everything rendered and written. Speed is a separate
    /// stage at the end of each chapter: rate is the voice, speed is the listener's choice.</summary>
    internal const double OutRate = 44100;

    internal static string SafeName(string s)
    {
        var bad = new[]
        {
            "/", "\\", ":", "?", "%", "*", "|", "\"", "<", ">", "\n", "\r", "\t"
        };
        var t = bad.Aggregate(s, (acc, ch) => acc.Replace(ch, " ")).Trim();
        // A name left empty after replacement becomes "Audiobook". Names are cut to 80 characters.
        return t.Length == 0 ? "Audiobook" : (t.Length > 80 ? t[..80] : t);
    }
    /// <summary>
    /// Events are posted to the UI thread, and `OnEvent` is read when the post runs.
    /// </summary>
    private void Send(JsonObject o) => Ui.Post(() => OnEvent?.Invoke(o));
}

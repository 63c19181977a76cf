namespace SelnoLor;

using System.Text.Json.Nodes;

/// <summary>Turns a project into an audiobook: per-item gap, rate and loudness,
/// chapter markers, head and tail.</summary>
internal sealed class Studio
{
    internal static readonly Studio Shared = new();

    /// <summary>Output rate: 44.1 kHz covers AAC and is still clean for speech.</summary>
    internal const double OutRate = 44_100;

    private volatile bool _cancelled;

    /// <summary>Ambience beds decoded and resampled once, keyed by path, so repeated
    /// renders don't decode the same file again.</summary>
    private static readonly Dictionary<string, float[]> Beds = new();

    internal Action<JsonObject>? OnEvent;

    private bool _busy;

    internal sealed record Item(
        string Path, double GapMs, float Rate, float Pitch, double GainDB, double OverlapMs,
        bool Tidy = false, float Warmth = 0, float Clarity = 0);

    internal sealed record Chapter(string Title, List<Item> Items);

    internal sealed class Settings
    {
        public float Speed = 1f;
        public Tone Tone = null!;
        public double Loudness = -19;
        public double Ceiling = -3;

        public string? MusicPath;
        public double MusicDB = -24, DuckDB = -9, FadeIn = 3, FadeOut = 4;

        public double HeadMs = 700, TailMs = 2000;

        public string? AmbPath;
        public double AmbDB = -26, AmbFadeIn = 3, AmbFadeOut = 4;
    }

    internal static (Settings, List<Chapter>) Parse(JsonObject o)
    {
        var s = new Settings { Speed = (float)JsonUtil.D(o, "speed", 1) };
        if (o["tone"] is JsonObject tn)
            s.Tone = new Tone
            {
                Warmth = (float)JsonUtil.D(tn, "warmth", 0),
                Clarity = (float)JsonUtil.D(tn, "clarity", 0),
                Room = (float)JsonUtil.D(tn, "room", 0),
            };
        s.Loudness = JsonUtil.D(o, "loudness", -19);
        s.Ceiling = JsonUtil.D(o, "ceiling", -3);
        if (o["music"] is JsonObject mu && JsonUtil.S(mu, "path").Length > 0)
        {
            s.MusicPath = JsonUtil.S(mu, "path");
            s.MusicDB = JsonUtil.D(mu, "volumeDB", -24);
            s.DuckDB = JsonUtil.D(mu, "duckDB", -9);
            s.FadeIn = JsonUtil.D(mu, "fadeIn", 3);
            s.FadeOut = JsonUtil.D(mu, "fadeOut", 4);
        }
        if (o["ambience"] is JsonObject ab && JsonUtil.S(ab, "path").Length > 0)
        {
            s.AmbPath = JsonUtil.S(ab, "path");
            s.AmbDB = JsonUtil.D(ab, "volumeDB", -26);
            s.AmbFadeIn = JsonUtil.D(ab, "fadeIn", 3);
            s.AmbFadeOut = JsonUtil.D(ab, "fadeOut", 4);
        }
        if (o["headMs"] is not null) s.HeadMs = JsonUtil.D(o, "headMs", 700);
        if (o["tailMs"] is not null) s.TailMs = JsonUtil.D(o, "tailMs", 2000);

        var chapters = JsonUtil.Objs(o, "chapters").Select(c => new Chapter(
            JsonUtil.S(c, "title"),
            JsonUtil.Objs(c, "items").Select(i => new Item(
                JsonUtil.S(i, "path"), JsonUtil.D(i, "gapMs", 400), (float)JsonUtil.D(i, "rate", 1),
                (float)JsonUtil.D(i, "pitch", 0), JsonUtil.D(i, "gainDB", 0),
                JsonUtil.D(i, "overlapMs", 0), JsonUtil.B(i, "tidy", false),
                (float)JsonUtil.D(i, "warmth", 0), (float)JsonUtil.D(i, "clarity", 0))).ToList())).ToList();
        return (s, chapters);
    }

    internal void Cancel() => _cancelled = true;
    internal void ResetCancel() => _cancelled = false;

    /// <summary>Render one chapter; returns samples at <see cref="OutRate"/>.</summary>
    internal float[] ChapterAudio(Chapter ch, Settings s, float[]? bed) => ChapterAudioMarked(ch, s, bed).audio;

    /// <summary>As above, and also where each item begins, in seconds, for the preview markers.</summary>
    internal (float[] audio, List<double> starts) ChapterAudioMarked(Chapter ch, Settings s, float[]? bed)
    {
        const double rate = OutRate;
        var out0 = new List<float>();
        var starts = new List<double>();
        var prevGap = 0; // gap trailing the previous item, for overlap placement

        foreach (var item in ch.Items)
        {
            if (_cancelled) return (Array.Empty<float>(), []);
            float[] clip;
            try { clip = AudioIO.Read(item.Path, rate); }
            catch (Exception) { starts.Add(out0.Count); continue; }

            // Cleanup first, on the source as recorded, so it neither clips the treble the
            // voice curve adds nor raises the floor.
            if (item.Tidy) clip = DSP.Tidy(clip, rate);
            if (Math.Abs(item.GainDB) > 0.05) DSP.Gain(clip, item.GainDB);

            // The paragraph's own tone, applied right after its cleanup.
            var tone = new Tone { Warmth = item.Warmth, Clarity = item.Clarity };
            if (Math.Abs(item.Rate - 1) > 0.001 || Math.Abs(item.Pitch) > 0.5 || !tone.IsFlat)
                clip = DSP.Render(clip, rate, item.Rate, item.Pitch, tone);

            // A negative gap counts as none. At 44.1 kHz a 400 ms gap is 17,640 samples of silence
            // after the clip.
            var gap = (int)(Math.Max(0, item.GapMs) / 1000 * rate);
            var begin = (int)(item.OverlapMs / 1000 * rate);
            if (item.OverlapMs > 0 && out0.Count > 0)
            {
                // Overlap: start before the previous item's trailing gap has ended and sum
                // into what has been written.
                var at = Math.Max(0, out0.Count - prevGap - begin);
                while (out0.Count < at + clip.Length) out0.Add(0);
                for (var i = 0; i < clip.Length; i++) out0[at + i] += clip[i];
                starts.Add(at);
                out0.AddRange(new float[gap]);
            }
            else
            {
                starts.Add(out0.Count);
                out0.AddRange(clip);
                out0.AddRange(new float[gap]);
            }
            prevGap = gap;
        }
        if (out0.Count == 0) return (Array.Empty<float>(), []);

        // Starts are where each item begins, in output time with speed applied.
        var rates = starts.Select(m => s.HeadMs / 1000 + m / rate / Math.Max(0.25, s.Speed)).ToList();

        var narration = AudioIO.Resample(out0.ToArray(), rate, OutRate);
        // Speed is applied to the whole joined chapter, so gaps and overlaps stretch or shrink
        // with it.
        narration = DSP.Render(narration, OutRate, s.Speed, 0, s.Tone);
        // Mix the beds first and measure the mix, so the measurement is of what is being
        // levelled.
        if (bed is { Length: > 0 })
            narration = DSP.MixBed(narration, bed, OutRate, s.MusicDB, s.DuckDB, s.FadeIn, s.FadeOut);
        // Ambience uses a fixed -4 dB duck rather than the music's duck setting.
        if (s.AmbPath is { } amb) { var a = CachedBed(amb, OutRate); if (a is { Length: > 0 }) narration = DSP.MixBed(narration, a, OutRate, s.AmbDB, -4, s.AmbFadeIn, s.AmbFadeOut); }
        var measured = DSP.Loudness(narration, OutRate);
        // A mix measuring -69 or lower is left alone, so near-silence is not pushed up by a huge
        // gain.
        if (measured > -69) DSP.Gain(narration, s.Loudness - measured);
        // Limiting comes after the loudness gain so the ceiling holds on the final level.
        DSP.Limit(narration, OutRate, s.Ceiling);

        // Head and tail silence are added after levelling and limiting, so they don't dilute the
        // loudness measurement. The starts above already include the head.
        var head = (int)(s.HeadMs / 1000 * OutRate);
        var tail = (int)(s.TailMs / 1000 * OutRate);
        var withFrame = new float[head + narration.Length + tail];
        Array.Copy(narration, 0, withFrame, head, narration.Length);
        return (withFrame, rates);
    }

    /// <summary>The book's background-music file, decoded and resampled, or null when there
    /// is none. Decoded once per render and shared by every chapter.</summary>
    private static float[]? Bed(Settings s)
    {
        if (s.MusicPath is null) return null;
        try { return AudioIO.Read(s.MusicPath, OutRate); }
        catch (Exception) { return null; }
    }

    /// <summary>The ambience bed, decoded once and reused across renders, or null.</summary>
    internal static float[]? CachedBed(string p, double rate)
    {
        // Preview and export run on pool threads and can reach this cache at the same time, so
        // access is serialised.
        lock (Beds)
        {
            if (Beds.TryGetValue(p, out var b)) return b;
            try { b = AudioIO.Read(p, rate); }
            catch (Exception) { return null; }
            // The cache is emptied whole once it holds more than four beds, so it never exceeds
            // five.
            if (Beds.Count > 4) Beds.Clear(); // a handful, and beds can be long
            Beds[p] = b;
            return b;
        }
    }

    /// <summary>A listen-back of the book, so narration and music are heard together.
    /// Same chapter pipeline as export, and one job at a time.</summary>
    internal void Preview(JsonObject o, string path, string token)
    {
        // Preview and export share one busy flag, so either blocks the other.
        if (_busy) { Send(new JsonObject { ["event"] = "preview", ["state"] = "busy", ["token"] = token }); return; }
        _busy = true;
        _cancelled = false;
        Task.Run(() =>
        {
            var (s, chapters) = Parse(o);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var bed = Bed(s);
            var all = new List<float>();
            var starts = new JsonArray(); // where each chapter begins, for the timeline
            var marks = new JsonArray();  // where each sentence begins, for the editor
            foreach (var ch in chapters)
            {
                // The chapter start counts everything joined so far, including earlier chapters'
                // head and tail. Item marks are shifted by it into book time.
                var at = all.Count / OutRate;
                starts.Add(at);
                var (a, m) = ChapterAudioMarked(ch, s, bed);
                foreach (var x in m) marks.Add(x + at);
                all.AddRange(a);
            }
            var finished = false;
            // Nothing is written when cancelled or when no chapter produced audio. The state then
            // reads cancelled or error.
            if (!_cancelled && all.Count > 0)
            {
                try
                {
                    // 16-bit: the file is a disposable listen-back.
                    AudioIO.WriteWav(all.ToArray(), OutRate, path, bits: 16);
                    finished = true;
                }
                catch (Exception) { }
            }
            // The flag is cleared before the event is posted, so a handler can start the next job
            // right away.
            _busy = false;
            Send(new JsonObject
            {
                ["event"] = "preview",
                ["state"] = finished ? "done" : _cancelled ? "cancelled" : "error",
                ["token"] = token,
                ["path"] = path,
                ["seconds"] = all.Count / OutRate,
                ["starts"] = starts,
                ["marks"] = marks,
                ["ms"] = sw.ElapsedMilliseconds,
            });
        });
    }

    /// <summary>Export to one file, or one per chapter when the JSON says perChapter.</summary>
    internal void Export(JsonObject o, string outPath)
    {
        // One export at a time.
        if (_busy) { Send(new JsonObject { ["event"] = "export", ["state"] = "busy" }); return; }
        _busy = true;
        _cancelled = false;
        Busy.Set("export", true);
        Task.Run(() =>
        {
            var perChapter = JsonUtil.B(o, "perChapter");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var files = new JsonArray();
            var all = new List<float[]>();
            long resultSamples = 0;
            string? error = null;

            try
            {
            var (s, chapters) = Parse(o);
            var format = JsonUtil.S(o, "format").Length > 0 ? JsonUtil.S(o, "format") : "m4b";
            var kbps = (int)JsonUtil.D(o, "kbps", format == "mp3" ? 192 : 96);
            var meta = MetaOf(o);
            var bed = Bed(s);
            // Chapter titles and their start times, in seconds, for the chapter markers.
            var outChapters = new List<(string Title, double Seconds)>();

            for (var ci = 0; ci < chapters.Count; ci++)
            {
                if (_cancelled) break;
                // Chapter rendering fills progress from 0 to 0.9. The remainder is left for the
                // joined encode.
                Send(new JsonObject { ["event"] = "export", ["state"] = "progress",
                    ["progress"] = ci / (double)Math.Max(1, chapters.Count) * 0.9, ["chapter"] = ci });
                var ch = chapters[ci];
                var audio = ChapterAudio(ch, s, bed);
                // A chapter that renders empty is skipped. Per-chapter file numbers still follow
                // its position, so numbering can skip. The whole book gets no marker for it.
                if (audio.Length == 0) continue;
                if (perChapter)
                {
                    // "01 Chapter one.m4b", in reading order, so a file browser sorts it.
                    var name = $"{ci + 1:00} " + SafeName(ch.Title.Length > 0 ? ch.Title : meta.Title.Length > 0 ? (meta.Title) : "Chapter");
                    var one = Path.Combine(outPath, name + "." + format);
                    // Each per-chapter file carries one marker at 0 and its chapter number as the
                    // track.
                    try { Write(audio, format, one, kbps, [new(ch.Title, 0)], meta, ci + 1); files.Add(one); }
                    catch (Exception thrown) { error = thrown.Message; break; }
                }
                else
                {
                    // The marker time counts samples from earlier chapters, so it is this
                    // chapter's start in the joined file. An untitled chapter is named by its
                    // 1-based number.
                    outChapters.Add((ch.Title.Length > 0 ? ch.Title : (ci + 1).ToString(), resultSamples / OutRate));
                    all.Add(audio);
                    resultSamples += audio.Length;
                }
            }

            // The joined file is written only when nothing was cancelled or failed and some audio
            // exists.
            if (!perChapter && !_cancelled && error is null && resultSamples > 0)
            {
                Send(new JsonObject { ["event"] = "export", ["state"] = "progress", ["progress"] = 0.92, ["chapter"] = chapters.Count });
                try { Write(all, format, outPath, kbps, outChapters, meta, 0); files.Add(outPath); }
                catch (Exception thrown) { error = thrown.Message; }
            }
            }
            catch (Exception thrown)
            {
                // Project load and every export step funnel here.
                error ??= thrown.Message;
            }
            finally
            {
                // This runs on every path, including parse failures, so a failed export never
                // leaves the studio locked.
                _busy = false;
                Busy.Set("export", false);
            }
            // Cancellation is reported ahead of any error. A run that wrote no files counts as an
            // error even without an exception.
            if (_cancelled)
                Send(new JsonObject { ["event"] = "export", ["state"] = "cancelled" });
            else if (error is not null || files.Count == 0)
                Send(new JsonObject { ["event"] = "export", ["state"] = "error", ["error"] = error ?? "nothing to export" });
            else
                Send(new JsonObject
                {
                    ["event"] = "export",
                    ["state"] = "done",
                    ["files"] = files,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["seconds"] = perChapter ? 0 : resultSamples / OutRate,
                });
        });
    }

    /// <summary>Per-book tags and cover from the JSON: meta.title, author, narrator, year,
    /// and the path of a cover image carried over from the source book.</summary>
    internal static Encode.Meta MetaOf(JsonObject o)
    {
        var m = new Encode.Meta();
        if (o["meta"] is JsonObject mo)
        {
            m.Title = JsonUtil.S(mo, "title");
            m.Author = JsonUtil.S(mo, "author");
            m.Narrator = JsonUtil.S(mo, "narrator");
            m.Year = JsonUtil.S(mo, "year");
            // The comment tag is set only when the project marks the voice as cloned.
            if (JsonUtil.B(mo, "clonedVoice"))
                m.Comment = "Narrated with an AI voice made from a recording (cloned voice), using SelnoLor.";
            var cover = JsonUtil.S(mo, "cover");
            // An unreadable cover is ignored, and the book is tagged without artwork.
            if (cover.Length > 0) { try { m.Cover = File.ReadAllBytes(cover); } catch (Exception) { } }
        }
        return m;
    }

    /// <summary>
    /// A single chapter is wrapped as a one-element list, so the encoders get just that chapter.
    /// </summary>
    private static void Write(float[] x, string fmt, string path, int kbps,
        List<(string Title, double Seconds)> chapters, Encode.Meta meta, int track)
        => Write([x], fmt, path, kbps, chapters, meta, track);

    /// <summary>The per-chapter audio arrays stay separate for the encoders that can take
    /// them; the others get one joined buffer.</summary>
    private static void Write(IReadOnlyList<float[]> x, string fmt, string path, int kbps,
        List<(string Title, double Seconds)> chapters, Encode.Meta meta, int track)
    {
        switch (fmt)
        {
            case "wav":
                AudioIO.WriteWav(Joined(x), OutRate, path, bits: 24);
                break;
            case "flac":
                Encode.Flac(Joined(x), OutRate, path);
                break;
            case "mp3":
                // Mp3 takes the chapter arrays as given: the per-chapter path passes one
                // chapter and must not expand it into the whole book.
                Encode.Mp3(x, OutRate, path, kbps, meta, track);
                break;
            default:
                Encode.Aac(x, 44_100, path, kbps, chapters, meta);
                break;
        }
    }

    /// <summary>All chapter arrays as one contiguous buffer.</summary>
    private static float[] Joined(IReadOnlyList<float[]> parts)
    {
        // A single part is returned as it is, not copied.
        if (parts.Count == 1) return parts[0];
        // The length is summed as long, so a long book's total can't overflow an int during the
        // sum.
        var all = new float[parts.Sum(p => (long)p.Length)];
        long at = 0;
        foreach (var p in parts) { Array.Copy(p, 0, all, at, p.Length); at += p.Length; }
        return all;
    }

    internal static string SafeName(string s)
    {
        // Path separators, wildcards, quotes and control characters become spaces, then the ends
        // are trimmed.
        var name = string.Join(" ", s.Split("/\\:?%*|\"<>\n\r\t".ToCharArray())).Trim();
        // The name is cut to 80 characters. An empty result falls back to "Audiobook".
        return (name.Length > 80 ? name[..80] : name) is { Length: > 0 } n ? n : "Audiobook";
    }

    /// <summary>
    /// Events are raised from background tasks, so they are posted to the UI thread before handlers
    /// run.
    /// </summary>
    private void Send(JsonObject o) => Ui.Post(() => OnEvent?.Invoke(o));
}

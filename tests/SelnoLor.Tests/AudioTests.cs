/*
 * Tests of audio preview and export, run against real files made with ffmpeg and checked by
 * reading them back with ffprobe, NAudio and raw bytes. Static fields make a temporary folder, two
 * narration tones, a pink-noise ambience and a cover once per run. Job builds a two-chapter export
 * request that uses these fields. Run starts one request on a fresh Studio and waits for its first
 * non-progress event. The tests cover M4B, MP3, FLAC, WAV and per-chapter M4A export, cancelling,
 * music mixing, EPUB audio, the microphone recorder driven by an environment variable, and
 * Mp4.Remux.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using NAudio.Wave;

namespace SelnoLor.Tests;

/// <summary>Audio through the Media Foundation stand-in: preview and export in every format, the EPUB's audio,
/// music in any format, the microphone, and the rules of Mp4.Remux.</summary>
public class AudioTests
{
    /// <summary>
    /// Static initializers run in textual order, so this folder exists before the Tone and Ff calls
    /// in the fields below write into it.
    /// </summary>
    private static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "kb-audio-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Writes a sine at amplitude 0.3 as a 16-bit WAV and returns its path. With the defaults that
    /// is 2 s at 24000 Hz, so 48000 samples.
    /// </summary>
    private static string Tone(string name, double hz, double secs = 2, int rate = 24000)
    {
        string p = Path.Combine(Dir, name);
        var x = new float[(int)(secs * rate)];
        for (int i = 0; i < x.Length; i++) x[i] = (float)(0.3 * Math.Sin(2 * Math.PI * hz * i / rate));
        AudioIO.WriteWav(x, rate, p, 16);
        return p;
    }

    // Made with ffmpeg, so the reader meets files it did not write itself.
    private static string Ff(string name, string args)
    {
        string p = Path.Combine(Dir, name);
        // -y lets a rerun overwrite the file, and -v error keeps ffmpeg quiet unless it fails. The
        // output path goes last, after the caller's input and codec arguments.
        using var f = Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -y {args} \"{p}\"") { UseShellExecute = false })!;
        f.WaitForExit();
        // A failed ffmpeg run fails the test here, before a missing file shows up as some later,
        // less clear error.
        Assert.Equal(0, f.ExitCode);
        return p;
    }

    private static JsonObject Probe(string path)
    {
        // Asks for format tags, streams and chapters together as one JSON document. The tests read
        // tags, attached pictures and chapter start times from it.
        using var p = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_format -show_streams -show_chapters -of json \"{path}\"")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Reads standard output to the end, which also waits for ffprobe to finish writing.
        return (JsonObject)JsonNode.Parse(p.StandardOutput.ReadToEnd())!;
    }

    /// <summary>
    /// Measures a file's length with a decoder other than the exporter's own. The tests compare it
    /// with the "seconds" the export reports.
    /// </summary>
    private static double Seconds(string path) { using var r = new MediaFoundationReader(path); return r.TotalTime.TotalSeconds; }

    // Shaped like the self-test's ExportJob: tone, speed, ambience, a cloned-voice note and a cover.
    private static JsonObject Job(string fmt, JsonObject? music = null) => new()
    {
        ["format"] = fmt, ["speed"] = 1.1, ["loudness"] = -19,
        ["tone"] = new JsonObject { ["warmth"] = 0.3, ["clarity"] = 0.2, ["room"] = 0.2 },
        ["ambience"] = new JsonObject { ["path"] = Rain, ["volumeDB"] = -26 },
        ["music"] = music,
        ["meta"] = new JsonObject { ["title"] = "The Lamp at Gull Point", ["author"] = "VALNOVIK", ["narrator"] = "Hana", ["year"] = "2024", ["clonedVoice"] = true, ["cover"] = Cover },
        ["chapters"] = new JsonArray(
            new JsonObject { ["title"] = "Chapter One", ["items"] = new JsonArray(new JsonObject { ["path"] = Line0, ["gapMs"] = 500, ["rate"] = 0.9, ["pitch"] = 150 }) },
            new JsonObject { ["title"] = "الفصل الثاني", ["items"] = new JsonArray(new JsonObject { ["path"] = Line1, ["gapMs"] = 500 }) })
    };
    /// <summary>
    /// These tones and the two ffmpeg files below are what Job points at. Every test that calls Job
    /// uses the same files.
    /// </summary>
    private static readonly string Line0 = Tone("line0.wav", 180), Line1 = Tone("line1.wav", 220);
    private static readonly string Rain = Ff("rain.m4a", "-f lavfi -i anoisesrc=d=3:c=pink:a=0.2 -c:a aac");
    private static readonly string Cover = Ff("cover.jpg", "-f lavfi -i color=c=orange:s=64x64 -frames:v 1");

    // Runs a job on a Studio of its own and gives its last event; `progress` sees each progress event.
    private static JsonObject Run(Action<Studio> start, Action<Studio>? progress = null)
    {
        var studio = new Studio();
        var end = new TaskCompletionSource<JsonObject>();
        // TrySetResult keeps only the first event that ends the job. Progress events go to the
        // optional callback, which CancelStopsAnExport uses to cancel.
        studio.OnEvent = o => { if (JsonUtil.S(o, "state") != "progress") end.TrySetResult(o); else progress?.Invoke(studio); };
        start(studio);
        // Waits up to 60 s, so a job that never ends fails the test instead of hanging it.
        Assert.True(end.Task.Wait(60000));
        return end.Task.Result;
    }

    [Fact]
    public void M4bExportHasBothChapterListsTagsCoverAndLength()
    {
        string m4b = Path.Combine(Dir, "Gull Point.m4b");
        var job = Job("m4b");
        var done = Run(s => s.Export(job, m4b));
        Assert.True(JsonUtil.S(done, "state") == "done", JsonUtil.S(done, "error"));
        var bytes = File.ReadAllBytes(m4b);
        // An MP4 file opens with a four-byte box size and then "ftyp". Bytes 4 to 11 are therefore
        // "ftyp" plus the four-character brand, here "M4B ".
        Assert.Equal("ftypM4B ", Encoding.ASCII.GetString(bytes, 4, 8));
        foreach (var box in new[] { "chpl", "chap", "\u00a9cmt" }) Assert.Contains(box, Encoding.Latin1.GetString(bytes));
        var p = Probe(m4b);
        // The author goes into the artist tag and the narrator into composer. The cloned-voice
        // flag shows up as text in the comment.
        var tags = p.Obj("format").Obj("tags");
        Assert.Equal("The Lamp at Gull Point", JsonUtil.S(tags, "title"));
        Assert.Equal("VALNOVIK", JsonUtil.S(tags, "artist"));
        Assert.Equal("Hana", JsonUtil.S(tags, "composer"));
        Assert.Contains("cloned voice", JsonUtil.S(tags, "comment"));
        Assert.Contains(JsonUtil.Objs(p, "streams"), s => JsonUtil.D(s.Obj("disposition"), "attached_pic") == 1);
        // The second chapter starts where the first chapter's audio ends.
        var (set, chapters) = Studio.Parse(job);
        // Rebuilds the first chapter's audio from the same parsed job. Its sample count divided by
        // 44100 gives the time the second chapter should start, checked below to two decimal
        // places.
        double first = new Studio().ChapterAudioMarked(chapters[0], set, null).Audio.Length / 44100.0;
        var ch = JsonUtil.Objs(p, "chapters").ToList();
        Assert.Equal(new[] { "Chapter One", "الفصل الثاني" }, ch.Select(c => JsonUtil.S(c.Obj("tags"), "title")));
        Assert.Equal(0, JsonUtil.D(ch[0], "start_time"), 3);
        Assert.Equal(first, JsonUtil.D(ch[1], "start_time"), 2);
        // The reported length and the length decoded back from the file must agree within 0.1 s.
        Assert.Equal(JsonUtil.D(done, "seconds"), Seconds(m4b), 0.1);
        // A passage that can't be read fails the export instead of leaving its narration out.
        job["chapters"]![1]!["items"]![0]!["path"] = Path.Combine(Dir, "gone.wav");
        var failed = Run(s => s.Export(job, Path.Combine(Dir, "gone.m4b")));
        // The error message starts with the missing file's name, not its full path.
        Assert.Equal(("error", true), (JsonUtil.S(failed, "state"), JsonUtil.S(failed, "error").StartsWith("gone.wav")));
    }

    [Theory]
    [InlineData("mp3")]
    [InlineData("flac")]
    [InlineData("wav")]
    public void ExportInOtherFormatsReadsBackAtItsLength(string fmt)
    {
        string outp = Path.Combine(Dir, "Gull Point." + fmt);
        var done = Run(s => s.Export(Job(fmt), outp));
        Assert.True(JsonUtil.S(done, "state") == "done", JsonUtil.S(done, "error"));
        // The reported length must match what Media Foundation decodes from the file, for each of
        // the three formats.
        Assert.Equal(JsonUtil.D(done, "seconds"), Seconds(outp), 0.1);
        if (fmt == "mp3")
        {
            // The MP3 starts with an ID3 tag block. The book title is read back from its album
            // tag.
            Assert.Equal("ID3", Encoding.ASCII.GetString(File.ReadAllBytes(outp), 0, 3));
            Assert.Equal("The Lamp at Gull Point", JsonUtil.S(Probe(outp).Obj("format").Obj("tags"), "album"));
        }
    }

    [Fact]
    public void PerChapterExportWritesNumberedFiles()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Dir, "chapters")).FullName;
        var job = Job("m4a");
        // With perChapter set, the output path is a folder and the export writes one file per
        // chapter.
        job["perChapter"] = true;
        var done = Run(s => s.Export(job, dir));
        // The names are a two-digit chapter number, a space, the chapter title and the extension.
        // The Arabic title is kept as it is.
        Assert.Equal(new[] { "01 Chapter One.m4a", "02 الفصل الثاني.m4a" }, JsonUtil.Strs(done, "files").Select(Path.GetFileName));
        // Each per-chapter file carries exactly one chapter entry, titled as its chapter.
        var ch = JsonUtil.Objs(Probe(Path.Combine(dir, "02 الفصل الثاني.m4a")), "chapters").Single();
        Assert.Equal("الفصل الثاني", JsonUtil.S(ch.Obj("tags"), "title"));
    }

    [Fact]
    public void CancelStopsAnExport()
    {
        string outp = Path.Combine(Dir, "cancelled.m4b");
        // Cancelled while the first chapter is being made.
        var end = Run(s => s.Export(Job("m4b"), outp), s => s.Cancel());
        // Cancel is called on the first progress event. The job must end as "cancelled" and leave
        // no output file behind.
        Assert.Equal("cancelled", JsonUtil.S(end, "state"));
        Assert.False(File.Exists(outp));
    }

    // The music (a 1 kHz tone) is heard under the narration (180 and 220 Hz tones) in the preview.
    [Theory]
    [InlineData("-c:a libmp3lame", "mp3")]
    [InlineData("-c:a aac", "m4a")]
    [InlineData("-c:a pcm_f64le", "wav")]
    public void MusicInMp3M4aOrFloatWavIsMixedIntoThePreview(string codec, string ext)
    {
        // Eight seconds of a stereo 1 kHz sine, encoded as MP3, AAC or 64-bit float WAV, so that
        // each decoder path feeds the mixer.
        string music = Ff("music." + ext, $"-f lavfi -i sine=f=1000:d=8 -ac 2 {codec}");
        string wav = Path.Combine(Dir, "listen-" + ext + ".wav");
        // The music enters at -12 dB with half-second fades. The preview is written as a WAV so it
        // can be measured sample by sample.
        var done = Run(s => s.Preview(Job("m4b", new JsonObject { ["path"] = music, ["volumeDB"] = -12, ["fadeIn"] = 0.5, ["fadeOut"] = 0.5 }), wav, "t"));
        Assert.True(JsonUtil.S(done, "state") == "done", JsonUtil.S(done, "error"));
        // Reads the preview at 44100 Hz. The window below starts 1.2 s into the second chapter and
        // runs for 44100 samples.
        float[] x = AudioIO.Read(wav, 44100);
        // Goertzel power at 1 kHz against the narration's 220 Hz, over a second of the second chapter.
        int at = (int)((done["starts"]![1]!.GetValue<double>() + 1.2) * 44100);
        // Goertzel filter: with c = 2cos(2πf/44100), each sample feeds s0 = x + c·s1 − s2. Power
        // at f is then s1² + s2² − c·s1·s2.
        double Power(double hz)
        {
            double c = 2 * Math.Cos(2 * Math.PI * hz / 44100), s1 = 0, s2 = 0;
            for (int i = at; i < at + 44100; i++) { double s0 = x[i] + c * s1 - s2; s2 = s1; s1 = s0; }
            return s1 * s1 + s2 * s2 - c * s1 * s2;
        }
        // A ratio between 1e-4 and 10 means the 1 kHz music is present in the window but does not
        // drown the 220 Hz narration by more than tenfold.
        Assert.InRange(Power(1000) / Power(220), 1e-4, 10);
    }

    [Fact]
    public void EpubCarriesAacAudioPerChapter()
    {
        string epub = Path.Combine(Dir, "Gull Point.epub");
        var end = new TaskCompletionSource<JsonObject>();
        // EpubMaker.Shared is one object shared across tests. Its handler is saved here and
        // restored in the finally block, so other users keep theirs.
        Action<JsonObject>? before = EpubMaker.Shared.OnEvent;
        EpubMaker.Shared.OnEvent = o => { if (JsonUtil.S(o, "state") != "progress") end.TrySetResult(o); };
        try { EpubMaker.Shared.Make(Job("epub"), epub); Assert.True(end.Task.Wait(60000)); }
        finally { EpubMaker.Shared.OnEvent = before; }
        Assert.Equal("done", JsonUtil.S(end.Task.Result, "state"));
        using var z = ZipFile.OpenRead(epub);
        var audio = z.Entries.Where(e => e.FullName.EndsWith(".m4a")).ToList();
        // One m4a entry per chapter, so two for this job.
        Assert.Equal(2, audio.Count);
        // Its chapters have no line ids, so no overlays: the audio is still declared, and nothing
        // refines an overlay the manifest lacks.
        string opf = new StreamReader(z.GetEntry("OEBPS/package.opf")!.Open()).ReadToEnd();
        // Each audio entry must be listed in the package by its path under audio/.
        Assert.All(audio, a => Assert.Contains($"href=\"audio/{a.Name}\"", opf));
        Assert.DoesNotContain("refines=\"#smil", opf);
        string m4a = Path.Combine(Dir, "epub-ch.m4a");
        audio[0].ExtractToFile(m4a, true);
        // Each chapter holds a 2 s tone plus its gap at speed 1.1, so a length between 3 and 10 s
        // shows the audio holds the narration and is not empty.
        Assert.InRange(Seconds(m4a), 3, 10);
    }

    [Fact]
    public void RecorderHearsTheMicrophoneWavAndNoneWithoutIt()
    {
        var rec = new Recorder();
        // With the variable cleared, Start returns false.
        Environment.SetEnvironmentVariable("KB_MIC_WAV", null);
        Assert.False(rec.Start());
        // A 3 s, 300 Hz tone at 22050 Hz serves as the microphone input.
        Environment.SetEnvironmentVariable("KB_MIC_WAV", Tone("mic.wav", 300, 3, 22050));
        try
        {
            Assert.True(rec.Start());
            // After about 0.7 s, the level reports recording, a loudness and the seconds captured
            // so far.
            Thread.Sleep(700);
            var level = rec.Level();
            Assert.True(JsonUtil.B(level, "recording"));
            // A 0.3 sine is about -13.5 dB RMS.
            Assert.InRange(JsonUtil.D(level, "db"), -15, -12);
            // An RMS of 0.3/√2 ≈ 0.212 gives 20·log10(0.212) ≈ −13.5 dB. The seconds range allows
            // for the 0.7 s sleep and start-up delay.
            Assert.InRange(JsonUtil.D(level, "seconds"), 0.3, 0.8);
            // Stop returns the recording's path. Its length is checked more loosely, since capture
            // continues until Stop.
            string wav = rec.Stop()!;
            Assert.InRange(Seconds(wav), 0.3, 1.2);
        }
        finally { Environment.SetEnvironmentVariable("KB_MIC_WAV", null); }
    }

    // Chapter starts kept exactly, cover and tags added, and the audio still found where its offsets say,
    // from a source with its moov after the mdat (as the encoder writes it) or before.
    [Theory]
    [InlineData("")]
    [InlineData("-movflags +faststart")]
    public void RemuxKeepsTheAudioAndPlacesChaptersAndCover(string layout)
    {
        // Using layout.Length (0 or 20) in the file names keeps the two theory cases from
        // overwriting each other's files.
        string src = Ff("src" + layout.Length + ".m4a", $"-f lavfi -i sine=f=440:d=6 -c:a aac -b:a 96k {layout}");
        string dst = Path.Combine(Dir, "remuxed" + layout.Length + ".m4b");
        var meta = new Encode.Meta { Title = "T", Cover = File.ReadAllBytes(Cover) };
        // Chapter starts at 0, 1.5 and 4.25 s, with title T and the cover image bytes.
        Mp4.Remux(src, dst, [("A", 0), ("B", 1.5), ("C", 4.25)], meta, true);
        string before = Encoding.Latin1.GetString(File.ReadAllBytes(src)), after = Encoding.Latin1.GetString(File.ReadAllBytes(dst));
        // Confirms the premise of each case: with no flags the moov box follows the mdat, and with
        // +faststart it comes first.
        Assert.Equal(layout.Length == 0, before.IndexOf("moov") > before.IndexOf("mdat"));
        // Each chapter list on its own: the Nero list with the QuickTime track's reference hidden, and the other way round.
        foreach (var hide in new[] { "tref", "chpl" })
        {
            string one = dst + hide + ".m4b";
            // Swapping a four-letter box name for "free" keeps the file length and every byte
            // offset the same. That hides one chapter list while leaving the other list and the
            // audio where they were.
            File.WriteAllBytes(one, Encoding.Latin1.GetBytes(after.Replace(hide, "free")));
            // Each list alone must give back the starts exactly, rounded to milliseconds.
            Assert.Equal(new[] { 0, 1.5, 4.25 }, JsonUtil.Objs(Probe(one), "chapters").Select(c => Math.Round(JsonUtil.D(c, "start_time"), 3)));
        }
        // The cover is the last stream, an MJPEG marked as an attached picture.
        var cover = JsonUtil.Objs(Probe(dst), "streams").Last();
        Assert.Equal("mjpeg", JsonUtil.S(cover, "codec_name"));
        Assert.Equal(1, JsonUtil.D(cover.Obj("disposition"), "attached_pic"));
        float[] a = AudioIO.Read(src, 44100), b = AudioIO.Read(dst, 44100);
        // The decoded samples of source and result must match exactly.
        Assert.Equal(a, b);
    }
}

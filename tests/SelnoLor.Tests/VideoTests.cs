/*
 * Tests video mode through the shared VideoMaker instance and a few of its static helpers. Full
 * videos are made from JSON options that name generated sine-wave WAV files as chapter items.
 * Events come back through VideoMaker.Shared.OnEvent, which each Make call replaces and clears
 * again, so these tests share that handler as state. Results are checked by decoding pictures with
 * SkiaSharp and by reading the MP4s back with ffprobe and ffmpeg. Caption timing is tested
 * directly on VideoMaker.Captions, Lit and Showing with hand-built lines.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace SelnoLor.Tests;

/// <summary>Video mode: backdrop thumbnails, the preview picture, videos (sizes, own backdrop, cancel),
/// the encoder check, and the caption timing rules.</summary>
public class VideoTests
{
    /// <summary>
    /// Each test instance gets its own temporary folder, so files such as still.jpg or a.wav never
    /// clash between tests.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "kb-video-" + Guid.NewGuid().ToString("N"));

    public VideoTests() => Directory.CreateDirectory(_dir);

    // A tone of the given length, as narration would leave a line.
    private string Wav(string name, double seconds)
    {
        string p = Path.Combine(_dir, name);
        // 24000 samples per second, truncated, so 0.8 s gives 19200 samples.
        float[] s = new float[(int)(seconds * 24000)];
        // A 200 Hz sine at amplitude 0.3: loud enough to count as sound and well short of
        // clipping.
        for (int i = 0; i < s.Length; i++) s[i] = (float)(0.3 * Math.Sin(2 * Math.PI * 200 * i / 24000));
        AudioIO.WriteWav(s, 24000, p, 16);
        return p;
    }

    /// <summary>
    /// Every test's options share one design, theme, titles and karaoke caption line; only the size
    /// and the narration items change. Each WAV becomes an item of the single chapter with a 300 ms
    /// gap.
    /// </summary>
    private JsonObject Opts(string size, params string[] wavs) => new()
    {
        ["design"] = "aurora", ["theme"] = "tangerine", ["title"] = "The Lamp at Gull Point", ["subtitle"] = "الفصل الأول",
        ["size"] = size, ["quality"] = "240", ["capStyle"] = "karaoke", ["headMs"] = 200, ["tailMs"] = 200,
        ["sample"] = "صعد حارس المنارة الدرج للمرة الأخيرة.",
        ["chapters"] = new JsonArray(new JsonObject { ["title"] = "One", ["items"] = new JsonArray(wavs.Select(w => (JsonNode)new JsonObject { ["path"] = w, ["gapMs"] = 300 }).ToArray()) }),
        ["captionLines"] = new JsonArray(new JsonObject
        {
            ["item"] = 0, ["b"] = 0, ["e"] = 1, ["text"] = "The keeper climbed",
            ["words"] = new JsonArray(new JsonArray("The", 0, 0.2), new JsonArray("keeper", 0.2, 0.6), new JsonArray("climbed", 0.6, 1))
        })
    };

    // Makes the video and returns the events it sent, the last one ending it.
    private static List<JsonObject> Make(JsonObject o, string mp4, Action<JsonObject>? during = null)
    {
        List<JsonObject> events = new();
        using ManualResetEventSlim end = new();
        // The handler is swapped in before Make starts, so no event from this run is lost.
        VideoMaker.Shared.OnEvent = e =>
        {
            // The list is locked because the handler can run on a thread other than the test's.
            lock (events) events.Add(e);
            during?.Invoke(e);
            // Any of the three end states releases the wait; Make's result is whatever the last
            // event says.
            if (JsonUtil.S(e, "state") is "done" or "error" or "cancelled") end.Set();
        };
        VideoMaker.Shared.Make(o, mp4);
        // Two minutes; a video that never reaches an end state fails here instead of hanging the
        // test run.
        Assert.True(end.Wait(120000));
        // Cleared so later runs on the shared instance do not append to this list.
        VideoMaker.Shared.OnEvent = null;
        return events;
    }

    private static string Run(string exe, string args)
    {
        using Process p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true });
        // Output is read fully before WaitForExit, so a child that fills the pipe cannot block
        // both sides.
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o.Trim();
    }

    // One line per stream: codec,width,height,duration (audio leaves width and height out).
    private static string[] Streams(string mp4) => Run("ffprobe", $"-v error -show_entries stream=codec_name,width,height,duration -of csv=p=0 \"{mp4}\"").Split('\n');

    private static SKColor Pixel(string picture, double x, double y)
    {
        using SKBitmap b = SKBitmap.Decode(picture);
        // x and y are fractions of the picture's width and height, so 0.5, 0.5 is its centre.
        return b.GetPixel((int)(b.Width * x), (int)(b.Height * y));
    }

    [Fact]
    public void ThumbsShowEveryDesign()
    {
        // Every design's thumbnail is drawn for the midnight theme with an empty second argument.
        JsonObject thumbs = (JsonObject)VideoMaker.Shared.Thumbs("midnight", "")["thumbs"];
        // Sequence equality, so the thumbnails must also come back in Backdrops.Designs order.
        Assert.Equal(Backdrops.Designs, thumbs.Select(kv => kv.Key));
        foreach (var kv in thumbs)
        {
            string url = kv.Value.ToString();
            Assert.StartsWith("data:image/jpeg;base64,", url);
            using SKBitmap b = SKBitmap.Decode(Convert.FromBase64String(url.Substring(url.IndexOf(',') + 1)));
            Assert.Equal((256, 144), (b.Width, b.Height));
        }
        // A design's drift wraps without a jump: frames 20 ms apart across the wrap (22.5 s for the
        // geometric grid, 135 s for the near skyline row at this size) differ only a little.
        foreach ((string design, double wrap) in new[] { ("geometric", 22.5), ("skyline", 135.0) })
        {
            byte[] Frame(double t)
            {
                using SKBitmap bmp = new(640, 360);
                // Draws one 640x360 frame of the design at time t, with the remaining Draw
                // arguments left at 0 and null.
                using (SKCanvas c = new(bmp)) Backdrops.Draw(design, Backdrops.Themes["midnight"], c, 640, 360, t, 0, null);
                return bmp.Bytes;
            }
            byte[] before = Frame(wrap - 0.01), after = Frame(wrap + 0.01);
            // bmp.Bytes holds the raw pixel bytes, so this is the mean per-channel difference
            // between the two frames, which must be at most half a level out of 255.
            Assert.InRange(before.Zip(after, (x, y) => Math.Abs(x - y)).Average(), 0, 0.5);
        }
    }

    [Fact]
    public void StillIsOneFrameAtTheAskedSize()
    {
        // At quality 240 the short side is 240 pixels and the long side follows the ratio, so 16:9
        // gives 426x240 and 9:16 its transpose.
        foreach ((string size, int w, int h) in new[] { ("16:9", 426, 240), ("9:16", 240, 426), ("1:1", 240, 240) })
        {
            // One path is overwritten for each size; each picture is decoded and checked before
            // the next one replaces it.
            string jpg = Path.Combine(_dir, "still.jpg");
            Assert.True(VideoMaker.Shared.Still(Opts(size), jpg));
            using SKBitmap b = SKBitmap.Decode(jpg);
            Assert.Equal((w, h), (b.Width, b.Height));
        }
        // A backdrop that is neither a picture nor a video gives no picture.
        string bad = Path.Combine(_dir, "notes.mp4");
        File.WriteAllText(bad, "not a video");
        JsonObject o = Opts("16:9");
        o["backdrop"] = bad;
        // Still reports the failure by returning false.
        Assert.False(VideoMaker.Shared.Still(o, Path.Combine(_dir, "bad.jpg")));
    }

    [Fact]
    public void VideoIsH264AndAacAsLongAsTheChapters()
    {
        JsonObject o = Opts("9:16", Wav("a.wav", 1), Wav("b.wav", 0.8));
        // The expected length comes from the studio's own chapter mix of the same options, which
        // includes the gaps and head and tail.
        var (s, chapters) = Studio.Parse(o);
        // The mix is counted at 44100 samples per second, so its sample count divided by 44100
        // gives seconds.
        double seconds = Studio.Shared.ChapterAudio(chapters[0], s, null).Length / 44100.0;
        string mp4 = Path.Combine(_dir, "book.mp4");
        string before = Environment.GetEnvironmentVariable("KB_VIDEO_SERIAL");
        // The variable is process-wide, so its previous value, possibly null, is put back in
        // finally even when Make throws.
        Environment.SetEnvironmentVariable("KB_VIDEO_SERIAL", "1");
        List<JsonObject> events;
        try { events = Make(o, mp4); }
        finally { Environment.SetEnvironmentVariable("KB_VIDEO_SERIAL", before); }

        JsonObject end = events.Last();
        Assert.Equal("done", JsonUtil.S(end, "state"));
        Assert.Equal(mp4, JsonUtil.S(end, "file"));
        Assert.Contains(events, e => JsonUtil.S(e, "state") == "progress");
        // A finished video leaves no .part.mp4 working file beside it.
        Assert.False(File.Exists(mp4 + ".part.mp4"));
        string[] streams = Streams(mp4);
        // 9:16 at quality 240 is 240 wide and 426 high.
        Assert.StartsWith("h264,240,426,", streams[0]);
        Assert.StartsWith("aac,", streams[1]);
        // The audio line has no width or height, so its second field is the duration. It is parsed
        // culture-invariantly and must be within 50 ms of the mix.
        Assert.InRange(double.Parse(streams[1].Split(',')[1], System.Globalization.CultureInfo.InvariantCulture), seconds - 0.05, seconds + 0.05);
    }

    [Fact]
    public void OwnPictureOrVideoIsTheBackdrop()
    {
        // a green picture: shown on the cover design's card, whatever design was chosen
        string png = Path.Combine(_dir, "green.png");
        using (SKBitmap g = new(64, 64))
        {
            g.Erase(new SKColor(0, 200, 0));
            File.WriteAllBytes(png, g.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        JsonObject o = Opts("1:1");
        (o["design"], o["backdrop"]) = ("paper", png);
        string still = Path.Combine(_dir, "own.jpg");
        Assert.True(VideoMaker.Shared.Still(o, still));
        // A point just above the middle of the square frame, on the card.
        SKColor card = Pixel(still, 0.5, 0.39);
        // Passing asserts pass the colour as the message, so a failure shows what was actually
        // drawn.
        Assert.True(card.Green > 150 && card.Red < 80, card.ToString());

        // a one-second red video under two seconds of narration: its pictures fill the frame, looped
        string clip = Path.Combine(_dir, "red.mp4");
        // A one-second 160x90 solid red clip at 25 fps, made with ffmpeg's lavfi colour source.
        Run("ffmpeg", $"-v error -y -f lavfi -i color=c=red:s=160x90:r=25:d=1 -pix_fmt yuv420p \"{clip}\"");
        o = Opts("16:9", Wav("a.wav", 1), Wav("b.wav", 1));
        (o["design"], o["backdrop"]) = ("paper", clip);
        string mp4 = Path.Combine(_dir, "own.mp4");
        Assert.Equal("done", JsonUtil.S(Make(o, mp4).Last(), "state"));
        string frame = Path.Combine(_dir, "frame.png");
        // 1.8 s is past the clip's single second, so red at the centre there means the clip is
        // looped and fills the frame.
        Run("ffmpeg", $"-v error -y -ss 1.8 -i \"{mp4}\" -frames:v 1 \"{frame}\"");
        SKColor px = Pixel(frame, 0.5, 0.5);
        Assert.True(px.Red > 120 && px.Green < 80 && px.Blue < 80, px.ToString());
    }

    [Fact]
    public void CancelEndsTheVideoWithCancelled()
    {
        // Thirty seconds of narration leaves time to act once progress passes 15 %.
        JsonObject o = Opts("16:9", Wav("long.wav", 30));
        string mp4 = Path.Combine(_dir, "cancel.mp4");
        bool asked = false;
        List<JsonObject> events = Make(o, mp4, e =>
        {
            // The flag makes the second Make and the cancel happen only once, at the first
            // progress event at or past 0.15.
            if (asked || JsonUtil.D(e, "progress") < 0.15) return;
            asked = true;
            // one video at a time
            VideoMaker.Shared.Make(o, Path.Combine(_dir, "second.mp4"));
            VideoMaker.Shared.Cancel();
        });
        Assert.Contains(events, e => JsonUtil.S(e, "state") == "busy");
        Assert.Equal("cancelled", JsonUtil.S(events.Last(), "state"));
        // A cancelled video leaves neither the output nor its working file.
        Assert.False(File.Exists(mp4));
        Assert.False(File.Exists(mp4 + ".part.mp4"));
    }

    [Fact]
    public void EncoderCheckWritesItsReportAndAnMp4()
    {
        string exe = Path.Combine(AppContext.BaseDirectory, "SelnoLor.exe");
        // Runs the program's own encoder check for the sw-av case; it writes a report and a sample
        // MP4 into the folder.
        Run("mono", $"\"{exe}\" --videotest \"{_dir}\" sw-av");
        Assert.EndsWith("bytes", File.ReadAllText(Path.Combine(_dir, "videotest-sw-av.txt")).Trim());
        // Both streams of the sample run exactly two seconds, the picture at 1280x720.
        Assert.Equal(new[] { "h264,1280,720,2.000000", "aac,2.000000" }, Streams(Path.Combine(_dir, "videotest-sw-av.mp4")));
    }

    [Fact]
    public void CaptionWordsLightAtTheirTimesOnTheItemsPlace()
    {
        // Lines are given out of order, with one whose item has no start time and one whose item
        // does not exist.
        JsonObject o = new()
        {
            ["captionLines"] = new JsonArray(
                new JsonObject
                {
                    // "old" was not heard and the line's last words have no times
                    ["item"] = 1, ["b"] = 0.2, ["e"] = 3.2, ["text"] = "So the old keeper climbed on up",
                    ["words"] = new JsonArray(new JsonArray("the", 0.4, 0.6), new JsonArray("keeper", 1.2, 1.6), new JsonArray("climbed", 1.6, 2))
                },
                new JsonObject { ["item"] = 0, ["b"] = 0, ["e"] = 1, ["text"] = "First" },
                new JsonObject { ["item"] = 2, ["b"] = 0, ["e"] = 1, ["text"] = "not rendered" },
                new JsonObject { ["item"] = 7, ["b"] = 0, ["e"] = 1, ["text"] = "no such item" })
        };
        // item 1 starts at 10 s and plays twice as fast (its rate times the book's speed)
        List<VideoMaker.Caption> caps = VideoMaker.Captions(o, [0.7, 10, double.NaN], [1, 2, 1]);
        // The line listed second, starting at 0.7 s, comes out first.
        Assert.Equal(2, caps.Count);
        Assert.Equal(new[] { "First" }, caps[0].Words);
        VideoMaker.Caption c = caps[1];
        // Times within an item are divided by its rate and added to its start: 10 + 0.2/2 = 10.1
        // and 10 + 3.2/2 = 11.6.
        Assert.Equal((10.1, 11.6), (c.Start, c.End));
        // So: the line's start; the: timed; old: half-way to keeper; climbed: timed; on, up: thirds of the way to the end
        Assert.Equal(new[] { 10.1, 10.2, 10.4, 10.6, 10.8, 11.067, 11.333 }, c.At.Select(a => Math.Round(a, 3)));
        // Lit counts the words whose time has come: none before 10.1, three by 10.45 (10.1, 10.2,
        // 10.4), and all seven by 11.5.
        Assert.Equal(0, VideoMaker.Lit(c, 10.0));
        Assert.Equal(3, VideoMaker.Lit(c, 10.45));
        Assert.Equal(7, VideoMaker.Lit(c, 11.5));
    }

    [Fact]
    public void OneCaptionShowsAtATime()
    {
        // Line takes the words, their times, the start and the end; c lies wholly inside b.
        List<VideoMaker.Caption> caps =
        [
            VideoMaker.Line(["a"], [], 1, 2),
            VideoMaker.Line(["b"], [], 3, 6),
            VideoMaker.Line(["c"], [], 4, 5),
        ];
        Assert.Equal(-1, VideoMaker.Showing(caps, 0.5));   // before the first line
        // A line shows from its start time inclusive.
        Assert.Equal(0, VideoMaker.Showing(caps, 1));
        Assert.Equal(-1, VideoMaker.Showing(caps, 2.5));   // between lines
        Assert.Equal(1, VideoMaker.Showing(caps, 3.5));
        Assert.Equal(2, VideoMaker.Showing(caps, 4.5));    // the later line over an earlier one still lasting
        Assert.Equal(-1, VideoMaker.Showing(caps, 5.5));   // the latest line begun has ended
    }
}

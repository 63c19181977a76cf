// Stands in for Windows Media Foundation as NAudio reaches it (package NAudio.Wasapi: MediaFoundationApi,
// MediaFoundationReader, MediaFoundationEncoder) and for the wave-in device (package NAudio.WinMM:
// WaveInEvent). Decoding and encoding are done by ffmpeg; the microphone plays the WAV file named by
// KB_MIC_WAV in real time. Same names and signatures as NAudio 2.2.1, the members the program calls.
using System.Diagnostics;

namespace NAudio.MediaFoundation
{
    public static partial class MediaFoundationApi
    {
        // ffmpeg needs no start-up; a missing ffmpeg shows here as it would on Windows without the codecs.
        public static void Startup()
        {
            using var p = Ffmpeg.Run("ffmpeg", "-version");
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
        }
    }

    internal static class Ffmpeg
    {
        internal static Process Run(string exe, string args)
        {
            var p = Process.Start(new ProcessStartInfo(exe, args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true })!;
            // stderr is drained so a chatty ffmpeg never blocks on a full pipe.
            p.ErrorDataReceived += (_, _) => { };
            p.BeginErrorReadLine();
            return p;
        }

        // Kill races a process that is just ending; either way it is gone afterwards.
        internal static void End(Process p)
        {
            try { if (!p.HasExited) p.Kill(); } catch (SystemException) { }
            p.Dispose();
        }

        internal static string Q(string path) => "\"" + path.Replace("\"", "\\\"") + "\"";

        // ffmpeg's name for a PCM layout.
        internal static string Pcm(NAudio.Wave.WaveFormat f) =>
            f.Encoding == NAudio.Wave.WaveFormatEncoding.IeeeFloat ? "f32le" : f.BitsPerSample == 8 ? "u8" : $"s{f.BitsPerSample}le";

        // Decoder of a file's first audio stream into raw PCM of the given format, from `start` seconds.
        internal static Process Decode(string path, double start, NAudio.Wave.WaveFormat f) =>
            Run("ffmpeg", FormattableString.Invariant($"-v error -nostdin -ss {start:0.######} -i {Q(path)} -map 0:a:0 -vn -f {Pcm(f)} -ar {f.SampleRate} -ac {f.Channels} -"));
    }
}

namespace NAudio.Wave
{
    using NAudio.MediaFoundation;

    /// <summary>Decodes any audio file, or the sound of a video, to 16-bit PCM at its own rate and channels.</summary>
    public class MediaFoundationReader : WaveStream
    {
        private readonly string _path;
        private readonly long _length;
        private Process? _dec;
        private long _start, _read;

        public MediaFoundationReader(string file)
        {
            _path = file;
            using var p = Ffmpeg.Run("ffprobe", $"-v error -select_streams a:0 -show_entries stream=sample_rate,channels,duration:format=duration -of flat {Ffmpeg.Q(file)}");
            var v = p.StandardOutput.ReadToEnd().Split('\n').Select(l => l.Split('=')).Where(kv => kv.Length == 2)
                .ToDictionary(kv => kv[0].Trim(), kv => kv[1].Trim().Trim('"'));
            p.WaitForExit();
            if (!v.TryGetValue("streams.stream.0.sample_rate", out var sr) || !v.TryGetValue("streams.stream.0.channels", out var ch))
                throw new InvalidDataException("no audio stream in " + file);
            WaveFormat = new WaveFormat(int.Parse(sr), 16, int.Parse(ch));
            double Num(string k) => v.TryGetValue(k, out var t) && double.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double x) ? x : double.NaN;
            // The stream's own duration when the container gives one (a video's may differ), else the file's.
            double secs = Num("streams.stream.0.duration");
            if (double.IsNaN(secs)) secs = Num("format.duration");
            if (double.IsNaN(secs)) secs = 0;
            _length = (long)Math.Round(secs * WaveFormat.SampleRate) * WaveFormat.BlockAlign;
        }

        public override WaveFormat WaveFormat { get; }
        public override long Length => _length;

        public override long Position
        {
            get => _start + _read;
            // A seek restarts the decoder at the new place on the next Read.
            set { Stop(); _start = value - value % WaveFormat.BlockAlign; _read = 0; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            _dec ??= Ffmpeg.Decode(_path, (double)_start / WaveFormat.AverageBytesPerSecond, WaveFormat);
            int got = 0, n;
            // Whole frames only, as Media Foundation delivers them.
            count -= count % WaveFormat.BlockAlign;
            while (got < count && (n = _dec.StandardOutput.BaseStream.Read(buffer, offset + got, count - got)) > 0) got += n;
            _read += got;
            return got;
        }

        private void Stop()
        {
            if (_dec != null) Ffmpeg.End(_dec);
            _dec = null;
        }

        protected override void Dispose(bool disposing) { Stop(); base.Dispose(disposing); }
    }

    public class MediaFoundationEncoder
    {
        public static void EncodeToMp3(IWaveProvider inputProvider, string outputFile, int desiredBitRate = 192000) =>
            Encode(inputProvider, outputFile, $"-c:a libmp3lame -b:a {desiredBitRate} -id3v2_version 0 -f mp3");

        // An MPEG-4 file with its moov after the mdat, as the Media Foundation sink writes it.
        public static void EncodeToAac(IWaveProvider inputProvider, string outputFile, int desiredBitRate = 192000) =>
            Encode(inputProvider, outputFile, $"-c:a aac -b:a {desiredBitRate} -f mp4");

        private static void Encode(IWaveProvider src, string path, string codec)
        {
            var f = src.WaveFormat;
            using var p = Process.Start(new ProcessStartInfo("ffmpeg",
                $"-v error -y -f {Ffmpeg.Pcm(f)} -ar {f.SampleRate} -ac {f.Channels} -i - -map_metadata -1 -fflags +bitexact {codec} {Ffmpeg.Q(path)}")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, CreateNoWindow = true })!;
            var err = p.StandardError.ReadToEndAsync();
            try
            {
                var buf = new byte[f.AverageBytesPerSecond];
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0) p.StandardInput.BaseStream.Write(buf, 0, n);
                p.StandardInput.Close();
            }
            catch (IOException) { } // ffmpeg quit early: its exit code and message tell why
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("ffmpeg: " + err.Result.Trim());
        }
    }

    /// <summary>The microphone: the WAV named by KB_MIC_WAV, in the asked format, handed out in real time in
    /// BufferMilliseconds blocks on a thread of its own; silence follows once the file has played.</summary>
    public class WaveInEvent : IDisposable
    {
        private Thread? _thread;
        private volatile bool _stop;

        public static int DeviceCount => string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KB_MIC_WAV")) ? 0 : 1;
        public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
        public int BufferMilliseconds { get; set; } = 100;
        public event EventHandler<WaveInEventArgs>? DataAvailable;

        public void StartRecording()
        {
            if (_thread != null) throw new InvalidOperationException("Already recording");
            var wav = Environment.GetEnvironmentVariable("KB_MIC_WAV");
            if (string.IsNullOrEmpty(wav)) throw new InvalidOperationException("no recording device");
            var dec = Ffmpeg.Decode(wav, 0, WaveFormat);
            int block = WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000;
            block -= block % WaveFormat.BlockAlign;
            _stop = false;
            _thread = new Thread(() =>
            {
                var clock = Stopwatch.StartNew();
                var input = dec.StandardOutput.BaseStream;
                for (long k = 1; !_stop; k++)
                {
                    // Block k is complete BufferMilliseconds × k after the start, as a device fills it.
                    int wait = (int)(k * BufferMilliseconds - clock.ElapsedMilliseconds);
                    if (wait > 0) Thread.Sleep(wait);
                    var buf = new byte[block];
                    int got = 0, n;
                    while (got < block && (n = input.Read(buf, got, block - got)) > 0) got += n;
                    if (_stop) break;
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buf, block));
                }
                Ffmpeg.End(dec);
            }) { IsBackground = true, Name = "WaveInEvent" };
            _thread.Start();
        }

        public void StopRecording() => _stop = true;

        public void Dispose()
        {
            _stop = true;
            _thread?.Join();
            _thread = null;
        }
    }
}

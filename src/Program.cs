using System;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NAudio.CoreAudioApi;
using System.Collections.Concurrent;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace SelnoLor
{
    // Reads audio files into mono float samples at a requested rate and
    // writes mono PCM WAV files. Plain WAV files are decoded directly; every
    // other file goes through NAudio's MediaFoundationReader. Down-mixing and
    // resampling work on in-memory arrays.
    internal
        static class AudioIO
    {
        static bool _mf;
        internal static void Startup()
        {
            // MediaFoundationApi.Startup runs only on the first call; later calls return here, so
            // both Read paths can call Startup freely.
            if (_mf) return;
            MediaFoundationApi.Startup();
            _mf = true;
        }

        /// <summary>
        /// A .wav file is tried with the built-in decoder first. When that returns null (unknown
        /// codec, broken header, read error), the same file is decoded again through Media
        /// Foundation. The result is always mono at the requested rate.
        /// </summary>
        internal static float[] Read(string path, double rate)
        {
            (float[] x, int sr) = Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase)
                ? (ReadWavFast(path) ?? ReadMf(path))
                : ReadMf(path);
            return Resample(x, sr, rate);
        }

        // Decodes through MediaFoundationReader and ToSampleProvider, one
        // second of samples at a time, down-mixed to mono.
        static (float[] x, int rate) ReadMf(string path)
        {
            Startup();   // idempotent, guarantees the MF pipeline is up
            using var r = new MediaFoundationReader(path);
            var sp = r.ToSampleProvider();
            int ch = sp.WaveFormat.Channels, rate = sp.WaveFormat.SampleRate;
            var list = new List<float>(rate * 60);
            var buf = new float[rate * ch];
            int n;
            while ((n = sp.Read(buf, 0, buf.Length)) > 0)
            {
                // Only whole frames are down-mixed. If a read ends partway through a frame, the
                // leftover samples of that frame are dropped rather than averaged with fewer
                // channels.
                for (int i = 0; i + ch - 1 < n; i += ch)
                {
                    float m = 0;
                    for (int c = 0; c < ch; c++) m += buf[i + c];   // Stereo-to-Mono is sample averaging
                    list.Add(m / ch);
                }
            }
            // Media Foundation can open a file and yield no samples. That case is turned into an
            // exception here instead of returning an empty array.
            if (list.Count == 0) throw new InvalidDataException("noaudio");
            return (list.ToArray(), rate);
        }

        // Minimal RIFF decoder: fmt/data only, integer PCM (8, 16, 24 and 32
        // bit) and IEEE32 float. Anything it does not recognise returns null,
        // so the caller falls back to MediaFoundationReader.
        static (float[] x, int rate)? ReadWavFast(string path)
        {
            try
            {
                using var r = new BinaryReader(File.OpenRead(path));
                if (new string(r.ReadChars(4)) != "RIFF") return null;
                r.ReadInt32();
                if (new string(r.ReadChars(4)) != "WAVE") return null;
                int format = 0, channels = 0, rate = 0, bits = 0;
                // Each chunk has an 8-byte header (id and size). The loop stops when fewer than 8
                // bytes remain, so a truncated tail ends the scan instead of throwing.
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    var id = new string(r.ReadChars(4));
                    int size = r.ReadInt32();
                    // RIFF chunks are padded to an even length, so the next chunk starts one byte
                    // later when the size is odd. For example, a 17-byte chunk body is followed by
                    // one pad byte.
                    long next = r.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        // The tag is read as a signed 16-bit value, so the extensible tag 0xFFFE
                        // arrives as -2.
                        format = r.ReadInt16();
                        channels = r.ReadInt16();
                        rate = r.ReadInt32();
                        r.ReadInt32();
                        r.ReadInt16();
                        bits = r.ReadInt16();
                        // Extensible format: the real codec lives in the subtype GUID
                        if (format == -2 && size >= 26) { r.ReadInt16(); r.ReadInt16(); r.ReadInt32(); format = r.ReadInt16(); }
                    }
                    else if (id == "data")
                    {
                        // A data chunk met before any fmt chunk leaves channels at 0 and is
                        // rejected. Only tags 1 (integer PCM) and 3 (IEEE float) are decoded.
                        if (channels <= 0 || (format != 1 && format != 3))
                            return null;
                        // A size of zero or less, or one that runs past the end of the file, is
                        // replaced by whatever bytes remain. Files whose header size was never
                        // filled in still decode this way.
                        if (size <= 0 || r.BaseStream.Position + size > r.BaseStream.Length)
                            size = (int)(r.BaseStream.Length - r.BaseStream.Position);
                        var raw = r.ReadBytes(size);
                        // A trailing partial frame is ignored, because frames is the integer
                        // quotient of the byte count.
                        int fs = bits / 8 * channels;   // bytes per frame
                        int frames = raw.Length / fs;
                        var x = new float[frames];
                        for (int f = 0; f < frames; f++)
                        {
                            float v = 0;
                            for (int c = 0; c < channels; c++)
                            {
                                int o = (f * channels + c) * (bits / 8);
                                // 24-bit samples are assembled little-endian. The sbyte cast on
                                // the top byte sign-extends the value, so 0xFF,0xFF,0xFF reads as
                                // -1, not 16777215.
                                v += format == 3 && bits == 32 ? BitConverter.ToSingle(raw, o)
                                   : bits == 32 ? BitConverter.ToInt32(raw, o) / 2147483648f
                                   : bits == 24 ? (raw[o] | raw[o + 1] << 8 | (sbyte)raw[o + 2] << 16) / 8388608f
                                   : bits == 16 ? BitConverter.ToInt16(raw, o) / 32768f
                                   : bits == 8 ? (raw[o] - 128) / 128f : 0;
                            }
                            x[f] = v / channels;   // Stereo-to-Mono is sample averaging
                        }
                        return (x, rate);
                    }
                    r.BaseStream.Position = next;
                }
            }
            catch (Exception) { }
            return null;
        }

        // Converts between sample rates with NAudio's WDL resampler; rates
        // within half a hertz of each other are left alone.
        internal static float[] Resample(float[] x, double from, double to)
        {
            // An empty input, or rates within half a hertz of each other, returns the same array
            // instance rather than a copy.
            if (Math.Abs(from - to) < 0.5 || x.Length == 0) return x;
            var r = new WdlResamplingSampleProvider(new ArrayProvider(x, (int)Math.Round(from)), (int)Math.Round(to));
            // The capacity is the expected output length plus slack. For example, 48000 samples
            // from 44100 to 48000 Hz reserves 52244 + 4096.
            var o = new List<float>((int)(x.Length * to / from) + 4096);
            var buf = new float[1 << 14];
            int n;
            while ((n = r.Read(buf, 0, buf.Length)) > 0)
                for (int i = 0; i < n; i++) o.Add(buf[i]);
            return o.ToArray();
        }

        // Writes mono 16- or 24-bit PCM through a 1 MB buffered temporary
        // file, 65536 samples at a time, then moves it over the target.
        internal static void WriteWav(float[] x, double rate, string path, int bits = 24)
        {
            int bps = bits / 8, dl = x.Length * bps;
            // The file is written beside the target and then moved over it. A failure partway
            // through therefore leaves any existing target untouched, though a .tmp file may
            // remain.
            string tmp = path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            using (var bw = new BinaryWriter(fs))
            {
                // The RIFF size counts everything after this field: 36 header bytes plus the data
                // length.
                bw.Write(Encoding.ASCII.GetBytes("RIFF")); bw.Write(36 + dl);
                bw.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); bw.Write(16);
                bw.Write((short)1); bw.Write((short)1);
                bw.Write((int)rate);
                // The byte rate and block align use bps alone because the output is always mono.
                bw.Write((int)rate * bps);
                bw.Write((short)bps);
                bw.Write((short)bits);
                bw.Write(Encoding.ASCII.GetBytes("data")); bw.Write(dl);
                var buf = new byte[65536 * bps];
                for (int start = 0; start < x.Length; start += 65536)
                {
                    int n = Math.Min(65536, x.Length - start);
                    for (int i = 0; i < n; i++)
                    {
                        // Samples are clamped before scaling, so 1.5 is written as full scale
                        // (32767 or 8388607) instead of wrapping.
                        double v = Math.Clamp(x[start + i], -1f, 1f);
                        if (bits == 16) { short s = (short)Math.Round(v * 32767); buf[i * 2] = (byte)s; buf[i * 2 + 1] = (byte)(s >> 8); }
                        else { int s = (int)Math.Round(v * 8388607); buf[i * 3] = (byte)s; buf[i * 3 + 1] = (byte)(s >> 8); buf[i * 3 + 2] = (byte)(s >> 16); }
                    }
                    bw.Write(buf, 0, n * bps);
                }
            }
            File.Move(tmp, path, true);
        }

        // Plays the parts back to back as 16-bit PCM, copying each mono
        // sample to every output channel.
        internal static IWaveProvider Pcm16(IReadOnlyList<float[]> parts, int rate, int channels) => new Pcm16Provider(parts, rate, channels);

        sealed class ArrayProvider : ISampleProvider
        {
            readonly float[] _x;
            int _pos;
            /// <summary>
            /// Read returns 0 once the array is used up, which is how the resampler learns the
            /// input has ended.
            /// </summary>
            public ArrayProvider(float[] x, int rate) { _x = x; WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 1); }
            public WaveFormat WaveFormat { get; }
            public int Read(float[] buffer, int offset, int count)
            {
                int n = Math.Min(count, _x.Length - _pos);
                Array.Copy(_x, _pos, buffer, offset, n);
                _pos += n;
                return n;
            }
        }

        sealed class Pcm16Provider : IWaveProvider
        {
            readonly IReadOnlyList<float[]> _parts; readonly int _ch; int _part, _pos;
            public Pcm16Provider(IReadOnlyList<float[]> parts, int rate, int channels) { _parts = parts; _ch = channels; WaveFormat = new WaveFormat(rate, 16, channels); }
            public WaveFormat WaveFormat { get; }
            public int Read(byte[] buffer, int offset, int count)
            {
                int o = 0;
                // Only whole output frames are written. The provider returns 0 after the last
                // part, which ends playback, and empty parts are skipped.
                while (_part < _parts.Count && o + 2 * _ch <= count)
                {
                    var p = _parts[_part];
                    if (_pos >= p.Length) { _part++; _pos = 0; continue; }
                    short s = (short)Math.Round(Math.Clamp(p[_pos++], -1f, 1f) * 32767f);
                    for (int c = 0; c < _ch; c++) { buffer[offset + o++] = (byte)s; buffer[offset + o++] = (byte)(s >> 8); }
                }
                return o;
            }
        }
    }

    // Tone settings for Render: warmth, clarity and room amount.
    internal struct Tone
    {
        public float Warmth, Clarity, Room;
        /// <summary>
        /// A negative Room also counts as flat, because only Room &gt; 0.01 adds reverb.
        /// </summary>
        public readonly bool IsFlat => Math.Abs(Warmth) < 0.01 && Math.Abs(Clarity) < 0.01 && Room < 0.01;
    }

    internal static class DSP
    {
        // Strip leading and trailing silence and shorten long pauses.
        // RMS is taken over 10 ms windows; a window counts as silent below
        // 0.0178 of the loudest one (about -35 dB). 40 ms are kept before the
        // first and after the last loud window.
        public static float[] Tidy(float[] x, double sr)
        {
            int w = Math.Max(1, (int)(sr * 0.01)), n = x.Length / w;
            // Eight 10 ms windows (80 ms) or fewer are returned untouched.
            if (n <= 8) return x;
            var e = new float[n]; float peak = 0;
            for (int i = 0; i < n; i++)
            {
                float s = 0;
                for (int j = i * w; j < (i + 1) * w; j++) s += x[j] * x[j];
                e[i] = MathF.Sqrt(s / w);
                peak = Math.Max(peak, e[i]);
            }
            // Near-digital silence is returned as is. Otherwise the relative threshold would treat
            // noise as signal.
            if (peak <= 0.0001f) return x;
            float thr = peak * 0.0178f;
            int first = Array.FindIndex(e, v => v >= thr), last = Array.FindLastIndex(e, v => v >= thr);
            if (first < 0) return x;
            // Inside the usable span, a silent stretch longer than 400 ms is
            // cut down to its first and last 150 ms; shorter ones stay whole.
            var keep = new List<float>(x.Length);
            // The kept span is padded by 4 windows (40 ms) on each side. At 48 kHz, w is 480
            // samples.
            int end = Math.Min(n, last + 1 + 4);
            for (int a = Math.Max(0, first - 4); a < end;)
            {
                if (e[a] < thr && a > first && a < last)
                {
                    int b = a; while (b < last && e[b] < thr) b++;
                    // A gap of 40 windows (400 ms) is long, and 15 windows at each end keep 150 ms
                    // of it.
                    if (b - a > 40) { keep.AddRange(new ArraySegment<float>(x, a * w, 15 * w)); keep.AddRange(new ArraySegment<float>(x, (b - 15) * w, 15 * w)); }
                    else keep.AddRange(new ArraySegment<float>(x, a * w, (b - a) * w));
                    a = b;
                }
                else { keep.AddRange(new ArraySegment<float>(x, a * w, w)); a++; }
            }
            // Samples past the last whole window are appended only when the padded span reaches
            // the end of the input.
            if (end == n && n * w < x.Length) keep.AddRange(new ArraySegment<float>(x, n * w, x.Length - n * w));
            var y = keep.ToArray();
            // Fade both ends in and out over 5 ms.
            {
                // The fade is capped at half the output length, so the fade-in and fade-out never
                // overlap.
                int f = Math.Min(y.Length / 2, (int)(sr * 0.005));
                for (int i = 0; i < f; i++) { float k = i / (float)Math.Max(1, f); y[i] *= k; y[y.Length - 1 - i] *= k; }
            }
            return y;
        }

        // Speed and pitch, set independently: the buffer is time-stretched by
        // pitch / rate and then resampled back by the pitch factor. Tone is a
        // low shelf at 180 Hz, a presence peak at 3.5 kHz, a high shelf at
        // 9 kHz and optional reverb. With nothing to do the input is
        // returned unchanged.
        internal static float[] Render(float[] x, double sr, float rate = 1f, float pitchCents = 0f, Tone tone = default)
        {
            bool move = Math.Abs(rate - 1) > 0.001 || Math.Abs(pitchCents) > 0.5;
            if (!move && tone.IsFlat) return x;
            float[] y = x;
            if (move)
            {
                double f = Math.Pow(2, pitchCents / 1200);
                // Stretching by f/rate and then resampling from sr·f down to sr leaves a length of
                // x/rate with the pitch scaled by f. For example, +1200 cents at rate 1 gives f =
                // 2: the audio is stretched to twice its length, then halved while the pitch
                // doubles.
                y = Stretch(y, sr, f / rate);
                if (Math.Abs(f - 1) > 0.0001) y = AudioIO.Resample(y, sr * f, sr);
            }
            if (!tone.IsFlat)
            {
                y = Biquad.Run(y, Biquad.LowShelf(sr, 180, tone.Warmth * 4));
                y = Biquad.Run(y, Biquad.Peak(sr, 3500, 1.2, tone.Clarity * 4));
                y = Biquad.Run(y, Biquad.HighShelf(sr, 9000, tone.Clarity * 2 - Math.Max(0f, tone.Warmth) * 1.5));
                if (tone.Room > 0.01)
                {
                    var w = new float[y.Length + (int)(sr * 0.6)];
                    Array.Copy(y, w, y.Length);
                    y = SoundLib.Reverb(w, tone.Room * 0.28f, 0.55 * sr / 44100);   // 600 ms of extra room for the reverb tail
                }
            }
            return y;
        }

        // Overlap-add time stretch: 30 ms Hann windows at 50% overlap, each
        // placed at the best-correlating offset near its nominal position
        // (searched every second sample, correlated every fourth).
        internal static float[] Stretch(float[] x, double sr, double factor)
        {
            if (Math.Abs(factor - 1) < 0.0001 || x.Length < 64) return x;
            // The window is kept even so half is exact. At 48 kHz: win 1440, half 720, search 180.
            int win = Math.Max(64, (int)(sr * 0.03) & ~1), half = win / 2, search = Math.Max(8, win / 8);
            // The output always advances by half, and the input advances by half/factor. A factor
            // above 1 therefore re-reads input and lengthens the result.
            double aDiv = half / factor;
            int o = (int)(x.Length * factor);
            var y = new float[o + win]; var win_ = new float[win];
            for (int i = 0; i < win; i++) win_[i] = (float)(0.5 - 0.5 * Math.Cos(6.283185307179586 * i / win));   // Hann
            int last = 0; for (int j = 0; j * half < o; j++)
            {
                int pos = j * half, target = (int)(j * aDiv), best = target;
                if (j > 0)
                {
                    // The candidate is correlated with the input that would follow the previously
                    // placed segment, which keeps the waveform continuous across the overlap.
                    int tail = last + half; double top = double.NegativeInfinity;
                    int lo = Math.Max(0, target - search), hi = Math.Min(x.Length - win, target + search);
                    for (int s = lo; s <= hi; s += 2)
                    {
                        double c = 0; for (int i = 0; i < half; i += 4) { int a = tail + i, b = s + i; if (a >= x.Length || b >= x.Length) break; c += x[a] * x[b]; }
                        if (c > top) { top = c; best = s; }
                    }
                    if (hi < lo) best = Math.Max(0, Math.Min(target, x.Length - 1));   // input shorter than one window: keep the advance continuous
                }
                for (int i = 0; i < win && pos + i < y.Length; i++) { int p = best + i; if (p >= x.Length) break; y[pos + i] += x[p] * win_[i]; }
                last = best;
            }
            Array.Resize(ref y, o); return y;
        }

        // Integrated loudness after ITU-R BS.1770: K-weighting, 400 ms
        // blocks every 100 ms, an absolute gate at -70 LKFS and a relative
        // gate 10 LU below the mean of the survivors. Input shorter than one
        // block is measured as a whole.
        internal static double Loudness(float[] x, double sr)
        {
            // Both K-weighting stages run before blocking. The input is mono, so no channel
            // weighting is applied.
            var y = Biquad.Run(Biquad.Run(x, KShelf(sr)), KHighPass(sr));
            int win = (int)(0.4 * sr), hop = (int)(0.1 * sr);
            if (y.Length <= win)
            {
                double m = 0; foreach (var v in y) m += v * v; m /= Math.Max(1, y.Length);
                return -0.691 + 10 * Math.Log10(Math.Max(m, 1e-12));
            }
            var blocks = new List<double>();
            for (int i = 0; i + win <= y.Length; i += hop) { double s = 0; for (int j = i; j < i + win; j++) s += y[j] * y[j]; blocks.Add(s / win); }
            var f = blocks.Where(m => -0.691 + 10 * Math.Log10(Math.Max(m, 1e-12)) > -70).ToList();   // absolute gate
            // When every block falls below -70 LKFS, the result is reported as -70.
            if (f.Count == 0) return -70;
            double rel = -0.691 + 10 * Math.Log10(f.Average()) - 10;
            var g = f.Where(m => -0.691 + 10 * Math.Log10(Math.Max(m, 1e-12)) > rel).ToList();   // relative gate
            // If the relative gate drops every block, the ungated mean of the absolute survivors
            // is returned.
            if (g.Count == 0) return rel + 10;
            return -0.691 + 10 * Math.Log10(g.Average());
        }

        static Biquad.Coef KShelf(double sr)
        {
            // BS.1770 pre-filter, stage 1 (high shelf).
            double f = 1681.974450955533, g = 3.999843853973347, q = 0.7071752369554196;
            // The analog prototype is mapped with tan prewarping, so the K curve holds at any
            // sample rate, not just 48 kHz.
            double k = Math.Tan(Math.PI * f / sr), vb = Math.Pow(10, g / 20), vl = Math.Pow(vb, 0.4996667741545416);
            double a0 = 1 + k / q + k * k;
            return new Biquad.Coef((vb + vl * k / q + k * k) / a0, 2 * (k * k - vb) / a0, (vb - vl * k / q + k * k) / a0, 2 * (k * k - 1) / a0, (1 - k / q + k * k) / a0);
        }

        static Biquad.Coef KHighPass(double sr)
        {
            // BS.1770 pre-filter, stage 2 (high pass).
            double f = 38.13547087602444, q = 0.5003270373238773, k = Math.Tan(Math.PI * f / sr);
            double a0 = 1 + k / q + k * k;
            return new Biquad.Coef(1 / a0, -2 / a0, 1 / a0, 2 * (k * k - 1) / a0, (1 - k / q + k * k) / a0);
        }

        // Peak limiter. The gain needed over the next 5 ms is found with a
        // sliding minimum and applied at once; it recovers with an 80 ms
        // release, and any sample still over the ceiling is clipped to it.
        internal static void Limit(float[] x, double sr, double ceilingDB)
        {
            // For example, a ceiling of -1 dB gives c ≈ 0.891, and a sample at 1.2 then wants gain
            // ≈ 0.743.
            float c = (float)Math.Pow(10, ceilingDB / 20);
            int ahead = Math.Max(1, (int)(0.005 * sr));
            var wish = new float[x.Length];
            // This is a per-sample coefficient. At 48 kHz it is exp(-1/3840).
            float release = (float)Math.Exp(-1 / (0.08 * sr));
            for (int i = 0; i < x.Length; i++) { float v = Math.Abs(x[i]); wish[i] = v > c ? c / v : 1; }
            var want = new float[x.Length]; var q = new LinkedList<(int, float)>();
            for (int i = 0; i < x.Length; i++)
            {
                int p = i + ahead;
                // The deque holds indices with rising gains, so its front is the minimum wanted
                // gain over the next ahead samples. Each index enters and leaves once, so the pass
                // is linear.
                if (p < x.Length) { while (q.Count > 0 && q.Last.Value.Item2 >= wish[p]) q.RemoveLast(); q.AddLast((p, wish[p])); }
                while (q.Count > 0 && q.First.Value.Item1 < i) q.RemoveFirst();
                want[i] = Math.Min(wish[i], q.Count > 0 ? q.First.Value.Item2 : 1);
            }
            float level = 1;
            for (int i = 0; i < x.Length; i++)
            {
                // A lower target is taken at once (instant attack). A higher one is approached
                // exponentially through release.
                level = want[i] < level ? want[i] : want[i] - (want[i] - level) * release;
                x[i] *= level;
                if (Math.Abs(x[i]) > c) x[i] = x[i] > 0 ? c : -c;   // never past the ceiling
            }
        }

        // Applies a gain in dB in place.
        internal static void Gain(float[] x, double db) { float g = (float)Math.Pow(10, db / 20); for (int i = 0; i < x.Length; i++) x[i] *= g; }

        // Mixes a looped bed under the voice. An envelope follower (30 ms
        // attack, 450 ms release) ducks the bed while the voice is active,
        // the bed gain glides towards its target, and optional fades are
        // applied at the start and end.
        internal static float[] MixBed(float[] voice, float[] bed, double sr, double volumeDB, double duckDB, double fadeIn, double fadeOut)
        {
            if (bed.Length == 0 || voice.Length == 0) return voice;
            var y = (float[])voice.Clone();
            // Attack and release are one-pole coefficients per sample. The envelope rises with the
            // 30 ms one and falls with the 450 ms one.
            float duck = (float)Math.Exp(-1 / (0.03 * sr));
            float decay = (float)Math.Exp(-1 / (0.45 * sr));
            // A voice envelope above 0.02 (about -34 dBFS) counts as speech and ducks the bed.
            float env = 0f, thr = 0.02f;
            float lin = (float)Math.Pow(10, volumeDB / 20f), low = (float)Math.Pow(10, duckDB / 20f);
            int inN = (int)(fadeIn * sr), outN = (int)(fadeOut * sr);
            float held = lin;
            for (int i = 0; i < y.Length; i++)
            {
                float v = Math.Abs(voice[i]);
                env = v > env ? duck * env + (1 - duck) * v : decay * env + (1 - decay) * v;
                float want = env > thr ? lin * low : lin;
                // The glide moves 0.06% of the gap each sample, a time constant of about 1667
                // samples (about 35 ms at 48 kHz).
                held += (want - held) * 0.0006f;
                float fade = 1f;
                if (inN > 0 && i < inN) fade = (float)i / inN;
                if (outN > 0 && i > y.Length - outN) fade = Math.Min(fade, (float)(y.Length - i) / outN);
                // The bed repeats from its start via the modulo and never extends the output past
                // the voice length.
                y[i] += bed[i % bed.Length] * held * fade;
            }
            return y;
        }
    }

    // Direct-form I biquad with double-precision state, plus RBJ cookbook
    // shelf and peaking designs.
    internal static class Biquad
    {
        internal static float[] Run(float[] x, Coef c)
        {
            var y = new float[x.Length];
            // z2 and w2 hold the input and output from two samples back; x1 and y1 hold the
            // previous ones.
            double z2 = 0, x1 = 0, w2 = 0, y1 = 0;
            for (int i = 0; i < x.Length; i++)
            {
                double v = x[i], o = c.B0 * v + c.B1 * x1 + c.B2 * z2 - c.A1 * y1 - c.A2 * w2;
                z2 = x1; x1 = v; w2 = y1; y1 = o;
                y[i] = (float)o;
            }
            return y;
        }

        internal static Coef LowShelf(double sr, double f, double db) => Shelf(sr, f, db, true);
        internal static Coef HighShelf(double sr, double f, double db) => Shelf(sr, f, db, false);

        static Coef Shelf(double sr, double f, double db, bool low)
        {
            // The corner frequency is capped at 0.45·sr so tan and cos stay below Nyquist at low
            // sample rates.
            double A = Math.Pow(10, db / 40), w = 6.283185307179586 * Math.Min(f, sr * 0.45) / sr;
            // This alpha matches a shelf slope of 1 in the cookbook formulas.
            double cw = Math.Cos(w), z = Math.Sin(w) / 2 * Math.Sqrt(2), beta = 2 * Math.Sqrt(A) * z;
            double a0, a1, a2, b0, b1, b2;
            if (low)
            {
                b0 = A * (A + 1 - (A - 1) * cw + beta); b1 = 2 * A * (A - 1 - (A + 1) * cw); b2 = A * (A + 1 - (A - 1) * cw - beta);
                a0 = A + 1 + (A - 1) * cw + beta; a1 = -2 * (A - 1 + (A + 1) * cw); a2 = A + 1 + (A - 1) * cw - beta;
            }
            else
            {
                b0 = A * (A + 1 + (A - 1) * cw + beta); b1 = -2 * A * (A - 1 + (A + 1) * cw); b2 = A * (A + 1 + (A - 1) * cw - beta);
                a0 = A + 1 - (A - 1) * cw + beta; a1 = 2 * (A - 1 - (A + 1) * cw); a2 = A + 1 - (A - 1) * cw - beta;
            }
            return new Coef(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
        }

        internal static Coef Peak(double sr, double f, double octaves, double db)
        {
            double A = Math.Pow(10, db / 40), w = 6.283185307179586 * f / sr;
            // The bandwidth is given in octaves, and the sinh term converts it to the digital
            // alpha at this centre frequency.
            double sw = Math.Sin(w), cw = Math.Cos(w), alpha = sw * Math.Sinh(Math.Log(2) / 2 * octaves * w / sw);
            double a0 = 1 + alpha / A;
            return new Coef((1 + alpha * A) / a0, -2 * cw / a0, (1 - alpha * A) / a0, -2 * cw / a0, (1 - alpha / A) / a0);
        }

        internal readonly record struct Coef(double B0, double B1, double B2, double A1, double A2);
    }
}

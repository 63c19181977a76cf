/*
 * Decodes audio files into mono float samples at a requested rate, and writes mono PCM WAV files
 * or interleaved 16-bit streams for encoders. Read first tries a direct RIFF parse for .wav files
 * and falls back to Media Foundation when that returns null, then resamples the result. Media
 * Foundation start-up is tracked in the static _mf flag, and ReadMf calls Startup itself before
 * decoding. Both WriteWav overloads write to a .tmp file and move it over the target. The Pcm16
 * providers convert lazily as the encoder pulls bytes.
 */
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace SelnoLor
{
    static class AudioIO
    {
        /// <summary>
        /// Set once MediaFoundationApi.Startup has run, so later Startup calls do nothing.
        /// </summary>
        static bool _mf;

        internal static void Startup()
        {
            if (!_mf)
            {
                MediaFoundationApi.Startup();
                _mf = true;
            }
        }

        // Read any input format Media Foundation can decode (WAV, MP3, M4A/AAC, WMA, ...)

        internal static float[] Read(string path, double rate)
        {
            float[] x;
            int sr;
            // A null from ReadWavFast covers both unsupported encodings and any parse exception,
            // so such a .wav still decodes through Media Foundation.
            if (Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase)
                && ReadWavFast(path) is (float[] w, int r))
                (x, sr) = (w, r);
            else
                (x, sr) = ReadMf(path);
            // Resample hands back the same array when the two rates differ by less than 0.5.
            return Resample(x, sr, rate);
        }

        // Stream decode→downmix in fixed blocks straight into a List — no
        // MediaFoundationReader.ReadFully (one giant byte[]), no interleaved
        // MemoryStream+ToArray of the whole file (2× peak), no whole-track
        // float[] before resampling. Peak = the track floats themselves.
        static (float[] x, int sr) ReadMf(string path)
        {
            Startup();
            using var mf = new MediaFoundationReader(path);
            ISampleProvider sp = mf.ToSampleProvider();
            int ch = sp.WaveFormat.Channels, sr = sp.WaveFormat.SampleRate;
            // Capacity for one minute of mono samples is only a starting size; the list grows past
            // it for longer tracks.
            var list = new List<float>(sr * 60);
            // Holds one second of interleaved samples per read.
            var buf = new float[sr * ch];
            int n;
            // The inner condition drops a trailing partial frame: with ch=2 and n=5, frames start
            // at 0 and 2, while a frame at 4 would need index 5 and is skipped.
            while ((n = sp.Read(buf, 0, buf.Length)) > 0)
                for (int i = 0; i + ch - 1 < n; i += ch)
                {
                    float s = 0;
                    for (int c = 0; c < ch; c++) s += buf[i + c];
                    list.Add(s / ch);
                }
            // A track that decodes to no frames is an error here rather than an empty array.
            if (list.Count == 0) throw new InvalidDataException("noaudio");
            return (list.ToArray(), sr);
        }

        // Reads the data chunk in bulk and decodes it in memory instead of
        // going through NAudio's WAV path. null → let NAudio try.
        static (float[], int)? ReadWavFast(string path)
        {
            // Any exception, for example a truncated header hitting end of stream, lands in the
            // empty catch and gives null.
            try
            {
                using var br = new BinaryReader(File.OpenRead(path));
                if (new string(br.ReadChars(4)) != "RIFF") return null;
                // The RIFF size field is skipped; the chunk walk below uses the real stream length
                // instead.
                br.ReadInt32();
                if (new string(br.ReadChars(4)) != "WAVE") return null;
                int fmt = 0, ch = 0, sr = 0, bits = 0;
                // Walks chunks while a full 8-byte id and size header still fits.
                while (br.BaseStream.Position + 8 <= br.BaseStream.Length)
                {
                    string id = new string(br.ReadChars(4));
                    int sz = br.ReadInt32();
                    // Chunks are padded to an even length, so a 25-byte chunk is followed by the
                    // next header 26 bytes on.
                    long next = br.BaseStream.Position + sz + (sz & 1);
                    if (id == "fmt ")
                    {
                        fmt = br.ReadInt16(); ch = br.ReadInt16(); sr = br.ReadInt32();
                        // Byte rate and block align are skipped; the block size is derived from
                        // bits and channels instead.
                        br.ReadInt32(); br.ReadInt16(); bits = br.ReadInt16();
                        // For the extensible tag (0xFFFE, read as -2), the cbSize, valid-bits and
                        // channel-mask fields are skipped, and the first 16 bits of the sub-format
                        // GUID become the real tag (1 integer, 3 float); sz >= 26 ensures those
                        // bytes are in the chunk.
                        if (fmt == unchecked((short)0xFFFE) && sz >= 26)
                        {
                            br.ReadInt16(); br.ReadInt16(); br.ReadInt32();
                            fmt = br.ReadInt16();
                        }
                    }
                    else if (id == "data")
                    {
                        // Float is read at 32 bits only; 64-bit float goes to Media Foundation.
                        if (ch <= 0 || (fmt != 1 && fmt != 3) || (fmt == 3 && bits != 32)) return null;
                        // A declared size of zero or one running past the end is replaced by
                        // everything left in the file.
                        if (sz <= 0 || br.BaseStream.Position + sz > br.BaseStream.Length)
                            sz = (int)(br.BaseStream.Length - br.BaseStream.Position);
                        byte[] raw = br.ReadBytes(sz);
                        // Bits below 8 give bs = 0, so the division on the next line throws and
                        // the catch returns null.
                        int bs = bits / 8;
                        // Whole frames only; leftover bytes of a partial frame are ignored.
                        int n = raw.Length / (bs * ch);
                        var x = new float[n];
                        for (int i = 0; i < n; i++)
                        {
                            float s = 0;
                            for (int c = 0; c < ch; c++)
                            {
                                int o = (i * ch + c) * bs;
                                // Integer widths are divided by 2^(bits-1) to land in [-1, 1);
                                // 24-bit takes its sign from the top byte cast to sbyte, so bytes
                                // 00 00 80 give -8388608 and -1.0; 8-bit is unsigned around 128;
                                // any other width adds 0.
                                s += fmt == 3 && bits == 32 ? BinaryPrimitives.ReadSingleLittleEndian(raw.AsSpan(o))
                                   : bits == 32 ? BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(o)) / 2147483648f
                                   : bits == 24 ? ((raw[o] | raw[o + 1] << 8 | (sbyte)raw[o + 2] << 16)) / 8388608f
                                   : bits == 16 ? BinaryPrimitives.ReadInt16LittleEndian(raw.AsSpan(o)) / 32768f
                                   : bits == 8 ? (raw[o] - 128) / 128f : 0;
                            }
                            x[i] = s / ch;
                        }
                        // Returns at the first data chunk, so fmt must come before it; otherwise
                        // ch is still 0 and the check above returns null.
                        return (x, sr);
                    }
                    br.BaseStream.Position = next;
                }
            }
            catch (Exception) { }
            // Reached when the chunks end without a data chunk.
            return null;
        }

        internal static float[] Resample(float[] x, double from, double to)
        {
            if (Math.Abs(from - to) < 0.5 || x.Length == 0) return x;
            // Both rates are rounded to whole hertz, as WaveFormat takes integer rates.
            var src = new ArrayProvider(x, (int)Math.Round(from));
            var rs = new WdlResamplingSampleProvider(src, (int)Math.Round(to));
            // Capacity is the expected output length plus slack: 44100 samples from 44100 to 48000
            // Hz reserves 48000 + 4096.
            var list = new List<float>((int)(x.Length * to / from) + 4096);
            var buf = new float[16384];
            int n;
            while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                for (int i = 0; i < n; i++) list.Add(buf[i]);
            return list.ToArray();
        }

        /// <summary>
        /// Single-pass mono float source over an array: _pos only moves forward, and Read returns 0
        /// once the array is used up, which ends the resampler loop.
        /// </summary>
        sealed class ArrayProvider : ISampleProvider
        {
            readonly float[] _x;
            int _pos;
            public ArrayProvider(float[] x, int rate)
            { _x = x; WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 1); }
            public WaveFormat WaveFormat { get; }
            public int Read(float[] buffer, int offset, int count)
            {
                int n = Math.Min(count, _x.Length - _pos);
                Array.Copy(_x, _pos, buffer, offset, n);
                _pos += n;
                return n;
            }
        }

        // -------------------- WAV output --------------------

        // Write to a .tmp sibling then rename over — a crash/kill mid-write
        // leaves either the previous good file or nothing, never a truncated
        // "finished" WAV. 1 MB write buffer.
        // bits: 16 or 24 — integer PCM is the safe archive format.

        // Converted and written in bounded batches of 65536 samples.
        internal static void WriteWav(float[] x, double rate, string path, int bits = 24)
        {
            int bs = bits / 8;
            int dataLen = x.Length * bs;
            string tmp = path + ".tmp";
            try
            {
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                using (var bw = new BinaryWriter(fs))
                {
                    bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                    // 36 is "WAVE" (4) plus the fmt chunk with its header (24) plus the data chunk
                    // header (8).
                    bw.Write(36 + dataLen);
                    bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                    // fmt chunk length 16, tag 1 (integer PCM), one channel.
                    bw.Write(16); bw.Write((short)1); bw.Write((short)1);
                    // Byte rate is rate times block align, which for mono is just bs; the rate is
                    // truncated to an integer.
                    bw.Write((int)rate); bw.Write((int)rate * bs);
                    bw.Write((short)bs); bw.Write((short)bits);
                    bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                    bw.Write(dataLen);
                    var buf = new byte[65536 * bs];
                    for (int off = 0; off < x.Length; off += 65536)
                    {
                        int n = Math.Min(65536, x.Length - off);
                        for (int i = 0; i < n; i++)
                        {
                            // Clamped samples scale by 32767 or 8388607, so -1 and 1 map
                            // symmetrically; 0.5 gives 16383.5, which Math.Round takes to even,
                            // 16384.
                            double v = Math.Clamp((double)x[off + i], -1, 1);
                            if (bits == 16)
                            {
                                short s = (short)Math.Round(v * 32767);
                                buf[i * 2] = (byte)s; buf[i * 2 + 1] = (byte)(s >> 8);
                            }
                            else
                            {
                                int s = (int)Math.Round(v * 8388607);
                                // The low three bytes of the int, little-endian; two's complement
                                // puts the sign in the third byte.
                                buf[i * 3] = (byte)s; buf[i * 3 + 1] = (byte)(s >> 8); buf[i * 3 + 2] = (byte)(s >> 16);
                            }
                        }
                        bw.Write(buf, 0, n * bs);
                    }
                }
                // Runs only after both using blocks have flushed and closed the temp file, and
                // replaces any existing file at path.
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception)
            {
                // Deletion errors are swallowed so the original exception is the one rethrown.
                try { File.Delete(tmp); } catch { }
                throw;
            }
        }

        /// <summary>Mono float parts → interleaved 16-bit PCM wave provider (lazy, for mp3/opus encoders).</summary>
        internal static IWaveProvider Pcm16(IReadOnlyList<float[]> parts, int rate, int channels)
            => new Pcm16Provider(parts, rate, channels);

        /// <summary>
        /// Steps through the parts in order, turning each mono sample into 16-bit and copying it to
        /// every channel; _part and _pos persist across Read calls, so the encoder may pull any
        /// amount at a time.
        /// </summary>
        sealed class Pcm16Provider : IWaveProvider
        {
            readonly IReadOnlyList<float[]> _parts;
            readonly int _ch;
            int _part, _pos;
            public Pcm16Provider(IReadOnlyList<float[]> parts, int rate, int channels)
            { _parts = parts; _ch = channels; WaveFormat = new WaveFormat(rate, 16, channels); }
            public WaveFormat WaveFormat { get; }
            public int Read(byte[] buffer, int offset, int count)
            {
                int o = 0;
                // Writes only whole frames: with count 10 and two channels, two 4-byte frames fit
                // and 8 is returned; once every part is used up it returns 0.
                while (_part < _parts.Count && o + 2 * _ch <= count)
                {
                    var p = _parts[_part];
                    // Finished or empty parts are skipped without writing anything.
                    if (_pos >= p.Length) { _part++; _pos = 0; continue; }
                    short s = (short)Math.Round(Math.Clamp(p[_pos++], -1f, 1f) * 32767);
                    for (int c = 0; c < _ch; c++)
                    {
                        buffer[offset + o++] = (byte)s;
                        buffer[offset + o++] = (byte)(s >> 8);
                    }
                }
                return o;
            }
        }

        // Same WAV writer fed from a spool.
        // One spool pass instead of a full float[] copy of the project.
        internal static void WriteWav(PcmSpool sp, double rate, string path, int bits = 24)
        {
            int bs = bits / 8;
            // Total is the spool's sample count; long keeps the byte length from overflowing for
            // long projects.
            long dataLen = sp.Total * bs;
            string tmp = path + ".tmp";
            try
            {
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                using (var bw = new BinaryWriter(fs))
                {
                    bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                    // Sizes past 4 GiB saturate at the uint maximum instead of wrapping; the data
                    // size below is capped 36 lower so 36 plus it still fits.
                    bw.Write((uint)Math.Min(36 + dataLen, 0xFFFFFFFFL));
                    bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                    bw.Write(16); bw.Write((short)1); bw.Write((short)1);
                    bw.Write((int)rate); bw.Write((int)rate * bs);
                    bw.Write((short)bs); bw.Write((short)bits);
                    bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                    bw.Write((uint)Math.Min(dataLen, 0xFFFFFFFFL - 36));
                    var f = new float[65536];
                    var buf = new byte[65536 * bs];
                    // Floats reads the spool files as 4-byte samples, so this overload expects a
                    // spool created with Float set.
                    using var r = sp.Read();
                    int got;
                    // Floats returns 0 only after the last spool file is exhausted.
                    while ((got = r.Floats(f, f.Length)) > 0)
                    {
                        for (int i = 0; i < got; i++)
                        {
                            double v = Math.Clamp((double)f[i], -1, 1);
                            if (bits == 16)
                            {
                                short s = (short)Math.Round(v * 32767);
                                buf[i * 2] = (byte)s; buf[i * 2 + 1] = (byte)(s >> 8);
                            }
                            else
                            {
                                int s = (int)Math.Round(v * 8388607);
                                buf[i * 3] = (byte)s; buf[i * 3 + 1] = (byte)(s >> 8); buf[i * 3 + 2] = (byte)(s >> 16);
                            }
                        }
                        bw.Write(buf, 0, got * bs);
                    }
                }
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception)
            {
                try { File.Delete(tmp); } catch { }
                throw;
            }
        }

        /// <summary>Spool → interleaved 16-bit PCM for mp3/opus (one read pass).</summary>
        internal static IWaveProvider Pcm16(PcmSpool sp, int rate, int channels)
            => new SpoolPcm16Provider(sp, rate, channels);

        /// <summary>
        /// Holds one spool Reader, opened in the constructor; Bytes16 reads 2-byte samples, so the
        /// spool must be created without Float, and Dispose closes the reader's current file.
        /// </summary>
        sealed class SpoolPcm16Provider : IWaveProvider, IDisposable
        {
            readonly PcmSpool.Reader _r;
            readonly int _ch;
            byte[] _tmp = Array.Empty<byte>();
            public SpoolPcm16Provider(PcmSpool sp, int rate, int channels)
            { _r = sp.Read(); _ch = channels; WaveFormat = new WaveFormat(rate, 16, channels); }
            public WaveFormat WaveFormat { get; }
            public int Read(byte[] buffer, int offset, int count)
            {
                // Asks only for as many mono samples as fill whole frames; a count smaller than
                // one frame yields 0.
                int samples = count / (2 * _ch);
                if (samples <= 0) return 0;
                // The scratch buffer only grows and is reused between calls.
                if (_tmp.Length < samples * 2) _tmp = new byte[samples * 2];
                int got = _r.Bytes16(_tmp, samples);
                int o = 0;
                // Each little-endian 16-bit mono sample is repeated once for each channel.
                for (int i = 0; i < got; i++)
                    for (int c = 0; c < _ch; c++)
                    {
                        buffer[offset + o++] = _tmp[2 * i];
                        buffer[offset + o++] = _tmp[2 * i + 1];
                    }
                return o;
            }
            public void Dispose() => _r.Dispose();
        }
    }
}

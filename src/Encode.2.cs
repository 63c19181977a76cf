/*
 * Turns float sample buffers into MP3, AAC (M4A/M4B) or FLAC files. MP3 and AAC go through
 * ViaWindows, which feeds NAudio's Media Foundation encoder a PCM provider from AudioIO and
 * retries in stereo if mono fails. The encoder writes a temporary file, which is then either
 * prefixed with an ID3v2.3 tag from Id3 (MP3) or handed to Mp4.Remux with chapters and metadata
 * (AAC). FLAC is written natively by FlacWriter: a STREAMINFO block, then CRC-checked 4096-sample
 * frames, each holding one FIXED-predictor subframe packed by Bits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelnoLor;

/// <summary>Audiobook encoders.</summary>
internal static class Encode
{
    internal sealed class Meta
    {
        public string Title = "", Author = "", Narrator = "", Year = "";
        /// <summary>
        /// Genre is the only field with a non-empty default, so a TCON frame is written unless it
        /// is set to empty; empty strings make Id3 omit their frame.
        /// </summary>
        public string Genre = "Audiobook", Comment = "";
        public byte[]? Cover;
    }

    /// <summary>Runs a Windows encoder on 16-bit PCM, first mono, then stereo.</summary>
    private static void ViaWindows(Func<NAudio.Wave.IWaveProvider, bool> encode,
                                   IReadOnlyList<float[]> x, int sr)
    {
        AudioIO.Startup();
        // Holds the most recent exception. If both attempts return false without throwing, the
        // message ends in "none"; if mono throws and stereo returns false, the mono error is
        // reported.
        Exception? last = null;
        foreach (int ch in new[] { 1, 2 })
        {
            // False or an exception moves on to the next channel count; the first success returns
            // at once.
            try { if (encode(AudioIO.Pcm16(x, sr, ch))) return; }
            catch (Exception e) { last = e; }
        }
        throw new IOException("encoder: " + (last?.Message ?? "none"));
    }

    internal static void Mp3(float[] x, double sr, string path, int kbps, Meta meta, int track = 0)
        => Mp3((IReadOnlyList<float[]>)new[] { x }, sr, path, kbps, meta, track);

    internal static void Mp3(IReadOnlyList<float[]> x, double sr, string path, int kbps, Meta meta, int track = 0)
    {
        string tmp = path + ".enc.mp3";
        // A missing or zero-length output counts as failure, so ViaWindows tries stereo next. kbps
        // is scaled to bits per second, e.g. 128 -> 128000.
        ViaWindows(w => { NAudio.Wave.MediaFoundationEncoder.EncodeToMp3(w, tmp, kbps * 1000);
            return System.IO.File.Exists(tmp) && new FileInfo(tmp).Length > 0; }, x, (int)sr);
        byte[] body = File.ReadAllBytes(tmp);
        File.Delete(tmp);
        // FileMode.Create truncates any existing file at path, but only after encoding has
        // succeeded.
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        byte[] tag = Id3(meta, track);
        fs.Write(tag);
        fs.Write(body);
    }

    /// <summary>ID3v2.3 tag written in front of the encoded MP3 stream.</summary>
    private static byte[] Id3(Meta m, int track)
    {
        // Frames are collected first because the tag header needs their total length.
        using var frames = new MemoryStream();

        // Encoding byte 1 plus the FF FE BOM matches Encoding.Unicode's little-endian output; the
        // two trailing array bytes stay zero and terminate the string.
        void Text(string id, string v)
        {
            if (v.Length == 0) return;
            byte[] b = System.Text.Encoding.Unicode.GetBytes(v);
            var body = new byte[3 + b.Length + 2]; // UTF-16 with BOM
            body[0] = 1; body[1] = 0xFF; body[2] = 0xFE;
            Array.Copy(b, 0, body, 3, b.Length);
            Frame(id, body);
        }
        // Frame header: four ASCII id bytes, a plain big-endian 32-bit size (v2.3 frame sizes are
        // not synchsafe) and two zero flag bytes.
        void Frame(string id, byte[] body)
        {
            frames.Write(System.Text.Encoding.ASCII.GetBytes(id));
            frames.Write(new[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16),
                                 (byte)(body.Length >> 8), (byte)body.Length, (byte)0, (byte)0 });
            frames.Write(body);
        }

        Text("TALB", m.Title);
        Text("TPE1", m.Author);
        Text("TCON", m.Genre);
        // A track of zero or below leaves TRCK out; 7 becomes the text "7".
        if (track > 0) Text("TRCK", track.ToString());
        // COMM body: encoding byte, language code, an empty UTF-16 description (BOM plus two-byte
        // terminator), then the text after its own BOM, unterminated.
        if (m.Comment.Length > 0)
        {
            byte[] b = System.Text.Encoding.Unicode.GetBytes(m.Comment);
            var ms = new MemoryStream();
            ms.WriteByte(1);
            ms.Write(System.Text.Encoding.ASCII.GetBytes("eng"));
            ms.Write(new byte[] { 0xFF, 0xFE, 0, 0 }); // BOM, empty short description
            ms.Write(new byte[] { 0xFF, 0xFE });       // BOM before text
            ms.Write(b);
            Frame("COMM", ms.ToArray());
        }
        int size = (int)frames.Length;
        var tag = new MemoryStream();
        tag.Write(System.Text.Encoding.ASCII.GetBytes("ID3"));
        tag.WriteByte(3); tag.WriteByte(0); tag.WriteByte(0); // v2.3, no flags
        // The tag size excludes the 10-byte header and is synchsafe, seven bits per byte: 300
        // bytes of frames gives 00 00 02 2C.
        tag.Write(new[] { (byte)((size >> 21) & 0x7F), (byte)((size >> 14) & 0x7F),
                          (byte)((size >> 7) & 0x7F), (byte)(size & 0x7F) });
        frames.Position = 0;
        frames.CopyTo(tag);
        return tag.ToArray();
    }

    internal static void Aac(float[] x, double sr, string path, int kbps, List<(string, double)> chapters, Meta meta)
    {
        // Only 44.1 and 48 kHz go to the encoder as they are; other rates are resampled to 44.1 kHz.
        int target = sr == 44100 || sr == 48000 ? (int)sr : 44100;
        // A kept rate passes the caller's array on as is; 22050, for example, is resampled to
        // 44100.
        var y = target == (int)sr ? x : AudioIO.Resample(x, sr, target);
        Aac(new[] { y }, target, path, kbps, chapters, meta);
    }

    internal static void Aac(IReadOnlyList<float[]> y, int rate, string path, int kbps,
                             List<(string, double)> chapters, Meta meta)
    {
        // Temporary file is a dot-prefixed sibling, e.g. book.m4b -> .book.enc.m4a.
        string tmp = Path.Combine(Path.GetDirectoryName(path) ?? ".",
                                  "." + Path.GetFileNameWithoutExtension(path) + ".enc.m4a");
        // The bit rate is raised to at least 96 kbps, so 64 requests 96000.
        ViaWindows(w => { NAudio.Wave.MediaFoundationEncoder.EncodeToAac(w, tmp, Math.Max(96, kbps) * 1000);
            return File.Exists(tmp) && new FileInfo(tmp).Length > 0; }, y, rate);
        // The m4b flag ignores letter case. The finally removes the temporary file whether
        // remuxing succeeds or throws, and a failed delete is swallowed so it cannot replace the
        // remux exception.
        try { Mp4.Remux(tmp, path, chapters, meta, Path.GetExtension(path).Equals(".m4b", StringComparison.OrdinalIgnoreCase)); }
        finally { try { File.Delete(tmp); } catch { } }
    }

    internal static void Flac(float[] x, double sr, string path) => FlacWriter.Write(x, (int)sr, path);
}

/// <summary>FLAC, native: mono, 24-bit samples, fixed blocking with FIXED predictors.</summary>
internal static class FlacWriter
{
    /// <summary>
    /// Every frame but possibly the last holds exactly this many samples.
    /// </summary>
    private const int Block = 4096;

    // CRC-8 (poly 0x07) for the frame header, CRC-16 (poly 0x8005) for the frame.
    private static readonly byte[] Crc8T = Enumerable.Range(0, 256).Select(i =>
    {
        // Entry i is the CRC-8 of byte i, shifted MSB-first from 0, so Crc8 needs one lookup per
        // byte.
        int c = i;
        for (int k = 0; k < 8; k++) c = (c & 0x80) != 0 ? (c << 1) ^ 0x07 : c << 1;
        return (byte)c;
    }).ToArray();
    private static readonly ushort[] Crc16T = Enumerable.Range(0, 256).Select(i =>
    {
        int c = i << 8;
        for (int k = 0; k < 8; k++) c = (c & 0x8000) != 0 ? (c << 1) ^ 0x8005 : c << 1;
        return (ushort)c;
    }).ToArray();

    /// <summary>
    /// Covers only the first n bytes of b.
    /// </summary>
    private static byte Crc8(byte[] b, int n)
    {
        byte c = 0;
        for (int i = 0; i < n; i++) c = Crc8T[c ^ b[i]];
        return c;
    }

    private static ushort Crc16(byte[] b)
    {
        ushort c = 0;
        // The high byte of the running CRC, xored with the input byte, selects the table entry.
        foreach (byte v in b) c = (ushort)((c << 8) ^ Crc16T[(c >> 8) ^ v]);
        return c;
    }

    internal static void Write(float[] x, int sr, string path)
    {
        // Scales to signed 24-bit; the clamp caps magnitude at 8388607, e.g. 0.25 -> 2097151.75 ->
        // 2097152.
        var s = x.Select(v => (int)Math.Round(Math.Clamp(v, -1f, 1f) * 8388607f)).ToArray();

        // Only these rates have a frame-header code; every other rate is rejected here, before the
        // file is created, so an existing file at path is left as it was.
        int ri = sr switch { 44100 => 9, 48000 => 10, 32000 => 8, 24000 => 7, 22050 => 6, 16000 => 5, 96000 => 11, _ => 0 };
        if (ri == 0) throw new IOException("flac rate");

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        fs.Write(System.Text.Encoding.ASCII.GetBytes("fLaC"));

        var b = new Bits();
        b.Put(1, 1); b.Put(0, 7);           // last-metadata-block | type STREAMINFO
        b.Put(34, 24);                      // length
        // The STREAMINFO fields add up to 272 bits, exactly the 34 bytes in its length, so Bytes
        // pads nothing.
        b.Put(4096, 16); b.Put(4096, 16);   // min/max block size: fixed blocking
        b.Put(0, 24); b.Put(0, 24);         // frame sizes unknown
        b.Put((ulong)sr, 20); b.Put(0, 3); b.Put(23, 5); // 24-bit = 23+1
        b.Put((ulong)s.Length, 36);         // total samples
        b.Put(0, 64); b.Put(0, 64);         // MD5: unknown, 128 bits
        fs.Write(b.Bytes());

        // With fixed blocking each header carries this frame number. Empty input skips the loop,
        // leaving a file with zero total samples and no frames.
        int fnum = 0;
        for (int start = 0; start < s.Length; start += Block)
        {
            int n = Math.Min(Block, s.Length - start);
            var f = new Bits();
            // 0xFFF8 is the 14-bit sync pattern, a reserved zero and blocking-strategy bit 0.
            f.Put(0xFFF8, 16);                        // sync + fixed
            f.Put(n == Block ? 12ul : 7, 4);          // 4096 -> code 12; else 7 (16 bit)
            f.Put((ulong)ri, 4);                      // rate in the header
            f.Put(0, 4);                              // mono
            f.Put(0b110, 3);                          // 24 bit
            f.Put(0, 1);
            Utf8Num(f, (uint)fnum);
            if (n != Block) f.Put((ulong)(n - 1), 16); // 16-bit block length
            // The header is built apart so CRC-8 covers exactly its bytes; its length is always
            // whole bytes.
            byte[] hdr = f.Bytes();

            var frame = new Bits();
            foreach (byte v in hdr) frame.Put(v, 8);
            frame.Put(Crc8(hdr, hdr.Length), 8);
            Subframe(frame, s, start, n);
            // Bytes pads the subframe to a byte boundary; CRC-16 covers header, CRC-8 and subframe
            // and follows big-endian.
            byte[] fb = frame.Bytes();
            ushort crc = Crc16(fb);
            fs.Write(fb);
            fs.WriteByte((byte)(crc >> 8));
            fs.WriteByte((byte)crc);
            fnum++;
        }
    }

    /// <summary>
    /// Values below 0x80 take one byte; otherwise a lead byte with len high ones holds the top bits
    /// and each continuation byte carries six more, e.g. 200 -&gt; C3 88.
    /// </summary>
    private static void Utf8Num(Bits b, uint v)
    {
        if (v < 0x80) { b.Put(v, 8); return; }
        int len = v < 0x800 ? 2 : v < 0x10000 ? 3 : v < 0x200000 ? 4 : v < 0x4000000 ? 5 : 6;
        uint first = (0xFFu << (8 - len)) & 0xFF;
        b.Put(first | (v >> 6 * (len - 1)), 8);
        for (int i = len - 2; i >= 0; i--) b.Put(0x80 | ((v >> 6 * i) & 0x3F), 8);
    }

    /// <summary>FIXED predictor, order 0..4 by estimated cost, one Rice partition with a
    /// 4-bit parameter, or an escape to raw residuals when they are large.</summary>
    private static void Subframe(Bits b, int[] s, int start, int n)
    {
        // per-frame order selection: the best fixed predictor 0-4 by estimated cost
        // (sum of residual bits is enough to rank); at most order n-1 for short blocks.
        int order = 0; long best = long.MaxValue; int kk = 0;
        for (int o = 0; o <= Math.Min(4, n - 1); o++)
        {
            long mag = 0;
            for (int i = o; i < n; i++) mag += Math.Abs(Residual(s, start + i, o));
            double mean = (double)mag / Math.Max(1, n - o);
            // Cost approximates bits: 24 per warm-up sample, a stop bit plus k low bits per
            // residual, and mag>>k for the unary quotients. k is capped at 14 because 15 is the
            // escape code; a mean of 100 gives k = 6. Ties keep the lower order.
            int k = mean < 1 ? 0 : Math.Min(14, (int)Math.Floor(Math.Log2(mean)));
            long cost = o * 24 + (long)(n - o) * (k + 1) + (mag >> k);
            if (cost < best) { best = cost; order = o; kk = k; }
        }
        b.Put(0, 1);                              // subframe: padding bit
        // 8|order forms type bits 001xxx: FIXED with the order in the low three bits.
        b.Put((ulong)(8 | order), 6);             // FIXED, chosen order
        b.Put(0, 1);                              // no wasted bits
        // warm-up samples at full decoded depth: 24 bits.
        for (int i = 0; i < order; i++) b.Put((ulong)s[start + i] & 0xFFFFFF, 24);
        b.Put(0, 2);                              // Rice (4-bit parameters)
        b.Put(0, 4);                              // partition order 0
        // If the largest zigzag value (about 2*mx) would need a Rice quotient over 4096 zero bits,
        // residuals are stored raw.
        long mx = 0;
        for (int i = order; i < n; i++) mx = Math.Max(mx, Math.Abs(Residual(s, start + i, order)));
        if (((mx << 1) >> kk) > 4096)             // large residuals: write them raw
        {
            // pb is the smallest width whose signed range holds ±mx: mx = 100 ends at pb = 8.
            int pb = 1; while (pb < 31 && (1L << (pb - 1)) <= mx) pb++;
            b.Put(15, 4);                         // escape code
            b.Put((ulong)pb, 5);
            for (int i = order; i < n; i++) b.Put((ulong)Residual(s, start + i, order) & ((1UL << pb) - 1), pb);
        }
        else
        {
            b.Put((ulong)kk, 4);
            for (int i = order; i < n; i++)
            {
                long r = Residual(s, start + i, order);
                // Zigzag: 3 -> 6, -3 -> 5. With kk = 2, u = 5 is quotient 1 (bits 01) then
                // remainder 01.
                ulong u = r >= 0 ? (ulong)r << 1 : ((ulong)(-r) << 1) - 1;
                b.Unary((uint)(u >> kk));
                if (kk > 0) b.Put(u & ((1UL << kk) - 1), kk);
            }
        }
    }

    /// <summary>
    /// Order-th difference with binomial weights, computed in long. i is absolute in s; callers
    /// start at i = order, so prediction never reads before the block start.
    /// </summary>
    private static long Residual(int[] s, int i, int order) => order switch
    {
        0 => s[i],
        1 => s[i] - (long)s[i - 1],
        2 => s[i] - 2L * s[i - 1] + s[i - 2],
        3 => s[i] - 3L * s[i - 1] + 3L * s[i - 2] - s[i - 3],
        _ => s[i] - 4L * s[i - 1] + 6L * s[i - 2] - 4L * s[i - 3] + s[i - 4],
    };

    /// <summary>
    /// Packs bits MSB-first into _acc and emits a byte once 8 are held, so _n stays 0 to 7 between
    /// calls.
    /// </summary>
    private sealed class Bits
    {
        private readonly MemoryStream _ms = new();
        private ulong _acc;
        private int _n;

        /// <summary>
        /// Only the low bits of v are written, highest first.
        /// </summary>
        public void Put(ulong v, int bits)
        {
            for (int i = bits - 1; i >= 0; i--)
            {
                _acc = (_acc << 1) | ((v >> i) & 1);
                if (++_n == 8) { _ms.WriteByte((byte)_acc); _acc = 0; _n = 0; }
            }
        }

        /// <summary>
        /// Rice quotient: q zeros then a one, e.g. 2 -&gt; 001.
        /// </summary>
        public void Unary(uint q)
        {
            for (uint i = 0; i < q; i++) Put(0, 1);
            Put(1, 1);
        }

        public void Align() { while (_n != 0) Put(0, 1); }

        /// <summary>
        /// Pads the partial byte with zeros; later Puts start a fresh byte.
        /// </summary>
        public byte[] Bytes() { Align(); return _ms.ToArray(); }
    }
}

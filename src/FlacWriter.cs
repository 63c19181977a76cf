/*
 * Encodes mono float audio as a FLAC file. Samples are clamped and scaled to signed 24-bit
 * integers, a STREAMINFO header is written, and the audio is then split into frames of up to Block
 * samples. Each frame is built in a Bits buffer: a header with CRC-8, then one fixed-predictor
 * subframe whose order and Rice parameter are chosen by estimated cost, then a CRC-16 over the
 * whole frame. Head must run first because it returns the sample-rate code that every Frame call
 * embeds. On failure, both Write overloads delete the file they were writing.
 */
using System;
using System.IO;
using System.Linq;

namespace SelnoLor;

// Pure-managed FLAC encoder. Float samples are stored losslessly as 24-bit
// mono PCM.
//
// Encoding strategy:
//   * Fixed predictors only (orders 0..4), leaving a tiny loop per candidate order.
//   * Rice parameter chosen in O(1) from the mean absolute residual.
//   * Fixed 4096-sample frames.
//   * CRCs via table lookup; bit I/O into a private MemoryStream.
internal static class FlacWriter
{
    /// <summary>
    /// The value 4096 matches block size code 12, and a shorter last frame states its length
    /// explicitly.
    /// </summary>
    const int Block = 4096;

    /// <summary>
    /// FLAC header CRC-8 over the first n bytes, using polynomial 0x07 and an initial value of 0.
    /// </summary>
    static byte Crc8(byte[] b, int n) { byte c = 0; for (int i = 0; i < n; i++) c = Crc8T[c ^ b[i]]; return c; }
    /// <summary>
    /// FLAC frame CRC-16 using polynomial 0x8005, computed MSB first from an initial value of 0.
    /// </summary>
    static ushort Crc16(byte[] b) { ushort c = 0; foreach (byte x in b) c = (ushort)((c << 8) ^ Crc16T[(c >> 8) ^ x]); return c; }

    static readonly byte[] Crc8T = Enumerable.Range(0, 256).Select(i => {
        int c = i; for (int k = 0; k < 8; k++) c = (c & 0x80) != 0 ? ((c << 1) ^ 0x07) : c << 1; return (byte)c; }).ToArray();
    static readonly ushort[] Crc16T = Enumerable.Range(0, 256).Select(i => {
        int c = i << 8; for (int k = 0; k < 8; k++) c = (c & 0x8000) != 0 ? ((c << 1) ^ 0x8005) : c << 1; return (ushort)c; }).ToArray();

    /// <summary>
    /// Writes bits MSB first, emitting a byte to the stream as soon as 8 bits accumulate, so at
    /// most 7 bits are ever pending.
    /// </summary>
    sealed class Bits
    {
        readonly MemoryStream _ms = new();
        ulong _acc; int _n;
        public void Put(ulong v, int bits)
        {
            for (int i = bits - 1; i >= 0; i--) { _acc = (_acc << 1) | ((v >> i) & 1); if (++_n == 8) { _ms.WriteByte((byte)_acc); _acc = 0; _n = 0; } }
        }
        public void Unary(uint q) { for (uint i = 0; i < q; i++) Put(0, 1); Put(1, 1); }
        public void Align() { while (_n != 0) Put(0, 1); }
        public byte[] Bytes() { Align(); return _ms.ToArray(); }
    }

    // Write a whole-file encode. source = mono float samples, target 24-bit
    // range. On any failure the partly written file is deleted and the error rethrown.
    internal static void Write(float[] x, int sr, string path)
    {
        // Clamped samples are scaled by 8388607, so 1.0 becomes 8388607 and -1.0 becomes -8388607.
        int[] pcm = x.Select(v => (int)Math.Round(Math.Clamp(v, -1f, 1f) * 8388607f)).ToArray();
        // Set only after the stream opens, so a failed open never deletes the path.
        bool created = false;
        try
        {
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            created = true;
            int srCode = Head(fs, sr, pcm.Length);
            int f = 0;
            for (int i = 0; i < pcm.Length; i += Block)
            {
                Frame(fs, pcm, i, Math.Min(Block, pcm.Length - i), f, srCode);
                f++;
            }
        }
        catch (Exception) { if (created) { try { File.Delete(path); } catch (Exception) { } } throw; }
    }

    internal static void Write(PcmSpool sp, int sr, string path)
    {
        // Frames go to a temporary file that replaces path only after every frame is written.
        string tmp = path + ".tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                int srCode = Head(fs, sr, sp.Total);
                // The buffers are reused for each chunk, so every frame is encoded from pcm index
                // 0 using n.
                var samples = new float[Block];
                var pcm = new int[Block];
                using var r = sp.Read();
                int n, f = 0;
                while ((n = r.Floats(samples, Block)) > 0)
                {
                    for (int i = 0; i < n; i++) pcm[i] = (int)Math.Round(Math.Clamp(samples[i], -1f, 1f) * 8388607f);
                    Frame(fs, pcm, 0, n, f, srCode);
                    f++;
                }
            }
            File.Move(tmp, path, true);
        }
        catch (Exception) { try { File.Delete(tmp); } catch (Exception) { } throw; }
    }

    static int Head(Stream fs, int sr, long total)
    {
        fs.Write(System.Text.Encoding.ASCII.GetBytes("fLaC"));
        var b = new Bits();
        // This is the metadata block header: last-block flag 1, type 0 (STREAMINFO) and a 34-byte
        // body.
        b.Put(1, 1); b.Put(0, 7); b.Put(34, 24);
        b.Put(Block, 16); b.Put(Block, 16); b.Put(0, 24); b.Put(0, 24);           // block sizes; frame sizes unknown
        b.Put((ulong)sr, 20); b.Put(0, 3); b.Put(23, 5);                           // mono, 24 bit
        // The body adds up to 272 bits, which is exactly 34 bytes, so Bytes adds no padding.
        b.Put((ulong)total, 36);
        b.Put(0, 64); b.Put(0, 64);                                                // MD5 unknown
        fs.Write(b.Bytes());
        // An unsupported rate throws only after the header is written, so the caller's catch
        // deletes the file.
        int srCode = sr switch { 44100 => 9, 48000 => 10, 32000 => 8, 24000 => 7, 22050 => 6, 16000 => 5, 96000 => 11, _ => 0 };
        if (srCode == 0) throw new IOException("flac rate");
        return srCode;
    }

    static void Frame(Stream fs, int[] s, int start, int n, int f, int srCode)
    {
        var b = new Bits();
        b.Put(0xFFF8, 16);                                          // frame sync, reserved, fixed blocksize
        b.Put(n == Block ? 12u : 7u, 4);                            // block size code
        b.Put((ulong)srCode, 4);                                    // sample rate code
        b.Put(0, 4);                                                // mono
        b.Put(6, 3); b.Put(0, 1);                                   // 24 bit
        Utf8Num(b, (uint)f);
        // Code 7 requires the block size minus one here; for example, a 1000-sample last frame
        // writes 999.
        if (n != Block) b.Put((ulong)(n - 1), 16);
        byte[] hdr = b.Bytes();
        var fr = new Bits();
        // The header is copied into a second writer so the CRC-16 covers the header, the CRC-8 and
        // the subframe.
        foreach (byte x in hdr) fr.Put(x, 8);
        fr.Put(Crc8(hdr, hdr.Length), 8);
        Subframe(fr, s, start, n);
        byte[] frame = fr.Bytes();
        ushort c16 = Crc16(frame);
        fs.Write(frame);
        fs.WriteByte((byte)(c16 >> 8)); fs.WriteByte((byte)c16);
    }

    static void Utf8Num(Bits b, uint v)
    {
        if (v < 0x80) { b.Put(v, 8); return; }
        // For example, v=200 gives extra=1 and produces the bytes 0xC3 then 0x88.
        int extra = v < 0x800 ? 1 : v < 0x10000 ? 2 : v < 0x200000 ? 3 : v < 0x4000000 ? 4 : 5;
        uint m = (0xFFu << (7 - extra)) & 0xFF;
        b.Put(m | (v >> (6 * extra)), 8);
        for (int i = extra - 1; i >= 0; i--) b.Put(0x80u | ((v >> (6 * i)) & 0x3Fu), 8);
    }

    /// <summary>
    /// These are fixed polynomial predictors, and long arithmetic prevents overflow; callers keep i
    /// minus order at or above the frame start.
    /// </summary>
    static long Residual(int[] s, int i, int order)
        => order switch
        {
            0 => s[i],
            1 => (long)s[i] - s[i - 1],
            2 => (long)s[i] - 2L * s[i - 1] + s[i - 2],
            3 => (long)s[i] - 3L * s[i - 1] + 3L * s[i - 2] - s[i - 3],
            _ => (long)s[i] - 4L * s[i - 1] + 6L * s[i - 2] - 4L * s[i - 3] + s[i - 4]
        };

    static void Subframe(Bits b, int[] s, int start, int n)
    {
        int order = 0; long bestCost = long.MaxValue; int bestK = 0;
        // Each order needs that many warm-up samples, so a 1-sample frame tries only order 0.
        for (int o = 0; o <= Math.Min(4, n - 1); o++)
        {
            long sum = 0;
            for (int i = o; i < n; i++) sum += Math.Abs(Residual(s, start + i, o));
            double mean = sum / (double)Math.Max(1, n - o);
            // A mean residual of 100 gives log2 of about 6.64, so k is 6; the cap of 14 keeps k
            // below escape code 15.
            int k = mean < 1 ? 0 : Math.Min(14, (int)Math.Floor(Math.Log2(mean)));
            // The cost counts warm-up bits, the unary terminator plus k bits per residual, and the
            // approximate quotient bits; ties keep the lower order.
            long cost = o * 24 + (long)(n - o) * (k + 1) + (sum >> k);             // rough Rice cost in bits
            if (cost < bestCost) { bestCost = cost; order = o; bestK = k; }
        }
        b.Put(0, 1);
        // Type 001xxx selects a FIXED predictor, with the order in the low three bits.
        b.Put((ulong)(0b001000 | order), 6);
        b.Put(0, 1);
        for (int i = 0; i < order; i++) b.Put((uint)s[start + i] & 0xFFFFFF, 24);
        b.Put(0, 2);                                                                // Rice partition type 0
        b.Put(0, 4);                                                                // partition order 0
        long maxv = 0; for (int i = order; i < n; i++) maxv = Math.Max(maxv, Math.Abs(Residual(s, start + i, order)));
        // Doubling maxv approximates the largest zigzag value, and shifting it by k bounds the
        // longest unary run.
        if ((maxv << 1) >> bestK > 4096)                                            // Rice quotient too long: escaped fixed-width residuals
        {
            // The width is the smallest signed width that holds plus or minus maxv; for example,
            // maxv=5 gives w=4.
            int w = 1; while (w < 31 && (1L << (w - 1)) <= maxv) w++;
            b.Put(15, 4); b.Put((ulong)w, 5);
            for (int i = order; i < n; i++) b.Put((ulong)Residual(s, start + i, order) & ((1UL << w) - 1), w);
            return;
        }
        b.Put((ulong)bestK, 4);
        for (int i = order; i < n; i++)
        {
            long e = Residual(s, start + i, order);
            // Zigzag maps 3 to 6 and -3 to 5; with k=2, u=6 writes the quotient as 01 and the
            // remainder as 10.
            ulong u = (ulong)(e >= 0 ? e << 1 : (-e << 1) - 1);
            b.Unary((uint)(u >> bestK));
            if (bestK > 0) b.Put(u & ((1UL << bestK) - 1), bestK);
        }
    }
}

using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.IO;

namespace SelnoLor
{
    /// Export output accumulates in temp files instead of one growing float[].
    /// Free-space guard: a half-full export thrown away is the
    /// worst failure mode.
    sealed class PcmSpool : IDisposable
    {
        /// <summary>
        /// Headroom of 300 MiB kept free beyond the chunk itself.
        /// </summary>
        const long Spare = 300L << 20;
        readonly string _dir;
        readonly List<string> _files = new();
        internal readonly bool Float;
        internal long Total { get; private set; }
        /// <summary>
        /// A fresh GUID directory per spool, so concurrent exports never share files.
        /// </summary>
        internal PcmSpool(bool asFloat) { Float = asFloat; _dir = Path.Combine(Path.GetTempPath(), "kbab-export-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(_dir); }
        // Our own out-of-space signal, raised from Add before a chunk is written.
        // Disk-full detection ⇒ surface plainly, not as an opaque crash dump.
        internal sealed class NoSpaceException : IOException { internal NoSpaceException() : base("not enough free space") { } }
        /// <summary>
        /// Win32 codes in the HResult low word: 0x27 ERROR_HANDLE_DISK_FULL and 0x70
        /// ERROR_DISK_FULL.
        /// </summary>
        internal static bool IsDiskFull(Exception e)
            => e is NoSpaceException || (e is IOException && (e.HResult & 0xFFFF) is (0x27 or 0x70));
        // free bytes on the spool's volume; -1 when unknown
        long Free()
        {
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_dir))).AvailableFreeSpace; }
            catch (Exception) { return -1; }
        }
        internal void Add(float[] x)
        {
            int bytes = Float ? 4 : 2;
            long free = Free();
            // The check is skipped when free space is unknown (-1). Otherwise it throws before any
            // byte of this chunk is written.
            if (free >= 0 && free < (long)x.Length * bytes + Spare) throw new NoSpaceException();
            // Zero-padded index, so files are named in Add order and the Reader replays them in
            // sequence.
            string p = Path.Combine(_dir, $"{_files.Count:00000}.pcm");
            var bb = new byte[65536 * bytes];
            using (var fs = new FileStream(p, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                for (int off = 0; off < x.Length; off += 65536)
                {
                    int n = Math.Min(65536, x.Length - off);
                    // The float spool stores raw floats in machine byte order. The 16-bit spool
                    // stores clamped little-endian shorts.
                    if (Float) Buffer.BlockCopy(x, off * 4, bb, 0, n * 4);
                    else
                        for (int i = 0; i < n; i++)
                        {
                            short s = (short)Math.Round(Math.Clamp(x[off + i], -1f, 1f) * 32767);
                            bb[i * 2] = (byte)s; bb[i * 2 + 1] = (byte)(s >> 8);
                        }
                    fs.Write(bb, 0, n * bytes);
                }
            }
            // Total counts a chunk only after its file is fully written.
            _files.Add(p); Total += x.Length;
        }
        internal Reader Read() => new(this);
        /// <summary>
        /// Removes every chunk file, and deletion failures are ignored.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch (Exception) { } }

        internal sealed class Reader : IDisposable
        {
            /// <summary>
            /// _i starts at -1 so the first advance opens file 0.
            /// </summary>
            readonly PcmSpool _sp; FileStream _fs; int _i = -1;
            internal Reader(PcmSpool sp) { _sp = sp; }
            // read `count` samples of `size` bytes each into dst; returns samples read
            int Samples(byte[] dst, int count, int size)
            {
                int got = 0;
                while (got < count)
                {
                    // Files are opened lazily one at a time, and running out of files ends the
                    // read with a short count.
                    if (_fs == null) { if (++_i >= _sp._files.Count) break; _fs = new(_sp._files[_i], FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20); }
                    int n = _fs.Read(dst, got * size, (count - got) * size);
                    if (n <= 0)
                    {
                        // end of this file: advance to the next one
                        _fs.Dispose(); _fs = null;
                        continue;
                    }
                    // a read that stops mid-sample is topped up so `got`
                    // stays sample-aligned
                    int frac = n % size;
                    if (frac != 0)
                    {
                        // ReadExactly throws EndOfStreamException if the file ends mid-sample.
                        _fs.ReadExactly(dst, got * size + n, size - frac);
                        n += size - frac;
                    }
                    got += n / size;
                }
                return got;
            }
            internal int Bytes16(byte[] dst, int count) => Samples(dst, count, 2);
            byte[] _b = Array.Empty<byte>();
            internal int Floats(float[] dst, int count)
            {
                if (_b.Length < count * 4) _b = new byte[count * 4];
                int got = Samples(_b, count, 4);
                Buffer.BlockCopy(_b, 0, dst, 0, got * 4);
                return got;
            }
            public void Dispose() { _fs?.Dispose(); _fs = null; }
        }
    }

    // --- tone ---

    struct Tone
    {
        public float Warmth;
        public float Clarity;
        public float Room;
        /// <summary>
        /// Only the Room upper bound is tested, so any negative Room counts as flat.
        /// </summary>
        public readonly bool IsFlat => Math.Abs(Warmth) < .01 && Math.Abs(Clarity) < .01 && Room < .01;
    }
}

namespace SelnoLor;

/// <summary>Encoders without FFmpeg: the Windows MediaFoundation codecs and our own FLAC writer.</summary>
internal static class Encode
{
    /// <summary>Encodes float channels through the OS encoder.</summary>
    private static void ViaWindows(System.Func<NAudio.Wave.IWaveProvider, bool> encode, System.Collections.Generic.IReadOnlyList<float[]> x, int sr)
        => ViaWindows(encode, ch => AudioIO.Pcm16(x, sr, ch));
    /// <summary>One attempt per channel count, mono first: the stream is REOPENED for the fallback, since a
    /// provider the OS half-read cannot be reused. An attempt that reports no output counts as failed.</summary>
    private static void ViaWindows(System.Func<NAudio.Wave.IWaveProvider, bool> encode,
        System.Func<int, NAudio.Wave.IWaveProvider> source)
    {
        AudioIO.Startup();
        System.Exception? last = null;
        // Mono is tried first, with stereo as the fallback. The final exception carries the error
        // of the last attempt that threw.
        foreach (int ch in new[] { 1, 2 })
        {
            NAudio.Wave.IWaveProvider? w = null;
            // The provider is disposed after every attempt, a successful one included.
            try { w = source(ch); if (encode(w)) return; }
            catch (System.Exception e) { last = e; }
            finally { (w as System.IDisposable)?.Dispose(); }
        }
        // This is reached only when neither attempt produced output. "none" means no attempt threw
        // and both only returned false.
        throw new System.IO.IOException("encoder: " + (last?.Message ?? "none"));
    }

    /// <summary>PCM to MP3 through the Windows MediaFoundation encoder, with an ID3v2.3 tag written ahead of
    /// the encoded stream.</summary>
    internal static void Mp3(float[] x, double sr, string path, int kbps, Meta meta, int track = 0)
        => Mp3(new[] { x }, sr, path, kbps, meta, track);
    internal static void Mp3(System.Collections.Generic.IReadOnlyList<float[]> x, double sr, string path, int kbps, Meta meta, int track = 0)
        => Mp3(ch => AudioIO.Pcm16(x, (int)sr, ch), path, kbps, meta, track);
    // reads straight from the spool
    internal static void Mp3(PcmSpool sp, double sr, string path, int kbps, Meta meta, int track = 0) =>
        Mp3(ch => AudioIO.Pcm16(sp, (int)sr, ch), path, kbps, meta, track);

    private static void Mp3(System.Func<int, NAudio.Wave.IWaveProvider> source, string path, int kbps, Meta meta, int track)
    {
        // The encoder writes to a side file so that the tag can go ahead of its bytes. The side
        // file is deleted in every case.
        var tmp = path + ".enc.mp3";
        try
        {
            ViaWindows(w =>
            {
                NAudio.Wave.MediaFoundationEncoder.EncodeToMp3(w, tmp, kbps * 1000);
                // Only an existing, non-empty file counts as success, so an empty result triggers
                // the stereo retry.
                return System.IO.File.Exists(tmp) && new System.IO.FileInfo(tmp).Length > 0;
            }, source);
            bool created = false;
            try
            {
                using var o = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                // created is set only after the target opens, so a failed open never deletes a
                // file that was already there.
                created = true;
                // The tag goes first, then the encoded stream unchanged, copied in 1 MiB blocks.
                var tag = Id3(meta, track); o.Write(tag);
                using var src = new System.IO.FileStream(tmp, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                    System.IO.FileShare.Read, 1 << 20);
                src.CopyTo(o, 1 << 20);
            }
            catch (System.Exception) { if (created) { try { System.IO.File.Delete(path); } catch { } } throw; }
        }
        finally { try { System.IO.File.Delete(tmp); } catch { } }
    }

    private static byte[] Id3(Meta m, int track)
    {
        var frames = new System.IO.MemoryStream();
        void Text(string id, string v)
        {
            if (v.Length == 0) return; // empty fields get no frame
            var body = System.Text.Encoding.Unicode.GetBytes(v);
            var buf = new byte[3 + body.Length + 2];
            buf[0] = 1; buf[1] = 0xFF; buf[2] = 0xFE; // UTF-16 with BOM, so accents survive
            System.Array.Copy(body, 0, buf, 3, body.Length);
            Frame(id, buf);
        }
        void Frame(string id, byte[] body)
        {
            frames.Write(System.Text.Encoding.ASCII.GetBytes(id));
            // A frame header is the four-letter id, a plain big-endian 32-bit size (ID3v2.3 frame
            // sizes are not syncsafe), and two zero flag bytes.
            frames.Write(new byte[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length, 0, 0 });
            frames.Write(body);
        }
        Text("TALB", m.Title);
        Text("TPE1", m.Author);
        Text("TCON", m.Genre);
        if (track > 0) Text("TRCK", track.ToString());
        if (m.Comment.Length > 0)
        {
            var cb = System.Text.Encoding.Unicode.GetBytes(m.Comment);
            var comm = new System.IO.MemoryStream();
            comm.WriteByte(1); comm.Write(System.Text.Encoding.ASCII.GetBytes("eng")); // COMM is encoding+lang+desc+text
            comm.Write(new byte[] { 0xFF, 0xFE, 0, 0 });   // empty UTF-16 description
            comm.Write(new byte[] { 0xFF, 0xFE });          // then the UTF-16 text with its own BOM
            comm.Write(cb);
            Frame("COMM", comm.ToArray());
        }
        // The header size counts the frames only, not the 10-byte header itself.
        int size = (int)frames.Length;
        var tag = new System.IO.MemoryStream();
        // This writes version 2.3.0 with no header flags.
        tag.Write(System.Text.Encoding.ASCII.GetBytes("ID3")); tag.WriteByte(3); tag.WriteByte(0); tag.WriteByte(0);
        // syncsafe, seven bits per byte: a raw byte >= 0x80 can read as a bogus MPEG sync in a strict player
        tag.Write(new byte[] { (byte)((size >> 21) & 0x7F), (byte)((size >> 14) & 0x7F), (byte)((size >> 7) & 0x7F), (byte)(size & 0x7F) });
        frames.Position = 0; frames.CopyTo(tag);
        return tag.ToArray();
    }

    /// <summary>PCM to AAC in an M4A or M4B through the Windows MediaFoundation encoder, then remuxed with the
    /// chapters and metadata.</summary>
    internal static void Aac(float[] x, double sr, string path, int kbps, System.Collections.Generic.List<(string, double)> chapters, Meta meta)
    {
        // 44.1 and 48 kHz pass through; any other rate is resampled to 44.1 kHz.
        int rate = (sr == 44100 || sr == 48000) ? (int)sr : 44100;
        // Only other rates are resampled: 22.05 kHz goes to 44.1 kHz.
        var y = rate == (int)sr ? x : AudioIO.Resample(x, sr, rate);
        Aac(new[] { y }, rate, path, kbps, chapters, meta);
    }
    internal static void Aac(System.Collections.Generic.IReadOnlyList<float[]> y, int rate, string path, int kbps,
        System.Collections.Generic.List<(string, double)> chapters, Meta meta) =>
        Aac(ch => AudioIO.Pcm16(y, rate, ch), path, kbps, chapters, meta);
    // reads straight from the spool
    internal static void Aac(PcmSpool sp, int rate, string path, int kbps,
        System.Collections.Generic.List<(string, double)> chapters, Meta meta) =>
        Aac(ch => AudioIO.Pcm16(sp, rate, ch), path, kbps, chapters, meta);

    private static void Aac(System.Func<int, NAudio.Wave.IWaveProvider> source, string path, int kbps,
        System.Collections.Generic.List<(string, double)> chapters, Meta meta)
    {
        // dot-prefixed sibling of the target, not written under %TEMP%
        var tmp = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path) ?? ".",
            "." + System.IO.Path.GetFileNameWithoutExtension(path) + ".enc.m4a");
        try
        {
            ViaWindows(w =>
            {
                // The bitrate is floored at 96 kbps, so a request for 64 encodes at 96.
                NAudio.Wave.MediaFoundationEncoder.EncodeToAac(w, tmp, System.Math.Max(96, kbps) * 1000);
                return System.IO.File.Exists(tmp) && new System.IO.FileInfo(tmp).Length > 0;
            }, source);
            // M4B handling is chosen by a .m4b extension, compared without regard to letter case.
            Mp4.Remux(tmp, path, chapters, meta, System.IO.Path.GetExtension(path).Equals(".m4b", System.StringComparison.OrdinalIgnoreCase));
        }
        finally { try { System.IO.File.Delete(tmp); } catch { } }
    }

    /// <summary>PCM to FLAC with our own writer.</summary>
    internal static void Flac(float[] x, double sr, string path) => FlacWriter.Write(x, (int)sr, path);

    internal sealed class Meta
    {
        /// <summary>
        /// The fields default to empty strings so that tag code can test Length without null
        /// checks.
        /// </summary>
        public string Title = "", Author = "", Narrator = "", Year = "", Genre = "Audiobook", Comment = "";
        public byte[]? Cover;
    }
}

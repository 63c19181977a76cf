using System.Buffers.Binary;
using System.Text;

namespace SelnoLor;

/// <summary>Turns the encoder's AAC .m4a into the finished file: ftyp, a new moov holding the chapters (a Nero
/// chpl and a QuickTime chapter text track) and the iTunes tags, then the audio with the chapter titles after
/// it. The moov goes first so a player or a phone can start before the whole file has arrived.</summary>
internal static class Mp4
{
    /// <summary>An MP4 box: raw payload, optionally followed by child boxes; a chunk offset table (stco/co64)
    /// keeps its offsets as numbers so they can move with the audio.</summary>
    private sealed class Box(string type, byte[]? data = null, params Box[] kids)
    {
        internal readonly string Type = type;
        internal byte[] Data = data ?? [];
        internal List<Box>? Kids = kids.Length > 0 ? [.. kids] : null;
        internal long[]? Offsets;
        internal Box Kid(string t) => Kids?.FirstOrDefault(k => k.Type == t) ?? throw new InvalidDataException("mp4: no " + t + " in " + Type);
    }

    // Only the boxes on the way to what is changed are opened; the rest is copied as it is.
    private static readonly string[] Containers = ["moov", "trak", "mdia", "minf", "stbl"];

    internal static void Remux(string src, string dst, List<(string Title, double Start)> chapters, Encode.Meta meta, bool m4b)
    {
        using var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        // The top level: the moov is read whole, the mdat is only located (moov before or after it).
        byte[]? moovBytes = null;
        long dataAt = -1, dataLen = 0;
        var h = new byte[16];
        for (long at = 0; at + 8 <= input.Length;)
        {
            input.Position = at;
            input.ReadExactly(h, 0, 8);
            long size = BinaryPrimitives.ReadUInt32BigEndian(h);
            int hdr = 8;
            if (size == 1) { input.ReadExactly(h, 8, 8); size = (long)BinaryPrimitives.ReadUInt64BigEndian(h.AsSpan(8)); hdr = 16; }
            else if (size == 0) size = input.Length - at;
            if (size < hdr || at + size > input.Length) throw new InvalidDataException("mp4: broken box at " + at);
            string type = Encoding.Latin1.GetString(h, 4, 4);
            if (type == "moov") { moovBytes = new byte[size - hdr]; input.ReadExactly(moovBytes, 0, moovBytes.Length); }
            else if (type == "mdat") { dataAt = at + hdr; dataLen = size - hdr; }
            at += size;
        }
        if (moovBytes == null || dataAt < 0) throw new InvalidDataException("mp4: no moov or mdat in " + src);
        var moov = new Box("moov") { Kids = Parse(moovBytes, 0, moovBytes.Length) };

        var text = new MemoryStream();      // chapter title samples, appended after the audio
        if (chapters.Count > 0) AddChapterTrack(moov, chapters, dataAt + dataLen, text);
        moov.Kids!.RemoveAll(k => k.Type == "udta");
        var udta = new Box("udta", null, Meta(meta));
        if (chapters.Count > 0) udta.Kids!.Insert(0, Chpl(chapters));
        moov.Kids.Add(udta);

        string brand = m4b ? "M4B " : "M4A ";
        var ftyp = Encoding.Latin1.GetBytes(brand + "\0\0\0\0" + brand + "mp42isom");
        ftyp = [.. U32(8 + ftyp.Length), .. "ftyp"u8, .. ftyp];
        long payload = dataLen + text.Length;
        int mdatHdr = payload + 8 > uint.MaxValue ? 16 : 8;
        // Every sample moves by the same amount: what now stands before the audio, less what stood before it.
        long Shift(int moovLen) => ftyp.Length + moovLen + mdatHdr - dataAt;
        long last = All(moov).Where(b => b.Offsets is { Length: > 0 }).Select(b => b.Offsets!.Max()).DefaultIfEmpty(0).Max();
        int len = Bytes(moov, 0, false).Length;
        bool wide = last + Shift(len) > uint.MaxValue;
        if (wide) len = Bytes(moov, 0, true).Length;
        var moovOut = Bytes(moov, Shift(len), wide);

        string tmp = dst + ".tmp";
        try
        {
            using (var o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                o.Write(ftyp);
                o.Write(moovOut);
                o.Write(mdatHdr == 8 ? [.. U32(8 + payload), .. "mdat"u8] : [.. U32(1), .. "mdat"u8, .. U64(16 + payload)]);
                input.Position = dataAt;
                var buf = new byte[1 << 20];
                for (long left = dataLen; left > 0;)
                {
                    int n = input.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    if (n <= 0) throw new EndOfStreamException("mp4: mdat cut short");
                    o.Write(buf, 0, n); left -= n;
                }
                text.WriteTo(o);
            }
            File.Move(tmp, dst, overwrite: true);
        }
        catch (Exception) { try { File.Delete(tmp); } catch { } throw; }
    }

    private static List<Box> Parse(byte[] b, int at, int end)
    {
        var list = new List<Box>();
        while (at + 8 <= end)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));
            int hdr = 8;
            if (size == 1) { size = (long)BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(at + 8)); hdr = 16; }
            else if (size == 0) size = end - at;
            if (size < hdr || at + size > end) throw new InvalidDataException("mp4: broken box in moov");
            var box = new Box(Encoding.Latin1.GetString(b, at + 4, 4));
            int s = at + hdr, e = (int)(at + size);
            if (Containers.Contains(box.Type)) box.Kids = Parse(b, s, e);
            else if (box.Type is "stco" or "co64")
            {
                int w = box.Type == "stco" ? 4 : 8;
                box.Offsets = new long[BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(s + 4))];
                for (int i = 0; i < box.Offsets.Length; i++)
                    box.Offsets[i] = w == 4 ? BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(s + 8 + 4 * i)) : (long)BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(s + 8 + 8 * i));
            }
            else box.Data = b.AsSpan(s, e - s).ToArray();
            list.Add(box);
            at = e;
        }
        return list;
    }

    private static IEnumerable<Box> All(Box b) => new[] { b }.Concat((b.Kids ?? []).SelectMany(All));

    /// <summary>The box as bytes, its chunk offsets moved by `shift`, as co64 when `wide`.</summary>
    private static byte[] Bytes(Box b, long shift, bool wide)
    {
        var body = new MemoryStream();
        string type = b.Type;
        if (b.Offsets != null)
        {
            type = wide ? "co64" : "stco";
            body.Write(U32(0)); body.Write(U32(b.Offsets.Length));
            foreach (long x in b.Offsets) body.Write(wide ? U64(x + shift) : U32(checked((uint)(x + shift))));
        }
        else
        {
            body.Write(b.Data);
            foreach (var k in b.Kids ?? []) body.Write(Bytes(k, shift, wide));
        }
        return [.. U32(8 + body.Length), .. Encoding.Latin1.GetBytes(type), .. body.ToArray()];
    }

    /// <summary>A text track with one sample per chapter, named by the audio track's tref/chap: the chapter
    /// list QuickTime, iTunes and Apple Books read. Its samples sit at `at` onwards, after the audio.</summary>
    private static void AddChapterTrack(Box moov, List<(string Title, double Start)> chapters, long at, MemoryStream text)
    {
        var mvhd = moov.Kid("mvhd");
        bool v1 = mvhd.Data[0] == 1;
        long movieScale = BinaryPrimitives.ReadUInt32BigEndian(mvhd.Data.AsSpan(v1 ? 20 : 12));
        long movieDur = v1 ? (long)BinaryPrimitives.ReadUInt64BigEndian(mvhd.Data.AsSpan(24)) : BinaryPrimitives.ReadUInt32BigEndian(mvhd.Data.AsSpan(16));
        // The new track takes the next free id, and the movie's next id moves past it.
        uint id = BinaryPrimitives.ReadUInt32BigEndian(mvhd.Data.AsSpan(mvhd.Data.Length - 4));
        BinaryPrimitives.WriteUInt32BigEndian(mvhd.Data.AsSpan(mvhd.Data.Length - 4), id + 1);
        var audio = moov.Kids!.First(t => t.Type == "trak" && Encoding.Latin1.GetString(t.Kid("mdia").Kid("hdlr").Data, 8, 4) == "soun");
        var mdhd = audio.Kid("mdia").Kid("mdhd");
        uint scale = BinaryPrimitives.ReadUInt32BigEndian(mdhd.Data.AsSpan(mdhd.Data[0] == 1 ? 20 : 12));
        long total = movieDur * scale / movieScale;
        audio.Kids!.RemoveAll(k => k.Type == "tref");
        audio.Kids.Insert(1, new Box("tref", null, new Box("chap", U32(id))));

        var stts = new MemoryStream(); var stsz = new MemoryStream();
        var offsets = new long[chapters.Count];
        for (int i = 0; i < chapters.Count; i++)
        {
            // The first title covers the start of the book; each one lasts until the next begins.
            long start = i == 0 ? 0 : (long)Math.Round(chapters[i].Start * scale);
            long end = i + 1 < chapters.Count ? (long)Math.Round(chapters[i + 1].Start * scale) : total;
            // A title sample: its length, the UTF-8 text, and an encd atom that says UTF-8.
            var t = Encoding.UTF8.GetBytes(chapters[i].Title);
            byte[] sample = [(byte)(t.Length >> 8), (byte)t.Length, .. t, 0, 0, 0, 12, .. "encd"u8, 0, 0, 1, 0];
            offsets[i] = at + text.Length;
            text.Write(sample);
            stts.Write(U32(1)); stts.Write(U32(Math.Max(1, end - start)));
            stsz.Write(U32(sample.Length));
        }
        byte[] Z(int n) => new byte[n];
        byte[] matrix = [.. U32(0x10000), .. Z(12), .. U32(0x10000), .. Z(12), .. U32(0x40000000)];
        var tkhd = new Box("tkhd", [0, 0, 0, 2, .. Z(8), .. U32(id), .. Z(4), .. U32(movieDur), .. Z(16), .. matrix, .. Z(8)]);
        var mdhdText = new Box("mdhd", [.. Z(12), .. U32(scale), .. U32(total), 0x55, 0xC4, 0, 0]);
        var hdlr = new Box("hdlr", [.. Z(8), .. "text"u8, .. Z(12), .. "Chapters\0"u8]);
        var gmhd = new Box("gmhd", null,
            new Box("gmin", [.. Z(4), 0, 0x40, 0x80, 0, 0x80, 0, 0x80, 0, .. Z(4)]),
            new Box("text", matrix));
        var dinf = new Box("dinf", null, new Box("dref", [.. Z(4), .. U32(1), .. U32(12), .. "url "u8, 0, 0, 0, 1]));
        // QuickTime text sample description: reserved, data reference 1, centred text, default font and colours.
        var entry = new Box("text", [.. Z(6), 0, 1, .. Z(4), .. U32(1), .. Z(36)]);
        var stbl = new Box("stbl", null,
            new Box("stsd", [.. Z(4), .. U32(1), .. Bytes(entry, 0, false)]),
            new Box("stts", [.. Z(4), .. U32(chapters.Count), .. stts.ToArray()]),
            new Box("stsc", [.. Z(4), .. U32(1), .. U32(1), .. U32(1), .. U32(1)]),
            new Box("stsz", [.. Z(8), .. U32(chapters.Count), .. stsz.ToArray()]),
            new Box("stco") { Offsets = offsets });
        moov.Kids.Insert(moov.Kids.IndexOf(audio) + 1,
            new Box("trak", null, tkhd, new Box("mdia", null, mdhdText, hdlr, new Box("minf", null, gmhd, dinf, stbl))));
    }

    /// <summary>Nero's chapter list: start times in 100 ns units and titles of up to 255 bytes, 255 chapters at most.</summary>
    private static Box Chpl(List<(string Title, double Start)> chapters)
    {
        var b = new MemoryStream();
        b.Write([1, 0, 0, 0, 0, 0, 0, 0, (byte)Math.Min(255, chapters.Count)]);
        foreach (var (title, start) in chapters.Take(255))
        {
            var t = Encoding.UTF8.GetBytes(title);
            int n = Math.Min(255, t.Length);
            // A cut title must not end inside a character.
            while (n < t.Length && n > 0 && (t[n] & 0xC0) == 0x80) n--;
            b.Write(U64((long)Math.Round(start * 1e7))); b.WriteByte((byte)n); b.Write(t, 0, n);
        }
        return new Box("chpl", b.ToArray());
    }

    /// <summary>The iTunes tags: title (also as album), author as artist, narrator as composer, year, genre,
    /// comment and cover picture.</summary>
    private static Box Meta(Encode.Meta m)
    {
        var ilst = new Box("ilst") { Kids = [] };
        void Item(string type, int kind, byte[] value) =>
            ilst.Kids.Add(new Box(type, null, new Box("data", [.. U32(kind), .. U32(0), .. value])));
        foreach (var (type, v) in new[] { ("©nam", m.Title), ("©alb", m.Title), ("©ART", m.Author), ("©wrt", m.Narrator),
                     ("©day", m.Year), ("©gen", m.Genre), ("©cmt", m.Comment) })
            if (v.Length > 0) Item(type, 1, Encoding.UTF8.GetBytes(v));
        // Data type 14 marks a PNG, 13 a JPEG.
        if (m.Cover is { Length: > 0 } c) Item("covr", c[0] == 0x89 && c[1] == (byte)'P' ? 14 : 13, c);
        var hdlr = new Box("hdlr", [0, 0, 0, 0, 0, 0, 0, 0, .. "mdirappl"u8, 0, 0, 0, 0, 0, 0, 0, 0, 0]);
        return new Box("meta", [0, 0, 0, 0], hdlr, ilst);
    }

    private static byte[] U32(long v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, checked((uint)v)); return b; }
    private static byte[] U64(long v) { var b = new byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, (ulong)v); return b; }
}

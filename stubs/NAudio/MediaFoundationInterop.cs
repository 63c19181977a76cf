// Stands in for Windows Media Foundation's sink writer and source reader as NAudio.Wasapi 2.2.1
// reaches them (namespace NAudio.MediaFoundation), in the build for any system but Windows: only the
// members Mp4Writer and VideoMaker call. The sink writer encodes with ffmpeg while the samples arrive
// (libx264 for H.264, ffmpeg's AAC encoder) and muxes the streams into the MP4 at DoFinalize; the
// source reader decodes a video's pictures with ffmpeg into RGB32. There is no hardware encoder here:
// MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS gets the software encoders, as Media Foundation falls back to
// them on a machine without one.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace NAudio.MediaFoundation;

/// <summary>
/// Every factory here returns an MfObject or a MemoryBuffer, and the sink writer and source reader
/// cast what they are given back to those classes, so an interface implemented elsewhere fails with
/// InvalidCastException where Media Foundation would take any implementation. Attribute values are
/// kept boxed under their key, and each getter unboxes to the type it reads. The writer holds each
/// stream's encoder process from BeginWriting until DoFinalize or Dispose, and the reader starts
/// its decoder on the first ReadSample.
/// </summary>
public static class MediaTypes
{
    public static readonly Guid MFMediaType_Audio = new("73647561-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class AudioSubtypes
{
    public static readonly Guid MFAudioFormat_AAC = new("00001610-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFAudioFormat_PCM = new("00000001-0000-0010-8000-00aa00389b71");
}

public static class MediaFoundationAttributes
{
    public static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid MF_MT_AUDIO_NUM_CHANNELS = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    public static readonly Guid MF_MT_AUDIO_SAMPLES_PER_SECOND = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    public static readonly Guid MF_MT_AUDIO_BITS_PER_SAMPLE = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    public static readonly Guid MF_MT_AUDIO_AVG_BYTES_PER_SECOND = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    public static readonly Guid MF_MT_AUDIO_BLOCK_ALIGNMENT = new("322de230-9eeb-43bd-ab7a-ff412251541d");
    public static readonly Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new("a634a91c-822b-41b9-a494-4de4643612b0");
}

[Flags]
public enum MF_SOURCE_READER_FLAG { None = 0, MF_SOURCE_READERF_ENDOFSTREAM = 2 }

public interface IMFAttributes { void SetUINT32(Guid guidKey, int unValue); }

public interface IMFMediaType
{
    void GetUINT32(Guid guidKey, out int punValue);
    void GetUINT64(Guid guidKey, out long punValue);
    void SetUINT32(Guid guidKey, int unValue);
    void SetUINT64(Guid guidKey, long unValue);
    void SetGUID(Guid guidKey, Guid guidValue);
}

public interface IMFMediaBuffer
{
    void Lock(out IntPtr ppbBuffer, out int pcbMaxLength, out int pcbCurrentLength);
    void Unlock();
    void SetCurrentLength(int cbCurrentLength);
}

public interface IMFSample
{
    void SetSampleTime(long hnsSampleTime);
    void SetSampleDuration(long hnsSampleDuration);
    void AddBuffer(IMFMediaBuffer pBuffer);
    void ConvertToContiguousBuffer(out IMFMediaBuffer ppBuffer);
}

public interface IMFByteStream { }

public interface IMFSinkWriter
{
    void AddStream(IMFMediaType pTargetMediaType, out int pdwStreamIndex);
    void SetInputMediaType(int dwStreamIndex, IMFMediaType pInputMediaType, IMFAttributes pEncodingParameters);
    void BeginWriting();
    void WriteSample(int dwStreamIndex, IMFSample pSample);
    void DoFinalize();
}

public interface IMFSourceReader
{
    void SetStreamSelection(int dwStreamIndex, bool pSelected);
    void SetCurrentMediaType(int dwStreamIndex, IntPtr pdwReserved, IMFMediaType pMediaType);
    void GetCurrentMediaType(int dwStreamIndex, out IMFMediaType ppMediaType);
    void ReadSample(int dwStreamIndex, int dwControlFlags, out int pdwActualStreamIndex, out MF_SOURCE_READER_FLAG pdwStreamFlags, out ulong pllTimestamp, out IMFSample ppSample);
}

public static partial class MediaFoundationApi
{
    public static IMFMediaType CreateMediaType() => new MfObject();
    public static IMFAttributes CreateAttributes(int initialSize) => new MfObject();
    public static IMFSample CreateSample() => new MfObject();
    public static IMFMediaBuffer CreateMemoryBuffer(int bufferSize) => new MemoryBuffer(bufferSize);
}

public static class MediaFoundationInterop
{
    public const int MF_SOURCE_READER_ALL_STREAMS = -2;
    public const int MF_SOURCE_READER_FIRST_VIDEO_STREAM = -4;

    /// <summary>
    /// The byte stream and the attributes are ignored, so output always goes to the URL by way of
    /// ffmpeg, whereas Media Foundation writes to the byte stream when one is given.
    /// </summary>
    public static void MFCreateSinkWriterFromURL(string pwszOutputURL, IMFByteStream pByteStream, IMFAttributes pAttributes, out IMFSinkWriter ppSinkWriter) =>
        ppSinkWriter = new SinkWriter(pwszOutputURL);

    public static void MFCreateSourceReaderFromURL(string pwszURL, IMFAttributes pAttributes, out IMFSourceReader ppSourceReader) =>
        ppSourceReader = new SourceReader(pwszURL, (MfObject)pAttributes);
}

// Media Foundation's HRESULTs for what the stand-in refuses, and the video GUIDs it reads.
internal static class Mf
{
    internal const int InvalidMediaType = unchecked((int)0xC00D36B4), InvalidRequest = unchecked((int)0xC00D36B2),
        AttributeNotFound = unchecked((int)0xC00D36E6), UnsupportedByteStream = unchecked((int)0xC00D36C4), Unexpected = unchecked((int)0x8000FFFF);
    internal static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71"), Nv12 = new("3231564e-0000-0010-8000-00aa00389b71"),
        Rgb32 = new("00000016-0000-0010-8000-00aa00389b71"), FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d"),
        FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0"), Stride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6"),
        VideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");

    // ffmpeg or ffprobe with its standard input always taken, so it never reads the program's own.
    internal static Process Start(string exe, string args, StringBuilder err, bool output)
    {
        Process p = new() { StartInfo = new ProcessStartInfo(exe, "-hide_banner -loglevel error " + args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = output } };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
        p.Start();
        p.BeginErrorReadLine();
        return p;
    }

    internal static COMException Failed(string what, StringBuilder err) => new(what + ": " + err.ToString().Trim(), Unexpected);
}

// Attributes, media types and samples are all attribute stores in Media Foundation; one class plays them.
internal sealed class MfObject : IMFAttributes, IMFMediaType, IMFSample
{
    internal readonly Dictionary<Guid, object> Items = new();
    internal readonly List<MemoryBuffer> Buffers = new();
    internal long Time, Duration;

    public void SetUINT32(Guid k, int v) => Items[k] = v;
    public void SetUINT64(Guid k, long v) => Items[k] = v;
    public void SetGUID(Guid k, Guid v) => Items[k] = v;
    /// <summary>
    /// Reading a key stored with another setter, such as GetUINT32 on a value from SetUINT64,
    /// throws InvalidCastException here, where Media Foundation returns MF_E_INVALIDTYPE.
    /// </summary>
    public void GetUINT32(Guid k, out int v) => v = (int)Get(k);
    public void GetUINT64(Guid k, out long v) => v = (long)Get(k);
    internal Guid Guid(Guid k) => (Guid)Get(k);
    internal int U32(Guid k) => (int)Get(k);
    private object Get(Guid k) => Items.TryGetValue(k, out object v) ? v : throw new COMException("attribute not set", Mf.AttributeNotFound);

    public void SetSampleTime(long t) => Time = t;
    public void SetSampleDuration(long d) => Duration = d;
    public void AddBuffer(IMFMediaBuffer b) => Buffers.Add((MemoryBuffer)b);
    public void ConvertToContiguousBuffer(out IMFMediaBuffer b)
    {
        if (Buffers.Count == 1) { b = Buffers[0]; return; }
        MemoryBuffer all = new(Buffers.Sum(x => x.Length));
        foreach (MemoryBuffer x in Buffers) { Array.Copy(x.Data, 0, all.Data, all.Length, x.Length); all.Length += x.Length; }
        b = all;
    }
}

// Managed memory, pinned while locked, so a buffer left to the collector frees itself.
internal sealed class MemoryBuffer(int size) : IMFMediaBuffer
{
    internal readonly byte[] Data = new byte[size];
    internal int Length;
    private GCHandle _pin;

    public void Lock(out IntPtr p, out int max, out int cur)
    {
        _pin = GCHandle.Alloc(Data, GCHandleType.Pinned);
        (p, max, cur) = (_pin.AddrOfPinnedObject(), Data.Length, Length);
    }
    public void Unlock() { if (_pin.IsAllocated) _pin.Free(); }
    public void SetCurrentLength(int n) => Length = n <= Data.Length ? n : throw new COMException("longer than the buffer", unchecked((int)0x80070057));
}

// One ffmpeg encoder per stream, fed as samples arrive; the finished streams are muxed into the URL.
internal sealed class SinkWriter(string url) : IMFSinkWriter, IDisposable
{
    private sealed class Track
    {
        internal MfObject Target, Input;
        internal Process Enc;
        internal string Tmp;
        internal bool Video;
        internal int Unit;             // bytes per picture or per audio frame
        internal double PerSecond;     // pictures or audio frames per second
        internal long Written;         // in units
        internal byte[] Last;
        internal readonly StringBuilder Err = new();
    }
    private readonly List<Track> _tracks = new();

    public void AddStream(IMFMediaType target, out int index) { _tracks.Add(new Track { Target = (MfObject)target }); index = _tracks.Count - 1; }

    public void SetInputMediaType(int index, IMFMediaType input, IMFAttributes encoding)
    {
        Track t = _tracks[index];
        t.Input = (MfObject)input;
        t.Video = t.Input.Guid(MediaFoundationAttributes.MF_MT_MAJOR_TYPE) == MediaTypes.MFMediaType_Video;
        // Only the conversions Mp4Writer asks for: NV12 to H.264, 16-bit PCM to AAC.
        bool ok = t.Video ? t.Input.Guid(MediaFoundationAttributes.MF_MT_SUBTYPE) == Mf.Nv12 && t.Target.Guid(MediaFoundationAttributes.MF_MT_SUBTYPE) == Mf.H264
            : t.Input.Guid(MediaFoundationAttributes.MF_MT_SUBTYPE) == AudioSubtypes.MFAudioFormat_PCM && t.Input.U32(MediaFoundationAttributes.MF_MT_AUDIO_BITS_PER_SAMPLE) == 16
              && t.Target.Guid(MediaFoundationAttributes.MF_MT_SUBTYPE) == AudioSubtypes.MFAudioFormat_AAC;
        if (!ok) throw new COMException("no transform for this input and output", Mf.InvalidMediaType);
    }

    public void BeginWriting()
    {
        foreach (Track t in _tracks)
        {
            if (t.Input == null) throw new COMException("stream without an input type", Mf.InvalidRequest);
            t.Tmp = Path.Combine(Path.GetTempPath(), "mf-" + Guid.NewGuid().ToString("N") + (t.Video ? ".mp4" : ".m4a"));
            if (t.Video)
            {
                t.Input.GetUINT64(Mf.FrameSize, out long size);
                t.Input.GetUINT64(Mf.FrameRate, out long rate);
                int w = (int)(size >> 32), h = (int)size, num = (int)(rate >> 32), den = (int)rate;
                (t.Unit, t.PerSecond) = (w * h * 3 / 2, (double)num / den);
                t.Enc = Mf.Start("ffmpeg", $"-f rawvideo -pix_fmt nv12 -s {w}x{h} -framerate {num}/{den} -i - -c:v libx264 -preset veryfast -b:v {t.Target.U32(MediaFoundationAttributes.MF_MT_AVG_BITRATE)} -pix_fmt yuv420p -y {Ffmpeg.Q(t.Tmp)}", t.Err, false);
            }
            else
            {
                int rate = t.Input.U32(MediaFoundationAttributes.MF_MT_AUDIO_SAMPLES_PER_SECOND), ch = t.Input.U32(MediaFoundationAttributes.MF_MT_AUDIO_NUM_CHANNELS);
                (t.Unit, t.PerSecond) = (2 * ch, rate);
                t.Enc = Mf.Start("ffmpeg", $"-f s16le -ar {rate} -ac {ch} -i - -c:a aac -b:a {t.Target.U32(MediaFoundationAttributes.MF_MT_AUDIO_AVG_BYTES_PER_SECOND) * 8} -y {Ffmpeg.Q(t.Tmp)}", t.Err, false);
            }
        }
    }

    public void WriteSample(int index, IMFSample sample)
    {
        Track t = _tracks[index];
        if (t.Enc == null) throw new COMException("BeginWriting first", Mf.InvalidRequest);
        MfObject s = (MfObject)sample;
        s.ConvertToContiguousBuffer(out IMFMediaBuffer b);
        MemoryBuffer data = (MemoryBuffer)b;
        Stream pipe = t.Enc.StandardInput.BaseStream;
        try
        {
            // A sample stamped after what is written so far leaves a gap: the last picture is held,
            // or silence fills it, up to the sample's time.
            for (long due = (long)Math.Round(s.Time / 1e7 * t.PerSecond); t.Written < due; t.Written++) pipe.Write(t.Last ?? new byte[t.Unit], 0, t.Unit);
            pipe.Write(data.Data, 0, data.Length);
            t.Written += data.Length / t.Unit;
            if (!t.Video || data.Length < t.Unit) return;
            Array.Copy(data.Data, data.Length - t.Unit, t.Last ??= new byte[t.Unit], 0, t.Unit);
            // and a picture lasts its duration
            for (long until = (long)Math.Round((s.Time + s.Duration) / 1e7 * t.PerSecond); t.Written < until; t.Written++) pipe.Write(t.Last, 0, t.Unit);
        }
        catch (IOException) { throw Mf.Failed("the encoder stopped", t.Err); }
    }

    public void DoFinalize()
    {
        foreach (Track t in _tracks)
        {
            t.Enc.StandardInput.Close();
            t.Enc.WaitForExit();
            if (t.Enc.ExitCode != 0) throw Mf.Failed("encoding failed", t.Err);
        }
        StringBuilder err = new();
        string inputs = string.Concat(_tracks.Select(t => " -i " + Ffmpeg.Q(t.Tmp))), maps = string.Concat(_tracks.Select((_, i) => $" -map {i}"));
        using (Process mux = Mf.Start("ffmpeg", $"{inputs}{maps} -c copy -movflags +faststart -y {Ffmpeg.Q(url)}", err, false))
        {
            mux.StandardInput.Close();
            mux.WaitForExit();
            if (mux.ExitCode != 0) throw Mf.Failed("writing the MP4 failed", err);
        }
        Dispose();
    }

    // Released without DoFinalize (a cancelled video): the encoders are stopped and their files removed.
    public void Dispose()
    {
        foreach (Track t in _tracks)
        {
            try { if (t.Enc != null && !t.Enc.HasExited) t.Enc.Kill(); t.Enc?.WaitForExit(); } catch (Exception) { }
            try { if (t.Tmp != null) File.Delete(t.Tmp); } catch (Exception) { }
            t.Enc?.Dispose();
        }
        _tracks.Clear();
    }
}

// A video's pictures in order, as RGB32 (BGRX, top-down) at the video's own size and frame rate.
internal sealed class SourceReader : IMFSourceReader, IDisposable
{
    private readonly string _url, _fps;
    private readonly bool _processing;
    private readonly int _w, _h;
    private readonly double _rate;
    private bool _selected = true, _rgb;
    private Process _dec;
    private long _n;
    private readonly StringBuilder _err = new();

    internal SourceReader(string url, MfObject attrs)
    {
        _url = url;
        // Only the key's presence counts here, whatever its value, while Media Foundation reads it
        // as a boolean and enables video processing only for a nonzero value.
        _processing = attrs != null && attrs.Items.ContainsKey(Mf.VideoProcessing);
        StringBuilder err = new();
        string info;
        using (Process p = Mf.Start("ffprobe", $"-select_streams v:0 -show_entries stream=width,height,avg_frame_rate -of csv=p=0 {Ffmpeg.Q(url)}", err, true))
        {
            p.StandardInput.Close();
            info = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
        }
        string[] f = info.Split('\n')[0].Split(',');
        if (f.Length < 3 || !int.TryParse(f[0], out _w) || !int.TryParse(f[1], out _h)) throw new COMException("no video stream in " + url, Mf.UnsupportedByteStream);
        string[] r = f[2].Split('/');
        // A frame rate that ffprobe does not give as a positive fraction becomes 30 frames a
        // second.
        _rate = r.Length == 2 && double.TryParse(r[0], out double a) && double.TryParse(r[1], out double b) && a > 0 && b > 0 ? a / b : 30;
        _fps = _rate.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public void SetStreamSelection(int index, bool on)
    {
        // Any other stream index is ignored and never deselects anything, unlike Media Foundation,
        // where each index names its own stream.
        if (index is MediaFoundationInterop.MF_SOURCE_READER_ALL_STREAMS or MediaFoundationInterop.MF_SOURCE_READER_FIRST_VIDEO_STREAM) _selected = on;
    }

    // RGB32 out of a compressed video needs the video processor, as in Media Foundation.
    public void SetCurrentMediaType(int index, IntPtr reserved, IMFMediaType type)
    {
        // Only RGB32 with video processing enabled is accepted, whereas Media Foundation also
        // accepts the stream's native type and its decoder's own output types.
        if (((MfObject)type).Guid(MediaFoundationAttributes.MF_MT_SUBTYPE) != Mf.Rgb32 || !_processing) throw new COMException("no transform to this type", Mf.InvalidMediaType);
        _rgb = true;
    }

    public void GetCurrentMediaType(int index, out IMFMediaType type)
    {
        // This always reports RGB32 at the probed size, even before SetCurrentMediaType, whereas
        // Media Foundation reports the native compressed type until another is set.
        MfObject t = new();
        t.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Video);
        t.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, Mf.Rgb32);
        t.SetUINT64(Mf.FrameSize, (long)_w << 32 | (uint)_h);
        t.SetUINT32(Mf.Stride, _w * 4);
        type = t;
    }

    public void ReadSample(int index, int control, out int actual, out MF_SOURCE_READER_FLAG flags, out ulong time, out IMFSample sample)
    {
        if (!_selected || !_rgb) throw new COMException("no video stream selected in RGB32", Mf.InvalidRequest);
        // Rotation tags are left alone, as Media Foundation leaves them, so the pictures keep the probed size.
        _dec ??= Mf.Start("ffmpeg", $"-noautorotate -i {Ffmpeg.Q(_url)} -an -vf fps={_fps} -f rawvideo -pix_fmt bgra -", _err, true);
        MemoryBuffer b = new(_w * _h * 4);
        Stream s = _dec.StandardOutput.BaseStream;
        int got = 0;
        for (int n; got < b.Data.Length && (n = s.Read(b.Data, got, b.Data.Length - got)) > 0;) got += n;
        (actual, time) = (0, (ulong)(_n * 1e7 / _rate));
        if (got < b.Data.Length) { (flags, sample) = (MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM, null); return; }
        b.SetCurrentLength(got);
        MfObject m = new();
        m.AddBuffer(b);
        m.SetSampleTime((long)time);
        _n++;
        (flags, sample) = (MF_SOURCE_READER_FLAG.None, m);
    }

    public void Dispose()
    {
        try { if (_dec != null && !_dec.HasExited) _dec.Kill(); } catch (Exception) { }
        _dec?.Dispose();
        _dec = null;
    }
}

using System.Runtime.InteropServices;
using NAudio.MediaFoundation;

namespace SelnoLor;

/// <summary>H.264 video and AAC audio into an MP4 through Media Foundation's sink writer: NV12 pictures
/// at a fixed frame rate and 16-bit mono PCM, each sample stamped with its place on the timeline.</summary>
internal sealed class Mp4Writer : IDisposable
{
    // Video GUIDs from the Windows SDK (mfapi.h, mfreadwrite.h); NAudio names only the audio ones.
    internal static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71"), Nv12 = new("3231564e-0000-0010-8000-00aa00389b71"),
        Rgb32 = new("00000016-0000-0010-8000-00aa00389b71"), FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d"),
        FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0"), PixelAspect = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6"),
        Interlace = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd"), Stride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6"),
        VideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");

    private IMFSinkWriter? _w;
    private readonly int _fps, _rate, _frameBytes, _video = -1, _audio = -1;

    internal Mp4Writer(string path, int width, int height, int fps, int bitrate, int audioRate, bool hw, bool video, bool audio)
    {
        AudioIO.Startup();
        (_fps, _rate, _frameBytes) = (fps, audioRate, width * height * 3 / 2);
        IMFAttributes attrs = MediaFoundationApi.CreateAttributes(1);
        attrs.SetUINT32(MediaFoundationAttributes.MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, hw ? 1 : 0);
        MediaFoundationInterop.MFCreateSinkWriterFromURL(path, null, attrs, out _w);
        Release(attrs);
        try
        {
            if (video) _video = Add(Picture(H264, width, height, fps, t => t.SetUINT32(MediaFoundationAttributes.MF_MT_AVG_BITRATE, bitrate)), Picture(Nv12, width, height, fps, null));
            // The AAC encoder takes 1 or 2 channels of 16-bit PCM at 44.1 or 48 kHz; 16000 bytes/s is 128 kbps.
            if (audio) _audio = Add(Sound(AudioSubtypes.MFAudioFormat_AAC, audioRate, 16000), Sound(AudioSubtypes.MFAudioFormat_PCM, audioRate, audioRate * 2));
            _w.BeginWriting();
        }
        catch { Dispose(); throw; }
    }

    private int Add(IMFMediaType target, IMFMediaType input)
    {
        _w!.AddStream(target, out int index);
        _w.SetInputMediaType(index, input, null);
        Release(target);
        Release(input);
        return index;
    }

    private static IMFMediaType Picture(Guid subtype, int width, int height, int fps, Action<IMFMediaType>? more)
    {
        IMFMediaType t = MediaFoundationApi.CreateMediaType();
        t.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Video);
        t.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, subtype);
        t.SetUINT64(FrameSize, (long)width << 32 | (uint)height);
        t.SetUINT64(FrameRate, (long)fps << 32 | 1);
        t.SetUINT64(PixelAspect, 1L << 32 | 1);
        t.SetUINT32(Interlace, 2);   // progressive
        more?.Invoke(t);
        return t;
    }

    private static IMFMediaType Sound(Guid subtype, int rate, int bytesPerSecond)
    {
        IMFMediaType t = MediaFoundationApi.CreateMediaType();
        t.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Audio);
        t.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, subtype);
        t.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_SAMPLES_PER_SECOND, rate);
        t.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_NUM_CHANNELS, 1);
        t.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
        t.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_BLOCK_ALIGNMENT, 2);
        t.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, bytesPerSecond);
        return t;
    }

    /// <summary>One NV12 picture (width × height luma, then interleaved chroma at half size), shown at frame / fps.</summary>
    internal void WriteVideo(byte[] nv12, int frame)
    {
        // A writer opened without video ignores pictures, so the encoder check can feed every mode alike.
        if (_video >= 0) Write(_video, nv12, _frameBytes, frame * 10_000_000L / _fps, 10_000_000L / _fps);
    }

    /// <summary>count 16-bit mono samples from the start of pcm, placed at sampleOffset on the timeline.</summary>
    internal void WriteAudio(byte[] pcm, long sampleOffset, int count)
    {
        if (_audio >= 0) Write(_audio, pcm, count * 2, sampleOffset * 10_000_000L / _rate, count * 10_000_000L / _rate);
    }

    private void Write(int stream, byte[] data, int bytes, long time, long duration)
    {
        IMFMediaBuffer buffer = MediaFoundationApi.CreateMemoryBuffer(bytes);
        IMFSample sample = MediaFoundationApi.CreateSample();
        try
        {
            buffer.Lock(out IntPtr p, out _, out _);
            Marshal.Copy(data, 0, p, bytes);
            buffer.Unlock();
            buffer.SetCurrentLength(bytes);
            sample.AddBuffer(buffer);
            sample.SetSampleTime(time);       // 100 ns units
            sample.SetSampleDuration(duration);
            _w!.WriteSample(stream, sample);
        }
        finally { Release(sample); Release(buffer); }
    }

    /// <summary>Ends the streams and completes the file.</summary>
    internal void Finish() { _w!.DoFinalize(); Dispose(); }

    public void Dispose() { Release(_w); _w = null; }

    /// <summary>COM objects are released at once rather than left to the finalizer, which would hold
    /// every picture's native memory until a collection; a stand-in object ends its work on Dispose.</summary>
    internal static void Release(object? o)
    {
        if (o == null) return;
        if (Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
        else (o as IDisposable)?.Dispose();
    }
}

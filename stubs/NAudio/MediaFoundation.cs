namespace NAudio.MediaFoundation
{
    public static partial class MediaFoundationApi { public static void Startup() { } }
}
namespace NAudio.Wave
{
    public class MediaFoundationReader : WaveStream
    {
        public MediaFoundationReader(string path) { }
        public override WaveFormat WaveFormat => new(44100, 16, 2);
        public override long Length => 0;
        public override long Position { get; set; }
        public override int Read(byte[] b, int o, int c) => 0;
    }
    public static class MediaFoundationEncoder
    {
        public static void EncodeToMp3(IWaveProvider p, string path, int bitrate) { }
        public static void EncodeToAac(IWaveProvider p, string path, int bitrate) { }
    }
    public class WaveInEvent : IDisposable
    {
        public static int DeviceCount => 0;
        public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
        public int BufferMilliseconds { get; set; }
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public void StartRecording() { }
        public void StopRecording() { }
        public void Dispose() { }
    }
}

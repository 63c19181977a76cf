namespace SelnoLor;

internal sealed class Mp4Writer : IDisposable
{
    internal Mp4Writer(string path, int width, int height, int fps, int bitrate, int audioRate, bool hw, bool video, bool audio) { }
    internal void WriteVideo(byte[] nv12, int frame) { }
    internal void WriteAudio(byte[] pcm, long offset, int count) { }
    internal void Finish() { }
    public void Dispose() { }
}

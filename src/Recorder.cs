/*
 * Records microphone audio into a temporary WAV file while keeping the loudness of the latest
 * buffer and a sample count for a polled meter. Start resets any earlier session through Stop and
 * hooks the capture callback that writes and measures each buffer. Stop shuts down capture and
 * writer and hands back the path once.
 */
using System.Text.Json.Nodes;
using NAudio.Wave;

namespace SelnoLor;

/// <summary>Microphone recording for quick voice clips (48 kHz/16-bit/mono WAV) + live
/// input level for the meter.</summary>
internal sealed class Recorder
{
    private WaveInEvent? _in;
    private WaveFileWriter? _w;
    private string? _path;
    private long _frames;
    private double _db = -160;

    internal bool Start()
    {
        // Stopping first makes a repeated Start close the earlier device and writer rather than
        // leave them open.
        Stop();
        if (WaveInEvent.DeviceCount == 0) return false;
        try
        {
            _path = Path.Combine(Path.GetTempPath(), $"kbab-record-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.wav");
            _in = new WaveInEvent { WaveFormat = new WaveFormat(48000, 16, 1), BufferMilliseconds = 50 };
            _w = new WaveFileWriter(_path, _in.WaveFormat);
            _frames = 0;
            _in.DataAvailable += (_, a) =>
            {
                double sum = 0; int n = a.BytesRecorded / 2;
                for (int i = 0; i + 1 < a.BytesRecorded; i += 2)
                { double v = BitConverter.ToInt16(a.Buffer, i) / 32768.0; sum += v * v; }
                // Mean-square power in decibels: a full-scale buffer gives 0, and silence is
                // floored at 1e-16, giving -160.
                _db = n > 0 ? Math.Max(-160, 10 * Math.Log10(Math.Max(sum / n, 1e-16))) : -160;
                _w?.Write(a.Buffer, 0, a.BytesRecorded);
                // Mono audio makes samples equal frames, so Level turns this into seconds by
                // dividing by 48000.
                _frames += n;
            };
            _in.StartRecording();
            return true;
        }
        catch { Stop(); return false; }
    }

    internal JsonObject Level() => _in is null
        ? new JsonObject { ["recording"] = false }
        : new JsonObject { ["recording"] = true, ["db"] = _db, ["seconds"] = _frames / 48000.0 };

    internal string? Stop()
    {
        try { _in?.StopRecording(); } catch { }
        _in?.Dispose(); _in = null;
        _w?.Dispose(); _w = null;
        // Clearing the path means a second Stop returns null.
        var p = _path; _path = null;
        return p is not null && File.Exists(p) ? p : null;
    }
}

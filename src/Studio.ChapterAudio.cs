namespace SelnoLor;

/// <summary>Turns a project into an audiobook: per-item gap, rate and loudness,
/// chapter markers, head and tail.</summary>
internal sealed partial class Studio
{
    private volatile bool _cancelled;

    internal void ResetCancel() => _cancelled = false;

    /// <summary>Render one chapter; returns samples at 44.1 kHz.</summary>
    internal float[] ChapterAudio(Chapter ch, Settings s, float[]? bed) => ChapterAudioMarked(ch, s, bed).Audio;
}

namespace OblaRo.Graphics.Media;

/// <summary>
/// Per-clip playback statistics.
/// </summary>
public readonly record struct PlaybackStats(
    string Name,
    long RenderCallbacks,
    long FramesDropped,
    long FramesDelayed,
    string Decoder,
    double SourceFps
);

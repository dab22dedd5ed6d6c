using OblaRo.Graphics.Composition;

namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// One named benchmark stage: a key, a display name and the time the stage runs.
/// </summary>
public sealed record BenchmarkStage(string Key, string Name, TimeSpan Duration);

/// <summary>
/// The outcome of one benchmark stage: the stage, the frame-stats summary captured
/// over it, and the counters for presented and coalesced frames.
/// </summary>
public sealed record BenchmarkStageResult(
    BenchmarkStage Stage,
    FrameStatsSummary Summary,
    long Presented,
    long Coalesced,
    double HandOffMs,
    double VideoFramesPerSecond,
    long VideoDropped,
    long VideoDelayed,
    string VideoDecoder,
    string Note);

using OblaRo.Graphics.Animation;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Snapshot of one PlaybackClock at the moment a Composition was applied.
/// The engine produces one of these per active clock; ClockSnapshot bundles
/// them with the engine's driver-media key so presentation code (renderer,
/// /timing diagnostics) can resolve specific clocks by role and key without
/// reaching back into the live engine state.
/// </summary>
public sealed record PlaybackClockInfo(
    Id<Clock> ClockId,
    SemanticKey Key,
    ClockKind Kind,
    TimeSpan Position,
    TimeSpan? Duration,
    double Rate,
    bool IsRunning,
    TimeRange? PlaybackRange = null,
    bool IsSeekSettling = false,
    bool IsSourceFaulted = false,
    bool HasReachedEnd = false);

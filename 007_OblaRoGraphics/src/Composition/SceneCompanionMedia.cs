
namespace OblaRo.Graphics.Composition;

/// <summary>
/// A medium that accompanies a <see cref="Scene"/> — a scene-relative sub-range with the
/// playback rate / volume settings it carries alongside the scene.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="PlayedDuration"/> is the time the medium occupies in the composition's
/// timeline after <see cref="Rate"/> is applied.
/// </para>
/// </remarks>
public sealed record SceneCompanionMedia(
    SemanticKey Key,
    TimeRange Range,
    float Rate = 1.0f,
    float Volume = 1.0f,
    bool Muted = false)
{
    /// <summary>The time the medium occupies in a composition's timeline once <see cref="Rate"/> is applied.</summary>
    public TimeSpan PlayedDuration => ToPlayedTime(Range.Duration, Rate);

    /// <summary>
    /// The played duration of a source range at <paramref name="rate"/> — the source duration
    /// divided by the rate, i.e. <c>sourceDuration * (1 / rate)</c>. A rate of <c>1</c> (or any
    /// non-positive rate) returns the source duration unchanged.
    /// </summary>
    public static TimeSpan ToPlayedTime(TimeSpan sourceDuration, float rate) =>
        rate is > 0 and not 1f
            ? TimeSpan.FromTicks((long)(sourceDuration.Ticks / (double)rate))
            : sourceDuration;
}

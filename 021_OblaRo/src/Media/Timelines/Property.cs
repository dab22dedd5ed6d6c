using System.Collections.Immutable;

namespace OblaRo.Media.Timelines;

/// <summary>
/// A value over time, as keyframes in time order; a single keyframe is a constant. A plain value
/// converts to a constant property.
/// </summary>
public sealed record Property<T>(ImmutableArray<Keyframe<T>> Keyframes)
{
    public Property(T constant) : this([new Keyframe<T>(TimeSpan.Zero, constant, null)])
    {
    }

    public static implicit operator Property<T>(T constant) => new(constant);

    public bool IsConstant => Keyframes.Length == 1;

    /// <summary>Whether any keyframe is reached over a ramp rather than at once.</summary>
    public bool HasRamps => Keyframes.Any(k => k.Ramp is not null);

    /// <summary>
    /// The value at <paramref name="time"/>, with no interpolation: the last keyframe at or before
    /// it (the first keyframe before them all).
    /// </summary>
    public T ValueAt(TimeSpan time) => ValueAt(time, (from, to, eased) => eased < 1f ? from : to);

    /// <summary>
    /// The value at <paramref name="time"/>, blending across a ramp with <paramref name="lerp"/>
    /// (from, to, eased fraction done).
    /// </summary>
    public T ValueAt(TimeSpan time, Func<T, T, float, T> lerp)
    {
        var current = Keyframes[0].Value;
        for (int i = 1; i < Keyframes.Length; i++)
        {
            var keyframe = Keyframes[i];
            if (keyframe.Time > time)
                break;

            if (keyframe.Ramp is { } ramp && ramp.Duration > TimeSpan.Zero && time < keyframe.Time + ramp.Duration)
            {
                float progress = (float)((time - keyframe.Time).Ticks / (double)ramp.Duration.Ticks);
                return lerp(current, keyframe.Value, ramp.Ease(progress));
            }

            current = keyframe.Value;
        }

        return current;
    }
}

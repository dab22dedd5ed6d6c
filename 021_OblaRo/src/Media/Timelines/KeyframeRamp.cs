namespace OblaRo.Media.Timelines;

/// <summary>
/// How a keyframe is reached: over <paramref name="Duration"/>, along <paramref name="Easing"/>.
/// </summary>
public sealed record KeyframeRamp(TimeSpan Duration, KeyframeEasing Easing = KeyframeEasing.Linear)
{
    /// <summary>
    /// The eased fraction of the ramp done at <paramref name="progress"/> (0 to 1).
    /// </summary>
    public float Ease(float progress)
    {
        float t = Math.Clamp(progress, 0f, 1f);
        return Easing switch
        {
            KeyframeEasing.EaseIn => t * t,
            KeyframeEasing.EaseOut => t * (2f - t),
            KeyframeEasing.EaseInOut => t < 0.5f ? 2f * t * t : -1f + (4f - 2f * t) * t,
            _ => t,
        };
    }
}

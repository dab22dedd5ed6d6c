namespace OblaRo.Graphics.Animation;

public static class EasingExtensions
{
    /// <summary>
    /// Maps linear progress to eased progress; both run 0..1, and the input is clamped.
    /// </summary>
    public static float Ease(this Easing easing, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return easing switch
        {
            Easing.EaseIn => t * t * t,
            Easing.EaseOut => 1f - MathF.Pow(1f - t, 3f),
            Easing.EaseInOut => t < 0.5f ? 4f * t * t * t : 1f - MathF.Pow(-2f * t + 2f, 3f) / 2f,
            _ => t,
        };
    }
}

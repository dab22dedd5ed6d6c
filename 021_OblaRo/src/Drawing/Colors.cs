using OblaRo.Collections;

namespace OblaRo.Drawing;

/// <summary>
/// Named colours and colour arithmetic.
/// </summary>
public static class Colors
{
    public static Color Transparent { get; } = new(0, 255, 255, 255);
    public static Color Black { get; } = Color.FromRgb(0, 0, 0);
    public static Color White { get; } = Color.FromRgb(255, 255, 255);
    public static Color Red { get; } = Color.FromRgb(255, 0, 0);
    public static Color Orange { get; } = Color.FromRgb(255, 165, 0);
    public static Color Yellow { get; } = Color.FromRgb(255, 255, 0);
    public static Color BrightYellow { get; } = Color.FromRgb(255, 255, 0);
    public static Color LightGreen { get; } = Color.FromRgb(144, 238, 144);
    public static Color DarkGreen { get; } = Color.FromRgb(0, 100, 0);
    public static Color Blue { get; } = Color.FromRgb(0, 0, 255);
    public static Color LightMagenta { get; } = Color.FromRgb(255, 128, 255);
    public static Color DarkMagenta { get; } = Color.FromRgb(139, 0, 139);

    /// <summary>
    /// The default palette offered before any custom colour.
    /// </summary>
    public static IReadOnlyArray<Color> Common { get; } = ReadOnlyArray.AsReadOnlyArray(new[]
    {
        Black, White, Red, Orange, BrightYellow, LightGreen, DarkGreen, Blue, LightMagenta, DarkMagenta,
    });

    public static Color SetAlpha(this Color color, byte alpha) => new(alpha, color.R, color.G, color.B);

    /// <summary>
    /// Scales the alpha by <paramref name="opacity"/> (0 to 1).
    /// </summary>
    public static Color MultiplyOpacity(this Color color, float opacity)
        => color.SetAlpha(Color.ToByte(color.A / 255f * opacity));

    /// <summary>
    /// Mixes <paramref name="amount"/> (0 to 1) of <paramref name="other"/> into <paramref name="color"/>.
    /// </summary>
    public static Color Blend(this Color color, Color other, float amount)
    {
        amount = Math.Clamp(amount, 0, 1);
        byte Mix(byte a, byte b) => (byte)Math.Round(a + (b - a) * amount);
        return new Color(Mix(color.A, other.A), Mix(color.R, other.R), Mix(color.G, other.G), Mix(color.B, other.B));
    }

    /// <summary>
    /// Darkens the colour until its perceived brightness is at most <paramref name="maxBrightness"/>.
    /// </summary>
    public static Color ConstrainPerceivedBrightness(this Color color, float maxBrightness)
    {
        var brightness = color.GetPerceivedBrightness();
        if (brightness <= maxBrightness || brightness == 0)
            return color;

        var scale = Math.Max(0, maxBrightness) / brightness;
        return new Color(color.A, (byte)(color.R * scale), (byte)(color.G * scale), (byte)(color.B * scale));
    }

    /// <summary>
    /// The WCAG contrast ratio of two colours, from 1 to 21.
    /// </summary>
    public static float GetContrastRatio(Color a, Color b)
    {
        var la = RelativeLuminance(a);
        var lb = RelativeLuminance(b);
        return (Math.Max(la, lb) + 0.05f) / (Math.Min(la, lb) + 0.05f);
    }

    private static float RelativeLuminance(Color c)
    {
        static float Linear(byte v)
        {
            var s = v / 255f;
            return s <= 0.03928f ? s / 12.92f : MathF.Pow((s + 0.055f) / 1.055f, 2.4f);
        }

        return 0.2126f * Linear(c.R) + 0.7152f * Linear(c.G) + 0.0722f * Linear(c.B);
    }
}

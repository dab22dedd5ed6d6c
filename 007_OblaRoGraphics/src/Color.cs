using System.Globalization;

namespace OblaRo.Graphics;

/// <summary>
/// An sRGB colour with straight alpha, written as "#AARRGGBB".
/// </summary>
public readonly record struct Color(byte A, byte R, byte G, byte B)
{
    public Color(string text)
        : this(default, default, default, default)
    {
        if (!TryParse(text, out var color))
            throw new FormatException($"'{text}' is not a colour.");
        this = color;
    }

    /// <summary>
    /// Hue in degrees (wrapped into 0..360), saturation and lightness in 0..1, fully opaque.
    /// </summary>
    public static Color FromHsl(float hue, float saturation, float lightness)
    {
        float h = ((hue % 360f) + 360f) % 360f / 60f;
        float c = (1f - Math.Abs(2f * lightness - 1f)) * saturation;
        float x = c * (1f - Math.Abs(h % 2f - 1f));
        float m = lightness - c / 2f;
        (float r, float g, float b) = (int)h switch
        {
            0 => (c, x, 0f),
            1 => (x, c, 0f),
            2 => (0f, c, x),
            3 => (0f, x, c),
            4 => (x, 0f, c),
            _ => (c, 0f, x),
        };
        return new Color(255, ToByte(r + m), ToByte(g + m), ToByte(b + m));
    }

    /// <summary>The colour packed as 0xAARRGGBB.</summary>
    public uint Argb => ((uint)A << 24) | ((uint)R << 16) | ((uint)G << 8) | B;

    public static Color FromRgb(byte r, byte g, byte b) => new(255, r, g, b);

    public Color SetAlpha(byte alpha) => this with { A = alpha };

    /// <summary>
    /// Scales the alpha by <paramref name="opacity"/>, clamped to 0..1.
    /// </summary>
    public Color MultiplyOpacity(float opacity) => this with { A = ToByte(A / 255f * Math.Clamp(opacity, 0f, 1f)) };

    /// <summary>Channel by channel, each scaled by the other's as a fraction of 255, so white * c is c.</summary>
    public static Color operator *(Color x, Color y) =>
        new(Scale(x.A, y.A), Scale(x.R, y.R), Scale(x.G, y.G), Scale(x.B, y.B));

    private static byte Scale(byte x, byte y) => (byte)((x * y + 127) / 255);

    /// <summary>
    /// Accepts "#RGB", "#ARGB", "#RRGGBB" and "#AARRGGBB", the '#' being optional.
    /// </summary>
    public static bool TryParse(string? text, out Color color)
    {
        color = default;
        var hex = text?.Trim().TrimStart('#');
        if (string.IsNullOrEmpty(hex) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            return false;
        switch (hex.Length)
        {
            case 3: color = new Color(255, Nibble(v >> 8), Nibble(v >> 4), Nibble(v)); return true;
            case 4: color = new Color(Nibble(v >> 12), Nibble(v >> 8), Nibble(v >> 4), Nibble(v)); return true;
            case 6: color = new Color(255, (byte)(v >> 16), (byte)(v >> 8), (byte)v); return true;
            case 8: color = new Color((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v); return true;
            default: return false;
        }
    }

    public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";

    private static byte Nibble(uint v) => (byte)((v & 0xF) * 17);

    private static byte ToByte(float unit) => (byte)Math.Clamp(MathF.Round(unit * 255f), 0f, 255f);
}

namespace OblaRo.Graphics;

/// <summary>
/// Named colours of the scene engine.
/// </summary>
public static class Colors
{
    public static Color Transparent { get; } = new(0, 255, 255, 255);
    public static Color Black { get; } = Color.FromRgb(0, 0, 0);
    public static Color White { get; } = Color.FromRgb(255, 255, 255);
}

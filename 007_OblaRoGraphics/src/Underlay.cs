using OblaRo.Spatial;

namespace OblaRo.Graphics;

/// <summary>
/// An effect drawn beneath a visual's fill, shaped like its geometry.
/// </summary>
public abstract record Underlay(Color Color, float Blur)
{
    public sealed record Shadow(Color Color, float Blur, Vector Offset) : Underlay(Color, Blur);

    public sealed record Glow(Color Color, float Blur, float Spread = 0f) : Underlay(Color, Blur);
}

/*
 * Immutable records describing how an interaction indicator and a pane indicator are drawn.
 */
namespace OblaRo.Graphics.Interaction
{
/// <summary>
/// When left out, the stroke is 1.5 thick, dashed and drawn without a halo.
/// </summary>
public sealed record IndicatorAppearance(
    Geometry        Geometry,
    Color           Color,
    float           Thickness = 1.5f,
    bool            Dashed    = true,
    Color?          Halo      = null);

public sealed record PaneIndicatorAppearance(Color Color, float Thickness);

}

/*
 * Immutable record carrying the values for editing a visual's text.
 */
namespace OblaRo.Graphics.Interaction;

/// <summary>
/// Portal and Origin may be null.
/// </summary>
public sealed record TextEditState(
    Id<Visual> VisualId,
    Id<Visual> ParentId,
    Geometry.TextBoundary Boundary,
    Color Color,
    Id<Visual>? Portal,
    Id<InteractionSource>? Origin,
    Spatial.Vector Scale,
    float Baseline);

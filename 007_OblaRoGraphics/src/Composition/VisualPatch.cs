
namespace OblaRo.Graphics.Composition;

/// <summary>
/// An update to a visual that already exists in the composition.
/// </summary>
public sealed record VisualPatch(
    Id<Visual> VisualId,
    Geometry? Geometry = null,
    Layout? Layout = null,
    Geometry? ClippingMask = null,
    bool? IsVisible = null,
    float? Opacity = null,
    Reveal? Reveal = null,
    ModelCamera? Camera = null)
{
    /// <summary>
    /// A patch that changes nothing until its members are given; set <see cref="VisualId"/>.
    /// </summary>
    public VisualPatch() : this(Id<Visual>.Empty)
    {
    }
}

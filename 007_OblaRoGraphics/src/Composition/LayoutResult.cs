using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Layout output for one visual. LocalTransform maps into the parent's local space and
/// SurfaceTransform maps to render pixels. IsProvisional marks Fit results solved from empty fit
/// bounds. Only valid results are stored on the frame.
/// </summary>
public sealed record LayoutResult
{
    /// <summary>
    /// The surface/local bounds describe the full area of the original geometry, and are not intersected with the mask/applied clipping.
    /// These bounds are appropriate to "swap in" when a proxy is explicitly enabled, and should not be "corrected" so that the visual lines up/is in the same place.
    /// Proxy effects, for example absolute positioning required for gradients, must go with the raw surface/local bounds.
    /// </summary>
    public required Extent LocalBounds { get; init; }
    public required Matrix LocalTransform { get; init; }
    public required Extent SurfaceBounds { get; init; }
    public required Matrix SurfaceTransform { get; init; }
    public required bool IsValid { get; init; }
    public bool IsProvisional { get; init; }
    /// <summary>
    /// A sentinel with an invalid output and identity transforms.
    /// </summary>
    public static LayoutResult Default { get; } = new LayoutResult
    {
        LocalBounds = default(Extent),
        LocalTransform = Matrix.Identity,
        SurfaceBounds = default(Extent),
        SurfaceTransform = Matrix.Identity,
        IsValid = false
    };
}

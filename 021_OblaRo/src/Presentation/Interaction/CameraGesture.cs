using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A drag that orbits, or pans, the camera of a 3D model.
/// </summary>
internal sealed class CameraGesture
{
    public required Id<Visual> Target { get; init; }

    /// <summary>The camera when the gesture began; each sample is computed from it.</summary>
    public required ModelCamera Original { get; init; }

    /// <summary>The model's size on the surface, which scales the drag into angles or model units.</summary>
    public required Size SurfaceSize { get; init; }

    /// <summary>True for a pan of the centre of interest, false for an orbit.</summary>
    public bool IsPan { get; init; }

    public Vector AccumulatedSurfaceDelta { get; set; }

    public Point LastPosition { get; set; }
}

namespace OblaRo.Graphics.Media;

/// <summary>
/// What a binding asks a media session for.
/// </summary>
public enum ResourceKind
{
    /// <summary>Content bounds, for layout.</summary>
    Bounds,
    /// <summary>Content geometry, for rendering.</summary>
    Geometry,
    /// <summary>What fills the visual: an image, a video player or a model.</summary>
    Fill,
    /// <summary>The playback source behind the content.</summary>
    Player,
    /// <summary>A clipping shape.</summary>
    Clip,
}

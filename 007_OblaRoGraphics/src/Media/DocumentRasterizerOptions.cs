using OblaRo.Spatial;

namespace OblaRo.Media;

/// <summary>
/// Which page of a document to rasterize (1-based), and at what resolution.
/// </summary>
public sealed record DocumentRasterizerOptions(SizeI Resolution, int PageNumber = 1, bool AntiAliasing = true)
{
    /// <summary>Whether the rasterizer may hand back raw pixel rows rather than an encoded image.</summary>
    public bool AllowRawOutput { get; init; }
}

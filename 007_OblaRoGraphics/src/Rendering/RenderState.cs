/*
 * Immutable set of fill, stroke, clip and hit geometries plus a flag saying whether rendering can
 * proceed. The two shared presets carry empty geometry everywhere and differ only in that flag.
 */
using OblaRo.Graphics.Rendering;


namespace OblaRo.Graphics.Rendering;


public sealed record RenderState
{
    /// <summary>
    /// Shared instance for content that cannot render at all.
    /// </summary>
    public static RenderState Unrenderable { get; } = new RenderState()
    {
        FillGeometry = Geometry.Empty.Instance,
        StrokeGeometry = Geometry.Empty.Instance,
        ClipGeometry = Geometry.Empty.Instance,
        HitGeometry = Geometry.Empty.Instance,
        CanRender = false,
    };

    /// <summary>
    /// Renders with nothing to draw, as opposed to not rendering.
    /// </summary>
    public static RenderState EmptyRenderable { get; } = new RenderState()
    {
        FillGeometry = Geometry.Empty.Instance,
        StrokeGeometry = Geometry.Empty.Instance,
        ClipGeometry = Geometry.Empty.Instance,
        HitGeometry = Geometry.Empty.Instance,
        CanRender = true,
    };

    public required Geometry FillGeometry { get; init; }
    public required Geometry StrokeGeometry { get; init; }
    public required Geometry ClipGeometry { get; init; }
    public required Geometry HitGeometry { get; init; }
    public required bool CanRender { get; init; }
}

/*
 * Builds indicator entries for visuals from a frame's layout and render results. Each entry pairs
 * a visual with its hit geometry in surface space. An entry is dropped for media visuals, missing
 * layout or render data, empty geometry and bounds with no size. When a portal view is given,
 * `ViewThroughPortal` works out how that portal's region maps into its content. Its transform
 * replaces each visual's own surface transform, and its scale ratio becomes `DeltaScale`.
 */
using System.Collections.Immutable;
using OblaRo.Graphics;
using static OblaRo.Graphics.Brush;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation;
using OblaRo.Spatial;

namespace OblaRo.Controls.Composition;

/// <summary>
/// `DeltaScale` stays 1 unless a portal view supplies a ratio between the region's and the
/// content's scale.
/// </summary>
public sealed record IndicatorVisual(Visual Visual, Geometry Geometry, float DeltaScale = 1f)
{
    public static ImmutableArray<IndicatorVisual> Create(
        IReadOnlyList<Visual> visuals,
        FrameResult         frame,
        Id<Visual>?         viewPortal = null)
    {
        // An empty list returns at once, before any portal lookup.
        if (visuals.Count == 0)
        {
            return [];
        }

        // The portal mapping is computed once here and shared by every visual in the loop.
        var view = ViewThroughPortal(frame, viewPortal);
        var builder = ImmutableArray.CreateBuilder<IndicatorVisual>();

        foreach (var item in visuals.Where(i => !i.IsMedia()))
        {
            if (Create(item, frame, false, view) is { } indicator)
            {
                builder.Add(indicator);
            }
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Unlike the list overload, this one looks up the portal view again on every call.
    /// </summary>
    public static IndicatorVisual? Create(
        Visual? visual,
        FrameResult frame,
        bool useLayoutBounds = false,
        Id<Visual>? viewPortal = null)
        => Create(visual, frame, useLayoutBounds, ViewThroughPortal(frame, viewPortal));

    private static IndicatorVisual? Create(
        Visual? visual,
        FrameResult frame,
        bool useLayoutBounds,
        (Matrix Transform, float Scale)? view)
    {
        if (visual is null || visual.IsMedia())
        {
            return null;
        }

        // Layout-bounds mode uses the plain surface-bounds rectangle. It ignores the hit geometry
        // and the portal view, so `DeltaScale` keeps its default of 1.
        if (useLayoutBounds)
        {
            var layout = frame.GetLayout(visual.Id, out var hasLayout);

            if (hasLayout && !IsCollapsed(layout.SurfaceBounds))
            {
                return new(visual, new Geometry.Rectangle(layout.SurfaceBounds));
            }

            return null;
        }

        var matrix = frame.GetLayout(visual.Id, out var hasMeasure).SurfaceTransform;
        // The hit geometry is transformed first; whether the lookups succeeded is only checked
        // afterwards, at the condition below.
        var geo    = frame.GetRender(visual.Id, out var hasRender).HitGeometry
                             .Transform(view?.Transform ?? matrix);

        if (hasMeasure && hasRender && geo is not Geometry.Empty && !IsCollapsed(geo.Bounds))
        {
            return new(visual, geo, view?.Scale ?? 1f);
        }

        return null;
    }

    /// <summary>
    /// Where an outline drawn for <paramref name="viewPortal"/>'s portal content
    /// would sit — the content's bounds mapped through its source region into that
    /// region's surface, plus the linear scale between the two. <c>null</c> when the
    /// view is not a portal, its content is not realised, or a region has no bounds.
    /// </summary>
    internal static (Matrix Transform, float Scale)? ViewThroughPortal(
        FrameResult frame,
        Id<Visual>? viewPortal)
    {
        if (viewPortal is not { } id
            || frame.FindVisualById(id) is not { } view
            || view.Style.Fill is not Portal portal
            || frame.FindVisualById(portal.RegionId) is not { } region)
        {
            return null;
        }

        var content      = frame.GetLayout(view.Id,   out var hasContent);
        var regionLayout = frame.GetLayout(region.Id, out var hasRegion);

        if (!hasContent || !hasRegion)
        {
            return null;
        }

        // A `LayoutBounds` shape takes its size from layout; any other shape uses its own declared
        // bounds.
        var contentBounds = view.Geometry is Geometry.LayoutBounds ? content.LocalBounds : view.Geometry.Bounds;
        var regionBounds  = region.Geometry.Bounds;

        // Sizes of zero or less return null here, which also keeps the divisions below from
        // dividing by zero.
        if (contentBounds.Width <= 0 || contentBounds.Height <= 0
            || regionBounds.Width <= 0 || regionBounds.Height <= 0)
        {
            return null;
        }

        // Example: content 200×100 at (0,0) and a region 50×50 at (10,20) give scales 4 and 2 and
        // offset (−40,−40). Region corner (10,20) maps to (0,0), and (60,70) maps to (200,100).
        var scaleX = contentBounds.Width  / regionBounds.Width;
        var scaleY = contentBounds.Height / regionBounds.Height;
        var map    = new ScaleTranslateMatrix(
            new Vector(scaleX, scaleY),
            new Vector(
                contentBounds.Left - regionBounds.Left * scaleX,
                contentBounds.Top  - regionBounds.Top  * scaleY));

        // The region-to-content map is combined with the content's surface transform, giving a
        // transform straight from region coordinates to the surface.
        var transform = map.ToMatrix().Multiply(content.SurfaceTransform);

        // Content shrunk into a region scales by a different factor in each
        // axis — the geometric mean is the net factor.
        var contentScale = LinearScale(content.SurfaceTransform)
                         * MathF.Sqrt(MathF.Abs(scaleX * scaleY));
        // The result is region scale over content scale. With identity surface transforms and the
        // 4×2 example, this gives 1/√8, about 0.354. A zero content scale gives 1.
        var regionScale  = LinearScale(regionLayout.SurfaceTransform);

        return (transform, contentScale > 0 ? regionScale / contentScale : 1f);
    }

    /// <summary>
    /// Takes the square root of the absolute determinant of the matrix's 2×2 part. A uniform scale
    /// s gives s; a pure rotation gives 1.
    /// </summary>
    private static float LinearScale(Matrix m) =>
        MathF.Sqrt(MathF.Abs(m.M11 * m.M22 - m.M12 * m.M21));

    /// <summary>
    /// Bounds count as collapsed only when both sides are zero or less. A zero-width but tall shape
    /// still gets an indicator.
    /// </summary>
    private static bool IsCollapsed(Extent bounds) => bounds.Width <= 0 && bounds.Height <= 0;
}

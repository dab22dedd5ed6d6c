/*
 * Caches layout and render data for each visual in a tree rooted at Root, keyed by visual id, and
 * hands out an immutable FrameResult snapshot of the results. A layout pass asks for bounds
 * bindings, resolves and caches LayoutState through GetLayoutState and stores results with
 * SetLayoutResult; a render pass then asks for render bindings, derives fill, stroke, clip and hit
 * geometry in GetRenderState, and stores RenderResults. Render data depends on layout data, so
 * layout invalidation also drops render entries, and every mutation clears the cached snapshot so
 * GetResults rebuilds it. CopyTo carries cached entries into another frame for the visuals that
 * frame's tree still contains.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;
using OblaRo.Graphics.Interaction;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Composition;

public class ComposedFrame : IRenderFrame, IComposedFrame, IRenderedFrame, ILayoutFrame {

    /// <summary>
    /// Layout binding asks only for Bounds, while render binding asks for every kind listed here;
    /// GetBindingRequestsInternal tests membership with Contains.
    /// </summary>
    private static readonly IReadOnlyList<ResourceKind> LayoutResources = [ResourceKind.Bounds];
    private static readonly IReadOnlyList<ResourceKind> RenderResources = [ResourceKind.Bounds, ResourceKind.Geometry, ResourceKind.Player, ResourceKind.Fill];

    /// <summary>
    /// Samples per quarter arc, so a rounded rectangle outline has 4 × 8 = 32 points; dividing the
    /// angle step by 7 puts the first and last samples exactly on the arc ends.
    /// </summary>
    private const int ArcPointsPerCorner = 8;

    /// <summary>
    /// States are derived from bindings by the Get methods, while results are stored by callers;
    /// all four are emptied or pruned together by the invalidation methods.
    /// </summary>
    private readonly Dictionary<Id<Visual>, LayoutState> _layoutStates = new();
    private readonly Dictionary<Id<Visual>, LayoutResult> _layoutResults = new();
    private readonly Dictionary<Id<Visual>, RenderState> _renderStates = new();
    private readonly Dictionary<Id<Visual>, RenderResult> _renderResults = new();

    /// <summary>
    /// Null means stale: every setter and invalidation clears it so the next GetResults call
    /// rebuilds it.
    /// </summary>
    private FrameResult? _results;

    /// <summary>
    /// Built once, on first use, and never reset, so it reflects the tree as it was at that moment.
    /// </summary>
    private Dictionary<Id<Visual>, Visual>? _visualsById;

    public FrameRenderInfo RenderInfo { get; }
    public Visual Root { get; }

    public bool RenderFaulted { get; set; }

    public Viewport Viewport { get; set; } = Viewport.Full;
    public PointerEffect Effect { get; set; } = PointerEffect.None.Instance;

    public ComposedFrame(Visual root, FrameRenderInfo renderInfo) {
        this.Root = root;
        this.RenderInfo = renderInfo;
    }

    /// <summary>
    /// ToImmutableDictionary takes the current entries, so the returned snapshot does not change
    /// when the caches are edited later.
    /// </summary>
    public FrameResult GetResults() => this._results ??= new(
        this.Root, this.RenderInfo, this._layoutResults.ToImmutableDictionary(), this._renderResults.ToImmutableDictionary());

    /// <summary>
    /// Walks the whole tree depth-first from Root and collects Bounds requests only; portal scales
    /// are not needed here.
    /// </summary>
    public IReadOnlyList<BindingRequest> GetLayoutBindings() {
        var requests = new List<BindingRequest>();
        this.GetBindingRequestsInternal(this.Root, requests, LayoutResources);
        return requests;
    }
    /// <summary>
    /// Portal scales are gathered in a separate walk first so Fill requests under portals can be
    /// sized to their displayed scale.
    /// </summary>
    public IReadOnlyList<BindingRequest> GetRenderBindings() {
        var requests = new List<BindingRequest>();
        this.GetBindingRequestsInternal(this.Root, requests, RenderResources, this.GetPortalContentScales());
        return requests;
    }

    /// <summary>
    /// Copies only entries whose ids exist in the target's tree, overwriting target entries with
    /// the same id and leaving others untouched; reading VisualsById builds the target's index if
    /// it was not built yet.
    /// </summary>
    public void CopyTo(ComposedFrame frame) {
        var visualsById = frame.VisualsById;
        foreach (var pair in this._layoutStates) {
            if (visualsById.ContainsKey(pair.Key)) frame._layoutStates[pair.Key] = pair.Value;
        }
        foreach (var pair in this._layoutResults) {
            if (visualsById.ContainsKey(pair.Key)) frame._layoutResults[pair.Key] = pair.Value;
        }
        foreach (var pair in this._renderStates) {
            if (visualsById.ContainsKey(pair.Key)) frame._renderStates[pair.Key] = pair.Value;
        }
        foreach (var pair in this._renderResults) {
            if (visualsById.ContainsKey(pair.Key)) frame._renderResults[pair.Key] = pair.Value;
        }
        // The target's caches changed, so its snapshot must be rebuilt.
        frame._results = null;
    }

    private Dictionary<Id<Visual>, Visual> VisualsById =>
        this._visualsById ??= this.IndexById(this.Root);

    private Dictionary<Id<Visual>, Visual> IndexById(Visual root) {
        var index = new Dictionary<Id<Visual>, Visual>();
        IndexVisuals(root, index);
        return index;
    }
    /// <summary>
    /// TryAdd keeps the first visual met in pre-order if two visuals share an id.
    /// </summary>
    private static void IndexVisuals(Visual visual, Dictionary<Id<Visual>, Visual> index) {
        index.TryAdd(visual.Id, visual);
        foreach (var child in visual.Children) IndexVisuals(child, index);
    }

    public Visual? FindVisual(Id<Visual> visualId) => this.VisualsById.TryGetValue(visualId, out var visual) ? visual : null;

    public bool HasProvisionalLayouts() => this.HasProvisionalLayouts(this.Root);
    /// <summary>
    /// An invisible visual cuts off its whole subtree, so provisional results under a hidden
    /// ancestor are ignored; the walk stops at the first provisional result found.
    /// </summary>
    private bool HasProvisionalLayouts(Visual visual) {
        if (!visual.IsVisible) return false;
        if (this._layoutResults.TryGetValue(visual.Id, out var result) && result.IsProvisional) return true;
        foreach (var child in visual.Children) {
            if (this.HasProvisionalLayouts(child)) return true;
        }
        return false;
    }

    /// <summary>
    /// Unions the surface-space bounds of every cached layout state that has geometry and is not
    /// hidden by itself or an ancestor; visuals without a cached state add nothing in this loop.
    /// </summary>
    public ExtentI GetContentBounds() {
        var result = new ExtentI();

        // Stays null when everything is visible, so no set is allocated; the == true test treats a
        // null set as containing nothing.
        HashSet<Id<Visual>>? hidden = null;
        CollectHidden(this.Root, isHidden: false, ref hidden);

        foreach (var pair in this._layoutStates) {
            if (pair.Value.GeometryBounds.IsEmpty) continue;
            if (hidden?.Contains(pair.Key) == true) continue;
            var layout = this.GetLayoutResult(pair.Key);
            var surface = pair.Value.GeometryBounds.Transform(layout.SurfaceTransform);
            result = result.Expand(surface);
        }
        // Expand the bounds for LayoutBounds geometries
        this.ExpandByLayoutBoundsGeometry(this.Root, ref result);
        return result;
    }

    /// <summary>
    /// isHidden is passed down by value, so once an ancestor is invisible every descendant is added
    /// as well, while siblings are unaffected.
    /// </summary>
    private static void CollectHidden(Visual visual, bool isHidden, ref HashSet<Id<Visual>>? hidden) {
        isHidden |= !visual.IsVisible;
        if (isHidden) (hidden ??= []).Add(visual.Id);
        foreach (var child in visual.Children) CollectHidden(child, isHidden, ref hidden);
    }

    /// <summary>
    /// Returns before recursing, so invisible and chrome visuals exclude their descendants too;
    /// only layout-bounds geometries with a fill or stroke count, and empty local bounds are
    /// skipped.
    /// </summary>
    private void ExpandByLayoutBoundsGeometry(Visual visual, ref ExtentI bounds) {
        if (!visual.IsVisible || visual.IsChrome) return;
        if (visual.Geometry is Geometry.LayoutBounds geometry) {
            if (visual.Style.HasFill || visual.Style.HasStroke) {
                var layout = this.GetLayoutResult(visual.Id);
                if (!layout.LocalBounds.IsEmpty) {
                    bounds = bounds.Expand(layout.LocalBounds.Transform(layout.SurfaceTransform));
                }
            }
        }
        foreach (var child in visual.Children) this.ExpandByLayoutBoundsGeometry(child, ref bounds);
    }

    public void InvalidateLayouts() {
        this._layoutStates.Clear();
        this._layoutResults.Clear();
        this.InvalidateRenders();  // Render depends on layout.
        this._results = null;
    }
    /// <summary>
    /// Touches only the given ids, not their descendants; with no ids it only clears the snapshot.
    /// </summary>
    public void InvalidateLayout(params Id<Visual>[] visualIds) {
        foreach (var visualId in visualIds) {
            this._layoutStates.Remove(visualId);
            this._layoutResults.Remove(visualId);

            // Render depends on layout.
            this._renderStates.Remove(visualId);
            this._renderResults.Remove(visualId);
        }
        this._results = null;
    }

    /// <summary>
    /// A failed bound resolution returns LayoutState.Default without caching, so the next call
    /// tries again; a cached state stays until invalidated.
    /// </summary>
    public LayoutState GetLayoutState(Visual visual, IFrameBindingContext context) {
        if (this._layoutStates.TryGetValue(visual.Id, out var state)) return state;
        if (!context.TryResolveBounds(visual, out var bounds)) return LayoutState.Default;

        state = new LayoutState { GeometryBounds = bounds, CanLayout = true };
        this._layoutStates.Add(visual.Id, state);
        return state;
    }
    public LayoutResult GetLayoutResult(Id<Visual> visualId) =>
        this._layoutResults.TryGetValue(visualId, out var result) ?
            result : LayoutResult.Default;
    /// <summary>
    /// Remove then Add overwrites any earlier result for the id.
    /// </summary>
    public void SetLayoutResult(Id<Visual> visualId, LayoutResult layoutResult) {
        this._layoutResults.Remove(visualId);
        this._layoutResults.Add(visualId, layoutResult);
        this._results = null;
    }

    public void InvalidateRenders() {
        this._renderStates.Clear();
        this._renderResults.Clear();
        this._results = null;
    }
    public void InvalidateRender(Id<Visual> visualId) {
        this._renderStates.Remove(visualId);
        this._renderResults.Remove(visualId);
        this._results = null;
    }

    /// <summary>
    /// Connectors are handled before the cache lookup and never cached, so they are recomputed on
    /// each call from the endpoints' current layout results.
    /// </summary>
    public RenderState GetRenderState(Visual visual, IFrameBindingContext context) {
        if (visual.Geometry is Geometry.Connector connector) {
            return this.ResolveConnector(visual, connector);
        }

        if (this._renderStates.TryGetValue(visual.Id, out var state)) return state;

        Geometry primary;
        // Layout-bounds geometry is resolved from the visual's layout local bounds rather than
        // from a binding; a failed geometry binding returns Unrenderable and is not cached.
        if (visual.Geometry is Geometry.LayoutBounds layoutBounds) {
            primary = layoutBounds.Resolve(this.GetLayoutResult(visual.Id).LocalBounds);
        }
        else if (!context.TryResolveGeometry(visual, out primary)) {
            return RenderState.Unrenderable;
        }
        // Fill, stroke and hit start as the primary shape; an empty clip means no clipping.
        Geometry fill = primary, stroke = primary, clip = Geometry.Empty.Instance, hit = primary;

        // Policy-based clipping and hit testing; an explicit clipping mask
        // (anchored in visual-local space) then overrides the clipping.
        if (visual.ClipToLayoutBounds || visual.HitPolicy == HitTestPolicy.LayoutBounds) {
            var layout = this.GetLayoutResult(visual.Id);
            if (visual.ClipToLayoutBounds) clip = new Geometry.Rectangle(layout.LocalBounds);
            if (visual.HitPolicy == HitTestPolicy.LayoutBounds) hit = new Geometry.Rectangle(layout.LocalBounds);
        }

        // A non-empty mask replaces the clip whatever the policy set.
        if (!visual.ClippingMask.Bounds.IsEmpty) clip = visual.ClippingMask;

        // When a clip exists the stroke follows it: a circle clipped to its layout bounds gets its
        // stroke drawn on the layout rectangle.
        if (clip is not Geometry.Empty && stroke is not Geometry.Empty) stroke = clip;

        // Since fill equals primary, a renderable state is built when the primary, the clip or the
        // hit shape is non-empty; otherwise EmptyRenderable is cached.
        state = RenderState.EmptyRenderable;
        if (hit is not Geometry.Empty || fill is not Geometry.Empty || stroke is not Geometry.Empty || clip is not Geometry.Empty) {
            state = new RenderState { FillGeometry = fill, StrokeGeometry = stroke, ClipGeometry = clip, HitGeometry = hit, CanRender = true };
        }
        this._renderStates.Add(visual.Id, state);
        return state;
    }

    private RenderState ResolveConnector(Visual visual, Geometry.Connector connector) {
        var source = this.FindVisual(connector.Source);
        var destination = this.FindVisual(connector.Destination);
        // A connector whose source or destination id is not in the tree renders nothing.
        if (source is null || destination is null) return RenderState.EmptyRenderable;

        // Endpoints typically have layout-bounds geometry (whose local bounds are zero
        // until layout) - connect using the resolved local bounds.
        var sourceGeometry = this.EndpointGeometry(source);
        var destinationGeometry = this.EndpointGeometry(destination);

        var sourcePoints = OutlinePoints(sourceGeometry);
        var destinationPoints = OutlinePoints(destinationGeometry);

        // Corresponding outline vertices pair up (corner i with corner i); when the
        // shapes differ, fall back to rounded corners if either endpoint is a rounded
        // rectangle, otherwise to the bounding-box corners.
        if (sourcePoints.Length != destinationPoints.Length || sourcePoints.Length < 3) {
            if (sourceGeometry is Geometry.Rectangle { CornerRadius.IsEmpty: false }
             || destinationGeometry is Geometry.Rectangle { CornerRadius.IsEmpty: false }) {
                sourcePoints = RoundedCornerPoints(sourceGeometry.Bounds, CornerRadiusOf(sourceGeometry));
                destinationPoints = RoundedCornerPoints(destinationGeometry.Bounds, CornerRadiusOf(destinationGeometry));
            } else {
                sourcePoints = CornerPoints(sourceGeometry.Bounds);
                destinationPoints = CornerPoints(destinationGeometry.Bounds);
            }
        }

        // The outlines live in both endpoints' local spaces; the visual's geometry and
        // its mask share the visual's local space, so they go through the inverse of
        // the visual's surface transform.
        var toLocal = this.GetLayoutResult(visual.Id).SurfaceTransform.Invert();
        var sourceSurface = sourcePoints.Transform(this.GetLayoutResult(connector.Source).SurfaceTransform).Transform(toLocal);
        var destinationSurface = destinationPoints.Transform(this.GetLayoutResult(connector.Destination).SurfaceTransform).Transform(toLocal);

        // Interleaves source and destination points and repeats the first pair to close the loop:
        // 4 corners give 10 points, so 8 triangles.
        var bridge = ImmutableArray.CreateBuilder<OblaRo.Spatial.Point>(sourceSurface.Length * 2 + 2);
        for (var i = 0; i < sourceSurface.Length; i++) {
            bridge.Add(sourceSurface[i]);
            bridge.Add(destinationSurface[i]);
        }
        bridge.Add(sourceSurface[0]);
        bridge.Add(destinationSurface[0]);

        // The flow axis runs between the points where the direction from one endpoint's
        // centre to the other's leaves each endpoint's bounds, centred on their midpoint.
        var sourceBounds = Extent.GetBounds(sourceSurface);
        var destinationBounds = Extent.GetBounds(destinationSurface);
        // Scaling the horizontal gap makes the vertical offset dominate the axis direction:
        // centres at (0,0) and (100,100) give (15,100).
        var between = new Vector(
            (destinationBounds.Center.X - sourceBounds.Center.X) * 0.15f, // 15% of the horizontal gap
            destinationBounds.Center.Y - sourceBounds.Center.Y);
        // Also keeps length below from being zero.
        if (between.X == 0f && between.Y == 0f) between = new Vector(0f, 1f); // endpoints stacked at the same centre
        // Negating the direction picks the source's far side, away from the destination, and the
        // destination's far side, away from the source.
        var start = FarEdgePoint(sourceBounds, -between.X, -between.Y);
        var end = FarEdgePoint(destinationBounds, between.X, between.Y);
        var length = System.MathF.Sqrt(between.X * between.X + between.Y * between.Y);
        var ux = between.X / length;
        var uy = between.Y / length;
        var midX = (start.X + end.X) * 0.5f;
        var midY = (start.Y + end.Y) * 0.5f;
        // Projects start→end onto the unit direction, then rebuilds the axis around the midpoint
        // so it is exactly parallel to between. Example: 10×10 boxes centred at (0,0) and (0,100)
        // give start (0,-5), end (0,105), halfWidth 55, axis (0,-5)→(0,105).
        var halfWidth = ((end.X - start.X) * ux + (end.Y - start.Y) * uy) * 0.5f;
        // A projection at or below 0.001 (coincident or reversed far points) falls back to the raw
        // start and end.
        var flow = halfWidth > 0.001f
            ? new Geometry.TriangleStrip.FlowAxis(
                new OblaRo.Spatial.Point(midX - ux * halfWidth, midY - uy * halfWidth),
                new OblaRo.Spatial.Point(midX + ux * halfWidth, midY + uy * halfWidth))
            : new Geometry.TriangleStrip.FlowAxis(start, end);

        var strip = new Geometry.TriangleStrip(bridge.ToImmutable(), flow);
        return new RenderState {
            FillGeometry = strip, StrokeGeometry = strip,
            ClipGeometry = Geometry.Empty.Instance, HitGeometry = Geometry.Empty.Instance,
            CanRender = true,
        };
    }

    // Where a ray from the extent's centre along (dx, dy) crosses its boundary.
    private static OblaRo.Spatial.Point FarEdgePoint(Extent bounds, float dx, float dy) {
        var tx = dx != 0f ? bounds.Width / 2f / System.Math.Abs(dx) : float.PositiveInfinity;
        var ty = dy != 0f ? bounds.Height / 2f / System.Math.Abs(dy) : float.PositiveInfinity;
        var t = System.Math.Min(tx, ty);
        return float.IsInfinity(t) ? bounds.Center
            : new OblaRo.Spatial.Point(bounds.Center.X + dx * t, bounds.Center.Y + dy * t);
    }

    /// <summary>
    /// Same corner order as RoundedCornerPoints, so either kind of outline pairs corner i with
    /// corner i.
    /// </summary>
    private static ImmutableArray<OblaRo.Spatial.Point> CornerPoints(Extent b) => ImmutableArray.Create(
            b.TopLeft, b.TopRight, b.BottomRight, b.BottomLeft);

    /// <summary>
    /// Layout-bounds endpoints are resolved from their layout local bounds, which are empty until
    /// layout has run.
    /// </summary>
    private Geometry EndpointGeometry(Visual endpoint) => endpoint.Geometry is Geometry.LayoutBounds layoutBounds
            ? layoutBounds.Resolve(this.GetLayoutResult(endpoint.Id).LocalBounds)
            : endpoint.Geometry;

    // The outline points, tracing the corners of a rounded rectangle.
    private static ImmutableArray<OblaRo.Spatial.Point> OutlinePoints(Geometry geometry) =>
        geometry is Geometry.Rectangle { CornerRadius.IsEmpty: false } rect
            ? RoundedCornerPoints(rect.Bounds, rect.CornerRadius)
            : geometry.Points;

    /// <summary>
    /// Non-rectangles and square-cornered rectangles give a zero radius.
    /// </summary>
    private static OblaRo.Spatial.Size CornerRadiusOf(Geometry geometry) =>
        (geometry as Geometry.Rectangle)?.CornerRadius ?? default;

    /// <summary>
    /// Radii are clamped to half the width and height so opposite arcs cannot overlap. Each corner
    /// sweeps 90 degrees from its start angle; at top-left, 180 degrees gives (Left, Top+radiusY)
    /// and 270 gives (Left+radiusX, Top). A zero radius puts all 8 samples of a corner on that
    /// corner.
    /// </summary>
    private static ImmutableArray<OblaRo.Spatial.Point> RoundedCornerPoints(Extent b, OblaRo.Spatial.Size cornerRadius) {
        var radiusX = System.Math.Clamp(cornerRadius.Width, 0f, b.Width / 2f);
        var radiusY = System.Math.Clamp(cornerRadius.Height, 0f, b.Height / 2f);
        ReadOnlySpan<(float center_x, float center_y, float start)> corners = [
            (b.Left + radiusX, b.Top + radiusY, 180f),
            (b.Right - radiusX, b.Top + radiusY, 270f),
            (b.Right - radiusX, b.Bottom - radiusY, 0f),
            (b.Left + radiusX, b.Bottom - radiusY, 90f),
        ];

        var builder = ImmutableArray.CreateBuilder<OblaRo.Spatial.Point>(corners.Length * ArcPointsPerCorner);
        foreach (var (centerX, centerY, start) in corners) {
            for (var i = 0; i < ArcPointsPerCorner; i++) {
                var angle = (start + 90f * i / (ArcPointsPerCorner - 1)) * (System.MathF.PI / 180f);
                builder.Add(new OblaRo.Spatial.Point(
                    centerX + radiusX * System.MathF.Cos(angle),
                    centerY + radiusY * System.MathF.Sin(angle)));
            }
        }
        return builder.ToImmutable();
    }

    public RenderResult GetRenderResult(Id<Visual> visualId) =>
        this._renderResults.TryGetValue(visualId, out var state) ?
            state : RenderResult.Default;
    /// <summary>
    /// Remove then Add overwrites any earlier result for the id.
    /// </summary>
    public void SetRenderResult(Id<Visual> visualId, RenderResult renderResult) {
        this._renderResults.Remove(visualId);
        this._renderResults.Add(visualId, renderResult);
        this._results = null;
    }

    // Maps a portal's content id to the largest scale any portal brush applies to that
    // content across the whole frame, so its image can be requested at that size.
    private Dictionary<Id<Visual>, Vector>? GetPortalContentScales() {
        Dictionary<Id<Visual>, Vector>? scales = null;
        this.CollectPortalContentScales(this.Root, ref scales);
        return scales;
    }
    /// <summary>
    /// Scale is the target's surface size over the region geometry's bounds, requiring a found
    /// region, valid layout, a region with positive size and non-empty target. Each axis keeps the
    /// largest value per content id: targets of 200×100 and 300×50 over a 100×50 region give (2,2)
    /// and (3,1), merged to (3,2). Invisible subtrees are skipped.
    /// </summary>
    private void CollectPortalContentScales(
        Visual visual, ref Dictionary<Id<Visual>, Vector>? scales) {
        if (!visual.IsVisible) return;
        if (visual.Style.Fill is Brush.Portal portal) {
            var region = this.FindVisual(portal.RegionId);
            if (region is not null) {
                var regionBounds = region.Geometry.Bounds;
                var layout = this.GetLayoutResult(visual.Id);
                var targetBounds = visual.Geometry is Geometry.LayoutBounds
                    ? layout.LocalBounds
                    : visual.Geometry.Bounds;
                if (layout.IsValid && regionBounds.Width > 0 && regionBounds.Height > 0
                    && !targetBounds.IsEmpty) {
                    var scaled = targetBounds.Transform(layout.SurfaceTransform);
                    var scale = new Vector(
                        scaled.Width / regionBounds.Width,
                        scaled.Height / regionBounds.Height);
                    scales ??= [];
                    if (scales.TryGetValue(portal.ContentId, out var existing)) {
                        scale = new Vector(
                            MathF.Max(existing.X, scale.X),
                            MathF.Max(existing.Y, scale.Y));
                    }
                    scales[portal.ContentId] = scale;
                }
            }
        }
        foreach (var child in visual.Children) this.CollectPortalContentScales(child, ref scales);
    }

    /// <summary>
    /// Only visuals with content geometry or a content fill brush whose key yields a media
    /// descriptor produce requests; every request uses ReuseIfPresent.
    /// </summary>
    private void GetBindingRequestsInternal(
        Visual visual,
        List<BindingRequest> requests,
        IReadOnlyList<ResourceKind> kinds,
        Dictionary<Id<Visual>, Vector>? portalScales = null) {
        if ((visual.Geometry is Geometry.Content || visual.Style.Fill is Brush.Content)
         && visual.Key.TryGetMediaDescriptor(out var descriptor)) {
            if (visual.Geometry is Geometry.Content) {
                if (kinds.Contains(ResourceKind.Bounds)) {
                    var key = new BindingKey(descriptor, ResourceKind.Bounds, BindingContinuityMode.ReuseIfPresent);
                    requests.Add(new(visual.Id, key) { VisualKey = visual.Key });
                }
                if (kinds.Contains(ResourceKind.Geometry)) {
                    var key = new BindingKey(descriptor, ResourceKind.Geometry, BindingContinuityMode.ReuseIfPresent);
                    requests.Add(new(visual.Id, key) { VisualKey = visual.Key });
                }
            }
            if (visual.Style.Fill is Brush.Content && kinds.Contains(ResourceKind.Fill)) {
                // Stays null when layout is invalid or the surface is empty, so the fill is
                // requested without a preferred size.
                SizeI? preferredSize = null;
                var layout = this.GetLayoutResult(visual.Id);
                if (layout.IsValid) {
                    // Request the content at the size it will be rendered, so a re-rendered
                    // content image is pixel-crisp rather than a stretched original.
                    if (!layout.SurfaceBounds.IsEmpty) {
                        var surface = layout.SurfaceBounds.Size;
                        // Under a portal the content is shown at the portal's scale - size it
                        // to that, not the flat surface size.
                        if (portalScales is not null && portalScales.TryGetValue(visual.Id, out var portalScale)) {
                            var portalUp = MathF.Max(
                                layout.LocalBounds.Width * portalScale.X / MathF.Max(surface.Width, 1f),
                                layout.LocalBounds.Height * portalScale.Y / MathF.Max(surface.Height, 1f));
                            if (portalUp > 1f) surface = new Size(surface.Width * portalUp, surface.Height * portalUp);
                        }
                        preferredSize = surface.ToSizeI();
                    }
                }
                // ReuseIfPresent: keep displaying the previous render while a new one
                // binds, so a re-rasterization doesn't flash the content's empty state.
                var key = new BindingKey(
                    descriptor,
                    ResourceKind.Fill,
                    BindingContinuityMode.ReuseIfPresent,
                    preferredSize);
                requests.Add(new(visual.Id, key) { VisualKey = visual.Key });
            }
        }
        foreach (var child in visual.Children) {
            this.GetBindingRequestsInternal(child, requests, kinds, portalScales);
        }
    }
}

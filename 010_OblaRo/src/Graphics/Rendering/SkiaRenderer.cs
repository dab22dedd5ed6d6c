/*
 * Draws one composition frame onto a Skia canvas that a frame context hands out, walking the
 * visual tree from the root. Render maps the frame's normalized view bounds to pixels, then opens
 * a render pass on the target. It clears the canvas, draws the tree through RenderInternal,
 * overlays any pointer effect, and closes the pass with EndRender once the pass has begun.
 * RenderInternal handles each visual in a fixed order: transform, clip, reveal, opacity, fill,
 * stroke, children, and finally a recorded RenderResult carrying hit geometry. RenderChildren
 * resolves backdrop and fill groups among siblings, so only a group's lead draws and the other
 * members record hit-only results. Every matrix, clip and layer change sits inside an
 * SKAutoCanvasRestore, so it unwinds when that visual's subtree finishes.
 */
using System.Collections.Immutable;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Logging;
using OblaRo.Spatial;
using OblaRo.Threading;
using SkiaSharp;

namespace OblaRo.Graphics.Rendering;

public class SkiaRenderer : Renderer<ISkiaFrameContext>
{
    public SkiaRenderer(IDispatcher dispatcher) : base(dispatcher)
    {
    }

    public override IRenderedFrame Render(IRenderFrame frame, IRenderTarget<ISkiaFrameContext> target,
        ISkiaFrameContext context)
    {
        // Must run on the dispatcher's thread, and the renderer must not be disposed; both checks
        // throw otherwise.
        Dispatcher.ThrowIfNotSynchronized();
        ThrowIfDisposed();

        var viewport = frame.Viewport;
        var renderSize = viewport.NormalizedViewBounds;
        // An empty view area means there is nothing to draw, but the context's undrawn frames are
        // still taken here, as on every other exit.
        if (renderSize.IsEmpty)
        {
            context.TakeUndrawnFrames();

            return frame;
        }

        // The normalized bounds are scaled per axis by the resolution. For example, (0.25, 0,
        // 0.75, 1) at 1920x1080 becomes (480, 0, 1440, 1080). The translation of (-480, 0) then
        // puts the view's top-left at the canvas origin, and the pass asks for a 960x1080 surface.
        var denormalizedViewBounds = renderSize.Scale(frame.RenderInfo.Resolution.ToVector());
        var viewTransform =
            new ScaleTranslateMatrix(new Vector(1), -denormalizedViewBounds.TopLeft.ToVector());

        // If the context can't start a pass, the method returns before the try block, so EndRender
        // is not called for this frame.
        if (!context.TryBeginRender(target, denormalizedViewBounds.Size.ToSizeI(), out var renderContext))
        {
            context.TakeUndrawnFrames();

            return frame;
        }

        var canvas = renderContext!.Canvas;
        try
        {
            // Saves the canvas state now and restores it when the try block ends, so the view
            // matrix is undone before EndRender runs.
            using var _ = new SKAutoCanvasRestore(canvas, true);

            // Set view matrix
            canvas.SetMatrix(canvas.TotalMatrix.PreConcat(viewTransform.ToSKMatrix()));

            // Clear transparent unless a pointer effect is drawn over the frame
            canvas.Clear(frame.Effect is PointerEffect.None ? SKColors.Transparent : SKColors.Black);

            // Render starting at the root
            RenderInternal(
                target.ExcludesChrome ? frame.Root.WithoutChrome() : frame.Root,
                frame, context, canvas, null);

            // Only PointerEffect subtypes draw an overlay here. The surface is passed along for
            // effects that sample the rendered image.
            switch (frame.Effect)
            {
                case PointerEffect effect:
                    DrawEffects(canvas, effect, renderContext.Surface!);
                    break;
            }

            canvas.Flush();

            // Content faults reported by the context mark the frame as faulted without throwing.
            if (context.ContentFaulted)
            {
                frame.RenderFaulted = true;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged rather than rethrown. The faulted flag makes EndRender receive
            // false as its success argument.
            frame.RenderFaulted = true;
            Log.Handle(ex, LogAspect.Graphics, true);
        }
        finally
        {
            context.TakeUndrawnFrames();

            var bounds = new ExtentI(denormalizedViewBounds.Size.ToSizeI());
            // Reports a single region covering the whole rendered size, anchored at the origin.
            context.EndRender(target,
                new[] { bounds },
                !frame.RenderFaulted);
        }

        return frame;
    }

    /// <summary>
    /// Redraws the visual named by ContentId inside this visual's fill geometry. The RegionId
    /// visual's bounds are mapped onto the fill bounds. For example, region (100,100)-(300,200) and
    /// fill (0,0)-(400,200) give a scale of 2 by 2. The point (100,100) then lands on (0,0), and
    /// (300,200) lands on (400,200).
    /// </summary>
    private static void RenderPortal(Brush.Portal portal, RenderState renderState, IRenderFrame frame,
        ISkiaFrameContext context,
        SKCanvas canvas)
    {
        // Recover fault by skipping portal if we can't find it
        if (frame.FindVisual(portal.ContentId) is not { } contentVisual)
        {
            return;
        }

        if (frame.FindVisual(portal.RegionId) is not { } regionVisual)
        {
            return;
        }

        var contentBounds = regionVisual.Geometry.Bounds;
        var bounds = renderState.FillGeometry.Bounds;
        // Zero or negative sizes are rejected here because they would divide by zero or flip the
        // scale below.
        if (contentBounds.Width <= 0 || contentBounds.Height <= 0 || bounds.Width <= 0 ||
            bounds.Height <= 0)
        {
            return;
        }

        // The restore also pops the opacity layer pushed below, since it returns to the saved
        // count.
        using var _2 = new SKAutoCanvasRestore(canvas, true);

        // Set geometry as clip
        SetClip(renderState.FillGeometry, canvas);

        // Offset, scale and move back
        canvas.Translate(bounds.Left, bounds.Top);
        canvas.Scale(bounds.Width / contentBounds.Width, bounds.Height / contentBounds.Height);
        canvas.Translate(-contentBounds.Left, -contentBounds.Top);

        // Render target
        var targetState = frame.GetRenderState(contentVisual, context);
        // Visuals that can't render, or are fully transparent, are skipped. The clip and scale are
        // already set, but the restore above undoes them.
        if (!targetState.CanRender || contentVisual.Opacity <= 0)
        {
            return;
        }

        // Similar to RenderInternal, apply opacity
        if (contentVisual.Opacity < 1)
        {
            PushOpacityLayer(canvas, contentVisual.Opacity);
        }

        // Fill and stroke if allowed
        var fill = context.GetSkiaFill(contentVisual);
        if (fill is not SkiaContent.Empty)
        {
            canvas.DrawGeometryFill(targetState.FillGeometry, contentVisual.Style,
                fill);
        }

        // The content's children render with inPortal set, so nested portal fills are skipped.
        // Children whose key head equals ExcludedKeyHead are also skipped.
        RenderChildren(contentVisual, frame, context, canvas, targetState.FillGeometry, true, portal.ExcludedKeyHead);
    }

    /// <summary>
    /// Effect kinds not matched below draw nothing.
    /// </summary>
    public static void DrawEffects(SKCanvas canvas, PointerEffect effect, SKSurface? surface = null)
    {
        switch (effect)
        {
            case PointerEffect.Magnifier magnifier:
                canvas.DrawMagnifier(magnifier.Position.ToSKPoint(),
                    magnifier.LensRadius, magnifier.Zoom, magnifier.Refraction, magnifier.FlatCenter,
                    magnifier.Fringe, magnifier.FoldsAtRim, magnifier.FringeSaturation, magnifier.FringeBrightness,
                    surface);
                break;
            case PointerEffect.LaserPointer laserPointer:
                canvas.DrawLaserPointer(laserPointer.Position.ToSKPoint(),
                    laserPointer.Color.ToSKColor(), laserPointer.TrailPersistence);
                break;
            case PointerEffect.Spotlight spotlight:
                canvas.DrawSpotlight(spotlight.Bounds.ToSKRect(),
                    spotlight.Shape, spotlight.ShadowOpacity);
                break;
        }
    }

    protected static void PushOpacityLayer(SKCanvas canvas, float opacity)
    {
        // Opacity becomes a rounded byte alpha, for example 0.3 * 255 + 0.5 = 77. The layer stays
        // open until the caller's canvas restore pops it.
        using var paint = new SKPaint
        {
            Color = SKColors.Black.WithAlpha((byte)(opacity * 255 + 0.5))
        };

        canvas.SaveLayer(paint);
    }

    /// <summary>
    /// A visual without a group blurs only its own fill geometry. A group lead gets one fill
    /// geometry per member, so the effect is applied once over the shared region.
    /// </summary>
    private static IReadOnlyList<Geometry> BackdropRegions(RenderState renderState,
        ImmutableArray<Visual> groupMembers, IRenderFrame frame, ISkiaFrameContext context)
    {
        if (groupMembers.IsDefaultOrEmpty)
        {
            return [renderState.FillGeometry];
        }

        var regions = new Geometry[groupMembers.Length];
        for (var i = 0; i < groupMembers.Length; i++)
        {
            regions[i] = frame.GetRenderState(groupMembers[i], context).FillGeometry;
        }

        return regions;
    }

    protected static void SetMatrix(Visual visual, IRenderFrame frame, SKCanvas canvas)
    {
        var localMatrix = frame.GetLayoutResult(visual.Id).LocalTransform.ToSKMatrix();
        // PreConcat applies the visual's local transform before the transforms already accumulated
        // from its ancestors, so nested visuals compose with their parents.
        canvas.SetMatrix(canvas.TotalMatrix.PreConcat(localMatrix));
    }

    protected static void SetClip(Geometry clip, SKCanvas canvas)
    {
        switch (clip)
        {
            // An empty geometry, or one with empty bounds, adds no clip at all, leaving drawing
            // unclipped.
            case Geometry.Empty:

                break;
            case not null when clip.Bounds.IsEmpty:

                break;
            // Sharp rectangles clip without antialiasing; rounded rectangles and general paths
            // clip with antialiasing.
            case Geometry.Rectangle rect when rect.CornerRadius.IsEmpty:
                canvas.ClipRect(rect.Bounds.ToSKRect());

                break;
            case Geometry.Rectangle rect:
                using (var roundRect = new SKRoundRect(rect.Bounds.ToSKRect(),
                           rect.CornerRadius.Width, rect.CornerRadius.Height))
                {
                    canvas.ClipRoundRect(roundRect, antialias: true);
                }

                break;
            default:
                using (var path = clip.ToSkPath())
                {
                    canvas.ClipPath(path, antialias: true);
                }

                break;
        }
    }

    private static void RenderChildren(Visual visual, IRenderFrame frame, ISkiaFrameContext context,
        SKCanvas canvas,
        Geometry parentGeometry, bool inPortal, string? excludedKeyHead = null)
    {
        // Children that are skipped by key, can't render, or are provisional are kept out of
        // groups, so a group never points its draw at a member that won't be drawn.
        bool CanGroup(Visual child) =>
            (excludedKeyHead == null || child.Key.Head != excludedKeyHead) &&
            frame.GetRenderState(child, context).CanRender &&
            frame.GetLayoutResult(child.Id) is not { IsValid: true, IsProvisional: true };

        var backdropGroups = BackdropGroups.Resolve(visual.Children, CanGroup);
        // Fill groups accept only rectangle, polygon, ellipse and rectangle-union fill geometries.
        var fillGroups = FillGroups.Resolve(visual.Children,
            child => CanGroup(child) &&
                     frame.GetRenderState(child, context).FillGeometry is Geometry.Rectangle
                         or Geometry.Polygon or Geometry.Ellipse or Geometry.RectangleUnion);

        // Container content inset: clips non-chrome children to the inset bounds
        var contentClip = ContentClip(visual, frame);
        foreach (var child in visual.Children)
        {
            // Skip nested content
            if (excludedKeyHead != null && child.Key.Head == excludedKeyHead)
            {
                continue;
            }

            // Non-chrome children get the inset clip inside their own save and restore, so the
            // clip doesn't carry over to the next sibling.
            if (contentClip is { } clip && !child.IsChrome)
            {
                using (var _ = new SKAutoCanvasRestore(canvas, true))
                {
                    canvas.ClipRect(clip);
                    RenderChild(child, frame, context, canvas, parentGeometry, inPortal, backdropGroups, fillGroups);
                }
            }
            else
            {
                RenderChild(child, frame, context, canvas, parentGeometry, inPortal, backdropGroups, fillGroups);
            }
        }
    }

    /// <summary>The container's content-inset rectangle, or null when it doesn't inset.</summary>
    private static SKRect? ContentClip(Visual visual, IRenderFrame frame)
    {
        var inset = visual.ContentInset;
        if (inset <= 0)
        {
            return null;
        }

        var bounds = frame.GetLayoutResult(visual.Id).LocalBounds;

        // The right and bottom edges are clamped so the rectangle never inverts. With bounds
        // (0,0,100,50) and an inset of 30, it becomes (30,30,70,30), which has zero height.
        return new SKRect(
            bounds.Left + inset,
            bounds.Top + inset,
            Math.Max(bounds.Left + inset, bounds.Right - inset),
            Math.Max(bounds.Top + inset, bounds.Bottom - inset)
        );
    }

    private static void RenderChild(Visual child, IRenderFrame frame, ISkiaFrameContext context, SKCanvas canvas,
        Geometry parentGeometry, bool inPortal, BackdropGroups backdropGroups, FillGroups fillGroups)
    {
        ImmutableArray<Visual> backdropGroupMembers = default;
        var role = backdropGroups.GetRole(child.Id, out backdropGroupMembers);
        ImmutableArray<Visual> fillGroupMembers = default;
        var fillGroupRole = fillGroups.GetRole(child.Id, out fillGroupMembers);

        // A member of either group kind records only its hit geometry. Its own fill, stroke and
        // children are not drawn through this path.
        if (role == BackdropGroupRole.Member || fillGroupRole == FillGroupRole.Member)
        {
            // Lead renders the blur for the group — members are hit-test-only so
            // they don't double-apply the effect over the whole shared region
            frame.SetRenderResult(child.Id, new RenderResult
            {
                HitGeometry = frame.GetRenderState(child, context).HitGeometry,
                IsValid = true
            });

            return;
        }

        // Leads and ungrouped children receive their group member lists; for ungrouped children
        // these lists are default.
        RenderInternal(child, frame, context, canvas, parentGeometry, inPortal, backdropGroupMembers, fillGroupMembers);
    }

    private static IReadOnlyList<Geometry> FillRegions(ImmutableArray<Visual> fillGroupMembers,
        IRenderFrame frame, ISkiaFrameContext context)
    {
        // Returns one fill geometry per fill-group member, in member order.
        var regions = new Geometry[fillGroupMembers.Length];
        for (var i = 0; i < fillGroupMembers.Length; i++)
        {
            regions[i] = frame.GetRenderState(fillGroupMembers[i], context).FillGeometry;
        }

        return regions;
    }

    protected static void RenderInternal(Visual visual, IRenderFrame frame, ISkiaFrameContext context, SKCanvas canvas,
        Geometry? parentGeometry, bool inPortal = false,
        ImmutableArray<Visual> backdropGroupMembers = default,
        ImmutableArray<Visual> fillGroupMembers = default)
    {
        // These early exits leave any earlier render result for this visual in place, because no
        // new result is set.
        if (!visual.IsVisible)
        {
            return;
        }

        if (visual.Opacity <= 0)
        {
            return;
        }

        var renderState = frame.GetRenderState(visual, context);

        if (!renderState.CanRender)
        {
            return;
        }

        // Stage 1 provisional measurement frames get no valid render result; they
        // exist only for desired-size negotiation.
        if (frame.GetLayoutResult(visual.Id) is { IsValid: true, IsProvisional: true })
        {
            if (visual.Style.Fill is Brush.Content)
            {
                // Prime measure-time content state for containers that can't
                // self-measure yet (a Portal may reference a later sibling).
                context.GetSkiaFill(visual);
            }

            return;
        }

        var result = frame.GetRenderResult(visual.Id);

        // Undoes this visual's matrix, clips, reveal clip and opacity layer after its subtree has
        // been drawn.
        using var _ = new SKAutoCanvasRestore(canvas, true);

        // 1. Set the translation matrix for this visual
        SetMatrix(visual, frame, canvas);

        // 2. Apply clips if they exist
        SetClip(renderState.ClipGeometry, canvas);

        // 3. Apply the bounded structural slide/fade reveal
        if (visual.Style.Reveal is { } reveal)
        {
            // Without Invert, a Progress of 0 or less hides the visual and 1 or more shows it
            // unclipped. Invert swaps those ends. For example, Invert false with Progress 0.5
            // applies ClipReveal to the fill bounds.
            if (reveal.Invert ? reveal.Progress >= 1.0f : reveal.Progress <= 0.0f)
            {
                return; // Fully hidden: no clip, no opacity wrapper, no subtree
            }

            if (!(reveal.Invert ? reveal.Progress <= 0.0f : reveal.Progress >= 1.0f))
            {
                var revealBounds = renderState.FillGeometry.Bounds;
                if (!revealBounds.IsEmpty)
                {
                    canvas.ClipReveal(revealBounds, reveal);
                }
            }
        }

        // Apply opacity, skipped for backdrop fills: their content fades through the
        // effect strength (BlurBrush.Strength), tinted by Opacity (alpha applies at the
        // draw below). An opacity layer here would composite the captured backdrop
        // back over the cleared destination color before that source fade, defeating it.
        if (visual.Opacity < 1f && visual.Style.Fill is not Brush.Backdrop)
        {
            PushOpacityLayer(canvas, visual.Opacity);
        }

        // 4. Fill and stroke if allowed
        var hasFill = renderState.FillGeometry is not Geometry.Empty;
        // Children render even when the visual has neither fill nor stroke; only this visual's own
        // drawing is skipped.
        var hasStroke = renderState.StrokeGeometry is not Geometry.Empty;
        var drawContent = hasFill || hasStroke;

        if (drawContent)
        {
            if (visual.Style.Underlay is { } underlay)
            {
                canvas.DrawUnderlay(renderState.FillGeometry, underlay, visual.Style);
            }

            switch (visual.Style.Fill)
            {
                // Portal fills inside a portal are skipped so a portal can't draw itself
                // recursively.
                case Brush.Portal when inPortal:

                    // Don't render a portal recursively
                    break;
                case Brush.Portal portal:
                    RenderPortal(portal, renderState, frame, context, canvas);
                    break;
                case Brush.Blur blur:
                    canvas.DrawBlur(
                        BackdropRegions(renderState, backdropGroupMembers, frame, context),
                        parentGeometry, blur, visual.Style, visual.Opacity
                    );
                    break;
                case Brush.Pixelate pixelate:
                    canvas.DrawPixelate(
                        BackdropRegions(renderState, backdropGroupMembers, frame, context),
                        parentGeometry, pixelate, visual.Style, visual.Opacity
                    );
                    break;
                case Brush.Transcript transcript:
                    canvas.DrawTranscript(renderState.FillGeometry, transcript,
                        frame.RenderInfo.Clocks,
                        frame.RenderInfo.Size is { Height: > 0 } renderSize
                            ? renderSize.Width / renderSize.Height
                            : 0f);
                    break;
                default:
                    // A shared fill-group draws its whole Fill-layer family in one
                    // operation — content free to bleed past the slot by its
                    // overdraw allowances, every member's own paint
                    if (!fillGroupMembers.IsDefaultOrEmpty && fillGroupMembers.Length > 1)
                    {
                        // Only a group with more than one member draws the union. A single-member
                        // group falls through to the ordinary per-visual fill.
                        canvas.DrawGeometryFillUnion(FillRegions(fillGroupMembers, frame, context), visual.Style);
                    }
                    else
                    {
                        var fill = context.GetSkiaFill(visual);

                        // Content fill drew nothing: Empty is only the unresolvable-during-
                        // measure case (GetSkiaFill already kept the next-best form), so leave
                        // the canvas untouched rather than clear it into an opaque black slab.
                        if (fill is SkiaContent.Empty && visual.Style.Fill is Brush.Content)
                        {
                            // This exit also skips the stroke, the children and the render result
                            // for this frame.
                            return;
                        }

                        canvas.DrawGeometryFill(renderState.FillGeometry, visual.Style,
                            fill);
                    }

                    break;
            }

            // FillBehind draws the stroke before the children, and OverlayLast draws it after
            // them. Any other policy draws no stroke here.
            if (visual.Style.Options.StrokeDrawingOrder == StrokeDrawOrderPolicy.FillBehind)
            {
                canvas.DrawGeometryStroke(renderState.StrokeGeometry, visual.Style);
            }
        }

        // 5. Render children
        RenderChildren(visual, frame, context, canvas, renderState.FillGeometry, inPortal);

        if (drawContent && visual.Style.Options.StrokeDrawingOrder == StrokeDrawOrderPolicy.OverlayLast)
        {
            canvas.DrawGeometryStroke(renderState.StrokeGeometry, visual.Style);
        }

        result = new RenderResult
        {
            HitGeometry = renderState.HitGeometry,
            IsValid = true
        };

        // A result is recorded only when drawing reaches this point; every earlier return leaves
        // it unset.
        frame.SetRenderResult(visual.Id, result);
    }
}

/*
 * Lays out a tree of visuals. UpdateLayout sizes the root from the frame's render size and
 * resolution, stores that result, and then walks the children depth-first. For each visual,
 * ComputeTransforms keeps a valid result already stored in the frame, or else picks a solver by
 * layout kind. Each solver returns a local transform relative to the parent and a surface
 * transform, which is that local transform composed with the parent's surface transform. Results
 * are written back to the frame. Anchored and Proxy layouts read them there to place a visual
 * against another one, so they resolve only when that visual was handled earlier in the walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Composition
{
public class LayoutManager : ILayoutManager
{
    /// <param name="frame">The presentation, must have a RootLayout!</param>
    public void UpdateLayout(ILayoutFrame frame, IFrameBindingContext context)
    {
        // The root visual is special.
        // It is always exactly the size of the target render canvas with an identity transform.
        // All other visuals use normalized units [0-1].
        if (frame.Root.Layout is not Layout.Root rootLayout)
        {
            // Only a Layout.Root is sized from the render target, so any other root layout stops
            // the pass before anything is stored.
            throw new ArgumentException("frame root must have a RootLayout", nameof(frame));
        }
        LayoutResult rootResult = ComputeTransforms(frame.Root, rootLayout, frame);
        // The root result is stored before the walk, so an Anchored layout whose RelativeTo names
        // the root can find it.
        frame.SetLayoutResult(frame.Root.Id, rootResult);
        ComputeChildTransforms(frame.Root, frame, rootResult, context);
    }

    private static void ComputeChildTransforms(Visual visual, ILayoutFrame frame, LayoutResult result, IFrameBindingContext context)
    {
        // This method is only called for a visual whose LayoutResult has already been resolved.
        // For the root visual, or a visual in which the result was previously calculated.
        LayoutResult? contentFrame = ContentFrame(visual, result, out Matrix contentOffset);
        // The content frame is computed once per parent and shared by all non-chrome children. It
        // is null when the parent has no positive inset or its result is invalid.
        foreach (Visual child in visual.Children)
        {
            // Chrome children, and every child when there is no content frame, use the parent's
            // full area. The rest get the inset frame, plus the offset that later re-expresses
            // their local transform against the real parent.
            if (contentFrame is null || child.IsChrome)
            {
                ComputeTransforms(child, frame, result, context);
            }
            else
            {
                ComputeTransforms(child, frame, contentFrame, context, contentOffset);
            }
        }
    }

    /// <summary>
    /// Example: local bounds (0,0,100,50) with inset 10 give an 80 by 30 frame at the origin and an
    /// offset translating by (10,10). With inset 30 the height is max(0, 50 - 60) = 0 instead of
    /// going negative. IsProvisional is carried over from the parent.
    /// </summary>
    internal static LayoutResult? ContentFrame(Visual visual, LayoutResult result, out Matrix offset)
    {
        // Child visuals that are "chrome" are meant to be laid outside of the content region.
        // To support this, the content inset is applied here to produce the content frame for the other children.
        float inset = visual.ContentInset;
        if (inset <= 0 || !result.IsValid)
        {
            offset = Matrix.Identity;
            return null;
        }
        Extent localFrame = result.LocalBounds;
        float w = Math.Max(0, localFrame.Width - 2 * inset);
        float h = Math.Max(0, localFrame.Height - 2 * inset);
        offset = new ScaleTranslateMatrix(new Vector(1, 1), new Vector(localFrame.Left + inset, localFrame.Top + inset)).ToMatrix();
        Matrix surfaceTransform = offset.Multiply(result.SurfaceTransform);
        Extent localBounds = new Extent(0, 0, w, h);
        return new LayoutResult
        {
            IsValid = true,
            LocalBounds = localBounds,
            LocalTransform = offset,
            SurfaceBounds = localBounds.Transform(surfaceTransform),
            SurfaceTransform = surfaceTransform,
            IsProvisional = result.IsProvisional
        };
    }

    /// <summary>
    /// A result that is already valid in the frame is kept, so a visual is solved again only after
    /// its stored result becomes invalid. Either way, its children are then visited with that
    /// result.
    /// </summary>
    private static void ComputeTransforms(Visual visual, ILayoutFrame frame, LayoutResult parentLayout, IFrameBindingContext context, Matrix? insetOffset = null)
    {
        var nodeResult = frame.GetLayoutResult(visual.Id);
        if (!nodeResult.IsValid)
        {
            // Computations are done regardless of CanLayout to ensure children get computed as well
            _ = frame.GetLayoutState(visual, context).CanLayout;
            // Inherited, and any kind not listed here, fill the parent's area with a plain
            // translation.
            nodeResult = visual.Layout switch
            {
                Layout.Anchored layout => ComputeTransforms(layout, parentLayout, frame),
                Layout.Fit layout => ComputeTransforms(visual, layout, parentLayout, frame, context),
                Layout.Inherited => ComputeIdentityTransforms(parentLayout),
                Layout.Proxy layout => ComputeTransforms(visual, layout, parentLayout, frame, context),
                Layout.Stack layout => ComputeTransforms(visual, layout, parentLayout, frame, context),
                Layout.UniformSplit layout => ComputeTransforms(visual, layout, parentLayout, frame, context),
                _ => ComputeIdentityTransforms(parentLayout)
            };
            // The surface transform was built on the content frame, which already includes the
            // inset. Only the local transform, which must be relative to the real parent, gets the
            // offset appended.
            if (nodeResult.IsValid && insetOffset.HasValue)
            {
                Matrix offset = insetOffset.GetValueOrDefault();
                nodeResult = nodeResult with { LocalTransform = nodeResult.LocalTransform.Multiply(offset) };
            }
            // Invalid results, such as a proxy whose source is not resolved yet, are not stored,
            // so the visual can be solved on a later pass.
            if (nodeResult.IsValid)
            {
                // I know this doesn't look needed here, but it is! It provides auto-invalidating of parent layouts when needed.
                frame.SetLayoutResult(visual.Id, nodeResult);
            }
        }
        // Children are visited even when this result is invalid. ContentFrame then returns null,
        // and they are solved against the invalid result.
        ComputeChildTransforms(visual, frame, nodeResult, context);
    }

    /// <summary>
    /// Gives the child the parent's size at its own origin, translated to the parent's top-left, so
    /// it covers exactly the parent's local area. Surface bounds are copied from the parent.
    /// </summary>
    private static LayoutResult ComputeIdentityTransforms(LayoutResult parentLayout)
    {
        var translate = new ScaleTranslateMatrix(new Vector(1), parentLayout.LocalBounds.TopLeft);
        return new LayoutResult
        {
            IsValid = true,
            LocalBounds = new Extent(parentLayout.LocalBounds.Size),
            LocalTransform = translate.ToMatrix(),
            SurfaceBounds = parentLayout.SurfaceBounds,
            SurfaceTransform = translate.Multiply(parentLayout.SurfaceTransform)
        };
    }

    /// <summary>
    /// Local units follow the render size and surface units are resolution pixels, so the transform
    /// scales each axis by resolution over size. For example, size 16 by 9 at 1920 by 1080 scales
    /// both axes by 120.
    /// </summary>
    private static LayoutResult ComputeTransforms(Visual visual, Layout.Root layout, ILayoutFrame frame)
    {
        var offsetTransform = new ScaleTranslateMatrix((frame.RenderInfo.Resolution.ToSize() / frame.RenderInfo.Size).ToVector()).ToMatrix();
        return new LayoutResult
        {
            IsValid = true,
            LocalBounds = new Extent(frame.RenderInfo.Size),
            LocalTransform = offsetTransform,
            SurfaceBounds = new Extent(frame.RenderInfo.Resolution.ToSize()),
            SurfaceTransform = offsetTransform
        };
    }

    private static LayoutResult ComputeTransforms(Visual visual, Layout.Fit layout, LayoutResult parentLayout, ILayoutFrame frame, IFrameBindingContext context)
    {
        Extent geometryBounds = frame.GetLayoutState(visual, context).GeometryBounds;
        Extent fitBounds = layout.FitRange.NormalizedViewBounds.Scale(geometryBounds.Size.ToVector());
        Extent parentBounds = parentLayout.LocalBounds;
        bool provisional = fitBounds.IsEmpty;
        // An empty fit region makes the result provisional with scale 1. Otherwise, a 200 by 100
        // parent and a 50 by 50 fit region give (4, 2). Proportional takes 2 so everything fits,
        // Cover takes 4 so the parent is filled, and Fill keeps (4, 2).
        Vector solvedScale = !provisional ? (parentBounds.Size / fitBounds.Size).ToVector() : new Vector(1);
        float hScale = solvedScale.X;
        float vScale = solvedScale.Y;
        if (layout.ScaleMode == ScaleMode.Proportional)
        {
            hScale = vScale = solvedScale.SmallestDimension;
        }
        else if (layout.ScaleMode == ScaleMode.Cover)
        {
            hScale = vScale = solvedScale.LargestDimension;
        }
        else if (layout.ScaleMode == ScaleMode.Native)
        {
            // There's a lot of arguments I want to make about "Native" scaling not only being imprecise, but also horrifically incorrect.
            // I get that it was good enough for the original "chyron" use case which I think is the original source of this pattern.
            // But it clearly doesn't work for filling a full screen which is the second most important use case.
            // It also doesn't necessarily work (but happens accidentally) when presentations share fonts, which means text can jump.
            // In short, Native isn't so much wrong as it is not robust.
            if (!provisional)
            {
                Extent nativeBounds = parentLayout.SurfaceBounds;
                Size nativeSize = nativeBounds.Size;
                // This is parent local units per surface pixel, so one geometry unit covers one
                // pixel. An axis with zero surface size keeps scale 1.
                hScale = nativeSize.Width > 0 ? parentBounds.Width / nativeSize.Width : 1f;
                vScale = nativeSize.Height > 0 ? parentBounds.Height / nativeSize.Height : 1f;
            }
        }
        else if (layout.ScaleMode != ScaleMode.Fill && !provisional)
        {
            // This still works as Native for fonts (and many raster types like emoji fonts), while not breaking layout for everything else
            float solverScale = Math.Min(parentBounds.Width, parentBounds.Height);
            // Both axes divide the parent's smaller side by the fit region's size. A 200 by 100
            // parent and a 50 by 25 fit region give 2 and 4.
            hScale = solverScale / fitBounds.Width;
            vScale = solverScale / fitBounds.Height;
        }

        Extent outputBounds = geometryBounds.Scale(hScale, vScale);
        Extent alignedBounds = fitBounds.Scale(hScale, vScale);
        float tX, tY;
        // Each case shifts the scaled fit region's left edge to zero, then adds none, half
        // (Center, Fit) or all (Right) of the free width. Example: parent width 200, aligned left
        // 10 and width 100 give Center tX = -10 + 50 = 40.
        switch (layout.HorizontalAlign)
        {
            case HorizontalAlign.Left:
                tX = -alignedBounds.Left;
                break;
            case HorizontalAlign.Center:
                tX = -alignedBounds.Left + (parentBounds.Width - alignedBounds.Width) / 2;
                break;
            case HorizontalAlign.Right:
                tX = -alignedBounds.Left + parentBounds.Width - alignedBounds.Width;
                break;
            case HorizontalAlign.Fit:
                tX = -alignedBounds.Left + (parentBounds.Width - alignedBounds.Width) / 2;
                break;
            default: throw new InvalidOperationException("The horizontal alignment is not supported.");
        }
        switch (layout.VerticalAlign)
        {
            case VerticalAlign.Top:
                tY = -alignedBounds.Top;
                break;
            case VerticalAlign.Middle:
                tY = -alignedBounds.Top + (parentBounds.Height - alignedBounds.Height) / 2;
                break;
            case VerticalAlign.Bottom:
                tY = -alignedBounds.Top + parentBounds.Height - alignedBounds.Height;
                break;
            case VerticalAlign.Fit:
                if (layout.ScaleMode != ScaleMode.Stretched)
                {
                    tY = -alignedBounds.Top + (parentBounds.Height - alignedBounds.Height) / 2;
                }
                else
                {
                    tY = -alignedBounds.Top; // will always have the right height in this case
                }
                break;
            default: throw new InvalidOperationException("The vertical alignment is not supported.");
        }
        // Provisional results skip this step. Center/Right and Middle/Bottom go through KeepInPane
        // with the scaled geometry as the span, or its intersection with a non-empty clipping
        // mask. Left and Top keep their raw translation.
        if (!provisional)
        {
            Extent displayBounds = outputBounds;
            Extent alignmentViewBounds = visual.ClippingMask.Bounds;
            if (!alignmentViewBounds.IsEmpty)
            {
                alignmentViewBounds = geometryBounds.Intersect(visual.ClippingMask.Bounds);
                displayBounds = alignmentViewBounds.Scale(hScale, vScale);
            }
            if (layout.HorizontalAlign is HorizontalAlign.Center or HorizontalAlign.Right)
            {
                tX = KeepInPane(tX, displayBounds.Left, displayBounds.Right, parentBounds.Width);
            }
            if (layout.VerticalAlign is VerticalAlign.Middle or VerticalAlign.Bottom)
            {
                tY = KeepInPane(tY, displayBounds.Top, displayBounds.Bottom, parentBounds.Height);
            }
        }
        var translate = new Vector(tX, tY);
        Matrix localTransform = new ScaleTranslateMatrix(new Vector(hScale, vScale), translate).ToMatrix();
        Extent localBounds = geometryBounds;
        Matrix surfaceTransform = localTransform.Multiply(parentLayout.SurfaceTransform);
        Extent surfaceBounds = localBounds.Transform(surfaceTransform);
        return new LayoutResult
        {
            IsValid = true,
            LocalBounds = localBounds,
            LocalTransform = localTransform,
            SurfaceBounds = surfaceBounds,
            SurfaceTransform = surfaceTransform,
            IsProvisional = provisional
        };
    }

    /// <summary>
    /// Clamp example: pane 100 and span 0 to 150 is wider than the pane, so translate is held in
    /// [-50, 0]. This keeps the pane covered with no gap at either edge.
    /// </summary>
    private static float KeepInPane(float translate, float start, float end, float pane)
    {
        float w = end - start;
        if (w <= pane) // if element smaller than pane, center it, - start required for correctness for the translate != center-center case
            return -start + (pane - w) / 2;
        return Math.Clamp(translate, pane - end, -start); // Constrain element to within the pane rectangle.
    }

    /// <summary>
    /// Places a rectangle given in fractions of an area. That area is the parent's, or, when
    /// RelativeTo names a visual with a valid stored result, that visual's.
    /// </summary>
    private static LayoutResult ComputeTransforms(Layout.Anchored layout, LayoutResult parentLayout, ILayoutFrame frame)
    {
        // Solve the area I need to fill
        LayoutResult layoutArea = parentLayout;
        if (layout.RelativeTo is Id<Visual> relativeToId)
        {
            LayoutResult? parentNotOverride = frame.GetLayoutResult(relativeToId);
            if (parentNotOverride is not null && parentNotOverride.IsValid)
            {
                layoutArea = parentNotOverride;
            }
        }
        Extent area = layoutArea.LocalBounds;
        Extent zone = layout.NormalizedBounds;
        // This is true only when a different result object was taken. Then that area's own left
        // and top apply; in the parent's own space the area starts at zero.
        bool allowCentering = !ReferenceEquals(layoutArea, parentLayout);
        float x = allowCentering ? area.Left : 0;
        float y = allowCentering ? area.Top : 0;
        float w = area.Width;
        float h = area.Height;
        if (layout.Space == Layout.AnchorSpace.CenteredSquare)
        {
            // Convert to square space
            float newWidth = Math.Min(w, h);
            x += (w - newWidth) / 2;
            y += (h - newWidth) / 2;
            w = newWidth;
            h = newWidth;
        }
        if (layout.Space == Layout.AnchorSpace.RootAspect)
        {
            var rootAspect = frame.RenderInfo.Size;
            if (rootAspect.Width > 0 && rootAspect.Height > 0)
            {
                if (w > 0 && h > 0)
                {
                    // Convert to root aspect ratio area
                    float areaAspect = rootAspect.Width / rootAspect.Height;
                    // Example: root 16 by 9 in a 100 by 100 area gives width min(100, 177.8) = 100
                    // and height 56.25, moved down by 21.875.
                    float newWidth = Math.Min(w, h * areaAspect);
                    float newHeight = newWidth / areaAspect;
                    x += (w - newWidth) / 2;
                    y += (h - newHeight) / 2;
                    w = newWidth;
                    h = newHeight;
                }
            }
        }
        // zone (0.1, 0.2, 0.5, 0.5) in a 100 by 50 area at (0,0) gives left 10, top 10, width 50
        // and height 25.
        float left = x + zone.X * w;
        float top = y + zone.Y * h;
        float width = zone.Width * w;
        float height = zone.Height * h;
        if (layout.HasRootHeightOffsets) // Offsets measured in units of the root render height, applied independently of scale.
        {
            var combinedTransform = layoutArea.SurfaceTransform;
            combinedTransform = combinedTransform.Invert();
            // The resolution height is mapped through the inverse surface transform into the
            // area's local units. Each offset unit then stays a fixed share of the render height
            // at any scale.
            float s = combinedTransform.Transform(frame.RenderInfo.Resolution.Height);
            var margin = layout.RootHeightOffsets;
            left += margin.X * s;
            top += margin.Y * s;
            width += margin.Width * s;
            height += margin.Height * s;
        }
        var translate = new Vector(left, top);
        Matrix localTransform = new ScaleTranslateMatrix(new Vector(1), translate).ToMatrix();
        Extent localBounds = new Extent(0, 0, width, height);
        Matrix surfaceTransform = localTransform.Multiply(layoutArea.SurfaceTransform);
        if (allowCentering) // If we are not dealing with the parent, the local transform must be expressed relative to the parent
            localTransform = surfaceTransform.Multiply(parentLayout.SurfaceTransform.Invert());
        Extent surfaceBounds = localBounds.Transform(surfaceTransform);
        return new LayoutResult
        {
            IsValid = true,
            LocalBounds = localBounds,
            LocalTransform = localTransform,
            SurfaceBounds = surfaceBounds,
            SurfaceTransform = surfaceTransform
        };
    }

    /// <summary>
    /// Cuts the parent into Count equal slots and returns slot Index. Horizontal splits the height
    /// and Vertical splits the width; any other orientation goes to Guard.ThrowUnexpected.
    /// </summary>
    private static LayoutResult ComputeTransforms(Visual visual, Layout.UniformSplit layout, LayoutResult parentLayout, ILayoutFrame frame, IFrameBindingContext context)
    {
        Extent parentBounds = parentLayout.LocalBounds;
        int count = layout.Count - 1; // to include the gap between elements.
        var fromCanvasTransform = parentLayout.SurfaceTransform;
        fromCanvasTransform = fromCanvasTransform.Invert();
        // The gap is converted from surface units to local units, then normalized by the root
        // render width or height rather than by the parent's size.
        float rawGap = fromCanvasTransform.Transform(layout.GapSize);
        float uGap = rawGap / (layout.Orientation == SplitterOrientation.Vertical ? frame.RenderInfo.Size.Width : frame.RenderInfo.Size.Height);
        float splitGap = (float)count / layout.Count * uGap;
        // Slots share what the Count - 1 gaps leave. With Count 3 and gap 0.03, each slot is 1/3 -
        // 0.02 = 0.3133, starting at 0, 0.3433 and 0.6867, so the last ends at 1.
        float linearSplit = 1f / layout.Count - splitGap;
        float tV = layout.Index * (linearSplit + uGap);
        Range uPos = new Range(tV, tV + linearSplit);
        float x = 0, y = 0, width = parentBounds.Width, height = parentBounds.Height;
        if (layout.Orientation == SplitterOrientation.Horizontal)
        {
            y = uPos.Begin * parentBounds.Height;
            height = uPos.Length * parentBounds.Height;
        }
        else if (layout.Orientation == SplitterOrientation.Vertical)
        {
            x = uPos.Begin * parentBounds.Width;
            width = uPos.Length * parentBounds.Width;
        }
        else Guard.ThrowUnexpected();
        var translate = new Vector(x, y);
        Matrix localTransform = new ScaleTranslateMatrix(new Vector(1), translate).ToMatrix();
        Extent localBounds = new Extent(0, 0, width, height);
        Matrix surfaceTransform = localTransform.Multiply(parentLayout.SurfaceTransform);
        Extent surfaceBounds = localBounds.Transform(surfaceTransform);
        return new LayoutResult
        {
            IsValid = true,
            LocalBounds = localBounds,
            LocalTransform = localTransform,
            SurfaceBounds = surfaceBounds,
            SurfaceTransform = surfaceTransform
        };
    }

    /// <summary>
    /// Copies the source visual's stored bounds and surface placement. If the source has no valid
    /// result yet, that invalid result is returned.
    /// </summary>
    private static LayoutResult ComputeTransforms(Visual visual, Layout.Proxy layout, LayoutResult parentLayout, ILayoutFrame frame, IFrameBindingContext context)
    {
        LayoutResult targetLayout = frame.GetLayoutResult(layout.SourceVisualId);
        if (!targetLayout.IsValid)
        {
            return targetLayout;
        }
        // We need a matrix that goes from this visual's local space to the source space.
        Matrix localTransform = targetLayout.SurfaceTransform.Multiply(parentLayout.SurfaceTransform.Invert());
        return new LayoutResult
        {
            IsValid = true,
            LocalBounds = targetLayout.LocalBounds,
            LocalTransform = localTransform,
            SurfaceBounds = targetLayout.SurfaceBounds,
            SurfaceTransform = targetLayout.SurfaceTransform
        };
    }

    /// <summary>
    /// Keeps the parent's full width and takes only a vertical slice. For example, range 0.25 to
    /// 0.75 of height 200 gives top 50 and height 100.
    /// </summary>
    private static LayoutResult ComputeTransforms(Visual visual, Layout.Stack layout, LayoutResult parentLayout, ILayoutFrame frame, IFrameBindingContext context)
    {
        Extent parentBounds = parentLayout.LocalBounds;
        float x = 0;
        float y = 0;
        Size parentSize = parentBounds.Size;
        float width = parentSize.Width;
        float height = parentSize.Height;
        {
            Range unifiedRange = layout.NormalizedRange;
            y = parentSize.Height * unifiedRange.Begin;
            height = height * unifiedRange.Length;
        }
        var translate = new Vector(x, y);
        Matrix localTransform = new ScaleTranslateMatrix(new Vector(1), translate).ToMatrix();
        Extent localBounds = new Extent(0, 0, width, height);
        Matrix surfaceTransform = localTransform.Multiply(parentLayout.SurfaceTransform);
        Extent surfaceBounds = localBounds.Transform(surfaceTransform);
        return new LayoutResult
        {
            IsValid = true,
            LocalBounds = localBounds,
            LocalTransform = localTransform,
            SurfaceBounds = surfaceBounds,
            SurfaceTransform = surfaceTransform
        };
    }
}
}

/*
 * Pan moves a drawing to follow a drag and keeps it inside its parent's area and, when there is
 * one, its grandparent's. It moves the drawing in one of two ways. If the shape's bounds differ
 * from the target's layout bounds, it moves the shape. If the FitLayout's fit range is cropped, it
 * moves the crop box. Pan takes the requested offset by ref and writes back the offset it actually
 * applied. PanToTop and PanToBottom work differently: they rewrite the FitLayout's normalized fit
 * range and vertical alignment. For other alignments, they first derive the range from the parent
 * bounds through TryGetAlignedFitRange.
 */
using OblaRo.Spatial;

#nullable enable

namespace OblaRo.Drawing
{
    /// <summary>
    ///     Translates a target <see cref="CanvasDrawing" /> object in the canvas within its parent's bounds.
    /// </summary>
    public class PanInteraction : DrawingInteraction
    {
        /// <summary>
        ///     Pans the target drawing, if possible.
        /// </summary>
        public virtual bool Pan(ref Vector offset)
        {
            // Each refusal sets offset to zero so that a caller reading the ref value sees that
            // nothing moved.
            if (!Target.CanUserPan)
            {
                offset = Vector.Zero;
                return false;
            }

            CanvasDrawing? parent = Target.Parent;
            Extent parentBounds = parent?.Transforms.LayoutBounds ?? default;
            // An empty parent area leaves nothing to clamp against, so panning is refused.
            if (parentBounds.IsEmpty)
            {
                offset = Vector.Zero;
                return false;
            }

            var shape = Target.Shape;
            var fitLayout = Target.Layout as FitLayout;
            Extent originalTargetBounds = Target.Transforms.LayoutBounds;
            // The shape counts as not fitting when its bounds differ from the target's layout
            // bounds by more than 0.5. In that case the shape itself can be moved.
            bool didNotFit = !shape.Bounds.IsEquivalent(originalTargetBounds, Tolerance.Offset(0.5f));
            // A null fitLayout gives null here, which is not equal to false, so a target without a
            // FitLayout never counts as cropped.
            bool isFitRangeCropped = fitLayout?.FitRange.IsFullBounds == false;
            if (!didNotFit && !isFitRangeCropped)
            {
                offset = Vector.Zero;
                return false;
            }

            // The shape and crop box move opposite to the requested offset. The sign is restored
            // before a successful return.
            offset = -offset;

            using (Target.BeginNotifySynchronizationScope())
            {
                Extent originalTargetShapeBounds = shape.Bounds;
                IScaleTranslateMatrix inverseParentTransform = Target.Transforms.ToParent.Inverse;
                // When the shape moves, the limit starts as its own bounds. When the crop box
                // moves, the limit starts as the parent's area, mapped into target space through
                // the inverse of the target's to-parent transform.
                Extent boundingBox = didNotFit ? originalTargetShapeBounds : parentBounds.Transform(inverseParentTransform);
                Extent? grandParentBounds = Target.Parent?.Parent?.Transforms.LayoutBounds;
                // The grandparent's area is mapped through the parent's inverse and then the
                // target's inverse. This puts it in target space, where it narrows the limit.
                if (grandParentBounds is { IsEmpty: false } grandParent)
                {
                    IScaleTranslateMatrix inverseGrandParentTransform = Target.Parent!.Transforms.ToParent.Inverse;
                    Extent grandBoundingBox = grandParent.Transform(inverseGrandParentTransform);
                    Extent transformedBoundingBox = grandBoundingBox.Transform(inverseParentTransform);
                    boundingBox = boundingBox.Truncate(transformedBoundingBox);
                }

                // The offset is passed by ref so this call can limit it using the target's layout
                // bounds.
                boundingBox = boundingBox.Translate(ref offset, originalTargetBounds);

                var translatedTargetBounds = originalTargetShapeBounds.Translate(offset);
                // The offset is recomputed as the actual shift of the shape's top-left corner.
                offset = translatedTargetBounds.TopLeft - originalTargetShapeBounds.TopLeft;
                // A shift below 0.01 counts as no pan. Note that offset is not reset to zero on
                // this path.
                if (offset.IsEquivalentToZeroVector(Tolerance.Offset(0.01f)))
                {
                    return false;
                }

                using (fitLayout?.BeginNotifySuspensionScope())
                using (shape.BeginNotifySuspensionScope())
                {
                    // The target's bounds are recalculated after the shape moves, so its layout
                    // bounds follow the new shape position.
                    if (didNotFit)
                    {
                        shape.Translate(ref offset);
                        Target.RecalculateBounds();
                    }

                    if (isFitRangeCropped)
                    {
                        // The crop box moves by the same offset as the shape.
                        var updatedCropBox = fitLayout!.FitRange.Bounds.Translate(offset);
                        fitLayout.FitRange.Bounds = updatedCropBox;
                    }
                }

                offset = -offset;
                return true;
            }
        }

        /// <summary>
        ///     Aligns the upper bounds of the target drawing's image with the top of the canvas' draw area.
        /// </summary>
        public bool PanToTop()
            => PanToTop(Target, Target?.Transforms, Target?.Parent?.Transforms);

        /// <summary>
        ///     Aligns the lower bounds of the target drawing's image with the bottom of the canvas' draw area.
        /// </summary>
        public bool PanToBottom()
            => PanToBottom(Target, Target?.Transforms, Target?.Parent?.Transforms);

        /// <summary>
        ///     Aligns the upper bounds of the target drawing's image with the top of the canvas' draw area.
        /// </summary>
        public static bool PanToTop(CanvasDrawing? target, ILayoutTransforms? targetTransforms, ILayoutTransforms? parentTransforms)
        {
            // Panning is refused for a null target, a cropped target, a layout that is not a
            // FitLayout, or a fit range already at the top.
            if (target is null || target.IsCropped() || target.Layout is not FitLayout { FitRange.IsAtTop: false } fitLayout)
            {
                return false;
            }

            var fitRange = fitLayout.FitRange.NormalizedBounds;
            // With Top or Bottom alignment the stored normalized range is reused. Otherwise the
            // range is recomputed from the parent's bounds.
            if (!fitLayout.VerticalAlign.EqualsAny(VerticalAlign.Top, VerticalAlign.Bottom) && !TryGetAlignedFitRange(targetTransforms, parentTransforms, out fitRange))
            {
                return false;
            }

            // Only Y changes. For example, (0.1, 0.3, 0.8, 0.4) becomes (0.1, 0, 0.8, 0.4).
            fitRange = new Extent(fitRange.X, 0, fitRange.Width, fitRange.Height);
            fitLayout.VerticalAlign = VerticalAlign.Top;
            fitLayout.FitRange.NormalizedBounds = fitRange;
            return true;
        }

        /// <summary>
        ///     Aligns the lower bounds of the target drawing's image with the bottom of the canvas' draw area.
        /// </summary>
        public static bool PanToBottom(CanvasDrawing? target, ILayoutTransforms? targetTransforms, ILayoutTransforms? parentTransforms)
        {
            if (target is null || target.IsCropped() || target.Layout is not FitLayout { FitRange.IsAtBottom: false } fitLayout)
            {
                return false;
            }

            var fitRange = fitLayout.FitRange.NormalizedBounds;
            if (!fitLayout.VerticalAlign.EqualsAny(VerticalAlign.Top, VerticalAlign.Bottom) && !TryGetAlignedFitRange(targetTransforms, parentTransforms, out fitRange))
            {
                return false;
            }

            // Y is set to 1 minus the height. A height of 0.4 gives Y = 0.6, which puts the bottom
            // edge at 1.
            fitRange = new Extent(fitRange.X, 1 - fitRange.Height, fitRange.Width, fitRange.Height);
            fitLayout.VerticalAlign = VerticalAlign.Bottom;
            fitLayout.FitRange.NormalizedBounds = fitRange;
            return true;
        }

        /// <summary>
        /// Maps the parent's layout bounds into target space, then divides by the target's layout
        /// size to normalize them. For example, a target of 200x100 with parent bounds (0, 25, 200,
        /// 50) gives (0, 0.25, 1, 0.5).
        /// </summary>
        private static bool TryGetAlignedFitRange(ILayoutTransforms? targetTransforms, ILayoutTransforms? parentTransforms, out Extent fitRange)
        {
            if (targetTransforms is null || parentTransforms is null)
            {
                fitRange = FitLayout.Full;
                return false;
            }

            var targetInverse = targetTransforms.ToParent.Inverse;
            var parentBounds = parentTransforms.LayoutBounds.Transform(targetInverse);
            var scale = 1 / targetTransforms.LayoutSize.ToVector();
            fitRange = parentBounds.Scale(scale);
            return true;
        }
    }
}

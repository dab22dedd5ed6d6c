/*
 * Layout that places its drawing in a sub-rectangle of the parent, held by a Viewport in
 * normalized coordinates. The default range (0, 0, 1, 1) covers the whole parent. On update, the
 * viewport's full size becomes the parent's size, and its Bounds supply the layout's size and
 * translation. Edits to the range raise Changed.
 */
using OblaRo.Data;
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    public class RangeLayout : Layout<RangeLayout>
    {
        public RangeLayout() : this(new Extent(x: 0, y: 0, width: 1, height: 1))
        { }

        public RangeLayout(Extent normalizedBounds)
        {
            Range = new Viewport();
            Range.NormalizedBounds = normalizedBounds;
            // The range is get-only and subscribed once, so later edits always reach the layout's
            // Changed event.
            Range.Changed += HandleRangeChanged;
        }

        /// <summary>
        /// Gets the range to fit the source drawn within its drawing area.
        /// The range is in normalized coordinates relative to the source drawing's activity bounds.
        /// </summary>
        public Viewport Range { get; }

        /// <summary>
        /// True while the range has an area, so what the layout places can be seen.
        /// </summary>
        public bool IsVisible => Range.NormalizedBounds.Width > 0 && Range.NormalizedBounds.Height > 0;

        #region Overrides of Layout

        public override RangeLayout Interpolate(float percent, RangeLayout final)
        {
            if (percent <= 0 || IsEquivalent(final))
            {
                return this;
            }

            if (percent >= 1)
            {
                return final;
            }

            Extent finalRange = final.Range.NormalizedBounds;
            Extent initialRange = Range.NormalizedBounds;
            // Both the corner and the size move linearly. Going from (0, 0, 1, 1) to (0.5, 0.5,
            // 0.5, 0.5) at 0.5 gives (0.25, 0.25, 0.75, 0.75).
            var originOffset = (finalRange.TopLeft - initialRange.TopLeft) * percent;
            var sizeOffset = (finalRange.Size.ToVector() - initialRange.Size.ToVector()) * percent;
            var result = (RangeLayout)Clone(deepCopy: true);
            var newTopLeft = initialRange.TopLeft + originOffset;
            var newSize = initialRange.Size + sizeOffset.ToSize();
            result.Range.NormalizedBounds = new Extent(newTopLeft, newSize);
            return result;
        }

        public override bool IsEquivalent(object? other, Tolerance tolerance)
        {
            if (other?.GetType() != GetType() || other is not RangeLayout otherLayout)
            {
                return false;
            }

            return Range.NormalizedBounds.IsEquivalent(otherLayout.Range.NormalizedBounds, tolerance);
        }

        public override LayoutTransformChanges UpdateTransforms(ILayoutTransforms? parentTransforms, LayoutTransforms result)
        {
            Size parentSize = parentTransforms?.LayoutSize ?? new Size();
            // A zero or missing parent size skips the update, leaving the range's FullSize and
            // result as they were.
            if (parentSize.IsEquivalentToZero())
            {
                return LayoutTransformChanges.None;
            }

            // FullSize is set before Bounds is read, so Bounds reflects the current parent size.
            Range.FullSize = parentSize;
            Extent layoutBounds = Range.Bounds;

            // There is no scaling. The drawing is only shifted to the range's top-left corner and
            // sized to the range.
            var scale = new Vector(x: 1, y: 1);
            var translate = layoutBounds.TopLeft.ToVector();
            var transform = new ScaleTranslateMatrix(scale, translate);
            return result.Update(layoutBounds.Size, transform);
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);
            fields.ForType<RangeLayout>()
                .Add(name: "Range", r => r.Range, (r, v) =>
                {
                    // Values are copied into the existing viewport rather than replacing it, which
                    // keeps the Changed subscription. Null values are ignored.
                    v?.CopyTo(r.Range);
                });
        }

        #endregion

        private void HandleRangeChanged(object? sender, EventArgs e)
        {
            OnChanged();
        }
    }
}

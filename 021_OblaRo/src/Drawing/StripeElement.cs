/*
 * Pattern element for parallel stripes, described by an angle in degrees, a thickness, a gap and
 * an offset. Thickness and gap default to 5 and the offset to zero. Transforming maps only the
 * offset through the matrix. Copying and equivalence cover all four values.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    public class StripeElement : PatternElement<StripeElement>
    {
        private float _angle;
        private float _thickness = 5;
        private float _gap = 5;
        private Vector _offset = new Vector(0, 0);

        /// <summary>
        ///     Gets or sets the angle of the stripes in degrees.
        /// </summary>
        public float Angle
        {
            get => _angle;
            set => this.Notifier.SetProperty(ref _angle, value);
        }

        /// <summary>
        ///     Gets or sets the thickness of the stripes.
        /// </summary>
        public float Thickness
        {
            get => _thickness;
            set => this.Notifier.SetProperty(ref _thickness, value);
        }

        /// <summary>
        ///     Gets or sets the size of the gap between stripes.
        /// </summary>
        public float Gap
        {
            get => _gap;
            set => this.Notifier.SetProperty(ref _gap, value);
        }

        /// <summary>
        ///     Gets or sets the offset from the start of the stripes.
        /// </summary>
        public Vector Offset
        {
            get => _offset;
            set => this.Notifier.SetProperty(ref _offset, value);
        }

        #region Overrides of BrushElement

        public override BrushElement Transform(ITransform matrix)
        {
            var transformed = (StripeElement)base.Transform(matrix);
            // Only Offset is mapped through the matrix. Angle, Thickness and Gap keep their
            // values, so scaling does not change stripe width or spacing.
            transformed.Offset = Offset.Transform(matrix);
            return transformed;
        }

        public override void CopyTo(BrushElement other, bool deepCopy = false)
        {
            base.CopyTo(other, deepCopy);
            // Base values are copied for any element, but the stripe values only when the
            // destination is a StripeElement.
            if (other is StripeElement otherPattern)
            {
                otherPattern.Angle = Angle;
                otherPattern.Thickness = Thickness;
                otherPattern.Gap = Gap;
                otherPattern.Offset = Offset;
            }
        }

        public override bool IsEquivalent(object? other, Tolerance tolerance)
        {
            if (!base.IsEquivalent(other, tolerance))
            {
                return false;
            }

            if (other is not StripeElement otherPattern)
            {
                return false;
            }

            // Numbers are compared with tolerance. BlendColor matters only when the color is
            // read-only, because PatternBrush otherwise overwrites each part's BlendColor whenever
            // its own color changes.
            if (!Thickness.IsEquivalent(otherPattern.Thickness, tolerance) || !Gap.IsEquivalent(otherPattern.Gap, tolerance) || !Offset.IsEquivalent(otherPattern.Offset, tolerance) || !Angle.IsEquivalent(otherPattern.Angle, tolerance) || IsColorReadOnly != otherPattern.IsColorReadOnly || (IsColorReadOnly && BlendColor != otherPattern.BlendColor))
            {
                return false;
            }

            return true;
        }

        public override BrushElement CloneEmpty() => new StripeElement();

        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Shapes
{
    /// <summary>
    /// Rectangle with a corner radius. The radius takes part in equivalence, transforms,
    /// serialization and flattening, alongside the base bounds.
    /// </summary>
    public abstract class RectangleBase<TSelf> : RectangularShape<TSelf>
        where TSelf : RectangleBase<TSelf>, new()
    {
        private Size _cornerRadius;

        protected RectangleBase() { }

        protected RectangleBase(float x, float y, float width, float height) : base(x, y, width, height) { }

        protected RectangleBase(Extent bounds) : this(bounds.X, bounds.Y, bounds.Width, bounds.Height) { }

        protected RectangleBase(Point p, Size s) : base(p, s) { }

        public Rectangle ToRectangle()
        {
            return new(Bounds);
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (!base.IsEquivalent(other, tolerance)) return false;
            if (other is not RectangleBase<TSelf> b) return false;

            // Equal bounds are not enough: the corner radii must also match within the same
            // tolerance.
            return CornerRadius.IsEquivalent(b.CornerRadius, tolerance);
        }

        public override Shape Transform(ITransform matrix)
        {
            RectangleBase<TSelf> result = (RectangleBase<TSelf>)base.Transform(matrix);
            // The radius goes through the matrix as well, so a scale resizes the corners together
            // with the bounds.
            result.CornerRadius = matrix.Transform(result.CornerRadius);
            return result;
        }

        public Polygon ToOutline(int roundedShapeSegments)
        {
            return ToFlattened(0, StrokeJointStyle.Angled, roundedShapeSegments);
        }

        /// <param name="strokeThickness">
        /// Specifies that the returned polygon must take into account the stroke thickness.
        /// The returned polygon will be larger than the rect by strokeThickness / 2, to account for the outer half of the stroke.</param>
        public Polygon ToFlattened(float strokeThickness, StrokeJointStyle strokeStyle, int roundedShapeSegments)
        {
            float halfThickness = strokeThickness / 2f;

            // per corner, because we're drawing the outside of the shape it will be a quarter-circle, so we need to reduce the segments per corner to get the total right
            int sectionSegments = Math.Max(1, roundedShapeSegments / 4);

            if (!HasRoundedCorners)
            {
                Extent bounds = Bounds;
                // Inflate does exactly what we need to do when drawing the outside of a stroked shape and creates the shortest point list with no duplicates
                bounds = bounds.Inflate(halfThickness);

                // Only a round joint on a real stroke needs extra points. Angled joints and zero
                // thickness keep the four inflated corners.
                if (strokeThickness > 0 && strokeStyle == StrokeJointStyle.Round)
                {
                    // If it is rounded, we need x/y corner rounding to get the rest of the intermediate points between top/left, top/right, etc.
                    return new Rectangle(bounds) { CornerRadius = new(halfThickness) }.ToFlattened(0, StrokeJointStyle.Angled, roundedShapeSegments);
                }

                return new(bounds.Points);
            }

            Size cornerRadius = CornerRadius;
            // combine the stroke half-thickness and the rounded corners into one operation for speed

            // reset each time so that the previous is not returned for segments = 1
            List<Point> poly = [];
            // Angle step over the full circle. For example, 16 segments gives 4 per corner, so
            // there are 16 steps of pi/8.
            float divisions = ((float)Math.PI * 2) / (sectionSegments * 4);

            // The radius is clamped to half the size so opposite corners never overlap. For
            // example, width 10 with radius 8 gives rx 5 and lineWidth 0.
            float rx = Math.Min(Width / 2, cornerRadius.Width);
            float ry = Math.Min(Height / 2, cornerRadius.Height);

            // since we're expanding by the stroke thickness, we're going to need a bigger radius as well
            float radX = rx + halfThickness;
            float radY = ry + halfThickness;
            float lineWidth = Width - (2 * rx);
            float lineHeight = Height - (2 * ry);

            // Centre of the top-left corner arc. It uses the unexpanded rx, so the stroke grows
            // the radius around the same centre.
            float centerX = X + rx;
            float centerY = Y + ry;

            float currentRadX = radX;
            float currentRadY = radY;

            // Walks one ellipse and splits it into quarters. Points on the right half are pushed
            // right by lineWidth and points on the lower half are pushed down by lineHeight, so
            // each quarter lands on its own corner.
            for (double t = 0; t < (float)Math.PI * 2; t += divisions)
            {
                double cosT = Math.Cos(t);
                // Negated because y grows downward. From t = 0 the walk goes right, then top, left
                // and bottom.
                double sinT = -Math.Sin(t);

                double x = centerX + (currentRadX * cosT);
                double y = centerY + (currentRadY * sinT);

                // optimized to add instead of affecting scalar
                if (cosT > 0) x += lineWidth;
                if (sinT > 0) y += lineHeight;

                poly.Add(new((float)x, (float)y));
            }
            return new(poly.ToReadOnly());
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<RectangleBase<TSelf>>().Add(nameof(CornerRadius),
                                                       r => r.CornerRadius,
                                                       (r, v) => r.CornerRadius = v);
        }

        [DataEdit(DataEditCategoryID.Size)]
        [Description("The shape of the corners")]
        [DisplayName("Corner Radius")]
        public Size CornerRadius
        {
            get { return _cornerRadius; }
            set
            {
                // Assigning an equal radius raises no change events.
                if (!Notifier.SetProperty(ref _cornerRadius, value)) return;

                OnChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Any non-empty radius counts as rounded, even one that is later clamped to the half size.
        /// </summary>
        public bool HasRoundedCorners => !CornerRadius.IsEmpty;
    }
}

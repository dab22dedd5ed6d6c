/*
 * Rectangle-shaped shapes stored as exactly four corner points in the order top-left, top-right,
 * bottom-right, bottom-left, which the edge and corner accessors read by index. Most edits,
 * including X, Y, Width, Height and the inset methods, rebuild an Extent and go through
 * FitWithinBounds, which rewrites all four points so the order holds. Corner dragging is computed
 * first by PreviewSetPoint and then applied by SetPoint, which can hand back a different corner
 * index when the drag crosses the opposite edge. Multi-step edits run inside a notification
 * suspension scope.
 */
using System.Linq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Shapes;

/// <summary>
/// Typed layer: CloneEmpty builds a blank TSelf, and the typed Clone casts the untyped clone result
/// to TSelf.
/// </summary>
public abstract class RectangularShape<TSelf> : RectangularShape, ICanClone<TSelf>
    where TSelf : RectangularShape<TSelf>, new()
{
    protected RectangularShape() { }
    protected RectangularShape(Extent rect) : base(rect) { }

    protected RectangularShape(Point p, Size s) : base(p, s) { }

    protected RectangularShape(float x, float y, float width, float height) : base(x, y, width, height) { }

    public override Shape CloneEmpty()
    {
        return new TSelf();
    }

    TSelf ICanClone<TSelf>.Clone(bool deepCopy)
    {
        return (TSelf)Clone(deepCopy);
    }
}

public abstract class RectangularShape : Shape, IBounded
{
    private const int IndexTopLeft = 0;
    private const int IndexTopRight = 1;
    private const int IndexBottomRight = 2;
    private const int IndexBottomLeft = 3;

    protected RectangularShape() : this(0, 0, 0, 0) { }
    protected RectangularShape(Point p, Size s) : this(p.X, p.Y, s.Width, s.Height) { }
    protected RectangularShape(Extent rect) : this(rect.X, rect.Y, rect.Width, rect.Height) { }

    /// <summary>
    /// Dedupe stays off so that coinciding corners, as in the default zero-size rectangle, still
    /// count as four points; MinCount and MaxCount require exactly four.
    /// </summary>
    protected RectangularShape(float x, float y, float width, float height) : base(new Extent(x, y, width, height).ToPoints())
    {
        PointsInternal.AutoDedupeAdjacent = false;
    }

    public override string ToString()
    {
        return IsEmpty ? base.ToString() : $"{{{X.ToStringInvariant()},{Y.ToStringInvariant()} {Width.ToStringInvariant()}x{Height.ToStringInvariant()}, {Aspect.Ratio.ToStringInvariant()}}}";
    }

    public override bool FitWithinBounds(Extent bounds, bool maintainAspectRatio = false)
    {
        // The base handles aspect-ratio fits and empty targets; an empty shape always takes the
        // direct path and adopts the target corners as they are.
        if (!IsEmpty && (maintainAspectRatio || bounds.IsEmpty))
            return base.FitWithinBounds(bounds, maintainAspectRatio);

        // Returns false without touching the points when the bounds already match.
        return !Bounds.IsEquivalent(bounds) && SetPoints(bounds.Points);
    }

    public bool Expand(float amount) => Inset(-amount);

    public bool Expand(ref Vector amount)
    {
        Vector a = -amount;
        return Inset(ref a);
    }

    public bool Inset(float amount)
    {
        Vector a = new(amount, amount);
        return Inset(ref a);
    }

    public bool Inset(ref Vector amount)
    {
        Guard.IsFalse(IsEmpty);

        float x = amount.X;
        float y = amount.Y;

        // Inset per side can't be more than 1/2 width/height
        if (x > Width / 2)
            x = Width / 2 + Tolerance.DefaultOffset.Value;

        if (y > Height / 2)
            y = Height / 2 + Tolerance.DefaultOffset.Value;

        if (!x.IsEquivalent(amount.X) || !y.IsEquivalent(amount.Y))
            amount = new(x, y);

        using var suspension = this.BeginNotifySuspensionScopeLocked();
        // Translation moves the top-left corner inward before the size shrinks, and the Width and
        // Height setters keep that new corner. Example: a 10-wide rectangle inset by 3 moves right
        // by 3 and becomes 4 wide.
        if (!Translate(ref amount, null))
            return false;

        Width -= 2 * amount.X;
        Height -= 2 * amount.Y;
        return true;
    }

    public bool Inset(ref Thickness amount)
    {
        Guard.IsFalse(IsEmpty);
        using var suspension = this.BeginNotifySuspensionScopeLocked();

        // prevent overrun, but still keep the proper aspect ratio; no need to share the constraint code we use for individual points because we don't have to worry about
        // y when building this by x and vice-versa when doing it the other way around
        if (amount.Horizontal > Width)
        {
            float ratio = amount.Left / amount.Horizontal;
            float w = Width - Tolerance.DefaultOffset.Value;
            amount = new Thickness(w * ratio, amount.Top, w * (1 - ratio), amount.Bottom);
        }

        if (amount.Vertical > Height)
        {
            float ratio = amount.Top / amount.Vertical;
            float h = Height - Tolerance.DefaultOffset.Value;
            amount = new Thickness(amount.Left, h * ratio, amount.Right, h * (1 - ratio));
        }

        Vector a = new(amount.Left, amount.Top);
        if (!Translate(ref a, null))
            return false;

        // Whatever Translate did to the left and top amounts is written back, so the caller sees
        // the inset actually applied.
        amount = new Thickness(a.X, a.Y, amount.Right, amount.Bottom);
        Width -= amount.Left + amount.Right;
        Height -= amount.Top + amount.Bottom;
        return true;
    }

    public override bool Flip(bool horizontally, bool vertically)
    {
        // Rectangles never flip and their points stay unchanged.
        return false;
    }

    public override bool SetPoint(ref int index, Point point, bool isAngleConstraintPreferred = false, Vector? snapPadding = null)
    {
        var i = index;

        using (this.BeginNotifySuspensionScopeLocked())
        {
            Rectangle r = PreviewSetPoint(ref i, point, isAngleConstraintPreferred);
            SetPoints(r.Points);
        }

        index = i;
        // Always reports success; index may now name a different corner after an edge crossing.
        return true;
    }

    public Rectangle PreviewSetPoint(ref int index, Point point, bool isAngleConstraintPreferred = false)
    {
        PointList vertices = new(Points);
        Extent currentBounds = Bounds;
        // When the point has not moved, the current bounds are returned before the index is
        // normalized.
        if (vertices[index].IsEquivalent(point)) return new(currentBounds);

        // make sure it's not a negative index
        index = index.Modulus(4);

        // The index of the opposite point (this is easier to visualize if drawn out)
        int oppositeIndex = (index + 2).Modulus(4);

        // These are the bounds before the move. The dragged corner is then replaced, and the new
        // box is spanned against the fixed opposite corner.
        Rectangle resultBounds = new(new PointList((IReadOnlyArray<Point>)[vertices[index], vertices[oppositeIndex]]).Bounds);

        vertices[index] = point;
        Rectangle newBounds = new(new PointList((IReadOnlyArray<Point>)[vertices[index], vertices[oppositeIndex]]).Bounds);

        if (isAngleConstraintPreferred)
        {
            float ratio = resultBounds.Aspect.Ratio;
            // Keeps the original aspect ratio by trimming whichever axis grew proportionally more.
            // For left corners (0, 3) the trim shifts X so the right edge stays put, and for top
            // corners (0, 1) it shifts Y. Example: 10x5, ratio 2, dragged to 20x6: 2 > 1.2, so the
            // width is trimmed by 8 to give 12x6.
            if (newBounds.Width / resultBounds.Width > newBounds.Height / resultBounds.Height)
            {
                float newWidth = newBounds.Width - (newBounds.Height * ratio);
                if (index is not 1 and not 2)
                    newBounds.X += newWidth;
                float width = newBounds.Width - newWidth;
                if (width.IsGreaterThanAndNotEquivalent(0))
                    newBounds.Width = width;
            }
            else
            {
                float newHeight = newBounds.Height - (newBounds.Width / ratio);
                if (index is not 2 and not 3)
                    newBounds.Y += newHeight;
                float height = newBounds.Height - newHeight;
                if (height.IsGreaterThanAndNotEquivalent(0))
                    newBounds.Height = height;
            }
        }

        // if we're actually inside our opposite point (gone past the tolerance)
        // then let's reverse and change the direction of the vertices
        if (index is 0 or 3)
        {
            if (point.X > resultBounds.Right)
            {
                newBounds.X = resultBounds.Right;
                index = index == 0 ? 1 : 2;
            }
        }
        else if (index is 1 or 2)
        {
            if (point.X < resultBounds.Left)
            {
                newBounds.Width = resultBounds.Left - point.X;
                index = index == 1 ? 0 : 3;
            }
        }

        if (index is 0 or 1)
        {
            if (point.Y > resultBounds.Bottom)
            {
                newBounds.Y = resultBounds.Bottom;
                index = index == 0 ? 3 : 2;
            }
        }
        else if (index is 3 or 2)
        {
            if (point.Y < resultBounds.Top)
            {
                newBounds.Height = resultBounds.Top - point.Y;
                index = index == 3 ? 0 : 1;
            }
        }

        return newBounds;
    }

    protected bool EnsureOrder()
    {
        // Rebuilds the points as axis-aligned min/max bounds, restoring the corner order. Returns
        // false when there are no points or nothing changes.
        var points = PointsInternal.ReadOnly;
        if (!points.Any())
            return false;

        var left = points.Min(p => p.X);
        var top = points.Min(p => p.Y);
        var right = points.Max(p => p.X);
        var bottom = points.Max(p => p.Y);

        return FitWithinBounds(new Extent(left, top, right - left, bottom - top), false);
    }

    protected override int MinCount => 4;
    protected override int MaxCount => 4;

    public override bool IsRectangular => true;

    public Extent LargestInsideSquare
    {
        get
        {
            // The centered square is placed relative to the shape's own top-left, not in absolute
            // coordinates. Example: 10x4 gives (3, 0, 4, 4).
            float shortest = SmallestDimension;
            float x = (Width - shortest) / 2;
            float y = (Height - shortest) / 2;
            return new(x, y, shortest, shortest);
        }
    }

    public override float Top => TopLeft.Y;
    public override float Bottom => BottomRight.Y;
    public override float Left => TopLeft.X;
    public override float Right => BottomRight.X;

    public Point TopLeft => PointsInternal[IndexTopLeft];
    public Point TopRight => PointsInternal[IndexTopRight];
    public Point BottomRight => PointsInternal[IndexBottomRight];
    public Point BottomLeft => PointsInternal[IndexBottomLeft];

    /// <summary>
    /// Each setter changes one field of Bounds and refits, so setting X or Y moves without
    /// resizing, and Width or Height keep the top-left fixed.
    /// </summary>
    public float X { get => Left; set { Extent e = Bounds; e = new(value, e.Y, e.Width, e.Height); FitWithinBounds(e); } }
    public float Y { get => Top; set { Extent e = Bounds; e = new(e.X, value, e.Width, e.Height); FitWithinBounds(e); } }
    public float Width { get => Bounds.Width; set { Extent e = Bounds; e = new(e.X, e.Y, value, e.Height); FitWithinBounds(e); } }
    public float Height { get => Bounds.Height; set { Extent e = Bounds; e = new(e.X, e.Y, e.Width, value); FitWithinBounds(e); } }

    public Size Size
    {
        get => base.Size;
        set
        {
            if (Size.IsEquivalent(value))
                return;

            // Width and Height are set separately, so notifications are suspended while both
            // refits run.
            using var suspension = this.BeginNotifySuspensionScopeLocked();
            Width = value.Width;
            Height = value.Height;
        }
    }

    public override bool IsClosed => true;
}

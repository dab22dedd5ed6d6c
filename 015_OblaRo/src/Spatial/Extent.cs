/*
 * Models axis-aligned rectangles as a top-left point plus a size, in an integer form (ExtentI) and
 * a float form (Extent), and adds a locked list that tracks the combined bounds of every extent
 * added to it. ExtentI hands most geometry, such as overlap ratios, to Extent through ToExtent.
 * Extent holds the clamping, insetting, constraining, overlap, scale-origin and parsing logic.
 * Both forms compute Right and Bottom from TopLeft and Size, so Right is always Left+Width and
 * Bottom is always Top+Height. Every constructor chain ends in the four-value constructor, which
 * runs the Guard checks before storing anything.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Spatial;

/// <summary>
/// Integer rectangle stored as TopLeft and Size; X/Y/Width/Height and the four edges are all
/// computed from those two values.
/// </summary>
public readonly struct ExtentI : IEquivalence, IEquatable<ExtentI>
{
    public ExtentI(ExtentI extent)
        : this(extent.X, extent.Y, extent.Width, extent.Height)
    {
    }

    public ExtentI(SizeI size)
        : this(new PointI(0, 0), size)
    {
    }

    public ExtentI(int width, int height)
        : this(0, 0, width, height)
    {
    }

    public ExtentI(PointI point, SizeI size)
        : this(point.X, point.Y, size.Width, size.Height)
    {
    }

    /// <summary>
    /// Width and height are bottomRight minus topLeft, so a bottomRight above or left of topLeft
    /// gives negative values, and these reach Guard.IsNonNegative in the main constructor.
    /// </summary>
    public ExtentI(PointI topLeft, PointI bottomRight)
        : this(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y)
    {
    }

    /// <summary>
    /// Target of every other ExtentI constructor, so the Guard checks here cover all construction
    /// paths.
    /// </summary>
    public ExtentI(int x, int y, int width, int height)
    {
        Guard.IsNotNanOrInfinity(x);
        Guard.IsNotNanOrInfinity(y);
        Guard.IsNotNanOrInfinity(width);
        Guard.IsNotNanOrInfinity(height);
        Guard.IsNonNegative(width);
        Guard.IsNonNegative(height);

        TopLeft = new PointI(x, y);
        Size = new SizeI(width, height);
    }

    /// <summary>
    /// Works in floats: both extents are converted with ToExtent and Extent.GetPercentOverlap gives
    /// the intersection-over-union ratio.
    /// </summary>
    public float GetPercentOverlap(ExtentI other)
    {
        return ToExtent().GetPercentOverlap(other.ToExtent());
    }

    public override string ToString()
    {
        // Writes "Left,Top Right,Bottom", the same layout TryParse reads back.
        return $"{Left},{Top} {Right},{Bottom}";
    }

    public Extent ToExtent()
    {
        return new Extent(X, Y, Width, Height);
    }

    public ExtentI Translate(VectorI offset)
    {
        // Only the position moves; Size is reused unchanged.
        return new ExtentI(Left + offset.X, Top + offset.Y, Size.Width, Size.Height);
    }

    public static bool TryParse(string s, out ExtentI extent)
    {
        // Splitting on both space and comma means "0,5 10,20" yields four parts; doubled
        // separators add empty parts, which fail int.TryParse, and a null string leaves parts null
        // so the method returns false.
        var parts = s?.Split(' ', ',');
        if (parts != null &&
            parts.Length == 4 &&
            int.TryParse(parts[0], out var x1) &&
            int.TryParse(parts[1], out var y1) &&
            int.TryParse(parts[2], out var x2) &&
            int.TryParse(parts[3], out var y2))
        {
            // The two corners may come in either order: "10,20 0,5" becomes X 0, Y 5, Width 10,
            // Height 15.
            var xMin = Math.Min(x1, x2);
            var xMax = Math.Max(x1, x2);
            var yMin = Math.Min(y1, y2);
            var yMax = Math.Max(y1, y2);
            extent = new ExtentI(xMin, yMin, xMax - xMin, yMax - yMin);
            return true;
        }

        extent = default;
        return false;
    }

    public override bool Equals(object obj)
    {
        if (obj is ExtentI extent)
        {
            return Equals(extent);
        }

        return false;
    }

    /// <summary>
    /// Compares the four computed edges, so two extents are equal when their position and size
    /// match.
    /// </summary>
    public bool Equals(ExtentI other)
    {
        return
            Top == other.Top &&
            Bottom == other.Bottom &&
            Left == other.Left &&
            Right == other.Right;
    }

    public override int GetHashCode()
    {
        var hashCode = 920856443;
        hashCode = (hashCode * -1521134295) + Top.GetHashCode();
        hashCode = (hashCode * -1521134295) + Bottom.GetHashCode();
        hashCode = (hashCode * -1521134295) + Left.GetHashCode();
        hashCode = (hashCode * -1521134295) + Right.GetHashCode();
        return hashCode;
    }

    /// <summary>
    /// Static form compares the TopLeft and BottomRight corners; the == and != operators go through
    /// this method.
    /// </summary>
    public static bool Equals(ExtentI x, ExtentI y)
    {
        return x.TopLeft == y.TopLeft && x.BottomRight == y.BottomRight;
    }

    public bool IsEquivalent(object other)
    {
        // Uses Tolerance.None, so by default equivalence means the corners must match exactly.
        return IsEquivalent(other, Tolerance.None);
    }

    public bool IsEquivalent(object other, Tolerance tolerance)
    {
        if (other is ExtentI extent)
        {
            // Each corner is cast to object so the IEquivalence overload of PointI.IsEquivalent
            // takes the tolerance.
            return
                TopLeft.IsEquivalent((object)extent.TopLeft, tolerance) &&
                BottomRight.IsEquivalent((object)extent.BottomRight, tolerance);
        }

        return false;
    }

    public ExtentI Expand(Extent other)
    {
        // The float extent is converted with ToExtentI first, so the union is computed in
        // integers.
        return Expand(other.ToExtentI());
    }

    public ExtentI Expand(ExtentI other)
    {
        // An empty extent counts as nothing: the union of an empty extent and another is just the
        // other one, even when the empty one sits elsewhere.
        if (IsEmpty)
        {
            return other;
        }

        if (other.IsEmpty)
        {
            return this;
        }

        // Union box: smallest left/top and largest right/bottom; e.g. (0,0,2,2) and (5,5,1,1) give
        // (0,0,6,6).
        var left = Math.Min(Left, other.Left);
        var top = Math.Min(Top, other.Top);
        var right = Math.Max(Right, other.Right);
        var bottom = Math.Max(Bottom, other.Bottom);

        return new ExtentI(left, top, right - left, bottom - top);
    }

    public static bool operator ==(ExtentI x, ExtentI y)
    {
        return Equals(x, y);
    }

    public static bool operator !=(ExtentI x, ExtentI y)
    {
        return !Equals(x, y);
    }

    public PointI TopLeft { get; }

    public PointI TopRight => new(Right, Top);

    public PointI BottomLeft => new(Left, Bottom);

    public PointI BottomRight => new(Right, Bottom);

    public SizeI Size { get; }

    public int X => TopLeft.X;

    public int Y => TopLeft.Y;

    public int Width => Size.Width;

    public int Height => Size.Height;

    public int Top => TopLeft.Y;

    public int Bottom => TopLeft.Y + Size.Height;

    public int Left => TopLeft.X;

    public int Right => TopLeft.X + Size.Width;

    public int LargestDimension => Math.Max(Width, Height);

    public int SmallestDimension => Math.Min(Width, Height);

    public IReadOnlyArray<PointI> Diagonal => new[] { TopLeft, BottomRight }.AsReadOnlyArray();

    public IReadOnlyArray<PointI> Points => new[] { TopLeft, TopRight, BottomRight, BottomLeft }.AsReadOnlyArray();

    public Aspect Aspect => new(Width, Height);

    public ExtentI Bounds => this;

    /// <summary>
    /// Integer division truncates, so X 0 with Width 5 gives a center X of 2.
    /// </summary>
    public PointI Center => new(X + (Width / 2), Y + (Height / 2));

    public bool IsEmpty => Size.IsEmpty;

}

/// <summary>
/// Float rectangle stored as TopLeft and Size; only X, Y, Width and Height lack JsonIgnore, so
/// those four are the public properties System.Text.Json serializes.
/// </summary>
public readonly struct Extent : IBounded, IHasWidthAndHeight, ICanBeEmpty, IEquivalence, ICanTransform<Extent>
{
    public Extent(Extent extent)
        : this(extent.X, extent.Y, extent.Width, extent.Height)
    {
    }

    public Extent(Size size)
        : this(Point.Origin, size)
    {
    }

    public Extent(float width, float height)
        : this(0f, 0f, width, height)
    {
    }

    public Extent(Point point, Size size)
        : this(point.X, point.Y, size.Width, size.Height)
    {
    }

    public Extent(Point topLeft, Point bottomRight)
        : this(topLeft, (Size)(bottomRight - topLeft))
    {
    }

    /// <summary>
    /// Target of every other Extent constructor, so the Guard checks here apply to every result the
    /// methods below build.
    /// </summary>
    public Extent(float x, float y, float width, float height)
    {
        Guard.IsNotNanOrInfinity(x);
        Guard.IsNotNanOrInfinity(y);
        Guard.IsNotNanOrInfinity(width);
        Guard.IsNotNanOrInfinity(height);
        Guard.IsNonNegative(width);
        Guard.IsNonNegative(height);

        TopLeft = new Point(x, y);
        Size = new Size(width, height);
    }

    /// <summary>
    /// Intersection over union: two 10x10 extents offset by 5 along X overlap in 50, union
    /// 100+100-50=150, result 1/3.
    /// </summary>
    public float GetPercentOverlap(Extent other)
    {
        // The early return avoids Intersect, which gives a tiny non-zero size instead of zero for
        // disjoint extents.
        if (!IsOverlapping(other))
        {
            return 0f;
        }

        var overlapArea = Intersect(other).Area;
        var totalArea = Area + other.Area - overlapArea;
        return overlapArea / totalArea;
    }

    public bool Contains(Point p)
    {
        // Inclusive on all four edges, so points on the border count as contained.
        return Left <= p.X && Right >= p.X && Top <= p.Y && Bottom >= p.Y;
    }

    public Extent Scale(float scale)
    {
        return Scale(scale, scale);
    }

    public Extent Scale(Vector scale)
    {
        return Scale(scale.X, scale.Y);
    }

    public Extent Scale(float x, float y)
    {
        // Scales about the coordinate origin, not the extent's own corner: (2,3,4,5) scaled by 2
        // gives (4,6,8,10).
        return new Extent(X * x, Y * y, Width * x, Height * y);
    }

    /// <summary>
    /// Clips this extent to bounds. Example: (-5,0,20,10) into (0,0,10,10) first shifts left to 0
    /// with width 15, then cuts width to 10, giving (0,0,10,10).
    /// </summary>
    public Extent Truncate(Extent bounds)
    {
        var x = X;
        var y = Y;
        var width = Width;
        var height = Height;

        if (x < bounds.Left)
        {
            // The 1e-05 floor keeps width above zero even when the extent lies wholly outside
            // bounds.
            width = Math.Max(1e-05f, width - (bounds.Left - x));
            x = bounds.Left;
        }

        if (y < bounds.Top)
        {
            height = Math.Max(1e-05f, height - (bounds.Top - y));
            y = bounds.Top;
        }

        if (x + width > bounds.Right)
        {
            width = Math.Max(1e-05f, bounds.Right - x);
        }

        if (y + height > bounds.Bottom)
        {
            height = Math.Max(1e-05f, bounds.Bottom - y);
        }

        // The size can only grow when the 1e-05 floor is larger than the original size, for
        // example a zero-width input.
        if (width > Width || height > Height)
        {
            Log.Warning("Truncated boundary is larger than it was prior", LogAspect.Spatial_GeometryOperation);
        }

        return new Extent(x, y, width, height);
    }

    public override string ToString()
    {
        return $"{Left.ToStringInvariant("0.####")},{Top.ToStringInvariant("0.####")} " +
               $"{Right.ToStringInvariant("0.####")},{Bottom.ToStringInvariant("0.####")}";
    }

    public Extent Transform(ITransform matrix)
    {
        return matrix.Transform(this);
    }

    /// <summary>
    /// Moves this extent, without resizing, so that it lies inside constraint; fails when
    /// constraint is narrower or shorter. Example: (5,0,4,4) inside (0,0,6,6) has Right 9 &gt; 6,
    /// so x = -3 and the result is (2,0,4,4).
    /// </summary>
    public bool TryConstrain(Extent constraint, out Extent constrained)
    {
        constrained = default;
        if (constraint.Width < Width || constraint.Height < Height)
        {
            return false;
        }

        var x = 0f;
        var y = 0f;

        // Top is checked before Bottom; once the size check passes, moving the extent to meet one
        // edge cannot push it past the opposite edge.
        if (constraint.Top > Top)
        {
            y = constraint.Top - Top;
        }
        else if (constraint.Bottom < Bottom)
        {
            y = constraint.Bottom - Bottom;
        }

        if (constraint.Left > Left)
        {
            x = constraint.Left - Left;
        }
        else if (constraint.Right < Right)
        {
            x = constraint.Right - Right;
        }

        constrained = Translate(new Vector(x, y));
        return true;
    }

    /// <summary>
    /// Grows this extent about its center until its width-to-height matches aspect, capped by
    /// constraint (Max when none is given). Example: Height 4, Width 4 and aspect.Ratio 2 give a
    /// target width of 8, so each side grows by 2.
    /// </summary>
    public Extent Expand(Aspect aspect, Extent? constraint = null)
    {
        var constr = constraint ?? Max;
        var expanded = this;
        if (Aspect.Ratio < aspect.Ratio)
        {
            // Half the missing width goes to each side so the center stays fixed; the constraint
            // width caps the target width.
            var width = (Math.Min(constr.Width, aspect.Ratio * Height) - Width) / 2;
            expanded = Expand(new Thickness(width, 0f, width, 0f));
        }
        else
        {
            var height = (Math.Min(constr.Height, Width / aspect.Ratio) - Height) / 2;
            expanded = Expand(new Thickness(0f, height, 0f, height));
        }

        // Shifting back into the constraint is only tried when one was passed; if TryConstrain
        // fails, the expanded extent is returned unshifted.
        if (constraint is { } && expanded.TryConstrain(constraint.Value, out var c))
        {
            expanded = c;
        }

        return expanded;
    }

    public Extent Expand(Extent other)
    {
        // Same union rule as ExtentI.Expand: an empty extent adds nothing, whatever its position.
        if (IsEmpty)
        {
            return other;
        }

        if (other.IsEmpty)
        {
            return this;
        }

        var left = Math.Min(Left, other.Left);
        var top = Math.Min(Top, other.Top);
        var right = Math.Max(Right, other.Right);
        var bottom = Math.Max(Bottom, other.Bottom);

        return new Extent(left, top, right - left, bottom - top);
    }

    public Extent Inflate(float amount)
    {
        // A negative inset grows the extent on every side; the half-size clamp in Inset never
        // fires for negative amounts.
        return Inset(-amount);
    }

    public Extent Inflate(Size amount)
    {
        var inflate = -amount.ToVector();
        return Inset(ref inflate);
    }

    public Extent Expand(Thickness amount)
    {
        // Left and Top move the origin outward, while Horizontal and Vertical add to the size; a
        // negative thickness shrinks the extent.
        return new Extent(
            X - amount.Left,
            Y - amount.Top,
            Width + amount.Horizontal,
            Height + amount.Vertical);
    }

    public IReadOnlyArray<Point> ToPoints()
    {
        return new[] { TopLeft, TopRight, BottomRight, BottomLeft }.AsReadOnlyArray();
    }

    public ExtentI ToExtentI()
    {
        return new ExtentI(X.ToInt32(), Y.ToInt32(), Width.ToInt32(), Height.ToInt32());
    }

    /// <summary>
    /// Without maintainAspectRatio the result is bounds itself; with it, this extent is scaled
    /// uniformly to fit and centered. Example: 4x2 into (0,0,10,10) gives ratio 2.5, size 10x5,
    /// offset (0,2.5), result (0,2.5,10,5).
    /// </summary>
    public Extent FitWithinBounds(Extent bounds, bool maintainAspectRatio = false)
    {
        Guard.IsNotNullOrEmpty(bounds);
        if (!maintainAspectRatio)
        {
            return bounds;
        }

        var ratio = Math.Min(
            bounds.Width / Width,
            bounds.Height / Height);
        var offset = new Vector(
            (bounds.Width - (Width * ratio)) / 2,
            (bounds.Height - (Height * ratio)) / 2);
        return new Extent(bounds.X + offset.X, bounds.Y + offset.Y, Width * ratio, Height * ratio);
    }

    /// <summary>
    /// Overlap box from the larger left/top and smaller right/bottom; when there is no overlap on
    /// an axis, that size becomes Tolerance.DefaultOffset.Value, so the result is never empty and
    /// passes the non-negative check.
    /// </summary>
    public Extent Intersect(Extent other)
    {
        var x1 = Math.Max(Left, other.Left);
        var y1 = Math.Max(Top, other.Top);

        var x2 = Math.Min(Right, other.Right);
        var y2 = Math.Min(Bottom, other.Bottom);

        var width = x2 - x1;
        if (width.IsLessThanOrEquivalent(0f))
        {
            width = Tolerance.DefaultOffset.Value;
        }

        var height = y2 - y1;
        if (height.IsLessThanOrEquivalent(0f))
        {
            height = Tolerance.DefaultOffset.Value;
        }

        return new Extent(x1, y1, width, height);
    }

    public Extent Inset(float amount)
    {
        var inset = new Vector(amount, amount);
        return Inset(ref inset);
    }

    /// <summary>
    /// Shrinks by amount on each side. Example: a 10x10 extent inset by 3 moves 3 right and down
    /// and becomes 4x4.
    /// </summary>
    public Extent Inset(ref Vector amount)
    {
        var x = amount.X;
        var y = amount.Y;
        // An inset over half the size would give a negative width, so it is cut to just under
        // half: width 10 with inset 6 becomes 5 minus the default offset.
        if (x > (Width / 2f))
        {
            x = (Width / 2) - Tolerance.DefaultOffset.Value;
        }

        if (y > (Height / 2f))
        {
            y = (Height / 2) - Tolerance.DefaultOffset.Value;
        }

        if (!(x.IsEquivalent(amount.X) && y.IsEquivalent(amount.Y)))
        {
            // amount is by ref so the caller receives the inset actually applied after clamping.
            amount = new Vector(x, y);
        }

        var t2 = Translate(amount);
        return new Extent(t2.X, t2.Y, Width - (2 * amount.X), Height - (2 * amount.Y));
    }

    /// <summary>
    /// Per-side inset; amount is updated by ref to the thickness actually applied.
    /// </summary>
    public Extent Inset(ref Thickness amount)
    {
        // When left plus right exceed the width, both are scaled to share Width minus the default
        // offset in their original proportion. Example: Width 10, Left 6, Right 9 give ratio 0.4,
        // so Left ≈ 4 and Right ≈ 6.
        if (amount.Horizontal > Width)
        {
            var ratio = amount.Left / amount.Horizontal;
            var adjusted = Width - Tolerance.DefaultOffset.Value;
            amount = new Thickness(adjusted * ratio, amount.Top, adjusted * (1 - ratio), amount.Bottom);
        }

        if (amount.Vertical > Height)
        {
            var ratio = amount.Top / amount.Vertical;
            var adjusted = Height - Tolerance.DefaultOffset.Value;
            amount = new Thickness(amount.Left, adjusted * ratio, amount.Right, adjusted * (1 - ratio));
        }

        var offset = new Vector(amount.Left, amount.Top);
        var t = Translate(offset);
        amount = new Thickness(offset.X, offset.Y, amount.Right, amount.Bottom);
        return new Extent(t.X, t.Y, Width - amount.Horizontal, Height - amount.Vertical);
    }

    public Extent Translate(Vector offset)
    {
        return new Extent(TopLeft + offset, Size);
    }

    /// <summary>
    /// Applies offset but clamps it so the result stays within constraint on each axis where it
    /// fits; on an axis where this extent is larger than the constraint, that axis's offset becomes
    /// 0. Example: Left 2, offset.X -5, constraint.Left 0 gives x = -2.
    /// </summary>
    public Extent Translate(ref Vector offset, Extent constraint)
    {
        var x = offset.X;
        var y = offset.Y;
        if (Width <= constraint.Width)
        {
            if (Left + offset.X < constraint.Left)
            {
                x = constraint.Left - Left;
            }
            else if (Right + offset.X > constraint.Right)
            {
                x = constraint.Right - Right;
            }
        }
        else
        {
            x = 0f;
        }

        if (Height <= constraint.Height)
        {
            if (Top + offset.Y < constraint.Top)
            {
                y = constraint.Top - Top;
            }
            else if (Bottom + offset.Y > constraint.Bottom)
            {
                y = constraint.Bottom - Bottom;
            }
        }
        else
        {
            y = 0f;
        }

        if (!(x.IsEquivalent(offset.X) && y.IsEquivalent(offset.Y)))
        {
            // offset is by ref so the caller sees the movement actually applied.
            offset = new Vector(x, y);
        }

        return Translate(offset);
    }

    /// <summary>
    /// Object-based IEquivalence entry points; anything that is not an Extent is never equivalent.
    /// </summary>
    bool IEquivalence.IsEquivalent(object other)
    {
        if (other is Extent extent)
        {
            return IsEquivalent(extent);
        }

        return false;
    }

    bool IEquivalence.IsEquivalent(object other, Tolerance tolerance)
    {
        if (other is Extent extent)
        {
            return IsEquivalent(extent, tolerance);
        }

        return false;
    }

    /// <param name="other">Another extent</param>
    /// <returns>Whether these two extents have the same position and size within the default offset tolerance</returns>
    public bool IsEquivalent(Extent other)
    {
        // Compares X, Y, Width and Height, each within a 1e-05 offset tolerance.
        return IsEquivalent(other, Tolerance.Offset(1e-05f));
    }

    public bool IsEquivalent(Extent other, Tolerance tolerance)
    {
        return
            X.IsEquivalent(other.X, tolerance) &&
            Y.IsEquivalent(other.Y, tolerance) &&
            Width.IsEquivalent(other.Width, tolerance) &&
            Height.IsEquivalent(other.Height, tolerance);
    }

    /// <summary>
    /// <seealso cref="OverlapCriteria"/> for other extent.
    /// </summary>
    /// <param name="other">Another extent.</param>
    /// <param name="criteria">Overlap criteria</param>
    /// <returns>Whether this extent overlaps the other extent based on <seealso cref="OverlapCriteria"/></returns>
    public bool IsOverlapping(Extent other, OverlapCriteria criteria = OverlapCriteria.Any)
    {
        return IsOverlapping(other, criteria, Tolerance.Offset(1e-05f));
    }

    /// <summary>
    /// Counts how many corners of this extent lie within other, then tests for axis overlap with
    /// inclusive edges, so extents that share only an edge or a corner still count as touching.
    /// </summary>
    public bool IsOverlapping(Extent other, OverlapCriteria criteria, Tolerance tolerance)
    {
        var inside = 0;
        if (TopLeft.IsWithin(other, tolerance))
        {
            inside++;
        }

        if (TopRight.IsWithin(other, tolerance))
        {
            inside++;
        }

        if (BottomRight.IsWithin(other, tolerance))
        {
            inside++;
        }

        if (BottomLeft.IsWithin(other, tolerance))
        {
            inside++;
        }

        // True when all four corners of this extent lie within other; this is the value the
        // CompletelyInside case returns.
        var completelyOutside = inside == 4;
        var intersectionXaxis = Left <= other.Right && Right >= other.Left;
        var intersectionYaxis = Top <= other.Bottom && Bottom >= other.Top;
        var touching = intersectionXaxis && intersectionYaxis;
        switch (criteria)
        {
            case OverlapCriteria.None:
                return !touching;
            case OverlapCriteria.CompletelyInside:
                return completelyOutside;
            case OverlapCriteria.TouchingBounds:
                // Touching but not wholly inside, for example an extent that crosses one of
                // other's edges.
                return !completelyOutside && touching;
            case OverlapCriteria.Any:
                return touching;
            default:
                // An OverlapCriteria value not handled above goes to Guard.ThrowUnexpected; the
                // false return follows only if that call comes back.
                Guard.ThrowUnexpected();
                return false;
        }
    }

    public bool TryFindScaleOrigin(Extent scaled, out Point scaleOrigin)
    {
        return TryFindScaleOrigin(scaled, out scaleOrigin, Tolerance.Offset(1e-05f));
    }

    /// <summary>
    /// Identical extents match on all four corners, so total is 4 and the method returns false.
    /// </summary>
    public bool TryFindScaleOrigin(Extent scaled, out Point scaleOrigin, Tolerance tolerance)
    {
        // find which points, within the passed in extent, are in the same place as this extent's points.
        // this allows us to figure out which corners of the two extents are the same
        // which then tells us which way the extent was scaled up or down.
        //
        // if it was scaled from Bottom Right, only the BR point would stay in the same place
        // in both extents, known as the "scale origin" in this case.

        var topLeft = TopLeft.IsEquivalent(scaled.TopLeft, tolerance) ? 1 : 0;
        var topRight = TopRight.IsEquivalent(scaled.TopRight, tolerance) ? 1 : 0;
        var bottomRight = BottomRight.IsEquivalent(scaled.BottomRight, tolerance) ? 1 : 0;
        var bottomLeft = BottomLeft.IsEquivalent(scaled.BottomLeft, tolerance) ? 1 : 0;
        var total = topLeft + topRight + bottomRight + bottomLeft;
        if (total == 0 || total > 2)
        {
            // no points are common between the two extents, or way too many matched.
            scaleOrigin = default;
            return false;
        }

        // Exactly one flag is 1 here, so the nested checks end on the corner that did not move.
        if (total == 1)
        {
            // since there is only one matching point, this will give us our scale origin.
            if (topLeft == 1)
            {
                scaleOrigin = TopLeft;
            }
            else
            {
                if (topRight == 1)
                {
                    scaleOrigin = TopRight;
                }
                else
                {
                    if (bottomRight == 1)
                    {
                        scaleOrigin = BottomRight;
                    }
                    else
                    {
                        scaleOrigin = BottomLeft;
                    }
                }
            }

            return true;
        }

        // if 2 points were the same, the other scaled extent would have scaled from the mid point between these two commons points.
        if (topLeft == 1 && topRight == 1)
        {
            scaleOrigin = Point.Average(TopLeft, TopRight);
        }
        else if (topRight == 1 && bottomRight == 1)
        {
            scaleOrigin = Point.Average(TopRight, BottomRight);
        }
        else if (bottomRight == 1 && bottomLeft == 1)
        {
            scaleOrigin = Point.Average(BottomRight, BottomLeft);
        }
        else if (bottomLeft == 1 && topLeft == 1)
        {
            scaleOrigin = Point.Average(BottomLeft, TopLeft);
        }
        else
        {
            scaleOrigin = default;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same "x1,y1 x2,y2" layout as ExtentI.TryParse, read with InvariantCulture so "." is always
    /// the decimal point.
    /// </summary>
    public static bool TryParse(string s, out Extent extent)
    {
        var parts = s?.Split(' ', ',');
        if (parts != null &&
            parts.Length == 4 &&
            float.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var x1) &&
            float.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var y1) &&
            float.TryParse(parts[2], NumberStyles.Any, CultureInfo.InvariantCulture, out var x2) &&
            float.TryParse(parts[3], NumberStyles.Any, CultureInfo.InvariantCulture, out var y2) &&
            float.IsFinite(x1) && float.IsFinite(y1) && float.IsFinite(x2) && float.IsFinite(y2))
        {
            var xMin = Math.Min(x1, x2);
            var xMax = Math.Max(x1, x2);
            var yMin = Math.Min(y1, y2);
            var yMax = Math.Max(y1, y2);
            extent = new Extent(xMin, yMin, xMax - xMin, yMax - yMin);
            return true;
        }

        extent = default;
        return false;
    }

    /// <summary>
    /// Union of all extents. An empty sequence leaves the MaxValue/MinValue starting values in
    /// place, so x2 &lt; x1 and default is returned.
    /// </summary>
    public static Extent GetBounds(IEnumerable<Extent> extents)
    {
        var x1 = float.MaxValue;
        var y1 = float.MaxValue;
        var x2 = float.MinValue;
        var y2 = float.MinValue;

        foreach (var extent in extents)
        {
            if (extent.Left < x1)
            {
                x1 = extent.Left;
            }

            if (extent.Top < y1)
            {
                y1 = extent.Top;
            }

            if (extent.Right > x2)
            {
                x2 = extent.Right;
            }

            if (extent.Bottom > y2)
            {
                y2 = extent.Bottom;
            }
        }

        if (y2 < y1 || x2 < x1)
        {
            return default;
        }

        return new Extent(x1, y1, x2 - x1, y2 - y1);
    }

    /// <summary>
    /// Smallest extent holding every point; a single point gives a zero-size extent at that point,
    /// and an empty sequence gives default.
    /// </summary>
    public static Extent GetBounds(IEnumerable<Point> points)
    {
        var x1 = float.MaxValue;
        var y1 = float.MaxValue;
        var x2 = float.MinValue;
        var y2 = float.MinValue;

        foreach (var point in points)
        {
            if (point.X < x1)
            {
                x1 = point.X;
            }

            if (point.Y < y1)
            {
                y1 = point.Y;
            }

            if (point.X > x2)
            {
                x2 = point.X;
            }

            if (point.Y > y2)
            {
                y2 = point.Y;
            }
        }

        if (y2 < y1 || x2 < x1)
        {
            return default;
        }

        return new Extent(x1, y1, x2 - x1, y2 - y1);
    }

    [JsonIgnore]
    public Point TopLeft { get; }

    [JsonIgnore]
    public Point TopRight => new(Right, Top);

    [JsonIgnore]
    public Point BottomLeft => new(Left, Bottom);

    [JsonIgnore]
    public Point BottomRight => new(Right, Bottom);

    [JsonIgnore]
    public Size Size { get; }

    public float X => TopLeft.X;

    public float Y => TopLeft.Y;

    public float Width => Size.Width;

    public float Height => Size.Height;

    [JsonIgnore]
    public float Top => TopLeft.Y;

    [JsonIgnore]
    public float Bottom => TopLeft.Y + Size.Height;

    [JsonIgnore]
    public float Left => TopLeft.X;

    [JsonIgnore]
    public float Right => TopLeft.X + Size.Width;

    [JsonIgnore]
    public float LargestDimension => Math.Max(Width, Height);

    [JsonIgnore]
    public float SmallestDimension => Math.Min(Width, Height);

    /// <summary>
    /// Square with the smaller side, centered inside this extent: 10x4 at (0,0) gives (3,0,4,4).
    /// </summary>
    [JsonIgnore]
    public Extent LargestInsideSquare
    {
        get
        {
            var d = SmallestDimension;
            return new Extent(X + (Width - d) / 2f, Y + (Height - d) / 2f, d, d);
        }
    }

    [JsonIgnore]
    public IReadOnlyArray<Point> Diagonal => new[] { TopLeft, BottomRight }.AsReadOnlyArray();

    [JsonIgnore]
    public IReadOnlyArray<Point> Points => new[] { TopLeft, TopRight, BottomRight, BottomLeft }.AsReadOnlyArray();

    [JsonIgnore]
    public Aspect Aspect => new(Width, Height);

    [JsonIgnore]
    public Extent Bounds => this;

    /// <summary>The geometric center point of this extent.</summary>
    [JsonIgnore]
    public Point Center => new Point(X + Width / 2f, Y + Height / 2f);

    [JsonIgnore]
    public bool IsValid => TopLeft.IsValid && Size.IsValid;

    [JsonIgnore]
    public bool IsEmpty => Size.IsEmpty;

    /// <summary>The total area covered by the extent.</summary>
    [JsonIgnore]
    public float Area => Size.Area;

    /// <summary>
    /// Starts at MinValue/2 on both axes with size MaxValue, so Right and Bottom come to
    /// MaxValue/2; used as the default constraint in Expand(Aspect).
    /// </summary>
    public static Extent Max => new(float.MinValue / 2, float.MinValue / 2, float.MaxValue, float.MaxValue);
}

/// <summary>
/// Thread-shared list of extents whose Bounds property is rebuilt on each Add; Bounds and Count are
/// only set inside Add and Clear while _syncLock is held.
/// </summary>
public class ExtentCollection : IBounded
{
    private readonly object _syncLock = new();
    private readonly List<Extent> _extents = new();

    public IReadOnlyArray<Extent> GetExtents()
    {
        using var l = TimedLocker.Lock(_syncLock);
        // The result of ToReadOnly is taken while the lock is held.
        return _extents.ToReadOnly();
    }

    public void Add(Extent extent)
    {
        using var l = TimedLocker.Lock(_syncLock, true);

        // The union is recomputed over every stored extent on each Add, with MaxValue/MinValue as
        // starting values. Because the new extent is already in the list, the loop always runs at
        // least once.
        var left = float.MaxValue;
        var top = float.MaxValue;
        var right = float.MinValue;
        var bottom = float.MinValue;

        _extents.Add(extent);
        foreach (var e in _extents)
        {
            if (e.Left < left)
            {
                left = e.Left;
            }

            if (e.Right > right)
            {
                right = e.Right;
            }

            if (e.Top < top)
            {
                top = e.Top;
            }

            if (e.Bottom > bottom)
            {
                bottom = e.Bottom;
            }
        }

        var width = right - left;
        var height = bottom - top;
        Bounds = new Extent(left, top, width, height);
        Count = _extents.Count;
    }

    public void Clear()
    {
        using var l = TimedLocker.Lock(_syncLock, true);
        _extents.Clear();
        // default gives an empty Bounds, so IsEmpty is true again after clearing.
        Bounds = default;
        Count = default;
    }

    public Extent Bounds { get; private set; }

    public bool IsEmpty => Bounds.IsEmpty;

    public float Top => Bounds.Top;

    public float Bottom => Bounds.Bottom;

    public float Left => Bounds.Left;

    public float Right => Bounds.Right;

    public Size Size => Bounds.Size;

    public Point Center => Bounds.Center;

    public Point TopLeft => Bounds.TopLeft;

    public Point TopRight => Bounds.TopRight;

    public Point BottomLeft => Bounds.BottomLeft;

    public Point BottomRight => Bounds.BottomRight;

    public int Count { get; private set; }
}

/*
 * Stores an immutable 2D point with float coordinates. The constructor never rejects input; it
 * sets IsValid to false when either coordinate is NaN or infinite. Every arithmetic method and
 * operator builds its result through that constructor, so validity is worked out again for each
 * new point. Equals, == and GetHashCode compare coordinates exactly, while the IsEquivalent and
 * IsWithin overloads allow a tolerance, with Tolerance.DefaultOffset when none is given. Parse
 * reads the text "x,y" using the invariant culture by default, and TryParseEach applies TryParse
 * to each space-separated token.
 */
using System.Runtime.InteropServices;

namespace OblaRo.Spatial;

/// <summary>
/// A struct representing a point in 2D space.
/// </summary>
public readonly struct Point : IEquivalence, ICanTransform<Point>, IParsable<Point>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Point"/> struct.
    /// </summary>
    /// <param name="x">The x coordinate.</param>
    /// <param name="y">The y coordinate.</param>
    public Point(float x, float y)
    {
        X = x;
        Y = y;
        // Validity is recorded here instead of throwing, so a result such as dividing (1,1) by
        // (0,1) is still built, as (∞,1), and carries IsValid false.
        IsValid = !X.IsNanOrInfinity() && !Y.IsNanOrInfinity();
    }

    public float X { get; }
    public float Y { get; }

    public bool IsValid { get; }

    public override string ToString()
    {
        // Writes each coordinate with at most three decimals in the invariant culture, so
        // (1.23456, 2) becomes "1.235, 2"; Parse reads this back because it splits on the comma
        // and NumberStyles.Any allows the leading space.
        return $"{X.ToStringInvariant("0.###")}, {Y.ToStringInvariant("0.###")}";
    }

    public Point Add(Point other)
    {
        return Translate(other.X, other.Y);
    }

    public Point Subtract(Point other)
    {
        // Subtraction reuses Translate with negated offsets, so (5,5) minus (2,1) is
        // Translate(-2,-1), giving (3,4).
        return Translate(-other.X, -other.Y);
    }

    public Point Negate()
    {
        return new Point(-X, -Y);
    }

    public Point Translate(float xOffset, float yOffset)
    {
        return new Point(X + xOffset, Y + yOffset);
    }

    public Extent Expand(float radius)
    {
        // Builds a square around the point whose side is twice the radius; for (5,5) with radius 2
        // the arguments are (3, 3, 4, 4).
        return new Extent(X - radius, Y - radius, radius * 2, radius * 2);
    }

    public Point Transform(ITransform matrix) => matrix.Transform(this);

    public Point Constrain(Extent extent)
    {
        // The containment test uses the default tolerance, so a point outside the extent by less
        // than that tolerance is returned unchanged rather than clamped.
        if (IsWithin(extent))
        {
            return this;
        }
        // Each axis is clamped on its own, with Left to Right as the x range and Top to Bottom as
        // the y range.
        return new Point(X.Constrain(extent.Left, extent.Right), Y.Constrain(extent.Top, extent.Bottom));
    }

    bool IEquivalence.IsEquivalent(object? other)
    {
        return other is Point point && IsEquivalent(point);
    }

    bool IEquivalence.IsEquivalent(object? other, Tolerance tolerance)
    {
        return other is Point point && IsEquivalent(point, tolerance);
    }

    public bool IsEquivalent(Point other)
    {
        // Unlike ==, this allows a difference of up to the default offset on each axis.
        return IsEquivalent(other, Tolerance.DefaultOffset);
    }

    public bool IsEquivalentToOrigin()
    {
        return IsEquivalent(Point.Origin, Tolerance.DefaultOffset);
    }

    public bool IsEquivalent(Point other, Tolerance tolerance)
    {
        return X.IsEquivalent(other.X, tolerance) && Y.IsEquivalent(other.Y, tolerance);
    }

    public bool IsWithin(Extent extent)
    {
        return IsWithin(extent, Tolerance.DefaultOffset);
    }

    public bool IsWithin(Extent extent, Tolerance tolerance)
    {
        return X.IsBetween(extent.Left, extent.Right, tolerance) && Y.IsBetween(extent.Top, extent.Bottom, tolerance);
    }

    public Point Multiply(Point other)
    {
        return new Point(X * other.X, Y * other.Y);
    }

    public Point Divide(Point divisor)
    {
        return new Point(X / divisor.X, Y / divisor.Y);
    }

    public Size ToSize()
    {
        return new Size(Math.Abs(X), Math.Abs(Y));
    }

    public Vector ToVector()
    {
        return new Vector(X, Y);
    }

    public override int GetHashCode()
    {
        // The hash is built from the exact coordinates, which matches Equals; two points that are
        // only equivalent within a tolerance may still hash differently.
        return X.GetHashCode() - (2 * Y.GetHashCode());
    }

    public override bool Equals(object? obj)
    {
        return obj is Point b && Equals(this, b);
    }

    public static bool Equals(Point x, Point y)
    {
        return x.X.Equals(y.X) && x.Y.Equals(y.Y);
    }

    public static bool operator ==(Point x, Point y)
    {
        return Equals(x, y);
    }

    public static bool operator !=(Point x, Point y)
    {
        return !Equals(x, y);
    }
    
    public static Point Origin { get; } = new Point(0, 0);

    /// <summary>
    /// Null or whitespace input counts as success and yields an empty list; otherwise every token
    /// between single spaces must parse, and one failure gives false with an empty list.
    /// </summary>
    public static bool TryParseEach(string? s, [MaybeNullWhen(false)] out IReadOnlyList<Point> points)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            points = [];
            return true;
        }
        try
        {
            var pointStrings = s.Split(' ');
            var pointList = new List<Point>();
            foreach (var pointString in pointStrings)
            {
                if (TryParse(pointString, out var point))
                {
                    pointList.Add(point);
                }
                else
                {
                    points = [];
                    return false;
                }
            }
            points = pointList;
            return true;
        }
        catch
        {
            // Any exception raised while parsing is caught and reported as failure, with an empty
            // list.
            points = [];
            return false;
        }
    }

    public static bool TryParse([NotNullWhen(true)] string? s, [MaybeNullWhen(false)] out Point result)
    {
        return ParsableHelper.TryParse(s, out result);
    }

    public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out Point result)
    {
        return ParsableHelper.TryParse(s, provider, out result);
    }

    public static Point Parse(string? s, IFormatProvider? provider)
    {
        if (s == null)
        {
            throw new ArgumentNullException(nameof(s), "Cannot parse a null string to a Point.");
        }

        // Exactly one comma is required, so "1,2,3" and "1" throw FormatException; a number that
        // cannot be read also throws, from float.Parse.
        var parts = s.Split(',');
        if (parts.Length != 2)
        {
            throw new FormatException("Invalid format for Point. Expected format: 'x,y'.");
        }

        // With no provider the invariant culture is used, so "1.5,2" parses the same under any
        // current culture.
        provider ??= System.Globalization.CultureInfo.InvariantCulture;

        var x = float.Parse(parts[0], System.Globalization.NumberStyles.Any, provider);
        var y = float.Parse(parts[1], System.Globalization.NumberStyles.Any, provider);

        return new Point(x, y);
    }

    public static Point Average(params Point[] points)
    {
        if (points.Length == 0)
        {
            // An empty input returns default, which is (0,0) with IsValid false, because default
            // skips the constructor.
            return default;
        }
        var sumX = points.Sum(p => p.X);
        var sumY = points.Sum(p => p.Y);
        // Sums each axis and divides by the count; for (0,0) and (4,2) the sums are (4,2), and
        // dividing by 2 gives (2,1).
        return new Point(sumX, sumY) / points.Length;
    }

    public static Point operator -(Point p)
    {
        return p.Negate();
    }

    public static Point operator +(Point p1, Point p2) => p1.Add(p2);

    public static Point operator +(Point p1, Vector p2)
    {
        return new Point(p1.X + p2.X, p1.Y + p2.Y);
    }

    public static Point operator -(Point p1, Vector p2)
    {
        return new Point(p1.X - p2.X, p1.Y - p2.Y);
    }

    /// <summary>
    /// Subtracting two points gives a Vector, while subtracting a Vector from a Point gives a
    /// Point.
    /// </summary>
    public static Vector operator -(Point p1, Point p2)
    {
        return new Vector(p1.X - p2.X, p1.Y - p2.Y);
    }

    public static Point operator /(Point p1, Point p2) => p1.Divide(p2);

    public static Point operator *(Point p1, Point p2) => p1.Multiply(p2);

    /// <summary>
    /// Multiplies component by component: (2,3) times vector (4,5) gives (8,15).
    /// </summary>
    public static Point operator *(Point p1, Vector p2) => new Point(p1.X * p2.X, p1.Y * p2.Y);

    public static Point operator /(Point p1, Vector p2) => new Point(p1.X / p2.X, p1.Y / p2.Y);

    public static Point operator /(Point p1, float divisor)
    {
        return new Point(p1.X / divisor, p1.Y / divisor);
    }

    public static Point operator *(Point p1, float factor)
    {
        return new Point(p1.X * factor, p1.Y * factor);
    }

    /// <summary>
    /// Size requires non-negative values, so the conversion takes absolute values: (-3,4) becomes
    /// 3x4.
    /// </summary>
    public static explicit operator Size(Point point) => point.ToSize();

    public static explicit operator Vector(Point point) => point.ToVector();
}

public static class PointExtensions
{
    public static ImmutableArray<Point> Transform(this ImmutableArray<Point> points, ITransform transform)
    {
        // Transforms every point into a new array, and AsImmutableArray wraps that array directly
        // instead of copying it.
        return ImmutableCollectionsMarshal.AsImmutableArray(points.Select(p => p.Transform(transform)).ToArray());
    }
}

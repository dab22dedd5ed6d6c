/*
 * Immutable 2D float vector used as a displacement or size. The constructor precomputes Aspect,
 * Length and the larger and smaller component, so each new Vector from an operator or method gets
 * them recomputed. Operators work per component; Transform applies a matrix while cancelling its
 * translation, and TryParse reads the "X,Y" text ToString writes.
 */
using OblaRo.Extensions;
using System;
using System.Globalization;

namespace OblaRo.Spatial;

public readonly struct Vector : ICanTransform<Vector>, IEquivalence {
    public Vector(float xy) : this(xy, xy) {
    }

    public Vector(float x, float y) {
        X = x;
        Y = y;
        Aspect = new Aspect(X, Y);
        // Euclidean length, so (3,4) gives 5.
        Length = (float) Math.Sqrt(X * X + Y * Y);

        // Compares signed values, not magnitudes: (-5,2) gives largest 2 and smallest -5; equal
        // components both land in the else branch with the same value.
        if (x > y) {
            LargestDimension = x;
            SmallestDimension = y;
        } else {
            LargestDimension = y;
            SmallestDimension = x;
        }
    }

    public VectorI ToVectorI() => new(X.ToInt32(), Y.ToInt32());

    public override string ToString() => $"{X.ToStringInvariant("0.####")},{Y.ToStringInvariant("0.####")}";

    /// <summary>
    /// Subtracting the transformed origin removes the matrix's translation, leaving only its linear
    /// part; a pure shift by (10,0) maps (3,4) to (13,4), minus (10,0), back to (3,4).
    /// </summary>
    public Vector Transform(ITransform matrix) => matrix.Transform(X, Y) - matrix.Transform(0, 0);

    public Vector Translate(float xOffset, float yOffset) => new(X + xOffset, Y + yOffset);

    bool IEquivalence.IsEquivalent(object other) {
        if (other is Vector vector)
            return IsEquivalent(vector);

        return false;
    }

    bool IEquivalence.IsEquivalent(object other, Tolerance tolerance) {
        if (other is Vector vector)
            return IsEquivalent(vector, tolerance);

        return false;
    }

    public bool IsEquivalent(Vector other) => IsEquivalent(other, Tolerance.DefaultOffset);

    /// <summary>
    /// Each component is compared separately against the tolerance, not the distance between the
    /// vectors.
    /// </summary>
    public bool IsEquivalent(Vector other, Tolerance tolerance) => X.IsEquivalent(other.X, tolerance) && Y.IsEquivalent(other.Y, tolerance);

    public bool IsEquivalentToZeroVector() => IsEquivalentToZeroVector(Tolerance.DefaultOffset);

    public bool IsEquivalentToZeroVector(Tolerance tolerance) => X.IsEquivalent(0, tolerance) && Y.IsEquivalent(0, tolerance);

    public bool IsNaN() => float.IsNaN(X) || float.IsNaN(Y);

    public bool IsInfinity() => float.IsInfinity(X) || float.IsInfinity(Y);

    /// <summary>
    /// Return a size using absolute values.
    /// </summary>
    public Size ToSize() => new(Math.Abs(X), Math.Abs(Y));

    public Point ToPoint() => new(X, Y);

    public Vector ToAbsolute() => new(Math.Abs(X), Math.Abs(Y));

    /// <summary>
    /// The minimum is checked first, so with one component below minXY and another above maxXY only
    /// the minimum is enforced. With maintainAspect (2,8) and minXY 4 scale to (4,16), which can
    /// exceed maxXY; without it only the low component rises, giving (4,8).
    /// </summary>
    public Vector Constrain(float minXY, float maxXY, bool maintainAspect = false) {
        if (SmallestDimension < minXY)
            return maintainAspect ? this * minXY / SmallestDimension : new Vector(X < minXY ? minXY : X, Y < minXY ? minXY : Y);

        // With maxXY 15, (10,20) becomes (7.5,15) keeping aspect, or (10,15) when clamped.
        if (LargestDimension > maxXY)
            return maintainAspect ? this * maxXY / LargestDimension : new Vector(X > maxXY ? maxXY : X, Y > maxXY ? maxXY : Y);

        return this;
    }

    /// <summary>
    /// Cross product between two vectors.
    /// </summary>
    public float Cross(Vector other) => X * other.Y - Y * other.X;

    /// <summary>
    /// Dot product between two vectors.
    /// </summary>
    public float Dot(Vector other) => X * other.X + Y * other.Y;

    /// <summary>
    /// Cosine and sine give a unit-length vector, so π/2 radians gives about (0,1); invertDirection
    /// negates both parts.
    /// </summary>
    public static Vector FromAngle(Angle angleClockwiseFromEast, bool invertDirection = false) {
        var x = Math.Cos(angleClockwiseFromEast.Radians);
        var y = Math.Sin(angleClockwiseFromEast.Radians);

        if (invertDirection) {
            x *= -1;
            y *= -1;
        }

        return new Vector((float)x, (float)y);
    }

    /// <summary> Parse String representation of a vector in the form, "X,Y". </summary>
    public static bool TryParse(string s, out Vector vector) {
        // Splitting on space and comma accepts "1,2" or "1 2", but "1, 2" yields three pieces, one
        // empty, and fails the count check; a null string fails too.
        var splitted = s?.Split(' ', ',');

        // The finiteness check rejects text such as NaN or Infinity that the float parse accepts.
        if (splitted != null && 2 == splitted.Length
                             && float.TryParse(splitted[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var x)
                             && float.TryParse(splitted[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var y)
                             && float.IsFinite(x) && float.IsFinite(y)) {
            vector = new Vector(x, y);
            return true;
        }

        vector = default;
        return false;
    }

    public static Vector Zero => new(0, 0);

    public static Vector operator -(Vector vector) => new(-vector.X, -vector.Y);

    public static Vector operator -(Vector p1, Vector p2) => new(p1.X - p2.X, p1.Y - p2.Y);

    public static explicit operator Size(Vector vector) => vector.ToSize();

    public static explicit operator Point(Vector vector) => vector.ToPoint();

    public static Vector operator +(Vector p1, Vector p2) => new(p1.X + p2.X, p1.Y + p2.Y);

    public static Vector operator *(Vector vector, float scalar) => new(vector.X * scalar, vector.Y * scalar);

    public static Vector operator *(Vector vector, Size size) => new(vector.X * size.Width, vector.Y * size.Height);

    public static Vector operator *(float scalar, Vector vector) => new(vector.X * scalar, vector.Y * scalar);

    public static Vector operator *(Vector v1, Vector v2) => new(v1.X * v2.X, v1.Y * v2.Y);

    public static Vector operator /(Vector vector, float scalar) => new(vector.X / scalar, vector.Y / scalar);

    /// <summary>
    /// Divides the scalar by each component, so 1 / (2,4) gives (0.5,0.25).
    /// </summary>
    public static Vector operator /(float scalar, Vector vector) => new(scalar / vector.X, scalar / vector.Y);

    public static Vector operator /(Vector v1, Vector v2) => new(v1.X / v2.X, v1.Y / v2.Y);

    public float X { get; }

    public float Y { get; }

    public Aspect Aspect { get; }

    public float Length { get; }

    public float LargestDimension { get; }

    public float SmallestDimension { get; }
}

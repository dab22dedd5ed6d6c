using OblaRo.Extensions;

namespace OblaRo.Spatial;

/// <summary>
/// A struct representing a point in 2D space.
/// </summary>
/// <param name="x">The x coordinate.</param>
/// <param name="y">The y coordinate.</param>
public readonly struct PointI(int x, int y) : IEquivalence
{
    /// <summary>
    /// X and Y hold the constructor arguments unchanged; any int pair is accepted, and nothing here
    /// is validated.
    /// </summary>
    public int X { get; } = x;
    public int Y { get; } = y; 

    /// <summary>
    /// Converts to an equivalent <see cref="VectorI"/> with the same values.
    /// </summary>
    /// <returns>The resulting Vector.</returns>
    public VectorI ToVectorI() => new(X, Y);

    /// <summary>
    /// Converts to an equivalent <see cref="Vector"/> with the same values.
    /// </summary>
    /// <returns>The resulting Vector.</returns>
    public Vector ToVector() => new(X, Y);

    /// <inheritdoc />
    public override string ToString() => $"{X},{Y}";

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        // Only a boxed PointI can be equal; a Point with the same coordinates is not.
        if (obj is PointI p)
        {
            // Equal points always hash alike, because the hash uses only X and Y. Swapped points
            // such as (1,2) and (2,1) share hash 5 but are not equal.
            return p.X == X && p.Y == Y;
        }
        return false;
    }

    /// <inheritdoc />
    public override int GetHashCode() => X + Y + (X * Y);

    /// <inheritdoc />
    public bool IsEquivalent(object? other) => IsEquivalent(other, Tolerance.None);

    /// <inheritdoc />
    public bool IsEquivalent(object? other, Tolerance tolerance)
    {
        // Any other type, including null or a Point, is never equivalent.
        return other is PointI p 
            && X.IsEquivalent(p.X, tolerance) 
            && Y.IsEquivalent(p.Y, tolerance);
    }

    /// <summary>
    /// Tests whether two <see cref="PointI" /> values (<paramref name="x" /> and <paramref name="y" />) are logically equal.
    /// </summary>
    /// <param name="x">The first <see cref="PointI" /> to test</param>
    /// <param name="y">The second <see cref="PointI" /> to test</param>
    /// <returns>`true` if <paramref name="x" /> is logically equal to <paramref name="y" />; otherwise, `false`.</returns>
    public static bool operator ==(PointI x, PointI y) => (x.X == y.X) && (x.Y == y.Y);

    /// <summary>
    /// Tests whether two <see cref="PointI" /> values (<paramref name="x" /> and <paramref name="y" />) are logically inequal.
    /// </summary>
    /// <param name="x">The first <see cref="PointI" /> to test</param>
    /// <param name="y">The second <see cref="PointI" /> to test</param>
    /// <returns>`false` if <paramref name="x" /> is logically equal to <paramref name="y" />; otherwise, `true`.</returns>
    public static bool operator !=(PointI x, PointI y) => !(x.X == y.X && x.Y == y.Y);
}

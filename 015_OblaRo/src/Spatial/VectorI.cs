namespace OblaRo.Spatial;

/// <summary>
/// A struct representing an integer x and y vector.
/// </summary>
public readonly struct VectorI
{
    /// <summary>
    /// Initializes a new instance of the <see cref="VectorI"/> struct.
    /// </summary>
    /// <param name="x">The x value.</param>
    /// <param name="y">The y value.</param>
    public VectorI(int x, int y)
    {
        // Any int pair is accepted. In an unchecked context, negating int.MinValue overflows and
        // leaves it unchanged.
        X = x;
        Y = y;
    }

    /// <summary>
    /// Gets the x value.
    /// </summary>
    public int X { get; }

    /// <summary>
    /// Gets the y value.
    /// </summary>
    public int Y { get; }

    /// <summary>
    /// Converts the specified vector to its negated counterpart.
    /// </summary>
    /// <param name="vector">The vector to use.</param>
    /// <returns>The negated vector.</returns>
    public static VectorI operator -(VectorI vector) => new VectorI(-vector.X, -vector.Y);
}

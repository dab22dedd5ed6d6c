namespace OblaRo.Drawing.Shapes;

using Spatial;

/// <summary>
/// Descibes a freeform shape that is a list of points of which the <see cref="Shape.BoundingRect"/> always encompasses <see cref="Shape.Diagonal"/>.
/// </summary>
/// <typeparam name="TSelf">The type of shape.</typeparam>
public abstract class FreeformShape<TSelf> : FreeformShape, ICanClone<TSelf>
    where TSelf : FreeformShape<TSelf>, new()
{
    /// <summary>
    /// Initializes a new instance of the <see cref="FreeformShape{TSelf}"/> class.
    /// </summary>
    protected FreeformShape()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FreeformShape{TSelf}"/> class.
    /// </summary>
    /// <param name="point1">The first point for the shape.</param>
    /// <param name="point2">The second point for the shape.</param>
    protected FreeformShape(Point point1, Point point2)
        : base([point1, point2])
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FreeformShape{TSelf}"/> class.
    /// </summary>
    /// <param name="points">The points that make up the shape.</param>
    protected FreeformShape(IReadOnlyArray<Point> points)
        : base(points)
    {
    }

    /// <summary>
    /// Creates a new instance of a <see cref="Shape"/> with the same runtime type without any mutable state.
    /// </summary>
    /// <returns>A new instance of a <see cref="Shape"/> with the same runtime type without any mutable state.</returns>
    public override Shape CloneEmpty() => new TSelf();

    /// <summary>
    /// The cast assumes Clone returns an instance of TSelf. If it does not, an InvalidCastException
    /// is thrown.
    /// </summary>
    TSelf ICanClone<TSelf>.Clone(bool deepCopy) => (TSelf)this.Clone(deepCopy);
}

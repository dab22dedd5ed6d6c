namespace OblaRo.Drawing.Shapes;

using Collections;
using Extensions;
using Spatial;

/// <summary>
/// Describes a line that runs between two <see cref="Point" /> instances.
/// </summary>
public class Line : Shape<Line>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Line"/> class.
    /// </summary>
    public Line()
        : this(default, default)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Line"/> class.
    /// </summary>
    /// <param name="head">The head of the line.</param>
    /// <param name="tail">The tail of the line.</param>
    public Line(Point head, Point tail)
        : base([head, tail])
    {
    }

    /// <summary>
    /// Gets a value indicating whether this shape is empty.
    /// </summary>
    /// <remarks>
    /// This is typically whether a given shape has an area or some other property that could be used to denote a shape which will not
    /// draw anything when presented.
    /// </remarks>
    /// <value>
    ///   <c>True</c> if this shape is empty; otherwise, <c>False</c>.
    /// </value>
    public override bool IsEmpty => this.ToVector().Length.IsEquivalent(0);

    /// <summary>
    /// Gets or sets the head of the <see cref="Line"/>.
    /// </summary>
    /// <value>
    /// The head point.
    /// </value>
    public Point Head
    {
        // Head is point 0 and Tail is point 1. MaxCount limits a line to these two.
        get => this[0];
        set => this[0] = value;
    }

    /// <summary>
    /// Gets or sets the tail of the <see cref="Line"/>.
    /// </summary>
    /// <value>
    /// The tail point.
    /// </value>
    public Point Tail
    {
        get => this[1];
        set => this[1] = value;
    }

    /// <summary>
    /// Gets or sets the point at the specified index.
    /// </summary>
    /// <value>
    /// The point.
    /// </value>
    public new Point this[int index]
    {
        get => base[index];
        set => base[index] = value;
    }

    /// <summary>
    /// Gets the maximum number of points allowable.
    /// </summary>
    /// <value>The maximum number of points allowable.</value>
    protected override int MaxCount => 2;

    /// <inheritdoc/>
    public override bool FitWithinBounds(Extent bounds, bool maintainAspectRatio = false)
    {
        // A zero-length line has nothing to scale, so it is set to the diagonal of non-empty
        // bounds. This gives it Head at one corner and Tail at the opposite one.
        if (this.IsEmpty && !bounds.IsEmpty) {
            return this.SetPoints(bounds.Diagonal);
        }

        // A line with length, or empty bounds, uses the base fitting.
        return base.FitWithinBounds(bounds, maintainAspectRatio);
    }

    /// <summary>
    /// Converts this <see cref="Line" /> to a <see cref="Vector"/>.
    /// </summary>
    /// <returns>This <see cref="Line" /> as a <see cref="Vector"/>.</returns>
    public Vector ToVector() => this.Tail - this.Head;
}

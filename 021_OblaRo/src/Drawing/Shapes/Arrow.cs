namespace OblaRo.Drawing.Shapes;

using System;
using System.Globalization;
using Collections;
using Data;
using Extensions;
using Spatial;

/// <summary>
/// Describes the size of the arrowhead generated when converting the outline of an <see cref="Arrow"/> to a <see cref="Polygon"/>.
/// </summary>
/// <param name="widthScale">Ratio from stroke thickness to width of arrowhead.</param>
/// <param name="lengthScale">Ratio from stroke thickness to length of arrowhead.</param>
/// <param name="indent">Ratio from length of arrowhead to how far the arrowhead nob is indented.</param>
/// <param name="maxLengthPercent">Maximum percentage of the total length that the arrowhead will occupy.</param>
public readonly struct Arrowhead(float widthScale, float lengthScale, float indent, float maxLengthPercent)
{
    /// <summary>
    /// Gets a default <see cref="Arrowhead"/> that was determined to be a good generic value.
    /// </summary>
    /// <value>The default value.</value>
    public static Arrowhead Default => new(2, 4, .2f, .4f);

    /// <summary>
    /// Gets the ratio from length of arrowhead to how far the arrowhead nob is indented.
    /// </summary>
    /// <value>The ratio.</value>
    public float IndentRatio { get; } = indent;

    /// <summary>
    /// Gets the ratio from stroke thickness to width of arrowhead.
    /// </summary>
    /// <value>The scalar.</value>
    public float WidthScale { get; } = widthScale;

    /// <summary>
    /// Gets the ratio from stroke thickness to length of arrowhead.
    /// </summary>
    /// <value>The scalar.</value>
    public float LengthScale { get; } = lengthScale;

    /// <summary>
    /// Gets the maximum percent of the total length that the arrowhead may occupy.
    /// </summary>
    /// <value>The percentage.</value>
    public float MaxLengthPercent { get; } = maxLengthPercent;

    /// <summary>
    /// Returns a string representation of this instance.
    /// </summary>
    /// <returns>A <see cref="string"/> describing this arrowhead.</returns>
    public override string ToString() => $"{this.WidthScale.ToStringInvariant()}x{this.LengthScale.ToStringInvariant()} {this.IndentRatio.ToStringInvariant()} {this.MaxLengthPercent.ToStringInvariant()}";

    /// <summary>
    /// Tries to parse the given string into an <see cref="Arrowhead"/>, and returns a value indicating whether the conversion succeeded.
    /// </summary>
    /// <param name="s">String containing the value to convert.</param>
    /// <param name="value">The <see cref="Arrowhead"/> that was parsed.</param>
    /// <returns>
    ///   <c>True</c> if s was converted successfully; otherwise, <c>False</c>.
    /// </returns>
    public static bool TryParse(string s, out Arrowhead value)
    {
        // Separators match the ToString format, so "2x4 0.2 0.4" splits into four parts. A null
        // string yields null parts and fails. Repeated or mixed separators such as ", " leave
        // empty parts, so the count check rejects them.
        var parts = s?.Split([' ', ',', 'x']);
        if (parts is { Length: 4 }
            && float.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var width)
            && float.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var length)
            && float.TryParse(parts[2], NumberStyles.Any, CultureInfo.InvariantCulture, out var indent)
            && float.TryParse(parts[3], NumberStyles.Any, CultureInfo.InvariantCulture, out var maxLengthPercent)) {
            value = new Arrowhead(width, length, indent, maxLengthPercent);
            return true;
        }

        // On failure the out value is Default rather than a zeroed struct, so callers can use it
        // even without checking the result.
        value = Default;
        return false;
    }
}

/// <summary>
/// Describes a line with an arrowhead at its head.
/// </summary>
public class Arrow : Line
{
    /// <summary>
    /// Holds a zeroed struct until the constructor assigns Default.
    /// </summary>
    private Arrowhead _arrowhead;

    /// <summary>
    /// Initializes a new instance of the <see cref="Arrow"/> class.
    /// </summary>
    public Arrow()
        : this(default, default)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Arrow"/> class.
    /// </summary>
    /// <param name="head">The head of the arrow.</param>
    /// <param name="tail">The tail of the arrow.</param>
    public Arrow(Point head, Point tail)
        : base(head, tail)
    {
        // Assigned through the property, so the initial value goes through the same Notifier path
        // as later changes.
        this.Arrowhead = Drawing.Shapes.Arrowhead.Default;
    }

    /// <summary>
    /// Gets or sets the <see cref="Drawing.Shapes.Arrowhead"/> used to render the arrow head.
    /// </summary>
    /// <value>
    /// The <see cref="Drawing.Shapes.Arrowhead"/> used to render the arrow head.
    /// </value>
    public Arrowhead Arrowhead
    {
        get => this._arrowhead;
        set => this.Notifier.SetProperty(ref this._arrowhead, value);
    }

    /// <summary>
    /// Creates a new instance of a <see cref="Shape"/> with the same runtime type without any mutable state.
    /// </summary>
    /// <returns>A new instance of a <see cref="Shape"/> with the same runtime type without any mutable state.</returns>
    public override Shape CloneEmpty() => new Arrow();

    /// <summary>
    /// Returns a <see cref="Polygon"/> that describes the outline of this <see cref="Arrow"/>.
    /// </summary>
    /// <remarks>
    /// References:
    ///  - https://math.stackexchange.com/a/3939668/107348
    /// </remarks>
    /// <param name="strokeThickness">The stroke thickness of the arrow's outline.</param>
    /// <returns>A <see cref="Polygon"/> that describes the outline of this <see cref="Arrow"/>.</returns>
    public FreeformShape ToOutline(float strokeThickness)
    {
        // A zero-length line would divide by zero when normalizing, so an empty Polygon is
        // returned instead.
        if (this.IsEmpty) {
            return new Polygon();
        }

        var arrowhead = this.Arrowhead;
        // The vector runs from Head to Tail, so the arrowhead is built at Head and points away
        // from the shaft.
        var diff = this.ToVector();
        var length = diff.Length;
        var direction = new Vector(diff.X / length, diff.Y / length);
        // The direction rotated by 90 degrees, still unit length, used to offset the barbs
        // sideways.
        var normal = new Vector(-direction.Y, direction.X);

        // Both scales are clamped to at least 1, so the head is never shorter or narrower than the
        // stroke. With stroke 3 and Default, length is 12 and width is 6.
        var headLength = strokeThickness * Math.Max(1, arrowhead.LengthScale);
        var headWidth = strokeThickness * Math.Max(1, arrowhead.WidthScale);
        // The percent is capped at 1, so the head never exceeds the line. A 20-long line with 0.4
        // allows at most 8.
        var maxHeadLength = length * Math.Min(1, arrowhead.MaxLengthPercent);
        // Shrinking keeps the head's proportions. Length 12 capped at 8 gives a ratio of 2/3, so
        // width 6 becomes 4.
        if (maxHeadLength < headLength) {
            // adjust the width to match length
            var ratio = maxHeadLength / headLength;
            headWidth *= ratio;
            headLength = maxHeadLength;
        }

        // Each barb is offset by headWidth along the normal, on opposite sides.
        var halfWidthDirection = normal * headWidth;
        var lengthDirection = direction * headLength;
        // The notch sits IndentRatio of the head length back toward the tip. With length 8 and 0.2
        // it lies 6.4 from Head.
        var lengthDirectionIndented = lengthDirection * (1 - arrowhead.IndentRatio);
        // Vertex order is tip, barb, notch, out to Tail and back to the notch, then the other
        // barb. The shaft is traced both ways along one line, and the duplicated vertices are
        // kept.
        return new Polygon((IReadOnlyArray<Point>)[
            this.Head,
            this.Head + lengthDirection + halfWidthDirection,
            this.Head + lengthDirectionIndented,
            this.Head + lengthDirectionIndented,
            this.Tail,
            this.Tail,
            this.Head + lengthDirectionIndented,
            this.Head + lengthDirectionIndented,
            this.Head + lengthDirection - halfWidthDirection
        ]);
    }

    /// <inheritdoc/>
    protected override void FillSerializableFields(IDataFields fields)
    {
        // Base fields are registered first. "Arrowhead" is the field name under which the value is
        // read and written.
        base.FillSerializableFields(fields);
        fields.ForType<Arrow>().Add(
            "Arrowhead",
            static r => r.Arrowhead,
            static (r, v) => r.Arrowhead = v);
    }
}

namespace OblaRo.Dto.Drawing;

using OblaRo.Drawing.Shapes;
using Rectangle = OblaRo.Drawing.Shapes.Rectangle;

/// <summary>
/// A data transfer object in support of a <see cref="Shape" />
/// </summary>
public class ShapeDto : CreateableDto<Shape>
{
	/// <summary>
	/// Initializes a new instance of the <see cref="ShapeDto"/> class.
	/// </summary>
	public ShapeDto() { }

	/// <summary>
	/// Initializes a new instance of the <see cref="ShapeDto"/> class.
	/// </summary>
	/// <param name="shape">
	/// the <see cref="Shape"/> to create this DTO from
	/// </param>
	public ShapeDto(Shape shape) : base(shape)
	{
		if (shape is Rectangle rect)
		{
			// An empty corner radius is left out of the record, so CopyTo leaves the destination's
			// existing radius in place.
			if (!rect.CornerRadius.IsEmpty)
			{
				this.CornerRadius = Dto.Create(rect.CornerRadius);
			}
		}
		// An Svg keeps its raw path data and bounds instead of a point list, so Path holds
		// different content depending on the shape type.
		if (shape is Svg svg)
		{
			this.ViewBox = Dto.Create(svg.Bounds);
			this.Path = svg.Data;
		}
		else
		{
			// Each point is written as "x,y" with up to three decimals in the invariant culture,
			// joined by single spaces. For example, (1.23456, 2) becomes "1.235,2". Rounding to
			// three places loses finer precision on a round trip.
			this.Path = String.Join(" ", shape.Points.Select((p, i) => $"{p.X.ToStringInvariant("0.###")},{p.Y.ToStringInvariant("0.###")}"));
		}
	}

	/// <inheritdoc />
	public override void CopyTo(Shape destination, Boolean deepCopy = false)
	{
		// An Svg's Path may not parse as points. In that case the points are left untouched and
		// only the Svg branch below applies the data.
		if (Point.TryParseEach(Path, out var p))
		{
			destination.SetPoints(p);
		}

		if (destination is Rectangle r && this.CornerRadius.TryGetValue(out var cornerRadius))
		{
			r.CornerRadius = cornerRadius;
		}

		if (destination is Svg s)
		{
			s.Data = this.Path;
			if (this.ViewBox.TryGetValue(out var extent))
			{
				s.SetBounds(extent.Bounds);
			}
		}
	}

	/// <inheritdoc />
	public override Type GetAssociatedType()
	{
		// This rewrites Type on the record itself before resolving it, so records saved with the
		// legacy name load as the newer class.
		if (this.Type == "TextShape")
		{
			// In the old format, this was represented by a shape property - new format makes it a distinct shape class			
			this.Type = "TextBoundary";
		}

		return base.GetAssociatedType();
	}

	/// <summary>
	/// Gets or sets the path for a spline
	/// </summary>
	public String Path { get; set; }

	/// <summary>
	/// Gets or sets this rectangle's corner radius
	/// </summary>
	public ValueDto<Size>? CornerRadius { get; set; }

	/// <summary>
	/// Gets or sets the bounds of the &lt;view-box&gt; tag in [0.0.1.0] coordinates
	/// </summary>
	public ValueDto<Extent>? ViewBox { get; set; }
}

using OblaRo.Drawing;
namespace OblaRo.Dto.Drawing;

using System.Xml.Serialization;
using Stroke = OblaRo.Drawing.Stroke;

/// <summary>
/// A data transfer object in support of a <see cref="Stroke" />
/// </summary>
[XmlType("Stroke")]
public class StrokeDto : CreateableDto<Stroke>
{
	/// <summary>
	/// Initializes a new instance of the <see cref="StrokeDto"/> class.
	/// </summary>
	public StrokeDto()
	{ }

	/// <summary>
	/// Initializes a new instance of the <see cref="StrokeDto"/> class.
	/// </summary>
	/// <param name="source">
	/// the source stroke
	/// </param>
	public StrokeDto(Stroke source) : base(source)
	{
		this.Brush = new BrushDto(source.Brush);
		this.Style = source.JointStyle;
		this.Thickness = Dto.Create(source.Thickness);
		// Type is cleared, which means a stroke record never names a concrete type to resolve on
		// load.
		this.Type = null;
	}

	/// <inheritdoc />
	public override void CopyTo(Stroke destination, Boolean deepCopy = false)
	{
		// The brush and thickness are only assigned when present. The joint style is always
		// overwritten, and a record without one gets the enum default.
		if (this.Brush.TryCreate(out var brush))
		{
			destination.Brush = brush;
		}

		destination.JointStyle = this.Style;

		if (this.Thickness.TryGetValue(out var thickness))
		{
			destination.Thickness = thickness;
		}
	}

	/// <summary>
	/// Gets or sets the brush
	/// </summary>
	public BrushDto Brush { get; set; }

	/// <summary>
	/// Gets or sets the joint style
	/// </summary>
	public StrokeJointStyle Style { get; set; }

	/// <summary>
	/// Gets or sets the thickness
	/// </summary>
	public ValueDto<Single>? Thickness { get; set; }
}

namespace OblaRo.Dto.Drawing;

using System.Xml.Serialization;
using Stamp = OblaRo.Drawing.Stamp;

/// <summary>
/// A data transfer object in support of a <see cref="Stamp" />
/// </summary>
[XmlType("Stamp")]
public class StampDto : CreateableDto<Stamp>
{
	/// <summary>
	/// Initializes a new instance of the <see cref="StampDto"/> class.
	/// </summary>
	public StampDto()
	{ }

	/// <summary>
	/// Initializes a new instance of the <see cref="StampDto"/> class.
	/// </summary>
	/// <param name="source">
	/// the source stamp
	/// </param>
	public StampDto(Stamp source) :
		this()
	{
		// Data is copied through unchanged. Fill is always wrapped, even when it is null, and
		// CopyTo only assigns it when TryCreate succeeds.
		this.Data = source.Data;
		this.Fill = new BrushDto(source.Fill);
	}

	/// <inheritdoc />
	public override void CopyTo(Stamp destination, Boolean deepCopy = false)
	{
		destination.Data = this.Data;

		// If the fill cannot be built, the destination keeps its current fill rather than being
		// cleared.
		if (this.Fill.TryCreate(out var brush))
		{
			destination.Fill = brush;
		}
	}

	/// <summary>
	/// Gets or sets the data
	/// </summary>
	public String Data { get; set; }

	/// <summary>
	/// Gets or sets the fill
	/// </summary>
	public BrushDto Fill { get; set; }
}

using OblaRo.Drawing;

namespace OblaRo.Dto.Drawing;

using Style = OblaRo.Drawing.Style;

/// <summary>
/// A data transfer object in support of a <see cref="Style" />
/// </summary>
public class StyleDto : CreateableDto<Style>
{
	/// <summary>
	/// Initializes a new instance of the <see cref="StyleDto"/> class.
	/// </summary>
	public StyleDto() : base("Style")
	{ }

	/// <summary>
	/// Initializes a new instance of the <see cref="StyleDto" /> class.
	/// </summary>
	/// <param name="style">
	/// the <see cref="Style" />
	/// </param>
	public StyleDto(Style style) : base(style, "Style")
	{
		// A style may match several of these checks at once, so each one is tested on its own. A
		// null fill or stroke is left out of the record.
		if (style is FilledStyle filledStyle)
		{
			var fill = filledStyle.Fill;
			if (fill != null)
			{
				this.Fill = new BrushDto(fill);
			}
		}

		if (style is StrokedStyle strokedStyle)
		{
			var stroke = strokedStyle.Stroke;
			if (stroke != null)
			{
				this.Stroke = new StrokeDto(stroke);
			}
		}

		if (style is TextStyle textStyle)
		{
			// Every text format value is written, even when it is a default.
			this.FontFamily = Dto.Create(textStyle.Format.FontFamily, false);
			this.FontSize = Dto.Create(textStyle.Format.FontSize);
			this.Weight = Dto.Create(textStyle.Format.Weight);
			this.IsItalicized = Dto.Create(textStyle.Format.IsItalic);
			this.IsStrikeThrough = Dto.Create(textStyle.Format.IsStrikeThrough);
			this.IsUnderlined = Dto.Create(textStyle.Format.IsUnderlined);
			this.Alignment = Dto.Create(textStyle.Format.Alignment);
		}

		// Opacity and blend mode are written only when they differ from fully opaque or Normal.
		// When absent on load, the destination keeps its current values.
		if (style.Opacity < 1f)
			this.Opacity = Dto.Create(style.Opacity);
		this.BlendMode = style.BlendMode != OblaRo.Drawing.BlendMode.Normal ? Dto.Create(style.BlendMode) : null;
	}

	/// <inheritdoc />
	public override void CopyTo(Style destination, Boolean deepCopy = false)
	{
		if (destination is FilledStyle filledStyle && this.Fill.TryCreate(out var brush))
		{
			filledStyle.Fill = brush;
		}
		if (destination is StrokedStyle strokedStyle && this.Stroke.TryCreate(out var stroke))
		{
			strokedStyle.Stroke = stroke;
		}
		if (destination is TextStyle textStyle)
		{
			if (this.FontFamily.TryGetValue(out var fontFamily))
			{
				textStyle.Format.FontFamily = fontFamily;
			}

			if (this.FontSize.TryGetValue(out var fontSize))
			{
				textStyle.Format.FontSize = fontSize;
			}

			// Weight takes priority. IsBold is read only as a fallback for records that have no
			// Weight: true maps to Bold and false maps to Normal.
			if (this.Weight.TryGetValue(out var weight))
			{
				textStyle.Format.Weight = weight;
			}
			else
            {
				if (this.IsBold.TryGetValue(out var isBold))
				{
					textStyle.Format.Weight = isBold ? TextWeight.Bold : TextWeight.Normal;
				}
            }

			if (this.IsItalicized.TryGetValue(out var isItalic))
			{
				textStyle.Format.IsItalic = isItalic;
			}

			if (this.IsStrikeThrough.TryGetValue(out var isStrikeThrough))
			{
				textStyle.Format.IsStrikeThrough = isStrikeThrough;
			}

			if (this.IsUnderlined.TryGetValue(out var isUnderlined))
			{
				textStyle.Format.IsUnderlined = isUnderlined;
			}

			if (this.Alignment.TryGetValue(out var alignment))
			{
				textStyle.Format.Alignment = alignment;
			}
		}
		if (this.Opacity.TryGetValue(out var opacity))
		{
			destination.Opacity = opacity;
		}

		if (this.BlendMode.TryGetValue(out var blendMode))
		{
			destination.BlendMode = blendMode;
		}
	}

	/// <summary>
	/// Gets or sets the opacity
	/// </summary>
	public ValueDto<Single>? Opacity { get; set; }

	/// <summary>
	/// Gets or sets the BlendMode
	/// </summary>
	public ValueDto<BlendMode>? BlendMode { get; set; }

	/// <summary>
	/// Gets or sets the fill
	/// </summary>
	public BrushDto? Fill { get; set; }

	/// <summary>
	/// Gets or sets the stroke
	/// </summary>
	public StrokeDto? Stroke { get; set; }

	/// <summary>
	/// Gets or sets the font family
	/// </summary>
	public StringDto? FontFamily { get; set; }

	/// <summary>
	/// Gets or sets the font size
	/// </summary>
	public ValueDto<Single>? FontSize { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the text is italicized
	/// </summary>
	public ValueDto<Boolean>? IsItalicized { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the text is struck through
	/// </summary>
	public ValueDto<Boolean>? IsStrikeThrough { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the text is underlined
	/// </summary>
	public ValueDto<Boolean>? IsUnderlined { get; set; }

	/// <summary>
	/// Gets or sets the text weight
	/// </summary>
	public ValueDto<TextWeight>? Weight { get; set; }

	/// <summary>
	/// Gets or sets the alignment for the text
	/// </summary>
	public ValueDto<TextAlign>? Alignment { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the text is bold
	/// </summary>
	public ValueDto<Boolean>? IsBold { get; set; }
}

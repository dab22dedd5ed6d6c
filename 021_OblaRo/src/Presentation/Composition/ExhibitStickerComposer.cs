/*
 * Turns an exhibit sticker drawing into a visual: a rectangle with the sticker's fill, stroke and
 * opacity, clipped to its own shape, holding one non-interactive child per text label. Build reads
 * bounds and corner radius from the shape, converts the style through CreateStyle, then asks
 * LayoutLabels for label positions measured with the injected text measurer.
 */
using OblaRo.Collections;
using OblaRo.Drawing.Annotations;
using OblaRo.Graphics;
using OblaRo.Graphics.Text;
using OblaRo.Spatial;
using static OblaRo.Graphics.Geometry;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// Composes one exhibit sticker drawing into a visual.
/// </summary>
public class ExhibitStickerComposer
{
	public ExhibitStickerComposer(ITextMeasurer textMeasurer)
	{
		_textMeasurer = textMeasurer;
	}

	public Visual Build(Id<Visual> id, ExhibitSticker sticker)
	{
		var bounds = sticker.Shape.Bounds;
		// Only rectangle shapes supply a corner radius; any other shape is drawn as a
		// square-cornered rectangle over its bounds.
		var cornerRadius = sticker.Shape is Drawing.Shapes.Rectangle rectangle
			? rectangle.CornerRadius
			: default;
		var rectangle2d = new Geometry.Rectangle(bounds, cornerRadius);

		var visual = new VisualBuilder(id, SemanticKeys.ExhibitSticker());
		visual.Geometry = rectangle2d;
		visual.Style = CreateStyle(sticker);
		visual.ClippingMask = rectangle2d;
		visual.ZIndex = 500;

		foreach (var boundary in LayoutLabels(sticker))
		{
			visual.AddChild(new VisualBuilder(SemanticKeys.AnnotationPart(id))
			{
				Geometry = boundary,
				Style = LabelStyle,
				IsInteractive = false,
			});
		}

		return visual.Build();
	}

	private static Style CreateStyle(ExhibitSticker sticker)
	{
		var fillBrush = sticker.Style.Fill as Drawing.SolidColorBrush;
		Color? fill = fillBrush is not null ? fillBrush.Color.ToObsidian() : null;

		var stroke = Stroke.None;
		var drawingStroke = sticker.Style.Stroke;
		// A missing stroke or a thickness of zero or less leaves Stroke.None.
		if (drawingStroke is not null && drawingStroke.Thickness > 0)
		{
			var strokeBrush = drawingStroke.Brush as Drawing.SolidColorBrush;
			// A non-solid stroke brush falls back to the same fixed color the labels use.
			var color = strokeBrush?.Color.ToObsidian() ?? new Color(255, 0, 0, 0);
			stroke = new Stroke(new Brush.SolidColor(color), drawingStroke.Thickness, StrokeJointStyle.Miter);
		}

		return new()
		{
			Fill = fill is { } value ? new Brush.SolidColor(value) : Brush.Empty.Instance,
			Stroke = stroke,
			Opacity = sticker.Style.Opacity,
		};
	}

	private IReadOnlyList<TextBoundary> LayoutLabels(ExhibitSticker sticker)
	{
		// Labels are laid out inside the stroke, e.g. width 100 with stroke 4 gives x + 2 and
		// width 96.
		var strokeThickness = sticker.Style.Stroke?.Thickness ?? 0f;
		var outerX = sticker.Shape.Bounds.X + strokeThickness / 2;
		var outerY = sticker.Shape.Bounds.Y + strokeThickness / 2;
		var innerWidth = sticker.Shape.Bounds.Width - strokeThickness;
		var innerHeight = sticker.Shape.Bounds.Height - strokeThickness;

		var texts = new List<(object Field, string Text, TextFormat Format, Size Size)>();
		foreach (var label in sticker.Children.ReadOnly.OfType<ExhibitStickerTextDrawing>())
		{
			var text = label.Text ?? string.Empty;
			var format = ((Drawing.ITextFormat)label.Style.Format).ToObsidian();
			// Empty text is measured as a space so the label still takes a line's height.
			var measurement = _textMeasurer.MeasureText(text.Length == 0 ? " " : text, format);
			texts.Add((label.Field, text, format, measurement.Size));
		}

		if (texts.Count == 0)
		{
			return Array.Empty<TextBoundary>();
		}

		var groupCount = texts.Select(l => l.Field).Distinct().Count();
		var textHeight = texts.Sum(l => l.Size.Height);
		var groupSpacing = 0f;
		var lineSpacing = innerHeight - textHeight;

		// On overflow the negative slack is shared between groups so they overlap, with no top
		// margin; otherwise it splits into groupCount + 1 equal gaps, e.g. height 100, text 70,
		// two groups gives 10 above, between and below.
		if (lineSpacing <= 0)
		{
			lineSpacing = groupCount > 1 ? lineSpacing / (groupCount - 1) : 0;
		}
		else
		{
			lineSpacing = lineSpacing / (groupCount + 1);
			groupSpacing = lineSpacing;
		}

		var boundaries = new List<TextBoundary>(texts.Count);
		var cursorY = outerY + groupSpacing;
		object? previousField = null;
		foreach (var label in texts)
		{
			// Consecutive labels of one field stack tightly; a change of field adds the gap.
			if (previousField is not null && !Equals(previousField, label.Field))
			{
				cursorY += lineSpacing;
			}

			previousField = label.Field;
			// Centers each label horizontally within the inner width.
			var x = outerX + (innerWidth - label.Size.Width) / 2;
			boundaries.Add(new TextBoundary(
				label.Text,
				label.Format,
				new Extent(x, cursorY, label.Size.Width, label.Size.Height)));
			cursorY += label.Size.Height;
		}

		return boundaries;
	}

	private static readonly Style LabelStyle = new()
	{
		Fill = new Brush.SolidColor(new Color(255, 0, 0, 0)),
	};

	private readonly ITextMeasurer _textMeasurer;
}

/*
 * Measures enabled label fields as text lines, sizes the top and bottom label bands from them, and
 * rebuilds a composition for image export. Measured labels and band heights go into an
 * ImageExportLayout for Apply. Apply wraps the root's non-background children in a stage and adds
 * label text scaled to a fixed root height.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using OblaRo.Graphics;
using OblaRo.Graphics.Text;
using OblaRo.Models;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Composition;

public sealed class ImageExportDecorator
{
	/// <summary>
	/// Measured label fonts are three times their style size, so a 12-point field measures at 36.
	/// </summary>
	public const float LabelFontScale = 3f;

	/// <summary>
	/// Barcode values get this on top of LabelFontScale, so 12 becomes 36 and then 43.2.
	/// </summary>
	public const float BarcodeFontScale = 1.2f;

	public const float LabelPadding = 8f;

	/// <summary>
	/// Apply maps canvas pixels onto a root of this height; a 1584-pixel canvas gives scale 0.5.
	/// </summary>
	public const float RootHeight = 792f;

	private readonly OblaRo.Graphics.Text.ITextMeasurer _textMeasurer;

	public ImageExportDecorator(OblaRo.Graphics.Text.ITextMeasurer textMeasurer)
	{
		_textMeasurer = textMeasurer;
	}

	public ImmutableArray<ImageExportLabel> MeasureLabels(IMediaRecord record, IReadOnlyList<LabelField> labels, OblaRo.Drawing.Color fallbackColor, string caseName)
	{
		ImmutableArray<ImageExportLabel>.Builder builder = ImmutableArray.CreateBuilder<ImageExportLabel>();
		foreach (LabelField field in labels)
		{
			if (!field.IsEnabled)
			{
				continue;
			}
			string value = field.GetValue(record, 1, caseName, out var isBarcode);
			if (string.IsNullOrEmpty(value))
			{
				continue;
			}
			TextFormat format = ((OblaRo.Drawing.ITextFormat)field.TextStyle.Format).ToObsidian();
			// A non-positive style size falls back to the default size before scaling.
			float fontSize = ((format.FontSize <= 0f) ? TextFormat.Default.FontSize : format.FontSize) * LabelFontScale;
			format = format with
			{
				FontFamily = ((!isBarcode) ? format.FontFamily : OblaRo.Media.FontFamily.Barcode),
				FontSize = ((!isBarcode) ? fontSize : (fontSize * BarcodeFontScale))
			};
			OblaRo.Graphics.Color color = (field.TextStyle.Fill?.PredominantColor ?? fallbackColor).ToObsidian();
			ImmutableArray<ImageExportLabelLine>.Builder lineBuilder = ImmutableArray.CreateBuilder<ImageExportLabelLine>();
			// Removing carriage returns lets CRLF text split cleanly on line feeds.
			string[] texts = value.Replace("\r", string.Empty).Split('\n');
			foreach (string text in texts)
			{
				// Empty lines are measured as a space so that blank lines keep a line height.
				OblaRo.Spatial.Size size = _textMeasurer.MeasureText((text.Length == 0) ? " " : text, format).Size;
				lineBuilder.Add(new ImageExportLabelLine(text, format, size));
			}
			builder.Add(new ImageExportLabel(field.Position, color, lineBuilder.ToImmutable()));
		}
		return builder.ToImmutable();
	}

	/// <summary>
	/// Each band is as tall as its tallest label, rounded up: top heights 20.3 and 35.1 give 36.
	/// </summary>
	public static (int Top, int Bottom) BandHeights(IReadOnlyList<ImageExportLabel> labels)
	{
		float top = 0f;
		float bottom = 0f;
		foreach (ImageExportLabel label in labels)
		{
			if (label.IsTop)
			{
				top = Math.Max(top, label.Height);
			}
			else
			{
				bottom = Math.Max(bottom, label.Height);
			}
		}
		return ((int)MathF.Ceiling(top), (int)MathF.Ceiling(bottom));
	}

	public OblaRo.Graphics.Composition.Composition Apply(OblaRo.Graphics.Composition.Composition composition, ImageExportLayout layout)
	{
		Visual root = composition.Root;
		SizeI canvas = layout.Canvas;
		float scale = RootHeight / canvas.Height;
		ImmutableArray<Visual>.Builder visuals = ImmutableArray.CreateBuilder<Visual>();
		ImmutableArray<Visual>.Builder stageChildren = ImmutableArray.CreateBuilder<Visual>();
		foreach (Visual child in root.Children)
		{
			// Presentation background children stay at root level beneath the stage, and every
			// other child moves into the stage.
			if (PresentationBackgroundLayer.IsPresentationBackground(child))
			{
				visuals.Add(child);
			}
			else
			{
				stageChildren.Add(child);
			}
		}
		if (layout.Background.HasValue)
		{
			OblaRo.Graphics.Color value = layout.Background.GetValueOrDefault();
			visuals.Add(new Visual
			{
				Id = Id<Visual>.NextId(),
				Key = SemanticKeys.ExportBackground(),
				Geometry = OblaRo.Graphics.Geometry.LayoutBounds.Instance,
				Layout = OblaRo.Graphics.Layout.Anchored.Full,
				Style = new OblaRo.Graphics.Style
				{
					Fill = new Brush.SolidColor(value)
				},
				ZIndex = 0,
				IsInteractive = false
			});
		}
		Extent stageExtent = new Extent(layout.Stage.X / canvas.Width, layout.Stage.Y / canvas.Height, layout.Stage.Width / canvas.Width, layout.Stage.Height / canvas.Height);
		visuals.Add(new Visual
		{
			Id = Id<Visual>.NextId(),
			Key = SemanticKeys.ExportStage(),
			Layout = new OblaRo.Graphics.Layout.Anchored(stageExtent),
			ZIndex = 1,
			IsInteractive = false,
			Children = stageChildren.ToImmutable()
		});
		// Counts lines, not labels, so each line visual gets its own key.
		int labelIndex = 0;
		foreach (ImageExportLabel label in layout.Labels)
		{
			float x;
			switch (label.Position)
			{
				case LabelPosition.TopLeft:
				case LabelPosition.BottomLeft:
					x = LabelPadding;
					break;
				case LabelPosition.TopCenter:
				case LabelPosition.BottomCenter:
					x = (canvas.Width - label.Width) / 2f;
					break;
				// Any position that is not left or center is placed against the right edge.
				default:
					x = canvas.Width - label.Width - LabelPadding;
					break;
			}
			// A label wider than its space is pinned to the left edge instead of starting at a
			// negative x.
			x = Math.Max(0f, x);
			// Top labels sit on the lower edge of the top band; bottom labels start at the top of
			// the bottom band.
			float y = (label.IsTop ? Math.Max(0f, layout.BandTop - label.Height) : (canvas.Height - layout.BandBottom));
			foreach (ImageExportLabelLine line in label.Lines)
			{
				// Canvas pixels and the font size below are both multiplied by scale, so text
				// keeps its proportion to the root.
				Extent lineExtent = new Extent(x * scale, y * scale, line.Size.Width * scale, line.Size.Height * scale);
				visuals.Add(new Visual
				{
					Id = Id<Visual>.NextId(),
					Key = SemanticKeys.ExportLabel(labelIndex++),
					Geometry = new OblaRo.Graphics.Geometry.TextBoundary(line.Text, line.Format with
					{
						FontSize = line.Format.FontSize * scale
					}, lineExtent),
					Style = new OblaRo.Graphics.Style
					{
						Fill = new Brush.SolidColor(label.Color)
					},
					ZIndex = 3,
					IsInteractive = false
				});
				// Later lines stack below in canvas pixels, before scaling.
				y += line.Size.Height;
			}
		}
		return composition with
		{
			Root = root with
			{
				Children = visuals.ToImmutable()
			}
		};
	}
}

/*
 * Builds the data for a colour key of report highlighters, with one row per name and colour pair.
 * The public constructor turns the summaries into pairs and passes them on. The private
 * constructor builds one font from the size and bold flag, and uses it to measure each name's
 * width and to derive a row height from the font's metrics. The font is disposed when that
 * constructor returns, and callers set RowCount later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Media;
using SkiaSharp;

namespace OblaRo.Reporting;

public class HighlighterColorKeyInfo
{
	public HighlighterColorKeyInfo(IReadOnlyArray<ReportHighlighterSummary> highlighters, float fontSize = 8f, bool isBold = true)
		: this(highlighters.Select(h => Tuple.Create(h.Name, h.Color)), fontSize, isBold)
	{
	}

	private HighlighterColorKeyInfo(IEnumerable<Tuple<string, Color>> highlighters, float fontSize, bool isBold)
	{
		var textStyle = new TextStyle
		{
			Format =
			{
				FontFamily = FontFamily.SourceSans.PersistedName,
				FontSize = fontSize,
			},
		};
		textStyle.Format.Weight = isBold ? TextWeight.Bold : TextWeight.Normal;

		using var font = textStyle.ToSKFont();
		var metrics = font.Metrics;
		// Property initialisers run before this body, so RowPaddingBottom is already -2 here; with
		// Top -8, Bottom 2 and Leading 1, the row height is 2+8+1-2 = 9.
		this.RowHeight = metrics.Bottom - metrics.Top + metrics.Leading + this.RowPaddingBottom;

		var highlighters2 = new List<HighlighterColorKeyItemInfo>();
		foreach (var highlighter in highlighters)
		{
			var width = font.MeasureText(highlighter.Item1);
			highlighters2.Add(new HighlighterColorKeyItemInfo(highlighter.Item1, highlighter.Item2, width));
		}
		this.Highlighters = highlighters2.AsReadOnlyArray();
	}

	public IReadOnlyArray<HighlighterColorKeyItemInfo> Highlighters { get; }

	public float RowHeight { get; }

	public float RowCount { get; set; }

	public float RowPaddingBottom { get; } = -2.0f;
}

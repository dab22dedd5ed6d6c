/*
 * Immutable entry in the colour key that holds a highlighter's name, its colour and the measured
 * width of the name's text.
 */
using OblaRo.Drawing;

namespace OblaRo.Reporting;

public readonly struct HighlighterColorKeyItemInfo
{
	public HighlighterColorKeyItemInfo(string name, Color color, float width)
	{
		this.Name = name;
		this.Color = color;
		this.Width = width;
	}

	public Color Color { get; }

	public string Name { get; }

	public float Width { get; }
}

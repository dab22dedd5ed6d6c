using OblaRo.Graphics.Text;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// A character-count estimate: width grows with the text, height is one line of the font.
/// </summary>
public sealed class EstimatedTextMeasurer : ITextMeasurer
{
    public static EstimatedTextMeasurer Instance { get; } = new();

    public TextMeasure MeasureText(string text, TextFormat format)
    {
        // With a 20-point font, a 10-character string estimates to 104 wide by 25 tall; the line
        // height is 1.25 times the font size.
        float lineHeight = format.FontSize * 1.25f;

        return new TextMeasure(
            new Size(text.Length * format.FontSize * 0.52f, lineHeight),
            format.FontSize);
    }
}

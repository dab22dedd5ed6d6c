namespace OblaRo.Graphics.Text;

/// <summary>
/// Measures the size a text takes when laid out in a format.
/// </summary>
public interface ITextMeasurer
{
    TextMeasure MeasureText(string text, TextFormat format);
}

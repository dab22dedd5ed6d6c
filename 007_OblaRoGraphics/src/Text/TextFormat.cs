using OblaRo.Media;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Text;

/// <summary>
/// Represents basic, static formatting attributes for a text string.
/// </summary>
/// <param name="FontFamily">The font family to use when drawing the text.</param>
/// <param name="FontSize">The size, in local (mainly document) coordinates, of the font to be used for text drawing.</param>
/// <param name="Weight">The font weight tag to use when drawing the text.</param>
/// <param name="IsItalic">Specifies whether to use an italic style for the text.</param>
/// <param name="IsStrikeThrough">Specifies whether the layout of text should be rendered with a strikethrough line.</param>
/// <param name="IsUnderlined">Specifies whether the layout of the text should be rendered with an underline.</param>
/// <param name="Alignment">The horizontal alignment of text in the layout.</param>
public sealed record TextFormat(
    FontFamily FontFamily,
    float FontSize,
    TextWeight Weight = TextWeight.Normal,
    bool IsItalic = false,
    bool IsStrikeThrough = false,
    bool IsUnderlined = false,
    TextAlign Alignment = TextAlign.Left
) : ICanTransform<TextFormat>
{
    /// <summary>
    /// Default is 12-unit Source Sans with normal weight, no styling and left alignment, taken from
    /// the parameter defaults.
    /// </summary>
    public static TextFormat Default { get; } = new(FontFamily.SourceSans, 12.0f);

    /// <summary>
    /// Only FontSize passes through the transform, so text scales with zoom while weight, style
    /// flags and alignment carry over unchanged.
    /// </summary>
    public TextFormat Transform(ITransform transform)
    {
        // The with-expression returns a new record and leaves this instance untouched.
        return this with
        {
            FontSize = transform.Transform(FontSize)
        };
    }
}

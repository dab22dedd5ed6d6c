/*
 * Border choices for a text stamp, with None as the zero default.
 */
namespace OblaRo.Presentation.Stamps;

public enum TextStampBorder
{
    None,
    Rectangle,
    RoundedRectangle,
    Ellipse
}

/*
 * Alignment of text lines; Left, as the zero member, is the default.
 */
namespace OblaRo.Graphics.Text;

public enum TextAlign
{
    Left,
    Center,
    Right,
}

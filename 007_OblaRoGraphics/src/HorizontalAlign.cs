/*
 * Horizontal placement choices; Left, as the zero member, is the default.
 */
namespace OblaRo.Graphics;

public enum HorizontalAlign
{
    Left,
    Center,
    Right,
    Fit,
}

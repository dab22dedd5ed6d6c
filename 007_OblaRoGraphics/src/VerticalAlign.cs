/*
 * Vertical placement choices; Top, as the zero member, is the default.
 */
namespace OblaRo.Graphics;

public enum VerticalAlign
{
    Top,
    Middle,
    Bottom,
    Fit,
}

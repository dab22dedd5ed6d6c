/*
 * Names the horizontal alignments: left, centre, right, and Fit.
 */
namespace OblaRo.Drawing;

public enum HorizontalAlign
{
    Left,
    Center,
    Right,
    Fit
}

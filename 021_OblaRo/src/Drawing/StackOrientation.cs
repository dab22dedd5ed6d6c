/*
 * Stacking directions; Vertical is the first member and therefore the default.
 */
namespace OblaRo.Drawing;

public enum StackOrientation
{
    Vertical,
    Horizontal
}

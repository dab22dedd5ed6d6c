/*
 * Six status bar spots; values follow declaration order, not a clockwise sequence.
 */
namespace OblaRo.Settings;

public enum StatusBarPosition
{
    TopLeft,
    TopRight,
    BottomRight,
    BottomLeft,
    TopCenter,
    BottomCenter,
}

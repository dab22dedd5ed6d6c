/*
 * Four sides for placing scrolling text; Below is zero, the default value.
 */
namespace OblaRo.Settings;

public enum ScrollingTextPosition
{
    Below,
    Above,
    Left,
    Right,
}

/*
 * Current line positions; Top aliases Default, so both equal zero, and Middle is one.
 */
namespace OblaRo.Settings;

public enum ScrollingTextCurrentLinePosition
{
    Default,
    Top = Default,
    Middle,
}

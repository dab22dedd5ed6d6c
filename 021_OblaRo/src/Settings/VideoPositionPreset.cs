/*
 * Six video position presets; values run from zero to five in declaration order.
 */
namespace OblaRo.Settings;

public enum VideoPositionPreset
{
    TopLeft,
    TopRight,
    MiddleLeft,
    MiddleRight,
    BottomRight,
    BottomLeft
}

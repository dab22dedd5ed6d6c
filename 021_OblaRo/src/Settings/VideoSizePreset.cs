/*
 * Video size presets by screen fraction, with Invisible as the last value.
 */
namespace OblaRo.Settings;

public enum VideoSizePreset
{
    QuarterScreen,
    SixthScreen,
    EighthScreen,
    Invisible,
}

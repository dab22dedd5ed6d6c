/*
 * Scrub preview sizes; Off is zero, so it is the default value.
 */
namespace OblaRo.Settings;

public enum ScrubPreviewSize
{
    Off,
    Small,
    Large,
}

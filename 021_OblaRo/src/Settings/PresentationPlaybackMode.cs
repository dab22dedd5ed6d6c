/*
 * Three playback modes with fixed numeric values: zero, one and two.
 */
namespace OblaRo.Settings;

public enum PresentationPlaybackMode
{
    AllowAll = 0,

    RouteHotkeysToPresentation = 1,

    PreventOutsidePresentation = 2,
}

/*
 * Playback time display: None is explicitly zero, Elapsed is one, Remaining is two.
 */
namespace OblaRo.Settings;

public enum StatusBarPlaybackTimeMode
{
    None = 0,

    Elapsed,

    Remaining,
}

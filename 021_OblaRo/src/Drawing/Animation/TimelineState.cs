/*
 * Timeline states; NotInitialized is the first member and therefore the default value.
 */
namespace OblaRo.Drawing.Animation;

public enum TimelineState
{
    NotInitialized,
    Initializing,
    Paused,
    ContinuouslySeeking,
    Playing,
    Error
}

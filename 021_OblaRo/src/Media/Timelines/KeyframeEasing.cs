namespace OblaRo.Media.Timelines;

/// <summary>
/// The curve a keyframe ramp follows.
/// </summary>
public enum KeyframeEasing
{
    Linear,
    EaseIn,
    EaseOut,
    EaseInOut,
}

namespace OblaRo.Media.Timelines;

/// <summary>
/// A property's value from <paramref name="Time"/> on. With a ramp, the value is reached over the
/// ramp's duration from the one before; without, it takes effect at once.
/// </summary>
public sealed record Keyframe<T>(TimeSpan Time, T Value, KeyframeRamp? Ramp);

namespace OblaRo.Media.Timelines;

/// <summary>
/// The outgoing picture <paramref name="ImagePath"/> wiped away in <paramref name="Direction"/>
/// over <paramref name="Duration"/> at the start of a timeline, uncovering it.
/// </summary>
public sealed record TimelineWipe(string ImagePath, WipeDirection Direction, TimeSpan Duration);

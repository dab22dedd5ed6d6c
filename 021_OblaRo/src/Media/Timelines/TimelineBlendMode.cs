namespace OblaRo.Media.Timelines;

/// <summary>
/// How an element's colour combines with what is beneath it. Normal (alpha) compositing draws it
/// over; the others blend it in.
/// </summary>
public enum TimelineBlendMode
{
    Normal,
    Multiply,
    Screen,
    Overlay,
    Darken,
    Lighten,
    ColorDodge,
    ColorBurn,
    HardLight,
    SoftLight,
    Difference,
    Exclusion,

    Alpha = Normal,
}

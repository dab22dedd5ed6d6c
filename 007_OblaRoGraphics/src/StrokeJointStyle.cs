namespace OblaRo.Graphics;

/// <summary>
/// How stroke segments meet and end. Rounded is the default; Round names the same style, and
/// Angled the same as Miter.
/// </summary>
public enum StrokeJointStyle
{
    Rounded,
    Round = Rounded,
    Miter,
    Angled = Miter,
    Mitered = Miter,
    Circular,
}

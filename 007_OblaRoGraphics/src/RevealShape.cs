namespace OblaRo.Graphics;

/// <summary>
/// The shape a reveal opens through.
/// </summary>
public enum RevealShape
{
    Circle,
    Star,
    WipeRight,
    WipeLeft,
    WipeUp,
    WipeDown,
}

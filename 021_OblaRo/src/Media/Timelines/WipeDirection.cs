namespace OblaRo.Media.Timelines;

/// <summary>
/// The way a wipe's edge travels.
/// </summary>
public enum WipeDirection
{
    WipeLeftToRight,
    WipeRightToLeft,
    WipeUpToDown,
    WipeDownToUp,

    Right = WipeLeftToRight,
    Left = WipeRightToLeft,
    Down = WipeUpToDown,
    Up = WipeDownToUp,
}

namespace OblaRo.Graphics.Animation;

/// <summary>
/// How a transition's progress accelerates.
/// </summary>
public enum Easing
{
    Linear,
    /// <summary>Cubic, starting slowly.</summary>
    EaseIn,
    /// <summary>Cubic, ending slowly.</summary>
    EaseOut,
    /// <summary>Cubic, starting and ending slowly.</summary>
    EaseInOut,
}

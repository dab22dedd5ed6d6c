namespace OblaRo.Graphics;

/// <summary>
/// How a fit layout scales its geometry into the parent.
/// </summary>
public enum ScaleMode
{
    /// <summary>One scale on both axes, the smaller of the two fits.</summary>
    Proportional,
    /// <summary>Each axis scaled on its own to fill the parent.</summary>
    Fill,
    /// <summary>One scale on both axes, the larger of the two fits.</summary>
    Cover,
    /// <summary>One geometry unit per parent surface pixel.</summary>
    Native,
    /// <summary>Both axes scaled from the parent's shorter side.</summary>
    Stretched,
}

namespace OblaRo.Drawing;

/// <summary>
/// The coordinate space whose whole units an extent is aligned to.
/// </summary>
public enum CoordinateSpaceRounding
{
    /// <summary>No alignment.</summary>
    None,
    LocalPoints,
    MediaPoints,
    ParentPoints,
    MediaResolution,
    CanvasPoints,
    CanvasResolution,
    /// <summary>Canvas pixels without the context's resolution scale.</summary>
    CanvasResolutionWithoutQualityEnhancement,
}

namespace OblaRo.Drawing;

/// <summary>
/// How a fit layout sizes its viewport into the parent.
/// </summary>
public enum Fit
{
    /// <summary>Keeps the viewport's aspect ratio.</summary>
    Scaled,
    /// <summary>Sizes a square from the viewport's height.</summary>
    Stretched
}

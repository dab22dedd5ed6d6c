namespace OblaRo.Settings;

/// <summary>
/// Controls when the presentation surface shows the presentation background.
/// </summary>
public enum PresentationBackgroundViewerMode
{
    /// <summary>
    /// Ordered from widest to narrowest condition for showing the background.
    /// </summary>
    WhenAnyMediaShown,

    WhenPresenting,

    WhenOnAir,
}

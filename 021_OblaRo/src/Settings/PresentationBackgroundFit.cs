namespace OblaRo.Settings;

/// <summary>
/// How a background image fills the screen.
/// </summary>
public enum PresentationBackgroundFit
{
    /// <summary>
    /// Center keeps native size, Stretch fills ignoring aspect, Scale fits.
    /// </summary>
    Center,
    Stretch,
    Scale,
}

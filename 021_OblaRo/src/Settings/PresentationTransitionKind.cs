namespace OblaRo.Settings;

public enum PresentationTransitionKind
{
    /// <summary>
    /// The standard cross-fade between surface content.
    /// </summary>
    CrossFade,
}

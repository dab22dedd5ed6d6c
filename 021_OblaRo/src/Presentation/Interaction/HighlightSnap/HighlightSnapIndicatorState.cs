namespace OblaRo.Presentation.Interaction.HighlightSnap;

/// <summary>
/// The toolbar indicator can always say what is true: nothing pending, waiting, reading, ready,
/// or unavailable for the page at hand.
/// </summary>
public enum HighlightSnapIndicatorState
{
    /// <summary>
    /// Hidden covers nothing pending; Unavailable is shown for the page at hand only.
    /// </summary>
    Hidden,
    Waiting,
    Reading,
    Ready,
    Unavailable
}

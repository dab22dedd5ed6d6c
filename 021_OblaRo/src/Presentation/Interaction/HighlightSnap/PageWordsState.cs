namespace OblaRo.Presentation.Interaction.HighlightSnap;

/// <summary>
/// The lifecycle of one page's word index.
/// </summary>
public enum PageWordsState
{
    /// <summary>
    /// No word index exists for this page and none is being produced.
    /// </summary>
    Unavailable,

    /// <summary>
    /// A recognition request is registered and pending or running.
    /// </summary>
    Reading,

    /// <summary>
    /// A word index exists and is served by <see cref="IPageWordsService.TryGet"/>.
    /// </summary>
    Ready
}

namespace OblaRo.Settings;

public enum TranscriptReportDesignationOverlapPriority
{
    /// <summary>
    /// The default behavior which prioritizes highlighters with the lowest scene display order.
    /// </summary>
    Default,

    /// <summary>
    /// Prioritizes highlighters with the lowest scene display order. When there are multiple
    /// highlighters with the same scene display order then the priority must chosen by
    /// similarly using the highlighter identifiers, and the one with the lowest value will
    /// be the one to get "highlighted."
    /// </summary>
    SceneDisplayOrder,

    /// <summary>
    /// Prioritizes highlighters with the lowest identifier value. When there are multiple
    /// highlighters with the same identifier then the one with the lowest scene display order
    /// will be the one to get "highlighted."
    /// </summary>
    HighlighterId,
}

namespace OblaRo.Presentation.Interaction
{
    /// <summary>
    /// What a drag on the band should become once its threshold is crossed and its axis is known.
    /// </summary>
    public enum TimelineBandGestureKind
    {
        /// <summary>Along the band: the time under the cursor is shown.</summary>
        ShowScene,

        /// <summary>Along the band: the band scrolls.</summary>
        Pan,

        /// <summary>Across the band: the band zooms.</summary>
        Zoom
    }
}

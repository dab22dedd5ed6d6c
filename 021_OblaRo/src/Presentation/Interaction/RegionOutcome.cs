namespace OblaRo.Presentation.Interaction;

/// <summary>
/// What a region drawn over media becomes when it is completed.
/// </summary>
internal enum RegionOutcome
{
    /// <summary>The media's view zooms to the region.</summary>
    Zoom,
    /// <summary>The media is cropped to the region.</summary>
    Crop,
    /// <summary>The region becomes the source of a callout.</summary>
    Callout,
}

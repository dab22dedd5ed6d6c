namespace OblaRo.Media.Timelines;

/// <summary>
/// How an element's picture fills its rectangle: within it (Fit), covering it and cropped (Fill),
/// or scaled to it exactly (Stretch). The other names say why a rectangle is filled exactly or
/// covered.
/// </summary>
public enum LayoutMode
{
    Fit,
    Fill,
    Stretch,

    /// <summary>A still already rendered at the canvas size.</summary>
    Native = Stretch,
    /// <summary>A raster laid out freely on the canvas.</summary>
    Free = Stretch,
    /// <summary>A full-canvas raster of the older layouts.</summary>
    Legacy = Stretch,
    /// <summary>A picture whose crop the source viewport already gives.</summary>
    ManualCrop = Stretch,
    Cover = Fill,
}

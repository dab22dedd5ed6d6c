/*
 * Adjusts a sticker placement for a page whose rotation swaps width and height. GetRebuiltPageSize
 * swaps the source dimensions for transposed rotations. Arrange builds the arrived page from the
 * aspect ratio at a fixed 792 height, rescales the offset, scale, shape and labels only when
 * transposed, then positions the sticker and its labels for every rotation.
 */
using OblaRo.Media;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Services;

/// <summary>
/// Keeps a rebuilt sticker page in the sheet-visual orientation from which
/// digital stamping started.
/// </summary>
public static class ExhibitStickerStampLayout
{
    public static Size GetRebuiltPageSize(Size sourcePageSize, Angle rotation)
    {
        return rotation.IsTransposed
            ? new Size(sourcePageSize.Height, sourcePageSize.Width)
            : sourcePageSize;
    }

    public static void Arrange(
        ExhibitStickerPlacement placement,
        Aspect pageAspect,
        Angle rotation,
        ITextMetricsProvider textMetrics)
    {
        // For example, a ratio of 0.75 gives a 594 by 792 page.
        var arrivedPageSize = new Size(pageAspect.Ratio * 792f, 792f);
        var arrivedExtent = new Extent(arrivedPageSize);
        var settings = placement.Settings;

        if (rotation.IsTransposed)
        {
            // Scale dimensional settings by the page-dimension ratio so the
            // visible inset stays the same.
            var visualScale = pageAspect.Ratio;
            settings.Offset *= visualScale;
            settings.Scale *= visualScale;
            // Read after scaling, so the labels are filled and updated with the scaled size.
            var pageScale = settings.Scale.LargestDimension;

            placement.Sticker.Shape.Scale(visualScale);
            placement.Sticker.FillLabels(
                placement.DocumentIndex,
                placement.Document,
                placement.CaseName,
                pageScale,
                settings.Fields,
                textMetrics);
            placement.Sticker.UpdateSettings(settings, pageScale, textMetrics);
        }

        // Runs for every rotation and uses the offset after any rescaling above.
        placement.Sticker.SetPosition(settings.Offset, settings.ReferencePoint, arrivedExtent);
        placement.Sticker.UpdateLabelPositions(textMetrics);
    }
}

/*
 * Copies the fit settings of a pane's active media onto another MediaDrawing and can pan it to the
 * top or bottom edge using the transforms of the active media and the pane. It returns whether the
 * copy was made.
 */
using OblaRo.Spatial;
using OblaRo.Models;

namespace OblaRo.Drawing;

public static class MediaPaneExtensions
{
    public static bool CopyMediaLayoutTo(this MediaPane? pane, MediaDrawing target, Side? panTo = null)
    {
        var activeMedia = pane?.ActiveMedia;
        IL1Media? l1 = activeMedia?.RecordSet.MediaSourceRecord?.Parent;
        
        // Returns false, changing nothing, when the pane, its canvas context, the active media's
        // parent L1 record or the target is missing.
        if (pane?.Canvas?.CanvasContext == null || l1 == null || target == null)
            return false;
        
        // activeMedia is non-null here because l1 was derived from it; without a FitLayout the
        // defaults are Fit alignment, Scaled and the full range.
        FitLayout? activeFitLayout = activeMedia!.Layout as FitLayout;
        HorizontalAlign alignHorizontal = activeFitLayout?.HorizontalAlign ?? HorizontalAlign.Fit;
        VerticalAlign alignVertical = activeFitLayout?.VerticalAlign ?? VerticalAlign.Fit;
        Fit fit = activeFitLayout?.Fit ?? Fit.Scaled;
        Extent normalizedRange = activeFitLayout?.FitRange.NormalizedBounds ?? FitLayout.Full;
        
        FitLayout targetLayout;
        
        if (target.Layout is FitLayout targetFitLayout)
        {
            targetLayout = targetFitLayout;
        }
        else
        {
            targetLayout = new FitLayout();
            target.Layout = targetLayout;
        }
        
        targetLayout.FitRange.NormalizedBounds = normalizedRange;
        targetLayout.HorizontalAlign = alignHorizontal;
        targetLayout.VerticalAlign = alignVertical;
        targetLayout.Fit = fit;
        
        if (panTo != null)
        {
            switch (panTo)
            {
                case Side.Top:
                    PanInteraction.PanToTop(target, activeMedia.Transforms, pane.Transforms);
                    break;

                case Side.Bottom:
                    PanInteraction.PanToBottom(target, activeMedia.Transforms, pane.Transforms);
                    break;
                
                case Side.Left:
                case Side.Right:
                    // Left and Right throw after the target's layout has already been updated.
                    throw new ArgumentException("Specified pan not supported.");
                
                default:
                    break;
            }
        }
        
        return true;
    }
}

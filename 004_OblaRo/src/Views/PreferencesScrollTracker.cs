using System;
using System.Collections.Generic;

namespace OblaRo.Views;

public static class PreferencesScrollTracker
{
    /// <summary>
    /// A section counts as current once its top is within this many pixels below the visible top
    /// edge.
    /// </summary>
    public const double Threshold = 24.0;

    /// <summary>
    /// Returns the index of the section in view; tops must be in ascending order, and -1 means
    /// there are no sections.
    /// </summary>
    public static int CurrentIndex(
        IReadOnlyList<double> tops,
        double verticalOffset,
        double viewportHeight,
        double extentHeight,
        double topInset = 0.0)
    {
        if (tops.Count == 0)
        {
            return -1;
        }

        // Near the bottom, every earlier section may sit above the top
        // threshold and the last one can never be reached — clamp it.
        if (extentHeight > viewportHeight && verticalOffset + viewportHeight >= extentHeight - 0.5)
        {
            return tops.Count - 1;
        }

        // When the sticky section-title bar overlays the top of the viewport, the
        // visible boundary sits below it: account for the inset so the outline
        // engages once a section's content clears the bar.
        var cutoff = verticalOffset + topInset + Threshold;
        var index = 0;
        for (var i = 0; i < tops.Count; i++)
        {
            // Written as a negated comparison so a NaN top also stops the scan.
            if (!(tops[i] <= cutoff))
            {
                break;
            }

            index = i;
        }

        return index;
    }

    /// <summary>
    /// Height of the trailing spacer that lets the last landmark be scrolled
    /// far enough for its section to be primary, while keeping the surface as
    /// full as possible below it.
    /// </summary>
    public static double SpacerHeight(double lastLandmarkTop, double contentHeight, double viewportHeight)
    {
        // For example, last top 900, content 1000, viewport 400: 100 lies below it, so the spacer
        // is 300.
        var belowLast = Math.Max(0.0, contentHeight - lastLandmarkTop);

        return Math.Max(0.0, viewportHeight - belowLast);
    }

    /// <summary>Returns whether a section's title has been pushed above the text top of the sticky title bar.</summary>
    public static bool IsTitlePinned(double titleTextTop, double pinnedTextTop) => titleTextTop <= pinnedTextTop;

    /// <summary>Vertical shift of the sticky title bar while the next section's title pushes the current one off the top.</summary>
    public static double PinnedTitleShift(double nextTitleTop, double barHeight) => Math.Clamp(nextTitleTop - barHeight, -barHeight, 0.0);

    /// <summary>Opacity of the sticky title bar edges: fully opaque while a section title is pinned in the bar's middle, fading as the title approaches its ends.</summary>
    public static double PinnedEdgeOpacity(double titleTextTop, double pinnedTextTop, double fadeDistance)
        => fadeDistance <= 0.0 ? 1.0 : Math.Clamp((pinnedTextTop - titleTextTop) / fadeDistance, 0.0, 1.0);

    /// <summary>
    /// How far a jump target needs to scroll up so its rows clear the sticky
    /// title bar overlaying the top of the viewport.
    /// </summary>
    public static double RevealDistance(double elementTop, double topInset, double padding)
        => topInset <= 0.0 ? 0.0 : Math.Max(0.0, topInset + padding - elementTop);

    /// <summary>
    /// Scroll offset that puts a landmark padding pixels below the top, clamped to the range that
    /// can actually be scrolled.
    /// </summary>
    public static double OffsetFor(double landmarkTop, double padding, double viewportHeight, double extentHeight)
    {
        var maxOffset = Math.Max(0.0, extentHeight - viewportHeight);

        return Math.Clamp(landmarkTop - padding, 0.0, maxOffset);
    }
}

using OblaRo.Graphics;
using static OblaRo.Graphics.Layout;
using OblaRo.Graphics.Composition;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
///     Panning of a fitted band on one axis. An axis aligned to one end keeps that end when its band overflows and
///     moves the shown window within the band; a centred axis drags its box within the band.
/// </summary>
internal static class FitBandPan
{
    /// <summary>The end an axis keeps when its band overflows, or <see cref="Edge.None" /> when centred.</summary>
    internal static Edge Vertical(Fit fit) => fit.VerticalAlign switch
    {
        VerticalAlign.Top    => Edge.Start,
        VerticalAlign.Bottom => Edge.End,
        _                    => Edge.None
    };

    /// <summary>The horizontal counterpart of <see cref="Vertical" />.</summary>
    internal static Edge Horizontal(Fit fit) => fit.HorizontalAlign switch
    {
        HorizontalAlign.Left  => Edge.Start,
        HorizontalAlign.Right => Edge.End,
        _                     => Edge.None
    };

    /// <summary>
    ///     The part of the band's box that the parent of <paramref name="contentId" /> shows, as fractions of the
    ///     content's scaled size, with the parent's content inset cut off. Null when the parent or either layout is
    ///     missing, or when the content has no size.
    /// </summary>
    internal static Extent? ShownWindow(FrameResult frame, Visual root, Id<Visual> contentId)
    {
        // The match is the parent that holds contentId, not the content itself; only the first
        // such visual is used.
        Visual? content = root.FindFirstVisual(v => v.Children.Any(c => c.Id == contentId));

        if (content is null) return null;

        LayoutResult child = frame.GetLayout(contentId, out bool hasChild);
        LayoutResult band  = frame.GetLayout(content.Id, out bool hasBand);

        if (!hasChild || !hasBand) return null;

        Extent bounds = child.LocalBounds;
        Matrix local  = child.LocalTransform;
        // Only M11 and M22 are read as the scale on each axis.
        float  width  = bounds.Width * local.M11;
        float  height = bounds.Height * local.M22;

        // This guard keeps the divisions below from dividing by zero or by a negative size.
        if (width <= 0f || height <= 0f) return null;

        float inset = content.ContentInset;

        float bandLeft = local.M13 - inset + bounds.Left * local.M11;
        float bandTop  = local.M23 - inset + bounds.Top * local.M22;
        // Max keeps the size at zero when twice the inset exceeds the band.
        float bandW    = Math.Max(0f, band.LocalBounds.Width  - 2f * inset);
        float bandH    = Math.Max(0f, band.LocalBounds.Height - 2f * inset);

        // With bandLeft -50, bandTop 0, width 200, height 100 and bandW 100, the window is (0.25,
        // 0, 0.5, bandH/100).
        return new Extent(-bandLeft / width, -bandTop / height, bandW / width, bandH / height);
    }

    /// <summary>
    ///     The new start on one axis after a drag, and how far the drag actually moved.
    /// </summary>
    /// <param name="start">The band's start, as a fraction of its span.</param>
    /// <param name="size">The band's size, as a fraction of its span.</param>
    /// <param name="delta">The drag, as a fraction of the span.</param>
    /// <param name="edge">Which end the band keeps when it overflows.</param>
    /// <param name="shownStart">Where the shown window starts, as a fraction of the band.</param>
    /// <param name="shownSize">How much of the band the shown window covers.</param>
    internal static (float Start, float Offset) Pan(
        float   start,
        float   size,
        float   delta,
        Edge    edge,
        float   shownStart,
        float   shownSize)
    {
        if (edge == Edge.None)
        {
            // A centred axis drags its box within the span.
            float applied = Math.Clamp(delta, -start, 1f - (start + size));

            return (start + applied, applied);
        }

        // Nothing overflowing: the shown window covers the whole band.
        if (shownSize >= 1f) return (start, 0f);

        if (edge == Edge.Start)
        {
            // Kept to the start: the shown window slides within the band.
            float before = Math.Clamp(shownStart, 0f, 1f - shownSize);
            // Because before is clamped first, after - before is the movement actually made, even
            // when shownStart lay outside the valid range.
            float after  = Math.Clamp(before + delta, 0f, 1f - shownSize);

            return (after, after - before);
        }

        // Kept to the end: the window's end moves within the band, and the start follows from the size.
        float end   = Math.Clamp(shownStart + shownSize, shownSize, 1f);
        // With shownSize 0.4, end 0.9 and delta 0.3, moved is 1 and the offset is 0.1.
        float moved = Math.Clamp(end + delta, shownSize, 1f);

        return (moved - shownSize, moved - end);
    }

    internal enum Edge
    {
        None,
        Start, // the top on a vertical axis, the left on a horizontal one
        End    // the bottom on a vertical axis, the right on a horizontal one
    }
}

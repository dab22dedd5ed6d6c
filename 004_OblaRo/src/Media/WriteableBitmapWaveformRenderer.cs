/*
 * Draws an audio waveform into a WriteableBitmap, one pixel column at a time, from a sequence of
 * peaks. RenderWaveform can first compute an auto-range gain from the loudest peaks. It then
 * caches colors and sizes in a RenderState, locks the bitmap and walks the peaks left to right
 * from XPosition. For each peak it clears the columns of the peak's slot and draws either a bar
 * anchored to the top or bottom edge, or a shape above and below the vertical middle. At the end
 * it marks the whole bitmap dirty and unlocks it; all work runs synchronously and the returned
 * task is already complete.
 */
namespace OblaRo.Media;

using Collections;
using Extensions;
using Graphics;
using Services;
using Settings;
using Spatial;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

/// <summary>
/// Renders audio waveforms onto an existing <see cref="WriteableBitmap"/> using direct pixel
/// manipulation.
/// </summary>
[ServiceRegistration(default(CreationPolicy), typeof(IWriteableBitmapWaveformRenderer), typeof(IWaveformRenderer))]
public class WriteableBitmapWaveformRenderer(Lazy<IOblaRoContext> oblaRoContext)
    : ServiceBase(oblaRoContext), IWriteableBitmapWaveformRenderer
{

    /// <summary>
    /// Per-render values computed once in RenderWaveform and passed by ref to DrawFromCenter and
    /// DrawFromEdge, so the per-column drawing never re-reads settings; Auto layout lets the
    /// runtime reorder the fields.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct RenderState
    {
        public bool hasTopColor;
        public int topColor;
        public bool hasBottomColor;
        public int bottomColor;
        public bool hasBarColor;
        public int barColor;
        public float threshold;
        public int fullHeight;
        public int midPoint;
        public float scaleFactor;
    }

    #region IWriteableBitmapWaveformRenderer Implementation

    /// <inheritdoc/>
    public Task RenderWaveform(
        IReadOnlyArray<PeakInfo> peaks,
        WriteableBitmap target,
        WaveformInfo info,
        bool clearUncovered = true,
        CancellationToken token = default)
    {
        // Empty input or early cancellation returns before the bitmap is locked or cleared, so the
        // bitmap keeps its previous contents.
        if (!peaks.Any() || token.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }

        RenderState state = default;

        var adjustedAutoRangeScale = 1.0f;
        if (info.AutoRanging)
        {
            // Without auto-ranging the gain stays 1, which also makes the per-peak slope below
            // exactly 1.
            adjustedAutoRangeScale = GetAutoRangeScale(peaks, info.Settings, token);
        }

        var settings = info.Settings;
        var peakWidth = Math.Max(1, (int)settings.PeakWidth); // Peak width will never be less than one
        var peakSlotWidth = settings.PeakWidth + settings.PeakGap; // Total width slot per peak, including the gap

        // Calculate the width of the waveform
        var peakStart = peaks.First().Time;
        var waveformStartOffset = peakStart - info.WaveformRange.Begin;
        var pxStartRatio = waveformStartOffset.TotalMilliseconds / info.WaveformRange.Duration.TotalMilliseconds;

        var x = info.XPosition;

        var peakEnd = peaks.Last().Time;
        var waveformEndOffset = peakEnd - info.WaveformRange.Begin;
        var pxEndRatio = waveformEndOffset.TotalMilliseconds / info.WaveformRange.Duration.TotalMilliseconds;

        var size = new SizeI((int)target.Width, (int)target.Height);

        // Offscreen
        if (x >= target.Width)
        {
            // Nothing is locked or cleared when the start column lies at or past the right edge.
            return Task.CompletedTask;
        }

        // Acquire the bitmap lock with a short timeout so a stall on a busy bitmap doesn't
        // block the caller indefinitely.
        if (!target.TryLock(TimeSpan.FromMilliseconds(10).Duration()))
        {
            // Already locked by another thread/frame — skip this frame rather than blocking
            return Task.CompletedTask;
        }

        var midPoint = size.Height / 2;

        // Cache per-render colors to avoid re-fetching per peak
        var hasTopColor = settings.TopPeakFill is not null;
        var hasBottomColor = settings.BottomPeakFill is not null;
        var topColor = hasTopColor ? ToPeakColor(settings.TopPeakFill!) : 0;
        var bottomColor = hasBottomColor ? ToPeakColor(settings.BottomPeakFill!) : 0;
        var peakHeightScale = settings.PeakHeightScale;
        var threshold = settings.PeakMagnitudeThreshold;
        var verticalAlignment = settings.VerticalAlignment;

        // Cache bar color and height — avoids per-peak conditional fetch and division
        var hasBarColor = hasTopColor || hasBottomColor;
        // Edge-aligned bars use the top fill when there is one and fall back to the bottom fill.
        var barColor = hasTopColor ? topColor : bottomColor;
        var fullHeight = size.Height;

        state.hasTopColor = hasTopColor;
        state.hasBottomColor = hasBottomColor;
        state.topColor = topColor;
        state.bottomColor = bottomColor;
        state.scaleFactor = peakHeightScale;
        state.threshold = threshold;
        state.hasBarColor = hasBarColor;
        state.barColor = barColor;
        state.fullHeight = fullHeight;
        state.midPoint = midPoint;

        // Potentially clear, depending on whether this is a full render or a partial render
        if (clearUncovered) { target.Clear(); }

        var lastPeakTime = TimeSpan.MinValue;
        // The x position is kept as a float so that fractional slot widths accumulate without
        // drift; pixel columns come from truncating it.
        var currentX = (float)x;

        foreach (var peak in peaks)
        {
            if (token.IsCancellationRequested)
            {
                // Cancellation mid-loop unlocks without adding a dirty rectangle, so the columns
                // drawn so far are not marked dirty.
                target.Unlock();
                return Task.CompletedTask;
            }

            var isRepeated = peak.Time <= lastPeakTime;
            lastPeakTime = peak.Time;

            var adjustedPeakMagnitude = Math.Max(0.01f, adjustedAutoRangeScale * peak.Magnitude);
            // The slope passed to the draw helpers is gain raised to the scaled magnitude; for
            // example, gain 2 and magnitude 0.5 give 2^1 = 2, and gain 1 always gives 1.
            var adjustedPeakMagnitudeSlope = (float)Math.Pow(adjustedAutoRangeScale, adjustedPeakMagnitude);

            var peakBegin = (int)currentX;
            var peakRight = currentX + peakWidth;
            // Example: currentX 0, width 2, gap 1 gives columns 0 and 1 for the peak and column 2
            // for the gap, where drawEnd = max(3, 2) = 3.
            var drawEnd = (int)Math.Max(currentX + peakSlotWidth, Math.Ceiling(peakRight));
            for (var px = peakBegin; px < drawEnd; px++)
            {
                // Clear this column
                target.DrawLine(px, 0, px, size.Height, 0, null);

                if (px >= peakRight) { continue; } // In the gap between peaks

                switch (verticalAlignment)
                {
                    case WaveformAlignment.Top:
                        // The flag is false in this case because the alignment is Top, so the bar
                        // hangs from the top edge.
                        DrawFromEdge(target, px, peak, adjustedPeakMagnitudeSlope, verticalAlignment == WaveformAlignment.Bottom, ref state);
                        break;

                    case WaveformAlignment.Bottom:
                        DrawFromEdge(target, px, peak, adjustedPeakMagnitudeSlope, verticalAlignment == WaveformAlignment.Bottom, ref state);
                        break;

                    default:
                        DrawFromCenter(target, px, peak, adjustedPeakMagnitudeSlope, ref state);
                        break;
                }
            }

            currentX += peakSlotWidth;
        }

        // The whole bitmap is marked dirty, not just the columns touched, because Clear may have
        // wiped everything.
        var bitmapRect = new Int32Rect(0, 0, (int)target.Width, (int)target.Height);
        target.AddDirtyRect(bitmapRect);
        target.Unlock();
        return Task.CompletedTask;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Returns a gain that maps roughly the 97.5th-percentile magnitude to full scale, capped at
    /// AutoRangeMaxScale; cancellation returns 1, meaning no gain.
    /// </summary>
    private float GetAutoRangeScale(IReadOnlyArray<PeakInfo> peaks, WaveformSettings settings, CancellationToken token)
    {
        var autoRangeMax = settings.AutoRangeMaxScale;

        // Kept in ascending order with at most collectionLength entries, so index 0 is the
        // smallest of the largest magnitudes seen; the float.MinValue seed is trimmed away once
        // the list first overflows.
        var peakPercentileSorted = new List<float>() { float.MinValue };

        var percentile = 0.025f;
        // Example: 400 peaks give 10 retained magnitudes; fewer than 80 peaks give 1, meaning only
        // the single largest.
        var collectionLength = Math.Max(1, ((int)(peaks.Count() * percentile)));

        foreach (var peak in peaks)
        {
            if (token.IsCancellationRequested)
            {
                return 1.0f;
            }

            if (peakPercentileSorted.Count == 0) { peakPercentileSorted.Add(peak.Magnitude); }
            else if (peakPercentileSorted.Count < collectionLength ||
                    (peakPercentileSorted.Count > 0 && peak.Magnitude > peakPercentileSorted[0]))
            {
                // Inserts before the first larger entry, or appends when none is larger, then
                // drops the smallest entries from the front to restore the size limit.
                for (var i = 0; i < peakPercentileSorted.Count; i++)
                {
                    if (peakPercentileSorted[i] > peak.Magnitude)
                    {
                        peakPercentileSorted.Insert(i, peak.Magnitude);

                        // Truncate to percentile range
                        var insertExcess = peakPercentileSorted.Count - collectionLength;

                        if (insertExcess <= 0) { break; }

                        peakPercentileSorted.RemoveRange(0, insertExcess);
                        break;
                    }

                    if (i != peakPercentileSorted.Count - 1) { continue; }

                    peakPercentileSorted.Add(peak.Magnitude);

                    // Truncate to percentile range
                    var excess = peakPercentileSorted.Count - collectionLength;

                    if (excess > 0) { peakPercentileSorted.RemoveRange(0, excess); }

                    break;
                }
            }
        }

        var averagingPeak = peakPercentileSorted.Count > 0 ? peakPercentileSorted[0] : 0.0f;
        // Example: a retained minimum of 0.5 gives 1 / 0.5 = 2, unless AutoRangeMaxScale is
        // smaller; magnitudes below 0.01 are treated as 0.01, which limits the gain to 100 before
        // the cap.
        var autoRangeScale = Math.Min(autoRangeMax, 1.0f / Math.Max(0.01f, averagingPeak));
        Guard.IsNotNanOrInfinity(autoRangeScale);

        return autoRangeScale;
    }

    /// <summary>
    /// Reduces any brush to a single ARGB value; unchecked lets values whose top bit is set (alpha
    /// 128 or more) become negative ints instead of overflowing.
    /// </summary>
    private static int ToPeakColor(Brush brush) => unchecked((int)(brush switch
    {
        Brush.SolidColor solid => solid.Color.Argb,
        // Approximation: use the first color stop
        Brush.LinearGradient gradient when gradient.Stops.Length > 0 => gradient.Stops.OrderBy(s => s.Offset).First().Color.Argb,
        Brush.Blur blur => blur.Tint.Argb,
        Brush.Pixelate pixelate => pixelate.Tint.Argb,
        _ => Colors.White.Argb,
    }));

    /// <summary>
    /// Draws one column as a positive part above midPoint from peak.Max and a negative part below
    /// it from peak.Min; a peak that draws neither gets a faint 1-pixel baseline in the top color.
    /// </summary>
    private static void DrawFromCenter(WriteableBitmap bitmap, int x, PeakInfo peak, float adjustedAutoRangeScale, ref RenderState state)
    {
        var drew = false;

        // Top peak fill is drawn first
        if (state.hasTopColor && peak.Max >= state.threshold)
        {
            // Example: midPoint 50, Max 0.4, scale 1, slope 1 gives h = 20, a line from row 30 to
            // row 50; the Max(1, …) keeps any peak above threshold at least one pixel tall.
            var h = Math.Max(1, (state.midPoint * peak.Max * state.scaleFactor * adjustedAutoRangeScale).ToInt32());
            if (h > 0)
            {
                bitmap.DrawLine(x, state.midPoint - h, x, state.midPoint, state.topColor, null);
                drew = true;
            }
        }

        // Bottom peak fill is drawn second
        if (state.hasBottomColor && peak.Min <= -state.threshold)
        {
            // Min is negative, so h is negative and midPoint - h lies below the middle.
            var h = (state.midPoint * peak.Min * state.scaleFactor * adjustedAutoRangeScale).ToInt32(); // negative
            if (h < 0)
            {
                bitmap.DrawLine(x, state.midPoint, x, state.midPoint - h, state.bottomColor, null);
                drew = true;
            }
        }

        if (state.hasTopColor && !drew)
        {
            // ANDing with 0x66ffffff keeps the RGB and limits the alpha bits to 0x66, so an opaque
            // color becomes translucent.
            bitmap.DrawLine(x, state.midPoint - 1, x, state.midPoint, state.topColor & 0x66ffffff, null);
        }
    }

    /// <summary>
    /// Draws one column as a bar of peak.Magnitude height anchored to the bottom edge when
    /// fromBottom is true, otherwise to the top edge; nothing is drawn when neither fill color is
    /// set.
    /// </summary>
    private static void DrawFromEdge(WriteableBitmap bitmap, int x, PeakInfo peak, float adjustedAutoRangeScale, bool fromBottom, ref RenderState state)
    {
        if (!state.hasBarColor)
        {
            return;
        }

        var magnitude = peak.Magnitude;
        // Magnitudes below the threshold give height 0, and the bar is clamped to the full bitmap
        // height; example: height 100, magnitude 0.3, scale 1, slope 1 gives a 30-pixel bar.
        var barHeight = magnitude >= state.threshold
            ? Math.Min(state.fullHeight, (state.fullHeight * magnitude * state.scaleFactor * adjustedAutoRangeScale).ToInt32())
            : 0;

        if (barHeight <= 0)
        {
            // A zero-height column still shows a faint 1-pixel mark at its anchoring edge, using
            // the same alpha mask as the center baseline.
            var dimColor = state.barColor & 0x66ffffff;
            if (fromBottom)
            {
                bitmap.DrawLine(x, state.fullHeight - 1, x, state.fullHeight, dimColor, null);
            }
            else
            {
                bitmap.DrawLine(x, 0, x, 1, dimColor, null);
            }

            return;
        }

        if (fromBottom)
        {
            bitmap.DrawLine(x, state.fullHeight - barHeight, x, state.fullHeight, state.barColor, null);
        }
        else
        {
            bitmap.DrawLine(x, 0, x, barHeight, state.barColor, null);
        }
    }

    #endregion

}

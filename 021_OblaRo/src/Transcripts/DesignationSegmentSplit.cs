using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Transcripts
{
    /// <summary>
    /// Split a transcript-side designation that spans multiple video segments into one
    /// <see cref="PageLineRange"/> per segment, each covering the portion of transcript
    /// lines that fall within that single video segment.
    /// </summary>
    public static class DesignationSegmentSplit
    {
        public enum SegmentSplitProblem
        {
            None,
            /// <summary>
            /// One side's segment couldn't be resolved to a usable transcript span.
            /// </summary>
            InvalidSegment,
            /// <summary>
            /// The end-side segment's barcode precedes the begin-side segment's barcode.
            /// </summary>
            SegmentsOutOfOrder,
            /// <summary>
            /// `segments` is missing a segment strictly between the two edges' barcodes.
            /// </summary>
            MissingSegment,
        }

        /// <summary>
        /// Returns false with ranges empty on failure; problem says why and feeds GetErrorText.
        /// </summary>
        public static bool TrySplit(
            PageLineRange range,
            DepositionSegment? beginSegment,
            DepositionSegment? endSegment,
            IReadOnlyList<DepositionSegment> segments,
            out IReadOnlyArray<PageLineRange> ranges,
            out SegmentSplitProblem problem)
        {
            ranges = ReadOnlyArray<PageLineRange>.Empty;
            // InvalidSegment is the default so every early failure return below reports it unless
            // changed.
            problem = SegmentSplitProblem.InvalidSegment;
            if (beginSegment is null || endSegment is null || beginSegment.Limit is null || endSegment.Limit is null) return false;

            // Both edges in the same segment need no split; the whole range is returned as its
            // only piece.
            if (ReferenceEquals(beginSegment, endSegment))
            {
                ranges = new List<PageLineRange> { range }.ToReadOnly();
                _ = ranges.Append(new[] { range });
                problem = SegmentSplitProblem.None;
                return true;
            }

            var beginTranscript = beginSegment.Limit.PageLineRange;
            var endTranscript = endSegment.Limit.PageLineRange;
            var beginBarcode = beginSegment.Limit.SegmentBarcodeId;
            var endBarcode = endSegment.Limit.SegmentBarcodeId;
            // An empty span on either edge gives no line bounds to cut at, so it counts as an
            // invalid segment.
            if (beginTranscript.IsEmpty || endTranscript.IsEmpty) return false;
            // Equal barcodes with distinct segment objects pass here and yield two edge pieces
            // with no middle.
            if (endBarcode < beginBarcode)
            {
                problem = SegmentSplitProblem.SegmentsOutOfOrder;
                return false;
            }

            var pieces = new List<PageLineRange>();

            // Begin edge: from `range.Begin` to the end of the begin segment's span.
            pieces.Add(new PageLineRange(range.Begin, beginTranscript.End));

            // Middle segments: full transcript span each, barcode strictly between the two edges';
            // segments with an empty span are skipped.
            for (var barcode = beginBarcode + 1; barcode < endBarcode; barcode++)
            {
                var middleSegment = segments.Where(l => l.Limit?.SegmentBarcodeId == barcode).FirstOrDefault();
                if (middleSegment is null)
                {
                    problem = SegmentSplitProblem.MissingSegment;
                    return false;
                }
                var middlePageRange = middleSegment.Limit?.PageLineRange;
                // A middle segment found but with no lines adds no piece and does not fail the
                // split.
                if (middlePageRange is { IsEmpty: false } resolved) pieces.Add(resolved);
            }

            // End edge: from the start of the end segment's span to `range.End`.
            pieces.Add(new PageLineRange(endTranscript.Begin, range.End));
            // Pieces stay in barcode order: begin edge, middles, end edge.
            ranges = pieces.ToReadOnly();
            problem = SegmentSplitProblem.None;
            return true;
        }

        /// <summary>
        /// Null for None, so a null result means there is nothing to show.
        /// </summary>
        public static string? GetErrorText(SegmentSplitProblem problem)
        {
            switch (problem)
            {
                case SegmentSplitProblem.InvalidSegment:
                    return "Invalid video segment.";
                case SegmentSplitProblem.SegmentsOutOfOrder:
                case SegmentSplitProblem.MissingSegment:
                    // Order and gap problems share one message since both mean the lines are not
                    // contiguous.
                    return "Lines must be in contiguous video segments.";
                default:
                    return null;
            }
        }
    }
}

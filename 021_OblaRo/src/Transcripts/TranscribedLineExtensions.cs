/*
 * Locates the lines that mark where a recorded segment starts or ends by matching TranscriptRegex
 * patterns against the text of transcribed lines. TryFindSegmentMarkerBegin and
 * TryFindSegmentMarkerEnd choose which patterns to try, in priority order, depending on whether
 * the searched lines belong to the first or final segment. They stop at the first pattern that
 * matches. Each attempt goes through TryFindMatch, which scans an index range in either direction
 * and tests a window of consecutive lines that GetWindowText joins into one string.
 */
using System.Text.RegularExpressions;
using OblaRo.Extensions;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts;

public static class TranscribedLineExtensions
{
    /// <summary>
    /// The segment is identified by the barcode of the line at the range end. If that barcode
    /// equals the first segment's barcode, only the six opening patterns are tried and the
    /// segment-on-record pattern is not. Otherwise only the segment-on-record pattern is tried. On
    /// failure the out index is -1.
    /// </summary>
    public static bool TryFindSegmentMarkerBegin(
        this IReadOnlyList<TranscribedLine> lines, 
        RangeI searchIndexRange, 
        int searchWindowLineCount,
        IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
        out int segmentBeginIndex)
    {
        var searchBarcodeId = lines[searchIndexRange.End].SegmentBarcodeId;
        var isFirstSegment = allSegments[0].Item.Limit.SegmentBarcodeId == searchBarcodeId;

        // first search for first case that includes inaudible
        if (isFirstSegment)
        {
            // Order matters: an earlier pattern wins even when a later one would match a line
            // closer to the start.
            if (lines.TryFindMatch(TranscriptRegex.BeginsWithInaudibleProceedings(), searchIndexRange, true, true, searchWindowLineCount, out segmentBeginIndex))
                return true;

            if (lines.TryFindMatch(TranscriptRegex.BeginsWithDepoOnRecord(), searchIndexRange, false, false, searchWindowLineCount, out segmentBeginIndex))
                return true;

            if (lines.TryFindMatch(TranscriptRegex.BeginsWithDepoTakenInTheMatter(), searchIndexRange, false, false, searchWindowLineCount, out segmentBeginIndex))
                return true;

            if (lines.TryFindMatch(TranscriptRegex.BeginsWithInaudibleExhibits(), searchIndexRange, true, true, searchWindowLineCount, out segmentBeginIndex))
                return true;

            if (lines.TryFindMatch(TranscriptRegex.BeginsWithInaudibleAppearances(), searchIndexRange, true, true, searchWindowLineCount, out segmentBeginIndex))
                return true;

            if (lines.TryFindMatch(TranscriptRegex.BeginsWithQuestionsBy(), searchIndexRange, true, true, searchWindowLineCount, out segmentBeginIndex))
                return true;
            
            segmentBeginIndex = -1;
            return false; // no audible cases found
        }
        
        // we are looking for this in all cases,
        // it is not an audible line in transcript, it is done by the videographer
        if (lines.TryFindMatch(TranscriptRegex.BeginsWithSegmentOnRecord(), searchIndexRange, false, false, searchWindowLineCount, out segmentBeginIndex))
            return true;

        segmentBeginIndex = -1;
        return false;
    }

    /// <summary>
    /// Mirrors the begin search, but the barcode comes from the line at the range begin and is
    /// compared with the last segment's barcode. For the final segment, six closing patterns are
    /// tried in order. For any other segment, the segment-off-record pattern is tried before the
    /// recess pattern.
    /// </summary>
    public static bool TryFindSegmentMarkerEnd(
        this IReadOnlyList<TranscribedLine> lines, 
        RangeI searchIndexRange, 
        int searchWindowLineCount,
        IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
        out int segmentEndIndex)
    {
        var searchBarcodeId = lines[searchIndexRange.Begin].SegmentBarcodeId;
        var isFinalSegment = allSegments[^1].Item.Limit.SegmentBarcodeId == searchBarcodeId;
        
        if (isFinalSegment)
        {
            if (lines.TryFindMatch(TranscriptRegex.BeginsWithDepoConcluded(), searchIndexRange, true, false, searchWindowLineCount, out segmentEndIndex))
                return true;

            if (lines.TryFindMatch(TranscriptRegex.BeginsWithInaudibleDepoConcluded(), searchIndexRange, true, true, searchWindowLineCount, out segmentEndIndex))
                return true;

            if (lines.TryFindMatch(TranscriptRegex.BeginsWithDepoOffRecord(), searchIndexRange, true, false, searchWindowLineCount, out segmentEndIndex))
                return true;

            if (lines.TryFindMatch(TranscriptRegex.BeginsWithInaudibleErrata(), searchIndexRange, false, true, searchWindowLineCount, out segmentEndIndex))
                return true;
            
            if (lines.TryFindMatch(TranscriptRegex.IsInaudibleFurtherDeponentSaithNot(), searchIndexRange, false, true, searchWindowLineCount, out segmentEndIndex))
                return true;

            if (lines.TryFindMatch(TranscriptRegex.BeginsWithInaudibleWitnessExcused(), searchIndexRange, true, true, searchWindowLineCount, out segmentEndIndex))
                return true;
            
            segmentEndIndex = -1;
            return false; // no audible cases found
        }
        
        // we are looking for this in all cases,
        // it is not an audible line in applicable transcripts, it is done by the videographer
        if (lines.TryFindMatch(TranscriptRegex.BeginsWithSegmentOffRecord(), searchIndexRange, true, false, searchWindowLineCount, out segmentEndIndex))
            return true;

        if (lines.TryFindMatch(TranscriptRegex.BeginsWithInaudibleRecessTaken(), searchIndexRange, true, true, searchWindowLineCount, out segmentEndIndex))
            return true;

        segmentEndIndex = -1;
        return false;
    }

    /// <summary>
    /// Walks from one end of searchIndexRange toward the other and returns the first index whose
    /// window text matches, so scanning from the end yields the latest match and scanning from the
    /// begin yields the earliest. The loop stops before the far endpoint, so that line never starts
    /// a window: for range 10..20 scanned from the end, i runs from 20 down to 11. Windows always
    /// extend forward and never past searchIndexRange.End, whatever the scan direction.
    /// </summary>
    public static bool TryFindMatch(
        this IReadOnlyList<TranscribedLine> lines,
        Regex regex,
        RangeI searchIndexRange,
        bool startFromEnd, 
        bool includeInaudible,
        int windowLineCount, 
        out int segmentEndIndex)
    {
        var index = startFromEnd ? searchIndexRange.End : searchIndexRange.Begin;
        var lastIndex = startFromEnd ? searchIndexRange.Begin : searchIndexRange.End;
        var indexStep = startFromEnd ? -1 : 1;
        for (int i = index; i != lastIndex; i += indexStep)
        {
            var segmentEndsWithText = GetWindowText(i, windowLineCount, searchIndexRange.End, includeInaudible, lines);
            // Blank windows, including any that start on a line with empty text, are skipped
            // rather than tested.
            if (string.IsNullOrWhiteSpace(segmentEndsWithText))
                continue;

            if (!regex.IsMatch(segmentEndsWithText))
                continue;

            segmentEndIndex = i;
            return true;
        }

        segmentEndIndex = -1;
        return false;
    }

    /// <summary>
    /// Builds the text of up to maxLineCount lines, starting at firstLineIndex and going no further
    /// than maxLineIndex. Returns empty when the count is zero, the start lies past the limit, or
    /// the first line's trimmed text is empty.
    /// </summary>
    private static string GetWindowText(
        int firstLineIndex,
        int maxLineCount,
        int maxLineIndex,
        bool includeInaudible,
        IReadOnlyList<TranscribedLine> lines)
    {
        if (maxLineCount == 0 || firstLineIndex > maxLineIndex || string.IsNullOrEmpty(lines[firstLineIndex].TranscriptLine.Item.Text?.Trim()))
            return string.Empty;

        // In a single-line window, an inaudible first line that is excluded yields empty text.
        if (maxLineCount == 1)
        {
            var line = lines[firstLineIndex];
            if (!includeInaudible && line.IsInaudible)
                return string.Empty;
            return line.TranscriptLine.Item.Text?.Trim() ?? string.Empty;
        }

        var parts = new List<string>();

        for (int i = firstLineIndex; i <= maxLineIndex; i++)
        {
            var line = lines[i];
            if (!includeInaudible && line.IsInaudible)
                continue;
            var text = line.TranscriptLine.Item.Text?.Trim() ?? string.Empty;
            parts.Add(text);
            if (parts.Count == maxLineCount)
                break;
        }

        // Joining with a single space lets a phrase that is split across lines reach the regex as
        // one string.
        return parts.Join(" ");
    }
}

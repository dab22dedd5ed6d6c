/*
 * Moves the video timecodes of a selection of transcript lines by one offset, keeping them inside
 * the gaps left by neighbouring synced lines of the same segment. TryGetRange and Apply both call
 * TryGetSyncedSpan to find the first and last synced lines in the selection. TryGetRange works out
 * how far those lines can move. Apply checks the offset against that range, rewrites each line's
 * SyncInfo and then stretches or collapses the lines just before the selection.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.ViewModels.Designations;
using System.Linq;

namespace OblaRo.Transcripts;

public static class TranscriptTimecodeShift
{
    /// <summary>
    /// Tells callers why no range could be produced. None is only set when a synced span was found.
    /// </summary>
    public enum TimecodeShiftProblem
    {
        None,
        NoSyncedLines,
        MultipleSegments,
        InvalidSyncTimes
    }

    /// <summary>
    /// Both bounds are inclusive; Minimum is at most zero and Maximum at least zero when
    /// TryGetRange returns it.
    /// </summary>
    public readonly record struct TimecodeShiftRange(TimeSpan Minimum, TimeSpan Maximum)
    {
        public bool Contains(TimeSpan offset)
        {
            return offset >= Minimum && offset <= Maximum;
        }
    }

    public static bool TryGetRange(IReadOnlyList<ITranscriptLineViewModel> lines,
        IReadOnlyList<ITranscriptLineViewModel> selected, out TimecodeShiftRange range,
        out TimecodeShiftProblem problem)
    {
        if (!TryGetSyncedSpan(lines, selected, out ITranscriptLineViewModel firstSynced,
                out ITranscriptLineViewModel lastSynced, out int videoId, out problem))
        {
            range = new TimecodeShiftRange(TimeSpan.Zero, TimeSpan.Zero);
            return false;
        }

        int firstIndex = lines.IndexOf(firstSynced);
        int lastIndex = lines.IndexOf(lastSynced);
        // With no earlier synced line of the same segment, the lower bound is video time zero.
        TimeSpan previousEnd = TimeSpan.Zero;
        if (firstIndex > 0)
        {
            // Walks back to the nearest synced line of the same segment; unsynced lines and other
            // segments are skipped, not treated as a stop.
            for (int i = firstIndex - 1; i >= 0; i--)
            {
                ITranscriptLineViewModel candidate = lines[i];
                if (candidate.IsSynced && candidate.SyncInfo.SegmentBarcodeId == videoId)
                {
                    previousEnd = lines[i].SyncInfo.VideoTimeRange.Begin;
                    break;
                }
            }
        }

        TimeSpan lastEnd = lastSynced.SyncInfo.VideoTimeRange.End;
        TimeSpan nextBegin = lastEnd;
        if (lastIndex > 0 && lastIndex != lines.Count - 1 && lines[lastIndex + 1].IsSynced &&
            lines[lastIndex + 1].SyncInfo.SegmentBarcodeId == videoId)
        {
            nextBegin = lines[lastIndex + 1].SyncInfo.VideoTimeRange.Begin;
        }

        // The last line's begin may move up to whichever comes first: its own end or the next
        // line's begin.
        TimeSpan maximumEnd = lastEnd;
        if (maximumEnd > nextBegin)
        {
            maximumEnd = nextBegin;
        }

        // Example: an earlier line begins at 10s, the first synced line at 12s, and the last line
        // runs 20s–25s with the next beginning at 24s; the range is then −2s to 4s.
        TimeSpan minimum = previousEnd - firstSynced.SyncInfo.VideoTimeRange.Begin;
        TimeSpan maximum = maximumEnd - lastSynced.SyncInfo.VideoTimeRange.Begin;
        // A positive minimum or negative maximum means the existing times already overlap, so even
        // a zero shift would be out of range.
        if (minimum.TotalMilliseconds > 0 || maximum.TotalMilliseconds < 0)
        {
            problem = TimecodeShiftProblem.InvalidSyncTimes;
            range = new TimecodeShiftRange(TimeSpan.Zero, TimeSpan.Zero);
            return false;
        }

        range = new TimecodeShiftRange(minimum, maximum);
        return true;
    }

    public static bool Apply(IReadOnlyList<ITranscriptLineViewModel> lines,
        IReadOnlyList<ITranscriptLineViewModel> selected, TimeSpan offset)
    {
        // A zero shift changes nothing, so it is reported as not applied.
        if (offset == TimeSpan.Zero)
        {
            return false;
        }

        if (!TryGetRange(lines, selected, out TimecodeShiftRange range, out _) || !range.Contains(offset))
        {
            return false;
        }

        // The result is ignored because TryGetRange has just succeeded on the same inputs.
        _ = TryGetSyncedSpan(lines, selected, out ITranscriptLineViewModel firstSynced,
            out ITranscriptLineViewModel lastSynced, out int videoId, out _);
        TimeSpan previousEnd = firstSynced.SyncInfo.VideoTimeRange.Begin + offset;
        // Walks by LineIndex, so each line's LineIndex must match its position in lines. Unsynced
        // lines in between are shifted as well.
        for (int i = firstSynced.LineIndex; i <= lastSynced.LineIndex; i++)
        {
            ITranscriptLineViewModel line = lines[i];
            TimeRange videoRange = line.SyncInfo.VideoTimeRange;
            // The last synced line keeps its end, so only its begin moves and its length changes.
            TimeSpan end = ReferenceEquals(line, lastSynced) ? videoRange.End : videoRange.End + offset;
            line.SyncInfo = line.SyncInfo.WithVideoTimeRange(new TimeRange(videoRange.Begin + offset, end), null, true);
        }

        // Fills the gap before the shifted block, stopping at the first line from another segment.
        for (int i = firstSynced.LineIndex - 1; i >= 0; i--)
        {
            ITranscriptLineViewModel line = lines[i];
            if (line.SyncInfo.SegmentBarcodeId != videoId)
            {
                break;
            }

            // The nearest earlier synced line is stretched or shortened to end at the new start.
            if (line.IsSynced)
            {
                line.SyncInfo =
                    line.SyncInfo.WithVideoTimeRange(new TimeRange(line.SyncInfo.VideoTimeRange.Begin,
                        previousEnd), null, true);
                break;
            }

            // Unsynced lines in the gap become zero-length at the new start.
            line.SyncInfo =
                line.SyncInfo.WithVideoTimeRange(new TimeRange(previousEnd,
                    previousEnd), null, true);
        }

        return true;
    }

    private static bool TryGetSyncedSpan(IReadOnlyList<ITranscriptLineViewModel> lines,
        IReadOnlyList<ITranscriptLineViewModel> selected, out ITranscriptLineViewModel firstSynced,
        out ITranscriptLineViewModel lastSynced, out int videoId, out TimecodeShiftProblem problem)
    {
        firstSynced = null!;
        lastSynced = null!;
        videoId = 0;
        problem = TimecodeShiftProblem.NoSyncedLines;
        if (lines.Count == 0 || selected.Count == 0)
        {
            return false;
        }

        // The span runs from the first to the last selected line as found in lines, whatever lies
        // between them.
        int start = lines.IndexOf(selected[0]);
        int end = lines.IndexOf(selected[^1]);
        IReadOnlyArray<ITranscriptLineViewModel> synced =
            lines.TakeRange(new RangeI(start, end)).Where(i => i.IsSynced).ToReadOnly();
        if (synced.Count == 0)
        {
            return false;
        }

        videoId = synced[0].SyncInfo.SegmentBarcodeId;
        // Every synced line in the span must share one segment id, or no shift is offered.
        foreach (ITranscriptLineViewModel line in synced)
        {
            if (line.SyncInfo.SegmentBarcodeId != videoId)
            {
                problem = TimecodeShiftProblem.MultipleSegments;
                return false;
            }
        }

        firstSynced = synced[0];
        lastSynced = synced[^1];
        problem = TimecodeShiftProblem.None;
        return true;
    }
}

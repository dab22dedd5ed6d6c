/*
 * Finds transcript lines whose synced video start times run backwards inside each segment's
 * page-line range, and reports them as TimecodeOutOfRange problems. For each range the lines are
 * first cut into runs whose synced times rise in order. Neighbouring runs whose times overlap are
 * then split further. After that, the run with the fewest lines is reported again and again, and
 * the remaining neighbours whose times are back in order are merged, until only one run is left.
 * That last run is never reported. Only synced lines carrying the range's segment id take part in
 * time comparisons, and other lines simply stay in whichever run holds them.
 */
using Autofac;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.ViewModels.Designations;
using TranscriptSyncProblem = OblaRo.ViewModels.Designations.TranscriptSyncProblem;

namespace OblaRo.Transcripts;
public partial class TranscriptToolkit
{
    /// <summary>
    /// Gets all timecode-order problems across every keyed range; the dictionary value is the
    /// segment barcode id that lines in that range are compared against.
    /// </summary>
    List<ITranscriptSyncProblemViewModel> FindLineTimecodeSyncProblems(Dictionary<PageLineRange, int> segmentIdsByPageLineRange,
        IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        List<ITranscriptSyncProblemViewModel> problems = [];

        foreach (PageLineRange range in segmentIdsByPageLineRange.Keys)
        {
            var linesInRange = lines.FindRange(range);
            var segmentId = segmentIdsByPageLineRange[range];
            // Starting at zero means the first synced line of the range is never a problem unless
            // its start time is negative.
            var prevStartTime = TimeSpan.Zero;
            // Keyed by page-line span, each entry holds the lines of one run whose synced times
            // rise in order.
            var problemRanges = new Dictionary<PageLineRange, List<ITranscriptLineViewModel>>();
            // Indexing the first and last element assumes each range yields at least one line.
            var startLine = linesInRange[0].Item.PageLine;
            var endLine = linesInRange[^1].Item.PageLine;
            // rangeEnd trails one line behind the loop, because it is updated only at the bottom
            // of each pass.
            var rangeStart = startLine;
            var rangeEnd = startLine;

            foreach (var l in linesInRange)
            {
                TimeSpan lineStartTime = l.SyncInfo.VideoTimeRange.Begin;
                bool sameSegment = l.SyncInfo.SegmentBarcodeId == segmentId;
                bool lastLine = l.Item.PageLine == endLine;
                bool problem = sameSegment && l.SyncInfo.IsSynced && lineStartTime < prevStartTime;
                if (lastLine || problem)
                {
                    // A last line that is not a problem belongs to the current run, so the end is
                    // stretched to include it.
                    if (lastLine && !problem)
                    {
                        rangeEnd = l.Item.PageLine;
                    }

                    PageLineRange problemRange = new(rangeStart, rangeEnd);
                    var linesInProblemRange = linesInRange.FindRange(problemRange);
                    problemRanges.Add(problemRange, linesInProblemRange);
                    // The problem line starts the next run.
                    rangeStart = l.Item.PageLine;

                    // A last line that is also a problem has no later line to close a run with, so
                    // it gets a single-line run of its own.
                    if (lastLine && problem)
                    {
                        PageLineRange lastLineRange = new(l.Item.PageLine, l.Item.PageLine);
                        problemRanges.Add(lastLineRange, linesInRange.FindRange(lastLineRange));
                    }
                }

                // Only synced lines of this segment update the comparison time, so lines between
                // them neither trigger nor reset the check.
                if (l.SyncInfo.IsSynced && sameSegment)
                {
                    prevStartTime = lineStartTime;
                }

                rangeEnd = l.Item.PageLine;
            }


            var problemRangesInOrder = problemRanges.Keys.OrderBy(k => k.Begin).ToList();
            // split a range where the synced times of its neighbouring range fall inside it
            for (int i = 0; i < problemRangesInOrder.Count - 1; i++)
            {
                var range1 = problemRangesInOrder[i];
                var range2 = problemRangesInOrder[i + 1];
                // Every key in the ordered list came from the dictionary or was added alongside
                // it, so a miss here means the bookkeeping went wrong.
                var hasKey = problemRanges.TryGetValue(range1, out var linesInRange1);
                Guard.IsTrue(hasKey);
                // A neighbour that is no longer in the dictionary is dropped from the ordered
                // list, and the same index is tried again.
                if (!problemRanges.TryGetValue(range2, out var linesInRange2))
                {
                    problemRangesInOrder.RemoveAt(i + 1);
                    i--;
                    continue;
                }
                // These are the start times of the first and last synced lines of this segment in
                // the current run, and the first in the next run. A run without such a line skips
                // the split checks.
                TimeSpan? groupBeginTime = linesInRange1.FirstOrDefault(l => l.IsSynced && l.SyncInfo.SegmentBarcodeId == segmentId)?.SyncInfo.VideoTimeRange.Begin;
                TimeSpan? groupEndTime = linesInRange1.LastOrDefault(l => l.IsSynced && l.SyncInfo.SegmentBarcodeId == segmentId)?.SyncInfo.VideoTimeRange.Begin;
                TimeSpan? nextGroupBeginTime = linesInRange2.FirstOrDefault(l => l.IsSynced && l.SyncInfo.SegmentBarcodeId == segmentId)?.SyncInfo.VideoTimeRange.Begin;
                TimeSpan? groupEndBound = linesInRange1.LastOrDefault(l => l.IsSynced && l.SyncInfo.SegmentBarcodeId == segmentId)?.SyncInfo.VideoTimeRange.Begin;

                if (groupBeginTime.HasValue && groupEndTime.HasValue && nextGroupBeginTime.HasValue && groupEndBound.HasValue)
                {
                    if (nextGroupBeginTime.Value.IsBetween(groupBeginTime.Value, groupEndTime.Value))
                    {
                        // The head keeps lines up to the first synced line of this segment that
                        // starts at or after the next run's begin time, and the tail keeps the
                        // rest. A split happens only when both parts are non-empty, so no empty
                        // run is stored.
                        var list1Head = linesInRange1.TakeWhile(l => !l.IsSynced || l.SyncInfo.SegmentBarcodeId != segmentId || l.SyncInfo.VideoTimeRange.Begin < nextGroupBeginTime.Value).ToList();
                        var list1Tail = linesInRange1.Skip(list1Head.Count).ToList();
                        if (list1Head.Count > 0 && list1Tail.Count > 0)
                        {
                            PageLineRange newRange1 = new(list1Head[0].Item.PageLine, list1Head[^1].Item.PageLine);
                            PageLineRange newRange2 = new(list1Tail[0].Item.PageLine, list1Tail[^1].Item.PageLine);
                            problemRangesInOrder[i] = newRange1;
                            problemRangesInOrder.Insert(i + 1, newRange2);
                            // After the insert, this step leaves i + 1 pointing at the original
                            // neighbouring run for the second check below.
                            i++;
                            problemRanges.Remove(range1);
                            problemRanges.Add(newRange1, list1Head);
                            problemRanges.Add(newRange2, list1Tail);
                        }
                    }

                    // This check uses the time range of the current run as it was before any split
                    // above.
                    if (groupEndTime.Value.IsBetween(nextGroupBeginTime.Value, groupEndBound.Value))
                    {
                        // The neighbouring run is cut at its first synced line of this segment
                        // that starts at or after the current run's last synced time.
                        var list2Head = linesInRange2.TakeWhile(l => !l.IsSynced || l.SyncInfo.SegmentBarcodeId != segmentId || l.SyncInfo.VideoTimeRange.Begin < groupEndTime.Value).ToList();
                        var list2Tail = linesInRange2.Skip(list2Head.Count).ToList();
                        if (list2Head.Count > 0 && list2Tail.Count > 0)
                        {
                            PageLineRange newRange1 = new(list2Head[0].Item.PageLine, list2Head[^1].Item.PageLine);
                            PageLineRange newRange2 = new(list2Tail[0].Item.PageLine, list2Tail[^1].Item.PageLine);
                            problemRangesInOrder[i + 1] = newRange1;
                            problemRangesInOrder.Insert(i + 2, newRange2);
                            // This step moves past the new head, so the loop next pairs the new
                            // tail with the run after it.
                            i++;
                            problemRanges.Remove(range2);
                            problemRanges.Add(newRange1, list2Head);
                            problemRanges.Add(newRange2, list2Tail);
                        }
                    }
                }
            }

            // shrink ranges until every smallest problem is enclosed by a larger problem range
            while (problemRanges.Count > 1)
            {
                // Select a smallest problem
                var smallestRangeEntry = problemRanges.OrderBy(e => e.Value.Count).First();

                // find surrounding ranges (should be only one prior and one after since at groups or line level) that bound the smallest problem entirely within them (not equal to them)
                var beforeRange = problemRanges.OrderByDescending(e => e.Key.End).FirstOrDefault(e => e.Key.End < smallestRangeEntry.Key.Begin).Value;
                // The nearest run ending before the smallest one supplies its last synced line of
                // this segment, and the nearest run starting after it supplies its first such
                // line.
                ITranscriptLineViewModel? beforeLine = beforeRange?.LastOrDefault(l => l.IsSynced && l.SyncInfo.SegmentBarcodeId == segmentId);
                var postRange = problemRanges.OrderBy(e => e.Key.Begin).FirstOrDefault(e => e.Key.Begin > smallestRangeEntry.Key.End).Value;
                ITranscriptLineViewModel? postLine = postRange?.FirstOrDefault(l => l.IsSynced && l.SyncInfo.SegmentBarcodeId == segmentId);
                string message = string.Empty;
                // find surrounding values of problem line timecode, and if they are bounding the problem line, then we can prioritize eliminating this one instead of the bounding lines
                if (beforeLine is not null && postLine is not null && beforeLine.SyncInfo.VideoTimeRange.Begin <= postLine.SyncInfo.VideoTimeRange.Begin)
                {
                    message = $"Timecode must fall between {beforeLine.SyncInfo.VideoTimeRange.Begin:hh\\:mm\\:ss\\.fff} and {postLine.SyncInfo.VideoTimeRange.Begin:hh\\:mm\\:ss\\.fff}.";
                }
                else if (beforeLine != null && postLine == null)
                {
                    message = $"Timecode must fall after the previous synced time of {beforeLine.SyncInfo.VideoTimeRange.Begin:hh\\:mm\\:ss\\.fff}.";
                }
                else if (beforeLine == null && postLine != null)
                {
                    message = $"Timecode must fall before the next synced time of {postLine.SyncInfo.VideoTimeRange.Begin:hh\\:mm\\:ss\\.fff}.";
                }
                else
                {
                    // This message is used when neither neighbour has a synced line, or when the
                    // neighbours themselves are out of order.
                    message = "Timecode must fall between adjacent synced lines.";
                }

                // Every line of the smallest run is reported, including its unsynced lines.
                AddProblems(TranscriptSyncProblem.TimecodeOutOfRange, message,
                    smallestRangeEntry.Value, problems, null);

                problemRanges.Remove(smallestRangeEntry.Key);
                var remainingProblemRangesInOrder = problemRanges.Keys.OrderBy(k => k.Begin).ToList();
                for (int i = 0; i < remainingProblemRangesInOrder.Count - 1; i++)
                {
                    var range1 = remainingProblemRangesInOrder[i];
                    var range2 = remainingProblemRangesInOrder[i + 1];
                    var hasKey = problemRanges.TryGetValue(range1, out var linesInRange1);
                    Guard.IsTrue(hasKey);
                    // skip a range that has been merged into the previous one
                    if (!problemRanges.TryGetValue(range2, out var linesInRange2))
                    {
                        remainingProblemRangesInOrder.RemoveAt(i + 1);
                        i--;
                        continue;
                    }
                    // The MaxValue and MinValue fallbacks mean a run without a synced line of this
                    // segment never compares as in order, so it never merges.
                    var syncedTime1 = linesInRange1.LastOrDefault(l => l.IsSynced && l.SyncInfo.SegmentBarcodeId == segmentId)?.SyncInfo.VideoTimeRange.Begin ?? TimeSpan.MaxValue;
                    var syncedTime2 = linesInRange2.FirstOrDefault(l => l.IsSynced && l.SyncInfo.SegmentBarcodeId == segmentId)?.SyncInfo.VideoTimeRange.Begin ?? TimeSpan.MinValue;
                    // neighbouring ranges whose timecodes are in order are merged into one
                    if (syncedTime1 < syncedTime2)
                    {
                        PageLineRange newRange = new(range1.Begin, range2.End);
                        remainingProblemRangesInOrder[i] = newRange;
                        // This step makes the loop revisit the merged run at i. Its old partner
                        // still sits at i + 1 in the list but is gone from the dictionary, so the
                        // missing-key branch drops it and the merged run is then compared with the
                        // next one.
                        i--;
                        problemRanges.Remove(range1);
                        problemRanges.Remove(range2);
                        problemRanges.Add(newRange, [.. linesInRange1, .. linesInRange2]);
                    }
                }
            }
        }


        // A range whose lines are all in order leaves a single run and adds nothing to this list.
        return problems;
    }
}

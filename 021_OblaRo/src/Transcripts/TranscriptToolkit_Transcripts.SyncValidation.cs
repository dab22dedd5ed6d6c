using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts;

public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
{
    /// <summary>
    /// Gives the lines after line one shared timecode, up to a later line of the same segment.
    /// endSync is that timecode, or segment.Duration when nothing is found.
    /// </summary>
    private static PageLineRange PropagateTimecodeForward(out TimeSpan endSync, ITranscriptLineViewModel line,
        ITranscriptSegmentViewModel segment, IReadOnlyList<ITranscriptLineViewModel> allLines)
    {
        // Skip(lineIndex + 1) treats LineIndex as the line's position in allLines, so the two must
        // agree.
        var lineIndex = line.LineIndex;
        endSync = segment.Duration;

        // Find the last line in this segment, propagate timecode to it.
        // In case we are at the end of the segment, set the timecode to the end of the segment.
        var endLineVm = allLines.Skip(lineIndex + 1).FirstOrDefault(
            l => l.IsSynced &&
                 !l.SyncInfo.HasProblems &&
                 l.SyncInfo.SegmentBarcodeId == segment.Item?.Limit?.SegmentBarcodeId) ??
                        allLines.Skip(lineIndex + 1).LastOrDefault(
                            l => !l.SyncInfo.HasProblems &&
                                 l.SyncInfo.SegmentBarcodeId == segment.Item?.Limit?.SegmentBarcodeId);

        var nextVm = allLines.Skip(lineIndex + 1).FirstOrDefault();

        // If line is the last one, or no later line of the segment is free of problems, no line
        // changes and endSync stays segment.Duration.
        if (nextVm == null || endLineVm == null)
        {
            return PageLineRange.Empty;
        }

        var beginRange = nextVm.Item.PageLine;
        var endRange = endLineVm.Item.PageLine;
        endSync = endLineVm.IsSynced
            ? endLineVm.SyncInfo.VideoTimeRange.Begin
            : segment.Duration;
        // A zero-length range, so every line in between gets the same instant as both begin and
        // end. An unsynced end line gets this range at the segment's duration.
        var videoRange = new TimeRange(endSync, endSync);
        endLineVm.SyncInfo = endLineVm.IsSynced
            ? endLineVm.SyncInfo.WithVideoTimeRange(new TimeRange(videoRange.Begin, endLineVm.SyncInfo.VideoTimeRange.End))
            : endLineVm.SyncInfo.WithVideoTimeRange(videoRange);

        // Update all the lines in between lineIndex and endLineindex
        var skip = lineIndex + 1;
        // Covers the lines strictly between line and endLineVm, since the end line was set above.
        // When endLineVm is the next line, count is 0.
        var count = endLineVm.LineIndex - skip;
        foreach (var toReplaceVm in allLines.Skip(skip).Take(count))
        {
            toReplaceVm.SyncInfo = toReplaceVm.SyncInfo.WithVideoTimeRange(videoRange);
        }

        endRange = endLineVm.Item.PageLine;

        return new PageLineRange(beginRange, endRange);
    }

    public async Task<List<ITranscriptSyncProblemViewModel>> ValidateSync(
            IReadOnlyList<ITranscriptLineViewModel> lines,
            IReadOnlyList<ITranscriptSegmentViewModel> segments)
    {
        // GetSegmentsByPageLineRange reads lines[0] and lines[^1], which would throw on an empty
        // list.
        if (lines.Count == 0)
        {
            return [];
        }
        var problems = new List<ITranscriptSyncProblemViewModel>();

        /*
         * Create Segment Ranges
         * A range is a block of lines that pertain to a segment
         */

        // Get all segment ranges that appear in lines, including unsynched (not yet assigned to a segment).  Return dictionary { segmentId  : range, ... }
        var segmentBarcodeIdsByPageLineRange = GetSegmentsByPageLineRange(lines);
        // Filter segmentBarcodeIdsByPageLineRange to only have synced ranges (with a valid segmentId).  Return dictionary { pageLineRange: segmentId }
        var segmentIdsByPageLineRange = GetSegmentsByPageLineRangeSynched(segmentBarcodeIdsByPageLineRange, lines);

        /*
         * Find Problems
         */

        // Find multiran problems, modifies segmentIdsByPageLineRange and updates the video timestamps (needed for filtering the subsequent out of order & missing checks)
        var multiRangeProblems = FindLineSegmentSyncMultiRangeProblems(segmentIdsByPageLineRange, lines);
        problems.AddRange(multiRangeProblems);

        // Find out of order problems (need to come after MultiRange problem needs to AFTER since that modifies segmentIdsByPageLineRange)
        var outOfOrderIdProblems = FindLineSegmentSyncOutOfOrderProblems(segmentIdsByPageLineRange, lines);
        problems.AddRange(outOfOrderIdProblems);

        // Find missing problems (need to come after MultiRange problem needs to AFTER since that modifies segmentIdsByPageLineRange)
        var missingProblems = FindLineSegmentMissingProblems(segmentIdsByPageLineRange, lines, segments);
        problems.AddRange(missingProblems);

        // Find outside bounds problems (Video time in line is outside of referenced segment, (needs to come after multirange which updates the timecodes));
        var segmentOutOfBoundsProblems = FindLineTimecodeSyncProblems(segmentIdsByPageLineRange, lines);
        problems.AddRange(segmentOutOfBoundsProblems);

        // Update segment limits
        UpdateSegmentLimits(segmentIdsByPageLineRange, segmentBarcodeIdsByPageLineRange, lines, segments);

        // Update segment begin
        SetSegmentBegin(lines);

        await AssignProblems(problems, lines);

        return problems;
    }

    /// <returns>A dictionary in which keys are page/line ranges and values
    ///     are corresponding media segment ids</returns>
    private static Dictionary<PageLineRange, int> GetSegmentsByPageLineRange(
            IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        // Create a dictionary where every key is a page-line range, and
        // every value is the corresponding segment Id, including 0 if
        // there is no segment id.
        var lastLineVm = lines[^1];
        var beginPageLine = lines[0].Item.PageLine;
        var segmentBarcodeId = lines[0].SyncInfo.SegmentBarcodeId;
        var lastDiffLineVm = lines[0];

        var segmentsByRange = new Dictionary<PageLineRange, int>();

        foreach (var lineVm in lines.Skip(1))
        {
            var isLastLine = lineVm == lastLineVm;
            var isDiffSegmentId = lineVm.SyncInfo.SegmentBarcodeId != 0 &&
                                  lineVm.SyncInfo.SegmentBarcodeId !=
                                  segmentBarcodeId;

            if (isDiffSegmentId || isLastLine)
            {
                var endPageLine = isDiffSegmentId
                    ? lastDiffLineVm.Item.PageLine // If last line is a different segment, we want to only end range at the previous line
                    : lineVm.Item.PageLine;

                segmentsByRange.Add(new PageLineRange(
                        beginPageLine,
                        endPageLine),
                    segmentBarcodeId);

                segmentBarcodeId = lineVm.SyncInfo.SegmentBarcodeId;
                beginPageLine = lineVm.Item.PageLine;

                if (isDiffSegmentId && isLastLine)
                {
                    segmentsByRange.Add(new PageLineRange(
                            lineVm.Item.PageLine,
                            lineVm.Item.PageLine),
                        lineVm.SyncInfo.SegmentBarcodeId);

                    segmentBarcodeId = lineVm.SyncInfo.SegmentBarcodeId;
                    beginPageLine = lineVm.Item.PageLine;
                }
            }

            // This is always the previous line, so a range closed by a new id ends just before
            // that line.
            lastDiffLineVm = lineVm;
        }

        return segmentsByRange;
    }

    /// <returns>A dictionary in which keys are page/line ranges and values
    ///     are corresponding media segment ids</returns>
    private static Dictionary<PageLineRange, int> GetSegmentsByPageLineRangeSynched(
            IReadOnlyDictionary<PageLineRange, int> segmentBarcodeIdsByPageLineRange,
            IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        var segmentIdsByRanges = new Dictionary<PageLineRange, int>();

        // Only add synched ranges so we can check what ranges have problems and need syncing
        foreach (var segment in segmentBarcodeIdsByPageLineRange.Where(
                     a => a.Value != 0))
        {
            var referenceBeginRange = segment.Key.Begin;
            var referenceEndRange = segment.Key.End;

            // Find the indexes for the first line on the current segmentId and the last line,
            // we need to do this here so we properly answer IsSynced on a per line basis
            var lineIndex_First = lines.FindLineIndex(referenceBeginRange);
            var linesIndex_Last = lines.FindLineIndex(referenceEndRange);

            // A page/line that is not found gives an index outside the list, and that range is
            // dropped instead of failing.
            if (lineIndex_First < 0 || lineIndex_First >= lines.Count ||
                linesIndex_Last < 0 || linesIndex_Last >= lines.Count)
            {
                continue;
            }

            var distance = linesIndex_Last - lineIndex_First + 1;

            // Ranges can start or end on unsynced lines. Trimming to the first and last synced
            // line keeps only the synced part, and a range with no synced line is dropped.
            var firstSynched = lines
                .Skip(lineIndex_First)
                .Take(distance)
                .FirstOrDefault(l => l.IsSynced)
                ?.Item?
                .PageLine;

            var lastSynched = lines
                .Skip(lineIndex_First)
                .Take(distance)
                .Reverse()
                .FirstOrDefault(l => l.IsSynced)
                ?.Item?
                .PageLine;

            // Both searches run over the same lines, so they find a synced line together or not at
            // all.
            if (firstSynched == null)
            {
                Guard.IsNull(lastSynched, "lastSynchedPageLine");
            }
            else
            {
                Guard.IsNotNull(lastSynched, "lastSynchedPageLine");
                segmentIdsByRanges.Add(new PageLineRange(
                    firstSynched.Value,
                    lastSynched.Value), segment.Value);
            }
        }

        MergeAdjacentRanges(segmentIdsByRanges);

        return segmentIdsByRanges;
    }

    /// <summary>
    /// Find segments assigned to (synched) line ranges that have more range(s)
    ///  than more than one.
    /// </summary>
    private List<ITranscriptSyncProblemViewModel> FindLineSegmentSyncMultiRangeProblems(
            Dictionary<PageLineRange, int> segmentIdsByPageLineRange,
            IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        var problems = new List<ITranscriptSyncProblemViewModel>();

        // Create a dictionary where every key is a segment id and every value
        // is the number of ranges in the transcript for that segment id
        var multiRangeCountsBySegmentId = segmentIdsByPageLineRange
            .GroupBy(kv => kv.Value)
            .Select(g => (Id: g.Key, Count: g.Count()))
            .Where(i => i.Count > 1)
            .ToDictionary(k => k.Id, v => v.Count);

        while (multiRangeCountsBySegmentId.Count > 0)
        {
            // Create a dictionary where keys are the multi-range transcript
            // segment ids from an index of problems, and each value is a list
            // containing all the associated page-line ranges according to the index
            var rangesBySegmentId = segmentIdsByPageLineRange
                .Where(i => multiRangeCountsBySegmentId.ContainsKey(i.Value))
                .GroupBy(i => i.Value)
                .ToDictionary(k => k.Key, k => k
                    .Select(i => i.Key)
                    .ToList());

            var shortestRange = PageLineRange.Empty;
            List<ITranscriptLineViewModel>? shortestRangeLines = null;
            var outOfOrderSegmentId = 0;

            // Find the shortest problem range from the index
            foreach (var segmentId in rangesBySegmentId)
            {
                foreach (var range in segmentId.Value)
                {
                    var lines_range = lines.FindRange(range);

                    // If this range is shorter than the one found previously, or if it's
                    // the first time through the loop (shortestRangeLine==null), then
                    // save the values for comparison in the next iteration
                    if (shortestRangeLines == null || lines_range.Count < shortestRangeLines.Count)
                    {
                        shortestRange = range;
                        shortestRangeLines = lines_range;
                        outOfOrderSegmentId = segmentId.Key;
                    }
                }
            }

            // Ids of 0 were dropped while building the synced ranges, so the chosen id is always
            // positive.
            Guard.IsTrue(shortestRangeLines is { Count: > 0 } &&
                          outOfOrderSegmentId > 0 &&
                         !shortestRange.IsEmpty,
                "foundShortestRange");

            // Find the range with the most lines for the associated outOfOrderId
            var longestRange = PageLineRange.Empty;
            var longestLinesCount = 0;

            foreach (var range in rangesBySegmentId[outOfOrderSegmentId])
            {
                var lineCount = lines.FindLineCount(range);

                if (lineCount > longestLinesCount)
                {
                    longestLinesCount = lineCount;
                    longestRange = range;
                }
            }

            // Store the problem message that includes the shortest range and what it
            // will be updated to
            var message = $"Media segment {outOfOrderSegmentId} is already " +
                          $"synced to lines {longestRange.Begin} through " +
                          $"{longestRange.End}.";

            AddProblems(TranscriptSyncProblem.SegmentOutOfRange,
                message, shortestRangeLines, problems,
                segmentIdsByPageLineRange);

            // The loop ends only when no segment id maps to more than one range. Each pass
            // therefore relies on AddProblems taking the reported range out of
            // segmentIdsByPageLineRange; if the range stayed, the same one would be picked again
            // forever.
            multiRangeCountsBySegmentId = segmentIdsByPageLineRange
                .GroupBy(kv => kv.Value)
                .Select(g => (Id: g.Key, Count: g.Count()))
                .Where(i => i.Count > 1)
                .ToDictionary(k => k.Id, v => v.Count);
        }

        return problems;
    }

    /// <summary>
    /// Reports out-of-order segments, fewest lines first, until the remaining ids are ascending.
    /// </summary>
    private List<ITranscriptSyncProblemViewModel> FindLineSegmentSyncOutOfOrderProblems(
            Dictionary<PageLineRange, int> segmentIdsByPageLineRange,
            IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        var problems = new List<ITranscriptSyncProblemViewModel>();

        // Ranges sort by page/line position, so this lists segment ids in transcript order.
        var ids = segmentIdsByPageLineRange
            .OrderBy(e => e.Key)
            .Select(e => e.Value)
            .Where(v => v > 0)
            .ToList();

        // If the list of ids is ordered, then everything is synched in linear order
        if (ids.IsOrdered())
        {
            return problems;
        }

        // Holds because the multi-range pass has left one range per id, and Single below depends
        // on it.
        Guard.IsTrue(ids.Count == ids.Distinct().Count(), "isUniqueIds");

        // only check for out of order problems within a series of synced values
        Guard.IsTrue(ids.Count > 1, "hasMultipleSegments");

        var outOfOrderRanges = new Dictionary<int, int>();

        for (var i = 0; i < ids.Count; i++)
        {
            var id = ids[i];

            // An id is out of order if any earlier id is larger or any later id is smaller. In [1,
            // 4, 2, 3], ids 4, 2 and 3 are flagged and 1 is not.
            var isPreviousIdGreater = ids.Take(i).Any(s => id < s);
            var isNextIdLess = ids.Skip(i + 1).Any(s => id > s);

            // Determine out-of-range
            if (isPreviousIdGreater || isNextIdLess)
            {
                // Create single range for error message
                var range = segmentIdsByPageLineRange
                    .Single(kv => kv.Value == id)
                    .Key;

                var lineCount = lines.FindLineCount(range);

                outOfOrderRanges.Add(id, lineCount);
            }
        }

        // outOfOrderRanges is built once and never refilled, so First() throws if it empties while
        // ids are still unordered. Example: ids [1, 4, 2, 3], where 4, 2 and 3 cover 10, 3 and 5
        // lines. Id 2 is reported, then 3, which leaves [1, 4] in order.
        do
        {
            // Find smallest id out of range
            var smallestOutOfOrderRangeId = outOfOrderRanges
                .OrderBy(kv => kv.Value)
                .First()
                .Key;

            outOfOrderRanges.Remove(smallestOutOfOrderRangeId);

            var smallestOutOfOrderRange = segmentIdsByPageLineRange
                .Single(kv => kv.Value == smallestOutOfOrderRangeId)
                .Key;

            var outOfOrderMessage = $"Media segment {smallestOutOfOrderRangeId} is " +
                                    $"assigned out of order.";

            AddProblems(TranscriptSyncProblem.SegmentOutOfRange,
                outOfOrderMessage, smallestOutOfOrderRange,
                lines, problems, segmentIdsByPageLineRange);

            ids = segmentIdsByPageLineRange
                .OrderBy(e => e.Key)
                .Select(e => e.Value)
                .Where(v => v > 0)
                .ToList();
        }
        while (!ids.IsOrdered());

        return problems;
    }

    /// <summary>
    /// Reports synced ranges whose segment id is higher than any known segment.
    /// </summary>
    private List<ITranscriptSyncProblemViewModel> FindLineSegmentMissingProblems(
            Dictionary<PageLineRange, int> segmentIdsByPageLineRange,
        IReadOnlyList<ITranscriptLineViewModel> lines,
            IReadOnlyList<ITranscriptSegmentViewModel> allSegments)
    {
        var problems = new List<ITranscriptSyncProblemViewModel>();

        // Order followed by Distinct keeps the list sorted, so ids[^1] is the highest id.
        var ids = allSegments
            .Select(s => s.Item.Limit.SegmentBarcodeId)
            .Order()
            .Distinct()
            .ToList();

        // Must have at least one synced segment
        if (ids.Count == 0)
        {
            return problems;
        }

        // Ids must run 1, 2, 3, … with no gaps, so maxId also equals the number of segments.
        Guard.IsTrue(ids.IsSequential() && ids[0] == 1, "isConsecutiveFrom1");

        var maxId = ids[^1];

        // These are handled by AddOutOfRangeSegments; but that method
        // assumes all the segments are synced, so we exclude them here
        var idsByRange = segmentIdsByPageLineRange
            .Where(x => x.Value == 0 || x.Value > maxId)
            .ToDictionary();

        // Iterates a copy because AddProblems receives segmentIdsByPageLineRange, and a Dictionary
        // that changes while being enumerated throws. Example: with segments 1-5, a range synced
        // to 7 is reported as not existing.
        foreach (var kvp in idsByRange)
        {
            var missingMessage = $"Media segment {kvp.Value} does not exist.";

            AddProblems(TranscriptSyncProblem.SegmentOutOfRange,
                missingMessage, kvp.Key, lines, problems,
                segmentIdsByPageLineRange);
        }

        return problems;
    }
}

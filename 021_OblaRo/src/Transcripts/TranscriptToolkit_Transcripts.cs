/*
 * Persists a deposition's segment records, builds the segment and line entries of the transcript
 * DTO, loads and saves the transcript XML with rotating backups, and edits line sync timecodes. In
 * the synced path, SaveDepositionSynced deletes stored segments missing from the given list and
 * then saves everything in one read-write session. FillTranscriptDtoSynced relies on
 * CreateSegmentDtos, which rewrites segment page/line ranges, barcode ids and limit times in place
 * before calling CreateTranscriptLineDtos for each segment. The unsynced path instead uses a
 * single placeholder segment. SetTimecode first propagates backward, then computes the end
 * forward, then syncs the line and validates.
 */
using Autofac;

using CommunityToolkit.Mvvm.ComponentModel;

using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

using System.Xml.Serialization;

using Index = System.Index;
using TimeRange = OblaRo.TimeRange;

namespace OblaRo.Transcripts;

public partial class TranscriptToolkit
{
    /// <summary>
    /// Treats the given list as the complete, ordered set of segments for the deposition; stored
    /// segments not in it are deleted.
    /// </summary>
    private async Task SaveDepositionSynced( Deposition depo, Transcript transcript, IReadOnlyList<DepositionSegment> segments, IRepository repository )
    {
        var limits      = segments.SelectToReadOnlyWhereNotNull(s => s.Limit);
        var hasSegments = (segments.Count > 0);
        // Must hold before indexing firstSegment below.
        Guard.IsTrue(hasSegments);

        var firstSegment = segments[0];

        // Read segments currently in database
        var segmentsInDB = await repository.Read(r => depo.GetChildren(r, true));

        // Find any records that were deleted during transcript correction
        var syncedSegmentIds            = segments.SelectToReadOnly(s => s.AutoId);
        var segmentIdsInDB              = segmentsInDB.SelectToReadOnly(s => s.AutoId);
        // Ids stored but no longer in the list; e.g. stored {1,2,3}, given {1,3} gives {2}, so
        // record 2 is deleted.
        var deletedSegmentIds           = segmentIdsInDB.Except(syncedSegmentIds).ToReadOnly();
        var segmentsToDelete            = segmentsInDB.Where(s => deletedSegmentIds.Contains(s.AutoId)).ToReadOnly();

        if (segmentsToDelete.Count > 0)
        {
            Log.Info($"Updated segment collection: [{ segmentIdsInDB }] -> [{ syncedSegmentIds }]; deleted [{ deletedSegmentIds }]");

            var deleteParam = new DeleteRecordsCommandParameter()
            {
                Records                     = segmentsToDelete,
                SuppressConfirmationPrompt  = true,
                SuppressNotifications       = true,
            };
            // Deletion runs through the shared delete command without prompts or notifications,
            // followed by a fixed 500 ms wait before the save starts.
            await CommandManager.Commands.DeleteRecords.Execute(deleteParam);
            await Task.Delay(500);
        }


        // The deposition's file name and relative path are taken from the first segment.
        depo.Filename           = firstSegment.Filename;
        depo.RelativePath       = firstSegment.RelativePath;
        // Children are replaced by the given list, so the list order becomes the display order.
        depo.Children.SetItems(segments.ToReadOnly());
        depo.Children.ReassignDisplayOrder();

        // Nothing is committed until CommitChanges; the session is disposed at the end of the
        // method by the using declaration.
        using var repo = await repository.OpenReadWrite();
        await repo.Save(segments);
        await repo.Save(limits);
        await repo.Save(depo);
        await repo.Save(transcript);
        await repo.CommitChanges();
    }

    private async Task SaveDepositionUnsynced(Deposition depo, Transcript transcript, IRepository repository)
    {
        var segments                        = depo.Children.ReadOnly;
        // Valid only when the deposition has exactly one child and that child's transcript is not
        // synced.
        var hasSingleUnsynchedSegment       = segments.Count == 1 && MediaRecord.IsTranscriptSynced(segments[0]) == false;
        Guard.IsTrue(hasSingleUnsynchedSegment);

        var limits = segments.SelectToReadOnlyWhereNotNull(s => s.Limit);

        using var repo = await repository.OpenReadWrite();
        await repo.Save(segments);
        await repo.Save(limits);
        await repo.Save(depo);
        await repo.Save(transcript);
        await repo.CommitChanges();
    }

    private static void FillTranscriptDtoSynced(DepositionDto depoDto, Transcript transcript, IReadOnlyList<ITranscriptSegmentViewModel> segments, IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        var hasSegments     = (segments.Count > 0);
        Guard.IsTrue(hasSegments);

        var segmentDtos     = CreateSegmentDtos(segments, lines);

        depoDto.Segments    = segmentDtos.ToArray();
        depoDto.SyncInfo    = Dto.Dto.Create(transcript.SyncInfo);
        depoDto.SyncHistory = Dto.Dto.CreateEach(transcript.SyncHistory);

        // Each line must land in exactly one segment's range, so the per-segment line counts must
        // add up to the total.
        var allLinesAccountedFor = depoDto.Segments?.Select(s => s.TranscriptLines?.Length ?? 0).DefaultIfEmpty().Sum() == lines.Count;
        Guard.IsTrue(allLinesAccountedFor);
    }

    private static void FillTranscriptDtoUnsynced(DepositionDto depoDto, Transcript transcript, IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        // All lines go into the one placeholder segment built by CreateSegmentDtoUnsynched.
        var segmentDto      = CreateSegmentDtoUnsynched(lines.ToItems());
        depoDto.Segments    = [segmentDto];

        var allLinesAccountedFor = depoDto.Segments?.Select(s => s.TranscriptLines?.Length ?? 0).DefaultIfEmpty().Sum() == lines.Count;
        Guard.IsTrue(allLinesAccountedFor);
    }

    /// <summary>
    /// Mutates the view models: the first non-empty range's begin, every non-empty range's end,
    /// barcode ids, and limit times when a limit has no duration.
    /// </summary>
    private static List<DepositionSegmentDto> CreateSegmentDtos(IReadOnlyList<ITranscriptSegmentViewModel> segments, IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        var retval      = new List<DepositionSegmentDto>();
        var segmentId   = 0;
        var offset      = TimeSpan.Zero;

        if (lines.Count > 0)
        {
            // Force the first transcript line to the same page line as the first segment
            var firstPgLn   = lines[0].Item.PageLine;
            // Moving the first non-empty range's begin to the first line keeps leading lines from
            // falling outside every segment.
            var firstSeg    = segments.FirstOrDefault(s => s.PageLineRange.IsEmpty == false);
            if (firstSeg != null)
            {
                if (firstSeg.PageLineRange.Begin != firstPgLn)
                {
                    firstSeg.PageLineRange = new PageLineRange(firstPgLn, firstSeg.PageLineRange.End);
                }
            }
        }

        foreach (var segment in segments)
        {
            // Ids are 1-based in list order, counting segments with empty ranges too.
            segmentId++;
            segment.Item.BarcodeId              = segmentId;
            segment.Item.Limit.SegmentBarcodeId = segmentId;

            if (segment.PageLineRange.IsEmpty == false)
            {
                // Set last page/line if next page/line begins
                var nextSeg = segments.Skip(segmentId).FirstOrDefault(s => s.PageLineRange.IsEmpty == false && (object)s != (object)segment);
                PageLine lastPgLn;
                if (nextSeg != null)
                {
                    var nextPageLineIndex = TranscriptLineExtensions.FindLineIndex(lines, nextSeg.PageLineRange.Begin);
                    Guard.IsTrue(nextPageLineIndex > 0);
                    // A range ends on the line just before the next range starts; e.g. the next
                    // begins at line index 40, so this one ends at index 39. The guard requires at
                    // least one line before it.
                    lastPgLn            = lines[nextPageLineIndex - 1].Item.PageLine;
                }
                else
                {
                    var hasLines        = (lines.Count > 0);
                    Guard.IsTrue(hasLines);
                    // The last non-empty segment runs through the final transcript line.
                    lastPgLn            = lines[^1].Item.PageLine;
                }

                if (segment.PageLineRange.End != lastPgLn)
                {
                    segment.PageLineRange = new PageLineRange(segment.PageLineRange.Begin, lastPgLn);
                }
            }

            // Runs over the full line list before each segment's line DTOs are built.
            TranscriptLineExtensions.CorrectSyncTimes(lines);
            var lineDtos        = CreateTranscriptLineDtos(segment, lines);

            var duration        = segment.Item.Limit.Duration;
            // A limit without a duration is placed right after the earlier segments; e.g. earlier
            // durations of 10 and 5 minutes give a limit of 15 minutes to 15 minutes plus this
            // segment's duration. A limit that has a duration keeps its own times, but the offset
            // still advances by it.
            if (duration == TimeSpan.Zero)
            {
                duration                        = segment.Duration;
                segment.Item.Limit.StartTime    = offset;
                segment.Item.Limit.StopTime     = offset + duration;
            }

            offset += duration;

            // DTO times are relative to the segment, from 0 to its duration in seconds.
            var segmentDto      = new DepositionSegmentDto()
            {
                Id              = segment.Item.Limit.SegmentBarcodeId,
                Filename        = segment.Item.Filename,
                StartTime       = 0,
                StopTime        = duration.TotalSeconds,

                FirstPgLn       = segment.PageLineRange.BeginPgLn,
                LastPgLn        = segment.PageLineRange.EndPgLn,

                TranscriptLines = lineDtos,
            };

            retval.Add(segmentDto);
        }

        return retval;
    }

    /// <summary>
    /// Returns the lines from the range's begin through its end inclusive. An empty array results
    /// when there are no lines or the range is empty, and an exception is thrown when either bound
    /// is not found. Each selected line is linked to the segment, and its sync state is copied onto
    /// its model.
    /// </summary>
    public static TranscriptLineDto[] CreateTranscriptLineDtos(ITranscriptSegmentViewModel segment, IReadOnlyList<ITranscriptLineViewModel> allLines)
    {
        if ((allLines.Count == 0) || (segment.PageLineRange.IsEmpty == true))
        {
            return [];
        }

        var firstLineIndex      = TranscriptLineExtensions.FindLineIndex(allLines, segment.PageLineRange.Begin);
        var lastLineIndex       = TranscriptLineExtensions.FindLineIndex(allLines, segment.PageLineRange.End);
        if (firstLineIndex < 0 || lastLineIndex < 0)
        {
            throw new ArgumentException("Segment page/line range is not valid for the lines provided.");
        }

        // Inclusive count; e.g. indexes 10 through 14 give 5 lines.
        var count               = lastLineIndex - firstLineIndex + 1;
        var retval              = new List<TranscriptLineDto>(count);

        foreach (var line in allLines.Skip(firstLineIndex).Take(count))
        {
            line.Segment                = segment.Item;
            line.Item.IsSynced          = line.IsSynced;
            line.Item.VideoId           = segment.Item.Limit.SegmentBarcodeId;

            line.Item.VideoRange        = line.SyncInfo.VideoTimeRange;
            // Only synced lines carry a score; all others get null.
            line.Item.SyncScore         = (line.IsSynced == true) ? line.SyncInfo.Score : null;

            retval.Add(new TranscriptLineDto(line.Item));

            // Reset sync info modified flag since segments are only saved once
            var syncInfo        = line.SyncInfo;
            // The flag is cleared only after the DTO has captured the line, so the change is
            // recorded once.
            if (syncInfo.IsModified == true)
            {
                line.SyncInfo   = syncInfo.Unmodified();
            }
        }

        return retval.ToArray();
    }

    /// <summary>
    /// Builds a placeholder segment with id 1, the no-sync file name and zero times, spanning the
    /// lowest to highest page/line of the lines. With null lines, both bounds are MinValue and
    /// TranscriptLines is null.
    /// </summary>
    public static DepositionSegmentDto CreateSegmentDtoUnsynched(IReadOnlyList<TranscriptLine>? lines = null)
    {
        var firstPgLn   = lines?.Select(l => l.PageLine).DefaultIfEmpty(PageLine.MinValue).Min() ?? PageLine.MinValue;
        var lastPgLn    = lines?.Select(l => l.PageLine).DefaultIfEmpty(PageLine.MinValue).Max() ?? PageLine.MinValue;
        var lineDtos    = lines?.Select(l => new TranscriptLineDto(l)).ToArray();

        return new DepositionSegmentDto()
        {
            Id              = 1,
            Filename        = Constants.FilenameNoSync,
            StartTime       = 0,
            StopTime        = 0,

            FirstPgLn       = firstPgLn.PgLn,
            LastPgLn        = lastPgLn.PgLn,

            TranscriptLines = lineDtos,
        };
    }

    /// <summary>
    /// Explicit interface member forwarding to the static overload.
    /// </summary>
    bool ITranscriptToolkit.TryLoadTranscriptDto(Deposition depo, out TranscriptDto? dto, bool doNotCopyToRecords)
    {
        return TryLoadTranscriptDto(depo, out dto, doNotCopyToRecords);
    }

    /// <summary>
    /// Loads the XML document from the transcript file path of the deposition.
    /// </summary>
    public static bool TryLoadTranscriptDto(Deposition depo, out TranscriptDto? dto, bool doNotCopyToRecords = false)
    {
        dto         = null;

        var xmlPath = depo?.Transcript?.GetAbsoluteFilePath();
        // A null deposition or transcript gives a null path, and File.Exists returns false for
        // null, so the method returns false.
        if (File.Exists(xmlPath) == false)
        {
            return false;
        }

        dto         = XmlUtil.Load<TranscriptDto>(xmlPath);
        if (doNotCopyToRecords == false)
        {
            // Unless told otherwise, the loaded content is copied onto the deposition's records.
            dto.CopyTo(depo, true);
        }
        
        return (dto != null);
    }

    public void SaveTranscriptDto(TranscriptDto dto, Transcript transcript, int maxBackupCount = 0)
    {
        var xmlPath     = transcript.GetAbsoluteFilePath();
        SaveTranscriptDto(xmlPath, dto, maxBackupCount);
    }

    /// <summary>
    /// Writes to a temporary file first, then swaps it in for the target.
    /// </summary>
    public void SaveTranscriptDto(string xmlPath, TranscriptDto dto, int maxBackupCount = 0)
    {
        // Save to temp file first then move 
        var tempXmlPath     = DataContext.FileManager.GetFirstAvailableFilePath(xmlPath + ".tmp");
        XmlUtil.Save(dto, tempXmlPath, DataContext.FileManager);

        var fName           = Path.GetFileNameWithoutExtension(xmlPath);
        var ext             = Path.GetExtension(xmlPath);
        var dirPath         = Path.GetDirectoryName(xmlPath)!;
        const string bkType = "backup";

        // Remove all but ones found to keep
        string? backupPath  = null;
        // Backups share the base name; e.g. for depo.xml the pattern is depo_backup*.xml in the
        // same directory only.
        var query           = Directory.EnumerateFiles(dirPath, $"{fName}_{bkType}*{ext}", SearchOption.TopDirectoryOnly);
        if (query.Count() > 0)
        {
            // Newest first, the first maxBackupCount-1 are kept and the rest deleted, leaving room
            // for the backup made below. Example: 3 keeps two. With the default 0, Skip(-1) skips
            // nothing, so every existing backup is deleted.
            foreach (var file in query.Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTime).Skip(maxBackupCount - 1).ToList())
            {
                File.Delete(file.FullName);
            }
        }

        // Backup existing primary file, but using the backup pattern 
        backupPath          = DataContext.FileManager.GetFirstAvailableFilePath(xmlPath.Replace(ext, "_" + bkType + ext));

        if (File.Exists(xmlPath) == true)
        {
            // An existing file is replaced by the temp file, with backupPath passed as the backup
            // target; otherwise the temp file is simply moved into place.
            DataContext.FileManager.Replace(tempXmlPath, xmlPath, backupPath);
        }
        else
        {
            File.Move(tempXmlPath, xmlPath);
        }
    }

    /// <summary>
    /// Resets every given line to unsynced, keeping its video range and segment barcode id; the
    /// task finishes once the dispatcher has run the loop.
    /// </summary>
    public Task ClearTimecode(IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        // Clear all synced lines to unsynced on the UI thread
        return OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
        {
            foreach (var line in lines)
            {
                var videoRange  = line.SyncInfo.VideoTimeRange;
                line.SyncInfo   = TranscriptLineSyncInfo.Unsynced(videoRange, line.SyncInfo.SegmentBarcodeId, true);
            }
        });
    }

    public async Task SetTimecode(TimeSpan syncBegin, ITranscriptLineViewModel line, ITranscriptSegmentViewModel segment, IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments)
    {
        // Search for the preceding synced transcript line.
        PropagateTimecodeBackward(syncBegin, line, segment, allLines);

        var syncEnd         = TimeSpan.Zero;
        // The forward pass yields the end of the line's range, which must not precede syncBegin.
        PropagateTimecodeForward(out syncEnd, line, segment, allLines);

        var segBarcodeId    = segment.Item.Limit.SegmentBarcodeId;
        var areTimecodesInOrder = (syncBegin <= syncEnd);
        Guard.IsTrue(areTimecodesInOrder);
        // The line is marked synced with a score of 0 before the whole transcript is validated.
        line.SyncInfo       = TranscriptLineSyncInfo.Synced(new TimeRange(syncBegin, syncEnd), segBarcodeId, 0, true);
        await ValidateSync(allLines, allSegments);
        return;
    }

    /// <summary>
    /// Picks an anchor before the line in the same segment with no sync problems: the nearest
    /// synced one, or else the earliest such line. The anchor's range is stretched to end at pos,
    /// or set to pos..pos if unsynced, and every line in between collapses to pos..pos.
    /// </summary>
    private static PageLineRange PropagateTimecodeBackward(TimeSpan pos, ITranscriptLineViewModel line, ITranscriptSegmentViewModel segment, IReadOnlyList<ITranscriptLineViewModel> allLines)
    {
        var earliestLineIndex       = line.LineIndex;

        var firstLine               = allLines.Take(earliestLineIndex).Reverse().FirstOrDefault(l => l.IsSynced == true && l.SyncInfo.HasProblems == false && l.SyncInfo.SegmentBarcodeId == segment.Item?.Limit?.SegmentBarcodeId) 
                                      ?? allLines.Take(earliestLineIndex).FirstOrDefault(l => l.SyncInfo.HasProblems == false && l.SyncInfo.SegmentBarcodeId == segment.Item?.Limit?.SegmentBarcodeId);

        // The line directly before the target, whose page/line ends the returned range.
        var nextLine                = allLines.Skip(earliestLineIndex - 1).FirstOrDefault();

        if (firstLine == null || nextLine == null)
        {
            return PageLineRange.Empty;
        }

        var nextPgLn                = nextLine.Item.PageLine;

        var timeRange               = new TimeRange(pos, pos);
        firstLine.SyncInfo          = (firstLine.IsSynced == true) ? firstLine.SyncInfo.WithVideoTimeRange(new TimeRange(firstLine.SyncInfo.VideoTimeRange.Begin, timeRange.End)) : firstLine.SyncInfo.WithVideoTimeRange(timeRange);

        var firstLineIndex          = firstLine.LineIndex + 1;
        // Covers only the lines strictly between anchor and target; e.g. anchor at 5 and target at
        // 9 updates 6, 7 and 8.
        var count                   = line.LineIndex - firstLineIndex;

        foreach (var l in allLines.Skip(firstLineIndex).Take(count))
        {
            l.SyncInfo              = l.SyncInfo.WithVideoTimeRange(timeRange);
        }

        return new PageLineRange(firstLine.Item.PageLine, nextPgLn);
    }
}

/*
 * Reads a transcript database holding one Info record plus its Main page lines and Mpegs rows, and
 * turns it into a single deposition DTO split into video segments for DepositionMediaImport.
 * Import loads every record inside one read-only transaction and sorts lines by page-line and
 * mpegs by Index. CreateDepositionDto then hands the lines out to the mpegs in turn by timecode.
 * CreateDepositionSegmentDto turns each segment's lines into transcript lines with video times
 * relative to that mpeg. Depositions the media import produces are inserted into the notebook
 * given at construction, when there is one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Models;
using OblaRo.Utils;
using OblaRo.Threading;

namespace OblaRo.IO.Import;

public class TranscriptsSanctionImport : MdbImport
{
    public TranscriptsSanctionImport(
        string path,
        IImportContext importContext) :
    this (
        path,
        addToNotebook: null,
        importContext)
    {
    }

    public TranscriptsSanctionImport(
        string path,
        Notebook? addToNotebook,
        IImportContext importContext) :
    base (path, importContext)
    {
        AddToNotebook = addToNotebook;
    }

    /// <summary>
    /// When null, Import skips the notebook insert and only imports the media.
    /// </summary>
    private Notebook? AddToNotebook { get; }

    public override async Task Import(IExecutionStatus status)
    {
        var infoRecordSource = this.ImportContext.Repository.CreateRecordSource<SanctionTranscript>("Info");
        var pageLinesRecordSource = this.ImportContext.Repository.CreateRecordSource<SanctionTranscriptPageLine>("Main");
        var mpegsRecordSource = this.ImportContext.Repository.CreateRecordSource<SanctionTranscriptMpeg>("Mpegs");

        SanctionTranscript info;
        var database = infoRecordSource.DataContext.GetDatabase(Path);
        using (var transaction = database.BeginTransaction(DatabaseAccess.ReadOnly))
        {
            var infoRecords = database.SelectRecords<SanctionTranscript>(
                transaction,
                infoRecordSource,
                range: null,
                status.CancellationToken);

            // Exactly one Info record is required: zero and more than one fail with different
            // messages, and no lines or mpegs are read in either case.
            if (infoRecords.Count == 0)
            {
                throw new ImportException(
                    "No transcript information was found.",
                    this);
            }
            else if (infoRecords.Count != 1)
            {
                throw new ImportException(
                    "Info table contains incorrect number of records.",
                    this);
            }

            info = infoRecords[0];

            info.PageLines.AddRange(database.SelectRecords<SanctionTranscriptPageLine>(
                transaction,
                pageLinesRecordSource,
                range: null,
                status.CancellationToken));

            info.Mpegs.AddRange(database.SelectRecords<SanctionTranscriptMpeg>(
                transaction,
                mpegsRecordSource,
                range: null,
                status.CancellationToken));
        }

        var comparer = Comparer<int>.Default;

        // CreateDepositionDto walks the lines in this order and assigns each to the current mpeg,
        // so this sort decides which segment a line lands in.
        info.PageLines.Sort((SanctionTranscriptPageLine x, SanctionTranscriptPageLine y) =>
            comparer.Compare(x.GetPageLine(), y.GetPageLine()));

        info.Mpegs.Sort((SanctionTranscriptMpeg x, SanctionTranscriptMpeg y) =>
            comparer.Compare(x.Index, y.Index));


        
        var dto = new TranscriptDto() 
        {
            Depositions = new [] { CreateDepositionDto(info) }
        };
        var source = dto.Depositions?.FirstOrDefault();

        var depos = ReadOnlyArray<Deposition>.Empty;
        if (source != null)
        {
            var mediaImport = new DepositionMediaImport(source.AsReadOnlyArrayOf<DepositionDto>(), this);
            await mediaImport.Import(status);

            depos = mediaImport
                .ImportedMedia
                .ToReadOnlyWhereOfType<Deposition>();
        }


        // Runs only when a notebook was given and the media import yielded at least one
        // Deposition.
        if (this.AddToNotebook != null && depos.Count > 0)
        {
            await this.ImportContext.Repository.Write(w => 
                w.InsertNotebooks(depos, this.AddToNotebook));          
        }
    }

    private static DepositionDto CreateDepositionDto(SanctionTranscript source)
    {
        var dto = new DepositionDto()
        {
            DepoFirstName = source.FirstName,
            DepoLastName = source.LastName,
            Date = source.DateText,
            Time = string.Empty,
            LinesPerPage = source.LinesPerPage
        };

        var mpegs = source.Mpegs.ReadOnly;

        // With no Mpegs rows, one mpeg is built from the Info record with Index 1 and the no-sync
        // file name, so the lines still get a segment.
        if (mpegs.Count == 0)
        {
            var fromMainInfoWithoutMpegs = source.CreateMpeg();
            fromMainInfoWithoutMpegs.Index = 1;
            fromMainInfoWithoutMpegs.FullPath = Constants.FilenameNoSync;

            mpegs = fromMainInfoWithoutMpegs.AsReadOnlyArrayOf<SanctionTranscriptMpeg>();
        }

        var allLines = source.PageLines.ReadOnly;
        // The line cursor is shared across mpegs, so each mpeg continues where the previous one
        // stopped and no line is given to two segments.
        var i = 0;

        var segmentDtos = new List<DepositionSegmentDto>(mpegs.Count);

        var segmentLines = new List<SanctionTranscriptPageLine>();

        foreach (var mpeg in mpegs)
        {
            // Stop is absolute: an mpeg with Offset 100 and Duration 50 takes lines up to timecode
            // 150.
            var videoStop = mpeg.Offset + mpeg.Duration;

            segmentLines.Clear();

            // With stops 100 and 200 and lines timed 10, 50 and 120, the first mpeg gets 10 and
            // 50. The loop breaks on 120 without consuming it, so the next mpeg starts with it.
            // Lines past the last stop are dropped, and lines with LineNum 0 are skipped
            // everywhere.
            for (; i < allLines.Count; i++)
            {
                var line = allLines[i];
                if (line.LineNum == 0)
                {
                    continue;
                }
                else if (line.Timecode > videoStop)
                {
                    break;
                }

                segmentLines.Add(line);
            }

            var segmentDto = CreateDepositionSegmentDto(
                mpeg,
                segmentLines.AsReadOnlyArray());

            segmentDtos.Add(segmentDto);
        }

        dto.Segments = segmentDtos.ToArray();

        return dto;
    }


    private static DepositionSegmentDto CreateDepositionSegmentDto(
        SanctionTranscriptMpeg source,
        IReadOnlyArray<SanctionTranscriptPageLine> lines)
    {
        var dto = new DepositionSegmentDto()
        {
            Filename = System.IO.Path.GetFileName(source.FullPath),
            Id = source.Index,
            StartTime = 0,
            StopTime = source.Duration,
        };

        if (lines.Count == 0)
        {
            return dto;
        }

        // Page-line bounds are taken from the incoming page-line order, before the lines are
        // reordered by Index below.
        dto.FirstPgLn = lines[0].GetPageLine();
        dto.LastPgLn = lines[lines.Count - 1].GetPageLine();

        var dtoLines = new List<TranscriptLineDto>(lines.Count);

        // Smallest positive timecode, or the default zero when none is positive, so unsynced zero
        // timecodes do not pull it down.
        var minTimeInMpeg = lines
            .Select(l => l.Timecode)
            .Where(t => t > 0)
            .DefaultIfEmpty()
            .Min();

        // Made relative to the mpeg only when it is not already below the offset, so it never goes
        // negative.
        if (minTimeInMpeg >= source.Offset)
        {
            minTimeInMpeg -= source.Offset;
        }

        var currentVideoStop = minTimeInMpeg;
        // Holds the segment's Duration and becomes the stop time of a synced line with no synced
        // line after it.
        var offset = source.Duration;

        lines = lines
            .OrderBy(l => l.Index)
            .ToArray(lines.Count)
            .AsReadOnlyArray();

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line.LineNum == 0)
            {
                continue;
            }
            var text = line.GetTextOnly(out string prefix);

            var nextLine = i + 1 < lines.Count ? lines[i + 1] : null;
            // Consecutive lines sharing a page-line are merged into one transcript line joined by
            // a single space, and i skips past them.
            while (nextLine?.GetPageLine() == line.GetPageLine())
            {
                text = text.TrimEnd(' ') + " " + nextLine.GetTextOnly(out _).TrimStart(' ');

                i++;

                nextLine = i + 1 < lines.Count ? lines[i + 1] : null;
            }

            // An unsynced line starts and stops at the previous stop, giving it zero length.
            var videoStart = currentVideoStop;
            if (line.IsSynced())
            {
                // Finds the next synced line; if none exists, nextLine is left on the last line,
                // which is unsynced, so the else branch applies.
                for (var j = i + 1; j < lines.Count; j++)
                {
                    nextLine = lines[j];
                    if (nextLine.IsSynced())
                    {
                        break;
                    }
                }

                // With Offset 100, a line at timecode 130 and the next synced line at 145, start
                // is 30 and stop is 45; the Max calls keep times from moving backwards.
                videoStart = Math.Max(videoStart, line.Timecode - source.Offset);

                currentVideoStop = videoStart;
                if (nextLine?.IsSynced() == true)
                {
                    currentVideoStop = Math.Max(currentVideoStop, nextLine.Timecode - source.Offset);
                }
                else
                {
                    currentVideoStop = offset;
                }
            }

            var dtoLine = new TranscriptLineDto()
            {
                Page = line.PageNum,
                Line = line.LineNum,
                VideoStart = videoStart,
                VideoStop = currentVideoStop,
                VideoId = source.Index,
                Prefix = prefix,
                IsEdited = false.ToYesNo(),
                IsSynched = line.IsSynced().ToYesNo(),
                IsRedacted = line.Redact.ToYesNo(),
                Text = text.Trim()
            };

            dtoLines.Add(dtoLine);
        }

        dto.TranscriptLines = dtoLines.ToArray();

        return dto;
    }
}

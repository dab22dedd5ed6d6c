/*
 * Turns a set of selected transcript lines into scene records inserted into a script, and loads
 * the deposition list. Lines are split into runs of consecutive line indexes, and each run is then
 * split by video id. Each such part becomes a limit-bearing child of its first segment and a scene
 * record that points at that child. Segment-side objects are saved inside the loop, while the
 * script, the new records and the renumbered siblings are persisted once after it. LoadDepositions
 * replaces Depositions and then raises DepositionsChanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Comparers;

namespace OblaRo.Transcripts;

public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
{
    /// <summary>
    /// Forwards to GenerateSceneRecords with the arguments reordered; index is the position in the
    /// script's children where the first new record is inserted.
    /// </summary>
    public Task<List<ISceneRecord>> InsertDesignationScenes(int index, IScriptRecord script, Deposition deposition, Highlighter highlighter, IReadOnlyList<TranscriptLine> transcriptLines, IRepositoryReadWriteContext repo)
        => GenerateSceneRecords(deposition, highlighter, script, repo, transcriptLines, index);

    public async Task<List<ISceneRecord>> GenerateSceneRecords(Deposition deposition, Highlighter highlighter, IScriptRecord script, IRepositoryReadWriteContext repo, IReadOnlyList<TranscriptLine> transcriptLines, int index)
    {
        var transcript = deposition.Transcript;

        // When either is missing, nothing is loaded or saved and the caller gets an empty list.
        if (highlighter == null || transcript == null)
        {
            return new();
        }

        var sceneRecords = new List<ISceneRecord>();

        // Children must be loaded before the Insert and ReassignDisplayOrder calls below use them.
        await script.LoadChildren(repo);

        // Group transcript lines by non consecutive lines
        var readAlongs = new List<RangeI>();
        var readAlongStart = 0;

        for (int i=0; i<transcriptLines.Count; i++)
        {
            var lineIndex = transcriptLines[i].Index;
            // The last line gets -1 as its next index, so the final run is closed as well.
            var nextIndex = i < transcriptLines.Count - 1 ? transcriptLines[i + 1].Index : -1;

            // A break falls wherever the next index is not one higher; for indexes 4,5,6,9,10 the
            // ranges are (0,2) and (3,4).
            if (nextIndex!=lineIndex+1)
            {
                readAlongs.Add(new RangeI(readAlongStart, i));
                readAlongStart = i + 1;
            }
        }

        foreach (var readAlongIndexRange in readAlongs)
        {
            var readAlongLines = transcriptLines.Skip(readAlongIndexRange.Begin).Take(readAlongIndexRange.Length).ToReadOnly();

            // Videos are handled in ascending id order, so records from one run are inserted in
            // that order.
            var videoIds = readAlongLines.Select(s => s.VideoId).Distinct().OrderBy(s => s);

            foreach (var videoId in videoIds)
            {
                var videoLines = readAlongLines.Where(l => l.VideoId == videoId).ToReadOnly();

                var segment = await GetFirstSegment(deposition, videoLines, repo);

                // Parts whose first segment or its limit is missing produce no scene and do not
                // advance index.
                if (segment?.Limit == null)
                {
                    continue;
                }

                var first = videoLines[0];
                var last = videoLines[^1];

                // Longest single line duration, kept on the limit as MaxLineTime in seconds.
                var maxTime = videoLines.Max(l => l.Duration);

                var sceneLineChild = segment.CreateChild();

                var sceneRange = new TimeRange(first.VideoStartTime, last.VideoStopTime);

                // For synced segments, the segment's limit range is offset by its negated begin,
                // and both scene ends are constrained to that offset range.
                if (segment.IsTranscriptSynced())
                {
                    var offset = segment.Limit.TimeRange.Offset(segment.Limit.TimeRange.Begin.Negate());
                    var sceneBegin = sceneRange.Begin.Constrain(offset);
                    var sceneEnd = sceneRange.End.Constrain(offset);

                    sceneRange = new TimeRange(sceneBegin, sceneEnd);
                }

                var limit = new Limit(this.DataContext)
                {
                    StartTime = sceneRange.Begin,
                    StopTime = sceneRange.End,
                    FirstPageLine = first.PageLine,
                    LastPageLine = last.PageLine,
                    HighlighterId = highlighter.Id,
                    SegmentBarcodeId = videoId,

                    MaxLineTime = maxTime.TotalSeconds
                };

                sceneLineChild.Limit = limit;
                segment.Children.Add(sceneLineChild);

                //Initial Save
                sceneLineChild.SetDefaultName();
                // The new child, its limit and the segment that now holds the child are each saved
                // before the scene record is built.
                await repo.Save(sceneLineChild);
                await repo.Save(limit);
                await repo.Save(segment);

                var sceneRecord = (ISceneRecord)script.CreateChild();

                sceneRecord.SetDefaults(OblaRoContext.AppSettings);
                sceneRecord.Attachment = sceneLineChild;                
                sceneRecord.SetParent(script);
                // DisplayOrder is index plus one; incrementing index after the insert keeps later
                // records after earlier ones.
                sceneRecord.DisplayOrder = index + 1;

                script.Children.Insert(index, sceneRecord);
                sceneRecords.Add(sceneRecord);
                index++;
            }
        }

        await repo.Save(script);

        // Renumbers every child after the insertions; new records are inserted and the renumbered
        // set is updated as separate calls.
        var updatedChildren = script.Children.ReassignDisplayOrder();

        await repo.Insert(sceneRecords.AsReadOnlyArray());
        await repo.Update(updatedChildren);

        return sceneRecords;
    }

    public async Task LoadDepositions(IRepositoryReadContext repo)
    {
        // A null filter is passed, and the results are ordered by Id using IdComparer.
        var depositions = (await repo.Select<Deposition>(null))
            .OrderBy(h => h.Id, IdComparer.Default);

        Depositions = depositions.ToReadOnly();

        // Raised only after Depositions is replaced, so handlers read the new list.
        await DepositionsChanged.InvokeAsync(this, EventArgs.Empty);
    }
}

/*
 * Builds the flat list of elements for an objection report from a script's designation scenes and
 * the report's columns. CreateRootElements checks the columns and resets objection usage counters.
 * It then either emits one designations element per scene and matching column, or hands off to the
 * transcript path, which puts transcript text between and after the designations.
 * CreateDesignationsElement turns one scene, or a group of overlapping scenes, into a designations
 * element. It attaches objections, and then responses and rulings found through column index
 * links. The UsageCount on each remark is shared state for the whole run, so the reset must happen
 * before any element is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Transcripts;

namespace OblaRo.Reporting;

public static class ObjectionReportHelper
{
    /// <summary>
    /// Throws when no DesignationsColumn is present, because every element is built for one. A
    /// scene counts only when its designation has a Limit whose highlighter belongs to a
    /// designation column. In the default arrangement, a scene that matches two columns yields two
    /// elements, one per column.
    /// </summary>
    public static async Task<IReadOnlyArray<ObjectionReportDeposition>> CreateRootElements(IScriptRecord script, IReadOnlyArray<ObjectionReportColumn> columns, DesignationArrangement arrangement, IReadOnlyArray<Highlighter> highlighters, IRepository repo, ITranscriptToolkit transcriptToolkit)
    {
        var rec = script;
        var designationColumns = columns.ToReadOnlyWhereOfType<DesignationsColumn>();
        if (designationColumns.Count == 0)
        {
            throw new Exception("Missing designation column.");
        }
        // Union of highlighter ids across all designation columns, used as a first filter before
        // finding the specific columns for each scene.
        var highlighterIds = designationColumns.SelectMany(c => c.HighlighterIds).SelectDistinctToArray().AsReadOnlyArray();

        await rec.LoadChildren(repo);
        var scenes = rec.Children.Cast<ISceneRecord>().Where(s => s.Attachment is Designation).ToReadOnly();
        var elements = new List<ObjectionReportDeposition>();
        var countsByColumn = new Dictionary<DesignationsColumn, int>();

        foreach (var dc in designationColumns)
        {
            countsByColumn.Add(dc, 0);
        }

        // LoadObjections treats UsageCount <= 0 as "not yet placed", so counts left on these
        // remarks by an earlier call would otherwise hide objections. The reset comes before the
        // branch, so both arrangements start from zero.
        foreach (var oc in columns.OfType<ObjectionsColumnBase>())
        {
            foreach (var remark in oc.Content)
            {
                remark.UsageCount = 0;
            }
        }

        if (arrangement is DesignationArrangement.Transcript)
        {
            // The transcript path filters by column and deposition itself, so it receives every
            // designation scene unfiltered.
            return await CreateRootElementsWithTranscript(scenes, columns, highlighters, repo, transcriptToolkit);
        }
        foreach (var scene in scenes)
        {
            if (scene.Attachment is Designation designation)
            {
                if (designation.Limit is not null && highlighterIds.Contains(designation.Limit.HighlighterId))
                {
                    // The deposition is the designation's grandparent.
                    var depo = ((Designation)scene.Attachment).Parent.Parent;
                    var columnsForScene = designationColumns.Where(c => c.HighlighterIds.Contains(designation.Limit.HighlighterId)).ToReadOnly();
                    foreach (var dc in columnsForScene)
                    {
                        var designationEl = await CreateDesignationsElement(depo, scene.AsReadOnlyArrayOf(), dc, columns, highlighters, repo, transcriptToolkit);
                        // Indexes count separately per column. For example, if scenes A and B
                        // match the first column and only B matches the second, the indexes are 0,
                        // 1 and 0.
                        designationEl.Index = countsByColumn[dc];
                        countsByColumn[dc]++;
                        elements.Add(designationEl);
                    }
                }
            }
        }

        return elements.AsReadOnlyArray();
    }

    /// <summary>
    /// For each designation column and each deposition, emits a header, then alternates transcript
    /// text and designations elements in page-line order, and ends with the text after the last
    /// designation. A deposition with no matching scenes or no transcript lines is skipped
    /// entirely, header included.
    /// </summary>
    private static async Task<IReadOnlyArray<ObjectionReportDeposition>> CreateRootElementsWithTranscript(IReadOnlyArray<ISceneRecord> scenes, IReadOnlyArray<ObjectionReportColumn> columns, IReadOnlyArray<Highlighter> highlighters, IRepository repo, ITranscriptToolkit transcriptToolkit)
    {
        var designationColumns = columns.ToReadOnlyWhereOfType<DesignationsColumn>();
        var elements = new List<ObjectionReportDeposition>();
        // Each deposition is collected once and has its children loaded once here, rather than
        // once per column.
        var depositions = scenes.Select(s => (s.Attachment as Designation)?.Parent?.Parent).WhereNotNull().Distinct(EquivalenceComparer<Deposition>.Default).ToReadOnly();
        foreach (var deposition in depositions)
        {
            await deposition.LoadChildren(repo);
        }

        foreach (var dc in designationColumns)
        {
            var highlighterIds = dc.HighlighterIds;
            foreach (var deposition in depositions)
            {
                // Sorting by first page line, then DisplayOrder, is what the grouping below relies
                // on, because a group only grows forward through consecutive scenes.
                var scns = scenes.Where(s =>
                    s.Attachment is Designation d
                    && d.Parent?.Parent?.Id == deposition.Id
                    && d.Limit is not null && highlighterIds.Contains(d.Limit.HighlighterId)
                ).OrderBy(s => ((Designation)s.Attachment).Limit.FirstPageLine).ThenBy(s => s.DisplayOrder).ToList();
                if (scns.Count == 0 || !deposition.TryGetTranscriptLines(out var transcriptLines))
                {
                    continue;
                }

                var depoHeader = new ObjectionReportDepositionHeader {Column = dc, Deposition = deposition};
                depoHeader.Segments = await deposition.GetChildren(repo);
                elements.Add(depoHeader);
                // Holds the previously emitted designations element; the end of its range marks
                // where the next run of transcript text starts.
                ObjectionReportDesignations? designationsEl = null;
                for (var i = 0; i < scns.Count; i++)
                {
                    var scene = scns[i];
                    var designation = scene.Attachment as Designation;
                    var dgRange = designation?.Limit.PageLineRange ?? PageLineRange.Empty;
                    ObjectionReportDesignations? designationEl = null;
                    var nextScene = i < (scns.Count - 1) ? scns[i + 1] : null;
                    var nextRange = (nextScene?.Attachment as Designation)?.Limit.PageLineRange ?? PageLineRange.Empty;
                    // Consecutive overlapping scenes are merged into one element. For example,
                    // ranges 1:1-1:10, 1:5-1:20, 1:18-2:3 and 3:1-3:5 give one group covering
                    // 1:1-2:3, and the last scene stands alone. At the end of the list, the next
                    // range falls back to PageLineRange.Empty.
                    if (dgRange.Overlaps(nextRange))
                    {
                        var overlapScenes = new List<ISceneRecord>([scene]);
                        var highestRange = dgRange;
                        int j = i + 1;
                        while (highestRange.Overlaps(nextRange))
                        {
                            highestRange = highestRange.Union(nextRange);
                            if (nextScene is not null)
                            {
                                overlapScenes.Add(nextScene);
                            }
                            // Moves i to the last scene consumed, so the for loop's increment
                            // resumes just after the group.
                            i = j;
                            ++j;
                            nextScene = j < scns.Count ? scns[j] : null;
                            nextRange = (nextScene?.Attachment as Designation)?.Limit.PageLineRange ?? PageLineRange.Empty;
                        }
                        designationEl = await CreateDesignationsElement(deposition, overlapScenes.AsReadOnlyArray(), dc, columns, highlighters, repo, transcriptToolkit);
                    }
                    else
                    {
                        designationEl = await CreateDesignationsElement(deposition, scene.AsReadOnlyArrayOf(), dc, columns, highlighters, repo, transcriptToolkit);
                    }
                    // The gap runs from the line after the previous group's end to the line before
                    // this group's first line. Because of the sort, `designation` is the group's
                    // first scene, with the lowest first line. For example, a previous end at
                    // index 40 and a first line at index 45 give start 41, end 44 and 4 lines.
                    // Adjacent or overlapping ranges give a count of 0 or less, and no text
                    // element.
                    var lineIndexStart = transcriptLines.FindLineIndex(designationsEl?.PageLineRange.End) + 1;
                    var lineIndexEnd = transcriptLines.FindLineIndex(designation!.Limit.FirstPageLine) - 1;
                    var count = (lineIndexEnd - lineIndexStart) + 1;
                    if (count > 0)
                    {
                        var textBeforeEl = new ObjectionReportTranscriptText {Column = dc, Deposition = deposition};
                        textBeforeEl.Segments = await deposition.GetChildren(repo);
                        textBeforeEl.Lines.AddRange(transcriptLines.Skip(lineIndexStart).Take(count));
                        elements.Add(textBeforeEl);
                    }
                    // Index here is the element's position in the flat list, counting headers and
                    // text elements, unlike the per-column counter in the default path.
                    designationEl.Index = elements.Count;
                    elements.Add(designationEl);
                    designationsEl = designationEl;
                }
                // Emits the trailing transcript text after the last group. If that group ends on
                // the final transcript line, countAfter is 0 and nothing is added.
                var lineIndexStartAfter = transcriptLines.FindLineIndex(designationsEl?.PageLineRange.End) + 1;
                var lineIndexEndAfter = transcriptLines.Count - 1;
                var countAfter = (lineIndexEndAfter - lineIndexStartAfter) + 1;
                if (countAfter > 0)
                {
                    var textAfterEl = new ObjectionReportTranscriptText {Column = dc, Deposition = deposition};
                    textAfterEl.Segments = await deposition.GetChildren(repo);
                    textAfterEl.Lines.AddRange(transcriptLines.Skip(lineIndexStartAfter).Take(countAfter));
                    elements.Add(textAfterEl);
                }
            }
        }

        return elements.AsReadOnlyArray();
    }

    /// <summary>
    /// Creates one designations element for the given scenes and grows its PageLineRange as the
    /// union of every designation added. When several overlapping scenes are passed, each page line
    /// ends up in the latest scene that covers it, and earlier scenes keep only the parts before
    /// and after that scene.
    /// </summary>
    private static async Task<ObjectionReportDesignations> CreateDesignationsElement(Deposition deposition, IReadOnlyArray<ISceneRecord> scenes, DesignationsColumn column, IReadOnlyArray<ObjectionReportColumn> columns, IReadOnlyArray<Highlighter> highlighters, IRepository repo, ITranscriptToolkit transcriptToolkit)
    {
        var designationsEl = new ObjectionReportDesignations
        {
            Deposition = deposition,
            Segments = await deposition.GetChildren(repo),
            Column = column
        };
        // Objection columns are linked to this designation column by its position in the columns
        // list, not by reference.
        var objColumns = columns.OfType<ObjectionsColumn>().Where(c => c.ObjectingToColumnIndex == columns.IndexOf(column)).ToReadOnly();
        foreach (ISceneRecord scene in scenes)
        {
            var designation = scene.Attachment as Designation;
            Guard.IsNotNull(designation);
            // Each scene must have a Designation attachment and a highlighter matching its Limit;
            // the Guard calls enforce both.
            var highlighter = highlighters.FirstOrDefault(h => h.Id == designation?.Limit.HighlighterId);
            Guard.IsNotNull(highlighter);
            var lines = designation.GetDesignationLines(false);
            var pgLnRange = designation.Limit.PageLineRange;
            IReadOnlyArray<ObjectionReportDesignation> overlappingPriors = ReadOnlyArray<ObjectionReportDesignation>.Empty;
            // With several scenes, earlier designation entries lose every line inside the current
            // range. For example, if A covers 1:1-1:20 and the current B covers 1:5-1:10, A keeps
            // 1:1-1:4 and 1:11-1:20 until the split below.
            if (scenes.Count > 1)
            {
                overlappingPriors = designationsEl.Designations.Where(d => d.Lines.Any(l => pgLnRange.Contains(l.PageLine))).ToReadOnly();
                foreach (var overlappingPrior in overlappingPriors)
                {
                    overlappingPrior.Lines.RemoveAll(l => pgLnRange.Contains(l.PageLine));
                }
            }
            var designationEl = new ObjectionReportDesignation
            {
                Designation = designation,
                Deposition = designation.Parent?.Parent,
                Segments = await deposition.GetChildren(repo),
                Highlighter = highlighter,
                Scene = scene,
            };
            designationEl.Lines.AddRange(lines);
            designationsEl.Designations.Add(designationEl);
            designationsEl.PageLineRange = designationsEl.PageLineRange.Union(designation.Limit.PageLineRange);
            // Prior lines beyond the current range's end move into a new entry added after the
            // current one, so the list stays in page order. In the example, A keeps 1:1-1:4, B has
            // 1:5-1:10, and a new A entry holds 1:11-1:20.
            if (overlappingPriors.Count > 0)
            {
                foreach (var overlappingPrior in overlappingPriors.Where(d => d.Lines.Any(l => pgLnRange.End < l.PageLine)))
                {
                    var lineMatches = overlappingPrior.Lines.Where(l => pgLnRange.End < l.PageLine).ToReadOnly();
                    overlappingPrior.Lines.RemoveEach(lineMatches);
                    var priorDesignationEl = new ObjectionReportDesignation
                    {
                        Designation = overlappingPrior.Designation,
                        Deposition = overlappingPrior.Designation.Parent?.Parent,
                        Highlighter = overlappingPrior.Highlighter,
                        Scene = overlappingPrior.Scene,
                    };
                    priorDesignationEl.Lines.AddRange(lineMatches);
                    designationsEl.Designations.Add(priorDesignationEl);
                    designationsEl.PageLineRange = designationsEl.PageLineRange.Union(overlappingPrior.Designation.Limit.PageLineRange);
                }
            }
            // Objections are found only for the current scene's entry. Responses and rulings then
            // attach to each objection through columns whose RespondingToColumnIndex or
            // RulingOnColumnIndex equals this objection column's index.
            foreach (var oc in objColumns)
            {
                var objections = LoadObjections(oc, designationEl, transcriptToolkit.FileManager);
                designationsEl.Objections.AddRange(objections);
                var ocIndex = columns.IndexOf(oc);
                foreach (var rc in columns.OfType<ResponsesColumn>().ToReadOnly().Where(c => c.RespondingToColumnIndex == ocIndex))
                {
                    foreach (var objection in objections)
                    {
                        var responses = LoadResponses(rc, objection, transcriptToolkit);
                        objection.Responses.AddRange(responses);
                    }
                }
                foreach (var rc in columns.OfType<RulingsColumn>().ToReadOnly().Where(c => c.RulingOnColumnIndex == ocIndex))
                {
                    foreach (var objection in objections)
                    {
                        var rulings = LoadRulings(rc, objection, transcriptToolkit);
                        objection.Rulings.AddRange(rulings);
                    }
                }
            }
        }
        return designationsEl;
    }

    /// <summary>
    /// Returns the remarks in the column that match the designation's deposition and range, wrapped
    /// as objection elements, and counts each use on the remark.
    /// </summary>
    private static IReadOnlyArray<ObjectionReportObjection> LoadObjections(ObjectionsColumn column, ObjectionReportDesignation designationEl, IFileManager fileManager)
    {
        var elements = new List<ObjectionReportObjection>();
        // The column's content is loaded from its file only when it is still empty and the path
        // names an existing file; otherwise the loop below finds nothing.
        if (column.Content.Count == 0 && fileManager.IsFile(column.FilePath))
        {
            column.FillContent();
        }
        foreach (var remark in column.Content)
        {
            // Unless duplicates are allowed, a remark is placed only once per run: the first
            // designation it matches, in processing order, takes it, and later matches skip it.
            if (remark.UsageCount <= 0 || column.AllowDuplicateObjections)
            {
                // Called with exact: false, unlike the response and ruling lookups, which pass
                // exact: true against the objection's own range.
                if (remark.Matches(designationEl?.Designation?.Parent?.Parent?.Id, designationEl?.Designation?.Limit?.PageLineRange ?? PageLineRange.Empty, exact: false))
                {
                    var element = new ObjectionReportObjection
                    {
                        ObjectedTo = designationEl,
                        Column = column,
                        Objection = remark
                    };
                    elements.Add(element);
                    remark.UsageCount++;
                }
            }
        }
        return elements.AsReadOnlyArray();
    }

    /// <summary>
    /// Unlike objections, responses have no UsageCount filter, so one response is attached to every
    /// objection whose deposition and range it matches; the count is still incremented.
    /// </summary>
    private static IReadOnlyArray<ObjectionReportResponse> LoadResponses(ResponsesColumn column, ObjectionReportObjection objectionEl, ITranscriptToolkit transcriptToolkit)
    {
        var elements = new List<ObjectionReportResponse>();
        if (column.Content.Count == 0 && transcriptToolkit.FileManager.IsFile(column.FilePath))
        {
            column.FillContent();
        }
        foreach (var remark in column.Content)
        {
            if (remark.Matches(objectionEl?.ObjectedTo?.Designation?.Parent?.Parent?.Id, objectionEl?.Objection?.Range ?? PageLineRange.Empty, exact: true))
            {
                var element = new ObjectionReportResponse
                {
                    RespondedTo = objectionEl,
                    Column = column,
                    Response = remark
                };
                elements.Add(element);
                remark.UsageCount++;
            }
        }
        return elements.AsReadOnlyArray();
    }

    /// <summary>
    /// Mirrors LoadResponses for rulings: content is loaded lazily, matching uses exact: true
    /// against the objection's range, and a ruling may attach to several objections.
    /// </summary>
    private static IReadOnlyArray<ObjectionReportRuling> LoadRulings(RulingsColumn column, ObjectionReportObjection objectionEl, ITranscriptToolkit transcriptToolkit)
    {
        var elements = new List<ObjectionReportRuling>();
        if (column.Content.Count == 0 && transcriptToolkit.FileManager.IsFile(column.FilePath))
        {
            column.FillContent();
        }
        foreach (var remark in column.Content)
        {
            if (remark.Matches(objectionEl?.ObjectedTo?.Designation?.Parent?.Parent?.Id, objectionEl?.Objection?.Range ?? PageLineRange.Empty, exact: true))
            {
                var element = new ObjectionReportRuling
                {
                    RespondedTo = objectionEl,
                    Column = column,
                    Ruling = remark
                };
                elements.Add(element);
                remark.UsageCount++;
            }
        }
        return elements.AsReadOnlyArray();
    }
}

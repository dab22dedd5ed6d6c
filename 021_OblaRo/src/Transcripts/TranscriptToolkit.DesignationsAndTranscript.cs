/*
 * Edits designations and their scripts, and builds and saves transcript view models for a
 * deposition. The editing methods change records in memory, gather only the ones that actually
 * changed, and save them to the given repository context in one update, posting a messenger notice
 * when something changed. SplitScript groups a script's scenes, then creates one new script per
 * group, with a barcode id and a name built by Format; AddNewDesignationScript fills each new
 * script. SaveTranscript corrects sync times and rewrites the loaded transcript DTO, synced or
 * unsynced depending on whether segments exist. It then saves the file and the deposition.
 * InsertLink and SplitScript hold the case context for their whole run and return null or empty if
 * it cannot be held.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Transcripts;

public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
{
    #region Methods: Designations

    /// <summary>
    /// Returns the links whose PageLine lies outside the lowest-to-highest PageLine of the given
    /// lines. For example, if the lines span 10:01 to 12:25, a link at 13:02 is returned. With no
    /// lines there is no range, so every link counts as out of range.
    /// </summary>
    public List<Link> GetLinksOutOfRange(IReadOnlyList<Link> links, IReadOnlyList<TranscriptLine> lines)
    {
        Guard.IsNotNull(links);
        Guard.IsNotNull(lines);

        if (links.Count == 0)
        {
            return [];
        }

        if (lines.Count == 0)
        {
            return links.ToList();
        }

        // Min and Max are used rather than the first and last elements, so the order of the lines
        // does not matter.
        var minPageLine = lines.Min(l => l.PageLine);
        var maxPageLine = lines.Max(l => l.PageLine);

        return links.Where(l => l.PageLine < minPageLine || l.PageLine > maxPageLine).ToList();
    }

    /// <summary>
    /// Picks one of three cases from where the removed range sits. If it starts at or before the
    /// designation's first line, the designation is trimmed to begin at range.End. If it ends at or
    /// after the last line, it is trimmed to end at range.Begin. Otherwise the designation is split
    /// at range.End. The scene is returned on success, and null when there is no limit or the
    /// update fails. It throws if the transcript lines cannot be loaded.
    /// </summary>
    public async Task<ISceneRecord?> RemoveLines(ISceneRecord scene, Designation designation, PageLineRange range, IRepositoryReadWriteContext repo)
    {
        if (!designation.TryGetTranscriptLines(out var lines))
        {
            throw new Exception("Failed to load transcript lines.");
        }

        var designationRange = designation?.Limit;
        if (designationRange is null)
        {
            return null;
        }

        if (range.Begin <= designationRange.FirstPageLine)
        {
            if (!await UpdateDesignation(designation!, new PageLineRange(range.End, designationRange.LastPageLine), 1, 0, repo))
            {
                return null;
            }

            return scene;
        }
        else if (range.End >= designationRange.LastPageLine)
        {
            if (!await UpdateDesignation(designation!, new PageLineRange(designationRange.FirstPageLine, range.Begin), 0, -1, repo))
            {
                return null;
            }

            return scene;
        }
        else
        {
            // The count is inclusive. For example, a removed range at line indices 40 to 44 gives
            // 44 - 40 + 1 = 5 lines, which SplitDesignation receives together with range.End.
            var firstIndex = lines.FindLineIndex(range.Begin);
            var lastIndex = lines.FindLineIndex(range.End);
            var count = lastIndex - firstIndex + 1;
            return await SplitDesignation(scene, designation!, range.End, 1, count, repo);
        }
    }

    /// <summary>
    /// Only designations whose ScrollText differs from the requested state are changed, and a
    /// missing attribute set reads as not scrolling. All changes go out in one repository update,
    /// and the method returns true only if at least one designation changed.
    /// </summary>
    public async Task<bool> SetScrollingTextVisible(IReadOnlyList<Designation> designations, bool isVisible, IRepositoryReadWriteContext repo)
    {
        var updated = new List<Designation>();

        foreach (var designation in designations)
        {
            if (designation.Attributes?.ScrollText is true && !isVisible)
            {
                designation.GetAttributes().ScrollText = false;
                updated.Add(designation);
            }
            else if (designation.Attributes?.ScrollText is not true && isVisible)
            {
                designation.GetAttributes().ScrollText = true;
                updated.Add(designation);
            }
        }

        if (updated.Count > 0)
        {
            await repo.Update(updated.AsReadOnlyArray());
            Messenger.Notify("Updated designations.");

            return true;
        }

        return false;
    }

    /// <summary>
    /// A missing attribute set reads as video shown. For example, a designation whose video is
    /// already hidden, with isVisible false, gives true == true and is skipped.
    /// </summary>
    public async Task<bool> SetDesignationVideoVisible(IReadOnlyList<Designation> designations, bool isVisible, IRepositoryReadWriteContext repo)
    {
        var hideVideo = !isVisible;

        var updated = new List<Designation>();

        foreach (var designation in designations)
        {
            if ((designation.Attributes?.HideVideo is true) != hideVideo)
            {
                designation.GetAttributes().HideVideo = hideVideo;
                updated.Add(designation);
            }
        }

        if (updated.Count > 0)
        {
            await repo.Update(updated.AsReadOnlyArray());
            Messenger.Notify("Updated designations.");

            return true;
        }

        return false;
    }

    /// <summary>
    /// The highlighter id is stored on the Limit, so both the designation and its limit go into the
    /// update batch. Null designations and designations without a limit are skipped.
    /// </summary>
    public async Task<bool> SetHighlighter(IReadOnlyList<Designation> designations, int highlighterId, IRepositoryReadWriteContext repo)
    {
        var updated = new List<IRecord>();

        foreach (var designation in designations)
        {
            var limit = designation?.Limit;
            if (limit != null && limit.HighlighterId != highlighterId)
            {
                limit.HighlighterId = highlighterId;
                updated.Add(designation!);
                updated.Add(limit);
            }
        }

        if (updated.Count > 0)
        {
            await repo.Update(updated.AsReadOnlyArray());

            // The notice is posted only when the id matches a known highlighter, but the method
            // still returns true after updating.
            var highlighter = Highlighters.FirstOrDefault(h => h.Id == highlighterId);
            if (highlighter != null)
            {
                Messenger.Notify($"Assigned highlighter: '{highlighter.Id}. {highlighter.Description}'");
            }

            return true;
        }

        return false;
    }

    private static string? Format(IReadOnlyList<DesignationScene>? scenes, string? format)
    {
        if (scenes == null || scenes.Count == 0 || string.IsNullOrWhiteSpace(format))
        {
            return null;
        }

        var firstDesignation = scenes.FirstOrDefault(s => s.Attachment is Designation)?.Attachment as Designation;
        var lastDesignation = scenes.LastOrDefault(s => s.Attachment is Designation)?.Attachment as Designation ?? firstDesignation;

        var firstRange = firstDesignation?.Limit;
        var lastRange = lastDesignation?.Limit;
        if (firstRange == null || lastRange == null || firstDesignation?.Parent?.Parent is not Deposition depo)
        {
            return null;
        }

        var transcript = depo.Transcript;

        Guard.IsNotNull(transcript);

        var formatted = format!;

        var nameParts = SplitToFirstLastName(transcript.Deponent ?? string.Empty, true);
        var first = nameParts[0];
        var last = nameParts[1];
        // Empty name parts give empty initials instead of failing on the range slice.
        var firstInitial = first.Length > 0 ? first[..1] : string.Empty;
        var lastInitial = last.Length > 0 ? last[..1] : string.Empty;
        var beginPageLine = firstRange.PageLineRange.Begin;
        var endPageLine = lastRange.PageLineRange.End;

        formatted = formatted.Replace("[FI]", firstInitial);
        formatted = formatted.Replace("[LI]", lastInitial);
        formatted = formatted.Replace("[FN]", first);
        formatted = formatted.Replace("[LN]", last);
        formatted = formatted.Replace("[BPG]", beginPageLine.Page.ToString());
        formatted = formatted.Replace("[BLN]", beginPageLine.Line.ToString("00"));
        formatted = formatted.Replace("[EPG]", endPageLine.Page.ToString());
        formatted = formatted.Replace("[ELN]", endPageLine.Line.ToString("00"));

        return formatted;
    }

    /// <summary>
    /// Returns an empty array when the case context cannot be held or the script has no children.
    /// </summary>
    public async Task<IReadOnlyArray<DesignationScript>> SplitScript(DesignationScript script, ScriptSplitMethod method, string startingId, string? nameFormat, IRepositoryReadWriteContext repo, IExecutionStatus status)
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
        {
            return ReadOnlyArray<DesignationScript>.Empty;
        }

        using var context = caseContext;
        await script.LoadChildren(repo);
        var children = script.Children.ReadOnly;
        if (children.Count == 0)
        {
            return ReadOnlyArray<DesignationScript>.Empty;
        }

        // Groups the scenes in order. SplitAll puts each scene in its own group.
        // SplitOnAutoAdvance starts a new group after any scene that is not auto-advance, so a
        // chain of auto-advance scenes stays with the scene that ends it. Any other method keeps
        // one group. For example, A(auto), B(not auto), C gives [A, B] and [C].
        var sceneLists = new List<List<DesignationScene>>();
        var current = new List<DesignationScene>();
        sceneLists.Add(current);

        for (var i = 0; i < children.Count; i++)
        {
            var scene = children[i];
            var firstScene = current.Count == 0;
            if (!firstScene)
            {
                var isAutoAdvance = current[^1].GetAttributes().IsAutoAdvance;
                var splitAll = method == ScriptSplitMethod.SplitAll;
                var splitOnAutoAdvance = method == ScriptSplitMethod.SplitOnAutoAdvance && !isAutoAdvance;
                if (splitAll || splitOnAutoAdvance)
                {
                    current = [];
                    sceneLists.Add(current);
                }
            }
            current.Add(scene);
        }

        var scripts = new List<DesignationScript>();

        // The starting barcode is cleaned first, and the first id not already in the repository
        // becomes the first new script's id.
        startingId = BarcodeHelper.CleanBarcode(startingId, false, true);
        var currentId = await BarcodeHelper.GetFirstAvailableId(startingId, repo);
        // Each group gets an equal share of the progress. For example, four groups get 0.25 each.
        var progressEach = 1f / sceneLists.Count;

        foreach (var sceneList in sceneLists)
        {
            var list = sceneList.AsReadOnlyArray();
            var newScript = DataContext.CreateRecord<DesignationScript>();
            newScript.Id = currentId;
            newScript.Name = Format(list, nameFormat);
            scripts.Add(newScript);
            var range = status.ToRange(progressEach);
            await AddNewDesignationScript(list, newScript, repo, range);

            // The first call moves past the id just assigned by treating it as taken. The second
            // then skips any id already used in the repository, so each new script gets a distinct
            // id.
            currentId = BarcodeHelper.GetFirstAvailableId(currentId, currentId.AsReadOnlyArrayOf());
            currentId = await BarcodeHelper.GetFirstAvailableId(currentId, repo);
        }
        return scripts.AsReadOnlyArray();
    }

    /// <summary>
    /// Inserts a link with no attachment and Unlink set, with text and video shown and no split
    /// screen.
    /// </summary>
    public Task<Link?> InsertClearLink(Designation designation, TranscriptLine line, TimeSpan? position, IRepositoryReadWriteContext repo)
    {
        return InsertLink(designation, line, null, true, false, false, false, position, repo);
    }

    public async Task<Link?> InsertLink(Designation designation, TranscriptLine line, IMediaRecord? record, bool hideLink, bool hideText, bool hideVideo, bool splitScreen, TimeSpan? position, IRepositoryReadWriteContext repo)
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
        {
            return null;
        }

        using var context = caseContext;

        await designation.LoadChildren(repo);

        // A top-level L1 media is replaced by its first child record, or by null if it has none.
        if (record is IL1Media l1)
        {
            record = (await l1.GetChildren(repo, false)).FirstOrDefault();
        }

        var link = designation.CreateChild();
        var attrs = link.GetAttributes();
        // An explicit position overrides the line's own video start time.
        link.StartTime = position ?? line.VideoStartTime;
        link.PageLine = line.PageLine;
        if (hideLink)
        {
            attrs.Unlink = true;
        }
        else
        {
            link.Attachment = record;
        }
        attrs.HideText = hideText;
        attrs.HideVideo = hideVideo;
        attrs.IsSplitScreen = splitScreen;

        var linkPadding = OblaRoContext.AppSettings.Designations.LinkPadding;

        // Clamps the start time into [Begin + padding, End - padding]. For example, with a range
        // of 10s to 20s and a 0.5s padding, a position of 9s becomes 10.5s and 25s becomes 19.5s.
        // If the range is shorter than twice the padding, the lower bound wins.
        if (link.StartTime < designation.TimeRange.Begin + linkPadding)
        {
            link.StartTime = designation.TimeRange.Begin + linkPadding; // make sure it doesn't overlap inside the next designation
        }
        else if (link.StartTime > designation.TimeRange.End - linkPadding)
        {
            link.StartTime = designation.TimeRange.End - linkPadding; // make sure it doesn't overlap inside the next designation
        }

        link.SetDefaultName();

        // Notifications are suspended while the child is added and the children are re-sorted. The
        // children whose order changed are saved along with the new link and the designation.
        using (designation.BeginNotifySuspensionScope())
        {
            designation.Children.Add(link);

            var updated = MediaRecord.SortChildrenByStartTime(designation);

            await repo.Save(link);
            await repo.Save(designation);
            await repo.Update(updated);
        }

        return link;
    }

    protected Task<bool> ConfirmLinksInRange(IReadOnlyList<Link> links, IReadOnlyList<TranscriptLine> lines)
    {
        var linksOutOfRange = GetLinksOutOfRange(links, lines);
        return ConfirmLinksOutOfRange(linksOutOfRange);
    }

    /// <summary>
    /// Returns true without asking when no link is out of range. Otherwise it shows a warning with
    /// a singular or plural wording, and only a Yes answer lets the caller continue.
    /// </summary>
    protected async Task<bool> ConfirmLinksOutOfRange(IReadOnlyList<Link> linksOutOfRange)
    {
        if (linksOutOfRange.Count == 0)
        {
            return true;
        }

        var dialog = NavigationService.CreateMessageDialog()!;
        var message = $"{(linksOutOfRange.Count == 1 ? "A link is" : $"There are {linksOutOfRange.Count} links")} outside of the new range.{Str.Nl2}Do you want to continue?";
        dialog.Configure(MessageBox.WarningWithCancel(message, "Warning"));

        return await dialog.ShowDialog() == DialogResult.Yes;
    }

    private static bool TryFindMergeable(ISceneRecord scene, List<ISceneRecord> mergeCandidates, out ISceneRecord? mergeable, out bool isMergeableBefore)
    {
        mergeable = null;
        isMergeableBefore = false;

        if (scene.Attachment is not Designation designation ||
            designation.Limit is not Limit limit ||
            designation.Parent?.Parent?.Transcript is not Transcript transcript ||
            !designation.TryGetTranscriptLines(out var designationLines))
        {
            return false;
        }

        var startsOnNewPage = limit.FirstPageLine.Line == 1;
        if (limit.FirstPageLine.Page > transcript.PageLineRange.BeginPage && startsOnNewPage)
        {
            foreach (var potential in mergeCandidates)
            {
                if (potential == scene ||
                    potential.Attachment is not Designation external ||
                    limit.HighlighterId != external.Limit?.HighlighterId ||
                    !designation.Parent.IsEquivalent(external.Parent))
                {
                    continue;
                }

                var lastLine = external.GetDesignationLines(false).LastOrDefault()?.Index ?? int.MinValue;
                var firstLine = designation.GetDesignationLines(false).FirstOrDefault()?.Index ?? int.MinValue;
                // Adjacency is decided by transcript line index, not page/line. The candidate's
                // last index must be exactly one less than this designation's first index.
                if (lastLine + 1 == firstLine)
                {
                    mergeable = potential;
                    isMergeableBefore = true;
                    return true;
                }
            }
        }

        var index = designationLines.FindLineIndex(limit.LastPageLine);
        // A following line must exist within the designation's transcript lines; otherwise no
        // merge after is possible.
        if (index >= 0 && index < designationLines.Count - 1)
        {
            var lastOnNewPage = limit.LastPageLine.Page + 1 == designationLines[index + 1].Page;
            if (limit.LastPageLine.Page < transcript.PageLineRange.EndPage && lastOnNewPage)
            {
                foreach (var potential in mergeCandidates)
                {
                    if (potential == scene ||
                        potential.Attachment is not Designation external ||
                        limit.HighlighterId != external.Limit?.HighlighterId ||
                        !designation.Parent.IsEquivalent(external.Parent))
                    {
                        continue;
                    }

                    var firstLine = external.GetDesignationLines(false).FirstOrDefault()?.Index ?? int.MinValue;
                    var lastLine = designation.GetDesignationLines(false).LastOrDefault()?.Index ?? int.MinValue;
                    if (firstLine == lastLine + 1)
                    {
                        mergeable = potential;
                        isMergeableBefore = false;
                        return true;
                    }
                }
            }
        }

        return false;
    }

    #endregion

    #region Methods: Transcript

    public DesignationSettings Settings => OblaRoContext.AppSettings.Designations;

    public List<ITranscriptLineViewModel> CreateLineModels(IReadOnlyList<TranscriptLine> lines, Deposition deposition)
    {
        // DistinctBy keeps the first line for each page/line, so LineIndex numbers the lines after
        // duplicates are dropped.
        return lines.DistinctBy(l => l.PgLn).Select((l, i) => CreateLineModel(l, deposition, i)).ToList();
    }

    public ITranscriptLineViewModel CreateLineModel(TranscriptLine line, Deposition deposition, int lineIndex)
    {
        // A line model is created per deposition by the factory and then given its line and
        // position.
        var item = _lineFactory(deposition);
        item.Item = line;
        item.LineIndex = lineIndex;
        return item;
    }

    public ITranscriptSegmentViewModel CreateSegmentModel(DepositionSegment segment)
    {
        return _segmentFactory(segment);
    }

    public IEditTranscriptInfoViewModel CreateEditTranscriptInfoDialog()
    {
        return _editTranscriptInfoModelFactory();
    }

    public ITranscriptSyncProblemViewModel CreateSyncProblemModel(TranscriptSyncProblem problem, string details, IReadOnlyList<ITranscriptLineViewModel> lines, PageLineRange range)
    {
        return _syncProblemModelFactory(problem, details, lines, range);
    }

    public async Task SaveTranscript(Deposition depo, IReadOnlyList<ITranscriptSegmentViewModel> segments, IReadOnlyList<ITranscriptLineViewModel> lines, IRepository repository)
    {
        var transcript = depo.Transcript ?? throw new Exception("No transcript content was found.");
        var synced = segments.Count > 0;

        // Sync times are corrected on the line models first, so the DTO and the saved file receive
        // the corrected times.
        lines.CorrectSyncTimes();

        if (!TryLoadTranscriptDto(depo, out var transcriptDto, doNotCopyToRecords: true))
        {
            throw new FileNotFoundException("The transcript XML file could not be loaded from the path: '" + transcript.GetAbsoluteFilePath() + "'");
        }

        // The loaded DTO must contain exactly one non-null deposition; anything else counts as an
        // invalid file.
        var dto = transcriptDto!.Depositions is { Length: 1 } deps && deps[0] is not null ? deps[0] : null;
        if (dto is null)
        {
            throw new FileNotFoundException("The transcript XML file is not valid: '" + transcript.GetAbsoluteFilePath() + "'");
        }

        // A transcript with no segments counts as unsynced, and the same check later picks how the
        // deposition is saved.
        if (!synced)
        {
            FillTranscriptDtoUnsynced(dto, transcript, lines);
        }
        else
        {
            FillTranscriptDtoSynced(dto, transcript, segments, lines);
        }

        // The DTO is written back to the transcript file, keeping at most the configured number of
        // sync backups.
        SaveTranscriptDto(transcriptDto, transcript, OblaRoContext.AppSettings.Designations.MaxSyncBackupCount);

        if (!synced)
        {
            await SaveDepositionUnsynced(depo, transcript, repository);
        }
        else
        {
            // Segments without an underlying item are left out before the synced deposition is
            // saved.
            var models = segments.SelectToReadOnlyWhereNotNull(s => s.Item);
            await SaveDepositionSynced(depo, transcript, models, repository);
        }
    }

    #endregion
}

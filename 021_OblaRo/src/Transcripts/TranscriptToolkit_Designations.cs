/*
 * Handles designation work for transcripts. It asks the user to order the depositions each script
 * references, and it previews or publishes selected transcript lines. Publishing builds a hidden
 * script with one designation scene per contiguous run of lines. It also merges neighbouring
 * designation scenes, hands overlap removal to a dialog, and moves a designation's page/line
 * limits. Preview and publish each hold the case context only for the length of the call, and the
 * preview view model is kept in PreviewModel so later previews reuse it while it is still shown.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Graphics.Composition;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Transcripts;

public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
{
    /// <summary>
    /// Proceeds to show a UI for determining the order in which designations should be played in scripts that reference them.
    /// </summary>
    /// <param name="scripts">The scripts. Must be loaded with children.</param>
    /// <param name="caseContext">The associated case context.</param>
    /// <returns>A dictionary of the scripts and the ordered depositions associated with each.</returns>
    public async Task<Dictionary<IScriptRecord, List<Deposition>>> GetDepositionOrder(IReadOnlyList<IScriptRecord> scripts, ICaseContext caseContext)
    {
        // Each input script gets one entry here, and a script listed twice makes Dictionary.Add
        // throw.
        Dictionary<IScriptRecord, List<Deposition>> deposByScript = new Dictionary<IScriptRecord, List<Deposition>>();
        // The children of all scripts are loaded in a single read operation, because the loop
        // below reads s.Children for every script.
        await caseContext.Repository.Read(async r =>
        {
            await r.LoadChildren(scripts);

        });
        foreach (var s in scripts)
        {
            // The deposition is reached through scene attachment, then designation, then its
            // parent, then that parent's parent. Scenes without a designation, or with a missing
            // parent, yield null and are dropped, and repeats collapse by equivalence.
            var d = s
            .Children
            .ReadOnly
            .OfType<ISceneRecord>()
            .Select(c => (c.Attachment as Designation)?.Parent?.Parent)
            .WhereNotNull()
            .DistinctByEquivalence()
            .ToReadOnly();

            // The user only picks an order when a script reaches at least two distinct
            // depositions. For example, scenes pointing to A, B, A give two, so the dialog is
            // shown; zero or one goes straight into the result.
            if (d.Count > 1)
            {
                var vm = _depoOrderFactory(caseContext);
                vm.Caption = $"The list '{s.Id}' references these transcripts. Move them up or down to set the sort order.";
                vm.AddDepositions(d);
                // Any answer other than Yes aborts the whole call, so the caller never receives a
                // partly filled dictionary.
                if (await vm.ShowDialog() != DialogResult.Yes)
                    throw new OperationCanceledException();

                // The order the user chose in the dialog replaces the order in which the
                // depositions were found.
                deposByScript.Add(s, vm.Depositions!.ToList());
                continue;
            }

            deposByScript.Add(s, d.ToList());
        }
        return deposByScript;
    }

    public IConfirmAddHighlightersViewModel CreateConfirmAddHighlightersDialog() => _confirmAddHighlightersModelFactory();

    /// <summary>
    /// The factory is given a change built with the current position first and the previous
    /// position second.
    /// </summary>
    public IConfirmUpdateTunePositionViewModel CreateConfirmUpdateDialog(TuningMode mode, TimeSpan previousPosition, TimeSpan currentPosition) =>
        _confirmUpdateModelFactory(mode, Change.Create(currentPosition, previousPosition));

    /// <summary>
    /// Displays a preview of the given designation lines.
    /// </summary>
    /// <param name="depo">Deposition to preview from.</param>
    /// <param name="lines">The lines of the transcript to play.</param>
    public async Task PreviewDesignation(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        DepositionSegment? segment = null;
        // If the case context cannot be held, the preview silently does nothing. The held context
        // is disposed when the method exits.
        if (!OblaRoContext.Case.TryHold(out var heldContext))
            return;
        using var caseContext = heldContext;

        // The repository stays open only for the segment lookup and is closed before any playback
        // starts.
        using (var repo = await caseContext.Repository.OpenRead())
        {
            segment = await GetFirstSegment(depo, lines.ToItems(), repo);
            if (segment is null)
                return;
        }

        //cull lines that are not in this transcript segment.
        lines = lines.Where(l => l.Item.VideoId == segment.BarcodeId).ToReadOnly();

        //calculate lines of interest.
        var beginTime = lines.Min(s => s.Item.VideoStart);
        // Begin and end are the earliest start and latest stop over the lines that remain after
        // culling, so playback covers only the segment's own video.
        var endTime = lines.Max(s => s.Item.VideoStop);

        var preview = PreviewModel;
        // An existing preview that is still shown is reused. Otherwise a new one is created,
        // stored in PreviewModel and shown before playback begins.
        if (preview?.IsShown != true)
        {
            preview = _previewModelFactory();
            PreviewModel = preview;
            await NavigationService.Show(preview);
        }

        await preview.PlayPreview(segment, lines, beginTime, endTime);
    }

    /// <summary>
    /// Displays the designation on the output screen.
    /// </summary>
    /// <param name="depo">Deposition to publish from.</param>
    /// <param name="lines">The lines of the transcript to play.</param>
    public async Task PublishImpeachment(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        if (!OblaRoContext.Case.TryHold(out var heldContext))
            return;
        using var caseContext = heldContext;

        // Presentation mode is started first so the presentation view and its content are
        // available to the steps below.
        await CommandManager.Commands.Presentation.StartPresenting.Execute();

        var prez = NavigationService.Presentation;
        var content = prez.PresentationContent;
        // With no lines selected, the whole deposition media is shown and played instead of a
        // designation script.
        if (lines.Count == 0)
        {
            if (Globals.HasFeature_Obsidian)
            {
                // The undo label falls back to "Transcript" when the deposition has no Id.
                await prez.PresentRecord(prez.PresentationHost, depo, caseContext, prez.UndoService, new UserAction(UserActionType.MediaShown, depo.Id ?? "Transcript"));
                prez.PresentationHost.Post(new PlayMessage());
                return;
            }

            var change = await content.ShowMedia(depo);
            prez.AddUndoAction(change, new UserAction(UserActionType.MediaShown, depo.Id ?? "Transcript"));
            await content.Timeline.Play();
            return;
        }

        CanvasChange? scriptChange = null;
        // Null here means a segment lookup failed for at least one run of lines.
        var script = await CreateImpeachmentScript(depo, lines, caseContext);

        if (script is null)
        {
            Log.Error("The selection can't be published.");
            return;
        }

        if (Globals.HasFeature_Obsidian)
        {
            // On the feature path the script is composed into a playlist and started, and no undo
            // action is recorded.
            var playlist = await prez.Composer.ComposePlaylist(script, caseContext.Repository);
            prez.StartPresentationPlaylist(playlist, script);
            return;
        }

        // Playback is paused before the script replaces what is currently shown.
        await content.Timeline.Pause();
        scriptChange = await content.ShowScript(script);

        // The undo label names the first selected line's page/line.
        var actionName = $"Publish '{depo.Id}' from {lines[0].PageLine}";
        NavigationService.Presentation.AddUndoAction(scriptChange, new UserAction(actionName));

        //do we play the script?
        if (OblaRoContext.AppSettings.Designations.BeginPlaybackWhenPresenting)
        {
            // When the setting is on, playback starts after a one-second delay.
            await Task.Delay(1000);
            await content.Timeline.Play();
        }
    }

    /// <summary>
    /// Splits the lines into runs and turns each run into a designation scene on a new hidden
    /// script. An empty list returns that empty script rather than null.
    /// </summary>
    public async Task<DesignationScript?> CreateImpeachmentScript(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines, ICaseContext caseContext)
    {
        //Break the lines into segments.
        var script = DataContext.CreateRecord<DesignationScript>();
        script.IsHidden = true;
        if (lines.Count == 0)
            return script;

        int beginIndex = 0;
        do
        {
            var startIndex = beginIndex;
            // Each pass of the do-while starts at beginIndex and scans forward until the first
            // stop line. A stop line ends the current run.
            for (int endLineIndex = beginIndex; endLineIndex < lines.Count; endLineIndex++)
            {
                // A run ends at the last line, at a change of segment barcode, or at a gap in
                // LineIndex. For example, LineIndex 10, 11, 12, 20 on one barcode gives two runs:
                // 10–12 and 20. SyncInfo must be non-null on every line.
                var isStopLine = endLineIndex == lines.Count - 1 ||
                    lines[endLineIndex].SyncInfo!.SegmentBarcodeId != lines[endLineIndex + 1].SyncInfo!.SegmentBarcodeId ||
                    lines[endLineIndex].LineIndex != lines[endLineIndex + 1].LineIndex - 1;

                if (isStopLine)
                {
                    //create a scene from this postion.
                    var count = endLineIndex - startIndex + 1;
                    var designationLines = lines.Skip(startIndex).Take(count).ToReadOnly();
                    var startTime = designationLines[0].Item.VideoStartTime;
                    var stopTime = designationLines[^1].Item.VideoStopTime;
                    // If the last line stops before the first line starts, earlier lines are tried
                    // from second-to-last backwards until one stops after startTime. If none does,
                    // stopTime ends as the first line's stop time. A single-line run skips this
                    // search.
                    if (stopTime < startTime)
                    {
                        foreach (var line in designationLines.Reverse().Skip(1))
                        {
                            stopTime = line.Item.VideoStopTime;
                            if (stopTime > startTime)
                                break;
                        }
                    }

                    //get segment for designation
                    DepositionSegment? segment = null;
                    // The segment is resolved from the run's first line only.
                    using (var repo = await caseContext.Repository.OpenRead())
                        segment = await GetFirstSegment(depo, designationLines[0].Item.AsReadOnlyArrayOfWhereNotNull(), repo);

                    // One run whose segment cannot be resolved discards the whole script.
                    if (segment is null)
                        return null;

                    var designation = DataContext.CreateRecord<Designation>();
                    designation.Parent = segment;

                    designation.UseEditedLinesForAllText = true;
                    // The edited lines are a copy of the run, and the designation is marked
                    // read-only.
                    designation.GetAttributes().EditedLines = designationLines.ToItems().ToList();
                    designation.GetAttributes().IsReadOnly = true;

                    var limit = designation.CreateLimit();
                    limit.FirstPageLine = designationLines[0].Item.PageLine;
                    limit.LastPageLine = designationLines[^1].Item.PageLine;
                    limit.StartTime = startTime;
                    limit.StopTime = stopTime;

                    designation.Limit = limit;

                    var scene = DataContext.CreateRecord<DesignationScene>();
                    scene.Attachment = designation;
                    script.Children.Add(scene);

                    // Moving beginIndex past the stop line lets the do-while resume at the first
                    // line not yet used. Every scan reaches a stop line by the last index, so the
                    // loop always advances.
                    beginIndex = endLineIndex + 1;
                    break;
                }
            }
        }
        while (beginIndex <= lines.Count - 1);

        return script;
    }

    /// <summary>
    /// All scenes must share one parent script. An empty list does nothing.
    /// </summary>
    public async Task MergePageToPage(IReadOnlyList<ISceneRecord> scenes, bool saveChanges, ICaseContext caseContext)
    {
        if (scenes.Count == 0)
            return;

        var script = scenes[0].Parent;
        if (script is null)
        {
            Guard.Throw(new ArgumentException("Scenes must have a parent assigned.", nameof(scenes)));
            return;
        }

        foreach (var scene in scenes)
        {
            if (scene.Parent?.IsEquivalent(script) != true)
                Guard.Throw(new ArgumentException("Scenes must have the same parent.", nameof(scenes)));
        }

        var updatedDesignations = new List<Designation>();
        var updatedLimits = new List<Limit>();
        var updatedLinks = new List<Link>();
        var deletedScenes = new List<ISceneRecord>();
        // A scene leaves this list once it is taken as a merge partner, so each scene is absorbed
        // at most once.
        var availableForMerge = new List<ISceneRecord>(scenes);
        bool didMerge = false;
        // Full passes repeat until a pass makes no merge.
        do
        {
            didMerge = false;
            foreach (var designationSceneA in scenes)
            {
                // Scenes already absorbed are never used as merge targets.
                if (deletedScenes.Contains(designationSceneA))
                    continue;

                // Only scenes with a designation, a limit and a deposition that has a transcript
                // can absorb others.
                if (designationSceneA.Attachment is Designation toMergeFromDesignation &&
                    toMergeFromDesignation.Limit is Limit toMergeFromLimit &&
                    toMergeFromDesignation.Parent?.Parent?.Transcript is not null)
                {
                    // The current scene keeps absorbing partners until TryFindMergeable finds
                    // none.
                    while (TryFindMergeable(designationSceneA, availableForMerge, out var designationSceneB, out var isMergeBefore))
                    {
                        availableForMerge.Remove(designationSceneB);

                        // A partner without a designation or limit is removed from availability
                        // but is neither merged nor deleted.
                        if (designationSceneB.Attachment is Designation toMergeDesignation &&
                            toMergeDesignation.Limit is Limit toMergeLimit)
                        {
                            deletedScenes.Add(designationSceneB);
                            didMerge = true;

                            // The partner's child links are loaded, moved to the surviving
                            // designation and recorded so they can be updated.
                            if (toMergeDesignation.ChildCount > 0)
                            {
                                await toMergeDesignation.LoadChildren(caseContext.Repository);
                                updatedLinks.AddRange(toMergeDesignation.Children.ReadOnly);

                                toMergeFromDesignation.Children.AddRange(toMergeDesignation.Children.ReadOnly);
                                toMergeDesignation.Children.Clear();
                            }

                            // When the partner comes before, the survivor takes its first line,
                            // start and start-tuned flag. Otherwise the survivor takes its last
                            // line, stop and stop-tuned flag.
                            if (isMergeBefore)
                            {
                                toMergeFromLimit.FirstPageLine = toMergeLimit.FirstPageLine;
                                toMergeFromLimit.Start = toMergeLimit.Start;
                                toMergeFromLimit.IsStartTuned = toMergeLimit.IsStartTuned;
                            }
                            else
                            {
                                toMergeFromLimit.LastPageLine = toMergeLimit.LastPageLine;
                                toMergeFromLimit.Stop = toMergeLimit.Stop;
                                toMergeFromLimit.IsStopTuned = toMergeLimit.IsStopTuned;
                            }

                            // The survivor keeps the larger of the two MaxLineTime values, and its
                            // name is reset to the default.
                            toMergeFromLimit.MaxLineTime = Math.Max(toMergeFromLimit.MaxLineTime, toMergeLimit.MaxLineTime);
                            toMergeFromDesignation.SetDefaultName();

                            // The survivor is appended once per merge, so it can appear in these
                            // lists more than once.
                            updatedDesignations.Add(toMergeFromDesignation);
                            updatedLimits.Add(toMergeFromLimit);
                        }
                    }
                }
            }
        }
        while (didMerge);

        // An unchanged count means no partner was ever taken, so the script is left untouched.
        if (availableForMerge.Count == scenes.Count)
            return;

        //Now delete the scenes from the script.
        script.Children.RemoveRange(deletedScenes.AsReadOnlyArray());
        // Without saveChanges, scenes are removed from the script in memory only, and persisting
        // them is left to the caller.
        if (saveChanges)
        {
            // The script, designations, limits and links are written in one read-write context and
            // committed together.
            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                await repo.Save(script);
                await repo.Update(updatedDesignations.AsReadOnlyArray());
                await repo.Update(updatedLimits.AsReadOnlyArray());
                await repo.Update(updatedLinks.AsReadOnlyArray());

                await repo.CommitChanges();
            }

            if (deletedScenes.Count > 0)
            {
                // Absorbed scenes are deleted through the delete command after the commit, without
                // a confirmation prompt.
                await CommandManager.Commands.DeleteRecords.Execute(new DeleteRecordsCommandParameter()
                {
                    Records = deletedScenes.AsReadOnlyArray(),
                    SuppressConfirmationPrompt = true
                });

            }
        }
    }

    public async Task<List<IScriptRecord>> RemoveDesignationOverlaps(IReadOnlyList<ICaseRecord> records, bool saveChanges, ICaseContext caseContext)
    {
        // An empty input returns an empty list without showing the dialog.
        if (records.Count == 0)
            return [];

        var mediaRecords = new List<IMediaRecord>();
        foreach (var record in records)
        {
            // Only scripts with children, designation scenes, and notebooks attached to either of
            // these are passed on. Other records are ignored.
            switch (record)
            {
                case IScriptRecord script when script.HasChildren:
                case ISceneRecord { Attachment: Designation }:
                    mediaRecords.Add((IMediaRecord)record);
                    break;
                case Notebook notebook when notebook.Attachment is IScriptRecord { HasChildren: true } or ISceneRecord { Attachment: Designation }:
                    var mediaRecord = notebook.Attachment;
                    if (mediaRecord is not null)
                        mediaRecords.Add(mediaRecord);
                    break;
            }
        }

        var vm = _removeOverlappingDesignationsModelFactory(caseContext);
        vm.DoNotSave = !saveChanges;
        vm.Records = mediaRecords.ToReadOnly();
        // Cancelling the dialog throws OperationCanceledException.
        if (await vm.ShowDialog() != DialogResult.Yes)
            throw new OperationCanceledException();

        return vm.ScriptsWithOverlapsRemoved.ToList();
    }

    public async Task<bool> UpdateDesignation(Designation designation, IReadOnlyList<TranscriptLine> lines, bool doNotConfirmLinkRange, IRepositoryReadWriteContext repo)
    {
        // Lines must be non-empty. The first and last lines define the new range.
        Guard.IsTrue(lines.Count > 0, "hasLines");
        var firstLine = lines[0];
        var lastline = lines[^1];

        // The new range must lie within the parent's limit range. If it does not, a warning is
        // shown, false is returned and nothing is saved.
        var designationRange = designation.Parent.Limit.PageLineRange;
        if (!designationRange.Contains(firstLine.PageLine))
        {
            await NavigationService.ShowWarningDialog($"The start page/line must fall between {designationRange.Begin.PageLineText} and {designationRange.End.PageLineText}.", "Invalid Start Page/Line");
            return false;
        }

        if (!designationRange.Contains(lastline.PageLine))
        {
            await NavigationService.ShowWarningDialog($"The stop page/line must fall between {designationRange.Begin.PageLineText} and {designationRange.End.PageLineText}.", "Invalid Stop Page/Line");
            return false;
        }

        var links = designation.Children.ReadOnly;
        // Unless suppressed, the user must confirm the links against the new lines, and declining
        // returns false.
        if (!doNotConfirmLinkRange && !await ConfirmLinksInRange(links, lines))
            return false;

        //Assume the lines in this designation are a single sequence.
        var limit = designation.Limit;
        if (limit is null)
            return false;

        var editedLines = designation.Attributes?.EditedLines;
        if (editedLines is not null)
        {
            //There are two steps to merging the designations.
            //Start by removing the lines that are outside of the new range.
            var linesToRemove = editedLines.Where(l => l.PageLine < firstLine.PageLine || l.PageLine > lastline.PageLine).ToArray();
            editedLines.RemoveEach(linesToRemove);
        }

        //Now set the new start and stop times.
        if (limit.FirstPageLine != firstLine.PageLine)
        {
            // Only an end that moved gets a new time, so an unchanged end keeps its current time.
            limit.FirstPageLine = firstLine.PageLine;
            limit.SetBeginTime(firstLine.VideoStartTime);
        }

        if (limit.LastPageLine != lastline.PageLine)
        {
            limit.LastPageLine = lastline.PageLine;
            limit.SetEndTime(lastline.VideoStopTime);
        }

        // The time range, max line time and name are recomputed from the new limits before saving.
        designation.CorrectTimeRangeIfInvalid();
        designation.SetMaxLineTime();
        designation.SetDefaultName();

        // Both records are saved through the caller's repository context, and no commit is made
        // here.
        await repo.Save(designation);
        await repo.Save(limit);
        return true;
    }
}

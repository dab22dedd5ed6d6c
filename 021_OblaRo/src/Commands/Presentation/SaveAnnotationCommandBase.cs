/*
 * Saves what the presentation canvas shows as annotation records: clips for time-based panes and
 * treatments for page-like panes, stored in the case repository with a treatment file written per
 * treatment. A feature flag picks one of two paths. One reads the active media drawings of the
 * canvas's media container; the other reads pane contents resolved from the presented composition.
 * Both save clips first and pass the saved clip ids into the treatment step, so a pane whose
 * record just became a clip is updated there rather than recreated. Finally, shared annotations
 * that no saved record is equivalent to are deleted, and the first saved record is shown and
 * announced.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using static OblaRo.Graphics.Layout;
using OblaRo.Graphics.Media;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Dto.Drawing;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Utils;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Humanizer;

namespace OblaRo.Commands.Presentation
{
    /// <summary>
    /// Abstract base holding the save logic. It keeps no state of its own beyond the command
    /// context handed to the base constructor.
    /// </summary>
    public abstract class SaveAnnotationCommandBase : PresentationViewModelCommandBase
    {
        public SaveAnnotationCommandBase(ICommandContext commandContext) : base(commandContext)
        {
        }

        /// <summary>
        /// Represents what is currently shown in the Obsidian canvas, derived from the
        /// presented <see cref="Composition"/>.
        /// </summary>
        protected readonly record struct ObsidianShownMedia(bool HasPage, bool HasAudiovisual, bool HasExistingPageAnnotation, bool HasExistingClip);

        #region Reading from Pipeline

        /// <summary>
        /// Returns default, with all four flags false, when there is no composition, it is empty,
        /// its root is hidden, or it has no panes visual. Otherwise it looks at the first media
        /// visual of each indexed pane. A media id of level 3 in that pane's navigation hint marks
        /// the shown media as an existing annotation or clip.
        /// </summary>
        protected static ObsidianShownMedia GetShownMediaObsidian(IPresentationViewModel viewModel)
        {
            // A null view model or content host yields a null composition here, which takes the
            // default branch below.
            var composition = viewModel?.ContentHost?.State.Composition;
            if (composition == null || composition == Graphics.Composition.Composition.Empty || !composition.Root.IsVisible)
            {
                return default;
            }

            var hasPage = false;
            var hasAudiovisual = false;
            var hasExistingPageAnnotation = false;
            var hasExistingClip = false;

            // Only the first panes visual found is inspected; panes outside it are ignored.
            var panes = composition.Root.FindFirstVisual(static v => v.IsPanes());
            if (panes == null)
            {
                return default;
            }

            foreach (var pane in panes.Children.Where(static p => p.IsPane()))
            {
                // Navigation hint lists are looked up by pane index, so a pane whose key carries
                // no index cannot be classified and is skipped.
                if (!pane.Key.TryGetPaneIndex(out var paneIndex))
                {
                    continue;
                }

                // Searching under the active scroller first finds the media currently scrolled
                // into view rather than the pane's first media; without a scroller the whole pane
                // is searched.
                var paneVisual = PresentationSceneReader.GetActiveScroller(pane);
                var mediaVisual = (paneVisual ?? pane).FindFirstVisual(static v => v.IsMedia());
                if (mediaVisual == null || !mediaVisual.Key.TryGetMediaDescriptor(out var descriptor))
                {
                    continue;
                }

                // Falls back to hint 0 when there is no active scroller or its key carries no hint
                // index.
                var navHint = paneVisual is not null && paneVisual.Key.TryGetScrollerHintIndex(out var hintIndex) ? hintIndex : 0;
                var hint = composition.NavigationHints.GetList(paneIndex)?.GetHint(navHint);
                // False whenever the hint, its display info or its media id is missing or cannot
                // be parsed, so such panes never set the existing-record flags.
                var isLevel3 = MediaId.TryParse(hint?.DisplayInfo?.MediaId, out var id) && id.Level == 3;

                switch (descriptor)
                {
                    // Images and models count as pages. A time-based one also counts as
                    // audiovisual; for example, a time-based model whose hint is level 3 sets all
                    // four flags.
                    case MediaDescriptor.Image or MediaDescriptor.Model:
                        hasPage = true;
                        hasExistingPageAnnotation |= isLevel3;
                        if (!descriptor.IsTimeBased())
                        {
                            break;
                        }

                        hasAudiovisual = true;
                        hasExistingClip |= isLevel3;
                        break;
                    // Clip and audiovisual descriptors set only the audiovisual flags; any other
                    // descriptor kind leaves every flag unchanged.
                    case MediaDescriptor.Clip:
                    case MediaDescriptor.Audiovisual:
                        hasAudiovisual = true;
                        hasExistingClip |= isLevel3;
                        break;
                }
            }

            // Flags are OR-ed across panes, so a single matching pane is enough to set each one.
            return new(hasPage, hasAudiovisual, hasExistingPageAnnotation, hasExistingClip);
        }

        #endregion

        #region Saving

        /// <summary>
        /// Saves annotation records. On the WPF path annotations are built from the visual
        /// drawings; on the Obsidian path they are built from the presented
        /// <see cref="Composition"/>.
        /// </summary>
        protected async Task<CommandResult> SaveAnnotationRecords(
            IPresentationViewModel viewModel,
            bool alwaysCreateNewRecords,
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // Returns before the save scope is opened, so nothing is marked as saving.
            if (viewModel == null)
            {
                return CommandResult.Cancelled;
            }

            // The scope covers both paths and is disposed when this method returns or throws,
            // including when a clip step cancels.
            using var saving = viewModel.PresentationContext.BeginAnnotationSave();

            // With the flag on, the composition-driven path does all the work and none of the
            // drawing-based code below runs.
            if (Globals.HasFeature_Obsidian)
            {
                return await SaveAnnotationRecordsObsidian(viewModel,
                    alwaysCreateNewRecords, caseContext, status);
            }

            // With no canvas or container the pane list is empty. Both save steps then return
            // empty arrays, and the notification reports zero clips because All is true on an
            // empty list.
            var panes = viewModel.ActiveCanvas?.MediaContainer?.ActivePanes ?? ReadOnlyArray<MediaPane>.Empty;
            // Audiovisual drawings are also media drawings, so they appear again in the list built
            // below. Treatments are therefore considered for them too, after their clip has been
            // saved.
            var visualDrawings = panes
                .Select(static r => r.ActiveMedia)
                .OfType<AudiovisualDrawing>()
                .WhereNotNull()
                .ToReadOnly();

            // Collected before saving, because the clip step replaces each drawing's record with
            // the saved clip.
            var existingClipAnnotations = visualDrawings
                .Select(static a => a.RecordSet.MediaRecord)
                .OfType<Clip>()
                .SelectMany(static a => a.SharedAnnotations)
                .ToReadOnly();

            // May throw OperationCanceledException after showing a warning when the clip range is
            // invalid; that escapes this method uncaught.
            var clips = await SaveClipsInternal(visualDrawings, alwaysCreateNewRecords, viewModel, caseContext, status);
            // These ids tell the treatment step to update the just-saved clips instead of creating
            // new records for them.
            var clipIds = clips.ToDatabaseIds();

            // Read again after the clip step, so audiovisual drawings now carry the saved clip as
            // their record.
            var drawings = panes
                .Select(static r => r.ActiveMedia)
                .OfType<MediaDrawing>()
                .WhereNotNull()
                .ToReadOnly();

            // Audiovisual drawings now hold clips, not treatments, so only page drawings
            // contribute here.
            var existingPageAnnotations = drawings
                .Select(static a => a.RecordSet.MediaRecord)
                .OfType<Treatment>()
                .SelectMany(static a => a.SharedAnnotations)
                .ToReadOnly();

            var treatments = await SaveTreatmentsInternal(viewModel, drawings, alwaysCreateNewRecords,
                clipIds, caseContext, status);

            // The count adds both lists, so duplicates across them count twice. Cleanup is skipped
            // when always creating new records, since the existing ones are then kept.
            var existingAnnotationCount = existingClipAnnotations.Count + existingPageAnnotations.Count;
            if (!alwaysCreateNewRecords && existingAnnotationCount > 1)
            {
                try
                {
                    // Existing shared annotations that have no equivalent among the saved clips
                    // and treatments are deleted as orphans.
                    var orphanedAnnotations = FindOrphanedAnnotations(
                        existingClipAnnotations.Concat(existingPageAnnotations), clips, treatments);
                    if (orphanedAnnotations.Count > 0)
                    {
                        DeleteRecordsCommandParameter p = new()
                        {
                            DeleteFiles = true,
                            Records = orphanedAnnotations,
                            SuppressConfirmationPrompt = true,
                            DoNotDeleteSharedAnnotations = true
                        };

                        // Deletes the orphans' files without prompting and leaves their shared
                        // annotations alone. Any failure is logged and the save still completes.
                        await CommandContext.CommandManager.Commands.DeleteRecords.Execute(p);
                    }
                }
                catch (Exception e) { Log.Handle(e); }
            }

            try
            {
                // Prefers the first treatment and falls back to the first clip. The cast gives
                // both ?? operands one type. Only viewer view models get the media bar message.
                if (viewModel is IViewerViewModel &&
                    (treatments.FirstOrDefault() ?? (IAnnotationRecord)clips.FirstOrDefault()) is IAnnotationRecord annotation)
                {
                    // Sent without awaiting; a faulted send is handled rather than thrown here.
                    viewModel.ViewModelContext.AppMessenger
                        .SendAsync(new ShowInMediaBarMessage(annotation, annotation.Parent,
                        false, true, false, false, false)).HandleFaulted();
                }

                // Distinct is needed because a clip updated by the treatment step is returned by
                // both steps. For example, one audiovisual pane yields the same clip twice, and
                // the notification counts it once.
                var annotations = clips.Concat(treatments).Distinct().ToReadOnly();
                var barcodes = annotations.SelectToArray(static t => t.Barcode);
                // Uses "clip" only when every saved record is a clip record. With 2 clips and 1
                // treatment, Humanizer's ToQuantity gives "3 annotations".
                var barcodesText = annotations.All(static a => a is IClipRecord) ? "clip" : "annotation";

                CommandContext.Messenger.Notify($"Saved {barcodesText.ToQuantity(annotations.Count)}: {barcodes.Join(", ")}");
            }
            catch (Exception e) { Log.Warning("Failed to show annotation after saving.", details: e.ToString()); }

            // Completed even when showing or notifying failed, since those errors are only logged.
            return CommandResult.Completed;
        }

        #endregion

        #region Save Clips (WPF Path)

        /// <summary>
        /// Each drawing whose source is an audiovisual segment either reuses its shown clip or gets
        /// a new child clip of the segment. The clip's limit is set to the resolved window and
        /// committed in its own repository session. Records on the drawings are swapped only after
        /// every clip is committed.
        /// </summary>
        private async Task<IReadOnlyArray<IAnnotationRecord>> SaveClipsInternal(
            IReadOnlyArray<AudiovisualDrawing> drawings,
            bool alwaysCreateNewRecords,
            IPresentationViewModel viewModel,
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            if (drawings.Count == 0)
            {
                return ReadOnlyArray<IAnnotationRecord>.Empty;
            }

            // Defaults to the timeline's active range. A viewer's tuning overrides each end
            // separately, and only when that end has a value.
            var startTime = viewModel.TimelineModel.ActiveRange.Begin;
            var stopTime = viewModel.TimelineModel.ActiveRange.End;

            if (viewModel is IViewerViewModel viewer)
            {
                startTime = viewer.TuningModel.ClipStartTime.GetValueOrDefault(startTime);
                stopTime = viewer.TuningModel.ClipStopTime.GetValueOrDefault(stopTime);
            }

            // Equal times are rejected too, for example 5s to 5s. The check comes before the loop,
            // so nothing has been saved when it cancels.
            if (startTime >= stopTime)
            {
                await CommandContext.NavigationService.ShowWarningDialog(
                    "The clip start time must fall before the stop time.");
                throw new OperationCanceledException();
            }

            var tuned = new TimeRange(startTime, stopTime);
            var activePane = viewModel.ActiveCanvas?.MediaContainer?.ActivePane;
            // The drawing in the active pane is the transport pane and gets the tuned range. With
            // no active pane or no match, the first drawing is used.
            var tunedDrawing = drawings.FirstOrDefault(d => activePane is not null && ReferenceEquals(d.Parent, activePane)) ?? drawings[0];

            // Replacements are collected and applied after the loop so no drawing changes while
            // later clips are still being saved.
            var mediaRecords = new Dictionary<MediaDrawing, MediaRecordSet>();
            List<IAnnotationRecord> clipRecords = new();

            foreach (var drawing in drawings)
            {
                // Drawings whose source record is not an audiovisual segment are skipped silently
                // and produce no clip.
                if (drawing.RecordSet.MediaSourceRecord is not AudiovisualSegment segment)
                {
                    continue;
                }

                // Both scopes are declared inside the loop body, so they are disposed at the end
                // of each iteration; every drawing gets its own repository session.
                using var suspension = segment.BeginNotifySuspensionScope();
                using var repo = await caseContext.Repository.OpenReadWrite();

                var shown = drawing.RecordSet.MediaRecord;
                var isTransportPane = ReferenceEquals(drawing, tunedDrawing);
                var clip = shown as Clip;
                // The shown clip is reused unless new records are always wanted or the drawing
                // shows something other than a clip.
                var createNewClip = alwaysCreateNewRecords || clip is null;

                if (createNewClip)
                {
                    // Children are loaded before CreateChild so the new clip is created against
                    // the segment's current children.
                    await segment.LoadChildren(repo);
                    clip = segment.CreateChild();
                }

                // No descriptor exists on this path, so the window comes from the tuned range, the
                // existing clip range or the segment range.
                var window = ResolveClipWindow(shown, null, isTransportPane, tuned);

                // An existing limit is reused and overwritten; a clip without one gets a new
                // limit.
                var limit = clip!.Limit ?? clip.CreateLimit();
                limit.StartTime = window.Begin;
                limit.StopTime = window.End;
                limit.IsStartTuned = true;
                limit.IsStopTuned = true;
                limit.SegmentBarcodeId = segment.BarcodeId;
                clip.Limit = limit;

                // Phantom clips are added to the segment's children and named before their first
                // save.
                if (clip.IsPhantom)
                {
                    segment.Children.Add(clip);
                    clip.SetDefaultName();
                }

                // The clip, limit and segment are saved and committed per drawing. A failure on a
                // later drawing leaves earlier clips committed.
                await repo.Save(clip);
                await repo.Save(limit);
                await repo.Update(segment);
                await repo.CommitChanges();

                clipRecords.Add(clip);

                // Keyed by drawing, and a drawing appears once in the list, so Add does not meet a
                // duplicate key.
                mediaRecords.Add(drawing, new MediaRecordSet(clip,
                    clip, segment, null));
            }

            foreach (var e in mediaRecords)
            {
                e.Key.ReplaceRecord(e.Value, false);
            }

            // Marks this step complete; the treatment step then reports its own progress from 0.4.
            status.PercentComplete = 1f;
            return clipRecords.AsReadOnlyArray<IAnnotationRecord>();
        }

        #endregion

        #region Save Treatments (WPF Path)

        /// <summary>
        /// Makes one treatment record per drawing, links every record as a shared annotation of the
        /// others, and commits them. Each record's treatment file is then written and the drawings
        /// receive the saved records. Shared records that are no longer on screen are deleted last.
        /// </summary>
        private async Task<IReadOnlyArray<IAnnotationRecord>> SaveTreatmentsInternal(
            IPresentationViewModel viewModel,
            IReadOnlyArray<MediaDrawing> drawings,
            bool alwaysCreateNewRecords,
            IReadOnlyArray<DatabaseId> updateIds,
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // Returns early so an empty drawing list never opens a repository.
            if (drawings.Count == 0)
            {
                return ReadOnlyArray<IAnnotationRecord>.Empty;
            }

            // Together these decide whether a treatment is needed at all. A single audiovisual
            // drawing with a full-height fit layout, no children, no excess shared annotations and
            // no treatment file returns empty here, so its clip alone is the save.
            var hasImages = drawings.OfType<ImageDrawing>().Any();
            var hasAdditional = drawings.Skip(1).Any();
            // True when any drawing lacks a fit layout or its fit range is not full height.
            var isFit = drawings.Where(d => d.Layout is not FitLayout fit || !fit.FitRange.IsFullHeight).Any();
            var isCloned = drawings.OfType<AudiovisualDrawing>().Any(d => d.HasChildren);
            var isUnsplitting = IsUnsplittingAny(drawings.Select(d => d.RecordSet.MediaRecord), drawings.Count, alwaysCreateNewRecords);
            var isUpdatingTreatmentFile = IsUpdatingAnyTreatmentFile(drawings.Select(d => d.RecordSet.MediaRecord), alwaysCreateNewRecords);

            if (!isCloned && !hasAdditional && !isFit && !hasImages && !isUnsplitting && !isUpdatingTreatmentFile)
            {
                return ReadOnlyArray<IAnnotationRecord>.Empty;
            }

            var mediaRecords = new Dictionary<MediaDrawing, MediaRecordSet>();
            List<IAnnotationRecord> annotations = new();

            // A lock is applied only for split layouts, and only when a pane is already locked or
            // the app setting asks to lock on save.
            var isSplit = drawings.Any(d => d.Parent?.Layout is SplitLayout);
            var isLocked = drawings.Any(d => d.Parent is MediaPane h && h.IsContentLocked);
            var lockOnSave = CommandContext.AppSettings.Presentation.IsPaneContentLockedOnSave;
            var needsSplit = isSplit && (isLocked || lockOnSave);

            List<IRecord> deleteRecords = [];
            Dictionary<string, TreatmentDto> dtosByFilePath = [];
            PendingRepositoryNotifications pendingNotifications;

            // When locking on save, the view model and each drawing's pane are locked before any
            // record is written.
            if (needsSplit && !isLocked)
            {
                viewModel.IsPaneContentLocked = true;

                foreach (var drawing in drawings)
                {
                    if (drawing.Parent is MediaPane pane)
                    {
                        pane.IsContentLocked = true;
                    }
                }
            }

            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                foreach (var drawing in drawings)
                {
                    var recordSet = drawing.RecordSet;

                    // Every drawing must resolve to an annotatable level-2 record. One that does
                    // not cancels the whole step, including drawings not yet reached.
                    if (recordSet.MediaRecord?.FindL2Media() is not IAnnotateableRecord segment)
                    {
                        throw new OperationCanceledException();
                    }

                    // Stores a clone of the parent layout on the drawing, taken at save time.
                    drawing.ParentLayout = drawing.Parent?.Layout?.Clone(true);

                    recordSet = drawing.RecordSet;

                    if (recordSet.MediaRecord is not IAnnotationRecord annotation)
                    {
                        annotation = null;
                    }

                    /*
                     * If "alwaysCreateNewRecords" is true, we will create a new annotation
                     * record the same as we would if we did not find one.
                     */
                    var createNewRecord = alwaysCreateNewRecords ? true : annotation is null;
                    // Clips saved by the clip step are never recreated here, even when new records
                    // are always wanted; they are updated instead.
                    if (annotation is not null && updateIds.Contains(annotation.DatabaseId))
                    {
                        createNewRecord = false;
                    }

                    if (createNewRecord)
                    {
                        // A new record gets the level-2 record's id, joins its children under a
                        // suspended notification scope, and is saved once before sharing is set.
                        await segment.LoadChildren(repo);
                        annotation = (IAnnotationRecord)segment.CreateChild();

                        using (segment.BeginNotifySuspensionScope(false))
                        {
                            annotation.L2Id = segment.AutoId;
                            segment.Children.Add(annotation);
                            await repo.Save(annotation);
                        }
                    }
                    else
                    {
                        // When the existing record is shared with more records than there are
                        // drawings, its shared links are cleared. Every shared record after the
                        // first is queued for deletion; for example, 3 shared records and 2
                        // drawings queue 2.
                        if (annotation!.SharedAnnotations.Count > drawings.Count)
                        {
                            var attr = annotation.Attributes;

                            if (attr != null)
                            {
                                attr.SharedTreatments = null;
                                attr.SharedClips = null;
                                var annotationsToDelete = annotation.SharedAnnotations.Skip(1).ToReadOnly();

                                deleteRecords.AddRange(annotationsToDelete);
                            }
                        }
                    }

                    annotations.Add(annotation);

                    // The new record set is applied to the drawing only after files are written.
                    mediaRecords.Add(drawing, new MediaRecordSet(annotation, annotation, segment, null));
                }

                status.PercentComplete = 0.4f;

                var annotationsAsAny = (IReadOnlyArray<IAnnotationRecord>)annotations.ToReadOnly();
                var annotationIndex = 0;
                // Second pass: each record's shared list starts with itself, then the others in
                // list order. For records A, B and C, B gets B, A, C.
                foreach (var annotation in annotations)
                {
                    // Every record stores whether pane content is locked, taken from the split
                    // decision above.
                    annotation.GetAttributes().IsPaneContentLocked = needsSplit;

                    // Set SharedAnnotations and attaches.
                    var sharedAnnotations = new[] { annotation }.Concat(annotationsAsAny.Where(o => o != annotation));
                    annotation.SharedAnnotations.SetItems(sharedAnnotations.ToReadOnly());

                    await repo.Save(annotation);

                    // Add throws on a repeated path, for example when two drawings resolve to the
                    // same record.
                    var filePath = annotation.GetAbsoluteFilePath();
                    // Records were added one per drawing in drawing order, so the running index
                    // pairs each record with its drawing.
                    var drawing = drawings[annotationIndex++];
                    dtosByFilePath.Add(filePath, new TreatmentDto(annotation, drawing));
                }

                // Each distinct parent is updated once, in a single call, before the commit.
                var resources = annotations.Select(static t => t.Parent).WhereNotNull().Distinct().ToReadOnly();
                await repo.Update(resources);
                // The commit returns notifications to send later, so listeners hear of the change
                // only after the files exist.
                pendingNotifications = await repo.CommitChanges(true);
            }

            // Files are written after the repository session is committed and disposed. Each write
            // ensures its folder exists and is retried by the helper.
            foreach (var (path, dto) in dtosByFilePath)
            {
                CommandContext.FileManager.EnsureFolder(Path.GetDirectoryName(path)!);
                await TaskHelper.InvokeWithRetries(() => XmlUtil.Save(dto, path, CommandContext.FileManager));
                Log.Info($"Saved annotation file: '{path}'");
            }

            status.PercentComplete = 0.8f;

            // Drawings get their saved records now, and each is marked as having its treatment
            // written.
            foreach (var e in mediaRecords)
            {
                e.Key.ReplaceRecord(e.Value, true);
                e.Key.MarkTreatmentWritten(null);
            }

            // Not awaited; faults are handled rather than raised.
            pendingNotifications.Send().HandleFaulted();

            // Queued shared records are deleted without prompting or notifications, keeping their
            // own shared annotations.
            if (deleteRecords.Count > 0)
            {
                DeleteRecordsCommandParameter p = new()
                {
                    DeleteFiles = true,
                    Records = deleteRecords.AsReadOnlyArray(),
                    SuppressConfirmationPrompt = true,
                    SuppressNotifications = true,
                    DoNotDeleteSharedAnnotations = true
                };

                await CommandContext.CommandManager.Commands.DeleteRecords.Execute(p);
            }

            status.PercentComplete = 1f;
            return annotations.AsReadOnlyArray();
        }

        #endregion

        #region Save (Obsidian Path, driven by Composition)

        #region Obsidian Path

        /// <summary>
        /// Same flow as the drawing-based path, but driven by pane contents read from the
        /// composition. A pane-index dictionary carries the saved clips from the clip step into the
        /// treatment step. After saving, the canvas is recomposed around the first saved record.
        /// </summary>
        private async Task<CommandResult> SaveAnnotationRecordsObsidian(
            IPresentationViewModel viewModel,
            bool alwaysCreateNewRecords,
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            var contentHost = viewModel.ContentHost;
            var state = contentHost.State;
            // An empty composition means nothing is presented, so the save is cancelled before any
            // repository work.
            if (state.Composition == Graphics.Composition.Composition.Empty)
            {
                return CommandResult.Cancelled;
            }

            // Resolve what the presented scene actually contains, in order, from its
            // pane semantic keys.
            var contents = (await PresentationSceneReader.ReadPanes(state.Composition, caseContext.Repository))
                .Where(static p => p.Record is not null && p.Descriptor is not null)
                .ToList();
            
            // Panes without a resolved record or descriptor were dropped above. If none remain,
            // the save is cancelled with a warning.
            if (contents.Count == 0)
            {
                Log.Warning("No records could be resolved from the presented scene; nothing to save.");
                return CommandResult.Cancelled;
            }

            // Pane content, keyed by pane index. Seeded with the resolved records and
            // updated with the clips that are saved.
            var records = contents.ToDictionary(c => c.PaneIndex, c => c.Record);

            // Audiovisual contents become clips.
            var avContents = contents.Where(IsAudiovisualContent).ToList();
            // Read from the original records before the clip step changes the dictionary.
            var existingClipAnnotations = avContents
                .Select(static c => c.Record)
                .OfType<Clip>()
                .SelectMany(static a => a.SharedAnnotations)
                .ToReadOnly();
            // The transport pane is chosen from the composition and the active pane index. Only
            // that pane receives the tuned range and playback settings.
            var transportPaneIndex = PresentationSceneReader.GetTransportPaneIndex(state.Composition,
                PresentationSceneReader.GetActivePaneIndex(state));

         
            // Replaces dictionary entries with the saved clips, so the treatment step sees them.
            var clips = await SaveClipsObsidian(avContents, records, alwaysCreateNewRecords,
                transportPaneIndex, viewModel, caseContext, status);

            var clipIds = clips.ToDatabaseIds();

            // Read from the contents' original records, not the dictionary, so shown treatments
            // are found regardless of the clip step.
            var existingPageAnnotations = contents
                .Select(static c => c.Record)
                .OfType<Treatment>()
                .SelectMany(static a => a.SharedAnnotations)
                .ToReadOnly();

            // Receives the clip ids so those clips are updated rather than recreated.
            var treatments = await SaveTreatmentsObsidian(viewModel, state, contents, records,
                alwaysCreateNewRecords, clipIds, caseContext, status);

            // Same orphan cleanup as the drawing-based path: only when updating and when the
            // combined count exceeds one.
            var existingAnnotationCount = existingClipAnnotations.Count + existingPageAnnotations.Count;
            if (!alwaysCreateNewRecords && existingAnnotationCount > 1)
            {
                try
                {
                    var orphanedAnnotations = FindOrphanedAnnotations(
                        existingClipAnnotations.Concat(existingPageAnnotations), clips, treatments);
                    if (orphanedAnnotations.Count > 0)
                    {
                        DeleteRecordsCommandParameter p = new()
                        {
                            DeleteFiles = true,
                            Records = orphanedAnnotations,
                            SuppressConfirmationPrompt = true,
                            DoNotDeleteSharedAnnotations = true
                        };

                        // Failures here are logged by the catch below and do not stop the save.
                        await CommandContext.CommandManager.Commands.DeleteRecords.Execute(p);
                    }
                }
                catch (Exception e) { Log.Handle(e); }
            }

            // Recompose so the canvas now presents the saved record(s).
            if ((treatments.FirstOrDefault() ?? (IAnnotationRecord)clips.FirstOrDefault()) is IAnnotationRecord savedRecord)
            {
                try
                {
                    // An empty result leaves the current composition attached. Errors are logged
                    // as warnings and the save still completes.
                    var composition = await viewModel.PresentationContext.Composer.Compose(savedRecord, caseContext.Repository);
                    if (composition != Graphics.Composition.Composition.Empty)
                    {
                        contentHost.Attach(composition);
                    }
                }
                catch (Exception e)
                {
                    Log.Warning("Failed to re-attach saved annotation content.", details: e.ToString());
                }
            }


            try
            {
                // Same media bar and notification step as the drawing-based path; Distinct below
                // merges clips returned by both steps.
                if (viewModel is IViewerViewModel &&
                    (treatments.FirstOrDefault() ?? (IAnnotationRecord)clips.FirstOrDefault()) is IAnnotationRecord annotation)
                {
                    viewModel.ViewModelContext.AppMessenger
                        .SendAsync(new ShowInMediaBarMessage(annotation, annotation.Parent,
                        false, true, false, false, false)).HandleFaulted();
                }

                var annotations = clips.Concat(treatments).Distinct().ToReadOnly();
                var barcodes = annotations.SelectToArray(static t => t.Barcode);
                var barcodesText = annotations.All(static a => a is IClipRecord) ? "clip" : "annotation";

                CommandContext.Messenger.Notify($"Saved {barcodesText.ToQuantity(annotations.Count)}: {barcodes.Join(", ")}");
            }
            catch (Exception e) { Log.Warning("Failed to show annotation after saving.", details: e.ToString()); }

            return CommandResult.Completed;
        }

        /// <summary>
        /// Only clip and audiovisual descriptors count. Time-based images or models are treated as
        /// pages on this path.
        /// </summary>
        private static bool IsAudiovisualContent(PaneContent content)
            => content.Descriptor is MediaDescriptor.Clip or MediaDescriptor.Audiovisual;

        #endregion

        #region Shared Save Logic

        /// <summary>
        /// Equivalent existing records are collapsed to one, and those with an equivalent among the
        /// saved records are dropped. With existing A, B and an equivalent of B, and saved A, a
        /// single B is returned.
        /// </summary>
        internal static IReadOnlyArray<IAnnotationRecord> FindOrphanedAnnotations(
            IEnumerable<IAnnotationRecord> existingAnnotations,
            IEnumerable<IAnnotationRecord> savedClips,
            IEnumerable<IAnnotationRecord> savedTreatments)
        {
            var saved = savedClips.Concat(savedTreatments).ToReadOnly();
            return existingAnnotations
                .DistinctByEquivalence()
                .Where(original => !saved.ContainsEquivalent(original))
                .ToReadOnly();
        }

        #endregion

        #endregion

        #region Utilities

        /// <summary>
        /// False whenever new records are always created. Otherwise true when a shown annotation is
        /// shared with more records than are on screen; for example, a shared count of 3 with 2
        /// panes gives true.
        /// </summary>
        internal static bool IsUnsplittingAny(IEnumerable<IMediaRecord> shownRecords, int onScreenCount, bool alwaysCreateNewRecords)
            => !alwaysCreateNewRecords && shownRecords.OfType<IAnnotationRecord>().Any(a => a.SharedAnnotations.Count > onScreenCount);

        /// <summary>
        /// False whenever new records are always created; otherwise true when any shown annotation
        /// already has a treatment file.
        /// </summary>
        internal static bool IsUpdatingAnyTreatmentFile(IEnumerable<IMediaRecord> shownRecords, bool alwaysCreateNewRecords)
            => !alwaysCreateNewRecords && shownRecords.OfType<IAnnotationRecord>().Any(a => a.HasTreatmentFile);

        private static bool IsAnimatedModelContent(PaneContent content)
            => content.Descriptor is MediaDescriptor.Model { IsAnimated: true };

        /// <summary>
        /// Takes the range from the timeline, overridden end by end by a viewer's tuning. An empty
        /// or reversed range, or a rate the playback attributes reject, shows a warning and throws
        /// OperationCanceledException. Volume is divided by 100, so 75 becomes 0.75.
        /// </summary>
        private async Task<(TimeSpan start, TimeSpan stop, float playbackRate, float playbackVolume, bool playbackMuted)>
            ReadClipTuning(IPresentationViewModel viewModel)
        {
            var startTime = viewModel.TimelineModel.ActiveRange.Begin;
            var stopTime = viewModel.TimelineModel.ActiveRange.End;

            if (viewModel is IViewerViewModel viewer)
            {
                startTime = viewer.TuningModel.ClipStartTime.GetValueOrDefault(startTime);
                stopTime = viewer.TuningModel.ClipStopTime.GetValueOrDefault(stopTime);
            }

            if (startTime >= stopTime)
            {
                await CommandContext.NavigationService.ShowWarningDialog(
                    "The clip start time must fall before the stop time.");
                throw new OperationCanceledException();
            }

            var rate = viewModel.SelectedPlaybackRate;
            if (!PlaybackAttributes.IsValidSavedRate(rate))
            {
                await CommandContext.NavigationService.ShowWarningDialog(
                    $"Clips can only be saved with a playback speed between {0.1f:0.#}× and {5f:0.#}×. " +
                    $"The current speed is {rate:0.##}×. Change the playback speed and try again.");
                throw new OperationCanceledException();
            }

            return (startTime, stopTime, rate, viewModel.Volume / 100f, viewModel.IsMuted);
        }

        /// <summary>
        /// Resolves the source time window applied to a saved clip. The transport pane uses the
        /// user's tuned range for both new and reused clips. Other panes preserve the existing
        /// stored window when reusing a clip; a fresh clip derived from a descriptor uses the
        /// descriptor's <see cref="MediaDescriptor.TimeRange"/> when set.
        /// </summary>
        internal static TimeRange ResolveClipWindow(IMediaRecord shown, MediaDescriptor? descriptor, bool isTransportPane, TimeRange tuned)
        {
            // The transport pane always takes the tuned range, even when it shows an existing clip
            // with its own window.
            if (isTransportPane)
            {
                return tuned;
            }

            // Only non-empty ranges are used at each step; an empty one falls through to the next
            // source. A non-transport pane showing a segment with no clip descriptor gets the
            // segment's range.
            if (shown is Clip { TimeRange: { IsEmpty: false } existing })
            {
                return existing;
            }

            if (descriptor is MediaDescriptor.Clip { TimeRange: { IsEmpty: false } clipRange })
            {
                return clipRange;
            }

            if (shown is AudiovisualSegment { TimeRange: { IsEmpty: false } segmentRange })
            {
                return segmentRange;
            }

            return tuned;
        }

        /// <summary>
        /// Without an animation index or tuning, the clip and playback overrides are cleared.
        /// Otherwise the duration is looked up on the parent model: first the clip with the same
        /// index, then the animation duration when its index matches, else zero. Defaults are
        /// stored as null, so rate 1.5, volume 0.75 and unmuted store 1.5, 0.75 and null.
        /// </summary>
        internal static void StampModelClip(
            ModelTreatment treatment,
            MediaDescriptor.Model descriptor,
            (TimeSpan start, TimeSpan stop, float playbackRate, float playbackVolume, bool playbackMuted)? tuning)
        {
            if (descriptor.AnimationIndex is not int index || tuning is not { } clipTuning)
            {
                treatment.GetAttributes().SetClip(null, TimeSpan.Zero, null, null);
                ModelTreatmentAttributes reset = treatment.GetAttributes();
                reset.PlaybackRate = null;
                reset.PlaybackVolume = null;
                reset.PlaybackMuted = null;
                return;
            }

            var attributes = treatment.GetAttributes();
            var modelAttrs = treatment.Parent?.GetAttributes();
            var clipDuration = modelAttrs?.Clips.FirstOrDefault(c => c.Index == index)?.Duration
                ?? (modelAttrs?.AnimationIndex == index ? modelAttrs.AnimationDuration : TimeSpan.Zero);

            attributes.SetClip(index, clipDuration, clipTuning.start, clipTuning.stop);
            attributes.PlaybackRate = clipTuning.playbackRate == 1f ? null : clipTuning.playbackRate;
            attributes.PlaybackVolume = clipTuning.playbackVolume >= 1f ? null : clipTuning.playbackVolume;
            attributes.PlaybackMuted = clipTuning.playbackMuted ? true : null;
        }

        /// <summary>
        /// For each pane holding an audiovisual segment, reuses the shown clip or creates a new
        /// child clip, sets its limit and playback fields, and commits it in its own repository
        /// session. The pane's dictionary entry is then replaced with the saved clip.
        /// </summary>
        private async Task<IReadOnlyArray<IAnnotationRecord>> SaveClipsObsidian(
            IReadOnlyList<PaneContent> avContents,
            Dictionary<int, IMediaRecord> records,
            bool alwaysCreateNewRecords,
            int transportPaneIndex,
            IPresentationViewModel viewModel,
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            if (avContents.Count == 0)
            {
                return ReadOnlyArray<IAnnotationRecord>.Empty;
            }

            // Read once before the loop, so an invalid range or rate cancels before any clip is
            // saved.
            var (startTime, stopTime, playbackRate, playbackVolume, playbackMuted) = await ReadClipTuning(viewModel);
            var tuned = new TimeRange(startTime, stopTime);

            List<IAnnotationRecord> clipRecords = new();

            foreach (var content in avContents)
            {
                // Panes whose source is not an audiovisual segment are skipped and keep their
                // dictionary entry.
                if (content.Record?.MediaSourceRecord is not AudiovisualSegment segment)
                {
                    continue;
                }

                // Disposed at the end of each iteration, giving one repository session per pane.
                using var suspension = segment.BeginNotifySuspensionScope();
                using var repo = await caseContext.Repository.OpenReadWrite();

                var shown = content.Record;
                var clip = shown as Clip;
                var createNewClip = alwaysCreateNewRecords || clip is null;

                if (createNewClip)
                {
                    await segment.LoadChildren(repo);
                    clip = segment.CreateChild();
                }

                // Matched by pane index. When no pane has the transport index, every pane uses its
                // existing, descriptor or segment range.
                var isTransportPane = content.PaneIndex == transportPaneIndex;
                var window = ResolveClipWindow(shown, content.Descriptor, isTransportPane, tuned);

                var limit = clip!.Limit ?? clip.CreateLimit();
                limit.StartTime = window.Begin;
                limit.StopTime = window.End;
                limit.IsStartTuned = true;
                limit.IsStopTuned = true;
                limit.SegmentBarcodeId = segment.BarcodeId;
                clip.Limit = limit;

                // Playback params are authored on the transport pane only.
                // Newly-created clips on other panes copy the playback params
                // of the clip shown there; existing clips keep their own.
                var attributes = clip.GetAttributes();
                if (isTransportPane)
                {
                    attributes.PlaybackRate = playbackRate == 1f ? null : playbackRate;
                    attributes.PlaybackVolume = playbackVolume >= 1f ? null : playbackVolume;
                    attributes.PlaybackMuted = playbackMuted ? true : null;
                }
                else if (createNewClip)
                {
                    // A new clip on a pane that shows a segment, or a clip without playback
                    // attributes, keeps the attributes it was created with.
                    if (shown is Clip loaded && loaded.Attributes is IPlaybackAttributes sourceAttributes)
                    {
                        attributes.PlaybackRate = sourceAttributes.PlaybackRate;
                        attributes.PlaybackVolume = sourceAttributes.PlaybackVolume;
                        attributes.PlaybackMuted = sourceAttributes.PlaybackMuted;
                    }
                }

                // Phantom clips are added to the segment's children and named before their first
                // save.
                if (clip.IsPhantom)
                {
                    segment.Children.Add(clip);
                    clip.SetDefaultName();
                }

                // Committed per pane; a failure on a later pane leaves earlier clips saved.
                await repo.Save(clip);
                await repo.Save(limit);
                await repo.Update(segment);
                await repo.CommitChanges();
                clipRecords.Add(clip);

                // Update the pane content so later steps see the saved clip.
                records[content.PaneIndex] = clip;
            }

     

            // Progress restarts from 0.4 in the treatment step that follows.
            status.PercentComplete = 1f;
            return clipRecords.AsReadOnlyArray<IAnnotationRecord>();
        }

        /// <summary>
        /// For each pane, makes or reuses a treatment record, stamps model clips for model panes,
        /// links all records as shared annotations, and commits them. It then builds each treatment
        /// file from the pane's media and overlay visuals with layouts read from the frame, writes
        /// the files, and deletes shared records that are no longer needed.
        /// </summary>
        private async Task<IReadOnlyArray<IAnnotationRecord>> SaveTreatmentsObsidian(
            IPresentationViewModel viewModel,
            CompositionState state,
            IReadOnlyList<PaneContent> contents,
            Dictionary<int, IMediaRecord> records,
            bool alwaysCreateNewRecords,
            IReadOnlyArray<DatabaseId> updateIds,
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            if (contents.Count == 0)
            {
                return ReadOnlyArray<IAnnotationRecord>.Empty;
            }


            // True when any pane is not audiovisual; such panes always need a treatment.
            var hasPages = contents.Any(static c => !IsAudiovisualContent(c));

            var hasAdditional = contents.Count > 1;
            // True when any media visual in any pane lacks a fit layout or its fit range is not
            // full height.
            var isFitMedia = contents.SelectMany(static c => c.AllMedia).Any(static m => m.Media.Layout is not Graphics.Layout.Fit fit || !fit.FitRange.IsFullHeight);
            // Audiovisual media with annotation or annotation-part children has drawn content,
            // which only a treatment can keep.
            var isCloned = contents.Where(IsAudiovisualContent).SelectMany(static c => c.AllMedia)
                .Any(static m => m.Media.Children.Any(static ch => ch.IsAnnotation() || ch.IsAnnotationPart()));
            // The dictionary was seeded from these same contents, so every pane index is present,
            // and audiovisual panes now map to their saved clip.
            var isUnsplitting = IsUnsplittingAny(contents.Select(c => records[c.PaneIndex]), contents.Count, alwaysCreateNewRecords);
            var isUpdatingTreatmentFile = IsUpdatingAnyTreatmentFile(contents.Select(c => records[c.PaneIndex]), alwaysCreateNewRecords);

            if (!isCloned && !hasAdditional && !isFitMedia && !hasPages && !isUnsplitting && !isUpdatingTreatmentFile)
            {
                return ReadOnlyArray<IAnnotationRecord>.Empty;
            }

            // Tuning is read only when an animated model is shown. A rejected range or rate then
            // cancels this step after the clips are already committed.
            var playback = contents.Any(IsAnimatedModelContent)
                ? await ReadClipTuning(viewModel)
                : ((TimeSpan, TimeSpan, float playbackRate, float playbackVolume, bool playbackMuted)?)null;

            List<IAnnotationRecord> annotations = new();
            List<IRecord> deleteRecords = [];
            Dictionary<string, TreatmentDto> dtosByFilePath = [];
            PendingRepositoryNotifications pendingNotifications;

            // Here any multi-pane scene counts as split, and the current lock comes from the
            // composition.
            var isSplit = contents.Count > 1;
            var isLocked = state.Composition.IsPaneContentLocked;
            var lockOnSave = CommandContext.AppSettings.Presentation.IsPaneContentLockedOnSave;
            var needsSplit = isSplit && (isLocked || lockOnSave);

            // Attaches a copy of the composition with the lock set, so the canvas shows locked
            // content when locking on save.
            if (needsSplit && !isLocked)
            {
                var applyInlineSplit = state.Composition with { IsPaneContentLocked = true };
                viewModel.ContentHost.Attach(applyInlineSplit);
            }

            // Overlay annotation parts are collected once and given to every pane's writer.
            // Without an overlay root the list is empty and the bounds are default.
            var overlayRoot = state.Composition.Root.FindFirstVisual(static v => v.IsOverlays());
            List<Visual> overlayMediaVisuals = [];
            if (overlayRoot is not null)
            {
                overlayMediaVisuals.AddRange(overlayRoot.Children.Where(static ch => ch.IsAnnotationPart()));
            }

            Extent overlayLayout = overlayRoot is null ? default : state.Frame.GetLayout(overlayRoot.Id).LocalBounds;

            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                foreach (var content in contents)
                {
                    // Uses the dictionary, so audiovisual panes yield the clip saved in the
                    // previous step.
                    var shown = records[content.PaneIndex];
                    // Every pane must resolve to an annotatable level-2 record, or the whole step
                    // is cancelled.
                    if (shown?.FindL2Media() is not IAnnotateableRecord l2)
                    {
                        throw new OperationCanceledException();
                    }
               
                    var annotation = shown as IAnnotationRecord;

                    /*
                     * If "alwaysCreateNewRecords" is true, we will create a new annotation
                     * record the same as we would if we did not find one.
                     */
                    var createNewRecord = alwaysCreateNewRecords || annotation is null;

                    // Clips saved by the clip step are updated, never recreated, even when new
                    // records are always wanted.
                    if (annotation is not null && updateIds.Contains(annotation.DatabaseId))
                    {
                        createNewRecord = false;
                    }

                    if (createNewRecord)
                    {
                        // The new record is attached to the level-2 record and saved further down,
                        // after the sharing check.
                        await l2.LoadChildren(repo);
                        annotation = (IAnnotationRecord)l2.CreateChild();
                    }
                    else
                    {
                        /*
                         * If the new amount of shared annotations is less
                         * than the existing amount then those need to be deleted
                         * after the selected annotation is saved first.
                         */
                        if (annotation!.SharedAnnotations.Count > contents.Count)
                        {
                            var attr = annotation.Attributes;
                            if (attr is not null)
                            {
                                attr.SharedTreatments = null;
                                attr.SharedClips = null;
                                deleteRecords.AddRange(annotation.SharedAnnotations.Skip(1));
                            }
                        }
                    }

                    // A new record gets the level-2 record's id and joins its children under a
                    // suspended notification scope before its first save.
                    if (createNewRecord)
                    {
                        using (l2.BeginNotifySuspensionScope(false))
                        {
                            annotation.L2Id = l2.AutoId;
                            l2.Children.Add(annotation);
                            await repo.Save(annotation);
                        }
                    }

                    /*
                     * Stamp the clip onto a ModelTreatment when the pane's
                     * descriptor is a model — the treatment keeps
                     * ownership of its own clip window independent of the
                     * source model's ModelAttributes.Clips. The descriptor
                     * supplies the index; viewModel tuning supplies the
                     * in/out times for animated models.
                     */
                    if (annotation is ModelTreatment modelTreatment &&
                        content.Descriptor is MediaDescriptor.Model modelDescriptor)
                    {
                        // Non-animated models pass no tuning, which clears any clip window and
                        // playback overrides on the treatment.
                        StampModelClip(modelTreatment, modelDescriptor, modelDescriptor.IsAnimated ? playback : null);

                        // Only new treatments get a default name; an existing treatment keeps its
                        // name.
                        if (createNewRecord)
                        {
                            modelTreatment.SetDefaultName();
                        }
                    }

                    annotations.Add(annotation);
                }

                // Records were added one per pane in content order, which the index below relies
                // on.
                status.PercentComplete = 0.4f;

                var annotationsAsAny = (IReadOnlyArray<IAnnotationRecord>)annotations.ToReadOnly();
                var annotationIndex = 0;
                foreach (var annotation in annotations)
                {
                    // Every record stores the lock decision, taken from the split check above.
                    annotation.GetAttributes().IsPaneContentLocked = needsSplit;

                    // Set SharedAnnotations and attaches.
                    var sharedAnnotations = new[] { annotation }.Concat(annotationsAsAny.Where(o => o != annotation));
                    // For records A, B and C, B's shared list becomes B, A, C; the record always
                    // comes first.
                    annotation.SharedAnnotations.SetItems(sharedAnnotations.ToReadOnly());

                    await repo.Save(annotation);

                    var filePath = annotation.GetAbsoluteFilePath();
                    // Pairs each record with its pane by position, relying on the
                    // one-record-per-pane order of the first pass.
                    var content = contents[annotationIndex++];
                    // Snapshot the pane's media with their layouts from the saved state.
                    var paneMedia = new List<PaneMedia>();
                    // Each media visual is stored with its bounds from the frame and its scroller,
                    // so the writer sees the layout as presented.
                    paneMedia.AddRange(content.AllMedia.Select(m =>
                        new PaneMedia(m.Media, state.Frame.GetLayout(m.Media.Id).LocalBounds, m.Scroller)));
                    var paneTree = new AnnotationWriterContext(
                        Pane: content.Pane,
                        Media: paneMedia,
                        OverlayParts: overlayMediaVisuals,
                        OverlaysBounds: overlayLayout,
                        IsVideo: IsAudiovisualContent(content));
                    // The writer fills the record's transfer object from the pane tree. Add throws
                    // if two records share a file path.
                    TreatmentDto dto = TreatmentDto.CreateForRecord(annotation);
                    new AnnotationWriter().Write(dto, paneTree);
                    dtosByFilePath.Add(filePath, dto);
                }

                var resources = annotations.Select(static t => t.Parent).WhereNotNull().Distinct().ToReadOnly();
                await repo.Update(resources);
                pendingNotifications = await repo.CommitChanges(true);
            }

            // Files are written after the repository commit, with folders ensured and writes
            // retried by the helper.
            foreach (var (path, dto) in dtosByFilePath)
            {
                CommandContext.FileManager.EnsureFolder(Path.GetDirectoryName(path)!);
                await TaskHelper.InvokeWithRetries(() => XmlUtil.Save(dto, path, CommandContext.FileManager));
                Log.Info($"Saved annotation file: '{path}'");
            }

            // Sent without awaiting and before the queued deletes run; faults are handled rather
            // than raised.
            pendingNotifications.Send().HandleFaulted();

            status.PercentComplete = 0.8f;

            // Shared records queued earlier are deleted without prompting or notifications,
            // keeping their own shared annotations.
            if (deleteRecords.Count > 0)
            {
                DeleteRecordsCommandParameter p = new()
                {
                    DeleteFiles = true,
                    Records = deleteRecords.AsReadOnlyArray(),
                    SuppressConfirmationPrompt = true,
                    SuppressNotifications = true,
                    DoNotDeleteSharedAnnotations = true
                };

                await CommandContext.CommandManager.Commands.DeleteRecords.Execute(p);
            }

            status.PercentComplete = 1f;
            // Includes reused clips, which the caller merges with the clip list using Distinct.
            return annotations.AsReadOnlyArray();
        }


        #endregion

    }
}

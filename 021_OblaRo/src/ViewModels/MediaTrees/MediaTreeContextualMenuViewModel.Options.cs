/*
 * Works out which contextual-menu actions apply to the selected media records, and writes menu
 * edits back when the view disappears. PrepareMediaOptions sets the Can/Has flags from the
 * selection's shared media type and passes scenes and designations to PrepareSceneOptions and
 * PrepareDesignationOptions. Those two methods fill PreparedScenes, PreparedDesignations and
 * PreparedHighlighterIds and seed the auto-advance and highlighter state that the menu then edits.
 * LogPropertyChanged records edited property names, and CommitChanges compares the current state
 * against the prepared state, saving changes through a read-write repository. Notebook tag options
 * are built from app settings, and picking one retags the selected container notebooks in the
 * background.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using Humanizer;
using OblaRo.Data;
using OblaRo.Dto.Drawing;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;

#pragma warning disable CA1416

namespace OblaRo.ViewModels.MediaTrees;

public partial class MediaTreeContextualMenuViewModel : ContextualMenuViewModel, IMediaTreeContextualMenuViewModel
{
    /// <summary>
    /// Only assigns flags and never resets them, so any flag that a branch leaves unset keeps the
    /// value it already had. An empty selection returns before anything is touched.
    /// </summary>
    protected void PrepareMediaOptions(IReadOnlyArray<IMediaRecord> records, bool isInNotebook)
    {
        if (records.Count == 0)
            return;

        var admittableRecords = records.ToReadOnlyWhereOfType<IAdmittableRecord>();

        // When no record is admittable, both admit flags keep their previous values. A selection
        // that mixes admitted and unadmitted records enables both actions.
        if (admittableRecords.Count > 0)
        {
            CanMarkAsAdmitted = admittableRecords.Any(m => !m.IsAdmitted);
            CanUnmarkAsAdmitted = admittableRecords.Any(m => m.IsAdmitted);
        }

        // Records that are themselves IL1Media are skipped. The flag is true when any other record
        // has an L1 media that is admittable.
        CanMarkL1AsAdmitted = records.Where(r => r is not IL1Media).Any(p => p.FindL1Media() is IAdmittableRecord);
        CanCreateDocumentFrom = records.ContainsAnyOfType<Document, Page, Treatment>();
        CanAddToNotebook = records.All(r => SupportsAddToNotebook(r.MediaType));

        // A selection that mixes media types stops here, so only the type-independent flags above
        // are set for it.
        if (!MediaRecord.TryGetSingleMediaType(records, out var mediaType))
            return;

        SelectedMediaType = mediaType;

        switch (mediaType)
        {
            case MediaType.Document:
                CanRenumberIds = true;
                CanCleanupDocuments = true;
                CanDeleteFromDisk = !isInNotebook;
                CanAddBatesNumbers = true;
                CanStampDocuments = true;

                // The cast is valid because every record is a Document here. Adding pages needs
                // exactly one document whose file is not shared.
                if (records.Count == 1 && ((Document)records[0]).IsFileShared == false)
                    CanAddPages = true;

                if (records.Any(r => r.FindL1Media() is Document { IsFileShared: true }))
                    CanOptimizePdf = true;
                break;

            case MediaType.Page:
                CanRenumberIds = true;
                CanCleanupDocuments = true;
                CanDeleteFromDisk = !isInNotebook;
                CanAddBatesNumbers = true;
                break;
                
            case MediaType.Treatment:
                CanInsertAnnotations = true;
                break;

            case MediaType.Audiovisual:
            {
                // isVideo is true only when every file is a video path. For example, one video and
                // one audio file give false, which enables audio optimization instead of video.
                var isVideo = records.OfType<Audiovisual>().All(s => ViewModelContext.FileManager.IsVideoPath(s.GetAbsoluteFilePath()));
                CanRenumberIds = true;
                CanDeleteFromDisk = !isInNotebook;
                CanAddSegments = true;
                CanOptimizeVideo = isVideo;
                CanOptimizeAudio = !isVideo;
                CanAddBatesNumbers = true;
                break;
            }

            case MediaType.AudiovisualSegment:
            {
                var hasChildren = records.OfType<AudiovisualSegment>().Any(s => s.ChildCount > 0);
                // Same all-or-nothing test as for Audiovisual, but on audio paths, so one video
                // segment among several audio ones enables video optimization.
                var isAudio = records.OfType<AudiovisualSegment>().All(s => ViewModelContext.FileManager.IsAudioPath(s.GetAbsoluteFilePath()));
                CanRenumberIds = true;
                CanDeleteFromDisk = !isInNotebook;
                CanAddClips = !isInNotebook;
                CanOptimizeVideo = !isAudio;
                CanOptimizeAudio = isAudio;
                HasAVSegmentOptions = hasChildren;
                CanAddBatesNumbers = true;
                break;
            }

            case MediaType.Clip:
                CanInsertClips = true;
                CanOptimizeVideo = false;
                CanOptimizeAudio = false;
                CanInsertClips = true;
                // Editing a clip needs a single clip outside a notebook, while pasting a zoom
                // depends only on whether the zoom clipboard holds one.
                CanEditClip = records.Count == 1 && !isInNotebook;
                CanCopyZoom = records.Count == 1;
                CanPasteZoom = _zoomClipboard.HasZoom;
                break;

            case MediaType.MediaScript:
            case MediaType.TimelineScript:
            case MediaType.DesignationScript:
                // Gathers every scene-record child of every selected script; attachments keeps
                // only the scenes' Designation attachments.
                var scenes = records
                    .Cast<IScriptRecord>()
                    .SelectMany(d => d.Children.ToReadOnly<ISceneRecord>())
                    .ToReadOnly();
                
                var attachments = scenes
                    .Select(s => s.Attachment as Designation)
                    .WhereNotNull()
                    .ToReadOnly();
                
                var isDesignation = mediaType == MediaType.DesignationScript;
                // A media or timeline script counts as converted when every scene has a
                // Designation attachment, e.g. 3 scenes with 3 designations. A script with no
                // scenes gives 0 == 0 and also counts; designation scripts always count.
                var isConverted = isDesignation || scenes.Count == attachments.Count;

                CanRenumberIds = true;
                HasMediaScriptOptions = !isDesignation;
                HasDesignationSceneOptions = isDesignation;
                HasDesignationScriptOptions = isDesignation;
                HasDesignationOptions = isDesignation;
                CanAddVarious = true;

                CanAddDesignationScript = !isInNotebook && mediaType == MediaType.DesignationScript;
                CanAddMediaScript = !isInNotebook && mediaType == MediaType.MediaScript;
                CanAddTimelineScript = !isInNotebook && mediaType == MediaType.TimelineScript;
                // The non-short-circuit & on two bools gives the same result as &&.
                // PrepareDesignationOptions can later switch this flag on through its own |=.
                CanPublishAsText = records.Count == 1 & isConverted;
                CanAutoAdvance = true;

                PrepareSceneOptions(scenes);
                PrepareDesignationOptions(attachments.Select(a => a as Designation).WhereNotNull());
                break;

            case MediaType.MediaScene:
            case MediaType.DesignationScene:
            case MediaType.TimelineScene:
                var isDesignated = mediaType == MediaType.DesignationScene;
                var sceneRecords = records.Cast<ISceneRecord>();

                if (!isInNotebook)
                    CanAutoAdvance = true;
                
                var designations = sceneRecords
                    .Select(s => s.Attachment as Designation)
                    .WhereNotNull();

                // One read-only attached designation is enough to mark the selection read-only,
                // and that also blocks CanEditDesignation on the next line.
                IsReadOnlyDesignation = isDesignated && designations.Any(d => d.GetAttributes().IsReadOnly);
                CanEditDesignation = isDesignated && records.Count == 1 && !isInNotebook && !IsReadOnlyDesignation;
                CanRenumberIds = true;
                HasMediaScriptOptions = !isDesignated;
                HasDesignationSceneOptions = isDesignated;
                CanInsertDesignations = isDesignated && !isInNotebook;
                // Inserting various items is offered for non-designation scenes, and for any scene
                // inside a notebook.
                CanInsertVarious = !isDesignated | isInNotebook;

                // isClip requires every selected scene to have a clip attachment; a single
                // non-clip scene disables both zoom actions.
                var isClip = sceneRecords.All(s => s.Attachment is IClipRecord);
                CanCopyZoom = isClip && records.Count == 1;
                CanPasteZoom = isClip && _zoomClipboard.HasZoom;
                PrepareSceneOptions(sceneRecords);
                PrepareDesignationOptions(designations);
                break;

            case MediaType.TranscriptFragment:
                // Only Deposition records take part. If none is present, isSynced is false and
                // both optimize flags end up false.
                var isVideos = records.OfType<Deposition>().All(s => ViewModelContext.FileManager.IsVideoPath(s.GetAbsoluteFilePath()));
                var isSynced = records.OfType<Deposition>().Any(r => r.IsTranscriptSynced());
                CanOptimizeVideo = isVideos && isSynced;
                CanOptimizeAudio = !isVideos && isSynced;
                break;

            case MediaType.DepositionSegment:
            case MediaType.Designation:
                // Looks at the L2 media of each record, so one video deposition segment anywhere
                // in the selection turns on video optimization.
                var anyIsVideoSegment = records
                    .Select(r => r.FindL2Media() as DepositionSegment)
                    .WhereNotNull()
                    .Any(s => ViewModelContext.FileManager.IsVideoPath(s.GetAbsoluteFilePath()));

                var anyIsSynced = records
                    .Select(r => r.FindL1Media() as Deposition)
                    .Any(s => s.IsTranscriptSynced());

                CanOptimizeVideo = anyIsVideoSegment & anyIsSynced;
                CanOptimizeAudio = !anyIsVideoSegment & anyIsSynced;
                break;
        }
    }

    /// <summary>
    /// Returns null when the record has no existing media path; otherwise the treatment is
    /// deserialized from that file as XML.
    /// </summary>
    protected virtual TreatmentDto? LoadTreatmentFile(IAnnotationRecord record)
    {
        return record.TryFindExistingMediaPath(out var existingPath, DataContext)
            ? XmlUtil.Load<TreatmentDto>(existingPath)
            : null;
    }

    protected virtual void SaveTreatmentFile(IAnnotationRecord record, TreatmentDto dto)
    {
        // Throws instead of saving when the path cannot be resolved, so a missing path shows up as
        // an error rather than a silent no-op.
        var path = record.GetAbsoluteFilePath()
            ?? throw new InvalidOperationException("The record's file path could not be resolved.");

        XmlUtil.Save(dto, path, ViewModelContext.FileManager);
    }

    /// <summary>
    /// Collects clips selected directly, plus clip attachments of selected scenes.
    /// DistinctByEquivalence keeps one entry when the same clip is reached both ways.
    /// </summary>
    IReadOnlyArray<IAnnotationRecord> GetZoomRecords()
    {
        return SelectedRecords
            .Select(IAnnotationRecord? (r) => r switch
            {
                IClipRecord and IAnnotationRecord clip => clip,
                ISceneRecord { Attachment: IClipRecord and IAnnotationRecord attachment } => attachment,
                _ => null
            })
            .WhereNotNull()
            .DistinctByEquivalence();
    }
    
    /// <summary>
    /// Returns on null or empty input. The wait time is only ever raised and IsAutoAdvance only
    /// ever set to true, so repeated calls keep the largest wait and any auto-advance seen. For
    /// example, scene waits of 2, 5 and 3 with a current value of 4 give 5.
    /// </summary>
    protected void PrepareSceneOptions(IEnumerable<ISceneRecord>? scenes)
    {
        if (scenes?.Any() != true)
            return;
        
        // Ordering by WaitSeconds and taking the last element yields the maximum wait.
        var maxWaitSeconds = scenes.OrderBy(s => s.WaitSeconds).Last().WaitSeconds;
        var doAutoAdvance = scenes.Any(s => s.Attributes?.IsAutoAdvance == true);

        if (maxWaitSeconds > AutoAdvanceWaitTime)
            AutoAdvanceWaitTime = maxWaitSeconds;
        
        if (doAutoAdvance)
            IsAutoAdvance = doAutoAdvance;

        // Kept so FindSceneOptionChanges can later compare these scenes with the edited menu
        // state.
        PreparedScenes.AddRange(scenes);
    }

    protected void PrepareDesignationOptions(IEnumerable<Designation>? designations)
    {
        designations = designations.WhereNotNull();

        // Gathers the distinct highlighter ids of the designations' limits, leaving out
        // designations that have no limit or no id.
        var limitedIds = designations
            .Select(s => s?.Limit?.HighlighterId)
            .WhereHasValue()
            .Distinct()
            .ToReadOnly();

        var highlighters = Highlighters.ReadOnly;
        // A highlighter is preselected only when every limited designation shares one id. For
        // example, ids {3, 3} give 3, while {3, 5} or no ids give -1, and -1 matches no
        // highlighter.
        var preparedId = limitedIds.Count == 1 ? limitedIds[0] : -1;

        foreach(var highlighter in highlighters)
            highlighter.IsSelected = highlighter.Value.Id == preparedId;

        // Rebuilt on every call so CommitChanges compares against the latest preselection; -1 is
        // never stored.
        PreparedHighlighterIds.Clear();
        
        if (preparedId >= 0)
            PreparedHighlighterIds.Add(preparedId);
        
        PreparedDesignations.AddRange(designations);
        // These |= flags accumulate across calls, and a mix of scrolling and non-scrolling
        // designations enables both hide and show.
        CanHideScrollingText |= designations.Any(d => d.Attributes?.ScrollText == true);
        CanShowScrollingText |= designations.Any(d => d.Attributes?.ScrollText != true);
        HasDesignationOptions |= designations.Any();
        CanPublishAsText |= designations.Count() == 1;
    }

    /// <summary>
    /// Returns without doing anything if the case cannot be held. A first pass decides whether
    /// anything changed without mutating scenes, so the repository is opened only when there is
    /// work to do.
    /// </summary>
    protected async Task CommitChanges()
    {
        if (!ViewModelContext.Case.TryHold(out var caseContext))
            return;
        
        using (caseContext)
        {
            var changedProperties = ChangedProperties.ToArray();
            var selectedHighlighters = Highlighters.ReadOnly
                .Where(h => h.IsSelected)
                .Select(h => h.Value.Id)
                .OrderBy(h => h)
                .ToReadOnly();
            
            var preparedHighlighters = PreparedHighlighterIds
                .OrderBy(h => h)
                .ToReadOnly();
            
            var doUpdateHighlighter = false;
            var doUpdateAutoAdvance = false;
            
            // A highlighter is applied only when exactly one selected id is missing from the
            // prepared ids. For example, prepared {3} with selected {5} sets 5, selected {5, 7}
            // sets nothing, and an empty selection sets nothing.
            if (!selectedHighlighters.SequenceEqual(preparedHighlighters))
            {
                var difference = selectedHighlighters.Except(preparedHighlighters).ToReadOnly();

                if (difference.Count == 1)
                    doUpdateHighlighter = true;
            }

            var isAutoAdvanceEdited = changedProperties.Contains(nameof(IsAutoAdvance));
            var isWaitTimeEdited = changedProperties.Contains(nameof(AutoAdvanceWaitTime));
            // apply is false here, so this call only counts scenes and leaves them unmodified.
            var scenes = FindSceneOptionChanges(isAutoAdvanceEdited, isWaitTimeEdited, false);

            if (scenes.Count > 0)
                doUpdateAutoAdvance = true;

            // Returning inside the using block still disposes the held case context.
            if (!doUpdateHighlighter && !doUpdateAutoAdvance)
                return;

            using var repo = await caseContext.Repository.OpenReadWrite();
            
            if (!selectedHighlighters.SequenceEqual(preparedHighlighters))
            {
                var difference = selectedHighlighters.Except(preparedHighlighters).ToReadOnly();
                
                if (difference.Count == 1)
                {
                    var designations = PreparedDesignations.AsReadOnlyArray();
                    await TranscriptToolkit.SetHighlighter(designations, difference[0], repo);
                }
            }
            
            if (doUpdateAutoAdvance)
            {
                // Second pass with apply set to true, which writes the new values onto the scenes
                // before they are sent to the repository.
                var updatedScenes = FindSceneOptionChanges(isAutoAdvanceEdited, isWaitTimeEdited, true);
                
                if (updatedScenes.Count > 0)
                {
                    await repo.Update(updatedScenes.AsReadOnlyArray());
                    ViewModelContext.AppMessenger.Notify("Updated auto-advance settings.");
                }
            }

            // A single commit covers both the highlighter change and the scene updates.
            await repo.CommitChanges();
        }
    }
    
    /// <summary>
    /// A scene changes when auto-advance was edited and its flag differs (missing attributes count
    /// as false), or when the wait time was edited, its source is not a deposition segment, and its
    /// wait differs. For example, a wait of 2 against a menu value of 5 is updated only if the wait
    /// time was edited.
    /// </summary>
    protected List<ISceneRecord> FindSceneOptionChanges(bool isAutoAdvanceEdited, bool isWaitTimeEdited, bool apply)
    {
        var changedScenes = new List<ISceneRecord>();
        
        foreach (var scene in PreparedScenes)
        {
            var doUpdateScene = isAutoAdvanceEdited && ((scene.Attributes?.IsAutoAdvance ?? false) != IsAutoAdvance);
            var doUpdateWaitTime = isWaitTimeEdited && (scene.SourceType != MediaType.DepositionSegment) && (scene.WaitSeconds != AutoAdvanceWaitTime);

            if (doUpdateScene || doUpdateWaitTime)
            {
                // Only the fields that actually differ are written, so a scene that changes only
                // its wait keeps its auto-advance attribute as it was.
                if (apply)
                {
                    if (doUpdateScene)
                        scene.GetAttributes().IsAutoAdvance = IsAutoAdvance;

                    if (doUpdateWaitTime)
                        scene.WaitSeconds = AutoAdvanceWaitTime;
                }
                
                changedScenes.Add(scene);
            }
        }
        
        return changedScenes;
    }

    protected override async Task OnInitialize()
    {
        await base.OnInitialize();
        // Subscribing before the first rebuild keeps the highlighter options current when the
        // toolkit's highlighters change later.
        TranscriptToolkit.HighlightersChanged += Highlighters_ItemsChanged;
        RebuildHighlighterOptions();
        RebuildNotebookTagOptions();
    }

    protected override void OnViewDisappeared()
    {
        base.OnViewDisappeared();
        // Not awaited, so the view closes without waiting for the save; HandleFaulted receives any
        // failure.
        CommitChanges().HandleFaulted();
    }

    /// <summary>
    /// With CallerMemberName, a call from a property setter records that property's name without
    /// passing it explicitly.
    /// </summary>
    protected void LogPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        if (propertyName != null)
            ChangedProperties.Add(propertyName);
    }

    protected void RebuildNotebookTagOptions()
    {
        var tags = AppSettings.MediaBar.NotebookTags;

        // With no tags configured, the existing NotebookTags items are left as they were.
        if (tags.Count == 0)
            return;
        
        var options = tags
            .Select(h => Option.Create(h.Name, h, SetNotebookTag, IsNotebookTagSet))
            .ToList();
        
        // The null entry separates the configured tags from the None option. None carries
        // Tag.Empty, which SetNotebookTag treats as clearing the tags.
        options.Add(null);
        options.Add(Option.Create("None", Tag.Empty, SetNotebookTag, IsNotebookTagSet));
        NotebookTags.SetItems(options.AsReadOnlyArray());
        
        // Refreshes the prepared state so an open menu reflects the rebuilt options.
        if (IsShown)
            PrepareForShow();
    }

    /// <summary>
    /// Only container notebooks are touched. An empty tag clears tags that are not already empty,
    /// and any other tag replaces the list whenever it is not already first. The held case context
    /// goes to the background save when something changed and is disposed here otherwise.
    /// </summary>
    protected void SetNotebookTag(Tag tag)
    {
        if (!ViewModelContext.Case.TryHold(out var caseContext))
            return;

        var changed = new List<Notebook>();

        try
        {
            foreach (var notebook in SelectedRecords.OfType<Notebook>().Where(n => n.IsContainer))
            {
                if (tag.IsEmpty)
                {
                    // A notebook with no attributes gives null != true, so it is cleared as well.
                    if (notebook.Attributes?.Tags.IsEmpty != true)
                    {
                        notebook.GetAttributes().Tags.Clear();
                        changed.Add(notebook);
                    }
                }
                else if (notebook.Attributes?.Tags.First != tag)
                {
                    notebook.GetAttributes().Tags.SetItems(tag);
                    changed.Add(notebook);
                }
            }
        }
        finally
        {
            if (changed.Count > 0)
            {
                // Fire-and-forget, so the method returns before the save finishes. The task owns
                // caseContext and disposes it once the commit ends.
                Task.Run(async () =>
                {
                    using (caseContext)
                    {
                        using var repo = await caseContext.Repository.OpenReadWrite();
                        
                        // The tags live in the notebook's own Options field, so updating the
                        // notebook saves them, and the commit announces the change.
                        foreach (var notebook in changed)
                        {
                            await repo.Update(notebook);
                        }

                        await repo.CommitChanges();
                    }
                });
            }
            else
            {
                caseContext.Dispose();
            }
        }
    }
}

/*
 * Builds and applies a preview of designation lists with overlapping page-line ranges removed.
 * Records set on the dialog are gathered per script by GetScenesByScriptId.
 * GetUpdatedScriptRecords then deep-clones each script and its designation scenes and edits only
 * the clones. It either trims designations by the ordered HighlighterPriorities or moves shared
 * lines into new designations of one chosen overlap highlighter. BuildTree shows either the
 * untouched scripts or these clones in TreeModel, and is rerun when the method, priority order,
 * chosen highlighter or view mode changes. On Yes the same computation runs again on the thread
 * pool, settings are stored, and unless DoNotSave is set the designation scripts are written
 * through the case repository.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.ViewModels.MediaTrees;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IRemoveDesignationOverlapsViewModel))]
public partial class RemoveDesignationOverlapsViewModel : CaseScopedDialogViewModel, IRemoveDesignationOverlapsViewModel
{
    string _mediaCaption;
    string _mediaIds;
    bool _isSaving;
    /// <summary>
    /// Number of BuildTree runs in progress, exposed through LoadCount to drive IsLoading and
    /// CanSave.
    /// </summary>
    int _loadCount;
    /// <summary>
    /// Read and written only under SyncLock, so a BuildTree call made while another runs returns at
    /// once; such calls are dropped, not queued.
    /// </summary>
    bool _isBuildingTree;
    Option<Highlighter>? _selectedHighlighterPriority;
    Option<Highlighter>? _selectedHighlighterAssignment;
    bool _canMoveSelectedHighlighterUp;
    bool _canMoveSelectedHighlighterDown;
    bool _backupBeforeSaving;
    bool _doNotSave;
    IReadOnlyArray<IMediaRecord> _records = ReadOnlyArray<IMediaRecord>.Empty;
    RemoveDesignationOverlapsMethod _removeMethod = RemoveDesignationOverlapsMethod.ByHighlighterPriority;
    /// <summary>
    /// Starts in preview mode, so RefreshPreview without force builds the edited tree until the
    /// user switches to the original view.
    /// </summary>
    bool _isViewingPreview = true;

    public RemoveDesignationOverlapsViewModel(ICaseContext caseContext, IDesignationsTreeViewModel treeModel, ITranscriptToolkit transcriptToolkit, IViewModelContext viewModelContext)
        : base (caseContext, viewModelContext)
    {
        DisplayName = "Remove Overlapping Lines";
        YesOkCaption = "Save Changes";
        TreeModel = treeModel;
        TranscriptToolkit = transcriptToolkit;
        // Both option lists are filled later from a worker task in LoadSettings, after view
        // synchronization is enabled for them here.
        this.SetViewSynchronizationEnabled(Highlighters, true);
        this.SetViewSynchronizationEnabled(HighlighterPriorities, true);
    }

    /// <summary>
    /// Set on Yes to the designation scripts that were computed, whether or not they were written;
    /// empty until then.
    /// </summary>
    public IReadOnlyList<IScriptRecord> ScriptsWithOverlapsRemoved { get; set; } = Array.Empty<IScriptRecord>();
    public Options<Highlighter> Highlighters { get; } = [];
    public Options<Highlighter> HighlighterPriorities { get; } = [];

    /// <summary>
    /// Move highlighter from priority list
    /// </summary>
    public void MoveSelectedHighlighterUp()
    {
        // After the shift the item sits at index - 1, so it can move up again only if that is
        // above 0, i.e. index > 1; index 2 moves to 1 and stays movable. Having left a lower slot,
        // it can always move down.
        if (SelectedHighlighterPriority is not { } h) return;
        var index = HighlighterPriorities.IndexOf(h);
        if (index < 0) return;
        HighlighterPriorities.ShiftItems([index], -1);
        CanMoveSelectedHighlighterUp = index > 1;
        CanMoveSelectedHighlighterDown = true;
        RefreshPreview();
    }

    /// <summary>
    /// Move highlighter from priority list
    /// </summary>
    public void MoveSelectedHighlighterDown()
    {
        if (SelectedHighlighterPriority is not { } h) return;
        var index = HighlighterPriorities.IndexOf(h);
        if (index < 0) return;
        // The item lands at index + 1 and can move down again only while that is before the last
        // slot, i.e. index < Count - 2; with 5 items, index 2 moves to 3 and stays movable, index
        // 3 moves to 4 and does not.
        HighlighterPriorities.ShiftItems([index], 1);
        CanMoveSelectedHighlighterUp = true;
        CanMoveSelectedHighlighterDown = index < HighlighterPriorities.Count - 2;
        RefreshPreview();
    }

    /// <summary>
    /// Reset highlighter priorities to originals
    /// </summary>
    public void ResetHighlighterPriority()
    {
        // The original order is ascending highlighter Id, the same tie-break LoadSettings uses;
        // the tree is rebuilt only when the preview is shown.
        HighlighterPriorities.Sort((x, y) => Comparer<int>.Default.Compare(x.Value.Id, y.Value.Id));
        RefreshPreview();
    }

    protected override async Task<bool> ValidateYesResult()
    {
        if (!await base.ValidateYesResult()) return false;
        return true;
    }

    protected override async Task OnYesResult()
    {
        try
        {
            // The dialog stays disabled while scripts are recomputed and written; the finally
            // block re-enables it whether or not that failed.
            IsEnabled = false;

            await TaskHelper.InvokeOnThreadPool(async () =>
            {
                // Settings are stored before computing, so they persist even if the computation or
                // the write fails.
                SaveSettings();

                // Recomputed from Records rather than read from TreeModel, so the result does not
                // depend on whether the last preview build ran or finished.
                var updatedScripts = await GetUpdatedScriptRecords();
                // Only DesignationScript results are kept; media and timeline scripts are neither
                // handed back in ScriptsWithOverlapsRemoved nor written.
                var scripts = updatedScripts.ToReadOnlyWhereOfType<DesignationScript>();
                foreach (var script in scripts)
                {
                    foreach (var scene in script.Children)
                    {
                        // Clears the RemoveOverlaps_ flags set by AddOverlapScene and
                        // RemoveOverlap, along with any other metadata on each designation, before
                        // the scripts are stored or written.
                        if (scene.Attachment is Designation d)
                            d.Metadata.Clear();
                    }
                }

                ScriptsWithOverlapsRemoved = scripts;
                // With DoNotSave the result is only handed back through
                // ScriptsWithOverlapsRemoved.
                if (DoNotSave) return;
                // BackupBeforeSaving is passed to InsertScripts inside a single repository write.
                await CaseContext.Repository.Write(w => TranscriptToolkit.InsertScripts(scripts, BackupBeforeSaving, null, w));
            });

            return;
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown.
            Log.Handle(ex);
        }
        finally
        {
            IsEnabled = true;
            IsSaving = false;
        }
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();
        // Settings and highlighters are read on a worker task; a fault there goes to HandleFaulted
        // rather than the caller.
        Task.Run(() => LoadSettings()).HandleFaulted();
    }

    void LoadSettings()
    {
        var settings = TranscriptToolkit.Settings;
        var highlighters = TranscriptToolkit.Highlighters;
        // With no highlighters both lists stay empty, the method keeps its default and no preview
        // is built.
        if (highlighters.Count == 0) return;

        Highlighters.SetItems(highlighters.SelectToReadOnly(h => Option.Create(h.DisplayName, h)));
        var priorities = settings.RemoveOverlapsHighlighterPriority;
        // Highlighters are ordered by their position in the saved priority list, ties broken by
        // ascending Id.
        HighlighterPriorities.SetItems(highlighters.OrderBy(h => priorities.IndexOf(h.Id))
            .ThenBy(h => h.Id)
            .Select(h => Option.Create(h.DisplayName, h))
            .ToReadOnly());

        // Prefers the saved overlap highlighter, then the first in the Overlap group, then the
        // first highlighter of all; the assignment rebuilds the preview through the property
        // setter when it changes.
        SelectedHighlighterAssignment = Highlighters.FirstOrDefault(h => h.Value.Id == settings.OverlapHighlighterId) ??
            Highlighters.FirstOrDefault(h => h.Value.Group == HighlighterGroup.Overlap) ??
            Highlighters.FirstOrDefault();
        BackupBeforeSaving = settings.RemoveOverlapsBackupBeforeSaving;
        RemoveMethod = settings.RemoveOverlapsMethod;
        // An unset (default) saved method falls back to ByHighlighterPriority.
        if (RemoveMethod == default) RemoveMethod = RemoveDesignationOverlapsMethod.ByHighlighterPriority;
        // Forced so the tree is built even when the original view is shown.
        RefreshPreview(true);
    }

    void SaveSettings()
    {
        var settings = TranscriptToolkit.Settings;
        // The backup choice is stored only for real saves, so a DoNotSave run leaves the saved
        // value as it was.
        if (!DoNotSave) settings.RemoveOverlapsBackupBeforeSaving = BackupBeforeSaving;
        settings.RemoveOverlapsMethod = RemoveMethod;
        if (IsRemoveAndAssignOverlapHighlighter)
        {
            // An id of 0 means no highlighter is chosen and keeps the saved one; each method's
            // setting is stored only while that method is active.
            var id = SelectedHighlighterAssignment?.Value.Id ?? 0;
            if (id > 0) settings.OverlapHighlighterId = id;
        }

        if (IsRemoveByHighlighterPriority)
        {
            var priorities = HighlighterPriorities.SelectToReadOnly(h => h.Value.Id);
            settings.RemoveOverlapsHighlighterPriority = priorities;
        }
    }

    void RefreshPreview(bool force = false)
    {
        // Without force the tree is rebuilt only in preview mode, since the original view does not
        // depend on method, priorities or highlighter.
        if (force || IsViewingPreview) BuildTree().HandleFaulted();
    }

    public async Task BuildTree()
    {
        using (var l = SyncLock.Lock())
        {
            if (_isBuildingTree) return;
            _isBuildingTree = true;
        }

        try
        {
            // Raised before the work and lowered in finally, so IsLoading and CanSave recover even
            // if the build throws.
            LoadCount++;

            await Task.Run(async () =>
            {
                // The tree is emptied first, then refilled with either the loaded scripts or their
                // edited clones.
                TreeModel.TreeItems.ClearAll();
                await Task.Delay(50);
                var updatedScripts = ReadOnlyArray<IScriptRecord>.Empty;
                var scenes = await GetScenesByScriptId();
                if (IsViewingOriginal)
                    updatedScripts = await BuildOriginalTree(scenes);
                else
                    updatedScripts = await GetUpdatedScriptRecords(scenes);

                TreeModel.TreeItems.TryAddItems(updatedScripts);
                await Task.Delay(50);
                // Every top-level item is expanded after adding.
                foreach (var item in TreeModel.TreeItems)
                {
                    item.IsExpanded = true;
                }

            });
        }
        finally
        {
            using (var l = SyncLock.Lock()) _isBuildingTree = false;
            LoadCount--;
        }
    }

    async Task<IReadOnlyArray<IScriptRecord>> BuildOriginalTree(Dictionary<string, ScriptScenes>? scenes = null)
    {
        // The original view reuses the loaded script records themselves, not clones.
        scenes ??= await GetScenesByScriptId();
        return scenes.Values.SelectToReadOnly(v => v.Script);
    }

    /// <summary>
    /// Each script, scene and designation is cloned with Clone(true, true) and all edits go to the
    /// clones, so the loaded records stay unchanged and a later preview or save starts again from
    /// them.
    /// </summary>
    internal async Task<IReadOnlyArray<IScriptRecord>> GetUpdatedScriptRecords(Dictionary<string, ScriptScenes>? scenes = null)
    {
        var scenesByScript = scenes ?? await GetScenesByScriptId();
        var finalScripts = new List<IScriptRecord>();
        foreach (var kv in scenesByScript)
        {
            var script = (IScriptRecord)kv.Value.Script.Clone(true, true);
            var finalScenes = new List<ISceneRecord>();
            var sceneBarcodes = new List<string>();
            foreach (var scene in kv.Value.Scenes)
            {
                var sceneClone = (ISceneRecord)scene.Clone(true, true);
                // Clone scenes are re-parented to the clone script according to their concrete
                // scene type.
                if (sceneClone is DesignationScene ds) ds.Parent = (DesignationScript)script;
                if (sceneClone is MediaScene ms) ms.Parent = (MediaScript)script;
                if (sceneClone is TimelineScene ts) ts.Parent = (TimelineScript)script;
                var d = scene.Attachment;
                // Scenes whose attachment is not a Designation are left out of finalScenes, so the
                // clone script holds only designation scenes.
                if (d is Designation dd)
                {
                    var ddc = dd.Clone(true, true);
                    // When the designation has children they are loaded from the repository and
                    // cloned into the copy.
                    if (ddc.HasChildren)
                    {
                        await dd.LoadChildren(CaseContext.Repository);
                        var ids = dd.Children.SelectToArray(c => c.Clone(true, true)).AsReadOnlyArray();
                        ddc.Children.SetItems(ids);
                    }

                    // The copy keeps the original segment as Parent, so GetOverlaps can match
                    // depositions by reference across clones.
                    ddc.Parent = dd.Parent;
                    sceneClone.Attachment = ddc;
                    finalScenes.Add(sceneClone);
                    // sceneBarcodes fixes the order in which the removal methods visit scenes;
                    // they look each scene up again by barcode because scenes may be removed or
                    // inserted meanwhile.
                    sceneBarcodes.Add(scene.Barcode);
                }
            }

            // Highest BarcodeId among the kept original scenes, or 0 when there are none; new
            // scenes from the removal methods get ids above it.
            var lastBarcodeId = finalScenes.Select(s => s.BarcodeId).DefaultIfEmpty().Max();
            if (IsRemoveAndAssignOverlapHighlighter)
                GetScenesWithReplaceByAssignHighlighter(script, sceneBarcodes, finalScenes);
            else if (IsRemoveByHighlighterPriority)
                GetScenesWithReplaceByHighlighterPriority(script, sceneBarcodes, finalScenes);

            // Scenes added by the methods are renumbered consecutively above lastBarcodeId in list
            // order; with lastBarcodeId 5 and new scenes listed as 8, 6, 7, they become 6, 7, 8.
            var nextBarcodeId = lastBarcodeId + 1;
            foreach (var s in finalScenes)
            {
                if (s.BarcodeId <= lastBarcodeId) continue;
                s.BarcodeId = nextBarcodeId;
                nextBarcodeId++;
            }

            script.Children.SetItems(finalScenes.AsReadOnlyArray());
            script.Children.ReassignDisplayOrder();
            finalScripts.Add(script);
        }

        return finalScripts.AsReadOnlyArray();
    }

    /// <summary>
    /// Works down the priority list: for each highlighter, every scene using it removes its current
    /// range from overlapping designations of that same highlighter or of one later in the list.
    /// Designations trimmed by earlier highlighters act with their already shortened range.
    /// </summary>
    void GetScenesWithReplaceByHighlighterPriority(IScriptRecord script, List<string> sceneBarcodes, List<ISceneRecord> finalScenes)
    {
        var priorities = HighlighterPriorities.ReadOnly;
        for (int i = 0; i < priorities.Count; i++)
        {
            var highlighter = priorities[i].Value;
            // Skip(i) includes the current highlighter, so two designations of the same
            // highlighter also trim each other, the one visited first keeping the shared lines.
            var lowerIds = priorities.Skip(i).Select(h => h.Value.Id).ToReadOnly();
            // sceneBarcodes.Count is read on each pass, so scenes inserted after position j by a
            // split are visited too.
            for (int j = 0; j < sceneBarcodes.Count; j++)
            {
                var barcode = sceneBarcodes[j];
                // A scene removed by an earlier removal is no longer found and is skipped.
                var s = finalScenes.FirstOrDefault(f => f.Barcode == barcode);
                if (s is not { Attachment: Designation d }) continue;

                var id = d.Limit?.HighlighterId;
                if (id != highlighter.Id) continue;
                // Each OverlapInfo carries the scene's full range, which is removed from every
                // overlapping scene in that segment.
                foreach (var overlaps in GetOverlaps(s, finalScenes, lowerIds))
                {
                    foreach (var overlap in overlaps.OverlappingScenes)
                        RemoveOverlap(script, overlap, overlaps.Range, s, sceneBarcodes, finalScenes);
                }
            }
        }
    }

    /// <summary>
    /// The lines two designations share become one designation of the overlap highlighter, placed
    /// after the first of the two, and both designations lose them. Designations that already have
    /// the overlap highlighter are left as they are.
    /// </summary>
    void GetScenesWithReplaceByAssignHighlighter(IScriptRecord script, List<string> sceneBarcodes, List<ISceneRecord> finalScenes)
    {
        // Without a chosen overlap highlighter nothing is changed.
        if (SelectedHighlighterAssignment?.Value is not { } overlapHighlighter) return;
        // Only designations of other highlighters count as overlaps, so overlap designations
        // created here are never split or merged again.
        var otherIds = Highlighters.Select(h => h.Value.Id).Where(id => id != overlapHighlighter.Id).ToReadOnly();
        for (int j = 0; j < sceneBarcodes.Count; j++)
        {
            var barcode = sceneBarcodes[j];
            var s = finalScenes.FirstOrDefault(f => f.Barcode == barcode);
            if (s is not { Attachment: Designation { Limit: { } limit } } || limit.HighlighterId == overlapHighlighter.Id) continue;

            // The overlapping scenes are collected into a list first because the loop inserts into
            // and removes from finalScenes.
            foreach (var overlap in GetOverlaps(s, finalScenes, otherIds).SelectMany(o => o.OverlappingScenes).ToList())
            {
                // The scene may have lost all its lines, or the part this one overlapped, to an
                // earlier overlap.
                if (!finalScenes.Contains(s)) break;
                // Both ranges are checked again because earlier removals in this loop may have
                // trimmed either designation.
                if (s.Attachment is not Designation { Limit: { } mine } || overlap.Attachment is not Designation { Limit: { } theirs }
                    || !mine.PageLineRange.Overlaps(theirs.PageLineRange)) continue;

                var shared = new PageLineRange(
                    mine.PageLineRange.Begin > theirs.PageLineRange.Begin ? mine.PageLineRange.Begin : theirs.PageLineRange.Begin,
                    mine.PageLineRange.End < theirs.PageLineRange.End ? mine.PageLineRange.End : theirs.PageLineRange.End);
                AddOverlapScene(script, s, shared, overlapHighlighter, sceneBarcodes, finalScenes);
                // Shared lines are taken first from the other scene, a split part going after s,
                // then from s itself; once both have lost them, the pair normally no longer
                // overlaps when the other scene's turn comes.
                RemoveOverlap(script, overlap, shared, s, sceneBarcodes, finalScenes);
                RemoveOverlap(script, s, shared, null, sceneBarcodes, finalScenes);
            }
        }
    }

    /// <summary>
    /// A copy of <paramref name="scene"/> whose designation covers <paramref name="range"/> with
    /// the overlap highlighter, inserted after the scene.
    /// </summary>
    void AddOverlapScene(IScriptRecord script, ISceneRecord scene, PageLineRange range, Highlighter overlapHighlighter, List<string> sceneBarcodes, List<ISceneRecord> finalScenes)
    {
        var source = (Designation)scene.Attachment;
        var designation = source.Clone(true, true);
        designation.Parent = source.Parent;
        // The copy takes the shared range and the overlap highlighter before it is renamed,
        // flagged and passed to SetRange.
        designation.Limit.PageLineRange = range;
        designation.Limit.HighlighterId = overlapHighlighter.Id;
        designation.SetDefaultName();
        designation.Metadata.AddOrUpdate(DesignationMetadata.RemoveOverlaps_IsOverlap, true.ToString());
        TranscriptToolkit.SetRange(designation, range);

        var newScene = (ISceneRecord)scene.Clone(true, true);
        if (newScene is DesignationScene ds) ds.Parent = (DesignationScript)script;
        if (newScene is MediaScene ms) ms.Parent = (MediaScript)script;
        if (newScene is TimelineScene ts) ts.Parent = (TimelineScript)script;
        // One above the current maximum BarcodeId; GetUpdatedScriptRecords renumbers such ids
        // afterwards.
        newScene.BarcodeId = finalScenes.Select(f => f.BarcodeId).DefaultIfEmpty().Max() + 1;
        newScene.Attachment = designation;

        // Inserted right after the source scene in both lists, so the scene loop reaches it next
        // and skips it, as it carries the overlap highlighter.
        finalScenes.Insert(finalScenes.IndexOf(scene) + 1, newScene);
        sceneBarcodes.Insert(sceneBarcodes.IndexOf(scene.Barcode) + 1, newScene.Barcode);
    }

    /// <summary>
    /// The other scenes whose designations, in the same deposition and with one of
    /// <paramref name="highlighterIds"/>, overlap the designation of <paramref name="scene"/>;
    /// one entry for each segment they lie in, with the scene's own range.
    /// </summary>
    IReadOnlyList<OverlapInfo> GetOverlaps(ISceneRecord scene, List<ISceneRecord> finalScenes, IReadOnlyArray<int> highlighterIds)
    {
        // A scene with no designation or no limit has no overlaps.
        if (scene.Attachment is not Designation { Limit: { } limit } designation) return [];
        // Candidates must belong to a segment whose parent is this same deposition object, and
        // they are grouped by that segment.
        var deposition = designation.Parent?.Parent;

        return finalScenes
            .Where(f => !ReferenceEquals(f, scene)
                && f.Attachment is Designation { Limit: { } other, Parent: { } segment }
                && ReferenceEquals(segment.Parent, deposition)
                && highlighterIds.Contains(other.HighlighterId)
                && other.PageLineRange.Overlaps(limit.PageLineRange))
            .GroupBy(f => ((Designation)f.Attachment).Parent!)
            .Select(g => new OverlapInfo(scene, g.ToReadOnly(), g.Key, limit.PageLineRange))
            .ToList();
    }

    /// <summary>
    /// Takes removeRange out of removeFrom's designation in place. The scene is dropped when
    /// WithoutRange leaves both line sets empty. When both sets form single ranges, the designation
    /// is split and the second part goes into a new scene.
    /// </summary>
    void RemoveOverlap(IScriptRecord script, ISceneRecord removeFrom, PageLineRange removeRange, ISceneRecord? currentScene, List<string> sceneBarcodes, List<ISceneRecord> finalScenes)
    {
        if (removeFrom.Attachment is not Designation d || d.Limit is null) return;
        // Without a transcript with a nonzero LinesPerPage the lines cannot be resolved, and the
        // designation is left unchanged.
        if ((d.Parent?.Parent?.Transcript?.LinesPerPage ?? 0) == 0) return;

        var lines = d.GetDesignationLines();
        if (lines.Count == 0)
        {
            Log.Warning($"Overlapping lines were not removed from designation {d.Barcode} ({d.Limit.PageLineRange}) because its transcript lines could not be resolved.");
            return;
        }

        lines.WithoutRange(removeRange, out var lessLines, out var removedLines);
        if (lessLines.Count == 0 && removedLines.Count == 0)
        {
            finalScenes.Remove(removeFrom);
            return;
        }

        // Read before the range changes, to decide below whether the split part keeps the original
        // end time.
        var isStopTuned = d.Limit.IsStopTuned;
        // If lessLines form one range the designation takes it, otherwise it takes removedLines
        // when they form one range; if neither does, PageLineRange stays as it was.
        var isStartChanged = lessLines.TryGetSingleRange(out var n);
        var isStopChanged = removedLines.TryGetSingleRange(out var o);
        if (isStartChanged)
        {
            d.Limit.PageLineRange = n;
            d.Metadata.AddOrUpdate(DesignationMetadata.RemoveOverlaps_IsStopChanged, true.ToString());
        }
        else if (isStopChanged)
        {
            d.Limit.PageLineRange = o;
            d.Metadata.AddOrUpdate(DesignationMetadata.RemoveOverlaps_IsStartChanged, true.ToString());
        }

        d.SetDefaultName();

        // With both sets single ranges, d keeps the lessLines range and a clone gets the
        // removedLines range.
        if (isStartChanged && isStopChanged)
        {
            var newDesignation = d.Clone(true, true);
            newDesignation.Limit.PageLineRange = o;
            newDesignation.Parent = d.Parent;
            var newScene = (ISceneRecord)removeFrom.Clone(true, true);
            if (newScene is DesignationScene ds) ds.Parent = (DesignationScript)script;
            if (newScene is MediaScene ms) ms.Parent = (MediaScript)script;
            if (newScene is TimelineScene ts) ts.Parent = (TimelineScript)script;
            newScene.BarcodeId = finalScenes.Select(f => f.BarcodeId).DefaultIfEmpty().Max() + 1;
            newScene.Attachment = newDesignation;
            newDesignation.SetDefaultName();
            newDesignation.Metadata.AddOrUpdate(DesignationMetadata.RemoveOverlaps_IsStartChanged, true.ToString());
            newDesignation.Metadata.AddOrUpdate(DesignationMetadata.RemoveOverlaps_IsSplitByRemoval, true.ToString());
            TranscriptToolkit.SetRange(newDesignation, newDesignation.Limit.PageLineRange);
            if (isStopTuned)
            {
                // d's TimeRange is read before SetRange is applied to d at the end of this method;
                // the clone's end is set to it only when it falls after the clone's begin.
                var nBegin = newDesignation.TimeRange.Begin;
                var dEnd = d.TimeRange.End;
                if (dEnd > nBegin) newDesignation.Limit.SetEndTime(dEnd, true);
            }

            // The new scene goes after removeFrom, or after currentScene if that comes later in
            // finalScenes, while in sceneBarcodes it always follows removeFrom's barcode.
            var index = finalScenes.IndexOf(removeFrom);
            if (currentScene != null && !ReferenceEquals(currentScene, removeFrom)) index = Math.Max(index, finalScenes.IndexOf(currentScene));
            finalScenes.Insert(index + 1, newScene);
            var sceneIndex = sceneBarcodes.IndexOf(removeFrom.Barcode);
            sceneBarcodes.Insert(sceneIndex + 1, newScene.Barcode);
        }

        TranscriptToolkit.SetRange(d, d.Limit.PageLineRange);
    }

    /// <summary>
    /// Maps each script id to the script and its loaded scenes, for every script record in Records
    /// and every script owning a selected designation scene. A script's children are loaded once:
    /// later scenes of an already loaded script are skipped by barcode, and a script record
    /// replaces any entry its scenes created.
    /// </summary>
    async Task<Dictionary<string, ScriptScenes>> GetScenesByScriptId()
    {
        var results = new Dictionary<string, ScriptScenes>();
        var barcodes = new HashSet<string>();
        foreach (var record in Records)
        {
            switch (record)
            {
                case ISceneRecord scene when scene.Attachment is Designation:
                    {
                        if (barcodes.Contains(scene.Barcode)) continue;
                        var script = scene.Parent;
                        await script.LoadChildren(CaseContext.Repository);
                        var scenes = script.Children.ReadOnly.OfType<ISceneRecord>().ToReadOnly();
                        results.Add(script.Id, new ScriptScenes(script, scenes));
                        foreach (var s in scenes) barcodes.Add(s.Barcode);
                        break;
                    }
                case IScriptRecord script:
                    {
                        results.Remove(script.Id);
                        await script.LoadChildren(CaseContext.Repository);
                        var scenes = script.Children.ReadOnly.OfType<ISceneRecord>().ToReadOnly();
                        results.Add(script.Id, new ScriptScenes(script, scenes));
                        foreach (var s in scenes) barcodes.Add(s.Barcode);
                        break;
                    }
            }
        }

        return results;
    }

    /// <summary>
    /// Updates the caption and id list shown for Records. When every child of a script is selected,
    /// its scenes are shown as the script itself at the place of its first scene.
    /// </summary>
    void OnRecordsChanged()
    {
        var records = Records;
        if (records.Count == 0)
        {
            // With no records the caption falls back to fixed text.
            MediaCaption = "Designation Lists";
            MediaIds = "none";
            return;
        }

        var items = records.ToList();
        foreach (var kv in records.OfType<ISceneRecord>().GroupBy(s => s.Parent).ToDictionary())
        {
            // A script whose children are only partly selected keeps its individual scenes.
            if (kv.Key.ChildCount != kv.Value.Count) continue;
            var index = items.IndexOf(kv.Value[0]);
            items.Insert(index, kv.Key);
            items.RemoveAll(r => ReferenceEquals((r as ISceneRecord)?.Parent, kv.Key));
        }

        // The caption is the first item's media type label, pluralized when more than one item
        // remains.
        var caption = items.First().MediaType.GetLabel();
        if (items.Count > 1) caption = caption.Pluralize();
        MediaCaption = caption;
        MediaIds = items.Select(r => r.Barcode).Join(", ", 3);
    }

    /// <summary>
    /// Overlaps of one scene within one segment: the scene, the other scenes there overlapping it,
    /// and the scene's range at the time of the search.
    /// </summary>
    class OverlapInfo
    {
        public readonly ISceneRecord Scene;
        public readonly IReadOnlyArray<ISceneRecord> OverlappingScenes;
        public readonly DepositionSegment Segment;
        public readonly PageLineRange Range;
        public readonly int RemovedAtIndex;

        public OverlapInfo(ISceneRecord scene, IReadOnlyArray<ISceneRecord> overlappingScenes, DepositionSegment segment, PageLineRange range, int removedAtIndex = -1)
        {
            Guard.IsNotNull(scene, nameof(scene));
            Guard.IsNotNull(overlappingScenes, nameof(overlappingScenes));
            Guard.IsNotNull(segment, nameof(segment));
            Scene = scene;
            OverlappingScenes = overlappingScenes;
            Segment = segment;
            Range = range;
            RemovedAtIndex = removedAtIndex;
        }

        /// <summary>
        /// The scene itself first, then the overlapping scenes.
        /// </summary>
        public IEnumerable<ISceneRecord> Scenes => Scene.Yield().Concat(OverlappingScenes);
    }

    /// <summary>
    /// A script paired with the scene list loaded for it by GetScenesByScriptId.
    /// </summary>
    internal class ScriptScenes
    {
        public readonly IScriptRecord Script;
        public readonly IReadOnlyArray<ISceneRecord> Scenes;
        public ScriptScenes(IScriptRecord script, IReadOnlyArray<ISceneRecord> scenes)
        {
            Script = script;
            Scenes = scenes;
        }
    }

    ITranscriptToolkit TranscriptToolkit { get; }
    public IDesignationsTreeViewModel TreeModel { get; }
    public string MediaIds { get => _mediaIds; set => Notifier.SetProperty(ref _mediaIds, value); }
    public string MediaCaption { get => _mediaCaption; set => Notifier.SetProperty(ref _mediaCaption, value); }
    public bool BackupBeforeSaving { get => _backupBeforeSaving; set => Notifier.SetProperty(ref _backupBeforeSaving, value); }
    public IReadOnlyArray<IMediaRecord> Records
    {
        get => _records; set
        {
            // A new Records value recomputes the caption and ids only; it does not rebuild the
            // preview.
            if (!Notifier.SetProperty(ref _records, value)) return;
            OnRecordsChanged();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Radio-style switches: assigning either property, even false, selects its method.
    /// </summary>
    public bool IsRemoveByHighlighterPriority
    {
        get => RemoveMethod == RemoveDesignationOverlapsMethod.ByHighlighterPriority;
        set => RemoveMethod = RemoveDesignationOverlapsMethod.ByHighlighterPriority;
    }
    public bool IsRemoveAndAssignOverlapHighlighter
    {
        get => RemoveMethod == RemoveDesignationOverlapsMethod.ToOverlapHighlighter;
        set => RemoveMethod = RemoveDesignationOverlapsMethod.ToOverlapHighlighter;
    }
    public RemoveDesignationOverlapsMethod RemoveMethod
    {
        get => _removeMethod;
        set
        {
            // A method change rebuilds the preview when shown and raises change notifications for
            // both switches.
            if (!Notifier.SetProperty(ref _removeMethod, value)) return;
            RefreshPreview();
            OnPropertyChanged(nameof(IsRemoveByHighlighterPriority));
            OnPropertyChanged(nameof(IsRemoveAndAssignOverlapHighlighter));
            OnPropertyChanged();
        }
    }

    public Option<Highlighter>? SelectedHighlighterPriority
    {
        get => _selectedHighlighterPriority;
        set
        {
            if (!Notifier.SetProperty(ref _selectedHighlighterPriority, value)) return;
            // Up is enabled unless the selection is the first priority, down unless it is the
            // last; both are off with no selection.
            CanMoveSelectedHighlighterUp = value is not null && value != HighlighterPriorities.FirstOrDefault();
            CanMoveSelectedHighlighterDown = value is not null && value != HighlighterPriorities.LastOrDefault();
            OnPropertyChanged();
        }
    }

    public Option<Highlighter>? SelectedHighlighterAssignment
    {
        get => _selectedHighlighterAssignment;
        set
        {
            if (!Notifier.SetProperty(ref _selectedHighlighterAssignment, value)) return;
            // Rebuilds the preview when shown, even in priority mode, where the assignment does
            // not change the result.
            RefreshPreview();
            OnPropertyChanged();
        }
    }

    public bool CanMoveSelectedHighlighterUp
    {
        get => _canMoveSelectedHighlighterUp;
        set => Notifier.SetProperty(ref _canMoveSelectedHighlighterUp, value);
    }

    public bool CanMoveSelectedHighlighterDown
    {
        get => _canMoveSelectedHighlighterDown;
        set => Notifier.SetProperty(ref _canMoveSelectedHighlighterDown, value);
    }

    public bool IsViewingOriginal
    {
        get => !IsViewingPreview;
        set => IsViewingPreview = !value;
    }
    public bool IsViewingPreview
    {
        get => _isViewingPreview;
        set
        {
            // Switching views always rebuilds, since the tree must change between the original and
            // the edited scripts.
            if (!Notifier.SetProperty(ref _isViewingPreview, value)) return;
            RefreshPreview(true);
            OnPropertyChanged(nameof(IsViewingOriginal));
            OnPropertyChanged();
        }
    }

    public int LoadCount { get => _loadCount; set { if (!Notifier.SetProperty(ref _loadCount, value)) return; OnPropertyChanged(nameof(IsLoading)); OnPropertyChanged(nameof(CanSave)); OnPropertyChanged(); } }
    public bool IsSaving { get => _isSaving; set { if (!Notifier.SetProperty(ref _isSaving, value)) return; OnPropertyChanged(nameof(CanSave)); OnPropertyChanged(); } }
    /// <summary>
    /// False while any tree build or save is running.
    /// </summary>
    public bool CanSave => !IsLoading && !IsSaving;
    public bool IsLoading => LoadCount > 0;
    public bool DoNotSave
    {
        get => _doNotSave;
        set
        {
            Notifier.SetProperty(ref _doNotSave, value);
            // Choosing not to save renames the Yes button to OK.
            if (value) YesOkCaption = "OK";
        }
    }
}

/*
 * Prepares the media tree's contextual menu before it is shown, and copies or pastes clip zoom.
 * While holding the case, preparation first resets every option flag to off. It then collects the
 * selected records, pushes them into all command parameters, and turns options back on according
 * to what was selected: media, notebooks, or nothing on a given root type. Plugin report and
 * export entries are built last. PrepareDefaultOptions must run before PrepareSelection, because
 * it empties SelectedRecords and PrepareSelection only appends to it. CopyZoom and PasteZoom share
 * one zoom clipboard, so a paste applies whatever the last successful copy stored.
 */
#region

using System.Collections.Concurrent;
using System.Linq.Expressions;
using Autofac;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Dto.Drawing;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Plugins;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;
using Directory = System.IO.Directory;

#endregion

namespace OblaRo.ViewModels.MediaTrees;

public partial class MediaTreeContextualMenuViewModel : ContextualMenuViewModel, IMediaTreeContextualMenuViewModel,
    ICanUndo
{
    #region Methods

    /// <summary>
    /// Returns false, with no options touched, when the case cannot be held; otherwise it rebuilds
    /// the whole menu state under that hold and returns true.
    /// </summary>
    protected override bool PrepareForShowOverride()
    {
        if (!ViewModelContext.Case.TryHold(out var held))
        {
            return false;
        }

        using (held)
        {
            // Without this reset, flags enabled for an earlier selection would stay on, and
            // SelectedRecords would keep growing across shows.
            PrepareDefaultOptions();

            var selected = PrepareSelection();
            // A mixed selection that is neither all media nor all notebooks matches neither
            // branch, so only the defaults and the selection-based edit flags apply.
            if (selected.Count != 0)
            {
                if (selected.AreAllOfType<IMediaRecord>())
                {
                    IReadOnlyArray<IMediaRecord> records = selected.ToReadOnly<IMediaRecord>();
                    PrepareMediaOptions(records, false);
                }
                else if (selected.AreAllOfType<Models.Notebook>())
                {
                    IReadOnlyArray<Models.Notebook> records = selected.ToReadOnly<Models.Notebook>();
                    PrepareNotebookOptions(records);
                }
            }
            else if (selected.Count == 0)
            {
                // With nothing selected, the root item type of the tree decides which single add
                // option is offered; for example, a Notebook root sets only CanAddNotebookOnly.
                bool isNotebookRoot
                    = Target.ViewModelContext.RootItemType == typeof(Models.Notebook);
                bool isDesignationScriptRoot
                    = Target.ViewModelContext.RootItemType == typeof(DesignationScript);
                bool isMediaScriptRoot
                    = Target.ViewModelContext.RootItemType == typeof(MediaScript);
                bool isTimelineScriptRoot
                    = Target.ViewModelContext.RootItemType == typeof(TimelineScript);

                CanAddNotebookOnly = isNotebookRoot;
                CanAddDesignationScriptOnly = isDesignationScriptRoot;
                CanAddMediaScriptOnly = isMediaScriptRoot;
                // The timeline option needs both a timeline-script root and the timelines feature.
                CanAddTimelineScriptOnly = isTimelineScriptRoot && Globals.HasFeature_Timelines;
            }

            PrepareExtensions(selected);

            var presentation = ViewModelContext.NavigationService.Presentation;
            // The notebook menu entry is rebuilt on each show from the current navigation
            // presentation.
            Notebooks = new NotebookMenuItemViewModel(null, null!, presentation).AsReadOnlyArrayOf();
            // Clears the property changes recorded while the flags above were reset and set, so
            // preparation does not leave them recorded.
            ChangedProperties.Clear();

            return true;
        }
    }

    /// <summary>
    ///     Builds the Report and Export plugin menu entries for the current selection. Both are
    ///     left empty when extensions are disabled, no plugin registry is available, or building
    ///     the entries fails.
    /// </summary>
    /// <param name="selected">
    ///     The records the current selection resolved to.
    /// </param>
    protected void PrepareExtensions(IReadOnlyList<IRecord> selected)
    {
        if (!Globals.HasFeature_Extensions || _pluginRegistry == null)
        {
            ReportExtensions = Array.Empty<PluginReportMenuItem>();
            ExportExtensions = Array.Empty<PluginReportMenuItem>();
            return;
        }
        try
        {
            // The registry is refreshed before its plugin list is read, so the entries reflect the
            // plugins currently registered.
            var registry = _pluginRegistry.Value;
            registry.EnsureRefreshed();
            ReportExtensions = PluginRunContext.GetMenuItems(registry.Plugins,
                ExtensionKind.Report, selected);
            ExportExtensions = PluginRunContext.GetMenuItems(registry.Plugins,
                ExtensionKind.Export, selected);
        }
        catch (Exception e)
        {
            // The failure is logged and swallowed, so the menu still opens, just without plugin
            // entries.
            Log.Handle(e, LogAspect.Unexpected, false);
            ReportExtensions = Array.Empty<PluginReportMenuItem>();
            ExportExtensions = Array.Empty<PluginReportMenuItem>();
        }
    }

    /// <summary>
    /// Returns the non-null records behind the selected tree items and their descendants. It also
    /// sets delete, edit and add-various state from them; PrepareForShowOverride then uses the
    /// returned list to choose which option group to enable.
    /// </summary>
    protected IReadOnlyArray<IRecord> PrepareSelection()
    {
        //the case records behind the selected tree items and their descendants
        var models = Target.TreeItems.SelectedDescendants.Select(d => d.Item)
            .WhereNotNull()
            .ToReadOnly();

        // True when any selected item has a notebook among its ancestors; both delete parameters
        // receive the same flag.
        var hasNotebookAncestor = Target.TreeItems.SelectedDescendants
            .Any(s => s.FindAncestors<ITreeRecordViewModel>(a => a.Item is Models.Notebook).Count > 0);
        DeleteRecordsAndFilesCommandParameter.IsDeletingFromNotebook = hasNotebookAncestor;
        DeleteRecordsCommandParameter.IsDeletingFromNotebook = hasNotebookAncestor;

        // Every command parameter shares the one records list built above.
        foreach (var parameter in CommandParameters)
        {
            parameter.Records = models;
        }

        SelectedRecords.AddRange(models);
        OnPropertyChanged(nameof(IsSingleSelected));
        // PrepareNotebookOptions may later widen this with a logical OR, but it never narrows it.
        IsAddVariousEnabled = IsSingleSelected;

        if (models.Count == 1)
        {
            var single = models[0];
            // Scenes and links get no single-item edit, so CanEditSingle stays false for them.
            if (single is not MediaScene
                && single is not DesignationScene
                && single is not Link)
            {
                // The type checks run in order, so a record matching more than one type gets the
                // first caption; for example, a record that is both IL1Media and IL2Media reads
                // "Edit Name and ID...".
                EditCaption = single is TimelineScene
                    ? "Edit Timeline Info..."
                    : single is Deposition
                        ? "Edit ID..."
                        : single is IL1Media
                            ? "Edit Name and ID..."
                            : single is IL2Media
                                ? "Edit Name and Bates Number..."
                                : "Rename...";
                CanEditSingle = true;
            }
        }
        else
        {
            // Also reached when nothing is selected; each multiple-edit flag then depends on
            // whether EditRecords can run with that parameter's empty record list.
            CanEditMultipleIds = Commands.EditRecords.CanExecute(EditMultipleIdsCommandParameter);
            CanEditMultipleNames = Commands.EditRecords.CanExecute(EditMultipleNamesCommandParameter);
            CanEditMultipleBatesNumbers = Commands.EditRecords.CanExecute(
                EditMultipleBatesNumbersCommandParameter);
        }

        ChangedProperties.Clear();
        return models;
    }

    /// <summary>
    ///     Copies the zoom of the single selected clip to the zoom clipboard, so it can be
    ///     applied to other clips with paste zoom.
    /// </summary>
    public async Task CopyZoom()
    {
        var records = GetZoomRecords();
        // Only exactly one selected zoom record can be copied; none or several does nothing.
        if (records.Count != 1)
        {
            return;
        }

        var record = records[0];
        var label = record.GetLabel();
        try
        {
            var zoom = TreatmentZoom.Extract(LoadTreatmentFile(record), label);
            _zoomClipboard.Set(zoom);
            // The notice says "full-frame zoom" when the extracted zoom covers the full frame,
            // otherwise "zoom".
            var scope = zoom.IsFullFrame ? "full-frame zoom" : "zoom";
            ViewModelContext.AppMessenger.Notify($"Copied the {scope} of '{label}'.");
        }
        catch (Exception e)
        {
            Log.Handle(e, LogAspect.FileSystem, false);

            string message
                = "The zoom of '" + label + "' could not be copied;" + Str.Nl2
                  + e.Message;
            // Extraction or clipboard failures are logged and shown as a warning naming the clip,
            // with the exception message after a blank line.
            await NavigationService.ShowWarningDialog(message, "Copy Zoom", false);
        }
    }

    /// <summary>
    ///     Applies the copied zoom to the selected clips and reports the clips it could not be
    ///     applied to.
    /// </summary>
    public async Task PasteZoom()
    {
        var zoom = _zoomClipboard.Zoom;
        // Nothing has been copied yet, so there is nothing to apply.
        if (zoom == null)
        {
            return;
        }

        var records = GetZoomRecords();
        //a record attached as more than one member (a media shared across members) must not have
        //its file overwritten twice in the one run
        var targets = records.SelectMany(r => r.SharedAnnotations.ReadOnly)
            .DistinctByEquivalence();
        if (targets.Count == 0)
        {
            return;
        }

        // The case hold is taken only after the targets are known to be non-empty.
        if (!ViewModelContext.Case.TryHold(out var held))
        {
            return;
        }

        using (held)
        {
        int pasted = 0;
        var failed = new List<string>();
        // A single read-write repository serves every target, so all filename saves land in one
        // commit.
        using var repo = await held.Repository.OpenReadWrite();
        foreach (var record in targets)
            //a failing target is reported and the rest still pasted; the changes are committed
            //after all targets were tried
            try
            {
                if (string.IsNullOrWhiteSpace(record.Filename))
                    //a record without a file is given one first, so the pasted zoom has
                    //somewhere to be written
                {
                    // If assigning a default still yields no filename, the record cannot be
                    // written and is counted as failed.
                    record.SetDefaultFilename();
                    if (string.IsNullOrWhiteSpace(record.Filename))
                    {
                        throw new InvalidOperationException(
                            "The record has no parent to place its file under.");
                    }

                    await repo.Save(record);
                }

                // When no treatment file can be loaded, a fresh treatment for the record takes the
                // pasted zoom.
                var dto = LoadTreatmentFile(record) ?? TreatmentDto.CreateForRecord(record);
                TreatmentZoom.Apply(dto, zoom);
                SaveTreatmentFile(record, dto);
                pasted++;
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.FileSystem, false);
                failed.Add(record.GetLabel());
            }

        // Commits even when some targets failed, keeping the filenames assigned to those that
        // succeeded.
        await repo.CommitChanges();

        if (pasted > 0)
        {
            // Humanizer pluralises the count, so 1 becomes "1 clip" and 3 becomes "3 clips".
            var count = "clip".ToQuantity(pasted);
            ViewModelContext.AppMessenger.Notify($"Pasted the zoom of '{zoom.SourceLabel}' to {count}.");
        }

        if (failed.Count > 0)
        {
            // Failed clip labels are listed one per line after a blank line.
            string message
                = "The zoom could not be pasted to:" + Str.Nl2
                                                    + "the labels in "
                                                    + failed.Join(Str.Nl);
            await NavigationService.ShowMessageDialog(message, "Paste Zoom");
        }
        }
    }

    /// <summary>
    /// Copies the saved designation, transcript and objection report settings into their command
    /// parameters, then switches every option flag off. It also clears selection, auto-advance and
    /// prepared lists, and deselects all highlighters, so each show starts from nothing enabled.
    /// </summary>
    protected void PrepareDefaultOptions()
    {
        var designationSettings = AppSettings.Reporting.DesignationReportSettings;
        designationSettings.CopyTo(CreateDesignationReportCommandParameter.Settings, true);

        var transcriptSettings = AppSettings.Reporting.TranscriptReportSettings;
        transcriptSettings.CopyTo(CreateTranscriptReportCommandParameter.Settings, true);

        var objectionSettings = AppSettings.Reporting.ObjectionReportSettings;
        objectionSettings.CopyTo(CreateObjectionReportCommandParameter.Settings, true);

        CanPublishAsText = false;

        CanAddPages = false;
        CanAddSegments = false;
        CanAddClips = false;
        CanAddNotebook = false;
        CanAddDesignationScript = false;
        CanAddMediaScript = false;
        CanAddTimelineScript = false;
        CanAddVarious = false;
        CanInsertVarious = false;
        CanInsertAnnotations = false;
        CanInsertClips = false;
        CanInsertDesignations = false;
        CanCopyZoom = false;
        CanPasteZoom = false;

        CanAddToNotebook = false;
        CanAddBatesNumbers = false;
        CanOptimizePdf = false;
        CanOptimizeVideo = false;
        CanOptimizeAudio = false;

        CanAddNotebookOnly = false;
        CanAddDesignationScriptOnly = false;
        CanAddMediaScriptOnly = false;
        CanAddTimelineScriptOnly = false;
        HasDesignationOptions = false;
        CanSetTargetNotebook = false;
        CanEditSingle = false;
        CanEditClip = false;
        CanEditDesignation = false;
        CanEditMultipleIds = false;
        CanEditMultipleNames = false;
        CanEditMultipleBatesNumbers = false;
        CanDeleteFromDisk = false;
        CanRenumberIds = false;
        CanCleanupDocuments = false;
        CanStampDocuments = false;
        CanCreateDocumentFrom = false;
        CanMarkAsAdmitted = false;
        CanUnmarkAsAdmitted = false;
        CanMarkL1AsAdmitted = false;
        CanHideScrollingText = false;
        CanShowScrollingText = false;
        HasMediaScriptOptions = false;
        HasDesignationScriptOptions = false;
        HasDesignationSceneOptions = false;
        HasAVSegmentOptions = false;
        HasNotebookOptions = false;
        HasNotebookSortOptions = false;
        IsAddVariousEnabled = false;
        IsNotebook = false;
        IsNonTargetNotebook = false;
        IsNotebookRoot = false;
        IsNotebookMedia = false;
        IsNotebookContainer = false;
        IsNativeFile = false;
        SelectedMediaType = default;
        IsReadOnlyDesignation = false;
        SelectedRecords.Clear();

        IsAutoAdvance = false;
        AutoAdvanceWaitTime = 0;

        PreparedHighlighterIds.Clear();
        PreparedDesignations.Clear();
        PreparedScenes.Clear();

        CanAutoAdvance = false;

        foreach (var o in Highlighters)
        {
            o.IsSelected = false;
        }
    }

    /// <summary>
    /// Enables notebook options for an all-notebook selection, which is never empty here. When
    /// every notebook is a media notebook, it hands their attachments to the media options instead
    /// of offering script adds and notebook management.
    /// </summary>
    protected void PrepareNotebookOptions(IReadOnlyArray<Models.Notebook> records)
    {
        bool isMediaNotebook = records.All(r => r.IsMedia);
        bool hasMediaNotebook = records.Any(r => r.IsMedia);
        bool hasNativeFile = records.Any(r => r.IsNative);
        // Root only when no media notebook is selected and none of the selected notebooks has a
        // parent.
        bool isRoot = !hasMediaNotebook && records.All(r => !r.HasParent);
        // A container counts here only if it is not the target notebook, which is what sets
        // IsNonTargetNotebook.
        bool hasNotebookContainer = records.Any(r => r.IsContainer && !r.IsTargetNotebook);

        // Each of these three conditions requires exactly one selected notebook.
        bool hasOneMediaScript = records.Count == 1 && records[0].Attachment is IScriptRecord;
        bool hasOneAudiovisualSegment
            = records.Count == 1 && records[0].Attachment is AudiovisualSegment;
        bool hasOneNotebookContainer = records.Count == 1 && records[0].IsContainer;

        IsAddVariousEnabled
            |= hasOneMediaScript || hasOneAudiovisualSegment || hasOneNotebookContainer;

        CanAddVarious = true;
        CanInsertVarious = true;
        CanAddNotebook = !hasMediaNotebook;
        IsNotebook = true;
        IsNativeFile = hasNativeFile;
        IsNonTargetNotebook = hasNotebookContainer;
        IsNotebookMedia = isMediaNotebook;
        // A notebook selection counts as a container selection only when it holds neither media
        // nor native-file notebooks.
        IsNotebookContainer = !hasMediaNotebook && !hasNativeFile;
        CanAddBatesNumbers = records.Any(r => r.HasChildren);
        CanDeleteFromDisk = hasNativeFile;

        if (isMediaNotebook)
        {
            // Notebooks with no attachment are dropped, so the media options may see fewer records
            // than notebooks were selected.
            IReadOnlyArray<IMediaRecord> mediaRecords
                = records.SelectToReadOnlyWhereNotNull(r => r.Attachment);
            PrepareMediaOptions(mediaRecords, true);
        }
        else
        {
            CanAddDesignationScript = true;
            CanAddMediaScript = true;
            // Timeline scripts can be added only when the timelines feature is on.
            CanAddTimelineScript = Globals.HasFeature_Timelines;

            IsNotebookRoot = isRoot;
            CanSetTargetNotebook = true;
            HasNotebookOptions = true;
            // Sort options appear as soon as one selected notebook has at least one child.
            HasNotebookSortOptions = records.Any(n => n.ChildCount > 0);
        }
    }

    #endregion
}

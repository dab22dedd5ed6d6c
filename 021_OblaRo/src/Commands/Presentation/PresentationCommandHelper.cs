/*
 * Static routines shared by presentation commands for resolving the target view model, finding the
 * active media record, and publishing media. Lookups come in two forms: Obsidian ones read the
 * content host's composition state through PresentationSceneReader, the others read Content's
 * panes and canvases. ShowMediaScene is the publish path: it checks publish permission on
 * displays, then, holding the case, tries linking into the current scene, presenting into the
 * active pane, and finally presenting a new composition. TryGetScrollingTextScenes rebuilds the
 * scene run behind a scrolling-text drawing.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Commands.Presentation;

public static class PresentationCommandHelper
{
    /// <summary>
    /// Returns Empty when there is no state, the active pane resolves to no record, or
    /// MediaRecordSet.Create yields nothing; if several sets come back, only the first is kept.
    /// </summary>
    public static async Task<MediaRecordSet> GetActiveMediaRecordObsidian(IPresentationViewModel viewModel, IRepository repository)
    {
        if (viewModel?.ContentHost?.State is not { } state) {
            return MediaRecordSet.Empty;
        }

        var record = await PresentationSceneReader.ResolvePaneRecord(
            state.Composition, PresentationSceneReader.GetActivePaneIndex(state), repository);

        if (record is null) {
            return MediaRecordSet.Empty;
        }

        var recordSets = await MediaRecordSet.Create(record, repository);
        return recordSets.Count > 0 ? recordSets[0] : MediaRecordSet.Empty;
    }

    public static bool HasActivePaneMediaObsidian(IPresentationViewModel? viewModel)
    {
        return viewModel?.ContentHost?.State is { } state &&
            PresentationSceneReader.FindPaneMedia(state.Composition,
                PresentationSceneReader.GetActivePaneIndex(state)) is not null;
    }

    /// <summary>
    /// Uses the single record set under Content when there is exactly one, else the active pane's
    /// active media set, and then, if the active canvas is a ScriptCanvas on another scene,
    /// rebuilds the set around that scene.
    /// </summary>
    public static MediaRecordSet GetActiveMediaRecord(IPresentationViewModel? viewModel)
    {
        var recordSets = viewModel?.Content?.DescendantMediaRecords ?? ReadOnlyArray<MediaRecordSet>.Empty;

        var recordSet = recordSets.Count == 1
            ? recordSets[0]
            : viewModel?.Content?.ActivePane?.ActiveMedia?.RecordSet ?? MediaRecordSet.Empty;

        var sceneRecord = (viewModel?.Content?.ActiveCanvas as ScriptCanvas)?.CurrentScene?.Record as ISceneRecord;

        // Compared by reference, so an equal but distinct scene object still triggers a rebuild;
        // if any of the other three records is null, the original set is returned unchanged.
        if (sceneRecord is not null && !ReferenceEquals(recordSet.SceneRecord, sceneRecord)) {
            var mediaRecord = recordSet.MediaRecord;
            var referringRecord = recordSet.ReferringRecord;
            var mediaSourceRecord = recordSet.MediaSourceRecord;

            if (mediaRecord is not null && referringRecord is not null && mediaSourceRecord is not null) {
                recordSet = new MediaRecordSet(mediaRecord, referringRecord, mediaSourceRecord, sceneRecord);
            }
        }

        return recordSet;
    }

    public static bool TryGetScrollingTextScenes(
        IPresentationViewModel? viewModel,
        [NotNullWhen(true)] out IScriptRecord? script,
        [NotNullWhen(true)] out IReadOnlyArray<ISceneRecord>? scenes,
        out ISceneRecord? previousScene,
        out ISceneRecord? nextScene)
    {
        scenes = null;
        script = null;
        nextScene = null;
        previousScene = null;

        var children = viewModel?.Content?.ActivePane?.Children.ReadOnly;

        // Requires exactly one child in the active pane, a ScrollingTextDrawing with at least one
        // range.
        if (children is not { Count: 1 } ||
            children[0] is not ScrollingTextDrawing scrollingText ||
            scrollingText.Ranges.Count == 0) {
            return false;
        }

        var firstScene = scrollingText.Ranges.FirstOrDefault()?.Scene;
        var lastScene = scrollingText.Ranges.LastOrDefault()?.Scene;

        script = firstScene?.Parent;

        // The first and last ranges must come from the same script, or the run cannot be located
        // in one scene list.
        if (script is null || !ReferenceEquals(script, lastScene?.Parent)) {
            return false;
        }

        // Only ISceneRecord children are kept, so the indices below count scenes alone.
        var allScenes = script.Children.ReadOnly.ToReadOnlyWhereOfType<ISceneRecord>();
        var firstSceneIndex = allScenes.IndexOf(firstScene);
        var lastSceneIndex = allScenes.IndexOf(lastScene);

        // A last scene missing from the list gives -1, which fails the second check.
        if (firstSceneIndex < 0 || lastSceneIndex < firstSceneIndex) {
            return false;
        }

        // First index 2 and last index 4 give a count of 3: scenes 2, 3 and 4.
        var count = (lastSceneIndex - firstSceneIndex) + 1;
        scenes = allScenes.Skip(firstSceneIndex).Take(count).ToReadOnly();

        // Walks back from index firstSceneIndex-2: each auto-advance scene extends the start, and
        // the first scene that is not auto-advance stops it, with previousScene set to the scene
        // after it. With firstSceneIndex 4, if scene 2 is auto-advance and scene 1 is not,
        // previousScene is scene 2; if scenes 0 to 2 all are, it stays scene 0. With
        // firstSceneIndex 1 the loop is empty and the result is scene 0.
        if (firstSceneIndex > 0) {
            previousScene = allScenes[0];
            var priorScene = allScenes[firstSceneIndex - 1];

            foreach (var scene in allScenes.Take(firstSceneIndex - 1).Reverse()) {
                if (scene.Attributes?.IsAutoAdvance != true) {
                    previousScene = priorScene;
                    break;
                }
                priorScene = scene;
            }
        }

        // nextScene is simply the following scene, with no auto-advance check, and stays null when
        // the run ends the script.
        if (lastSceneIndex < allScenes.Count - 1) {
            nextScene = allScenes[lastSceneIndex + 1];
        }

        return true;
    }

    /// <summary>
    /// Linking needs the view model's content host to be the presentation context's own host, and
    /// the on-the-fly link setting to be on.
    /// </summary>
    internal static bool CanLinkIntoScene(IPresentationViewModel viewModel)
    {
        var prez = viewModel.PresentationContext;
        return prez is not null &&
            ReferenceEquals(viewModel.ContentHost, prez.PresentationHost) &&
            viewModel.ViewModelContext.AppSettings.Designations.AllowOnTheFlyLinksWithShowMedia;
    }

    /// <summary>
    /// Returns false if linking is not allowed, the case cannot be held, or the link fails; the
    /// media-bar message goes out only after a successful link. A refused publish surfaces as
    /// OperationCanceledException from EnsureCanPublish.
    /// </summary>
    internal static async Task<bool> TryShowLinkedMedia(IMediaRecord record, IPresentationViewModel viewModel, bool showInMediaBar, bool isPaging = false)
    {
        if (!CanLinkIntoScene(viewModel)) {
            return false;
        }

        await EnsureCanPublish(record, viewModel);

        if (!viewModel.ViewModelContext.Case.TryHold(out var caseContext)) {
            return false;
        }

        // The held context is disposed when this block ends, so it covers only the link attempt
        // and the message.
        using (caseContext) {
            if (!await TryLinkIntoScene(record, viewModel, caseContext, isPaging)) {
                return false;
            }

            if (showInMediaBar) {
                // Not awaited; faults are logged by HandleFaulted instead of failing the call.
                viewModel.ViewModelContext.AppMessenger.SendAsync(
                    new ShowInMediaBarMessage(record)
                ).HandleFaulted(LogAspect.Application);
            }

            return true;
        }
    }

    /// <summary>
    /// Only display view models are checked; a refusal throws OperationCanceledException, and an
    /// approval resets the presentation HistoryIndex to -1.
    /// </summary>
    private static async Task EnsureCanPublish(IMediaRecord record, IPresentationViewModel viewModel)
    {
        if (viewModel is IPresentationDisplayViewModel) {
            if (!await viewModel.ViewModelContext.CanPublish(record)) {
                throw new OperationCanceledException();
            }
            viewModel.NavigationService.Presentation.HistoryIndex = -1;
        }
    }

    /// <summary>
    /// isPaging picks TryPageLinkedMedia over TryLinkMedia, with the same undo caption; if
    /// CanLinkIntoScene fails here, the result is false and neither is called.
    /// </summary>
    private static Task<bool> TryLinkIntoScene(IMediaRecord record, IPresentationViewModel viewModel, ICaseContext caseContext, bool isPaging = false)
    {
        return CanLinkIntoScene(viewModel)
            ? (isPaging
                ? viewModel.PresentationContext!.TryPageLinkedMedia(viewModel.ContentHost!, record, caseContext, viewModel.UndoService, new UserAction("Publish Linked Media"))
                : viewModel.PresentationContext!.TryLinkMedia(viewModel.ContentHost!, record, caseContext, viewModel.UndoService, new UserAction("Publish Linked Media")))
            : Task.FromResult(false);
    }

    /// <summary>
    /// Drops the composition from ShowMediaScene and returns only the canvas change.
    /// </summary>
    public static async Task<CanvasChange> ShowMedia(IMediaRecord record, IPresentationViewModel viewModel, bool showInMediaBar)
        => (await ShowMediaScene(record, viewModel, showInMediaBar)).Item1;

    internal static async Task<(CanvasChange, Composition?)> ShowMediaScene(IMediaRecord record, IPresentationViewModel viewModel, bool showInMediaBar)
    {
        // A null record or view model returns before the publish check runs.
        if (record is null || viewModel is null) {
            return (CanvasChange.None, null);
        }

        await EnsureCanPublish(record, viewModel);

        // Every Obsidian outcome reports CanvasChange.None; only a new composition is returned,
        // and a failed TryHold gives (None, null).
        if (Globals.HasFeature_Obsidian) {
            if (viewModel.ViewModelContext.Case.TryHold(out var caseContext)) {
                using (caseContext) {
                    // Unlike TryShowLinkedMedia, the media-bar message is sent before publishing,
                    // whichever way publishing then goes.
                    if (showInMediaBar) {
                        viewModel.ViewModelContext.AppMessenger.SendAsync(
                            new ShowInMediaBarMessage(record)
                        ).HandleFaulted(LogAspect.Application);
                    }

                    if (await TryLinkIntoScene(record, viewModel, caseContext)) {
                        return (CanvasChange.None, null);
                    }

                    var action = new UserAction(UserActionType.MediaShown, record.Barcode);
                    if (await viewModel.PresentationContext!.TryPresentRecordIntoActivePane(viewModel.ContentHost!, record, caseContext, viewModel.UndoService, action)) {
                        return (CanvasChange.None, null);
                    }

                    // Reached only when neither linking nor presenting into the active pane took
                    // the record.
                    var composition = await viewModel.PresentationContext!.PresentRecord(viewModel.ContentHost!, record, caseContext, viewModel.UndoService, action);
                    return (CanvasChange.None, composition);
                }
            }

            return (CanvasChange.None, null);
        }
        else {
            // The show task is started first and awaited only after the media-bar message is sent.
            var task = viewModel.Content.ShowMedia(record, reuseActivePaneIfPossible: true);

            if (showInMediaBar) {
                var message = new ShowInMediaBarMessage(record);
                viewModel.ViewModelContext.AppMessenger.SendAsync(message).HandleFaulted(LogAspect.Application);
            }

            return (await task, null);
        }
    }

    public static bool TryGetPresentationViewModel([NotNullWhen(true)] out IPresentationViewModel? viewModel, ICommandContext commandContext)
        => TryGetPresentationViewModel(out viewModel, null, commandContext);

    /// <summary>
    /// An IPresentationViewModel param wins; a null param falls back to the hotkey-focused view
    /// model when that is a presentation view model; any other param yields false.
    /// </summary>
    public static bool TryGetPresentationViewModel([NotNullWhen(true)] out IPresentationViewModel? viewModel, object? param, ICommandContext commandContext)
    {
        if (param is IPresentationViewModel vm) {
            viewModel = vm;
        }
        else if (param is null && commandContext.NavigationService.HotkeyFocusedViewModel is IPresentationViewModel hotkeyVm) {
            viewModel = hotkeyVm;
        }
        else {
            viewModel = null;
        }
        return viewModel is not null;
    }
}

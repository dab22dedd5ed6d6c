/*
 * Two abstract bases for case-scoped presentation commands, one without and one with a typed
 * parameter, both set to the Media category and flagged for re-evaluation when record selection
 * changes. Their members forward to PresentationCommandHelper, so every presentation command
 * resolves view models, shows media and reads active records the same way. The parameterised base
 * also gathers the scenes behind a scrolling-text drawing and republishes scenes as transcript
 * text with an undo entry.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Graphics.Composition;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels.Presentation;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Commands.Presentation;

public abstract class PresentationCommandBase
    : CaseScopedCommand
{
    protected PresentationCommandBase(ICommandContext commandContext)
        : base(commandContext)
    {
        // Runs after the base constructor, so these values replace anything the base assigned.
        Initialize();
    }

    private void Initialize()
    {
        Category = CommandCategory.Media;
        InvalidatesWhen.RecordSelectionChanged = true;
    }

    protected bool TryGetPresentationViewModel([NotNullWhen(true)] out IPresentationViewModel? viewModel)
        => PresentationCommandHelper.TryGetPresentationViewModel(out viewModel, CommandContext);

    /// <summary>
    /// The record goes to the media bar only when the view model is an IViewerViewModel; other view
    /// models skip it.
    /// </summary>
    protected static Task<CanvasChange> ShowMedia(IMediaRecord record, IPresentationViewModel viewModel)
        => ShowMedia(record, viewModel, viewModel as IViewerViewModel is not null);

    protected static Task<CanvasChange> ShowMedia(IMediaRecord record, IPresentationViewModel viewModel, bool showInMediaBar)
        => PresentationCommandHelper.ShowMedia(record, viewModel, showInMediaBar);

    protected static MediaRecordSet GetActiveMediaRecord(IPresentationViewModel viewModel)
        => PresentationCommandHelper.GetActiveMediaRecord(viewModel);

    /// <summary>
    /// The Obsidian form reads the record from the content host's composition state and needs the
    /// repository to resolve it.
    /// </summary>
    protected static Task<MediaRecordSet> GetActiveMediaRecordObsidian(IPresentationViewModel viewModel, IRepository repository)
        => PresentationCommandHelper.GetActiveMediaRecordObsidian(viewModel, repository);
}

public abstract class PresentationCommandBase<TParameter>
    : CaseScopedCommand<TParameter>
    where TParameter : class
{
    protected PresentationCommandBase(ICommandContext commandContext)
        : base(commandContext)
    {
        Initialize();
    }

    private void Initialize()
    {
        Category = CommandCategory.Media;
        InvalidatesWhen.RecordSelectionChanged = true;
    }

    protected bool TryGetPresentationViewModel([NotNullWhen(true)] out IPresentationViewModel? viewModel)
        => PresentationCommandHelper.TryGetPresentationViewModel(out viewModel, CommandContext);

    /// <summary>
    /// A non-null param must itself be an IPresentationViewModel; any other param makes this fail
    /// instead of falling back to the hotkey-focused view model.
    /// </summary>
    protected bool TryGetPresentationViewModel([NotNullWhen(true)] out IPresentationViewModel? viewModel, TParameter? param)
        => PresentationCommandHelper.TryGetPresentationViewModel(out viewModel, param, CommandContext);

    protected Task<CanvasChange> ShowMedia(IMediaRecord record, IPresentationViewModel viewModel)
        => ShowMedia(record, viewModel, viewModel as IViewerViewModel is not null);

    protected Task<CanvasChange> ShowMedia(IMediaRecord record, IPresentationViewModel viewModel, bool showInMediaBar)
        => PresentationCommandHelper.ShowMedia(record, viewModel, showInMediaBar);

    protected MediaRecordSet GetActiveMediaRecord(IPresentationViewModel viewModel)
        => PresentationCommandHelper.GetActiveMediaRecord(viewModel);

    protected Task<MediaRecordSet> GetActiveMediaRecordObsidian(IPresentationViewModel viewModel, IRepository repository)
        => PresentationCommandHelper.GetActiveMediaRecordObsidian(viewModel, repository);

    /// <summary>
    /// Succeeds only when the active pane holds one scrolling-text drawing whose first and last
    /// ranges share a script; previousScene and nextScene can still be null on success.
    /// </summary>
    protected bool TryGetScrollingTextScenes(
        IPresentationViewModel viewModel,
        [NotNullWhen(true)] out IScriptRecord? script,
        [NotNullWhen(true)] out IReadOnlyArray<ISceneRecord>? scenes,
        out ISceneRecord? previousScene,
        out ISceneRecord? nextScene)
        => PresentationCommandHelper.TryGetScrollingTextScenes(viewModel, out script, out scenes, out previousScene, out nextScene);

    /// <summary>
    /// Expects at least one scene, since the caption reads scenes[0]; an empty list throws there.
    /// </summary>
    protected async Task PublishScrollingText(IReadOnlyList<ISceneRecord> scenes)
    {
        // Scenes A1, A2, A3 give the caption "Publish 'A1' to 'A3' as Text"; a single scene names
        // only itself.
        var undoCaption = scenes.Count == 1
            ? $"Publish '{scenes[0].Barcode}' as Text"
            : $"Publish '{scenes[0].Barcode}' to '{scenes[^1].Barcode}' as Text";

        var prez = CommandContext.NavigationService.Presentation;
        var settings = CommandContext.AppSettings.Presentation.TranscriptTextSettings;
        // Always targets the navigation service's presentation, whichever view model the command
        // resolved, using transcript settings from app settings.
        var change = await prez.PresentationContent.ShowTranscriptText(scenes, settings, null);

        // Recording the returned change with the built caption lets the publish be undone as one
        // action.
        prez.AddUndoAction(change, new UserAction(undoCaption));
    }
}

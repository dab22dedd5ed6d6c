/*
 * Puts content on the presentation display off-air. It picks the first source that yields
 * something to show: the hotkey-focused transcript's selection, then what the viewer shows, then
 * the parameter's records or the media bar selection. Each step has two variants chosen by
 * Globals.HasFeature_Obsidian. The Obsidian variant swaps whole compositions on
 * prez.PresentationHost through prez.Composer and playlists. The other variant clones and moves
 * canvases and panes inside PresentationContent. Most branches end by calling StartPresenting with
 * playListMode false and may auto-play audiovisual media according to AppSettings, while native
 * files are opened in the default app instead.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Autofac;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.ViewModels.Designations;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;
using OblaRo.IO;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Registered as one shared instance with no fields of its own, so every call reads its state fresh
/// from CommandContext.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IPublishCommand) })]
public class PublishCommand : RecordCommandBase<IPublishCommandParameter>, IPublishCommand
{
    // PresentationModeChanged invalidation makes availability be rechecked when going on or off
    // air, since CanExecuteOverride refuses while on air.
    public PublishCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = Properties.Resources.Presentation_Publish;
        Category = CommandCategory.Presentation;
        InvalidatesWhen.PresentationModeChanged = true;
    }

    // A null parameter or FindRecordsIfNone passes at once because execution can look for content
    // itself. Otherwise the media records, attachments included and without media bar fallback,
    // must fall within the parameter's min and max. For example, with min 1 and max 1, two records
    // fail that test, and the command is then enabled only if exactly one native notebook is
    // found.
    protected override bool CanExecuteOverride(IPublishCommandParameter? param, ICaseContext? caseContext)
    {
        if (CommandContext.NavigationService.Presentation.IsPresentingOnAir)
            return false;

        if (param == null || param.FindRecordsIfNone)
            return true;

        var records = GetRecords<IMediaRecord>(param, getAttachmentsIfPossible: true, fallbackToMediaBarSelection: false);

        param.GetMinMaxCounts(out var minCount, out var maxCount);

        if (records.Count.IsBetween(minCount, maxCount))
            return true;

        var notebooks = GetRecords<Notebook>(param, getAttachmentsIfPossible: false, fallbackToMediaBarSelection: true);

        // The list pattern matches a list holding exactly one non-null notebook.
        if (notebooks is [ { } notebook] && notebook.IsNative)
            return true;

        return false;
    }

    protected override async Task<CommandResult> ExecuteOverride(
        IPublishCommandParameter? param,
        ICaseContext? caseContext,
        IExecutionStatus status)
    {
        var prez = CommandContext.NavigationService.Presentation;
        var presentationContent = prez.PresentationContent;

        if (prez.IsPresentingOnAir)
            return CommandResult.Cancelled;

        prez.HistoryIndex = -1;

        // A null parameter is treated like FindRecordsIfNone, matching CanExecuteOverride.
        var findContentToPublish = param?.FindRecordsIfNone ?? true;

        if (findContentToPublish)
        {
            // A focused transcript viewer wins over the viewer and the records, and publishing its
            // selection as video ends the command.
            if (CommandContext.NavigationService.HotkeyFocusedViewModel is ITranscriptViewerViewModel
                {
                } transcript)
            {
                await transcript.PublishSelectionAsVideo();
                return CommandResult.Completed;
            }

            // Both viewer helpers return null when the viewer has nothing to publish, so execution
            // falls through to the records below.
            if (prez.Viewer.IsShown)
            {
                if (Globals.HasFeature_Obsidian)
                {
                    if (await PublishViewerContent_Obsidian(param, caseContext) is { } result)
                        return result;
                }
                else
                {
                    if (await PublishViewerContent(param) is { } result)
                        return result;
                }
            }
        }

        // The media bar selection is used as a fallback only when the command may look for content
        // itself.
        var records = GetRecords<ICaseRecord>(param, getAttachmentsIfPossible: false, fallbackToMediaBarSelection: findContentToPublish);

        if (records.Count == 0)
            return CommandResult.Cancelled;

        // Without a parameter any non-empty set passes. With min 1 and max 1, a set of two records
        // cancels here.
        if (param != null)
        {
            param.GetMinMaxCounts(out var minCount, out var maxCount);

            if (!records.Count.IsBetween(minCount, maxCount))
                return CommandResult.Cancelled;
        }

        // Only the first record is published. A notebook is either opened natively below or
        // replaced by its attachment.
        var record = records[0] as IMediaRecord;
        var notebook = records[0] as Notebook;

        if (notebook != null)
        {
            if (notebook.IsNative)
            {
                var path = notebook.GetAbsoluteNativeFilePath();

                if (path != null)
                {
                    var displayName = System.IO.Path.GetFileName(path);

                    // If the path is not a file or cannot be opened, the notebook's attachment is
                    // published instead.
                    if (CommandContext.FileManager.IsFile(path) && CommandContext.FileManager.OpenInDefaultApp(path))
                    {
                        CommandContext.Messenger.Notify($"Opening '{displayName}'...");

                        // After the file opens in another app, the presentation displays are
                        // blanked.
                        await NativeFilePresentation.BlankDisplays(prez);

                        return CommandResult.Completed;
                    }
                }
            }

            record = notebook.Attachment;
        }

        if (record == null)
            return CommandResult.Cancelled;

        if (!await prez.CanPublish(record))
            return CommandResult.Cancelled;

        if (Globals.HasFeature_Obsidian)
        {
            var sceneRecord = record as ISceneRecord;

            // A script record, or a scene's parent script, is presented as a composed playlist. It
            // starts at the scene's index within the script, or at 0 for a script. caseContext is
            // assumed non-null here.
            if ((record as IScriptRecord ?? sceneRecord?.Parent) is { } script)
            {
                var playlist = await prez.Composer.ComposePlaylist(script, caseContext!.Repository);

                var sceneIndex = sceneRecord != null
                    ? await caseContext.Repository.Read(r => sceneRecord.GetChildIndex(r))
                    : 0;

                prez.StartPresentationPlaylist(playlist, script, sceneIndex);
                await prez.StartPresenting(playListMode: false);
                return CommandResult.Completed;
            }

            // Linking the media into what is presented is tried first, and the record is shown
            // directly only if linking fails.
            if (await prez.TryLinkMedia(prez.PresentationHost, record, caseContext, prez.UndoService, new UserAction("Publish Linked Media")))
            {
                await prez.StartPresenting(playListMode: false);
                return CommandResult.Completed;
            }

            var shown = await prez.PresentRecord(prez.PresentationHost, record, caseContext, prez.UndoService, new UserAction(UserActionType.MediaShown, record.Barcode));
            await prez.StartPresenting(playListMode: false);

            // Playback starts only when the record, or its attachment, is media whose L1 media is
            // audiovisual and the setting to begin playback is on.
            if (Record.GetAttachmentOrSelf(record, true) is IMediaRecord media
                && media.FindL1Media() is IAudiovisualRecord
                && CommandContext.AppSettings.Audiovisuals.BeginPlaybackWhenPresenting)
            {
                await Playback.ObsidianPlayback.PlayShownMediaWithSavedAudio(prez.PresentationHost, shown, caseContext!.Repository);
            }

            return CommandResult.Completed;
        }

        // ShowMedia returns the change, which is stored as an undo step tagged with the record's
        // barcode.
        var change = await presentationContent.ShowMedia(record);
        prez.AddUndoAction(change, new UserAction(UserActionType.MediaShown, record.Barcode));

        await prez.StartPresenting(playListMode: false);

        var hasAudiovisualContent = Record.GetAttachmentOrSelf(record, true) is IMediaRecord m
            && m.FindL1Media() is IAudiovisualRecord;

        await AutoPlay(hasAudiovisualContent, presentationContent.ActiveCanvas);

        return CommandResult.Completed;
    }

    // A null canvas does nothing. Script canvases run their own AutoPlay whatever the flag. Other
    // canvases play their timeline only when audiovisual content was published and the playback
    // setting is on.
    protected async Task AutoPlay(bool didPublishAudiovisual, Canvas? canvasInPresentation)
    {
        if (canvasInPresentation == null)
            return;

        if (canvasInPresentation is not ScriptCanvas script)
        {
            if (didPublishAudiovisual && CommandContext.AppSettings.Audiovisuals.BeginPlaybackWhenPresenting)
                await canvasInPresentation.Timeline.Play();

            return;
        }

        await script.AutoPlay();
    }

    // Returns null when the viewer shows no media and no openable native item, which lets
    // ExecuteOverride fall back to records. A playlist in the viewer is handled first; otherwise
    // the viewer's composition is copied onto the presentation host.
    private async Task<CommandResult?> PublishViewerContent_Obsidian(IPublishCommandParameter? param, ICaseContext? caseContext)
    {
        var publishSinglePaneAsFull = param?.PublishSinglePaneAsFull ?? false;
        var prez = CommandContext.NavigationService.Presentation;

        // A playlist is being presented in the viewer
        if (prez.TryGetViewerPlaylist(out var playlist, out var script, out var sceneIndex))
        {
            // A negative scene index means no scene is selected, so the whole script is what
            // CanPublish checks.
            var record = sceneIndex >= 0
                ? await script.GetChildAt(sceneIndex, caseContext!.Repository) as IMediaRecord
                : null;

            if (!await prez.CanPublish(record ?? (IMediaRecord)script))
                return CommandResult.Cancelled;

            // If the viewer's playlist cannot be transferred, a new presentation playlist is
            // started on the same script and scene.
            if (!await prez.TransferViewerPlaylistToPresentation())
                prez.StartPresentationPlaylist(playlist, script, sceneIndex);

            await prez.StartPresenting(playListMode: false);

            return CommandResult.Completed;
        }

        // The presentation's current composition is captured before Attach replaces it, so the
        // undo action below has the prior state.
        var presentationContent = prez.PresentationHost.State.Composition;
        // Strip transition layers before republishing the viewer's composition.
        var viewerContent = CommandContext.NavigationService.Presentation.ViewerHost.State.Composition
            .WithoutTransitionLayers();

        // Unsplit pane if needed
        if (publishSinglePaneAsFull
            && PresentationSceneReader.GetPaneCount(viewerContent) > 1
            && prez.Composer.TryApply(viewerContent, new OblaRo.Presentation.Commands.UnsplitPanesCommand(PresentationSceneReader.GetActivePaneIndex(prez.ViewerHost.State)), out var unsplitContent))
        {
            // The viewer content stays split unless full publishing was asked for, there is more
            // than one pane, and the unsplit command applies.
            viewerContent = unsplitContent;
        }

        // The descriptors serve only to detect a viewer with no media in it.
        var mediaDescriptors = viewerContent.Root.FindVisuals(v => v.IsMedia()).Select(v => v.Key.GetMediaDescriptor()).ToList();

        if (mediaDescriptors.Count == 0)
        {
            if (prez.Viewer.NativeItem is IHasPath { } nativeMedia && nativeMedia.Path is { } nativeMediaPath)
            {
                var displayName = System.IO.Path.GetFileName(nativeMediaPath);

                if (CommandContext.FileManager.IsFile(nativeMediaPath) && CommandContext.FileManager.OpenInDefaultApp(nativeMediaPath))
                {
                    CommandContext.Messenger.Notify($"Opening '{displayName}'...");

                    await NativeFilePresentation.BlankDisplays(prez);

                    return CommandResult.Completed;
                }
            }

            return null;
        }

        // When the presentation runs a designation script and a single pane is published, the
        // active pane's record is resolved. Pages, treatments and linkable audiovisual targets are
        // then linked into the presentation first. If linking fails, the whole composition is
        // published below.
        if (prez.PresentationScript is DesignationScript)
        {
            if (publishSinglePaneAsFull || PresentationSceneReader.GetPaneCount(viewerContent) == 1)
            {
                var viewerState = prez.ViewerHost.State;
                var shown = await PresentationSceneReader.ResolvePaneRecord(
                    viewerState.Composition, PresentationSceneReader.GetActivePaneIndex(viewerState), caseContext!.Repository);

                if (shown is Page or Treatment || Link.IsLinkableAudiovisualTarget(shown))
                {
                    if (!await prez.CanPublish(shown))
                        return CommandResult.Cancelled;

                    if (await prez.TryLinkMedia(prez.PresentationHost, shown, caseContext, prez.UndoService, new UserAction("Publish Linked Media")))
                    {
                        await prez.StartPresenting(playListMode: false);
                        return CommandResult.Completed;
                    }
                }
            }
        }

        if (!await prez.CanPublish(viewerContent))
            return CommandResult.Cancelled;

        // Snapshot the viewer's clocks before the presentation content is replaced.
        var viewerClocks = prez.ViewerHost.State.Clocks;

        // The steps run in order: stop the playlist, pause playback, attach the new composition,
        // then seek its media to the viewer's snapshot clocks so playback resumes where the viewer
        // was.
        prez.StopPresentationPlaylist();
        prez.PresentationHost.Playback.Pause();
        prez.PresentationHost.Attach(viewerContent);
        Playback.ObsidianPlayback.SeekShownMediaTo(prez.PresentationHost, viewerContent, viewerClocks);

        // The undo step holds both the old and the new composition for the presentation host.
        prez.AddUndoAction(presentationContent, viewerContent, prez.PresentationHost, new UserAction("Publish Viewer Content"));

        await prez.StartPresenting(playListMode: false);

        var autoPlayMedia = CommandContext.AppSettings.Audiovisuals.BeginPlaybackWhenPresenting;

        // The candidates are the shown partner media plus the media key that drives the
        // composition's clock, if there is one.
        var mediaKeys = Playback.ObsidianPlayback.GetShownPartnerMedia(viewerContent).Select(partner => partner.Key);

        if (viewerContent.MediaClockDriver is { } driven)
            mediaKeys = mediaKeys.Append(driven);

        var keysToAutoPlay = new System.Collections.Generic.List<SemanticKey>();

        // Each key passes through PlaysOnArrival with the viewer's clock info. A key that is still
        // running is paused in the viewer as it starts on the presentation.
        foreach (var key in mediaKeys)
        {
            var info = viewerClocks.FindMedia(key);

            if (!ViewerPublishPolicies.PlaysOnArrival(info, autoPlayMedia))
                continue;

            if (info?.IsRunning == true)
                prez.ViewerHost.Playback.PauseMedia(key);

            keysToAutoPlay.Add(key);
        }

        if (keysToAutoPlay.Count > 0)
        {
            await Playback.ObsidianPlayback.PlayShownMediaWithSavedAudio(
                prez.PresentationHost, viewerContent, caseContext!.Repository, keysToAutoPlay);
        }

        return CommandResult.Completed;
    }

    // Returns null when the viewer has no media drawings and no openable native item. Otherwise it
    // publishes in one of four ways: as linked media into a presented scene, by moving the
    // viewer's canvas, by cloning that canvas, or by cloning only the active pane.
    private async Task<CommandResult?> PublishViewerContent(IPublishCommandParameter? param)
    {
        var prez = CommandContext.NavigationService.Presentation;
        var presentationContent = prez.PresentationContent;
        var publishSinglePaneAsFull = param?.PublishSinglePaneAsFull ?? false;

        var viewerContent = prez.ViewerContent;
        var media = viewerContent.DescendantMediaDrawings;

        if (media.Count == 0)
        {
            if (prez.Viewer.NativeItem is IHasPath
                {
                    Path: { } nativeMediaPath
                })
            {
                var displayName = System.IO.Path.GetFileName(nativeMediaPath);

                if (CommandContext.FileManager.IsFile(nativeMediaPath) && CommandContext.FileManager.OpenInDefaultApp(nativeMediaPath))
                {
                    CommandContext.Messenger.Notify($"Opening '{displayName}'...");

                    // Unlike the Obsidian path, blanking happens only when already presenting
                    // off-air.
                    if (prez.IsPresentingOffAir)
                        await prez.PresentationContent.Blank();

                    return CommandResult.Completed;
                }
            }

            return null;
        }

        var isPublishingFromScene =
            viewerContent.ActiveCanvas is IScriptCanvas
            {
                IsVisible: true,
                CurrentScene: { }
            };

        // When the presentation shows a visible scene and the viewer does not, the viewer's panes
        // are shown as linked media inside that script canvas. In full mode only the active pane
        // is cloned and forced to FullLayout. If the canvas refuses, the transfers below run
        // instead.
        if (presentationContent.ActiveCanvas is IScriptCanvas { IsVisible: true, CurrentScene: {} }
            && !isPublishingFromScene)
        {
            var canvas = presentationContent.ActiveCanvas as ScriptCanvas;

            IReadOnlyArray<MediaPane> clones;

            if (publishSinglePaneAsFull)
            {
                var pane = (MediaPane) viewerContent.MediaContainer.ActivePane!.Clone(true);
                pane.Layout = pane.Layout as FullLayout ?? new FullLayout();
                clones = ReadOnlyArray.AsReadOnlyArrayOf<MediaPane>(pane);
            }
            else
            {
                clones = viewerContent.MediaContainer.ActivePanes.SelectClonesToArray(true).AsReadOnlyArray();
            }

            if (canvas!.CanShowLinkedMedia(clones, true))
            {
                if (!await prez.CanPublish(clones))
                    return CommandResult.Cancelled;

                var showChange = await canvas.ShowLinkedMedia(clones, reuseActivePanesIfPossible: !publishSinglePaneAsFull);
                await prez.StartPresenting(playListMode: false);
                var unblank = prez.PresentationContent.Unblank();
                // Showing and unblanking are combined so a single undo reverts both.
                var combinedChange = CanvasChange.Create(showChange, unblank);
                prez.AddUndoAction(combinedChange, new UserAction("Publish Linked Media"));

                return CommandResult.Completed;
            }
        }

        // The presentation timeline is paused before its content is replaced.
        await presentationContent.Timeline.Pause();

        var hasAudio = media.OfType<AudiovisualDrawing>().Any();

        // Worked cases: a viewer with two panes, no audio and no full flag copies the viewer
        // canvas. With audio the canvas is moved instead. With the full flag both transfers are
        // off and only the active pane is cloned.
        var needTransferAsScript = viewerContent.MediaContainer.Panes.OfType<MediaPane>().Count() > 1;
        var needTransferAsMedia = presentationContent.MediaContainer.Panes.OfType<MediaPane>().Count() == 1;

        var needTransferOfViewerContent =
            !publishSinglePaneAsFull
            && (needTransferAsScript || needTransferAsMedia);

        var needTransferAsCanvas =
            !publishSinglePaneAsFull
            && (hasAudio || isPublishingFromScene);

        var isPublishingAv = false;

        // The original canvas moves to the presentation and its clone replaces it in the viewer.
        // The reference hold keeps the canvas alive while it is removed. The clone's auto-starts
        // are turned off so the viewer copy stays idle, while the moved canvas follows the
        // playback settings.
        if (needTransferAsCanvas)
        {
            var canvas = viewerContent.ActiveCanvas;

            using (canvas.HoldReference())
            {
                var clones = await viewerContent.ActiveCanvas.CloneWithReference();

                try
                {
                    var clone = clones.First();

                    if (clone is ScriptCanvas cloneScript)
                    {
                        cloneScript.AutoStartWaitTimers = false;
                        cloneScript.AutoStartAudiovisuals = false;
                        cloneScript.AutoStartDesignations = false;
                    }

                    if (!await prez.CanPublish(canvas))
                        return CommandResult.Cancelled;

                    viewerContent.Remove(canvas);

                    if (canvas is ScriptCanvas originalScript)
                    {
                        originalScript.AutoStartWaitTimers = true;
                        originalScript.AutoStartAudiovisuals = CommandContext.AppSettings.Audiovisuals.BeginPlaybackWhenPresenting;
                        originalScript.AutoStartDesignations = CommandContext.AppSettings.Designations.BeginPlaybackWhenPresenting;
                    }

                    isPublishingAv |= canvas.HasAudiovisualContent();
                    var add = await presentationContent.ShowCanvas(canvas);
                    prez.AddUndoAction(add, new UserAction("Publish Viewer Content"));

                    await viewerContent.ShowCanvas(clone);
                    // The viewer's undo history is cleared once its canvas has been swapped for
                    // the clone.
                    prez.Viewer.UndoService.Clear();
                }
                finally
                {
                    // Runs in every case, including when CanPublish cancels.
                    clones.Clear();
                }
            }
        }
        else if (needTransferOfViewerContent)
        {
            // The viewer keeps its original canvas, and the clone is shown on the presentation
            // with wait timers auto-started.
            var clones = await viewerContent.ActiveCanvas.CloneWithReference();

            try
            {
                var canvas = clones.First();

                if (canvas is ScriptCanvas script)
                    script.AutoStartWaitTimers = true;

                if (!await prez.CanPublish(canvas))
                    return CommandResult.Cancelled;

                isPublishingAv |= canvas.HasAudiovisualContent();
                var add = await presentationContent.ShowCanvas(canvas);
                prez.AddUndoAction(add, new UserAction("Publish Viewer Content"));
            }
            finally
            {
                clones.Clear();
            }
        }
        else
        {
            // Only the active pane is cloned, deeply and under a new id, with its children and
            // media. Existing presentation panes are reused unless publishing as full.
            var clone = (MediaPane) viewerContent.ActivePane!.Clone(true, doNotIncludeChildren: false, doNotIncludeMedia: false, deepCopy: true);
            bool reuseExistingPanesIfPossible = !publishSinglePaneAsFull;

            if (publishSinglePaneAsFull)
            {
                clone.Layout = clone.Layout as FullLayout ?? new FullLayout();
            }

            // The flag is set before CanPublish, so a cancel returns before anything is shown.
            isPublishingAv |= clone.HasAudiovisualContent();

            if (!await prez.CanPublish(clone))
                return CommandResult.Cancelled;

            var change = await presentationContent.MediaContainer.Panes.ShowMediaPanes(ReadOnlyArray.AsReadOnlyArrayOf<MediaPane>(clone), reuseExistingPanesIfPossible);
            prez.AddUndoAction(change, new UserAction("Publish Active Viewer Pane"));
        }

        await prez.StartPresenting(playListMode: false);

        // Uses the presentation's active canvas after the transfer, not the viewer's.
        await AutoPlay(isPublishingAv, presentationContent.ActiveCanvas);

        return CommandResult.Completed;
    }
}

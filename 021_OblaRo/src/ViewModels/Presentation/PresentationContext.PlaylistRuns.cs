/*
 * Runs playlists and single records on presentation hosts and keeps what a host shows in step with
 * playback and with edits. Orchestrator events, host clock ticks and script change events feed
 * handlers that update a PlaylistRun and then queue composition changes on the thread pool with
 * faults logged. The runs in _presentationRun and _viewerRun are shared by all of these paths.
 * Queued work usually re-checks that its run is still live, or that the host state still matches,
 * before it attaches anything. _clearedAtCompletion links the completion clearing of videos to
 * their later restore.
 */
#pragma warning disable CA1310
using System;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading;
using Humanizer;
using OblaRo.Commands.Playback;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Presentation;

public partial class PresentationContext : CanvasViewModelContext, IPresentationContext
{
    /// <summary>
    /// Renders a single record on a specific presentation host, replacing any running playlist on that host.
    /// </summary>
    public async Task<Composition> PresentRecord(
        IPresentationHost host, IMediaRecord record, ICaseContext caseContext,
        IUndoService undoService, UserAction action)
    {
        // A host can carry either the presentation run or the viewer run, and each run is stopped
        // only when it belongs to this host, so a run on another host keeps playing.
        if (host == PresentationHost)
            StopPresentationPlaylist();
        if (_viewerRun is { } viewerRun && viewerRun.Host == host)
            StopViewerPlaylist();

        // The previous composition is captured before anything is composed, because the undo
        // action reattaches exactly this instance.
        var previous = host.State.Composition;
        // A single-record show is a directed content change: carry the host's chosen transition into the handler
        // rather than hardcoding 'instant cut' here.
        var entering = await WithShowTransition(host, previous, await Composer.Compose(record, caseContext.Repository), TransitionOccasion.AdHocShow);
        // The composition to attach comes from the transition result, not straight from the
        // composed record.
        var composition = entering.Composition;
        await StaleMediaCheck.ReleaseStaleMediaForShow(host, composition);

        // The transition is armed on the host before the composition is attached.
        entering.Arm(host);
        host.Attach(composition);
        // Media starts at its own marks, matching playlist scenes; undo restores the prior composition.
        ObsidianPlayback.SeekToStartOfShownMedia(host, composition);
        // The first delegate is the undo and reattaches the prior composition; the second is the
        // redo and reattaches the shown one.
        undoService.AddAction(
            () => host.Attach(previous),
            () => host.Attach(composition),
            action);
        return composition;
    }

    public Task<bool> TryPresentRecordIntoActivePane(
        IPresentationHost host, IMediaRecord record, ICaseContext caseContext,
        IUndoService undoService, UserAction action)
        => ActivePaneLoad.TryLoad(host, Composer, record, caseContext.Repository, undoService, action,
            isDesignationSceneRunning: IsDesignationSceneRunning(host), true,
            TransitionPolicies.Decide(Settings, TransitionOccasion.PaneLoad));

    /// <summary>True when the host is running a playlist whose newest scene is a designation — the condition
    /// under which ActivePaneLoad switches the pane behind it rather than the foreground.</summary>
    private bool IsDesignationSceneRunning(IPresentationHost host)
    {
        // The bounds check covers SceneIndex -1, which a script edit sets when the playing scene
        // is gone, and an index left past the end of a shorter scene list; either gives false.
        var run = FindRun(host);
        return run is not null
               && run.SceneIndex >= 0
               && run.SceneIndex < run.Scenes.Count
               && run.Scenes[run.SceneIndex].Attachment is Designation;
    }

    /// <summary>
    /// The live playlist run on <paramref name="host"/>, or <c>null</c> when none is playing. Matched by host rather than by
    /// playlist identity because the run outlives the playlist it entered with — copy edits to the running script routinely build a
    /// replacement playlist, so the host can no longer be told apart from its run by comparing playlists.
    /// </summary>
    private PlaylistRun FindRun(IPresentationHost host)
    {
        // The presentation run is checked first, so it wins if both runs ever name the same host.
        if (_presentationRun is { } run && run.Host == host)
            return run;
        if (_viewerRun is { } viewerRun && viewerRun.Host == host)
            return viewerRun;
        return null;
    }

    /// <summary>
    /// Next only advances a running orchestrator and otherwise does nothing. Previous on a stopped
    /// orchestrator restarts at the run's scene index clamped to zero, so -1 restarts at scene 0.
    /// </summary>
    private void MoveScene(PlaylistRun run, bool next)
    {
        var orchestrator = run.Orchestrator;
        if (next)
        {
            if (orchestrator.IsRunning)
                orchestrator.AdvanceToNextScene();
            return;
        }

        if (!orchestrator.IsRunning)
        {
            orchestrator.Start(orchestrator.Playlist, Math.Max(0, run.SceneIndex));
            return;
        }

        var sceneIndex = orchestrator.EntryIndex;
        var clock = run.Host.State.Clocks;
        var media = clock.PrimaryMedia ?? clock.Cue;
        // The position is measured from the start of the media's playback range: at 12.5 s with a
        // range beginning at 10 s it is 2.5 s. With no media the position is zero.
        var positionInScene = media is null ? TimeSpan.Zero : media.Position - (media.PlaybackRange?.Begin ?? TimeSpan.Zero);

        // More than one second into a scene, or on the first scene, previous rewinds the current
        // scene instead of leaving it: 2.5 s in rewinds, while 0.4 s in on scene 3 goes back.
        if (sceneIndex <= 0 || (media is { } && positionInScene > TimeSpan.FromSeconds(1)))
            run.Host.Post(new SeekMessage(TimeSpan.Zero, SeekPrecision.Exact));
        else
            orchestrator.Start(orchestrator.Playlist, ScriptScenes.GroupLeaderIndex(run.Scenes, sceneIndex - 1),
                transition: TransitionPolicies.ForArrival(Settings, SceneArrival.Previous));
    }

    /// <summary>
    /// The run is found by its orchestrator, so events from an orchestrator that no longer belongs
    /// to a live run are dropped.
    /// </summary>
    private void Orchestrator_SceneChanged(object sender, int index)
    {
        var run = _viewerRun?.Orchestrator == sender ? _viewerRun
            : _presentationRun?.Orchestrator == sender ? _presentationRun : null;
        if (run is null)
            return;

        run.SceneIndex = index;
        // The timeline band and pan origin belong to the scene being left, so they are cleared on
        // every scene change.
        run.TimelineBandAttached = null;
        run.TimelinePanOrigin = null;
        // Only the run on the presentation host reports scene changes onward.
        if (run == PresentationHostRun)
            OnPresentationSceneChanged();
    }

    private void Orchestrator_HoldChanged(object sender, EventArgs e)
    {
        var run = _viewerRun?.Orchestrator == sender ? _viewerRun
            : _presentationRun?.Orchestrator == sender ? _presentationRun : null;
        if (run is not null && run == PresentationHostRun)
            PresentationSceneHoldChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Both checks can match the same orchestrator, so blanking and clearing video may both be
    /// queued for one completion.
    /// </summary>
    private void Orchestrator_Completed(object sender, EventArgs e)
    {
        if (_presentationRun?.Orchestrator == sender)
            BlankIfDesignationListCompleted(_presentationRun);
        if (PresentationHostRun?.Orchestrator == sender)
            ClearVideoIfLastSceneCompleted(PresentationHostRun);
    }

    /// <summary>
    /// A hold on the last entry counts as completion: with 5 entries, a hold at index 4 blanks or
    /// clears, and a hold at index 3 does nothing.
    /// </summary>
    private void Orchestrator_SceneHeld(object sender, int index)
    {
        if (_presentationRun?.Orchestrator == sender && index == _presentationRun.Orchestrator.Playlist.Entries.Length - 1)
            BlankIfDesignationListCompleted(_presentationRun);
        if (PresentationHostRun?.Orchestrator == sender && index == PresentationHostRun.Orchestrator.Playlist.Entries.Length - 1)
            ClearVideoIfLastSceneCompleted(PresentationHostRun);
    }

    private void BlankIfDesignationListCompleted(PlaylistRun run)
    {
        // The policy decides from the script, the presenting state and the designation settings
        // whether this list blanks at the end at all.
        if (!PlaylistPolicies.BlanksWhenDesignationListCompletes(run.Script, IsPresenting, OblaRoContext.AppSettings.Designations))
            return;

        // Best-effort UI polish, not a contract: the detached compose via TryApply can fail/no-op, but must never fault fire-and-forget tasks.
        TaskHelper.InvokeOnThreadPool(() =>
        {
            // The run may have been replaced between the event and this queued work, and a
            // replaced run must not blank the new one.
            if (_presentationRun != run)
                return;

            var host = run.Host;
            var composition = host.State.Composition;
            // There is nothing to blank when no composition is shown or its root is already
            // hidden.
            if (composition == null || composition == Composition.Empty || !composition.Root.IsVisible)
                return;

            if (Composer.TryApply(composition, new SetRootVisibilityCommand(false), out var blanked))
            {
                host.Attach(blanked);
                // Playback is paused only when the blanked composition was produced and attached.
                host.Post(new PauseMessage());
            }
        }).HandleFaulted(LogAspect.Presentation | LogAspect.FireAndForget);
    }

    private void HandlePresentationHostClockTicked(object sender, ClockSnapshot clocks)
    {
        // The snapshot is stored before the early return, so the next tick always compares against
        // the latest clocks.
        var previous = _completionClocks;
        _completionClocks = clocks;
        var completed = PlaybackCompletionPolicies.FindCompletedMedia(previous, clocks);
        var cleared = _clearedAtCompletion;
        if (completed.Count == 0 && cleared.IsEmpty)
            return;

        // While the orchestrator runs, clearing waits for the playlist's end, and restoring is
        // also held back.
        var holding = PresentationHostRun?.Orchestrator is { IsRunning: true }; // blank only fires at the very end, not per-item between them.
        foreach (var mediaKey in completed)
        {
            // The settings are read for each completed key, so a change takes effect on the next
            // completion.
            if (!holding && IsPresenting && OblaRoContext.AppSettings.Audiovisuals.BlankScreenWhenPresentedDesignationCompletes)
                QueueClearCompletedVideo(mediaKey);
        }

        // The loop runs over a local snapshot of the immutable dictionary, so removing entries
        // inside it is harmless. Media that has left the clocks is forgotten; media running again
        // is restored.
        foreach (var (mediaKey, clearedId) in cleared)
        {
            var clockInfo = clocks.FindMedia(mediaKey);
            if (clockInfo == null)
                ImmutableInterlocked.TryRemove(ref _clearedAtCompletion, mediaKey, out _);
            else if (clockInfo.IsRunning && !holding)
            {
                ImmutableInterlocked.TryRemove(ref _clearedAtCompletion, mediaKey, out _);
                QueueRestoreClearedVideo(mediaKey, clearedId);
            }
        }
    }

    /// <summary>
    /// The clear is re-confirmed against the host's clocks when it runs, because the media may have
    /// been restarted after the tick.
    /// </summary>
    private void QueueClearCompletedVideo(SemanticKey mediaKey) =>
        TaskHelper.InvokeOnThreadPool(() =>
            ClearCompletedVideo(mediaKey, confirmStoppedAtEnd: true))
            .HandleFaulted(LogAspect.Presentation | LogAspect.FireAndForget);

    private void QueueRestoreClearedVideo(SemanticKey mediaKey, Id<Visual> clearedId) =>
        TaskHelper.InvokeOnThreadPool(() =>
            RestoreClearedVideo(mediaKey, clearedId))
            .HandleFaulted(LogAspect.Presentation | LogAspect.FireAndForget);

    /// <summary>
    /// Completion is already signalled by the orchestrator here, so the stopped-at-end check is
    /// skipped and the composition's clock-driving media is cleared.
    /// </summary>
    private void ClearVideoIfLastSceneCompleted(PlaylistRun run)
    {
        if (!IsPresenting || !OblaRoContext.AppSettings.Audiovisuals.BlankScreenWhenPresentedDesignationCompletes)
            return;
        TaskHelper.InvokeOnThreadPool(() =>
        {
            if (PresentationHostRun != run)
                return;
            if (run.Host.State.Composition?.MediaClockDriver is { } mediaKey)
                ClearCompletedVideo(mediaKey, confirmStoppedAtEnd: false);
        })
        .HandleFaulted(LogAspect.Presentation | LogAspect.FireAndForget);
    }

    private void ClearCompletedVideo(SemanticKey mediaKey, bool confirmStoppedAtEnd)
    {
        // Clearing always acts on the presentation host, whichever host's clocks reported the
        // completion.
        var host = PresentationHost;
        var renderState = host.State;
        if (confirmStoppedAtEnd && !PlaybackCompletionPolicies.IsStoppedAtEnd(renderState.Clocks, mediaKey))
            return;

        var composition = renderState.Composition;
        var video = PlaybackCompletionPolicies.FindVideoToClear(composition, mediaKey, IsPresenting, OblaRoContext.AppSettings.Audiovisuals);
        if (video is null)
            return;

        if (Composer.TryApply(composition, new SetVisualVisibilityCommand(video.Id, false), out var cleared))
        {
            // The cleared video's id is recorded under its media key only once the hide succeeds,
            // and a later clear overwrites it, so the tick handler can restore it.
            _ = ImmutableInterlocked.AddOrUpdate(
                ref _clearedAtCompletion, mediaKey, video.Id, (_, _) => video.Id);
            host.Attach(cleared);
        }
    }

    private void RestoreClearedVideo(SemanticKey mediaKey, Id<Visual> clearedId)
    {
        var host = PresentationHost;
        var renderState = host.State;
        // The restore is given the recorded id, so it targets the video that completion hid.
        var video = PlaybackCompletionPolicies.FindVideoToRestore(renderState.Composition, renderState.Clocks, mediaKey, clearedId);
        if (video is not null && Composer.TryApply(renderState.Composition, new SetVisualVisibilityCommand(video.Id, true), out var restored))
            host.Attach(restored);
    }

    private void WatchScript(PlaylistRun run)
    {
        // The handlers are kept on the run, so UnwatchScript removes exactly these delegates. Each
        // event starts a debounced recompose with 8 retries.
        run.ScriptChanged = (_, _) => OnRunScriptChanged(run, retries: 8);
        run.ScriptDescendantsChanged = (_, _) => OnRunScriptChanged(run, retries: 8);
        run.Script.Changed += run.ScriptChanged;
        run.Script.DescendantsChanged += run.ScriptDescendantsChanged;
    }

    private void UnwatchScript(PlaylistRun run)
    {
        // The fields are nulled after unsubscribing, so a second unwatch does nothing.
        if (run.ScriptChanged is { } modification)
        {
            run.Script.Changed -= modification;
            run.ScriptChanged = null;
        }
        if (run.ScriptDescendantsChanged is { } structure)
        {
            run.Script.DescendantsChanged -= structure;
            run.ScriptDescendantsChanged = null;
        }
    }

    /// <summary>True while the run is still the live presentation — one ended late is left alone.</summary>
    private bool IsLive(PlaylistRun run) =>
        ReferenceEquals(run, _viewerRun) || ReferenceEquals(run, _presentationRun);

    private void OnRunScriptChanged(PlaylistRun run, int retries)
    {
        // Copy editing fires a burst of events; only the burst's end — the settled state — is recomposed.
        var generation = Interlocked.Increment(ref run.ChangeGeneration);
        TaskHelper.InvokeOnThreadPool(async () =>
        {
            await System.Threading.Tasks.Task.Delay(ScriptChangeDebounce);
            if (generation != Volatile.Read(ref run.ChangeGeneration) || !IsLive(run))
                return;
            if (!await TryRecomposeRun(run) && retries > 0) // the orchestrator refused the replacement — try the settled state again
                OnRunScriptChanged(run, retries - 1);
        }).HandleFaulted(LogAspect.Presentation | LogAspect.FireAndForget);
    }

    // Case.TryHold atomically claims the current case, so no thread can close it between the check and the repository write
    // PlaylistOrchestrator.ReplacePlaylist commits.
    private async System.Threading.Tasks.Task<bool> TryRecomposeRun(PlaylistRun run)
    {
        // True means no retry is wanted; with no open case there is nothing to recompose.
        if (!Case.TryHold(out var caseContext))
            return true;

        try
        {
            var playlist = await Composer.ComposePlaylist(run.Script, caseContext.Repository, run.Options);
            var scenes = GetScenes(run.Script);
            // The run may have ended during the compose awaits, and recomposing a dead run must
            // not touch the orchestrator.
            if (!IsLive(run))
                return true;

            if (ScriptScenes.IsRemovedImpeachment(run.Script, run.Scenes, scenes))
                return true;

            // The old playing index is mapped into the new scene list; when the playing scene no
            // longer exists, isPlaying is false.
            var playingIndex = ScriptScenes.IndexAfterChange(run.Scenes, scenes, run.SceneIndex, out var isPlaying);
            // False is returned only here, when the orchestrator refuses, and that is the one case
            // OnRunScriptChanged retries.
            if (!run.Orchestrator.ReplacePlaylist(playlist, playingIndex))
                return false;

            // Scenes and SceneIndex change only after the orchestrator accepts, so a refusal
            // leaves the run consistent for the retry. A lost scene leaves SceneIndex at -1.
            run.Scenes = scenes;
            run.SceneIndex = isPlaying ? playingIndex : -1;
            if (isPlaying && run.Script is TimelineScript timelineScript && scenes[playingIndex] is TimelineScene editedScene)
                AttachTimelineBand(run, timelineScript, editedScene);
            if (run == PresentationHostRun)
                OnPresentationSceneChanged();
            return true;
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// The watcher's refresh callback starts a refresh of this host with 8 retries.
    /// </summary>
    private ShownDesignationWatcher CreateShownDesignationWatcher(IPresentationHost host) =>
        new(OblaRoContext.AppSettings.Designations, OblaRoContext.AppSettings.Presentation.TranscriptTextSettings,
            () => MediaContext.TranscriptToolkit,
            watcher => RefreshShownDesignation(host, watcher, retries: 8));

    private void HandleViewerHostStateChanged(object sender, EventArgs e)
    {
        // Viewer changes are followed only with the Obsidian feature on and a composition present.
        if (Globals.HasFeature_Obsidian && ViewerHost.State.Composition is not null)
            OnHostCompositionChanged(ViewerHost, _viewerShown, ref _viewerBoundComposition);
    }

    private void OnHostCompositionChanged(IPresentationHost host, ShownDesignationWatcher watcher, ref Composition lastBound)
    {
        var composition = host.State.Composition;
        // Duplicate state notifications carry the same composition instance, and those are skipped
        // by reference.
        if (ReferenceEquals(composition, lastBound))
            return;
        lastBound = composition;

        TaskHelper.InvokeOnThreadPool(() => RebindShownDesignation(host, watcher))
            .HandleFaulted(LogAspect.Presentation | LogAspect.FireAndForget);
    }

    private async System.Threading.Tasks.Task RebindShownDesignation(IPresentationHost host, ShownDesignationWatcher watcher)
    {
        var composition = host.State.Composition;
        if (composition == null || composition == Composition.Empty)
        {
            // The watcher is unbound when nothing is shown or no designation is behind it, so
            // stale edits stop triggering refreshes.
            watcher.Unbind();
            return;
        }

        var designation = await ResolveShownDesignation(host, composition);
        if (designation == null)
        {
            watcher.Unbind();
            return;
        }

        watcher.Bind(designation, () => ComputeShownSignature(designation));
    }

    /// <summary>The record behind the surface the host is showing: the designation a running scene plays, or one shown
    /// in the host's active pane; <c>null</c> when neither.</summary>
    private async System.Threading.Tasks.Task<Designation> ResolveShownDesignation(IPresentationHost host, Composition composition)
    {
        // With a run on the host only the running scene counts; the active pane is not consulted,
        // and an out-of-range index yields null.
        if (FindRun(host) is { } run)
            return run.SceneIndex >= 0 && run.SceneIndex < run.Scenes.Count
                ? run.Scenes[run.SceneIndex].Attachment as Designation
                : null;

        if (!Case.TryHold(out var caseContext))
            return null;
        try
        {
            return await PresentationSceneReader.ResolvePaneRecord(composition,
                    PresentationSceneReader.GetActivePaneIndex(host.State), caseContext.Repository)
                as Designation;
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>Either the designation or an editor setting can change the composed surface, so the signature covers both.</summary>
    private string ComputeShownSignature(Designation designation) =>
        DesignationSceneSignature.Compute(designation, OblaRoContext.FileManager)
        + "#" + DesignationSceneSignature.ComputeSettings(OblaRoContext.AppSettings.Designations, OblaRoContext.AppSettings.Presentation.TranscriptTextSettings);

    private void RefreshShownDesignation(IPresentationHost host, ShownDesignationWatcher watcher, int retries)
    {
        TaskHelper.InvokeOnThreadPool(async () =>
        {
            // A false result is retried after the debounce delay, for up to 8 more attempts.
            if (!await TryRefreshShownDesignation(host, watcher) && retries > 0)
            {
                await System.Threading.Tasks.Task.Delay(ScriptChangeDebounce);
                RefreshShownDesignation(host, watcher, retries - 1);
            }
        }).HandleFaulted(LogAspect.Presentation | LogAspect.FireAndForget);
    }

    private async System.Threading.Tasks.Task<bool> TryRefreshShownDesignation(IPresentationHost host, ShownDesignationWatcher watcher)
    {
        // One case read scope across the fetch, signature check, compose, and apply, so none of the work can straddle a case close.
        // Hold atomically claims the case, so it cannot close under the composer write either.
        var designation = watcher.Designation;
        // Most early exits return true because there is nothing to do, which stops retries.
        if (designation == null)
            return true;

        if (!Case.TryHold(out var caseContext))
            return true;

        try
        {
            // Children are loaded inside the held case, so the signature sees the full
            // designation.
            if (!designation.HasLoadedChildren)
                await caseContext.Repository.Read(r => designation.LoadChildren(r));

            var signature = ComputeShownSignature(designation);
            // A matching signature means the shown surface already reflects this designation and
            // these settings.
            if (signature == watcher.ComposedSignature)
                return true;

            var current = host.State.Composition;
            if (current == null || current == Composition.Empty)
                return true;

            if (FindRun(host) is { } run)
            {
                // The running scene must still play an equivalent designation, or the edit no
                // longer concerns what is shown.
                if (run.SceneIndex < 0 || run.SceneIndex >= run.Scenes.Count
                    || run.Scenes[run.SceneIndex].Attachment is not Designation sceneDesignation
                    || !sceneDesignation.IsEquivalent(designation))
                    return true;
                return await RefreshShownDesignationAsync(run, designation, current, watcher, signature);
            }

            var record = await PresentationSceneReader.ResolvePaneRecord(current,
                PresentationSceneReader.GetActivePaneIndex(host.State), caseContext.Repository);
            if (record is null || !record.IsEquivalent(designation))
                return true;

            // The new composition carries the scene identity of the current one.
            var composed = SceneIdentity.Carry(await Composer.Compose(designation, caseContext.Repository), current);

            // The host moved on while composing; showing this older snapshot would regress it.
            if (!ReferenceEquals(host.State.Composition, current))
                return true;

            // An ordinary edit must not jump the viewer back to the start: swap the visuals behind the running transport only when
            // the composition still drives the same clocks; otherwise keep the normal show path for its clock/transport semantics.
            if (Equals(current.MediaClockDriver, composed.MediaClockDriver))
                host.Attach(composed);
            else
            {
                // With a different clock driver this is a different show, so media restarts at its
                // marks as in a normal show.
                host.Attach(composed);
                ObsidianPlayback.SeekToStartOfShownMedia(host, composed);
            }

            // The signature is stored only after an attach, so skipped refreshes keep the old one
            // and the next change tries again.
            watcher.ComposedSignature = signature;
            return true;
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    public bool TryShowTimelineScene(IPresentationHost host, DatabaseId sceneId)
    {
        // False means nothing was shown: an empty id, no run on the host, an id not in the scenes,
        // or the scene already current.
        if (sceneId.IsEmpty || FindRun(host) is not { } run)
            return false;

        var sceneIndex = -1;
        // The first scene with a matching id is used.
        for (var i = 0; i < run.Scenes.Count; i++)
        {
            if (run.Scenes[i].DatabaseId == sceneId)
            {
                sceneIndex = i;
                break;
            }
        }

        if (sceneIndex < 0 || sceneIndex == run.SceneIndex)
            return false;
        return TryShowScene(host, sceneIndex);
    }
}

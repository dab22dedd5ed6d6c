using System.Diagnostics.CodeAnalysis;
using OblaRo.Drawing;
using OblaRo.Graphics.Composition;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Composition;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Logging;
using OblaRo.Graphics;
using OblaRo.Threading;
using OblaRo.Extensions;
using OblaRo.Commands;
using CommunityToolkit.Mvvm.ComponentModel;
using Autofac;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Immutable;
using OblaRo.Presentation;

namespace OblaRo.ViewModels.Presentation {
    public partial class PresentationContext : CanvasViewModelContext, IPresentationContext
    {
        #region Playlist Management

        // A task of its own and not inside the attach that follows it: the capture renders the
        // outgoing composition into a raster so the composition that replaces it can fade from
        // the frame that is on screen rather than from nothing. Failing to get the frame costs
        // nothing beyond the fade itself - which is why that failure does not propagate.
        private async Task<string?> CaptureOutgoingFrameAsync(IPresentationHost host)
        {
            try
            {
                // A fresh GUID per capture keeps successive captures from writing to the same
                // file.
                var path = Path.Combine(Path.GetTempPath(), $"oblaro-viewer-snapshot-{Guid.NewGuid():N}.png");

                using (var raster = await host.Capture(RasterEncoding.Png))
                {
                    // The file is closed when this block ends, before its path is recorded or
                    // returned.
                    using var file = File.Create(path);
                    await raster.Stream.CopyToAsync(file);
                }

                // Only the latest capture is ever the one paired with a host, so the predecessor
                // is dropped the moment its successor lands rather than hoarded until the host
                // goes away
                if (_attachSnapshotPaths.TryGetValue(host, out var superseded))
                {
                    // A temp file that cannot be deleted is left behind rather than failing the
                    // capture.
                    try { File.Delete(superseded); } catch { }
                }

                // Recorded after the predecessor is deleted, so the map holds only the newest path
                // per host.
                _attachSnapshotPaths.AddOrUpdate(host, path);

                return path;
            }
            catch (Exception ex)
            {
                // The attach proceeds with what it has - which is simply the plain fade it
                // would have been worth; Info and not Warning, because there is nothing here
                // that an operator should go hunting for in a case log
                Log.Info(
                    $"Frame capture failed; attaching with a plain fade-in. {ex.Message}",
                    LogAspect.Application,
                    nameof(CaptureOutgoingFrameAsync),
                    "P:\\valronex\\oblaro\\src\\core\\OblaRo.Application\\ViewModels\\Presentation\\PresentationContext.cs",
                    1928
                );

                // Null tells the attach there is no frame to fade from.
                return null;
            }
        }

        /// <summary>
        /// A dedicated presentation run takes precedence. Otherwise the viewer run counts only when
        /// the window's content host is itself the presentation host.
        /// </summary>
        private PlaylistRun? PresentationHostRun =>
            _presentationRun ?? (_viewerRun?.Host == this.PresentationHost ? _viewerRun : null);

        /// <summary>
        /// The script the presentation output is playing from, if any.
        /// </summary>
        public IScriptRecord? PresentationScript => this.PresentationHostRun?.Script;

        /// <summary>
        /// Which scene of <see cref="PresentationScript"/> the output is playing - or -1 when
        /// there is no script run.
        /// </summary>
        public int PresentationSceneIndex => this.PresentationHostRun?.SceneIndex ?? -1;

        /// <summary>Raised when <see cref="PresentationScript"/> or <see cref="PresentationSceneIndex"/> changes.</summary>
        public event EventHandler? PresentationSceneChanged;

        public bool TryGetPresentationSceneHold(out TimeSpan elapsed, out TimeSpan duration)
        {
            if (this.PresentationHostRun is { } run)
            {
                return run.Orchestrator.TryGetHold(out elapsed, out duration);
            }

            elapsed = default;
            duration = default;

            return false;
        }

        public event EventHandler? PresentationSceneHoldChanged;

        /// <summary>
        /// The scenes of the script the presentation output is playing - what
        /// <see cref="TryGetPresentationProgress"/> measures against. Null when nothing is playing.
        /// </summary>
        public IReadOnlyList<ISceneRecord>? PresentationScenes => this.PresentationHostRun?.Scenes;

        /// <summary>
        /// Where the running run is in its own playlist, read off the clocks that are playing
        /// it - false between runs.
        /// </summary>
        public bool TryGetPresentationProgress(ClockSnapshot clocks, out ScriptProgress progress)
        {
            if (this.PresentationHostRun is not { } run)
            {
                progress = default;

                return false;
            }

            // Without a hold, progress is computed with zero held time.
            var hold = run.Orchestrator.TryGetHold(out var heldFor, out _)
                ? heldFor
                : TimeSpan.Zero;

            return PlaylistProgress.TryCompute(run.Scenes, run.SceneIndex, clocks, hold, out progress, run.Orchestrator.CurrentScene);
        }

        /// <summary>
        /// Plays <paramref name="playlist"/> in the viewer window, stopping whatever ran there
        /// before (<see cref="StopViewerPlaylist"/> stops it). <paramref name="startIndex"/>
        /// begins somewhere other than the first entry, moved to the leader of its group;
        /// <paramref name="options"/> carries how the scenes compose; <paramref name="entering"/>,
        /// <paramref name="startPosition"/>, <paramref name="runState"/> and
        /// <paramref name="playOnReady"/> carry a run handed over from elsewhere, and
        /// <paramref name="arrival"/> picks the transition the run enters with.
        /// </summary>
        private void StartViewerPlaylist(Playlist playlist, IScriptRecord script, int startIndex = 0, PlaylistComposeOptions? options = null,
            SceneComposeContext? entering = null, TimeSpan? startPosition = null, object? runState = null, bool? playOnReady = null,
            SceneArrival arrival = SceneArrival.NewRun)
        {
            StopViewerPlaylist();

            // An empty playlist leaves the window blank with no run; the previous run has already
            // been stopped above.
            if (playlist.Entries.IsEmpty)
            {
                this.Viewer.ContentHost.Attach(Composition.Empty);

                return;
            }

            var host = this.Viewer.ContentHost;

            // Whether the viewer run plays and advances on its own depends on whether it is
            // the run driving the presentation output
            var preview = PlaylistPolicies.ViewerRunPlaysAsPresented(host == this.PresentationHost);

            var orchestrator = new PlaylistOrchestrator(host)
            {
                AutoPlay = preview,
                AutoAdvance = preview,
                RunState = runState,
                StageAhead = OblaRoContext.AppSettings.Designations.PrefetchDesignationMedia,
                StageDelay = OblaRoContext.AppSettings.Designations.PrefetchDelay,
                CanSceneEntranceRun = () => TransitionPolicies.Decide(this.Settings, TransitionOccasion.SceneEntrance).Runs
            };

            var scenes = this.GetScenes(script);

            // A start inside a group is moved to its leader.
            startIndex = ScriptScenes.GroupLeaderIndex(scenes, startIndex);

            var run = new PlaylistRun(scenes)
            {
                Orchestrator = orchestrator,
                Script = script,
                Host = host,
                Options = options ?? PlaylistComposeOptions.Default,
                SceneIndex = startIndex
            };

            // Assigned before the presentation notification and `Start`, so `PresentationHostRun`
            // already resolves to this run when listeners read `PresentationScript`.
            _viewerRun = run;

            orchestrator.SceneChanged += this.Orchestrator_SceneChanged;
            orchestrator.HoldChanged += this.Orchestrator_HoldChanged;

            // Holds and completion are followed only when the run is the one driving the
            // presentation output - scripting's viewer playlist is a preview
            if (host == this.PresentationHost)
            {
                orchestrator.SceneHeld += this.Orchestrator_SceneHeld;
                orchestrator.Completed += this.Orchestrator_Completed;
            }

            this.WatchScript(run);

            if (host == this.PresentationHost)
            {
                this.OnPresentationSceneChanged();
            }

            // Started last, after every handler is attached, so scene changes raised while
            // starting are not missed.
            orchestrator.Start(playlist, startIndex, entering, startPosition, playOnReady: playOnReady, transition: TransitionPolicies.ForArrival(this.Settings, arrival));
        }

        public void StopViewerPlaylist()
        {
            if (_viewerRun is { } run)
            {
                // Read before `_viewerRun` is cleared, because clearing it changes what
                // `PresentationHostRun` resolves to.
                var wasPresentation = run == this.PresentationHostRun;

                // The run is detached and its handlers removed before `Stop`, so nothing `Stop`
                // raises reaches this context's handlers.
                _viewerRun = null;

                this.UnwatchScript(run);

                run.Orchestrator.SceneChanged -= this.Orchestrator_SceneChanged;
                run.Orchestrator.HoldChanged -= this.Orchestrator_HoldChanged;
                // Removing a handler that was never added is a no-op, so all four are removed
                // whether or not the run drove the presentation host.
                run.Orchestrator.SceneHeld -= this.Orchestrator_SceneHeld;
                run.Orchestrator.Completed -= this.Orchestrator_Completed;

                run.Orchestrator.Stop();
                run.Orchestrator.Dispose();

                if (wasPresentation)
                {
                    this.OnPresentationSceneChanged();
                }
            }
        }

        /// <summary>
        /// Plays <paramref name="playlist"/> on the presentation output itself until it is stopped.
        /// </summary>
        public void StartPresentationPlaylist(Playlist playlist, IScriptRecord script, int startIndex = 0, PlaylistComposeOptions? options = null) =>
            this.StartPresentationRun(playlist, script, startIndex, options, null, null, null, null);

        /// <summary>
        /// Begins a playlist run on the presentation output, stopping the one before it. An
        /// equivalent run already on air with the same options only moves to the scene asked for.
        /// </summary>
        private void StartPresentationRun(Playlist playlist, IScriptRecord script, int startIndex, PlaylistComposeOptions? options,
            SceneComposeContext? entering, TimeSpan? startPosition, object? runState, bool? playOnReady)
        {
            // An empty playlist ends any run on the output and blanks it.
            if (playlist.Entries.IsEmpty)
            {
                this.StopPresentationPlaylist();
                this.PresentationHost.Attach(Composition.Empty);

                return;
            }

            // A take of scripting's own viewer run - the same playlist: its options carry over,
            // and the viewer run stops once this one starts
            var fromScripting = _viewerRun is { } viewerRun && viewerRun.Orchestrator.Playlist == playlist;

            // `fromScripting` is true only when `_viewerRun` is non-null, so the null-forgiving
            // read cannot fail.
            options ??= fromScripting ? _viewerRun!.Options : PlaylistComposeOptions.Default;

            // Phantom scripts match only by reference. Non-phantom scripts also match by
            // equivalence, and the compose options must be equal as well.
            if (!fromScripting && _presentationRun is { } run &&
                (run.Script == script || !script.IsPhantom && !run.Script.IsPhantom && run.Script.IsEquivalent(script)) &&
                run.Options == options)
            {
                var scenes = this.GetScenes(script);

                startIndex = ScriptScenes.GroupLeaderIndex(scenes, startIndex);

                // an equivalent run is already on air: its scenes are swapped in place, the same
                // scene still running needs nothing more, and another scene is entered on the
                // shown composition as a go-to-scene
                run.Scenes = scenes;

                // Same leader scene and still running: leave it alone rather than restart it.
                if (startIndex == run.SceneIndex && run.Orchestrator.IsRunning)
                {
                    return;
                }

                run.SceneIndex = startIndex;

                run.Orchestrator.Start(playlist, startIndex, transition: TransitionPolicies.ForArrival(this.Settings, SceneArrival.GoToScene));

                this.OnPresentationSceneChanged();

                return;
            }

            this.StopPresentationPlaylist();

            if (fromScripting)
            {
                // Stopped after the presentation run is cleared, and only for a take; its state
                // was captured before this call.
                this.StopViewerPlaylist();
            }

            var orchestrator = new PlaylistOrchestrator(this.PresentationHost)
            {
                AutoPlay = true,
                RunState = runState,
                StageAhead = OblaRoContext.AppSettings.Designations.PrefetchDesignationMedia,
                StageDelay = OblaRoContext.AppSettings.Designations.PrefetchDelay,
                CanSceneEntranceRun = () => TransitionPolicies.Decide(this.Settings, TransitionOccasion.SceneEntrance).Runs
            };

            var newScenes = this.GetScenes(script);

            startIndex = ScriptScenes.GroupLeaderIndex(newScenes, startIndex);

            var newRun = new PlaylistRun(newScenes)
            {
                Orchestrator = orchestrator,
                Script = script,
                Host = this.PresentationHost,
                Options = options,
                SceneIndex = startIndex
            };

            // Assigned before the notification and `Start` for the same reason as the viewer run:
            // listeners must already see the new run.
            _presentationRun = newRun;

            orchestrator.SceneChanged += this.Orchestrator_SceneChanged;
            orchestrator.HoldChanged += this.Orchestrator_HoldChanged;
            orchestrator.SceneHeld += this.Orchestrator_SceneHeld;
            orchestrator.Completed += this.Orchestrator_Completed;

            this.WatchScript(newRun);

            this.OnPresentationSceneChanged();

            orchestrator.Start(playlist, startIndex, entering, startPosition, playOnReady, TransitionPolicies.ForArrival(this.Settings, SceneArrival.NewRun));
        }

        public void StopPresentationPlaylist()
        {
            if (_presentationRun is { } run)
            {
                _presentationRun = null;

                this.UnwatchScript(run);

                run.Orchestrator.SceneChanged -= this.Orchestrator_SceneChanged;
                run.Orchestrator.HoldChanged -= this.Orchestrator_HoldChanged;
                run.Orchestrator.SceneHeld -= this.Orchestrator_SceneHeld;
                run.Orchestrator.Completed -= this.Orchestrator_Completed;

                run.Orchestrator.Stop();
                run.Orchestrator.Dispose();

                this.OnPresentationSceneChanged();
            }
        }

        /// <summary>
        /// The playlist the viewer window's own run is playing right now, with where it was - the
        /// take command's input. False when there is no such run, or it is driving the
        /// presentation output.
        /// </summary>
        public bool TryGetViewerPlaylist([NotNullWhen(true)] out Playlist? playlist, [NotNullWhen(true)] out IScriptRecord? script, out int sceneIndex)
        {
            // A viewer run that already drives the presentation host is on the output, so there is
            // nothing to take.
            if (_viewerRun is { } run && run.Host != this.PresentationHost)
            {
                playlist = run.Orchestrator.Playlist;
                script = run.Script;
                sceneIndex = run.SceneIndex;

                return true;
            }

            playlist = null;
            script = null;
            sceneIndex = -1;

            return false;
        }

        /// <summary>
        /// Starts the viewer window's own playlist run on the presentation output - the take:
        /// the same playlist and scene the operator had in the window, entering where the window
        /// run stood and carrying its run state with it. False when no run was playing in the
        /// window.
        /// </summary>
        public async Task<bool> TransferViewerPlaylistToPresentation()
        {
            // The second test only rebinds `_viewerRun` to a non-null local; the first already
            // implies it.
            if (!this.TryGetViewerPlaylist(out var playlist, out var script, out var sceneIndex) ||
                _viewerRun is not { } viewerRun)
            {
                return false;
            }

            // Captured before `StartPresentationRun`. That call sees the same playlist as a take
            // from scripting and stops and disposes the viewer run whose orchestrator this capture
            // reads.
            var (entering, position) = await this.CaptureRunState(viewerRun);

            // whether the handed-over playlist plays or waits for its play order follows whether
            // the window was playing
            var playing = ViewerPublishPolicies.IsPlaying(viewerRun.Host.State.Clocks);

            // -1 is clamped to the first entry.
            this.StartPresentationRun(playlist, script, Math.Max(0, sceneIndex), options: null, entering, position, viewerRun.Orchestrator.RunState, ViewerPublishPolicies.RunPlaysOnArrival(playing));

            return true;
        }

        /// <summary>
        /// Reverses a publish: hands the presentation output's running playlist back to the
        /// viewer window - the same scene, the same place.
        /// <para>
        /// Without such a run the composition on the presentation output, stripped of its
        /// transition layers, is attached to the viewer window as an undoable action.
        /// </para>
        /// False when there was nothing on the output to send back.
        /// </summary>
        public async Task<bool> TryReversePublish()
        {
            // When the presentation run is the window's own run, there is nothing to hand back.
            if (this.PresentationHostRun is { } run && run.Host != this.Viewer.ContentHost)
            {
                // the reverse direction of the transfer above: hand over where the presentation
                // output was standing
                var (entering, position) = await this.CaptureRunState(run);

                this.StartViewerPlaylist(run.Orchestrator.Playlist, run.Script, Math.Max(0, run.SceneIndex), run.Options, entering, position, run.Orchestrator.RunState, arrival: SceneArrival.SameScene);

                return true;
            }

            // Transition layers are stripped so the window does not take over the output's
            // in-flight transition.
            var previous = SceneTransitions.WithoutTransitionLayers(this.PresentationHost.State.Composition);

            if (previous == Composition.Empty)
            {
                return false;
            }

            // No viewer run is left driving the window over the composition attached next.
            this.StopViewerPlaylist();

            var host = this.Viewer.ContentHost;

            // what the window showed before the attach, for the undo
            var exiting = host.State.Composition;

            host.Attach(previous);

            this.Viewer.AddUndoAction(exiting, previous, host, new UserAction("Reverse Publish"));

            return true;
        }

        public void MovePresentationScene(bool next)
        {
            if (this.PresentationHostRun is { } run)
            {
                this.MoveScene(run, next);
            }
        }

        #region Per-window scene playlists

        /// <summary>
        /// True when some run is driving <paramref name="host"/> - the viewer window's preview or
        /// the presentation window's transmission.
        /// </summary>
        public bool HasScenePlaylist(IPresentationHost host) => this.FindRun(host) is not null;

        /// <summary>
        /// Moves the scene driving <paramref name="host"/> by one.
        /// </summary>
        public bool TryMoveScene(IPresentationHost host, bool next)
        {
            if (this.FindRun(host) is not { } run)
            {
                return false;
            }

            this.MoveScene(run, next);

            return true;
        }

        public bool TryGetScenePlaylist(IPresentationHost host, [NotNullWhen(true)] out IScriptRecord? script)
        {
            script = this.FindRun(host)?.Script;

            return script is not null;
        }

        /// <summary>
        /// Goes to <paramref name="sceneIndex"/> of the run driving <paramref name="host"/> - the
        /// leader of its group - entering it as a go-to-scene.
        /// </summary>
        public bool TryShowScene(IPresentationHost host, int sceneIndex)
        {
            // Negative indices are rejected before the run is looked up.
            if (sceneIndex < 0 || this.FindRun(host) is not { } run)
            {
                return false;
            }

            var orchestrator = run.Orchestrator;

            orchestrator.Start(orchestrator.Playlist,
                ScriptScenes.GroupLeaderIndex(run.Scenes, sceneIndex),
                transition: TransitionPolicies.ForArrival(this.Settings, SceneArrival.GoToScene));

            return true;
        }

        /// <summary>
        /// Moves the position of the scene driving <paramref name="host"/> by a time delta,
        /// carrying out of the scene into its neighbours when it runs off either end.
        /// <paramref name="resume"/> keeps the clocks rolling; false rests them at the landing
        /// position - a manual seek.
        /// </summary>
        public bool TryCueStep(IPresentationHost host, TimeSpan delta, bool resume)
        {
            // The current scene's clock is needed to know where the step starts from.
            if (this.FindRun(host) is not { } run || !run.Orchestrator.TryGetCurrentScene(out var current, out var positionAt))
            {
                return false;
            }

            var index = run.SceneIndex;

            // The index is validated before it indexes `Scenes`; a run with SceneIndex -1 cannot
            // step.
            if (index < 0 || index >= run.Scenes.Count)
            {
                return false;
            }

            // Position relative to the scene clock's start. Example: a clock beginning at 10 s
            // with position 14 s gives 4 s elapsed.
            var elapsed = positionAt - SceneTransitions.GetClockBegin(current.Clock);

            if (!ScriptScenes.StepAcrossScenes(run.Scenes, index, elapsed, delta, out var targetIndex, out var offset))
            {
                return false;
            }

            // a step that lands inside a group enters the group at its leader, from the top
            var entry = ScriptScenes.GroupLeaderIndex(run.Scenes, targetIndex);

            if (entry != targetIndex)
            {
                targetIndex = entry;
                offset = TimeSpan.Zero;
            }

            // a text-only scene has no time range of its own to start from
            var target = run.Scenes[targetIndex];

            // Example: a scene whose time range begins at 20 s, with offset 3 s, starts at 23 s; a
            // text-only target starts at 3 s.
            var position = (ScriptScenes.IsTextOnly(target)
                ? TimeSpan.Zero
                : target.TimeRange.Begin) + offset;

            // The index is updated before `Start`, so notifications raised by `Start` see the new
            // scene.
            run.SceneIndex = targetIndex;

            run.Orchestrator.Start(run.Orchestrator.Playlist, targetIndex, startPosition: position, playOnReady: resume);

            if (run == this.PresentationHostRun)
            {
                this.OnPresentationSceneChanged();
            }

            return true;
        }

        public Task<bool> TryLinkMedia(IPresentationHost host, IMediaRecord record, ICaseContext caseContext, IUndoService undoService, UserAction action)
            => this.TryLinkMedia(host, record, caseContext, undoService, action, TransitionOccasion.LinkedMediaShowHide);

        public Task<bool> TryPageLinkedMedia(IPresentationHost host, IMediaRecord record, ICaseContext caseContext, IUndoService undoService, UserAction action)
            => this.TryLinkMedia(host, record, caseContext, undoService, action, TransitionOccasion.LinkedPanePaging);

        private async Task<bool> TryLinkMedia(IPresentationHost host, IMediaRecord record, ICaseContext caseContext, IUndoService undoService, UserAction action,
            TransitionOccasion occasion)
        {
            if (!this.TryGetLinkIntervention(host, out var run, out var currentScene, out var position))
            {
                return false;
            }

            // the first set the record resolves to names the media to link
            var set = (await MediaRecordSet.Create(record, caseContext.Repository)).FirstOrDefault();

            // Accepted only as a child media record that is a `Page` or a `Treatment`, or
            // otherwise a linkable audiovisual target. An empty set yields null and is rejected
            // here.
            if (set?.MediaRecord is not IChildMediaRecord linked || linked is not Page and not Treatment && !Link.IsLinkableAudiovisualTarget(linked))
            {
                return false;
            }

            // split screen as the run asks for it, otherwise as already shown on the output,
            // otherwise as the designation settings say
            var linkState = run.Host.State;

            // `??` binds looser than `||`, so this reads as override ?? (shown || settings). An
            // explicit false in the run state wins over both the shown split screen and the
            // settings; only a null override falls through to them.
            var isSplitScreen = SceneOverrides.From(run.Orchestrator.RunState).LinkSplitScreen
                ?? PresentationSceneReader.FindShownLinkedContainers(linkState.Composition, linkState.Clocks).Any(PresentationSceneReader.IsSplitScreenLinkedContainer)
                || OblaRoContext.AppSettings.Designations.UseSplitScreenForDynamicLinks;

            // Fresh linked media enters with the video and the transcript shown, from its start.
            var carry = new LinkedMediaCarry(linked, isSplitScreen);

            var turnedPane = default(int?);

            // Paging replaces the carry with the turned page. The non-null `turnedPane` then
            // selects the pane-turn transition instead of a media-change one.
            if (occasion == TransitionOccasion.LinkedPanePaging)
            {
                // a page turn starts from the linked media that is on screen now
                (carry, turnedPane) = LinkedSetPaging.TurnPage(
                    await PresentationSceneReader.CaptureLinkedMediaCarry(linkState.Composition, linkState.Clocks, caseContext.Repository),
                    PresentationSceneReader.GetActiveLinkedPaneIndex(linkState),
                    linked,
                    isSplitScreen,
                    isBlanked: !linkState.Composition.Root.IsVisible);
            }

            return await this.InterveneLinkedMedia(run, currentScene, position, carry, undoService, action, occasion, turnedPane);
        }

        public Task<bool> TryClearLinkedMedia(IPresentationHost host, IUndoService undoService, UserAction action)
        {
            return this.TryGetLinkIntervention(host, out var run, out var currentScene, out var position)
                ? this.InterveneLinkedMedia(run, currentScene, position, carry: null, undoService, action, TransitionOccasion.LinkedMediaShowHide)
                : Task.FromResult(false);
        }

        /// <summary>
        /// What <paramref name="host"/>'s running scene currently asks the run for - empty for
        /// a host with no run. Operator intent, not shown pixels.
        /// </summary>
        public SceneOverrides GetSceneOverrides(IPresentationHost host) => SceneOverrides.From(this.FindRun(host)?.Orchestrator.RunState);

        /// <summary>
        /// Sets what the run driving <paramref name="host"/> asks its scenes for. False when no
        /// run drives the host.
        /// </summary>
        public bool TrySetSceneOverrides(IPresentationHost host, SceneOverrides overrides)
        {
            if (this.FindRun(host) is not { } run)
            {
                return false;
            }

            // Empty overrides are stored as null; `SceneOverrides.From` reads null back as empty.
            run.Orchestrator.RunState = overrides.IsEmpty ? null : overrides;

            return true;
        }

        public bool TryGetCurrentSceneRecord(IPresentationHost host, [NotNullWhen(true)] out ISceneRecord? scene)
        {
            var run = this.FindRun(host);
            scene = run is not null && run.SceneIndex >= 0 && run.SceneIndex < run.Scenes.Count
                ? run.Scenes[run.SceneIndex]
                : null;

            return scene != null;
        }

        public bool TryGetSceneRun(IPresentationHost host, [NotNullWhen(true)] out IReadOnlyList<ISceneRecord>? scenes, out int sceneIndex, out bool isRunning)
        {
            var run = this.FindRun(host);

            if (run is null)
            {
                scenes = null;
                sceneIndex = -1;
                isRunning = false;

                return false;
            }

            scenes = run.Scenes;
            sceneIndex = run.SceneIndex;
            isRunning = run.Orchestrator.IsRunning;

            return true;
        }

        private bool TryGetLinkIntervention(IPresentationHost host, [NotNullWhen(true)] out PlaylistRun? run,
            [NotNullWhen(true)] out PlaylistScene? currentScene, out TimeSpan position)
        {
            currentScene = null;
            position = default;

            run = this.FindRun(host);

            if (run is null || !run.Orchestrator.TryGetCurrentScene(out currentScene, out position))
            {
                // Both outs are reset on failure, so callers never see a run paired with a false
                // result.
                run = null;

                return false;
            }

            var sceneIndex = run.SceneIndex;

            // `InterveneLinkedMedia` indexes both the playlist entries and the scenes with this
            // index, so it must fit both. Only scenes attached to a `Designation` accept linked
            // media.
            if (sceneIndex < 0 || sceneIndex >= run.Orchestrator.Playlist.Entries.Length || sceneIndex >= run.Scenes.Count ||
                run.Scenes[sceneIndex].Attachment is not Designation)
            {
                run = null;
                currentScene = null;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Recomposes the run's current scene with <paramref name="carry"/>, arms the live
        /// transition on the run's host and adopts the result, with an undo step back to the
        /// scene as it was.
        /// </summary>
        private async Task<bool> InterveneLinkedMedia(PlaylistRun run, PlaylistScene currentScene, TimeSpan position, LinkedMediaCarry? carry,
            IUndoService undoService, UserAction action, TransitionOccasion occasion, int? turnedPane = default)
        {
            var orchestrator = run.Orchestrator;

            var sceneIndex = run.SceneIndex;

            // the composition the host is showing on air, read before the scene is recomposed
            var shownState = run.Host.State;
            // Read before recomposing: the live transition starts from this on-air composition,
            // and undo restores it.
            var current = shownState.Composition;

            // a driver video the output has hidden stays hidden in the recomposed scene
            var driverVideo = FindDriverVideo(current);
            // Visibility is read from the on-air composition, not from the run's intent.
            var wasVideoHidden = driverVideo is not null && !driverVideo.IsVisible;

            var composed = await orchestrator.Playlist.Entries[sceneIndex].ComposeScene(
                new SceneComposeContext { LinkedMedia = carry, LinkedMediaFrom = position, RunState = orchestrator.RunState }, CancellationToken.None);

            var next = composed.Composition;

            // An empty recomposition changes nothing on air and records no undo.
            if (next == Composition.Empty)
            {
                return false;
            }

            // If hiding cannot be applied, the recomposed video stays visible as composed.
            if (wasVideoHidden && FindDriverVideo(next) is { } nextVideo &&
                nextVideo.IsVisible &&
                this.Composer.TryApply(next, new SetVisualVisibilityCommand(nextVideo.Id, false), out var frozen))
            {
                next = frozen;
            }

            // `composed` keeps the possibly re-hidden composition without transition layers; the
            // step's composition is only what gets adopted now.
            composed = composed with { Composition = next };

            var previous = currentScene with { Composition = current };

            // a page turn takes the pane's paging transition; any other intervention is a
            // change of linked media
            var step = turnedPane is { } pane
                ? LiveTransitions.WithLinkedPaneTurn(next, TransitionPolicies.Decide(this.Settings, occasion), current, shownState.Clocks, pane)
                : LiveTransitions.WithLinkedMediaChange(next, this.Settings, occasion, current, shownState.Clocks);

            // Armed on the host before the scene is adopted, so the adoption that follows plays
            // through the armed transition.
            step.Arm(run.Host);

            if (!orchestrator.AdoptScene(composed with { Composition = step.Composition }))
            {
                return false;
            }

            // Redo adopts `composed`, the scene without the transition step's layers, so redoing
            // does not replay the live transition. The undo step is recorded only after the
            // adoption succeeded.
            undoService.AddAction(() => orchestrator.AdoptScene(previous), () => orchestrator.AdoptScene(composed), action);

            return true;
        }

        private static Visual? FindDriverVideo(Composition composition)
        {
            // A composition without a clock driver key has no driver video.
            return composition.MediaClockDriver is { } driverKey
                ? composition.Root.FindFirstVisual(v => v.Key == driverKey)
                : null;
        }

        #endregion
        #endregion
    }
}

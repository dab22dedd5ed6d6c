/*
 * Handles two jobs for the presentation context: recomposing the scene of a live playlist run for
 * a designation, and switching the presentation mode. The refresh re-checks the run after each
 * await and drops results that no longer apply. It then either swaps the new scene into the
 * running orchestrator or restarts the orchestrator at the same scene. A mode change updates the
 * viewer background and the first-time UI settings, then runs the handler for the new mode. It
 * always ends by notifying listeners, the viewer and every display.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Presentation
{
    /// <summary>
    /// Provides a context for presenting visual cues within a presentation layout and viewer environment.
    /// </summary>
    public partial class PresentationContext : CanvasViewModelContext, IPresentationContext
    {
        /// <summary>
        /// Recomposes the current playlist scene of a live run for the given designation.
        /// </summary>
        /// <returns><see langword="false"/> if the orchestrator refused the recomposed scene; otherwise <see langword="true"/>.</returns>
        private async Task<bool> RefreshShownDesignationAsync(
            PlaylistRun run,
            Designation designation,
            Composition current,
            ShownDesignationWatcher watcher,
            string signature)
        {
            // The orchestrator and scene index are read before the first await, so later checks
            // can tell whether the run moved to another scene in the meantime.
            var orchestrator = run.Orchestrator;
            var sceneIndex = run.SceneIndex;

            var (captured, resumeAt) = await CaptureRunState(run);
            // These early exits return true because nothing was refused: with no captured state, a
            // run that is no longer live, or an index past the playlist end, there is nothing to
            // refresh.
            if (captured is null || !IsLive(run) || sceneIndex >= orchestrator.Playlist.Entries.Length)
            {
                return true;
            }

            var composeContext = ShownDesignationRefresh.ForRefresh(captured, designation);
            // Composition is not cancellable here, so a stale result is caught by the checks that
            // follow.
            var scene = await orchestrator.Playlist.Entries[sceneIndex].ComposeScene(composeContext, CancellationToken.None);
            var composition = scene.Composition;
            // These are rechecked after the await. For example, if the run was on scene 2 and
            // moved to scene 3 while composing, the composed scene is dropped.
            if (composition == Composition.Empty || !IsLive(run) || run.SceneIndex != sceneIndex)
            {
                return true;
            }

            // With the orchestrator running on the same media clock driver, the scene is swapped
            // in place without a restart. A refusal here is the only case that returns false.
            if (orchestrator.IsRunning && current.MediaClockDriver == composition.MediaClockDriver)
            {
                if (!orchestrator.AdoptScene(scene))
                {
                    return false;
                }
            }
            else
            {
                var clocks = ((ICompositionHost)run.Host).State.Clocks;
                // The restart keeps the play state: the primary media clock is used if present,
                // otherwise the cue clock, otherwise false. A paused primary clock gives false
                // even when a cue clock is running.
                var wasRunning = clocks.PrimaryMedia?.IsRunning ?? clocks.Cue?.IsRunning ?? false;
                orchestrator.Start(orchestrator.Playlist, sceneIndex, composeContext, resumeAt, wasRunning, null);
                // The scene-changed notification is raised only for the run that hosts the
                // presentation.
                if (ReferenceEquals(run, PresentationHostRun))
                {
                    OnPresentationSceneChanged();
                }
            }

            // The signature is recorded only after the scene was adopted or restarted, not on any
            // early exit.
            watcher.ComposedSignature = signature;
            return true;
        }

        /// <summary>
        /// Sets the presentation mode and updates the viewer, the displays and the rest of the application.
        /// </summary>
        public async Task SetPresentationMode(PresentationMode mode, bool doNotAddUndoActions)
        {
            PresentationMode previousMode = default;
            // Setting the mode it already has returns here, so no handler, log entry or
            // notification runs.
            if (!Notifier.SetProperty(ref _mode, mode, ref previousMode, true))
            {
                return;
            }

            var wasOnAir = previousMode == PresentationMode.OnAir;
            var wasOffAir = previousMode == PresentationMode.OffAir;

            ViewerHost.ShowsPresentationBackground = Settings.Background.ViewerMode.ShowsInViewer(mode);

            // When leaving NotPresenting, the toolbar and status bar visibility are restored from
            // settings. The target notebook is ensured only if the case can be held, and that hold
            // is released afterwards.
            if (previousMode == PresentationMode.NotPresenting)
            {
                IsToolbarVisible = Settings.PresentationToolbarSettings.IsVisible;
                IsStatusVisible = Settings.StatusBarSettings.IsVisible;

                if (Settings.AutoAddPresentedMediaToTargetNotebook && Case.TryHold(out var caseContext))
                {
                    using (caseContext)
                    {
                        await GetOrAddTargetNotebook(caseContext);
                    }
                }
            }

            try
            {
                // Mode is re-read under the lock because the awaits above may have let another
                // change land. The handlers and the finally block then use this latest value.
                using (TimedLocker.Lock(SyncLock))
                {
                    mode = Mode;
                }

                // A value outside these three cases runs no handler but still reaches the finally
                // block.
                switch (mode)
                {
                    case PresentationMode.NotPresenting:
                        await OnPresentationModeChangingToNotPresenting(wasOnAir);
                        return;
                    case PresentationMode.OffAir:
                        await OnPresentationModeChangingToOffAir(wasOnAir, doNotAddUndoActions);
                        return;
                    case PresentationMode.OnAir:
                        await OnPresentationModeChangingToOnAir(wasOffAir, doNotAddUndoActions);
                        return;
                }
            }
            finally
            {
                // Because this is a finally block, the notifications run even if a handler throws.
                // They run in order: the change hook, the log entry, the message, the viewer and
                // displays, then the property change events.
                await OnPresentationModeChanged(mode, previousMode);

                Log.Info($"Presentation mode changed from {previousMode} to {mode}.", LogAspect.Presentation);

                await AppMessenger.SendAsync(new PresentationModeChangedMessage(mode, previousMode));

                Viewer.SetPresentationMode(mode);
                foreach (var display in Displays)
                {
                    display.SetPresentationMode(mode);
                }

                // This call is not awaited; any fault it raises is logged under the display
                // aspect.
                EnsureDisplaySelection().HandleFaulted(LogAspect.Display);
                ApplyViewerBackgroundPolicy();

                OnPropertyChanged(nameof(IsPresenting));
                OnPropertyChanged(nameof(IsPresentingOnAir));
                OnPropertyChanged(nameof(IsPresentingOffAir));
                OnPropertyChanged(nameof(Mode));
            }
        }
    }

    /// <summary>
    /// Represents the view model of a single presentation display.
    /// </summary>
    [ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(IPresentationDisplayViewModel) })]
    public class PresentationDisplayViewModel(IDisplay target, IKeyHookService keyHookService, IPresentationContext presentationContext)
        : PresentationDisplayViewModelBase(target, keyHookService, presentationContext), IPresentationDisplayViewModel
    {
    }
}

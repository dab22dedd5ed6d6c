/*
 * Lets the user pan and zoom the timeline band of a running timeline playlist, with undo support,
 * and rebuilds a run's scene state so it can be composed again where it stands. It also reacts to
 * presentation-host state changes, media-record changes and app messages. Every band change writes
 * the visible range into the run's `SceneOverrides`, composes a new band onto the composition last
 * attached to the host, and attaches the result with clocks preserved. Undo entries hold both the
 * range and the exact composition, so undoing reattaches a stored composition rather than
 * composing again. Presented media feed the `History` list and, if the setting is on, a target
 * notebook that is created at most once for concurrent callers.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Graphics.Composition;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.ViewModels.Presentation;

public partial class PresentationContext : CanvasViewModelContext, IPresentationContext
{
    /// <summary>
    /// Called for each step of a drag and once more with `isFinal` set. The first step records
    /// where the drag began, and later steps pan from the current range. The final call clears that
    /// origin and adds one undo action covering the whole gesture. Returns false when the host has
    /// no timeline run, when a final call arrives without an earlier step, or when there is nothing
    /// to undo.
    /// </summary>
    public bool TryPanTimelineBand(IPresentationHost host, float deltaX, bool isFinal, IUndoService? undoService, UserAction action)
    {
        if (!TryGetTimelineRun(host, out var run, out var script, out var scene))
            return false;

        var current = GetTimelineVisibleRange(run, script);

        if (!isFinal)
        {
            // `??=` keeps the origin from the first step, so later steps don't move it and the
            // undo spans the entire drag.
            run.TimelinePanOrigin ??= (run.TimelineBandAttached ?? run.Host.State.Composition!, current);
            // A zero delta still counts as handled, but nothing is recomposed.
            if (deltaX == 0)
                return true;
            return SetTimelineVisibleRange(run, script, scene, TimelineBandComposer.Pan(current, deltaX)) is not null;
        }
        else
        {
            if (run.TimelinePanOrigin is not { } origin)
                return false;

            run.TimelinePanOrigin = null;

            var attached = run.TimelineBandAttached;
            // No undo entry is made when the drag ends where it began, for example after dragging
            // right and then back by the same amount.
            if (attached is null || origin.Range == current)
                return false;

            // Undo restores the range and composition from the start of the drag. Redo restores
            // the ones captured at its end.
            undoService?.AddAction(
                () => RestoreTimelineVisibleRange(run, origin.Range, origin.Composition),
                () => RestoreTimelineVisibleRange(run, current, attached),
                action);
            return true;
        }
    }

    /// <summary>
    /// Each zoom step tries to merge into the last undo action of the same action type, so a quick
    /// run of wheel steps undoes as one. Otherwise it adds a new action. Returns false when zooming
    /// leaves the range unchanged or no band could be attached.
    /// </summary>
    public bool TryZoomTimelineBand(IPresentationHost host, float direction, float anchorX, IUndoService undoService, UserAction action)
    {
        if (!TryGetTimelineRun(host, out var run, out var script, out var scene))
            return false;

        var current = GetTimelineVisibleRange(run, script);
        var zoomed = TimelineBandComposer.Zoom(current, direction, anchorX);
        if (zoomed == current)
            return false;

        // Read before `SetTimelineVisibleRange`, because that call replaces `TimelineBandAttached`
        // with the new composition.
        var detached = run.TimelineBandAttached ?? run.Host.State.Composition!;
        var attached = SetTimelineVisibleRange(run, script, scene, zoomed);
        if (attached is null)
            return false;

        if (!undoService.TryAppendToLastAction(
            () => RestoreTimelineVisibleRange(run, current, detached),
            () => RestoreTimelineVisibleRange(run, zoomed, attached),
            action.Type))
        {
            undoService.AddAction(
                () => RestoreTimelineVisibleRange(run, current, detached),
                () => RestoreTimelineVisibleRange(run, zoomed, attached),
                action);
        }

        return true;
    }

    /// <summary>
    /// Succeeds only when the host has a run whose script is a `TimelineScript` and whose
    /// `SceneIndex` points inside `Scenes` at a `TimelineScene`. For example, `SceneIndex` -1
    /// leaves `scene` null and returns false. `NotNullWhen` lets callers use all three outputs
    /// without null checks.
    /// </summary>
    private bool TryGetTimelineRun(IPresentationHost host, [NotNullWhen(true)] out PlaylistRun? run, [NotNullWhen(true)] out TimelineScript? script, [NotNullWhen(true)] out TimelineScene? scene)
    {
        run = FindRun(host);
        script = run?.Script as TimelineScript;
        scene = run is not null && run.SceneIndex >= 0 && run.SceneIndex < run.Scenes.Count
            ? run.Scenes[run.SceneIndex] as TimelineScene : null;
        return run is not null && script is not null && scene is not null;
    }

    /// <summary>
    /// A stored override wins. Without one, the default range is derived from the script's entries
    /// relative to `DateTime.Now`, so it can differ between calls.
    /// </summary>
    private static DateTimeRange GetTimelineVisibleRange(PlaylistRun run, TimelineScript script) =>
        SceneOverrides.From(run.Orchestrator.RunState).TimelineVisibleRange
            ?? TimelineBandComposer.GetDefaultVisibleRange(TimelineBandComposer.GetEntries(script), DateTime.Now);

    /// <summary>
    /// The range is stored in the run's overrides even when `AttachTimelineBand` then returns null.
    /// Overrides that end up empty are stored as null run state.
    /// </summary>
    private Composition? SetTimelineVisibleRange(PlaylistRun run, TimelineScript script, TimelineScene scene, DateTimeRange range)
    {
        var overrides = SceneOverrides.From(run.Orchestrator.RunState) with { TimelineVisibleRange = range };
        run.Orchestrator.RunState = overrides.IsEmpty ? null : overrides;
        return AttachTimelineBand(run, script, scene);
    }

    /// <summary>
    /// Used only by undo and redo. It does nothing once the run is no longer live, and it
    /// reattaches the given composition as-is instead of composing the band again.
    /// </summary>
    private void RestoreTimelineVisibleRange(PlaylistRun run, DateTimeRange range, Composition composition)
    {
        if (!IsLive(run))
            return;

        var overrides = SceneOverrides.From(run.Orchestrator.RunState) with { TimelineVisibleRange = range };
        run.Orchestrator.RunState = overrides.IsEmpty ? null : overrides;
        run.TimelineBandAttached = composition;
        run.Host.Attach(composition, AttachMode.PreserveClocks);
    }

    /// <summary>
    /// Builds on the last band composition, or on the host's current composition if none exists
    /// yet. It returns null unless that composition's root already has a timeline-band child, so a
    /// band is never added where none was shown. `WithBand` swaps the new band into the root, and
    /// `PreserveClocks` keeps playback timing across the reattach.
    /// </summary>
    private Composition? AttachTimelineBand(PlaylistRun run, TimelineScript script, TimelineScene scene)
    {
        var combOnto = run.TimelineBandAttached ?? run.Host.State.Composition;
        if (combOnto is null || combOnto == Composition.Empty || !combOnto.Root.Children.Any(c => c.IsTimelineBand()))
            return null;

        // The compose context carries the run state, which now holds the visible range just set.
        var band = Composer.ComposeTimelineBand(script, scene.DatabaseId, new SceneComposeContext { RunState = run.Orchestrator.RunState });
        var combined = combOnto with { Root = TimelineBandComposer.WithBand(combOnto.Root, band) };
        run.TimelineBandAttached = combined;
        run.Host.Attach(combined, AttachMode.PreserveClocks);
        return combined;
    }

    /// <summary>
    /// Falls back to the initial context with no start position when the case can't be held or
    /// reading fails. Cancellation and disposal are ignored silently, and other failures are
    /// logged. The read context is disposed before the case context.
    /// </summary>
    private async Task<(SceneComposeContext Context, TimeSpan? Start)> CaptureRunState(PlaylistRun run)
    {
        var state = SceneComposeContext.Initial;
        TimeSpan? start = null;

        try
        {
            if (Case.TryHold(out var caseContext))
            {
                using (caseContext)
                using (var repoReadCtx = await caseContext.Repository.OpenRead())
                    (state, start) = await GetRunState(run, repoReadCtx);
            }
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
        catch (ObjectDisposedException)
        {
            // ignore
        }
        catch (Exception ex)
        {
            LogE(ex, $"Failed to get run state for run {run.Script.AutoId} at {run.CurrentSceneRunStartTime}");
        }

        return (state, start);
    }

    /// <summary>
    /// How the run's current scene stands, for composing it again where it is: the linked media
    /// it shows, the run's overrides, and the position on the scene's clock to resume at. Also
    /// records where the current scene's run began. A run without a current scene gives only its
    /// overrides and no position.
    /// </summary>
    private async Task<(SceneComposeContext Context, TimeSpan? Start)> GetRunState(PlaylistRun run, IRepositoryReadContext repo)
    {
        var orchestrator = run.Orchestrator;
        if (!orchestrator.TryGetCurrentScene(out var current, out var position))
        {
            run.CurrentSceneRunStartTime = null;
            return (SceneComposeContext.Initial with { RunState = orchestrator.RunState }, null);
        }

        // Stored on the run, so the log message in `CaptureRunState` can report it if reading
        // fails.
        run.CurrentSceneRunStartTime = SceneTransitions.GetClockBegin(current.Clock);

        // The linked document shown last wins, as it is the one on top.
        var state = run.Host.State;
        LinkedMediaCarry? carry = null;
        // Every link in this chain must hold: the last shown linked container, its display info
        // with a non-blank `MediaId`, and a first repository match that is an `IChildMediaRecord`.
        // If any step fails, `carry` stays null.
        if (PresentationSceneReader.FindShownLinkedContainers(state.Composition, state.Clocks).LastOrDefault() is { } container
            && state.Composition.ItemDisplayInfo.TryGetValue(container.Id, out var info)
            && !string.IsNullOrWhiteSpace(info.MediaId)
            && (await repo.FindByMediaId(info.MediaId, new FindMediaOptions(RecordRange.First))).FirstOrDefault() is IChildMediaRecord linked)
        {
            carry = new LinkedMediaCarry(
                linked,
                PresentationSceneReader.IsSplitScreenLinkedContainer(container),
                PresentationSceneReader.IsLinkedWithVideoHidden(state.Composition, container));
        }

        // The resume position applies to linked media only when some was found. Overrides are
        // passed through either way.
        var context = new SceneComposeContext
        {
            LinkedMedia = carry,
            LinkedMediaFrom = carry is null ? null : position,
            RunState = orchestrator.RunState
        };

        return (context, position);
    }

    private void OnPresentationSceneChanged()
    {
        PresentationSceneChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Handles presentation content first. On-air records, meaning those referred to by a
    /// `DesignationScene`, take the presentation off air and may open the dashboard after a 500 ms
    /// delay. Otherwise the dashboard is closed unless a script canvas is active. The presented
    /// records then feed `History` and the target notebook. Any content not showing a script canvas
    /// also prefetches adjacent siblings.
    /// </summary>
    private async Task OnMediaRecordsChanged(ICanvasList content)
    {
        var records = content.DescendantMediaRecords;

        var isOnAirRecord = records.Any(m => m.ReferringRecord is DesignationScene);

        if (content == PresentationContent)
        {
            if (isOnAirRecord)
            {
                if (IsPresentingOnAir)
                    await SetPresentationMode(PresentationMode.OffAir);

                if (OblaRoContext.AppSettings.Designations.AutoOpenDashboardWhenPresenting)
                {
                    await Task.Delay(500);
                    await SetDashboardVisible(true);
                }
            }
            else
            {
                if (PresentationContent.ActiveCanvas is not ScriptCanvas)
                    SetDashboardVisible(false).HandleFaulted(LogAspect.Presentation | LogAspect.User);
            }

            var presentedRecordList = new List<IMediaRecord>();

            foreach (var record in records)
            {
                // A link contributes its attachment, not itself. Records with no referring record
                // are skipped.
                if (record.ReferringRecord is Link link)
                {
                    var attachment = link.Attachment;
                    if (attachment is not null)
                        presentedRecordList.Add(attachment);
                }
                else if (record.ReferringRecord is not null)
                {
                    presentedRecordList.Add(record.ReferringRecord);
                }
            }

            if (presentedRecordList.Count > 0)
            {
                var presentedRecords = presentedRecordList.AsReadOnlyArray();
                // Skipped while browsing history (`HistoryIndex >= 0`) or when the tail of
                // `History` already equals this set. For example, if `History` ends with [A, B]
                // and [A, B] is presented again, nothing is added.
                if (HistoryIndex < 0 && !History.ReadOnly.Reverse().Take(presentedRecords.Count).Reverse().ToReadOnly().IsSequenceEquivalent(presentedRecords))
                    History.AddRange(presentedRecords);

                if (Settings?.AutoAddPresentedMediaToTargetNotebook ?? false)
                    await AddToTargetNotebook(presentedRecords);
            }
        }

        if (content.ActiveCanvas is not ScriptCanvas)
        {
            var mediaRecords = records.SelectToReadOnlyWhereNotNull(r => r.ReferringRecord);
            await PrefetchAdjacentSiblings(mediaRecords);
        }
    }

    /// <summary>
    /// Runs only with `HasFeature_Obsidian` and a non-null composition. The composition is bound
    /// first. Designation content is then compared once per distinct composition, and finally
    /// presented media are recorded. Slow work goes to the thread pool, and faults are logged.
    /// </summary>
    private void HandlePresentationHostStateChanged(object? sender, EventArgs e)
    {
        if (!Globals.HasFeature_Obsidian)
            return;

        var state = PresentationHost.State;

        var composition = state.Composition;
        if (composition is null)
            return;

        OnHostCompositionChanged(PresentationHost, _presentationShown, ref _presentationBoundComposition);

        // Host state changes that keep the same composition skip the designation comparison, so
        // edges are reported only once per composition.
        if (composition != _depoCheckedComposition)
        {
            _depoCheckedComposition = composition;

            var depo = OnAirPolicies.ReadDesignationContent(composition);
            var edges = OnAirPolicies.CompareDesignationContent(_presentedDesignationContent, depo);
            // Stored before the edges are handled, so the next comparison is made against this
            // content.
            _presentedDesignationContent = depo;

            if (!edges.IsNone)
            {
                TaskHelper.InvokeOnThreadPool(() => OnPresentationDepoContentChanged(edges))
                    .HandleFaulted(LogAspect.Presentation | LogAspect.User);
            }
        }

        // `TryBegin` decides whether this state has media to record. When it does, it hands over a
        // recording that `RecordPresentedMedia` disposes.
        if (!_presentedMedia.TryBegin(state, out var recording))
            return;

        // Read on the calling thread, before the handoff, so the scene matches the run at this
        // state change.
        var runScene = GetPresentationRunScene();

        TaskHelper.InvokeOnThreadPool(() => RecordPresentedMedia(recording, runScene))
            .HandleFaulted(LogAspect.Presentation | LogAspect.User);
    }

    /// <summary>
    /// Returns null when there is no host run or when `SceneIndex` falls outside `Scenes` at either
    /// end.
    /// </summary>
    private ISceneRecord? GetPresentationRunScene()
    {
        var run = PresentationHostRun;
        if (run is null || run.SceneIndex < 0)
            return null;

        if (run.SceneIndex >= run.Scenes.Count)
            return null;

        return run.Scenes[run.SceneIndex];
    }

    private IReadOnlyList<ISceneRecord> GetScenes(IScriptRecord script) => ScriptScenes.GetScenes(script);

    /// <summary>
    /// A landed designation list takes an on-air presentation off air. Landed content opens the
    /// dashboard if the setting allows, after a 500 ms delay.
    /// </summary>
    private async Task OnPresentationDepoContentChanged(OnAirPolicies.DesignationContentEdges edges)
    {
        if (edges.DesignationListLanded && IsPresentingOnAir)
            await SetPresentationMode(PresentationMode.OffAir);

        if (edges.DesignationContentLanded)
        {
            if (OblaRoContext.AppSettings.Designations.AutoOpenDashboardWhenPresenting)
            {
                await Task.Delay(500);
                await SetDashboardVisible(true);
            }
        }
        else if (edges.DesignationContentLeft)
        {
            // Only close the dashboard if a playlist runner was started to play it, and the composition change indicates the runner was stopped.
            if (PresentationHostRun is null)
                await SetDashboardVisible(false);
        }
    }

    /// <summary>
    /// The `using` disposes the recording on every path, including the early returns. The history
    /// and notebook rules here match those in `OnMediaRecordsChanged`.
    /// </summary>
    private async Task RecordPresentedMedia(PresentedMediaRecorder.Recording recording, ISceneRecord? runScene)
    {
        using var _ = recording;
        if (!Case.TryHold(out var caseContext))
            return;

        using (caseContext)
        {
            var records = await recording.Resolve(runScene, caseContext.Repository);
            if (records.Count == 0)
                return;

            if (HistoryIndex < 0 && !History.ReadOnly.Reverse().Take(records.Count).Reverse().ToReadOnly().IsSequenceEquivalent(records))
                History.AddRange(records);

            if (Settings?.AutoAddPresentedMediaToTargetNotebook ?? false)
                await AddToTargetNotebook(records);
        }
    }

    /// <summary>
    /// Reuses the cached `TargetNotebook` only when its id matches the flagged notebook in the
    /// repository. Otherwise it selects the notebook again. When none is flagged, one notebook is
    /// created and shared through `_addTargetNotebookPromise`: the first caller creates it and
    /// later callers await that same task.
    /// </summary>
    private async Task<Notebook> GetOrAddTargetNotebook(ICaseContext caseContext)
    {
        var repository = caseContext.Repository;
        Notebook? target;
        using (var roRepo = await repository.OpenRead())
        {
            var targetFilter = new RecordRange(new HasFlagFilter(NotebookFlags.IsTargetNotebook));
            var targetId = (await roRepo.SelectPrimaryKeys<Notebook>(targetFilter)).FirstOrDefault();

            target = TargetNotebook;
            if (target is null || target.AutoId != targetId)
                target = (await roRepo.Select<Notebook>(targetFilter)).FirstOrDefault();

            if (target is not null)
            {
                this.TargetNotebook = target;

				// Load children in case NotebookData is empty.  This can happen if the 'automated' notebook
				// previously existed on a different machine, in which case it's data was partially synchronized,
				// e.g. no files.
				await target.LoadChildren(roRepo);
				return target;
			}
		}

		// `owned` marks the single caller that creates the notebook. It is decided under
		// `SyncLock`, so two concurrent callers can't both create one.
		bool owned = false;
		TaskCompletionSource<Notebook>? promise;
		using (TimedLocker.Lock(this.SyncLock, false, "GetOrAddTargetNotebook"))
        {
			promise = this._addTargetNotebookPromise;
			if (promise is null)
			{
				owned = true;
				promise = new TaskCompletionSource<Notebook>();
				this._addTargetNotebookPromise = promise;
			}
        }

        // Non-owners get the owner's outcome, which may be a faulted or cancelled task.
        if (!owned && promise is not null)
            return await promise.Task;

		try
		{
			using (var repositoryWriteContext = await repository.OpenReadWrite())
			{
				target = repositoryWriteContext.CreateRecord<Notebook>();
				target.Name = "Target Notebook";
				await repositoryWriteContext.InsertRootNotebook(target);
				await repositoryWriteContext.CommitChanges();
			}

			TargetNotebook = target;
			// The result is set right after the insert commits, so waiting callers resume before
			// the `SetTargetNotebook` command runs.
			promise.TrySetResult(target);

			var commandParam = new RecordCommandParameter { Records = ReadOnlyArray.AsReadOnlyArrayOf(target) };
			await CommandManager.Commands.Presentation.SetTargetNotebook.Execute(commandParam);
		}
		catch (OperationCanceledException)
		{
			// If the promise was already completed, for example when the command fails after
			// `TrySetResult`, `target` keeps the created notebook and is returned.
			if (promise.TrySetCanceled())
				target = null;
		}
		catch (Exception ex)
		{
			if (promise.TrySetException(ex))
				target = null;
		}

		return target;
	}

	private async Task SetDashboardVisible(bool visible)
    {
        if (visible)
			await CommandManager.Commands.ShowDashboardView.Execute();
        else
			await Dashboard.TryClose();
    }

    private void RefreshPublishCaption()
    {
        PublishCaption = NavigationService.FindContentToPublish().Caption;
    }

    private void OnUndoLimitChanged()
    {
        // Falls back to 100 when `Settings` is null. The main and viewer undo services always
        // share one limit.
        var limit = this.Settings?.UndoLimit ?? 100;
        this.UndoService.MaxItems = limit;
        this.Viewer.ViewerUndoService.MaxItems = limit;
    }

    Task HandleFocusChanged(object? sender, FocusChangedMessage message, CancellationToken token)
    {
        return TaskHelper.InvokeAndReturnAsTask(RefreshPublishCaption);
    }

    Task HandleCaseOpened(object? sender, CaseOpenedMessage message, CancellationToken token)
    {
        // Opening a case resets `Notebooks` to a single fresh menu item.
        return TaskHelper.InvokeAndReturnAsTask(() => Notebooks = ReadOnlyArray.AsReadOnlyArrayOf(new NotebookMenuItemViewModel()));
    }

    async Task HandleCaseClosed(object? sender, CaseClosedMessage message, CancellationToken token)
    {
        try
        {
            // Shown compositions are unbound and the viewer playlist stopped before everything is
            // cleared.
            _viewerShown.Unbind();
            _presentationShown.Unbind();
            StopViewerPlaylist();
            await ClearAll();
        }
        catch (InvalidOperationException)
        {
            // HACK: InvalidOperationException, collection was modified.
        }
    }

    /// <summary>
    /// Asks only while presenting. A Yes result stops presenting and lets the close go ahead, and
    /// any other result denies the close request.
    /// </summary>
    async Task HandleCaseCloseRequested(object? sender, CaseCloseRequestedMessage message, CancellationToken token)
    {
        if (!IsPresenting)
            return;

        var messageBox = NavigationService.CreateMessageDialog();
        messageBox.Configure(
            "Are you sure you want to stop presenting and close the case?",
            "Close Case", "Stop Presenting", "Cancel");
        messageBox.Icon = MessageBoxIcon.Question;
        var result = await messageBox.ShowDialog();
        if (result != DialogResult.Yes)
        {
            message.Deny();
            return;
        }

        await StopPresenting();
    }

    /// <summary>
    /// Adding items to one view model's selection clears every other view model's selection, so at
    /// most one holds a selection. Removals alone change nothing.
    /// </summary>
    void HandleSelectedContentChanging(object? sender, CollectionChangeEventArgs<CanvasDrawing> e)
    {
        if (e.Added.Count == 0)
            return;

        foreach (var viewModel in ViewModels)
        {
            if (viewModel.SelectedContent == sender)
                continue;

            viewModel.SelectedContent.Clear();
        }
    }

    /// <summary>
    /// Path used when `HasFeature_Obsidian` is off. A native notebook selected while not presenting
    /// on air shows native help for the first selected item that has a native item. Otherwise only
    /// the first selected record, or its attachment, is shown.
    /// </summary>
    void HandleRecordsSelectionChanged(object? sender, RecordSelectionChangedMessage msg)
    {
        if (Globals.HasFeature_Obsidian)
            return;

        RefreshPublishCaption();
        if (!msg.IsShowInViewerRequested)
            return;

        // Check if user selected a native notebook to view
        if (msg.Records.FirstOrDefault() is Notebook { IsNative: true } notebook && !IsPresentingOnAir)
        {
            var selectedMediaBarItems = (this.NavigationService.HotkeyFocusedViewModel as IMediaTreeViewModel)?.TreeItems.SelectedDescendants
                                        ?? (this.NavigationService.HotkeyFocusedViewModel as IMediaBarViewModel)?.ActiveContent?.TreeItems.SelectedDescendants
                                        ?? ReadOnlyArray<ITreeRecordViewModel>.Empty;

			var rootItem = selectedMediaBarItems.FirstOrDefault(s => s.NativeItem is not null)?.NativeItem;
            if (rootItem is not null)
            {
                this.Viewer.ShowNativeHelp(rootItem).HandleFaulted(LogAspect.Presentation | LogAspect.User);
                return;
            }
        }

        // Only the first record is considered. If neither it nor its attachment is an
        // `IMediaRecord`, nothing is shown.
        var mediaRecord = msg.Records.Select(i => i as IMediaRecord ?? i.GetAttachmentOrSelf()).FirstOrDefault() as IMediaRecord;
        if (mediaRecord is not null)
            this.OnMediaRecordSelected(mediaRecord).HandleFaulted(LogAspect.Presentation | LogAspect.User);
    }

    /// <summary>
    /// Path used when `HasFeature_Obsidian` is on. Unlike the other path, it clears the viewer
    /// before showing native help and routes media records to `OnMediaRecordSelected_Obsidian`.
    /// </summary>
    void HandleMediaBarSelectionChanged(object? sender, MediaBarSelectionChangedMessage msg)
    {
        if (!Globals.HasFeature_Obsidian)
            return;

        RefreshPublishCaption();
        if (!msg.IsShowInViewerRequested)
            return;

        if (msg.Records.FirstOrDefault() is Notebook { IsNative: true } notebook && !IsPresentingOnAir)
        {
            var selectedMediaBarItems = (this.NavigationService.HotkeyFocusedViewModel as IMediaTreeViewModel)?.TreeItems.SelectedDescendants
                                        ?? (this.NavigationService.HotkeyFocusedViewModel as IMediaBarViewModel)?.ActiveContent?.TreeItems.SelectedDescendants
                                        ?? ReadOnlyArray<ITreeRecordViewModel>.Empty;

            var rootItem = selectedMediaBarItems.FirstOrDefault(s => s.NativeItem is not null)?.NativeItem;
            if (rootItem is not null)
            {
                NativeFilePresentation.TryClearViewer(this);
                this.Viewer.ShowNativeHelp(rootItem).HandleFaulted(LogAspect.Presentation | LogAspect.User);
                return;
            }
        }

        var mediaRecord = msg.Records.Select(i => i as IMediaRecord ?? i.GetAttachmentOrSelf()).FirstOrDefault() as IMediaRecord;
        if (mediaRecord is not null)
            OnMediaRecordSelected_Obsidian(mediaRecord).HandleFaulted(LogAspect.Presentation | LogAspect.User);
    }

    void HandleMediaRecordsChanged(object? sender, CollectionChangeEventArgs<MediaRecordSet> e)
    {
        // The sender must be an `ICanvasList`. The task is not awaited, and its faults are logged.
        OnMediaRecordsChanged((ICanvasList)sender!).HandleFaulted(LogAspect.Presentation | LogAspect.User);
    }

    void HandleDisplaysChanged(object? sender, CollectionChangeEventArgs e)
    {
        this.RefreshPresentationDisplays(false).HandleFaulted(LogAspect.Presentation | LogAspect.User);
    }
}

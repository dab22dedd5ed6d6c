/*
 * Drives the ProSync panel for the deposition selected in the transcript syncher. It checks
 * whether ProSync is activated for the summed segment duration and shows the store when it is not.
 * It also starts, queues, pauses, resumes, stops or discards sync jobs through the queue and sync
 * services. Status is the central state: its setter raises notifications for every derived flag
 * and recomputes CanSync on Activated. Setting SelectedDeposition triggers Refresh, which
 * reconciles Status with any pending, running or paused job. The running job lives in CurrentJob
 * and is released through ClearCurrentJob, which clears only while that job is still current, so a
 * late completion cannot reset a newer job.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.Designations
{
    /// <summary>
    /// Registered per dependency, so each resolution gets its own status, paused state and
    /// first-show flag.
    /// </summary>
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(IAutoSyncViewModel))]
    public class AutoSyncViewModel : ViewModelBase, IAutoSyncViewModel, IProSyncStoreHost
    {
        private readonly IFeatureActivationService _featureActivationService;

        private Deposition? _selectedDeposition;
        private IExecutionStatus? _executionStatus;
        private bool _syncSelectedLinesOnly;
        private AutoSyncStatus _status;
        private bool _isExpanded;
        /// <summary>
        /// Starts true and is cleared by the first OnViewAppeared, so default settings and
        /// expansion are applied once per instance.
        /// </summary>
        private bool _isFirstShown = true;
        private bool _isAdvancedOptionsVisible;
        private bool _resyncSynchedLines;
        private bool _hasValidSegments;
        /// <summary>
        /// Null lets store visibility follow Status, false hides the store whatever the status, and
        /// true shows it even when ProSync is already activated.
        /// </summary>
        private bool? _isProSyncStoreVisibleOverride;
        private bool _canSync;
        private ProSyncPauseState? _pausedState;
        private ITranscriptSyncJob? _currentJob;
        /// <summary>
        /// Last deposition for which the invalid-purchase warning was shown, so Refresh shows that
        /// warning once per deposition rather than on every refresh.
        /// </summary>
        private Deposition? _lastDeactivationWarning;

        public Options<string> Models { get; } = new();

        public AutoSyncViewModel(
            ICaseContext caseContext, 
            Func<IProSyncStoreHost, IAutoSyncStoreViewModel> storeModel,
            ITranscriptSyncherViewModel syncher, 
            ITranscriptSyncService syncService,
            IProSyncQueueService syncQueue,
            IAutoSyncSettingsViewModel settingsModel,
            ITranscriptToolkit transcriptToolkit,
            IMediaContext mediaContext,
            IFeatureActivationService featureActivationService,
            IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            DisplayName = "ProSync";
            _featureActivationService = featureActivationService;
            // The store factory receives this instance as its host so it can call back into
            // GetActivationRequests and SaveForActivation; the ProSyncActivated subscription makes
            // a completed purchase re-run Refresh.
            StoreModel = storeModel.Invoke(this);
            StoreModel.ProSyncActivated += StoreModel_ProSyncActivated;
            SettingsModel = settingsModel;
            SyncherModel = syncher;
            CaseContext = caseContext;
            SyncService = syncService;
            SyncQueue = syncQueue;
            MediaContext = mediaContext;
            TranscriptToolkit = transcriptToolkit;
        }

        public void ShowBeginSync()
        {
            CanSync = true;
        }

        /// <summary>
        /// Sets the override to true so the store is shown even while Status is Activated, then
        /// refreshes the wallet balance.
        /// </summary>
        public async Task ManageProSyncCredits()
        {
            StoreModel.IsAddToWalletVisible = true;
            IsProSyncStoreVisibleOverride = true;
            IsExpanded = true;
            await StoreModel.RefreshWalletBalance();
        }

        public void SetCollapsed()
        {
            IsExpanded = false;
        }

        /// <summary>
        /// When the syncher's deposition differs from the cached one, only the assignment happens
        /// here; the SelectedDeposition setter then calls Refresh again, and that second pass takes
        /// the evaluation path below.
        /// </summary>
        public async Task Refresh()
        {
            var selectedDeposition = SyncherModel?.SelectedDeposition;
            if (selectedDeposition != SelectedDeposition)
            {
                SelectedDeposition = selectedDeposition;
                return;
            }
            // Zero when there are no segments, which skips the activation check and leaves Status
            // at ReadyForActivation.
            var duration = GetSegmentDuration();

            var hasValidSegments = duration > TimeSpan.Zero;
            HasValidSegments = hasValidSegments;
            // Drops any manual store override so visibility follows the status computed below.
            IsProSyncStoreVisibleOverride = null;
            OnPropertyChanged(nameof(SegmentCount));
            if (hasValidSegments)
            {
                var validity = await _featureActivationService.IsProSyncActivated(selectedDeposition, duration);
                // These three errors make the invalid-purchase warning eligible; validity is still
                // checked separately below, so the warning and the ReadyForActivation fallback
                // both happen.
                if (validity.Error.EqualsAny(
                    FeatureActivationValidationError.TokenInvalid,
                    FeatureActivationValidationError.SubjectMismatch,
                    FeatureActivationValidationError.ClaimMismatch
                ))
                {
                    var showDeactivationWarning = false;
                    // Double-checked: the outer test avoids taking SyncLock in the common case,
                    // and the inner test under the lock ensures only one of several concurrent
                    // refreshes shows the warning.
                    if (_lastDeactivationWarning != selectedDeposition)
                    {
                        using (TimedLocker.Lock(SyncLock))
                        {
                            if (_lastDeactivationWarning != selectedDeposition)
                            {
                                showDeactivationWarning = true;
                                _lastDeactivationWarning = selectedDeposition;
                            }
                        }
                    }

                    if (showDeactivationWarning)
                    {
                        var warning = 
                            "The ProSync purchase for this transcript is no longer valid. This can happen if the media is missing, or if the length of the transcript or media files has changed significantly." + Str.Nl2 +
                            "To continue using ProSync, restore the transcript and media to those used when ProSync was originally enabled for this transcript. Otherwise, you may purchase ProSync again to re-enable sync for this transcript." + Str.Nl2 +
                            "Please contact support if you have any questions.";

                        await NavigationService.ShowWarningDialog(warning, "ProSync");
                    }
                }
                // When activation is valid, the order is: Activated, then Queued for a pending
                // queue entry or Syncing for the running job, otherwise Paused when the service
                // has a saved paused state. ShowCurrentSync is not awaited, so Refresh returns
                // while the job runs.
                if (validity.IsValid)
                {
                    PausedState = null;
                    Status = AutoSyncStatus.Activated;
                    if (TryGetSelectedDepositionAlignmentJob(out var jobTask, out var isRunning))
                    {
                        var taskStatus = isRunning ? AutoSyncStatus.Syncing : AutoSyncStatus.Queued;
                        ShowCurrentSync(jobTask, taskStatus).HandleFaulted();
                    }
                    else if (await SyncService.GetPausedSyncState(selectedDeposition) is { } paused)
                    {
                        PausedState = paused;
                        Status = AutoSyncStatus.Paused;
                    }
                    return;
                }
            }

            // Reached when there are no segments or the activation is not valid; refreshing the
            // store lets it offer the purchase.
            Status = AutoSyncStatus.ReadyForActivation;
            await StoreModel.Refresh();
        }

        public void SetExpanded()
        {
            IsExpanded = true;
        }

        public void HideAdvancedSettings()
        {
            IsAdvancedOptionsVisible = false;
        }

        /// <summary>
        /// The flag is set before StartSync reads it; its setter also turns CanSync on when the
        /// value changes.
        /// </summary>
        public Task StartSyncSelected()
        {
            SyncSelectedLinesOnly = true;
            return StartSync();
        }

        public Task StartSyncAll()
        {
            SyncSelectedLinesOnly = false;
            return StartSync();
        }

        /// <summary>
        /// Reuses whatever SyncSelectedLinesOnly currently holds.
        /// </summary>
        public Task QueueSync()
        {
            return StartSync();
        }

        /// <summary>
        /// Only a successful cancellation of a pending entry notifies and refreshes; a job that is
        /// already running is not touched here.
        /// </summary>
        public async Task DequeueSync()
        {
            if (SelectedDeposition is { } depo && SyncQueue.TryCancelPendingSync(depo))
            {
                ViewModelContext.AppMessenger.Notify($"Removed '{depo.Id}' from sync queue.");
                await Refresh();
            }
        }

        /// <summary>
        /// Returns silently with no deposition, no transcript lines, no syncher lines or segments,
        /// or no transcript. Otherwise it checks media for every segment, writes a backup of the
        /// transcript DTO, saves the transcript, clears existing sync, then enqueues and awaits the
        /// job.
        /// </summary>
        public async Task StartSync()
        {
            var depo = SelectedDeposition;
            if (depo is null) return;
            if (!depo.TryGetTranscriptLines(out var transcriptLines)) return;

            var syncher = SyncherModel;
            var allLines = syncher.TranscriptLines ?? ReadOnlyArray<ITranscriptLineViewModel>.Empty;
            var allSegments = syncher.Segments ?? ReadOnlyArray<ITranscriptSegmentViewModel>.Empty;
            var syncLines = allLines;
            var transcript = depo.Transcript!;
            var settings = SettingsModel.GetSettings();

            if (allLines.Count == 0 ||
                allSegments.Count == 0 ||
                transcript == null)
            {
                return;
            }
            syncher.ShowInstructions = false;

            if (SyncSelectedLinesOnly)
            {
                // Selected lines are ordered by LineIndex so the job receives them in transcript
                // order, whatever order they were selected in.
                syncLines = SyncherModel.SelectedTranscriptLines.OrderBy(s => s.LineIndex).ToReadOnly();
            }
            
            // The first segment whose media file cannot be found aborts the sync with a warning
            // naming its absolute path; nothing has been saved or cleared at that point.
            foreach (var segment in allSegments)
            {
                if (segment!.Item.TryFindExistingMediaPath(out _))
                {
                    continue;
                }
                var message = "Media not found:" + Str.Nl2 + segment!.Item.GetAbsoluteFilePath();
                await NavigationService.ShowWarningDialog(message, "Missing Media");
                return;
            }

            if (TranscriptToolkit.TryLoadTranscriptDto(depo, out var dto))
            {
                // Path.ChangeExtension replaces only the last extension, e.g. a transcript at
                // case/depo.xml gets the backup case/depo.before-autosync.xml next to it.
                var backupFile = Path.ChangeExtension(depo.Transcript!.GetAbsoluteFilePath(), ".before-autosync.xml");
                TranscriptToolkit.SaveTranscriptDto(backupFile, dto);
            }

            await syncher.SaveTranscript();

            var source = await TranscriptionSource.Create(
                depo, 
                syncLines, 
                allLines, 
                allSegments, 
                settings, 
                MediaContext);

            // Existing sync over the lines is cleared before the job is enqueued.
            await source.ClearSync();

            ITranscriptSyncJob? job = null;
            try
            {
                // The queue is given a factory rather than a job; an enqueue task that is not yet
                // complete means the deposition is waiting, so Status shows Queued until the job
                // is handed back.
                var enqueueTask = SyncQueue.EnqueueSync(depo, () => SyncService.AddToSyncQueue(
                    depo,
                    syncLines, 
                    allLines,
                    allSegments,
                    settings));

                if (!enqueueTask.IsCompleted)
                {
                    Status = AutoSyncStatus.Queued;
                }
                job = await enqueueTask;
                Status = AutoSyncStatus.Syncing;
                CurrentJob = job;
                ExecutionStatus = job.Status;
                await job.Task;
                // Holds the Syncing state for one second after the job finishes before the finally
                // block resets Status.
                await Task.Delay(1000);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the syncher lines are reloaded; if the case has gone, the method
                // returns, but the finally block still runs.
                try { await syncher.ReloadTranscriptLines(); }
                catch (CaseNotAvailableException) { return; }
            }
            catch (Exception ex)
            {
                Log.Handle(ex, memberName: "StartSync");
            }
            finally
            {
                // When enqueueing threw, job is still null and ClearCurrentJob clears
                // unconditionally; otherwise it clears only if this job is still current.
                ClearCurrentJob(job);
            }
        }

        /// <summary>
        /// Cancelling is shown only from Syncing. Once Stop finishes this clears the job, so the
        /// later ClearCurrentJob in StartSync's finally no longer matches CurrentJob and does
        /// nothing.
        /// </summary>
        public async Task StopSync()
        {
            if (Status == AutoSyncStatus.Syncing)
            {
                Status = AutoSyncStatus.Cancelling;
            }
            var job = CurrentJob;
            if (job != null)
            {
                await job.Stop();
                ClearCurrentJob(job);
            }
        }

        /// <summary>
        /// Same flow as StopSync; if the job reports IsPaused after Pause, ClearCurrentJob moves
        /// Status to Paused and records the pause state instead of returning to Activated.
        /// </summary>
        public async Task PauseSync()
        {
            if (Status == AutoSyncStatus.Syncing)
            {
                Status = AutoSyncStatus.Pausing;
            }
            var job = CurrentJob;
            if (job != null)
            {
                await job.Pause();
                ClearCurrentJob(job);
            }
        }

        /// <summary>
        /// Only valid from Paused with a deposition selected; any other state is ignored.
        /// </summary>
        public async Task ResumeSync()
        {
            if (SelectedDeposition is not { } depo ||
                Status != AutoSyncStatus.Paused)
            {
                return;
            }

            ITranscriptSyncJob? job = null;
            try
            {
                // A null job means the service could not resume here: progress saved on another
                // machine gets an explanation naming it, and any other cause resets to Activated
                // with a warning. Both cases refresh.
                job = await SyncService.TryResumeSync(depo);
                if (job is null)
                {
                    if (PausedState?.IsPausedElsewhere == true)
                    {
                        var machineName = PausedState.MachineName!;
                        var message =
                            $"This sync was paused on {machineName}, and its saved progress is only available there." + Str.Nl2 +
                            $"Resume it on {machineName}, or discard the paused sync to start a new sync from the beginning on this computer.";
                        await NavigationService.ShowWarningDialog(message, "ProSync");
                        await Refresh();
                        return;
                    }
                    PausedState = null;
                    Status = AutoSyncStatus.Activated;
                    var warning =
                        "The paused sync can no longer be resumed. This can happen if the transcript or media changed since the pause, or if the saved progress was removed." + Str.Nl2 +
                        "You can start a new sync from the beginning.";
                    await NavigationService.ShowWarningDialog(warning, "ProSync");
                    await Refresh();
                    return;
                }

                // The resumed job may wait behind another job, so it is shown as Syncing only when
                // it is the service's current job.
                var resumedIsRunning = ReferenceEquals(SyncService.Current, job);
                Status = resumedIsRunning ? AutoSyncStatus.Syncing : AutoSyncStatus.Queued;
                CurrentJob = job;
                ExecutionStatus = job.Status;
                await job.Task;
                await Task.Delay(1000);
                // Transcript lines are reloaded once the resumed job completes.
                await SyncherModel.ReloadTranscriptLines();
            }
            catch (OperationCanceledException)
            {
                try { await SyncherModel.ReloadTranscriptLines(); }
                catch (CaseNotAvailableException) { return; }
            }
            catch (Exception ex)
            {
                Log.Handle(ex, memberName: "ResumeSync");
            }
            finally
            {
                ClearCurrentJob(job);
            }
        }

        /// <summary>
        /// Only Paused with a deposition can be discarded, and only a DialogResult.Yes answer
        /// deletes the progress; any other result leaves it untouched.
        /// </summary>
        public async Task DiscardPausedSync()
        {
            if (SelectedDeposition is not { } depo ||
                Status != AutoSyncStatus.Paused)
            {
                return;
            }

            var confirmation = NavigationService.CreateMessageDialog();
            confirmation.Icon = MessageBoxIcon.Warning;
            confirmation.ButtonOrder = MessageBoxButtonOrder.TwoThree;
            confirmation.Configure(
                "Discard the paused sync progress for this transcript?" + Str.Nl2 +
                "The saved progress will be deleted and the next sync will start from the beginning.",
                "ProSync",
                "Discard",
                "Cancel");

            var result = await confirmation.ShowDialog();
            if (result != DialogResult.Yes) return;

            await SyncService.DiscardPausedSync(depo);
            PausedState = null;
            Status = AutoSyncStatus.Activated;
            await Refresh();
        }

        /// <summary>
        /// A null argument clears unconditionally; a job argument clears only when it is the
        /// current job. A paused job restores Paused, preferring the pause state stored in the
        /// deposition attributes. If that is absent or unparsable, it builds one from the job's
        /// percent, this machine's name and the current UTC time.
        /// </summary>
        private void ClearCurrentJob(ITranscriptSyncJob? ifEqualsThis = null)
        {
            if (ifEqualsThis == null ||
                ReferenceEquals(CurrentJob, ifEqualsThis))
            {
                CurrentJob = null;
                ExecutionStatus = null;
                if (ifEqualsThis?.IsPaused == true)
                {
                    PausedState = ProSyncPauseState.TryParse(SelectedDeposition?.Attributes?.ProSyncPauseState, out var saved)
                        ? saved
                        : new ProSyncPauseState
                        {
                            PercentComplete = ifEqualsThis.PausedPercentComplete,
                            MachineName = Environment.MachineName,
                            PausedOnUtc = DateTime.UtcNow
                        };
                    Status = AutoSyncStatus.Paused;
                }
                else
                {
                    Status = AutoSyncStatus.Activated;
                }
            }
        }

        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();
            // Settings are set to defaults and the panel expanded on the first showing only, so
            // the user's edits persist when the panel is shown again.
            var settings = new ForcedAlignerSettings();
            settings.SetDefaults();

            if (_isFirstShown)
            {
                SettingsModel.SetSettings(settings);
                _isFirstShown = false;
                IsExpanded = true;
            }
        }

        protected override void OnViewDetached()
        {
            base.OnViewDetached();
        }

        /// <summary>
        /// DefaultIfEmpty supplies one TimeSpan.Zero, so no segments sum to zero; segments of 10
        /// and 5 minutes give 15 minutes.
        /// </summary>
        private TimeSpan GetSegmentDuration()
        {
            return (SyncherModel?.Segments ?? ReadOnlyArray<ITranscriptSegmentViewModel>.Empty)
                .Select(s => s.Duration)
                .DefaultIfEmpty()
                .Sum();
        }

        bool IProSyncStoreHost.IsWalletOnly => false;

        public int SegmentCount => SyncherModel?.Segments?.Count ?? 0;

        /// <summary>
        /// Returns nothing when no deposition is selected, Status is Activated, or the strict
        /// segment duration is not positive; otherwise it returns a single request for the selected
        /// deposition. It uses GetStrictSegmentDuration, not the plain sum Refresh uses.
        /// </summary>
        IReadOnlyList<ProSyncActivationRequest> IProSyncStoreHost.GetActivationRequests()
        {
            var depo = SelectedDeposition;
            if (depo == null || Status == AutoSyncStatus.Activated)
            {
                return Array.Empty<ProSyncActivationRequest>();
            }

            var duration = (SyncherModel?.Segments ?? ReadOnlyArray<ITranscriptSegmentViewModel>.Empty).GetStrictSegmentDuration();
            if (duration <= TimeSpan.Zero)
            {
                return Array.Empty<ProSyncActivationRequest>();
            }

            return [new ProSyncActivationRequest(depo, duration)];
        }

        /// <summary>
        /// The transcript is saved only when there is something to activate, and the same requests
        /// are returned to the store.
        /// </summary>
        async Task<IReadOnlyList<ProSyncActivationRequest>> IProSyncStoreHost.SaveForActivation()
        {
            var requests = ((IProSyncStoreHost)this).GetActivationRequests();
            if (requests.Count > 0)
            {
                if (SyncherModel is { } syncher)
                {
                    await syncher.SaveTranscript();
                }
            }
            return requests;
        }

        /// <summary>
        /// Nothing is done with the results here; the ProSyncActivated handler subscribed in the
        /// constructor triggers Refresh instead.
        /// </summary>
        Task IProSyncStoreHost.ReportActivationResults(IReadOnlyList<ProSyncActivationResult> results)
        {
            return Task.CompletedTask;
        }

        private void OnSelectedDepositionChanged()
        {
            Refresh().HandleFaulted();
        }

        /// <summary>
        /// A pending queue entry is checked first and reported as not running; otherwise the
        /// service's current job, matched by IsEquivalent, is wrapped in a completed task and
        /// reported as running. On false, jobTask is null.
        /// </summary>
        private bool TryGetSelectedDepositionAlignmentJob(out Task<ITranscriptSyncJob> jobTask, out bool isRunning)
        {
            jobTask = null!;
            isRunning = false;

            if (SelectedDeposition is { } selectedDepo)
            {
                if (SyncQueue.TryGetPendingSync(selectedDepo, out var pendingTask))
                {
                    jobTask = pendingTask!;
                    isRunning = false;
                    return true;
                }

                if (SyncService.Current is { } current &&
                    current.Deposition.IsEquivalent(selectedDepo))
                {
                    jobTask = Task.FromResult(current);
                    isRunning = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Status is set before awaiting, so a queued job shows Queued until the queue hands it
        /// back, then Syncing. Cancellation returns quietly, but the finally block still clears the
        /// job.
        /// </summary>
        private async Task ShowCurrentSync(Task<ITranscriptSyncJob> jobTask, AutoSyncStatus status)
        {
            SyncherModel.ShowInstructions = false;
            ITranscriptSyncJob? job = null;
            try
            {
                IsVisible = true;
                Status = status;
                job = await jobTask;
                if (Status == AutoSyncStatus.Queued)
                {
                    Status = AutoSyncStatus.Syncing;
                }
                CurrentJob = job;
                ExecutionStatus = job.Status;
                await job.Task;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                Log.Handle(ex, memberName: "ShowCurrentSync");
            }
            finally
            {
                ClearCurrentJob(job);
            }
        }

        private void StoreModel_ProSyncActivated(object? sender, EventArgs e)
        {
            Refresh().HandleFaulted();
        }

        /// <summary>
        /// After activation, CanSync is on only when the deposition has no SyncInfo yet; for an
        /// already synced deposition it stays off until ShowBeginSync or a change to
        /// SyncSelectedLinesOnly sets it.
        /// </summary>
        private void OnStatusChanged(AutoSyncStatus newValue)
        {
            if (newValue == AutoSyncStatus.Activated)
            {
                CanSync = SelectedDeposition?.Attributes?.SyncInfo == null;
            }
        }

        private IMediaContext MediaContext { get; }
        public ITranscriptSyncService SyncService { get; }
        public IProSyncQueueService SyncQueue { get; }
        /// <summary>
        /// The setter notifies CanPauseSync because that flag depends on the job's line counts.
        /// </summary>
        ITranscriptSyncJob? CurrentJob
        {
            get => _currentJob;
            set
            {
                _currentJob = value;
                OnPropertyChanged(nameof(CanPauseSync));
            }
        }
        public ITranscriptToolkit TranscriptToolkit { get; }

        public IAutoSyncSettingsViewModel SettingsModel { get; }
        public ICaseContext CaseContext { get; }

        public ITranscriptSyncherViewModel SyncherModel { get; set; } = null!;

        public IAutoSyncStoreViewModel StoreModel { get; set; } = null!;

        /// <summary>
        /// Only a real change proceeds; OnStatusChanged runs before the notifications so CanSync is
        /// already updated when bindings re-read the derived flags.
        /// </summary>
        public AutoSyncStatus Status
        {
            get => _status;
            set
            {
                if (!Notifier.SetProperty(ref _status, value)) return;

                OnStatusChanged(value);
                OnPropertyChanged(nameof(IsProSyncAvailable));
                OnPropertyChanged(nameof(IsProSyncIdle));
                OnPropertyChanged(nameof(IsProSyncQueued));
                OnPropertyChanged(nameof(IsProSyncInUse));
                OnPropertyChanged(nameof(IsProSyncCancelling));
                OnPropertyChanged(nameof(IsProSyncStopping));
                OnPropertyChanged(nameof(StoppingCaption));
                OnPropertyChanged(nameof(IsProSyncPaused));
                OnPropertyChanged(nameof(CanPauseSync));
                OnPropertyChanged(nameof(IsProSyncActivated));
                OnPropertyChanged(nameof(IsProSyncStoreVisible));
                OnPropertyChanged(nameof(Status));
            }
        }

        public bool? IsProSyncStoreVisibleOverride
        {
            get => _isProSyncStoreVisibleOverride;
            set
            {
                if (!Notifier.SetProperty(ref _isProSyncStoreVisibleOverride, value)) return;
                OnPropertyChanged(nameof(IsProSyncStoreVisible));
                OnPropertyChanged(nameof(IsProSyncStoreVisibleOverride));
            }
        }
        /// <summary>
        /// Override null with Activated gives false, override true with Activated gives true, and
        /// override false hides the store even at ReadyForActivation.
        /// </summary>
        public bool IsProSyncStoreVisible => IsProSyncStoreVisibleOverride == false
            ? false
            : (Status == AutoSyncStatus.ReadyForActivation || IsProSyncStoreVisibleOverride == true);

        public bool IsProSyncAvailable => Status == AutoSyncStatus.ReadyForActivation;
        public bool IsProSyncActivated => Status is
            AutoSyncStatus.Activated or
            AutoSyncStatus.Syncing or
            AutoSyncStatus.Paused or
            AutoSyncStatus.Pausing or
            AutoSyncStatus.Cancelling;
        public bool IsProSyncIdle => Status == AutoSyncStatus.Activated;
        public bool IsProSyncQueued => Status == AutoSyncStatus.Queued;
        public bool IsProSyncInUse => Status is AutoSyncStatus.Syncing or AutoSyncStatus.Cancelling or AutoSyncStatus.Pausing;
        public bool IsProSyncCancelling => Status == AutoSyncStatus.Cancelling;
        public bool IsProSyncStopping => Status is AutoSyncStatus.Cancelling or AutoSyncStatus.Pausing;
        public string StoppingCaption => Status == AutoSyncStatus.Pausing ? "Pausing..." : "Cancelling...";
        public bool IsProSyncPaused => Status == AutoSyncStatus.Paused;
        /// <summary>
        /// Pausing is offered only while syncing every line, e.g. a job covering 40 of 40 lines can
        /// pause, but one covering 12 selected lines out of 40 cannot.
        /// </summary>
        public bool CanPauseSync => Status == AutoSyncStatus.Syncing && CurrentJob is { } job && job.SyncLines.Count == job.AllLines.Count;

        public ProSyncPauseState? PausedState
        {
            get => _pausedState;
            private set
            {
                if (!Notifier.SetProperty(ref _pausedState, value)) return;
                OnPropertyChanged(nameof(PausedCaption));
                OnPropertyChanged(nameof(PausedState));
            }
        }

        /// <summary>
        /// PercentComplete is a fraction: 0.456 gives 45.6, which rounds to "Sync paused at 46%".
        /// The machine name is appended only when it is set and differs from this machine, ignoring
        /// case.
        /// </summary>
        public string PausedCaption
        {
            get
            {
                var paused = PausedState;
                if (paused == null) return "Sync paused";
                var percent = (int)Math.Round(paused.PercentComplete * 100f);
                var caption = $"Sync paused at {percent}%";
                if (!string.IsNullOrEmpty(paused.MachineName) &&
                    !string.Equals(paused.MachineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    caption += $" on {paused.MachineName}";
                }
                return caption;
            }
        }
        public bool CanSync
        {
            get => _canSync;
            set => Notifier.SetProperty(ref _canSync, value);
        }
        public bool HasValidSegments
        {
            get => _hasValidSegments;
            set
            {
                if (!Notifier.SetProperty(ref _hasValidSegments, value)) return;
                OnPropertyChanged(nameof(IsProSyncAvailable));
                OnPropertyChanged(nameof(HasValidSegments));
            }
        }

        public bool IsAdvancedOptionsVisible
        {
            get => _isAdvancedOptionsVisible;
            set => Notifier.SetProperty(ref _isAdvancedOptionsVisible, value);
        }

        public IExecutionStatus? ExecutionStatus
        {
            get => _executionStatus;
            set => Notifier.SetProperty(ref _executionStatus, value);
        }

        /// <summary>
        /// Any change re-enables CanSync, so switching between selected and all lines allows a new
        /// sync even after an earlier one.
        /// </summary>
        public bool SyncSelectedLinesOnly
        {
            get => _syncSelectedLinesOnly;
            set
            {
                if (!Notifier.SetProperty(ref _syncSelectedLinesOnly, value)) return;
                CanSync = true;
                OnPropertyChanged(nameof(SyncSelectedLinesOnly));
            }
        }

        public bool ResyncSynchedLines
        {
            get => _resyncSynchedLines;
            set => Notifier.SetProperty(ref _resyncSynchedLines, value);
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set => Notifier.SetProperty(ref _isExpanded, value);
        }

        /// <summary>
        /// Refresh runs only when the deposition actually changes, and it runs before the property
        /// change notification.
        /// </summary>
        public Deposition? SelectedDeposition
        {
            get => _selectedDeposition;
            set
            {
                if (!Notifier.SetProperty(ref _selectedDeposition, value)) return;
                OnSelectedDepositionChanged();
                OnPropertyChanged(nameof(SelectedDeposition));
            }
        }

        /// <summary>
        /// A result counts as none when its score is zero or its word range is empty; None meets
        /// both.
        /// </summary>
        readonly struct SyncResult
        {
            public SyncResult(float score, RangeI wordRange)
            {
                Score = score;
                WordRange = wordRange;
            }

            public bool IsNone => Score == 0f || WordRange.IsEmpty;
            public static SyncResult None { get; } = new(0f, RangeI.Empty);
            public float Score { get; }
            public RangeI WordRange { get; }
        }
    }
}

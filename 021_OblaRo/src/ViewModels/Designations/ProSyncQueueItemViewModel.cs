/*
 * Backs one queue entry for a transcript (a Deposition) that can be sent to ProSync: it loads the
 * transcript's media segments from the case repository, lets the user add, remove and reorder
 * media files while the entry is unlocked, and derives a status from stored sync info, feature
 * activation and any paused sync. Every segment edit goes through OnSegmentsChanged, which lays
 * the segments back to back in time, flags unsaved changes and raises Changed; Save then validates
 * and writes them. PrepareSegments works through segments in the background and ends with
 * RefreshStatus. A sync runner reports through OnSyncStarted, OnSyncEnded and SetFailed, and while
 * a sync is live RefreshStatus leaves Status alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations
{
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(IProSyncQueueItemViewModel))]
    public class ProSyncQueueItemViewModel : ViewModelBase, IProSyncQueueItemViewModel
    {
        #region Constructor

        /// <summary>
        /// Takes its display name from the deposition's label and hooks the segment list so that
        /// any count change re-raises the properties that depend on it.
        /// </summary>
        public ProSyncQueueItemViewModel(
            Deposition deposition,
            ICaseContext caseContext,
            ITranscriptToolkit transcriptToolkit,
            IFeatureActivationService featureActivationService,
            ITranscriptSyncService syncService,
            IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            _featureActivationService = featureActivationService;
            _syncService = syncService;

            Deposition     = deposition;
            CaseContext    = caseContext;
            TranscriptToolkit = transcriptToolkit;
            DisplayName    = deposition.GetLabel();

            this.SetViewSynchronizationEnabled(Segments, true);
            // StatusCaption is included because its NotEnabled text changes with HasSegments.
            Segments.CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(HasSegments));
                OnPropertyChanged(nameof(StatusCaption));
            };
        }

        #endregion

        #region Instance Fields

        private readonly IFeatureActivationService _featureActivationService;
        private readonly ITranscriptSyncService _syncService;

        private ProSyncQueueItemStatus _status;

        /// <summary>
        /// Fraction from 0 to 1, read by StatusCaption while Paused.
        /// </summary>
        private float _pausedPercentComplete;

        /// <summary>
        /// Null unless the paused sync belongs to another machine.
        /// </summary>
        private string _pausedMachineName;

        /// <summary>
        /// Set only between OnSyncStarted and OnSyncEnded or SetFailed; together with Syncing it
        /// marks a live sync.
        /// </summary>
        private IExecutionStatus _executionStatus;

        private ITranscriptSegmentViewModel _selectedSegment;

        private bool _isActivated;

        private bool _hasUnsavedChanges;

        private string _error;

        // The folder of the last media selection, so the picker reopens there.
        private string _previousBrowseFolder;

        #endregion

        #region Instance Properties

        public Deposition Deposition { get; }

        public ICaseContext CaseContext { get; }

        public ITranscriptToolkit TranscriptToolkit { get; }

        public ObservableList<ITranscriptSegmentViewModel> Segments { get; } = new();

        public ITranscriptSegmentViewModel SelectedSegment
        {
            get => _selectedSegment;
            set
            {
                // Dependent notifications are raised only when the value actually changed.
                if (!Notifier.SetProperty(ref _selectedSegment, value))
                    return;

                OnPropertyChanged(nameof(HasSelectedSegment));
                OnPropertyChanged(nameof(SelectedSegment));
            }
        }

        public bool HasSelectedSegment => SelectedSegment is not null;

        public bool HasSegments => Segments.Count > 0;

        /// <summary>
        /// Private: Status moves only through RefreshStatus, OnSyncStarted and SetFailed, and every
        /// real change re-raises each derived flag, the caption, IsLocked and Changed.
        /// </summary>
        public ProSyncQueueItemStatus Status
        {
            get => _status;
            private set
            {
                if (!Notifier.SetProperty(ref _status, value))
                    return;

                OnPropertyChanged(nameof(IsNotEnabled));
                OnPropertyChanged(nameof(IsWaitingToSync));
                OnPropertyChanged(nameof(IsSyncing));
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(IsSynced));
                OnPropertyChanged(nameof(IsFailed));
                OnPropertyChanged(nameof(IsLocked));
                OnPropertyChanged(nameof(StatusCaption));
                OnPropertyChanged(nameof(Status));
                OnChanged();
            }
        }

        public bool IsNotEnabled => Status == ProSyncQueueItemStatus.NotEnabled;

        public bool IsWaitingToSync => Status == ProSyncQueueItemStatus.WaitingToSync;

        public bool IsSyncing => Status == ProSyncQueueItemStatus.Syncing;

        public bool IsPaused => Status == ProSyncQueueItemStatus.Paused;

        public bool IsSynced => Status == ProSyncQueueItemStatus.Synced;

        public bool IsFailed => Status == ProSyncQueueItemStatus.Failed;

        /// <summary>
        /// NotEnabled prefers ActivationError; Paused rounds the fraction to a whole percent, so
        /// 0.427 gives Math.Round(42.7) = 43 and "Paused at 43%", with " on name" added only when a
        /// machine name is set.
        /// </summary>
        public string StatusCaption =>
            Status switch
            {
                ProSyncQueueItemStatus.NotEnabled   => ActivationError ?? (HasSegments ? "ProSync not enabled" : "Needs media segments"),
                ProSyncQueueItemStatus.WaitingToSync => "Waiting to sync",
                ProSyncQueueItemStatus.Syncing       => "Syncing...",
                ProSyncQueueItemStatus.Paused        => $"Paused at {(int)Math.Round(PausedPercentComplete * 100)}%" +
                                                        (PausedMachineName is { Length: > 0 } machine ? $" on {machine}" : ""),
                ProSyncQueueItemStatus.Synced        => "Synced",
                ProSyncQueueItemStatus.Failed        => Error ?? "Sync failed",
                _                                    => string.Empty
            };

        // An activated item, or one that is syncing or already synced, can't have its media edited.
        public bool IsLocked => IsActivated || Status is ProSyncQueueItemStatus.Syncing or ProSyncQueueItemStatus.Synced;

        /// <summary>
        /// OnSyncEnded clears ExecutionStatus but keeps Syncing, so once it runs the next
        /// RefreshStatus may replace the status again.
        /// </summary>
        private bool IsSyncRunning => Status == ProSyncQueueItemStatus.Syncing && ExecutionStatus is not null;

        #endregion

        #region Methods

        /// <summary>
        /// Fails the item when the deposition is no longer in the repository; otherwise loads its
        /// children inside the read scope, before the repository is disposed.
        /// </summary>
        public async Task Load()
        {
            var repository = CaseContext.Repository;
            using (var repo = await repository.OpenRead())
            {
                if (!await repo.Exists(Deposition))
                {
                    SetFailed("Transcript not found.");
                    return;
                }

                Deposition.ChildCount = await repo.GetChildCount(Deposition);
                await Deposition.LoadChildren(repo);
            }

            var segments = Deposition.Children.ReadOnly;
            // Only the first child is checked; when it isn't synced the segment list is emptied
            // instead of shown.
            if (segments.Count > 0 && MediaRecord.IsTranscriptSynced(segments[0]))
            {
                // This item was already synced: show its segments for reference.
                var models = segments.SelectToReadOnly(TranscriptToolkit.CreateSegmentModel);
                Segments.SetItems(models);
                SelectedSegment = models.FirstOrDefault();

                // Started without awaiting, so Load returns while segments are prepared;
                // HandleFaulted receives any fault.
                _ = PrepareSegments(models).HandleFaulted();
            }
            else
            {
                Segments.Clear();
            }

            await RefreshStatus();
        }

        /// <summary>
        /// Does nothing with no segments or no edits, and throws when the transcript lines can't be
        /// read.
        /// </summary>
        public async Task Save()
        {
            if (Segments.Count == 0 || !HasUnsavedChanges)
                return;

            if (!Deposition.TryGetTranscriptLines(out var transcriptLines))
                throw new Exception($"Failed to load lines for transcript '{Deposition.Id}'.");

            var lines = TranscriptToolkit.CreateLineModels(transcriptLines, Deposition);

            // Validation runs before the write, and the unsaved flag is cleared only after both
            // finish, so a failure in either leaves HasUnsavedChanges true.
            await TranscriptToolkit.ValidateSync(lines, Segments.ReadOnly);
            await TranscriptToolkit.SaveTranscript(Deposition, Segments.ReadOnly, lines, CaseContext.Repository);

            HasUnsavedChanges = false;
        }

        /// <summary>
        /// Precedence is Synced, then Paused, then WaitingToSync when activated, else NotEnabled.
        /// </summary>
        public async Task RefreshStatus()
        {
            // Don't override the live status while a sync is running.
            if (IsSyncRunning)
                return;

            var isSynced = Deposition.Attributes?.SyncInfo != null;
            var duration = GetStrictDuration();
            var isActivated = false;
            // With zero strict duration the activation service isn't asked and the item counts as
            // not activated.
            if (duration > TimeSpan.Zero)
            {
                var activation = await _featureActivationService.IsProSyncActivated(Deposition, duration);
                isActivated = activation.IsValid;
            }

            // With media ready and a break point on file, show how far the sync got.
            ProSyncPauseState pause = null;
            // A paused state is looked up only for activated items that aren't synced yet.
            if (!isSynced && isActivated)
                pause = await _syncService.GetPausedSyncState(Deposition);

            // A sync may have started while this load was in flight — let its progress win.
            if (IsSyncRunning)
                return;

            // ActivationError is cleared only on success, so a message from SetActivationFailed
            // stays while activation keeps failing.
            IsActivated = isActivated;
            if (isActivated)
                ActivationError = null;

            if (isSynced)
                Status = ProSyncQueueItemStatus.Synced;
            else if (pause is not null)
            {
                PausedPercentComplete = pause.PercentComplete;
                // A pause on this machine shows no machine name.
                PausedMachineName = pause.IsPausedElsewhere ? pause.MachineName : null;
                Status = ProSyncQueueItemStatus.Paused;
            }
            else
            {
                PausedMachineName = null;
                Status = isActivated ? ProSyncQueueItemStatus.WaitingToSync : ProSyncQueueItemStatus.NotEnabled;
            }
        }

        public async Task AddVideos()
        {
            // Locked items ignore the request before any dialog opens.
            if (IsLocked)
                return;

            var mediaFolder    = CaseContext.CasePaths.GetAbsoluteFolderPath(CaseFolder.SynchedVideos);
            // The first pick opens in the case's synched-videos folder; later picks open where the
            // last one was.
            var browseFolder   = _previousBrowseFolder ?? mediaFolder;
            var supportedTypes = AppSettings.MediaRegistration.AudiovisualFileExtensions.ToArray();

            var fileFilter = new FileFilter("Audiovisual Files", supportedTypes);
            var result     = await NavigationService.ShowOpenFileDialog(fileFilter, browseFolder,
                $"Add Media for Transcript '{Deposition.Id}'", allowMultiple: true);
            if (!result.Result)
                return;

            var selectedPaths = result.Paths;
            // Only the first selected file's folder is remembered.
            _previousBrowseFolder = Path.GetDirectoryName(selectedPaths[0]);

            var fileManager = ViewModelContext.FileManager;

            // Adding an external file copies it into the case folder — confirm the whole batch first.
            var externalPaths = selectedPaths.Where(path => !fileManager.TryGetRelativePath(mediaFolder, path, out _)).ToList();
            // Files outside the media folder are listed in one prompt; declining drops the whole
            // selection, including files already inside the folder.
            if (externalPaths.Count > 0)
            {
                var fileList = externalPaths.Select(Path.GetFileName).Select(c => c!).OrderBy(c => c)
                    .Join(Str.Nl, 5);
                var prompt   = $"The following media files will be copied into the case folder:{Str.Nl2}" +
                               $"{fileList}{Str.Nl2}Do you want to continue adding these media files?";

                var dialog = NavigationService.CreateMessageDialog();
                dialog.Icon                = MessageBoxIcon.Question;
                dialog.ButtonOrder         = MessageBoxButtonOrder.YesNo;
                dialog.Configure(prompt, "Add Media", "Continue", "Cancel");
                if (await dialog.ShowDialog() != DialogResult.Yes)
                    return;
            }

            var segments = new List<ITranscriptSegmentViewModel>();
            var usedPaths = new List<string>();
            // Each selected file becomes a new child of the deposition in selection order.
            foreach (var selectedPath in selectedPaths)
            {
                string path = selectedPath;

                string fileName = Path.GetFileName(path);
                string copyFromPath = null;
                string relativePath;
                // Inside the media folder: the file stays where it is and its subfolder relative
                // to the media folder is kept.
                if (OblaRoContext.FileManager.TryGetRelativePath(mediaFolder, path, out relativePath))
                {
                    relativePath = Path.GetDirectoryName(relativePath);
                    // File already inside the case media folder
                    usedPaths.Add(path);
                }
                else
                {
                    // File from outside case folder
                    copyFromPath = path;

                    // Outside: the target is the media folder root under the same name; passing
                    // the batch's used paths keeps two picks with the same name from getting one
                    // target.
                    path = Path.Combine(mediaFolder, fileName);
                    path = OblaRoContext.FileManager.GetFirstAvailableFilePath(path,
                        usedPaths.AsReadOnlyArray());

                    fileName = Path.GetFileName(path);

                    usedPaths.Add(path);
                }

                // Limit is created after Filename is set and copies the deposition's AdmittedOn
                // date.
                var child = Deposition.CreateChild();
                child.AdmittedOn = Deposition.AdmittedOn;
                child.Filename = fileName;
                child.RelativePath = relativePath;
                child.Limit = child.CreateLimit();

                var viewModel = TranscriptToolkit.CreateSegmentModel(child);
                // Non-null only for files still to be copied into the case folder.
                viewModel.CopyFromPath = copyFromPath;
                segments.Add(viewModel);
            }

            AddSegments(segments);
        }

        /// <summary>
        /// Selects the first new segment only when nothing is selected, then re-times the whole
        /// list as a user edit.
        /// </summary>
        internal void AddSegments(IReadOnlyList<ITranscriptSegmentViewModel> segments)
        {
            var hadSegments = HasSegments;

            Segments.AddRange(segments.ToReadOnly());

            SelectedSegment ??= segments.FirstOrDefault();
            OnSegmentsChanged(isUserEdit: true);

            // The deposition had no media before and now has some.
            if (!hadSegments && HasSegments && Status == ProSyncQueueItemStatus.NotEnabled)
                MediaAdded?.Invoke(this, EventArgs.Empty);

            // Prepares the whole list, not just the new segments.
            _ = PrepareSegments(Segments.ReadOnly).HandleFaulted();
        }

        /// <summary>
        /// After removal, selection moves to the segment that took the removed one's index, else to
        /// the new last one, or to null when the list empties; status is refreshed even when the
        /// segment wasn't in the list.
        /// </summary>
        public async Task RemoveVideo(ITranscriptSegmentViewModel segment)
        {
            if (IsLocked)
                return;

            var segmentIndex = Segments.IndexOf(segment);
            if (segmentIndex >= 0)
            {
                Segments.RemoveAll(segment);

                if (SelectedSegment == segment)
                    SelectedSegment = Segments.Skip(segmentIndex).FirstOrDefault() ?? Segments.LastOrDefault();

                OnSegmentsChanged(isUserEdit: true);
            }

            await RefreshStatus();
        }

        /// <summary>
        /// Not-found (-1) and the first index are both ignored.
        /// </summary>
        public void MoveVideoUp(ITranscriptSegmentViewModel segment)
        {
            var index = Segments.IndexOf(segment);
            if (IsLocked || index <= 0)
                return;

            Segments.ShiftItems(index.AsReadOnlyArrayOf(), -1);
            OnSegmentsChanged(isUserEdit: true);
        }

        public void MoveVideoDown(ITranscriptSegmentViewModel segment)
        {
            var index = Segments.IndexOf(segment);
            // The last index can't move further down.
            if (IsLocked || index < 0 || index >= Segments.Count - 1)
                return;

            Segments.ShiftItems(index.AsReadOnlyArrayOf(), 1);
            OnSegmentsChanged(isUserEdit: true);
        }

        /// <summary>
        /// Runs on the thread pool; a segment removed before its turn is skipped, and one failing
        /// segment doesn't stop the rest.
        /// </summary>
        private Task PrepareSegments(IReadOnlyList<ITranscriptSegmentViewModel> segments)
        {
            return Task.Run(async () =>
            {
                foreach (var segment in segments)
                {
                    try
                    {
                        if (Segments.Contains(segment))
                        {
                            await segment.PrepareSegment();
                        }
                    }
                    catch
                    {
                        // Don't worry about it
                    }
                }

                // Re-timed as a non-user edit, so HasUnsavedChanges is untouched; durations known
                // after preparation reach the captions and the following status refresh.
                OnSegmentsChanged(isUserEdit: false);
                await RefreshStatus();
            });
        }

        /// <summary>
        /// Numbers segments from 1 and places them end to end: durations of 10 s and 20 s give
        /// segment 1 from 0 to 10 s and segment 2 from 10 s to 30 s.
        /// </summary>
        private void OnSegmentsChanged(bool isUserEdit)
        {
            var position = 0;
            var startTime = TimeSpan.Zero;
            foreach (var segment in Segments.ReadOnly)
            {
                // Each segment must implement IItemViewModelBase<DepositionSegment>, or this cast
                // throws.
                var segmentModel = (IItemViewModelBase<DepositionSegment>)segment;
                position++;
                var duration      = segmentModel.Item.Limit.Duration;

                segmentModel.Item.Limit.SegmentBarcodeId = position;
                segmentModel.Item.Limit.StartTime        = startTime;
                segmentModel.Item.Limit.StopTime         = startTime + duration;
                startTime                                    = segmentModel.Item.Limit.StopTime;
            }

            if (isUserEdit)
            {
                // Only user edits mark the item dirty and clear ActivationError.
                HasUnsavedChanges = true;

                // The duration changed, so a previously failed activation may no longer apply. Cheap to
                // clear — the next refresh re-evaluates — and stops a stale error lingering in the UI.
                ActivationError = null;
            }

            OnPropertyChanged(nameof(HasSegments));
            OnPropertyChanged(nameof(DurationCaption));
            OnPropertyChanged(nameof(ChargeHours));
            OnPropertyChanged(nameof(ChargeHoursCaption));

            OnChanged();
        }

        /// <summary>
        /// Clears any earlier error and attaches the job's status, which makes IsSyncRunning true.
        /// </summary>
        public void OnSyncStarted(ITranscriptSyncJob job)
        {
            Error           = null;
            ExecutionStatus = job.Status;
            Status          = ProSyncQueueItemStatus.Syncing;
        }

        /// <summary>
        /// Leaves Status at Syncing; a later RefreshStatus or SetFailed sets the final status.
        /// </summary>
        public void OnSyncEnded()
        {
            ExecutionStatus = null;
        }

        /// <summary>
        /// Also detaches the execution status, so a later RefreshStatus can replace Failed.
        /// </summary>
        public void SetFailed(string message)
        {
            Error = message;
            ExecutionStatus = null;
            Status = ProSyncQueueItemStatus.Failed;
        }

        /// <summary>Records an activation failure — explain why the item can't sync instead of just staying "Not Enabled".</summary>
        public void SetActivationFailed(string message)
        {
            // Status isn't changed; StatusCaption shows the message only while the item is
            // NotEnabled.
            ActivationError = message;
            OnChanged();
        }

        public TimeSpan GetStrictDuration()
        {
            return Segments.ReadOnly.GetStrictSegmentDuration();
        }

        /// <summary>
        /// Shows a dash placeholder until the segments have a positive strict duration.
        /// </summary>
        public string DurationCaption {
            get
            {
                var duration = GetStrictDuration();
                if (duration <= TimeSpan.Zero)
                    return "––:––:––";

                return duration.ToString(@"hh\:mm\:ss") ?? string.Empty;
            }
        }

        public float PausedPercentComplete
        {
            get => _pausedPercentComplete;
            private set
            {
                if (!Notifier.SetProperty(ref _pausedPercentComplete, value))
                    return;

                OnPropertyChanged(nameof(StatusCaption));
                OnPropertyChanged(nameof(PausedPercentComplete));
            }
        }

        public string PausedMachineName
        {
            get => _pausedMachineName;
            private set
            {
                if (!Notifier.SetProperty(ref _pausedMachineName, value))
                    return;

                OnPropertyChanged(nameof(StatusCaption));
                OnPropertyChanged(nameof(PausedMachineName));
            }
        }

        /// <summary>
        /// No dependent notifications; IsSyncRunning reads it directly.
        /// </summary>
        public IExecutionStatus ExecutionStatus
        {
            get => _executionStatus;
            private set => Notifier.SetProperty(ref _executionStatus, value);
        }

        public bool IsActivated
        {
            get => _isActivated;
            private set
            {
                if (!Notifier.SetProperty(ref _isActivated, value))
                    return;

                OnPropertyChanged(nameof(IsLocked));
                OnPropertyChanged(nameof(IsActivated));
                OnChanged();
            }
        }

        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            private set => Notifier.SetProperty(ref _hasUnsavedChanges, value);
        }

        public string Error
        {
            get => _error;
            private set => Notifier.SetProperty(ref _error, value);
        }

        /// <summary>Why the item couldn't be activated — shown as its status. Not persisted.</summary>
        public string ActivationError
        {
            get => _activationError;
            private set
            {
                if (!Notifier.SetProperty(ref _activationError, value))
                    return;

                OnPropertyChanged(nameof(StatusCaption));
                OnPropertyChanged(nameof(ActivationError));
            }
        }

        private string _activationError;

        /// <summary>
        /// Computed on each read from the current strict duration, so it follows every segment
        /// change.
        /// </summary>
        public decimal ChargeHours =>
            ProSyncPricing.CreditsForDuration(GetStrictDuration());

        public string ChargeHoursCaption
        {
            get
            {
                var hours = ChargeHours;
                if (hours <= 0m)
                    return "––.––";

                // A fractional part under 0.01 shows as a whole number (3 gives "3"), otherwise
                // two decimals (1.5 gives "1.50").
                return hours - decimal.Truncate(hours) < 0.01m ? $"{hours:N0}" : $"{hours:N2}";
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised on status, activation and segment changes and by SetActivationFailed.
        /// </summary>
        public event EventHandler Changed;

        /// <summary>Raised when medias are added to a deposition that had none.</summary>
        public event EventHandler MediaAdded;

        private void OnChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}

/*
 * Lists the open case's depositions with their sync scores, runs auto-sync over the selected ones
 * one at a time through the sync service, and copies status as tab-separated text to the
 * clipboard. Refresh rebuilds the list from the toolkit's depositions and then loads each one's
 * history. ComputeStats derives the aggregate score figures from Depositions after each rebuild
 * and after each synced deposition. AutoSyncSelected drives Status, IsSyncing, the counters and
 * CurrentJob. StopAutoSync sets Status to Cancelling, which the run loop checks before each
 * deposition, and stops the running job. A half-second timer reads CurrentJob to show elapsed time
 * while the view is shown.
 */
using System.Text;
namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ITranscriptSyncStatusViewModel))]
public class TranscriptSyncStatusViewModel : DockableViewModelBase, ITranscriptSyncStatusViewModel
{
	private bool                _isSynching;
	private string              _statusCaption      = String.Empty;
	private IExecutionStatus?   _executionStatus;
	private IExecutionStatus?   _depositionExecutionStatus;
	private AutoSyncStatus      _status;
	private TranscriptSyncStatusItemViewModel? _synchingDeposition;
	private double              _batchClipDuration;
	private double              _firstBatchClipDuration;
	private int                 _batchLineCount;
	private int                 _firstBatchLineCount;
	private int                 _rerunGapsWithMinLineCount;
	private double              _rerunGapsWithMinDuration;
	private int                 _audioSampleRate;
	private bool                _includeDisfluencies;
	private bool                _conservative;
	private double              _transcriptLineBeginPaddingSeconds;
	private int                 _synchingDepositionNumber;
	private int                 _synchingDepositionCount;
	private double              _batchPaddingDurationSeconds;
	private int                 _batchLimitSynchedWordThreshold;
	private int                 _gapLimitSynchedWordThreshold;
	private int                 _batchRetryThreshold;
	private float               _medianScore;
	private float               _averageScore;
	private float               _averageScore99th;
	private float               _ninetyNinePctAbove;
	private float               _ninetyPctAbove;
	private float               _weightedAverageScore;
	/// <summary>
	/// Raises Elapsed every 500 ms, repeating, on a thread-pool thread; it is started and stopped
	/// with the view's appearance.
	/// </summary>
	private System.Timers.Timer _progressTimer;
	private TimeSpan            _synchingDepositionTimeElapsed;
	/// <summary>
	/// Holds the job of the deposition being synced, so that StopAutoSync and the progress timer
	/// can reach it; it is cleared in the run loop's finally block.
	/// </summary>
	private ITranscriptSyncJob? _currentJob;
	private IStoreClient        _store;
	/// <summary>
	/// Makes OnViewAppeared apply default settings on the first appearance only.
	/// </summary>
	private bool                _isFirstShown       = true;

	public TranscriptSyncStatusViewModel(ITranscriptSyncService syncService, IAutoSyncSettingsViewModel settingsModel, ITranscriptToolkit transcriptToolkit,
	                                     IStoreClient store, IViewModelContext viewModelContext)
		: base(viewModelContext)
	{
		DisplayName        = "ProSync QC";
		TranscriptToolkit  = transcriptToolkit;
		SettingsModel      = settingsModel;
		SyncService        = syncService;
		_store             = store;
		_progressTimer     = new System.Timers.Timer(TimeSpan.FromSeconds(0.5));
		_progressTimer.Elapsed += ProgressTimer_Elapsed;

		this.SetViewSynchronizationEnabled(Depositions);
		this.SetViewSynchronizationEnabled(SelectedDepositions);
	}

	#region Commands
	#region Event Methods
	public IAutoSyncSettingsViewModel         SettingsModel     { get; }
	public ITranscriptToolkit                 TranscriptToolkit { get; set; }
	public ITranscriptSyncService             SyncService       { get; }
	public ITranscriptSyncJob?                CurrentJob
	{
		get => _currentJob;
		set => Notifier.SetProperty(ref _currentJob, value);
	}
	public OblaRo.Collections.ObservableList<TranscriptSyncStatusItemViewModel>  Depositions         { get; } = new();
	public OblaRo.Collections.ObservableList<TranscriptSyncStatusItemViewModel>  SelectedDepositions { get; } = new();
	public IExecutionStatus?                                                    ExecutionStatus
	{
		get => _executionStatus;
		set => Notifier.SetProperty(ref _executionStatus, value);
	}
	public IExecutionStatus?                                                    DepositionExecutionStatus
	{
		get => _depositionExecutionStatus;
		set => Notifier.SetProperty(ref _depositionExecutionStatus, value);
	}
	public int                                                                  SynchingDepositionNumber
	{
		get => _synchingDepositionNumber;
		set => Notifier.SetProperty(ref _synchingDepositionNumber, value);
	}
	public int                                                                  SynchingDepositionCount
	{
		get => _synchingDepositionCount;
		set => Notifier.SetProperty(ref _synchingDepositionCount, value);
	}
	public TimeSpan                                                             SynchingDepositionTimeElapsed
	{
		get => _synchingDepositionTimeElapsed;
		set => Notifier.SetProperty(ref _synchingDepositionTimeElapsed, value);
	}
	public TranscriptSyncStatusItemViewModel?                                   SynchingDeposition
	{
		get => _synchingDeposition;
		set => Notifier.SetProperty(ref _synchingDeposition, value);
	}
	public bool                                                                 IsSyncing
	{
		get => _isSynching;
		set => Notifier.SetProperty(ref _isSynching, value);
	}

	public string StatusCaption
	{
		get => _statusCaption;
		set => Notifier.SetProperty(ref _statusCaption, value);
	}

	/// <summary>
	/// True while a run is active or winding down after a stop request, so progress stays visible
	/// until the run loop ends.
	/// </summary>
	public bool IsStatusVisible => Status == AutoSyncStatus.Syncing || Status == AutoSyncStatus.Cancelling;
	public bool IsStopping      => Status == AutoSyncStatus.Cancelling;

	public AutoSyncStatus Status {
		get => _status;
		set {
			// SetProperty reports false when the value is unchanged, so the dependent properties
			// are notified only on a real change.
			if (!Notifier.SetProperty(ref _status, value, out _)) { return; }
			OnPropertyChanged(nameof(IsStatusVisible));
			OnPropertyChanged(nameof(IsStopping));
			OnPropertyChanged(nameof(Status));
		}
	}

	public double BatchPaddingDurationSeconds {
		get => _batchPaddingDurationSeconds;
		set => Notifier.SetProperty(ref _batchPaddingDurationSeconds, value);
	}

	public double TranscriptLineBeginPaddingSeconds {
		get => _transcriptLineBeginPaddingSeconds;
		set => Notifier.SetProperty(ref _transcriptLineBeginPaddingSeconds, value);
	}

	public double BatchClipDurationSeconds {
		get => _batchClipDuration;
		set => Notifier.SetProperty(ref _batchClipDuration, value);
	}

	public double FirstBatchClipDurationSeconds {
		get => _firstBatchClipDuration;
		set => Notifier.SetProperty(ref _firstBatchClipDuration, value);
	}

	public int BatchLineCount {
		get => _batchLineCount;
		set => Notifier.SetProperty(ref _batchLineCount, value);
	}

	public int FirstBatchLineCount {
		get => _firstBatchLineCount;
		set => Notifier.SetProperty(ref _firstBatchLineCount, value);
	}

	public int RerunGapsWithMinLineCount {
		get => _rerunGapsWithMinLineCount;
		set => Notifier.SetProperty(ref _rerunGapsWithMinLineCount, value);
	}

	public double RerunGapsWithMinDurationSeconds {
		get => _rerunGapsWithMinDuration;
		set => Notifier.SetProperty(ref _rerunGapsWithMinDuration, value);
	}

	public int AudioSampleRate {
		get => _audioSampleRate;
		set => Notifier.SetProperty(ref _audioSampleRate, value);
	}

	public bool IncludeDisfluencies {
		get => _includeDisfluencies;
		set => Notifier.SetProperty(ref _includeDisfluencies, value);
	}

	public bool Conservative {
		get => _conservative;
		set => Notifier.SetProperty(ref _conservative, value);
	}

	public int GapLimitSynchedWordThreshold {
		get => _gapLimitSynchedWordThreshold;
		set => Notifier.SetProperty(ref _gapLimitSynchedWordThreshold, value);
	}

	public int BatchLimitSynchedWordThreshold {
		get => _batchLimitSynchedWordThreshold;
		set => Notifier.SetProperty(ref _batchLimitSynchedWordThreshold, value);
	}

	public int BatchRetryThreshold {
		get => _batchRetryThreshold;
		set => Notifier.SetProperty(ref _batchRetryThreshold, value);
	}


	public float AverageScore {
		get => _averageScore;
		set => Notifier.SetProperty(ref _averageScore, value);
	}

	public float WeightedAverageScore {
		get => _weightedAverageScore;
		set => Notifier.SetProperty(ref _weightedAverageScore, value);
	}

	public float AverageScore99th {
		get => _averageScore99th;
		set => Notifier.SetProperty(ref _averageScore99th, value);
	}

	public float MedianScore {
		get => _medianScore;
		set => Notifier.SetProperty(ref _medianScore, value);
	}

	public float NinetyNinePctAbove {
		get => _ninetyNinePctAbove;
		set => Notifier.SetProperty(ref _ninetyNinePctAbove, value);
	}

	public float NinetyPctAbove {
		get => _ninetyPctAbove;
		set => Notifier.SetProperty(ref _ninetyPctAbove, value);
	}

	/// <summary>
	/// Each wrapper passes a read-only view of the chosen list, selected or all, to the shared
	/// worker.
	/// </summary>
	public Task DeleteHistoryForSelected()                 => DeleteHistory(SelectedDepositions.ReadOnly);
	public Task LoadHistoryForSelected()                   => LoadHistory(SelectedDepositions.ReadOnly);
	public Task LoadHistoryForAll()                        => LoadHistory(Depositions.ReadOnly);

	public Task CopySelectedWithHistoryToClipboard() => CopyToClipboard(SelectedDepositions.ReadOnly, includeHistory: true);
	public Task CopySelectedToClipboard()            => CopyToClipboard(SelectedDepositions.ReadOnly, includeHistory: false);
	public Task CopyAllWithHistoryToClipboard()      => CopyToClipboard(Depositions.ReadOnly, includeHistory: true);
	public Task CopyAllToClipboard()                 => CopyToClipboard(Depositions.ReadOnly, includeHistory: false);

	/// <summary>
	/// Builds the text on a thread-pool thread; an empty list leaves the clipboard untouched and
	/// shows no notification.
	/// </summary>
	public Task CopyToClipboard(IReadOnlyList<TranscriptSyncStatusItemViewModel> depos, bool includeHistory) => Task.Run(() => {
		if (depos.Count == 0) { return; }
		var status = GetSyncStatusTsv(depos, includeHistory);
		ViewModelContext.Clipboard.Set(status);
		ViewModelContext.AppMessenger.Notify("Copied sync status to clipboard");
	});

	/// <summary>
	/// Loads history for the depositions one after another on a thread-pool thread; an empty list
	/// does nothing.
	/// </summary>
	public Task LoadHistory(IReadOnlyList<TranscriptSyncStatusItemViewModel> depos) => Task.Run(() => {
		if (depos.Count == 0) { return; }
		foreach (var depo in depos) {
			depo.LoadHistory();
		}
		ViewModelContext.AppMessenger.Notify("Loaded history for selected transcripts");
	});

	public Task DeleteHistory(IReadOnlyList<TranscriptSyncStatusItemViewModel> depos) => Task.Run(() => {
		if (depos.Count == 0) { return; }
		foreach (var depo in depos) {
			depo.DeleteHistory();
		}
		ViewModelContext.AppMessenger.Notify("Deleted history for selected transcripts");
	});

	// Stop auto sync for current job
	public async Task StopAutoSync()
	{
		if (Status == AutoSyncStatus.Syncing) {
			Status = AutoSyncStatus.Cancelling;
		}

		if (CurrentJob is { } job) {
			await job.Stop();
		}
	}

	// Returns true if the current job was cleared
	private bool ClearCurrentJob(ITranscriptSyncJob? ifEqualsThis = null)
	{
		if (ifEqualsThis is null || CurrentJob == ifEqualsThis) {
			CurrentJob = null;
			return true;
		}

		return false;
	}

	public async Task AutoSyncSelected()
	{
		// The license scope is checked before anything else; without it the user gets a warning
		// and nothing runs.
		if (!await _store.HasAuthScope("admin.qctool:execute")) {
			await NavigationService.ShowWarningDialog("This feature is not available for the current license activation.", "ProSync Error");
			return;
		}

		var depos = SelectedDepositions.ReadOnly;
		if (depos.Count == 0) { return; }
		// The case hold taken here is released only by the outer finally, after the whole run has
		// ended.
		if (!ViewModelContext.Case.TryHold(out var caseContext)) { return; }

		try {
			// A single selected deposition without media segments stops the whole run before the
			// confirmation dialog appears.
			if (depos.Any(d => d.Item.ChildCount == 0)) {
				await NavigationService.ShowWarningDialog("One or more selected depositions have no media segments assigned."
				                                          + Str.Nl2 +
				                                          "Use the Sync & Edit Transcripts tool to assign media segments, then try again.", "ProSync Error");
				return;
			}
			var depoIds     = depos.Select(d => d.Item.Id).Join(Str.Nl, maxCount: 5);
			var mb          = MessageBox.QuestionWithCancel("The following transcripts will be fully auto-synced using the current settings. Any existing sync will first be cleared:"
			                                                + Str.Nl2 + depoIds + Str.Nl2 +
			                                                "Do you want to continue?", "ProSync", "Yes, Continue");
			if (await NavigationService.ShowMessageDialog(mb) != DialogResult.Yes) { return; }
			var sw = System.Diagnostics.Stopwatch.StartNew();
			try {
				IsSyncing = true;
				Status = AutoSyncStatus.Syncing;
				SynchingDepositionCount = depos.Count;
				SynchingDepositionNumber = 0;
				// Settings are read once, so every deposition in this run uses the same settings
				// even if they are edited mid-run.
				var settings = SettingsModel.GetSettings();

				await Task.Run(async () => {
					var status              = new ExecutionStatus();
					ExecutionStatus         = status;
					// Total media duration of all selected depositions; a deposition with no
					// children adds a zero TimeSpan.
					var totalDuration       = depos.Sum(d => d.Item.Children.Select(c => c.Duration).DefaultIfEmpty().Sum());
					foreach (var depo in depos) {
						// This deposition's share of the total media duration, e.g. 30 minutes of
						// 120 gives 0.25; it is added to PercentComplete in the finally block
						// whether the sync succeeds or fails.
						var percent = (float)Convert.ToDouble(depo.Item.Children.Select(c => c.Duration).DefaultIfEmpty().Sum().TotalSeconds / totalDuration.TotalSeconds);
						// Checked before each deposition, so a stop request lets the current job
						// end through Stop and then starts no further ones.
						if (Status == AutoSyncStatus.Cancelling) { break; }
						SynchingDepositionNumber++;
						SynchingDeposition = depo;
						ITranscriptSyncJob? job = null;
						try {
							status.Message = $"Syncing '{depo.Item.Id}' ({SynchingDepositionNumber} of {SynchingDepositionCount})...";
							// Example: a transcript at depo1.xml is backed up as
							// depo1.before-autosync.xml; no backup is written when the transcript
							// fails to load.
							if (TranscriptToolkit.TryLoadTranscriptDto(depo.Item, out var dto, true)) {
								// write the original transcript to a backup in the same directory just
								// in case the auto sync unrecoverably fails so we can restore the original
								var tempPath = Path.ChangeExtension(depo.Item.Transcript.GetAbsoluteFilePath(), ".before-autosync.xml");
								TranscriptToolkit.SaveTranscriptDto(tempPath, dto, 0);
							}
							// The job is published as CurrentJob before it is awaited, so
							// StopAutoSync and the progress timer can see it while it runs.
							job              = await SyncService.AddToSyncQueue(depo.Item, settings);
							CurrentJob       = job;
							DepositionExecutionStatus = job.Status;
							await job.Task;
							await Task.Delay(1000);
							depo.LoadHistory();
							ComputeStats();
						}
						catch (OperationCanceledException) {
							throw;
						}
						catch (Exception ex) {
							// Other failures are collected so the loop moves on to the next
							// deposition.
							status.Exceptions.Add(ex);
						}
						finally {
							SynchingDeposition = null;
							DepositionExecutionStatus = null;
							status.PercentComplete += percent;
							ClearCurrentJob(job);
						}
					}
					// Collected errors surface together after all depositions have been tried, and
					// the outer catch logs them.
					if (status.HasErrors) {
						throw new AggregateException(status.Exceptions);
					}
				});
				sw.Stop();
			} catch (OperationCanceledException) {
				// Cancelled by user
			} catch (Exception ex) {
				Log.Handle(ex);
			}
			finally {
				SynchingDeposition = null;
				IsSyncing          = false;
				Status = AutoSyncStatus.Activated;
			}
		}
		finally {
			caseContext?.Dispose();
		}
	}

	/// <summary>
	/// The rebuild must finish first, because loading history iterates the rebuilt Depositions
	/// list.
	/// </summary>
	public Task Refresh() => Task.Run(async () => {
		await RebuildDepositionOptions();
		await LoadHistoryForAll();
	});

	/// <summary>
	/// This class sets only Syncing, Cancelling and Activated itself.
	/// </summary>
	public enum AutoSyncStatus
	{
		Unavailable,
		ReadyForActivation,
		Activating,
		Activated,
		Syncing,
		Cancelling
	}
	#endregion
	#endregion
	#region Framework Overrides
	/// <summary>
	/// Removing the handler before adding it keeps repeated appearances from subscribing more than
	/// once.
	/// </summary>
	protected override void OnViewAppeared()
	{
		if (ViewModelContext.Case.IsCaseOpen) {
			TranscriptToolkit.DepositionsChanged -= TranscriptToolkit_DepositionsChanged;
			TranscriptToolkit.DepositionsChanged += TranscriptToolkit_DepositionsChanged;
		}
		base.OnViewAppeared();
		// The sync settings are set to defaults when the view first appears only, so the user's
		// edits persist across later appearances.
		var settings = new ForcedAlignerSettings();
		settings.SetDefaults();
		if (_isFirstShown) { _isFirstShown = false; SettingsModel.SetSettings(settings); }
		_progressTimer.Start();
		Refresh().HandleFaulted();
	}

	protected override void OnViewDisappeared()
	{
		// While the view is hidden the elapsed time stops updating.
		_progressTimer.Stop();
		base.OnViewDisappeared();
	}

	/// <summary>
	/// The handler is removed before the lists are cleared, and selections are cleared before the
	/// list they belong to.
	/// </summary>
	protected override async Task OnCaseClosed(CaseClosedMessage msg)
	{
		TranscriptToolkit.DepositionsChanged -= TranscriptToolkit_DepositionsChanged;
		await base.OnCaseClosed(msg);
		SelectedDepositions.Clear();
		Depositions.Clear();
	}

	/// <summary>
	/// The list is refreshed before subscribing, so the initial load does not also come through the
	/// change handler.
	/// </summary>
	protected override async Task OnCaseOpened(CaseOpenedMessage msg)
	{
		await base.OnCaseOpened(msg);
		await Refresh();
		TranscriptToolkit.DepositionsChanged += TranscriptToolkit_DepositionsChanged;
	}
	#endregion
	/// <summary>
	/// Runs under a case hold that the finally block releases; if the case cannot be held, the list
	/// is left as it was.
	/// </summary>
	private async Task RebuildDepositionOptions()
	{
		if (!ViewModelContext.Case.TryHold(out var caseContext)) { return; }
		try {
			var depositions = TranscriptToolkit.Depositions;
			// Any deposition without a transcript fails the guard, and the list is not rebuilt.
			foreach (var d in depositions) {
				Guard.IsNotNull(d.Transcript);
			}
			// Children are loaded only for depositions that have none loaded yet, all through one
			// read repository that is disposed once loading ends.
			var toLoad      = depositions.Where(d => !d.HasLoadedChildren).ToReadOnly();
			if (toLoad.Count > 0) {
				using var repo    = await caseContext.Repository.OpenRead();
				await repo.LoadChildren(toLoad);
			}
			// One set of default settings is shared by every item view model built below.
			var settings    = new ForcedAlignerSettings();
			settings.SetDefaults();
			var vms         = depositions.SelectToReadOnly(d => new TranscriptSyncStatusItemViewModel(d, settings, ViewModelContext));
			Depositions.SetItems(vms);
			ComputeStats();
		}
		finally {
			caseContext?.Dispose();
		}
	}

	/// <summary>
	/// Scores come only from depositions whose SyncInfo has a score; with none, DefaultIfEmpty
	/// supplies a single zero, so the averages are zero.
	/// </summary>
	private void ComputeStats()
	{
		var depos           = Depositions.ReadOnly;
		var scores          = depos.Select(d => d.Item.Attributes?.SyncInfo?.Score).WhereHasValue().ToList()
		                           .DefaultIfEmpty();
		var descendingScores= scores.OrderDescending();
		// The lowest scores are dropped by truncating count times 0.99, e.g. 10 scores give
		// Take(9) and 50 give 49; with a single score Take(0) is empty, so the fallback below adds
		// the highest score.
		var scores99th      = descendingScores.Take((int)(scores.Count() * 0.99)).ToList(); 
		if (scores99th.Count == 0) {
			scores99th.Add(descendingScores.DefaultIfEmpty(0).First());
		}
		// The total includes unscored depositions, so their duration counts in the denominator of
		// the weighted average.
		var totalSeconds    = depos.Select(d => d.Duration).DefaultIfEmpty().Sum().TotalSeconds;
		// Each score is weighted by its duration share, e.g. 80 over 1 hour and 90 over 3 hours in
		// a 4-hour total give 20 + 67.5 = 87.5.
		var weightedAverage = depos.Where(d => d.Item.Attributes?.SyncInfo?.Score != null)
		                           .Select(d => d.Item.Attributes!.SyncInfo!.Score * d.Duration.TotalSeconds / totalSeconds)
		                           .DefaultIfEmpty().Sum();
		
		AverageScore99th    = scores99th.Average();
		AverageScore        = scores.Average();
		WeightedAverageScore= (float)weightedAverage;
		MedianScore         = scores.Median();
		NinetyPctAbove      = scores.Percentile(0.1f);
		NinetyNinePctAbove  = scores.Percentile(0.01f);
		return;
	}

	/// <summary>
	/// The header row has eight columns; depositions without current SyncInfo get no rows at all,
	/// and their history is skipped as well.
	/// </summary>
	private static string GetSyncStatusTsv(IReadOnlyList<TranscriptSyncStatusItemViewModel> depos, bool includeHistory)
	{
		var sb = new StringBuilder();
		sb.AppendLine("Transcript ID\tDuration\tScore\tRuntime\tRate\tMax Skip\tVersion\tSynched On");
		foreach (var depo in depos) {
			var info = depo.Item.GetAttributes().SyncInfo;
			if (info is not null) {
				sb.AppendLine(GetSyncStatusTsv(depo.Item, depo.Duration, info));
				if (includeHistory) {
					// Cached history is used when present; otherwise it is loaded here, so copying
					// with history can read the store.
					foreach (var h in depo.Item.Transcript.SyncHistory ?? depo.LoadHistory()) {
						sb.AppendLine(GetSyncStatusTsv(depo.Item, depo.Duration, h));
					}
				}
			}
		}
		return sb.ToString();
	}

	/// <summary>
	/// Builds one row: the transcript ID is quoted and any missing sync field becomes an empty
	/// cell, so the column count always matches the header.
	/// </summary>
	private static string GetSyncStatusTsv(Deposition depo, TimeSpan duration, TranscriptSyncInfo? syncInfo)
	{
		var transcriptId = depo.Id ?? String.Empty;
		var dr = duration.ToDurationString();
		var sc = syncInfo?.Score.ToString() ?? "";
		var rt = syncInfo?.SynchRuntime.ToString() ?? "";
		var sr = syncInfo?.SynchRate.ToString() ?? "";
		var sk = syncInfo?.MaxContiguousSkippedLineCount.ToString() ?? "";
		var vr = syncInfo?.SynchedByVersion.ToString() ?? "";
		var so = syncInfo?.SynchedOn.ToTranscriptDateTimeString() ?? "";
		return $"\"{transcriptId}\"\t{dr}\t{sc}\t{rt}\t{sr}\t{sk}\t{vr}\t{so}";
	}

	/// <summary>
	/// Any change to the toolkit's depositions triggers a full refresh, both rebuild and history.
	/// </summary>
	private Task TranscriptToolkit_DepositionsChanged(object? sender, EventArgs e) => Refresh();

	/// <summary>
	/// Runs on a timer thread; it measures local wall-clock time since the job was created and
	/// shows zero when no job is running.
	/// </summary>
	private void ProgressTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
	{
		if (CurrentJob is { } job) {
			SynchingDepositionTimeElapsed = DateTime.Now - job.CreatedOn;
		}
		else {
			SynchingDepositionTimeElapsed = TimeSpan.Zero;
		}
	}
}

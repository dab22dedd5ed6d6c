using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts.Gentle;
using OblaRo.ViewModels.Designations;
using System.Diagnostics;
using System.Globalization;

namespace OblaRo.Transcripts;

#region TranscriptSyncService

/// <summary>
/// The default transcript syncing implementation.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(ITranscriptSyncService))]
public class TranscriptSyncService
	: ServiceBase
	, ITranscriptSyncService
{
	/// <summary>
	/// A new aligner is created from each job's settings.
	/// </summary>
	private readonly Func<IForcedAlignerSettings, IForcedAligner> _alignerFactory;

	#region Properties

	/// <summary>
	/// This holds waiting jobs only. The running job is held in Current, not here.
	/// </summary>
	protected ObservableList<TranscriptSyncJob> Queue { get; } = new ObservableList<TranscriptSyncJob>();
	private ITranscriptToolkit TranscriptToolkit => MediaContext.TranscriptToolkit;
	private IMediaContext MediaContext { get; }
	private CaseScopedOperation SyncOp { get; }

	/// <summary>
	/// Gets the current sync job.
	/// </summary>
	public ITranscriptSyncJob? Current { get; private set; }

	/// <summary>
	/// Gets a value indicating whether there is sync work going on.
	/// </summary>
	public bool IsSyncing => Current != null;

	#endregion // Properties

	#region Constructors

	/// <summary>
	/// Initializes a new instance of the <see cref="TranscriptSyncService"/> class.
	/// </summary>
	/// <param name="alignerFactory">A factory function for an <see cref="IForcedAligner" /> instance.</param>
	/// <param name="workList">The work list service.</param>
	/// <param name="mediaContext">The media context.</param>
	/// <param name="oblaRoContext">The OblaRo runtime context.</param>
	public TranscriptSyncService(
		Func<IForcedAlignerSettings, IForcedAligner> alignerFactory,
		IWorkList workList,
		IMediaContext mediaContext,
		Lazy<IOblaRoContext> oblaRoContext)
		: base(oblaRoContext)
	{
		_alignerFactory = alignerFactory;
		MediaContext = mediaContext;

		SyncOp = new CaseScopedOperation("Sync Transcript", TaskDispatcher.LongRunning, workList);

		// An autosync that died with the app leaves its checkpoint folder behind; sweep the
		// expired ones so the work folder does not grow without bound.
		_ = Task.Run(SweepExpiredCheckpoints).HandleFaulted();
	}

	private void SweepExpiredCheckpoints()
	{
		try
		{
			// This runs off the constructor's thread. A failure is logged as a warning and never
			// stops the service.
			int removed = SyncCheckpointStore.SweepExpired(OblaRoContext.Paths.ProSyncWorkFolder, SyncCheckpointStore.DefaultRetention);
			if (removed > 0)
				Log.Info($"ProSync checkpoint sweep removed {removed} expired checkpoint set(s).");
		}
		catch (Exception ex)
		{
			Log.Warning("ProSync checkpoint sweep failed.", details: ex.Message);
		}
	}

	#endregion // Constructors

	#region Methods

	/// <inheritdoc />
	public async Task<ITranscriptSyncJob> AddToSyncQueue(Deposition deposition, IForcedAlignerSettings settings)
	{
		if (!OblaRoContext.Case.TryHold(out ICaseContext? caseContext))
			throw new CaseNotAvailableException();

		using (caseContext)
		{
			(IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments) = await LoadSyncInputs(deposition, caseContext);
			// The same list is passed as the lines to sync and as all lines, so the whole
			// transcript is synced.
			return AddToSyncQueue(deposition, allLines, allLines, allSegments, settings);
		}
	}

	/// <summary>
	/// Loads the inputs a transcript sync needs: the transcript line models and the prepared
	/// segment models.
	/// </summary>
	private async Task<(IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments)> LoadSyncInputs(Deposition deposition, ICaseContext caseContext)
	{
		if (!deposition.TryGetTranscriptLines(out IReadOnlyArray<TranscriptLine>? allLineRecords))
			throw new Exception("Failed to load lines for transcript.");

		await deposition.LoadChildren(caseContext.Repository);

		IReadOnlyArray<DepositionSegment> segments = deposition.Children.ReadOnly;
		IReadOnlyArray<ITranscriptSegmentViewModel> allSegments = segments.SelectToReadOnly(TranscriptToolkit.CreateSegmentModel);
		foreach (ITranscriptSegmentViewModel segment in allSegments)
			await segment.PrepareSegment();

		List<ITranscriptLineViewModel> allLines = TranscriptToolkit.CreateLineModels(allLineRecords!, deposition);
		Transcript? transcript = deposition.Transcript;

		// A transcript with no lines, no segments or no transcript record cannot be aligned.
		if (allLines.Count == 0 || allSegments.Count == 0 || transcript == null)
			throw new Exception("Failed to set up lines and segments for alignment.");

		// All segments (not only those being synced) need their media to be present.
		foreach (ITranscriptSegmentViewModel segment in allSegments)
			if (!segment.Item.TryFindExistingMediaPath(out _))
				throw new Exception("Media not found.");

		return (allLines, allSegments);
	}

	/// <summary>
	/// Queues a sync of a transcript that was paused earlier, reusing its on-disk progress and
	/// re-deriving every input.
	/// Returns <see langword="null"/> when there is nothing resumable for this transcript (no
	/// pause, or the transcript/media changed since the pause). A sync already queued or running
	/// for the deposition is returned unchanged.
	/// </summary>
	public async Task<ITranscriptSyncJob?> TryResumeSync(Deposition deposition)
	{
		if (!OblaRoContext.Case.TryHold(out ICaseContext? caseContext))
			throw new CaseNotAvailableException();

		using (caseContext)
		{
			using (TimedLocker.Lock(SyncLock))
			{
				// This runs first so that a second resume or sync request for the same deposition
				// returns the job already queued or running and does not add a duplicate. It is
				// checked under SyncLock because Current and Queue are only touched there.
				ITranscriptSyncJob? existingJob = Current?.Deposition == deposition
					? Current
					: Queue.FirstOrDefault(j => j.Deposition == deposition);

				if (existingJob is not null)
					return existingJob;
			}

			// Without a parseable pause record there is nothing to resume. This check comes after
			// the existing-job check, so a running job is still returned.
			if (!ProSyncPauseState.TryParse(deposition.Attributes?.ProSyncPauseState, out ProSyncPauseState? pauseState))
				return null;

			string folderPath = GetCheckpointFolderPath(deposition, caseContext);
			// A resume needs three things: checkpoints on disk, a checkpoint fingerprint equal to
			// the one recorded at pause time, and the aligner settings recorded when the store was
			// opened. Lacking any of these, the saved progress cannot be used.
			if (!SyncCheckpointStore.TryPeek(folderPath, out SyncCheckpointPeek peek)
				|| !string.Equals(peek.Fingerprint, pauseState.Fingerprint, StringComparison.Ordinal)
				|| peek.AlignerSettings is null || peek.AlignerSettings.Length == 0)
			{
				// A pause recorded by another machine is left alone; this machine has nothing
				// to resume.
				if (!pauseState.IsPausedElsewhere)
					await InvalidateResumeState(deposition, caseContext, folderPath);

				return null;
			}

			// Rebuild the settings the paused sync ran with.
			IForcedAlignerSettings? settings = null;
			try
			{
				settings = new JsonSerializer().DeserializeObject<ForcedAlignerSettings>(peek.AlignerSettings);
			}
			catch (Exception ex)
			{
				Log.Warning("ProSync resume: failed to read the paused sync's settings.", details: ex.Message);
			}

			// Unreadable settings leave no way to rebuild the paused run, so its progress is
			// discarded.
			if (settings is null)
			{
				await InvalidateResumeState(deposition, caseContext, folderPath);
				return null;
			}

			(IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments) = await LoadSyncInputs(deposition, caseContext);

			TranscriptionSource live = await TranscriptionSource.Create(deposition, allLines, allLines, allSegments, settings, MediaContext);
			// The fingerprint is recomputed from freshly loaded lines, segments and media, using
			// the recovered settings. Any edit made since the pause gives a different string, and
			// then the checkpoints are dropped instead of being applied to inputs that no longer
			// match.
			if (!string.Equals(SyncCheckpointStore.ComputeFingerprint(live, settings), pauseState.Fingerprint, StringComparison.Ordinal))
			{
				// The transcript or the media changed since the pause, so the inputs that produced
				// the progress are gone and its coordinates are meaningless. Re-sync from scratch.
				Log.Info("ProSync resume: transcript or media changed since the pause; checkpoints invalidated.");
				await InvalidateResumeState(deposition, caseContext, folderPath);
				return null;
			}

			return AddToSyncQueue(deposition, allLines, allLines, allSegments, settings);
		}
	}

	/// <summary>
	/// Discards a paused sync: deletes its on-disk progress and clears the pointer so the deposition
	/// re-syncs from the beginning the next time it is synced.
	/// </summary>
	public async Task DiscardPausedSync(Deposition deposition)
	{
		if (!OblaRoContext.Case.TryHold(out ICaseContext? caseContext))
			throw new CaseNotAvailableException();

		using (caseContext)
		{
			string folderPath = GetCheckpointFolderPath(deposition, caseContext);
			await InvalidateResumeState(deposition, caseContext, folderPath);
		}
	}

	/// <summary>
	/// Gets the pause state recorded on the deposition, or <see langword="null"/> when there is
	/// nothing paused. Clears a stale pointer (missing folder, changed transcript) as a side
	/// effect.
	/// </summary>
	public async Task<ProSyncPauseState?> GetPausedSyncState(Deposition deposition)
	{
		if (!ProSyncPauseState.TryParse(deposition.Attributes?.ProSyncPauseState, out ProSyncPauseState? pauseState))
			return null;

		if (!OblaRoContext.Case.TryHold(out ICaseContext? caseContext))
			throw new CaseNotAvailableException();

		using (caseContext)
		{
			if (pauseState!.IsPausedElsewhere)
			{
				// The other machine's pause-state write is authoritative and this one must not
				// clear it.
				return pauseState;
			}

			string folderPath = GetCheckpointFolderPath(deposition, caseContext);
			// Unlike TryResumeSync, this does not check that settings were recorded. A pause can
			// be reported here and still be rejected on resume.
			if (!SyncCheckpointStore.TryPeek(folderPath, out SyncCheckpointPeek peek) || !string.Equals(peek.Fingerprint, pauseState.Fingerprint, StringComparison.Ordinal))
			{
				await InvalidateResumeState(deposition, caseContext, folderPath);
				return null;
			}

			return pauseState;
		}
	}

	/// <inheritdoc />
	public ITranscriptSyncJob AddToSyncQueue(Deposition deposition, IReadOnlyList<ITranscriptLineViewModel> syncLines, IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments, IForcedAlignerSettings settings)
	{
		if (!OblaRoContext.Case.TryHold(out ICaseContext? caseContext))
			throw new CaseNotAvailableException();

		using (caseContext)
		{
			// The same token is held by the job and captured by the work, so a pause requested
			// through the job is what Align sees.
			SyncPauseToken pauseToken = new SyncPauseToken();
			CaseScopedExecutionToken token = SyncOp.CreateToken(caseContext);
			Work work = token.CreateWork(async (s) =>
			{
				s.Message = $"Syncing '{deposition.Id}'...";
				await Align(deposition, syncLines, allLines, allSegments, settings, s, pauseToken);
			});

			TranscriptSyncJob newJob = new TranscriptSyncJob(deposition, syncLines, allLines, allSegments, settings, work, pauseToken);
			// The job is queued without waiting, and the caller gets it back before it runs.
			// Faults from the queue and run chain are handled by HandleFaulted, not by the caller.
			_ = AddToSyncQueue(newJob, token).HandleFaulted();

			return newJob;
		}
	}

	private async Task AddToSyncQueue(TranscriptSyncJob job, CaseScopedExecutionToken token)
	{
		using (token)
		{
			bool isNowCurrent;
			using (TimedLocker.Lock(SyncLock))
			{
				// Queue is not thread-safe on its own, so `Current` and `Queue` are only touched
				// under the lock.
				if (Current is null)
				{
					Current = job;
					isNowCurrent = true;
				}
				else
				{
					Queue.Add(job);
					isNowCurrent = false;
				}
			}

			if (isNowCurrent)
				await RunSyncJob(job);
		}
	}

	// Runs a job and, once it finishes (or fails), starts the next queued one.
	private async Task RunSyncJob(TranscriptSyncJob job)
	{
		try
		{
			// Listeners are told about the new Current before the work starts.
			OnPropertyChanged(nameof(Current));
			OnPropertyChanged(nameof(IsSyncing));

			await job.Start();
		}
		finally
		{
			TranscriptSyncJob? nextJob;
			using (TimedLocker.Lock(SyncLock))
			{
				bool isCurrent = Current == job;
				// Only the job that is current may hand off to the next one.
				Guard.IsTrue(isCurrent);

				// Jobs run in the order they were added. Current is set to the next job inside the
				// lock, so IsSyncing stays true between jobs.
				if (Queue.Count > 0)
				{
					nextJob = Queue[0];
					Queue.RemoveAt(0);
					Current = nextJob;
				}
				else
				{
					nextJob = null;
					Current = null;
				}
			}

			OnPropertyChanged(nameof(Current));
			OnPropertyChanged(nameof(IsSyncing));

			// Jobs run one after another by recursion. The call that started the first job keeps
			// awaiting until the queue is empty.
			if (nextJob is not null)
				await RunSyncJob(nextJob);
		}
	}

	private async Task<PageLineRange> Align(
		Deposition deposition,
		IReadOnlyList<ITranscriptLineViewModel> syncLines,
		IReadOnlyList<ITranscriptLineViewModel> allLines,
		IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
		IForcedAlignerSettings settings,
		IExecutionStatus status,
		SyncPauseToken? pauseToken = null)
	{
		if (!OblaRoContext.Case.TryHold(out ICaseContext? caseContext))
			throw new CaseNotAvailableException();

		// The early return skips the using block below, so the case hold taken above is released
		// here.
		if (syncLines.Count == 0)
		{
			caseContext?.Dispose();
			return PageLineRange.Empty;
		}

		using (caseContext)
		using (OblaRoContext.SuppressSystemSleep())
		{
			Stopwatch sw = Stopwatch.StartNew();

			var syncSource = await TranscriptionSource.Create(deposition, syncLines, allLines, allSegments, settings, MediaContext);
			ILineSink? log = null;

			// This indexing is valid only because syncLines was checked to be non-empty above.
			PageLineRange pageLineRange = syncLines[0].Item.PageLine.To(syncLines[^1].Item.PageLine);
			string rangeString = syncSource.IsFullSync ? "full" : $"{pageLineRange.BeginPgLn}-{pageLineRange.EndPgLn}";

			if (settings.IsLoggingEnabled)
			{
				string logFileSuffix = "." + rangeString + "-log.txt";
				// Path.ChangeExtension replaces the transcript's extension. For example,
				// "Depo1.ptx" in a full sync gives "ProSyncLog-Depo1.full-log.txt".
				string logFileName = Path.ChangeExtension(deposition.Transcript!.Filename, logFileSuffix);
				logFileName = "ProSyncLog-" + logFileName;
				string logFilePath = Path.Combine(OblaRoContext.Paths.LogFolder, logFileName);
				// Each run of the same range starts a fresh log. File.Delete does not throw when
				// the file is absent.
				File.Delete(logFilePath);
				log = new SimpleFileLogger(logFilePath);

				JsonSerializer serializer = new JsonSerializer();
				log.AppendLine("SETTINGS:" + Str.Nl + serializer.Serialize(settings));
			}

			log?.AppendLine($"SYNC BEGIN ({rangeString.ToUpper()}; {syncSource.AudiblePageLineRange} audible).");
			Log.Info("ProSync begin: " + rangeString.ToUpper());

			ISyncCheckpointStore? checkpoints = null;
			try
			{
				using (new TempFolder(MediaContext.FileManager))
				{
					LogSegments(allSegments, log);

					// The overall status is split into bands. The aligner reports into 0 to 0.8
					// and sync assignment into 0.95 to 0.98. A pause during alignment therefore
					// records an overall fraction, not the aligner's own fraction.
					var alignStatus = status.ToRange(0f, 0.8f);
					_ = status.ToRange(0.8f, 0.95f);
					var assignStatus = status.ToRange(0.95f, 0.98f);

					await syncSource.ClearSync();

					// Checkpoints are only used for a whole-transcript alignment.
					checkpoints = syncSource.IsFullSync
						? TryOpenCheckpoints(deposition, caseContext, syncSource, settings, log)
						: null;

					log?.AppendLine($"SYNCING {syncSource.SyncPageLineRange}; {syncSource.SyncTranscriptTimeRange}");
					Transcription transcription = await _alignerFactory(settings).Align(syncSource, log, alignStatus, checkpoints);
					PageLineRange syncedPageLineRange = await syncSource.AssignSyncInfo(transcription, assignStatus);

					if (syncedPageLineRange.IsEmpty)
					{
						log?.AppendLine($"SYNC END; NOTHING SYNCED");
						return PageLineRange.Empty;
					}

					TimeRange transcriptTimeRange = syncSource.GetTranscriptTimeRange(syncedPageLineRange);
					log?.AppendLine($"SYNC END {syncedPageLineRange}; {transcriptTimeRange}");

					// The whole transcript is validated after assignment and before anything is
					// saved, so a failure here writes nothing.
					await TranscriptToolkit.ValidateSync(allLines, allSegments);

					LogSegments(allSegments, log);

					sw.Stop();

					PageLine actualSyncBeginPgLn;
					PageLine actualSyncEndPgLn;

					if (syncSource.IsFullSync)
					{
						TranscriptSyncInfo? info = syncSource.AssignSyncInfo(sw.Elapsed);
						if (info is not null)
						{
							JsonSerializer serializer = new JsonSerializer();
							log?.AppendLine("SYNCINFO:" + Str.Nl + serializer.Serialize(info));
						}
					}

					// Only a full sync clears the pause pointer. A partial sync leaves an earlier
					// whole-transcript pause in place.
					if (syncSource.IsFullSync && deposition.Attributes?.ProSyncPauseState is not null)
					{
						// Pause markers are transient and must not be persisted in the transcript
						// attributes once a sync completes fully.
						deposition.GetAttributes().ProSyncPauseState = null;
					}

					await TranscriptToolkit.SaveTranscript(deposition, syncSource.AllSegments, syncSource.AllLines, caseContext.Repository);

					// Checkpoints only matter while a sync can stop and start; once the
					// source is written the next sync is a new one, so release the space.
					checkpoints?.Complete();

					actualSyncBeginPgLn = syncSource.AllSegments.First(s => !s.PageLineRange.IsEmpty).PageLineRange.Begin;
					actualSyncEndPgLn = syncSource.AllSegments.Last(s => !s.PageLineRange.IsEmpty).PageLineRange.End;

					log?.AppendLine("Saved.");
					log?.AppendLine($"SYNC END ({actualSyncBeginPgLn}-{actualSyncEndPgLn}).");
					Log.Info($"ProSync end: ({actualSyncBeginPgLn}-{actualSyncEndPgLn}).");

					return new PageLineRange(actualSyncBeginPgLn, actualSyncEndPgLn);
				}
			}
			catch (OperationCanceledException) when (pauseToken?.IsPauseRequested == true && checkpoints is not null)
			{
				// This must be read here, because the finally block below then forces the status
				// to 1.
				float percentComplete = status.PercentComplete;
				await SavePauseState(deposition, caseContext, checkpoints, percentComplete, log);
				pauseToken.MarkPaused(percentComplete);
				log?.AppendLine($"SYNC PAUSED ({(int)(percentComplete * 100f)}%).");
				Log.Info($"ProSync paused at {(int)(percentComplete * 100f)}%");
				throw;
			}
			catch (OperationCanceledException)
			{
				log?.AppendLine($"AUTOSYNC END (CANCELLED).");
				Log.Info("Autosync end (cancelled)");
				throw;
			}
			catch (Exception ex)
			{
				log?.AppendLine($"ERROR: {ex.Message}{Str.Nl}{ex.Unwrap().StackTrace}(");
				log?.AppendLine($"AUTOSYNC END (FAILED).");
				Log.Info($"Autosync end (failed): {ex.Message}{Str.Nl}{ex.Unwrap().StackTrace}");

				string errorMessage = $"ProSync failed for the following transcript:{Str.Nl2}{deposition.Id}{Str.Nl2}The error message was '{ex.Message}'.{Str.Nl2}Please see the log for more information.";
				await MediaContext.NavigationService.ShowWarningDialog(errorMessage, "Error", false);

				throw;
			}
			finally
			{
				// This also runs after every catch block, so any value the pause path needs from
				// the status has to be captured before this point.
				status.PercentComplete = 1f;
			}
		}
	}

	/// <summary>
	/// Opens (or resumes) the sync checkpoint store for this run; any failure degrades to an
	/// uncheckpointed sync rather than failing the sync itself.
	/// </summary>
	private ISyncCheckpointStore? TryOpenCheckpoints(Deposition deposition, ICaseContext caseContext, TranscriptionSource syncSource, IForcedAlignerSettings settings, ILineSink? log)
	{
		try
		{
			string folderPath = GetCheckpointFolderPath(deposition, caseContext);
			string fingerprint = SyncCheckpointStore.ComputeFingerprint(syncSource, settings);
			SyncCheckpointStore store = SyncCheckpointStore.OpenOrCreate(folderPath, fingerprint, log);

			// Settings are recorded (not only checked against the fingerprint) so a resume can
			// rebuild them.
			JsonSerializer jsonSerializer = new JsonSerializer();
			// Recording the settings is inside the try block. If serialising fails, the sync runs
			// without checkpoints.
			store.SetAlignerSettings(jsonSerializer.Serialize(settings));

			return store;
		}
		catch (Exception ex)
		{
			log?.AppendLine("[checkpoint] unavailable: " + ex.Message);
			Log.Warning("ProSync checkpointing unavailable; sync will run without resume support.", details: ex.Message);

			return null;
		}
	}

	private string GetCheckpointFolderPath(Deposition deposition, ICaseContext caseContext)
	{
		// The folder path is ProSyncWorkFolder, then the case key, then AutoId; for example AutoId
		// 42 gives ".../<caseKey>/42". Invariant culture keeps the number free of locale-specific
		// formatting.
		string caseKey = ProSyncQueueStore.GetCaseKey(caseContext.CaseProperties.Id);
		return Path.Combine(OblaRoContext.Paths.ProSyncWorkFolder, caseKey, deposition.AutoId.ToString(CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// Records a pause on the deposition so the next sync of it offers to resume. Best effort: a
	/// failed save leaves the checkpoints on disk, which still let the next sync of the exact
	/// same transcript and region reuse them.
	/// </summary>
	private async Task SavePauseState(Deposition deposition, ICaseContext caseContext, ISyncCheckpointStore checkpoints, float percentComplete, ILineSink? log)
	{
		try
		{
			string machineName = Environment.MachineName;
			DateTime pausedOnUtc = DateTime.UtcNow;

			// The folder's manifest carries the same pause fields.
			checkpoints.SetPauseInfo(percentComplete, machineName, pausedOnUtc);

			ProSyncPauseState pauseState = new ProSyncPauseState
			{
				Fingerprint = checkpoints.Fingerprint,
				CheckpointFolderPath = checkpoints.FolderPath,
				MachineName = machineName,
				PausedOnUtc = pausedOnUtc,
				PercentComplete = percentComplete
			};

			deposition.GetAttributes().ProSyncPauseState = pauseState.Serialize();
			await caseContext.Repository.Write(r => r.Save(deposition));
		}
		catch (Exception ex)
		{
			log?.AppendLine("[checkpoint] failed to record the pause state: " + ex.Message);
			Log.Warning("ProSync pause state could not be recorded; the checkpoints remain and will still be reused by the next sync of this transcript.", details: ex.Message);
		}
	}

	/// <summary>
	/// Deletes the on-disk progress and clears the pause pointer, making the deposition's next
	/// sync start over. Clearing the pointer is best effort.
	/// </summary>
	private static async Task InvalidateResumeState(Deposition deposition, ICaseContext caseContext, string folderPath)
	{
		// Deletion is outside the try block, so a failure to delete reaches the caller. Only
		// clearing the pointer is best effort.
		SyncCheckpointStore.Delete(folderPath);

		try
		{
			// The deposition is saved only when there is a pointer to clear.
			if (deposition.Attributes?.ProSyncPauseState is not null)
			{
				deposition.GetAttributes().ProSyncPauseState = null;
				await caseContext.Repository.Write(r => r.Save(deposition));
			}
		}
		catch (Exception ex)
		{
			Log.Warning("ProSync resume: failed to clear a stale pause pointer.", details: ex.Message);
		}
	}

	#endregion // Methods

	#region Helper Methods

	private static void LogSegments(IReadOnlyList<ITranscriptSegmentViewModel> segments, ILineSink? log)
	{
		if (log is not null)
		{
			log?.AppendLine("SEGMENTS:");
			foreach (var segment in segments)
				log?.AppendLine($"[#{segment.Item.Limit.SegmentBarcodeId}]: {segment.PageLineRange} ({segment.Item.TimeRange})");
		}
	}

	#endregion // Helper Methods
}

#endregion // TranscriptSyncService

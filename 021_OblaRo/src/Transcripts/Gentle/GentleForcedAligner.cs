/*
 * Aligns a transcript to its audio in stages and then refines the result; the public Align gives
 * alignment 80% of the reported progress and Refine the remaining 20%. The stages are: tokenizing
 * the transcript and building a bigram language model, extracting audio and transcribing it on a
 * pool of Kaldi workers, diff-aligning the recognized words to the transcript, realigning them,
 * optimizing word adjacency, and mapping the words back onto transcript lines. When a checkpoint
 * store is passed, the model path, the audio file and the per-stage word lists are read back from
 * it, and each stage that has to run writes its output, so a repeated run skips stages that
 * already finished; otherwise intermediates live in a temp folder that is disposed at the end.
 * Gentle resources load lazily once per instance, and worker crashes seen in one stage lower the
 * thread count of later stages.
 */
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Transcripts.Gentle
{
	[ServiceRegistration( CreationPolicy.PerDependency, new[] { typeof( IForcedAligner ) } )]
	public partial class GentleForcedAligner : IForcedAligner
	{
		// Loaded on first use by GetResources and then shared by every later Align call on this
		// instance.
		IGentleResources _resources;
		// Guards the double-checked load of _resources.
		readonly object _lock = new object();

		public GentleForcedAligner( IForcedAlignerSettings settings, ISystemInfo systemInfo, IFileManager fileManager )
		{
			Settings = settings;
			SystemInfo = systemInfo;
			FileManager = fileManager;
		}

		// Passing a null transcriptTimeRange makes AlignInternal fall back to
		// source.SyncTranscriptTimeRange.
		public Task<Transcription> Align( TranscriptionSource source, ILineSink log, IExecutionStatus status, ISyncCheckpointStore? checkpoints = null )
			=> Align( source, null, log, status, checkpoints );

		public async Task<Transcription> Align( TranscriptionSource source, TimeRange? transcriptTimeRange, ILineSink log, IExecutionStatus status, ISyncCheckpointStore? checkpoints = null )
		{
			var baseTranscription = await AlignInternal( source, transcriptTimeRange, log, status.ToRange( 0.8f ), checkpoints );
			return await Refine( baseTranscription, source, log, status.ToRange( 0.2f ) );
		}

		async Task<Transcription> AlignInternal( TranscriptionSource source, TimeRange? transcriptTimeRange, ILineSink log, IExecutionStatus status, ISyncCheckpointStore? checkpoints = null )
		{
			status.ThrowIfCancellationRequested();

			// A temp folder is created only when there is no checkpoint store; with a store every
			// path comes from it, so the `temp!` uses below run only when temp is non-null.
			TempFolder? temp = checkpoints == null ? new TempFolder( FileManager ) : null;
			try
			{
				var res = GetResources();
				var gentleLog = Settings.LogGentle ? log : null;
				var kaldiLog = Settings.LogKaldi ? log : null;

				// Progress slices of the alignment: prepare 0–5%, transcribe 5–80%, the two
				// realignment passes 80–88% and 88–96%, adjacency 96–100%.
				var statusPrepare = status.ToRange( 0.0f, 0.05f );
				var statusTranscribe = status.ToRange( 0.05f, 0.8f );
				var statusAlignPass1 = status.ToRange( 0.8f, 0.88f );
				var statusAlignPass2 = status.ToRange( 0.88f, 0.96f );
				var statusOptimizeAdjacency = status.ToRange( 0.96f, 1.0f );

				// Checkpointed runs keep intermediates in a persistent folder so a second attempt can reuse them.
				var fstFolderPath = checkpoints?.FstFolderPath ?? temp!.AddSubfolder( "fst" ).Path;

				(var metasentence, var genHglcPath) = PrepareTranscript( source, fstFolderPath, gentleLog, res, statusPrepare, checkpoints );

				var audioPath = checkpoints?.AudioPath ?? temp!.GetFirstAvailableFilePath( "audio.wav" );

				// An explicit range wins over the source's sync range; the same range drives audio
				// extraction and the time offset applied in BuildTranscription.
				var audioTimeRange = transcriptTimeRange ?? source.SyncTranscriptTimeRange;

				List<TranscribedWord> words;
				double duration;
				if ( checkpoints != null && checkpoints.TryReadStageWords( SyncCheckpointStage.Transcribe, out words!, out duration ) )
				{
					gentleLog?.AppendLine( $"[checkpoint] transcription restored from checkpoint ({words.Count} words)." );
					statusTranscribe.PercentComplete = 1.0f;
				}
				else
				{
					(words, duration) = await TranscribeAudio( source, audioTimeRange, genHglcPath, audioPath, gentleLog, kaldiLog, res, statusTranscribe, checkpoints );
					// The stage record is written only after TranscribeAudio returns, so a restore
					// never sees a partial word list; progress within the stage goes through the
					// chunk checkpoints instead.
					checkpoints?.WriteStageWords( SyncCheckpointStage.Transcribe, words, duration );
				}

				List<TranscribedWord> realignedWords;
				double realignDuration;
				// Diff-alignment and realignment are checkpointed together as one stage, so a
				// restore marks both progress slices complete.
				if ( checkpoints != null && checkpoints.TryReadStageWords( SyncCheckpointStage.Realign, out realignedWords!, out realignDuration ) )
				{
					gentleLog?.AppendLine( $"[checkpoint] realignment restored from checkpoint ({realignedWords.Count} words)." );
					statusAlignPass1.PercentComplete = 1.0f;
					statusAlignPass2.PercentComplete = 1.0f;
				}
				else
				{
					var diffAlignedWords = DiffAlign( words, metasentence, log, gentleLog, statusAlignPass1 );
					realignedWords = Realign( diffAlignedWords, metasentence, genHglcPath, audioPath, fstFolderPath, log, gentleLog, kaldiLog, res, statusAlignPass2, checkpoints );
					checkpoints?.WriteStageWords( SyncCheckpointStage.Realign, realignedWords, duration );
				}
				// Adjacency optimization is not checkpointed and runs on every attempt, using the
				// audio duration from the transcribe stage.
				var optimizedWords = OptimizeAdjacency( realignedWords, duration, gentleLog, statusOptimizeAdjacency );
				var transcription = BuildTranscription( source, audioTimeRange, optimizedWords, log, res );

				status.PercentComplete = 1.0f;

				return transcription;
			}
			finally
			{
				temp?.Dispose();
			}
		}

		// Tokenizes the alignable text into a Metasentence using the lexicon and builds, or reuses
		// from the checkpoint, the language model file that the Kaldi workers decode against.
		static (Metasentence Metasentence, string GenHglcPath) PrepareTranscript( TranscriptionSource source, string tempFolderPath, ILineSink? gentleLog, IGentleResources resources, IExecutionStatus status, ISyncCheckpointStore? checkpoints = null )
		{
			status.ThrowIfCancellationRequested();

			gentleLog?.AppendLine( "[aligner] preparing transcript" );
			var lines = source.GetAlignableText();

			status.ThrowIfCancellationRequested();

			gentleLog?.AppendLine( "[aligner] tokenizing transcript" );
			var metasentence = new Metasentence( lines, resources.Lexicon );
			string genHglcPath;
			// The Metasentence is rebuilt even when the model is reused, because DiffAlign and
			// Realign need it in memory.
			if ( checkpoints != null && checkpoints.TryGetHclgPath( out var checkpointedHclgPath ) )

			{
				gentleLog?.AppendLine( "[checkpoint] reusing checkpointed language model" );
				genHglcPath = checkpointedHclgPath;
			}
			else
			{
				var sequence = metasentence.GetKaldiSequence();

				gentleLog?.AppendLine( "[aligner] creating bi-gram language model from transcript" );
				genHglcPath = LanguageModel.MakeBigramLanguageModel( sequence, resources, tempFolderPath );
				checkpoints?.SetHclgPath( genHglcPath );
			}

			status.PercentComplete = 1.0f;

			return (metasentence, genHglcPath);
		}

		// Extracts the audio range to audioPath unless a checkpoint says it is already saved, then
		// transcribes it in chunks on a worker queue sized by GetThreadCount.
		async Task<(List<TranscribedWord> Words, double Duration)> TranscribeAudio( TranscriptionSource source, TimeRange audioTimeRange, string genHglcPath, string audioPath, ILineSink? gentleLog, ILineSink? kaldiLog, IGentleResources resources, IExecutionStatus status, ISyncCheckpointStore? checkpoints = null )
		{
			status.ThrowIfCancellationRequested();

			// ~15% is assigned to audio prep and ~85% to Kaldi work.
			var audioPrepStatus = status.ToRange( 0.0f, 0.15f );
			var transcriptionStatus = status.ToRange( 0.15f, 1.0f );

			if ( checkpoints != null && checkpoints.IsAudioSaved )
			{
				gentleLog?.AppendLine( "[checkpoint] reusing checkpointed audio" );
				audioPrepStatus.PercentComplete = 1.0f;
			}
			else
			{
				gentleLog?.AppendLine( "[aligner] preparing audio" );
				await source.SaveAudio( audioTimeRange, audioPath, audioPrepStatus );
				// The audio is marked as saved only after SaveAudio completes, so an interrupted
				// extraction is redone.
				checkpoints?.MarkAudioSaved();
			}

			status.ThrowIfCancellationRequested();

			LogAudioDuration( audioPath, audioTimeRange, gentleLog );

			gentleLog?.AppendLine( "[aligner] transcribing audio" );
			// Each stage builds and disposes its own worker queue, so a thread count lowered after
			// a crash takes effect in the next stage.
			using ( var queue = KaldiWorkerQueue.Build( resources, genHglcPath, GetThreadCount(), kaldiLog ) )
			{
				var transcriber = new MultithreadedTranscriber( queue, 20.0, 2.0, gentleLog,
					checkpoints?.GetChunkCheckpoints( SyncCheckpointStage.Transcribe ) );
				var output = transcriber.Transcribe( audioPath, transcriptionStatus );
				// Read before the queue is disposed, while FaultCount and Capacity still describe
				// this run.
				RememberWorkerCapacity( queue, gentleLog );
				status.PercentComplete = 1.0f;
				return output;
			}
		}

		/// <summary>
		/// Logs the actual on-disk length of the extracted alignment audio next to the
		/// requested transcript range, so an extraction shortfall is visible.
		/// </summary>
		internal static void LogAudioDuration( string audioPath, TimeRange audioTimeRange, ILineSink? gentleLog )
		{
			// Without a log there is nothing to report, so the WAV file is not opened.
			if ( gentleLog == null )
				return;

			double extractedSeconds;
			// Only I/O, invalid-data and access errors are caught and logged; any other exception
			// propagates to the caller.
			try
			{
				using ( var reader = new WavReader( audioPath ) )
					extractedSeconds = reader.DurationSeconds;
			}
			catch ( Exception ex ) when ( ex is System.IO.IOException or System.IO.InvalidDataException or System.UnauthorizedAccessException )
			{
				gentleLog.AppendLine( $"[aligner] audio duration unavailable: {ex.Message}" );
				return;
			}

			var mediaSeconds = audioTimeRange.Duration.TotalSeconds;
			var delta = extractedSeconds - mediaSeconds;
			gentleLog.AppendLine( FormatAudioDurationLine( extractedSeconds, mediaSeconds, delta ) );
		}

		internal static string FormatAudioDurationLine( double extractedSeconds, double mediaSeconds, double delta )
		{
			// The negated comparison also treats a NaN delta as within tolerance. Example: 60.2 s
			// extracted for 60.0 s gives a delta of 0.2 and the plain line; 59.0 s gives -1.0 and
			// the mismatch line with "-1.000 s". Invariant formatting keeps '.' as the decimal
			// mark.
			if ( !( Math.Abs( delta ) > AudioDurationMismatchToleranceSeconds ) )
				return FormattableString.Invariant( $"[aligner] audio: {extractedSeconds:F3} s extracted for a {mediaSeconds:F3} s media range" );

			return FormattableString.Invariant( $"[aligner] audio duration mismatch: extracted {extractedSeconds:F3} s vs media {mediaSeconds:F3} s ({delta:+0.000;-0.000} s); lines after the difference will drift by it" );
		}

		internal const double AudioDurationMismatchToleranceSeconds = 0.5d;

		// Maps the recognized words onto the transcript words; progress updates from the callback
		// are serialized by locking the status object.
		List<TranscribedWord> DiffAlign( List<TranscribedWord> words, Metasentence metasentence, ILineSink? syncLog, ILineSink? gentleLog, IExecutionStatus status )
		{
			status.ThrowIfCancellationRequested();

			gentleLog?.AppendLine( "[aligner] diff-aligning transcription to transcript" );
			var results = global::OblaRo.Transcripts.Gentle.DiffAlign.Align( words, metasentence, ( float p ) =>
			{
				lock ( status )
					status.PercentComplete = p;
			} );
			if ( syncLog != null )
			{
				var unalignedCount = results.Count( x => x.NotFoundInAudio );
				syncLog.AppendLine( $"[aligner] diff-alignment: {unalignedCount} unaligned words (of {results.Count})" );
			}
			status.PercentComplete = 1.0f;

			return results;
		}

		// Runs MultipassRealigner on a fresh worker queue, resuming from realign chunk checkpoints
		// when a store is given, and logs how many words were still not found in the audio.
		List<TranscribedWord> Realign( List<TranscribedWord> words, Metasentence metasentence, string genHglcPath, string audioPath, string tempFolderPath, ILineSink? syncLog, ILineSink? gentleLog, ILineSink? kaldiLog, IGentleResources resources, IExecutionStatus status, ISyncCheckpointStore? checkpoints = null )
		{
			status.ThrowIfCancellationRequested();

			gentleLog?.AppendLine( "[aligner] realigning transcription to transcript" );
			using ( var queue = KaldiWorkerQueue.Build( resources, genHglcPath, GetThreadCount(), kaldiLog ) )
			{
				var realigner = new MultipassRealigner( queue, resources, gentleLog, kaldiLog,
					checkpoints?.GetChunkCheckpoints( SyncCheckpointStage.Realign ) );
				var results = realigner.Realign( audioPath, words, metasentence, tempFolderPath, status );
				RememberWorkerCapacity( queue, gentleLog );
				if ( syncLog != null )
				{
					var unalignedCount = results.Count( x => x.NotFoundInAudio );
					if ( syncLog != null )
						syncLog.AppendLine( $"[aligner] realignment: {unalignedCount} unaligned words (of {results.Count})" );
				}
				status.PercentComplete = 1.0f;

				return results;
			}
		}

		// Passes the full audio duration to the optimizer along with the realigned words.
		static List<TranscribedWord> OptimizeAdjacency( List<TranscribedWord> words, double duration, ILineSink? gentleLog, IExecutionStatus status )
		{
			status.ThrowIfCancellationRequested();

			gentleLog?.AppendLine( "[aligner] optimizing adjacency" );
			var optimizer = new AdjacencyOptimizer( words, duration );
			var results = optimizer.Optimize( status );
			status.PercentComplete = 1.0f;

			return results;
		}

		static Transcription BuildTranscription( TranscriptionSource source, TimeRange audioTimeRange, List<TranscribedWord> words, ILineSink? syncLog, IGentleResources resources )
		{
			// Words heard in the audio but absent from the transcript are dropped before mapping;
			// RemoveAll changes the caller's list.
			words.RemoveAll( w => w.MatchLevel == TranscriptionMatchLevel.FoundInAudioOnly );

			var results = source.GetTranscription( words, audioTimeRange.Begin, resources.Lexicon );
			if ( syncLog != null )
				syncLog.AppendLine( $"[aligner] alignment:{Str.Nl}{results.ToCsv()}" );

			return results;
		}

		// The second null check inside the lock keeps two threads that both saw null from loading
		// the resources twice.
		IGentleResources GetResources()
		{
			if ( _resources == null )
			{
				lock ( _lock )
				{
					if ( _resources == null )
						_resources = GentleResources.Load( FileManager );
				}
			}

			return _resources;
		}

		int GetThreadCount()
		{
			// Falls back from performance cores to physical cores to the logical processor count.
			var maxAvailableCoreCount = SystemInfo.Processors?.PerformanceCoreCount
				?? SystemInfo.Processors?.PhysicalCoreCount
				?? Environment.ProcessorCount;

			// Example: MaxThreadCount 8 with 6 cores gives 6; a utilization of 0.7 gives 4.2,
			// truncated to 4; a remembered sustainable count of 2 lowers it to 2. The result is
			// never below 1.
			var threadCount = Math.Max( 1, Math.Min( Settings.MaxThreadCount, maxAvailableCoreCount ) );
			if ( Settings.ResourceUtilizationPercent < 1.0f )
				threadCount = (int)Math.Max( 1.0f, threadCount * Settings.ResourceUtilizationPercent );

			if ( _sustainableWorkerCount is int sustainableWorkerCount && sustainableWorkerCount < threadCount )
				threadCount = sustainableWorkerCount;

			return threadCount;
		}

		// Records a lower worker ceiling only after a stage with faults; the ceiling is clamped to
		// at least 1 and can only decrease over the life of the instance. Example: after a crash
		// leaves Capacity 3 when the stored value is 4, later stages use 3.
		void RememberWorkerCapacity( IKaldiWorkerQueue queue, ILineSink? gentleLog )
		{
			if ( queue.FaultCount == 0 )
				return;

			var sustainableWorkerCount = Math.Max( 1, queue.Capacity );
			if ( _sustainableWorkerCount == null || sustainableWorkerCount < _sustainableWorkerCount.Value )
			{
				_sustainableWorkerCount = sustainableWorkerCount;
				gentleLog?.AppendLine( $"[aligner] {queue.FaultCount} worker(s) crashed; subsequent stages will use {sustainableWorkerCount} worker(s)." );
			}
		}

		IForcedAlignerSettings Settings { get; }
		ISystemInfo SystemInfo { get; }
		IFileManager FileManager { get; }
		// Null until some queue reports a fault; read by GetThreadCount.
		int? _sustainableWorkerCount;
	}
}

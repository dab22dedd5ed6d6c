/*
 * Optimizes the PDF or audio/video files behind the selected records to make them smaller and
 * faster to load. The flow is: collect eligible records, expand audiovisual containers into their
 * segment records, and classify the distinct file paths as one media kind. The user then picks
 * parameters in a dialog, and the call goes to the PDF loop or the audiovisual loop. Each loop
 * unloads the media and writes a temporary ".optimizing" sibling file. It can move the original to
 * a ".backup" name, deletes the original, and moves the new file into place. Per-file failures are
 * collected on the status and reported once at the end, while cancellation and IOException abort
 * the whole batch.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Commands
{
	//
	// This command allows the user to optimize media files by making them
	// smaller, faster to load, and smoother to play. It handles PDF and
	// audiovisual media, and it allows the user to choose the optimization
	// parameters.
	//

	[ServiceRegistration(CreationPolicy.Singleton, typeof(IOptimizeMediaCommand))]
	public class OptimizeMediaCommand : RecordCommandBase, IOptimizeMediaCommand
	{
		/// <summary>
		/// Each factory is called again on every use, so each execution gets a new dialog view
		/// model and each PDF run gets a new optimizer.
		/// </summary>
		public OptimizeMediaCommand(Func<IOptimizeMediaViewModel> optimizeModelFactory, Func<IPdfOptimizer> pdfOptimizerFactory, IMediaContext mediaContext, ICommandContext commandContext)
			: base(commandContext)
		{
			_pdfOptimizerFactory = pdfOptimizerFactory;
			_optimizeModelFactory = optimizeModelFactory;

			MediaContext = mediaContext;

			DisplayName = "Optimize Media";
			SearchHints = "slow, sluggish, laggy, performance, speed up, compress, large file, pdf too big";
			IsLongRunning = true;
		}

		private readonly Func<IOptimizeMediaViewModel> _optimizeModelFactory;
		private readonly Func<IPdfOptimizer> _pdfOptimizerFactory;

		/// <summary>
		/// This replaces the base MinCount/MaxCount check, so the command is enabled whenever
		/// GetRecordsToOptimize finds at least one record.
		/// </summary>
		protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
		{
			return GetRecordsToOptimize(param).Any();
		}

		protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
		{
			// The selection is read again at execution time, and an empty result cancels before
			// any dialog is shown.
			var records = GetRecordsToOptimize(param);
			if (!records.Any())
				return CommandResult.Cancelled;

			//
			// Expand any audio/video containers into their segments.
			//

			if (records.OfType<IAudiovisualRecord>().Any())
			{
				// Containers are replaced in order by their children converted to ISegmentRecord,
				// and other records pass through unchanged; one read-only repository session
				// serves every GetChildren call.
				var newRecords = new List<IMediaRecordWithFile>();
				using (var repo = await caseContext.Repository.OpenRead())
				{
					foreach (var record in records)
					{
						if (record is IAudiovisualRecord l1)
							newRecords.AddRange((await l1.GetChildren(repo)).ToReadOnly<ISegmentRecord>());
						else
							newRecords.Add(record);
					}
				}
				records = newRecords.AsReadOnlyArray();
			}

			//
			// Determine media type from selected records.
			//

			var paths = records.SelectDistinctToArray(r => r.GetAbsoluteFilePath()).ToReadOnly();

			// The kinds are exclusive and checked PDF first, then video, then audio, and each
			// needs every distinct path to match. Example: one .pdf and one .mp4 leave all three
			// false and fall into the mixed branch. If expansion left no records, All is true on
			// the empty set and PDF is chosen with nothing to process.
			var isPdf = paths.All(p => CommandContext.FileManager.IsPdfPath(p));
			var isVideo = !isPdf && paths.All(p => CommandContext.FileManager.IsVideoPath(p));
			var isAudio = !isPdf && !isVideo && paths.All(p => CommandContext.FileManager.IsAudioPath(p));

			if (!isPdf && !isVideo && !isAudio)
			{
				//
				// If the selection is mixed, prefer PDF because that will
				// typically be intentional, but then filter the records
				// down to only the PDF records.
				//

				if (paths.Any(p => CommandContext.FileManager.IsPdfPath(p)))
				{
					// Filtering is applied to the records, not just the paths. PDF+video keeps the
					// PDF records, and video+audio keeps the video records.
					records = records.Where(r => CommandContext.FileManager.IsPdfPath(r.GetAbsoluteFilePath())).ToReadOnly();
					isPdf = true;
				}
				else if (paths.Any(p => CommandContext.FileManager.IsVideoPath(p)))
				{
					records = records.Where(r => CommandContext.FileManager.IsVideoPath(r.GetAbsoluteFilePath())).ToReadOnly();
					isVideo = true;
				}
				else
				{
					// Reached when no path is PDF or video, so audio is only optimized when every
					// path is audio.
					return CommandResult.Cancelled;
				}
			}

			// Ask the user what level of optimization to use.
			var vm = _optimizeModelFactory();
			if (isPdf)
			{
				// The runtime type of this object, not the isPdf/isVideo flags, is what the switch
				// after the dialog dispatches on.
				vm.OptimizerParameters = new PdfOptimizerParameters();
			}
			else if (isVideo)
			{
				var videoParameters = new AudiovisualOptimizerParameters
				{
					IsAudioOnly = false,
					VideoMaxLines = 1080,
				};

				// Under this flag OptimizeAudiovisualMedia always re-encodes and never offsets
				// edit lists, whatever these properties say, so the dialog is given matching
				// values.
				if (Globals.HasFeature_Obsidian)
				{
					// These options have no effect, so force them to be consistent.
					videoParameters.Reencode = true;
					videoParameters.OffsetEditLists = false;
				}

				vm.OptimizerParameters = videoParameters;
			}
			else if (isAudio)
			{
				vm.OptimizerParameters = new AudiovisualOptimizerParameters
				{
					IsAudioOnly = true
				};
			}
			else
			{
				return CommandResult.Cancelled;
			}

			// Any result other than Yes cancels before any file is touched.
			if (await vm.ShowDialog() != DialogResult.Yes)
				return CommandResult.Cancelled;

			// Optimize records.
			switch (vm.OptimizerParameters)
			{
				// The dialog may have replaced OptimizerParameters; an unrecognized type cancels.
				case PdfOptimizerParameters parameters:
					await OptimizePdfMedia(records, parameters, status);
					break;

				case AudiovisualOptimizerParameters parameters:
					await OptimizeAudiovisualMedia(records, parameters, caseContext, status);
					break;

				default:
					return CommandResult.Cancelled;
			}

			// Errors are reported as a failure only when the run was not cancelled. Only the
			// unwrapped status.Exception is logged, and its message is empty if it is null.
			if (status.HasErrors && !status.CancellationToken.IsCancellationRequested)
			{
				status.AreExceptionsHandled = true;
				var ex = status.Exception?.Unwrap();
				Log.Error($"An error occurred while optimizing.{Str.Nl2}{ex?.Message}{Str.Nl2}Errors may be caused by corrupted or unsupported files, or if a file is open in another app.", LogAspect.Media, ex?.ToString());
				CommandContext.Messenger.Notify("Optimizing finished with errors.");
			}
			else
			{
				CommandContext.Messenger.Notify("Optimizing complete.");
			}

			return CommandResult.Completed;
		}

		/// <summary>
		/// Records whose file cannot be found are skipped through continue, which also skips
		/// index++, so they do not advance progress.
		/// </summary>
		private async Task OptimizePdfMedia(IReadOnlyArray<IMediaRecordWithFile> records, PdfOptimizerParameters param, IExecutionStatus status)
		{
			var optimizer = _pdfOptimizerFactory();

			var index = 0;
			foreach (var record in records)
			{
				status.ThrowIfCancellationRequested();

				try
				{
					if (!record.TryFindExistingMediaPath(out var inPath))
						continue;

					// Example: "report.pdf" gives the first available variant of
					// "report.optimizing.pdf" beside it.
					var outPath = CommandContext.FileManager.GetFirstAvailableFilePath(Path.ChangeExtension(inPath, ".optimizing.pdf"));

					//
					// Unload the media to free up file locks.
					//

					await MediaContext.UnloadMedia(inPath);

					//
					// Optimize the file.
					//

					status.Message = $"Optimizing '{Path.GetFileName(inPath)}'";
					// Cloning keeps the per-file input and output paths off the shared dialog
					// parameters between iterations.
					var optimizerParameters = param.Clone();
					optimizerParameters.InputFilePath = inPath;
					optimizerParameters.OutputFilePath = outPath;
					await optimizer.Optimize(optimizerParameters, status.ToRange(0.5f));

					//
					// Replace the original with the optimized version.
					//

					await MediaContext.UnloadMedia(inPath);

					// The second unload and a full collection with finalizers release objects that
					// may still hold the file open before it is moved or deleted.
					GC.Collect();
					GC.WaitForPendingFinalizers();
					GC.Collect();

					// When KeepOriginal is set, the move leaves nothing at inPath for the delete
					// below; otherwise the delete removes the original.
					var inBackupPath = CommandContext.FileManager.GetFirstAvailableFilePath(Path.ChangeExtension(inPath, ".backup.pdf"));
					if (param.KeepOriginal)
						File.Move(inPath, inBackupPath);

					await CommandContext.FileManager.DeleteWithRetries(inPath);

					// The optimized file takes the original name, so record paths stay unchanged;
					// its creation time is reset to now.
					File.Move(outPath, inPath);
					File.SetCreationTime(inPath, DateTime.Now);

					inPath = null;
				}
				catch (OperationCanceledException)
				{
					// Cancellation ends the whole batch instead of being recorded as a per-file
					// error.
					throw;
				}
				catch (IOException)
				{
					// Can't continue processing.
					throw;
				}
				catch (Exception ex)
				{
					// Any other failure is recorded and the loop moves on to the next record.
					status.Exceptions.Add(ex);
				}

				index++;
				// Example: after the second of four records, progress is reported as 2 of 4.
				status.SetPercentComplete(index, records.Count);
			}
		}

		private async Task OptimizeAudiovisualMedia(IReadOnlyArray<IMediaRecordWithFile> records, AudiovisualOptimizerParameters param, ICaseContext caseContext, IExecutionStatus status)
		{
			// The feature flag forces re-encoding and disables edit-list offsetting, whatever the
			// dialog returned.
			var reencode = Globals.HasFeature_Obsidian || param.Reencode;
			var offsetEditLists = !Globals.HasFeature_Obsidian && param.OffsetEditLists;
			var isAudio = param.IsAudioOnly;
			var mediaCaption = isAudio ? "Audio" : "Video";

			var encoder = MediaContext.MediaProvider.GetAudiovisualEncoder();
			// Each file gets an equal share of progress; with four records, each re-encode reports
			// within a 0.25 range.
			var progressEach = 1f / records.Count;

			foreach (var record in records)
			{
				status.ThrowIfCancellationRequested();

				try
				{
					// Only segment records are processed, and other records are skipped silently.
					if (record is not ISegmentRecord segment)
						continue;

					if (!record.TryFindExistingMediaPath(out var originalPath))
						continue;

					//
					// Unload the media to free up file locks.
					//

					await MediaContext.UnloadMedia(originalPath);

					//
					// Prepare optimizer parameters.
					//

					var optimizerParameters = param.Clone();

					// The old extension is lowercased before comparing with the target. Example:
					// ".MOV" versus ".mp4" differ, so the file is renamed and the records are
					// updated.
					var oldExt = Path.GetExtension(originalPath)?.ToLower();
					var newExt = optimizerParameters.FileExtension;
					var isSamePath = oldExt == newExt;

					var optimizedTmpPath = CommandContext.FileManager.GetFirstAvailableFilePath(Path.ChangeExtension(originalPath, ".optimizing" + newExt));

					//
					// Optimize the file.
					//

					var timer = Stopwatch.StartNew();
					status.Message = $"Optimizing {mediaCaption.ToLower()}: '{Path.GetFileName(originalPath)}'";

					//
					// Re-encode audio or if a parameter requires it.
					//

					if (isAudio || reencode)
					{
						var encoderParameters = new FailSafeReencodeParameters
						{
							IsAudioOnly = isAudio,
							VideoMaxLines = optimizerParameters.VideoMaxLines,
						};

						await encoder.Reencode(originalPath, optimizedTmpPath, encoderParameters, status.ToRange(progressEach));
					}
					else if (offsetEditLists && CommandContext.FileManager.IsMpeg4Path(originalPath))
					{
						await encoder.OffsetNegativeVideoTimestamps(originalPath, optimizedTmpPath, status);
					}

					// A missing or zero-length output counts as failure; the empty file is deleted
					// so it is not left beside the original.
					if (!CommandContext.FileManager.IsFile(optimizedTmpPath))
						throw new Exception("Failed to create output file.");

					var outputInfo = new FileInfo(optimizedTmpPath);
					if (outputInfo.Length == 0)
					{
						File.Delete(optimizedTmpPath);
						throw new Exception("Failed to create output file.");
					}

					timer.Stop();
					// Example: 12345 ms becomes 12.345, which logs as "12 seconds" with N0.
					var elapsed = timer.ElapsedMilliseconds / 1000f;
					Log.Info($"{mediaCaption} optimization completed in {elapsed:N0} seconds.", LogAspect.Audiovisual);

					//
					// Replace the original with the optimized version.
					//

					await MediaContext.UnloadMedia(originalPath);

					GC.Collect();
					GC.WaitForPendingFinalizers();
					GC.Collect();

					// The backup keeps the old extension, so "clip.mov" becomes a variant of
					// "clip.backup.mov".
					var oldBackupPath = CommandContext.FileManager.GetFirstAvailableFilePath(Path.ChangeExtension(originalPath, ".backup" + oldExt));
					if (param.KeepOriginal)
						File.Move(originalPath, oldBackupPath);

					// With the same extension the original name is reused; otherwise "clip.mov"
					// becomes the first available variant of "clip.mp4".
					var newPath = originalPath;
					if (!isSamePath)
						newPath = CommandContext.FileManager.GetFirstAvailableFilePath(Path.ChangeExtension(originalPath, newExt));

					await CommandContext.FileManager.DeleteWithRetries(originalPath);

					File.Move(optimizedTmpPath, newPath);
					File.SetCreationTime(newPath, DateTime.Now);

					//
					// Refresh the cached probe metadata so downstream operations
					// see the new file. A probe failure must not fail the task.
					//

					try
					{
						// The probe is refreshed for the path that now holds the optimized file.
						// Cancellation still propagates, and any other probe failure is only
						// logged.
						MediaContext.AudiovisualProbe.GetMediaInfo(newPath, forceRefresh: true, status.CancellationToken);
					}
					catch (OperationCanceledException)
					{
						throw;
					}
					catch (Exception ex)
					{
						Log.Warning($"Failed to refresh media info for '{newPath}'.", LogAspect.Media, ex.ToString());
					}

					// An unchanged extension means the records still name the right file, so no
					// repository update is needed.
					if (isSamePath)
						continue;

					segment.Filename = Path.GetFileName(newPath);
					// If this segment is its parent's first child (index 0), the parent's filename
					// is set to match. Both records are saved in one read-write session and
					// committed together.
					var index = await caseContext.Repository.Read(r => segment.GetChildIndex(r));
					var updateL1 = index == 0 && segment.Parent != null;
					if (updateL1)
						segment.Parent.Filename = segment.Filename;

					using (var repo = await caseContext.Repository.OpenReadWrite())
					{
						if (updateL1)
							await repo.Save(segment.Parent);

						await repo.Save(segment);
						await repo.CommitChanges();
					}

					originalPath = null;
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (IOException)
				{
					// Can't continue processing.
					throw;
				}
				catch (Exception ex)
				{
					status.Exceptions.Add(ex);
				}
			}

			// Progress ends at 100% whether or not files were skipped or failed.
			status.PercentComplete = 1f;
		}

		/// <summary>
		/// Returns the first non-empty set in priority order. First come shared-file Documents
		/// found as the L1 media of selected items. Next come selected audiovisual containers. Last
		/// come distinct segment records reached from selected clips or segments. A selection of
		/// documents and videos therefore yields only the documents.
		/// </summary>
		private IReadOnlyArray<IMediaRecordWithFile> GetRecordsToOptimize(IRecordCommandParameter param)
		{
			var documents = GetRecords<IMediaRecord>(param, true).Select(r => r.FindL1Media() as Document).WhereNotNull().Where(r => r?.IsFileShared ?? false).ToReadOnly();
			if (documents.Count > 0)
				return documents;

			var l1 = GetRecords<IAudiovisualRecord>(param, true).ToReadOnly();
			if (l1.Count > 0)
				return l1;

			return GetRecords<IMediaRecord>(param, true).Where(r => r is IClipRecord || r is ISegmentRecord).Select(r => r.FindL2Media() as ISegmentRecord).WhereNotNull().DistinctByEquivalence().ToReadOnly();
		}

		private IMediaContext MediaContext { get; }
	}
}

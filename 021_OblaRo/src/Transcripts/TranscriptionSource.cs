/*
 * Prepares a transcript and its recorded media segments for forced alignment, then writes the
 * aligner's results back onto the line and segment view models. Create places the lines to sync on
 * a timeline made by laying all segment durations end to end, and builds a per-line word list in
 * which non-spoken material is blanked. It indexes each segment by its span on that timeline and
 * clears any existing sync over those lines. Callers then use GetAlignableText and SaveAudio to
 * produce the aligner's text and audio, GetTranscription to map aligned words back to lines, and
 * the two AssignSyncInfo overloads to store per-line sync, segment page-line ranges and the
 * whole-transcript score. ClearSync and AssignSyncInfo send their bulk per-line SyncInfo writes
 * through the main-thread dispatcher.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Media.Timelines;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts
{
	/// <summary>
	/// Responsible for everything that needs to be done to prepare a transcript
	/// and its media for synchronizing.
	/// </summary>
	public class TranscriptionSource
	{
		/// <summary>
		/// The constructor intentionally doesn't do any actual setup.
		/// Use Create to construct an instance and finish its asynchronous
		/// initialization.
		/// </summary>
		private TranscriptionSource(
			IReadOnlyDictionary<PageLine, IReadOnlyList<string>> wordsByPageLine,
			IDispatcher syncUpdateDispatcher, IMediaContext mediaContext)
		{
			// Create builds this map so that it holds an entry for every line it is given. A line
			// that maps to an empty list is treated as having nothing to align.
			AudibleWordsByPageLine = wordsByPageLine;
			SyncUpdateDispatcher = syncUpdateDispatcher;
			MediaContext = mediaContext;
		}

		/// <summary>
		/// Create sets this to the media context's main-thread dispatcher. ClearSync and
		/// AssignSyncInfo run their bulk line SyncInfo assignments through it.
		/// </summary>
		private IDispatcher SyncUpdateDispatcher { get; }
		private IMediaContext MediaContext { get; }
		/// <summary>
		/// Both GetAlignableText and GetTranscription look up every sync line here and throw if a
		/// line is missing.
		/// </summary>
		private IReadOnlyDictionary<PageLine, IReadOnlyList<string>> AudibleWordsByPageLine { get; }
		public required IForcedAlignerSettings Settings { get; init; }

		/// <summary>
		/// Create fills this in segment order. Each segment is keyed by the span running from the
		/// sum of the durations before it to that sum plus its own duration. For example, durations
		/// of 600 s and 900 s give 0..600 and 600..1500.
		/// </summary>
		private Dictionary<TimeRange, ITranscriptSegmentViewModel> SegmentsByTranscriptTimeRange { get; }
			= new Dictionary<TimeRange, ITranscriptSegmentViewModel>();

		/// <summary>
		/// The subset of lines being sync'ed.
		/// </summary>
		public required IReadOnlyList<ITranscriptLineViewModel> SyncLines { get; init; }
		/// <summary>
		/// All of the transcript lines in the depo.
		/// </summary>
		public required IReadOnlyList<ITranscriptLineViewModel> AllLines { get; init; }

		/// <summary>
		/// TryGetSegmentRange fills this with the segments that the sync spans, in order: the begin
		/// segment, any whole segments between, then the end segment.
		/// </summary>
		public required IReadOnlyList<ITranscriptSegmentViewModel> SyncSegments { get; init; }
		public required IReadOnlyList<ITranscriptSegmentViewModel> AllSegments { get; init; }

		/// <summary>
		/// The actual range of audibly transcriptible text.
		/// </summary>
		public required PageLineRange AudiblePageLineRange { get; set; }

		public required Deposition Deposition { get; init; }
		public required PageLineRange SyncPageLineRange { get; init; }
		/// <summary>
		/// The span of the sync on the concatenated timeline. The parameterless SaveAudio uses it
		/// as its range.
		/// </summary>
		public required TimeRange SyncTranscriptTimeRange { get; init; }
		public required PageLineRange TotalPageLineRange { get; init; }
		public required TimeRange TotalTranscriptTimeRange { get; init; }
		/// <summary>
		/// Compares only counts, so it is true exactly when the sync list holds as many lines as
		/// the whole transcript.
		/// </summary>
		public bool IsFullSync => AllLines.Count == SyncLines.Count;

		/// <summary>
		/// Builds the aligner's input text with one output line per sync line that has words, each
		/// line's words joined by single spaces. A blank line is emitted before the first worded
		/// line of a new page. For example, "yes sir" on page 3 followed by "okay" on page 4 gives
		/// "yes sir", a blank line, then "okay". The aligned words are later consumed in the same
		/// order by GetTranscription.
		/// </summary>
		public string GetAlignableText()
		{
			IReadOnlyDictionary<PageLine, IReadOnlyList<string>> wordsByPageLine = AudibleWordsByPageLine;
			// Seeding with the first sync line's page avoids a leading blank line. It also means
			// SyncLines must not be empty.
			int previousPage = SyncLines[0].Item.Page;
			StringBuilder builder = new StringBuilder();
			foreach (ITranscriptLineViewModel line in SyncLines)
			{
				if (!wordsByPageLine.TryGetValue(line.Item.PageLine, out IReadOnlyList<string>? words))
				{
					throw new Exception("Failed to find words for line.");
				}
				else if (words.Count == 0)
				{
					// Empty lines are skipped before the page check, so a page whose lines are all
					// empty adds no blank line of its own.
					continue;
				}
				else if (line.Item.Page != previousPage)
				{
					builder.AppendLine();
					previousPage = line.Item.Page;
				}
				string paddedWords = string.Join(' ', words);
				builder.AppendLine(paddedWords);
			}
			return builder.ToString();
		}


		/// <summary>
		/// Isolates the wordy range of the transcript so the forced aligner doesn't waste
		/// time aligning empty transcript lines.
		/// </summary>
		private static PageLineRange GetAudibleRange(
			IReadOnlyList<ITranscriptLineViewModel> allLines,
			IReadOnlyList<ITranscriptSegmentViewModel> allSegments)
		{
			// Builds placeholder unsynced lines with zero times and no words. Lines whose
			// Item.Index falls before half the list count get segment barcode 1, and the rest get
			// the last segment's barcode. This requires at least one segment and one line.
			List<TranscribedLine> unsynchedLines = new List<TranscribedLine>();
			int firstSegmentBarcodeId = 1;
			int lastSegmentBarcodeId = allSegments[^1].Item.Limit.SegmentBarcodeId;
			int midpoint = allLines.Count / 2;
			foreach (ITranscriptLineViewModel line in allLines)
			{
				int segmentBarcode = line.Item.Index < midpoint
					? firstSegmentBarcodeId
					: lastSegmentBarcodeId;
				TranscribedLine unsyncedLine = TranscribedLine.CreateUnsynced(
					line, segmentBarcode, TimeSpan.Zero, TimeSpan.Zero, []);
				unsynchedLines.Add(unsyncedLine);
			}
			// Both windows hold up to 500 lines and the offset is at most 10. With 1200 lines, the
			// begin window is 0..499 and the end window is 700..1199. With 8 lines, both windows
			// are 0..7 and the offset is 8.
			int range = Math.Min(500, unsynchedLines.Count);
			int offset = Math.Min(10, unsynchedLines.Count);
			RangeI beginRange = 0.To(range - 1);
			RangeI endRange = (unsynchedLines.Count - range).To(unsynchedLines.Count - 1);
			// When no marker is found, the whole transcript is treated as audible.
			PageLine firstLine = unsynchedLines[0].PageLine;
			PageLine lastLine = unsynchedLines[^1].PageLine;
			if (unsynchedLines.TryFindSegmentMarkerBegin(
				beginRange, offset, allSegments, out int startIndex))
			{
				firstLine = unsynchedLines[startIndex].PageLine;
			}
			// An end marker is accepted only if it does not precede the begin index.
			if (unsynchedLines.TryFindSegmentMarkerEnd(
				endRange, offset, allSegments, out int endIndex)
				&& endIndex >= startIndex)
			{
				// Extends the end by offset - 1 lines, capped at the last line. For example, an
				// end index of 1150 with an offset of 10 gives 1159.
				endIndex = Math.Min(endIndex + offset - 1, unsynchedLines.Count - 1);
				lastLine = unsynchedLines[endIndex].PageLine;
			}
			return firstLine.To(lastLine);
		}

		/// <summary>
		/// Maps a page-line range to the concatenated timeline by adding each end line's segment
		/// start to that line's segment-relative VideoTimeRange. For example, with segments of 600
		/// s and 900 s, a begin line at 30 s in the second segment maps to 630 s. An empty range
		/// throws.
		/// </summary>
		public TimeRange GetTranscriptTimeRange(PageLineRange range)
		{
			if (range.IsEmpty)
			{
				throw new ArgumentOutOfRangeException(nameof(range));
			}

			int beginIndex = AllLines.FindLineIndex(range.Begin);
			int endIndex = AllLines.FindLineIndex(range.End);
			ITranscriptLineViewModel beginLine = AllLines[beginIndex];
			ITranscriptLineViewModel endLine = AllLines[endIndex];
			int beginSegmentBarcodeId = beginLine.SyncInfo.SegmentBarcodeId;
			int endSegmentBarcodeId = endLine.SyncInfo.SegmentBarcodeId;
			// Both lookups go through the barcode overload, which throws when no segment has that
			// barcode.
			TimeSpan beginOffset = GetTranscriptTimeRange(beginSegmentBarcodeId).Begin;
			TimeSpan endOffset = GetTranscriptTimeRange(endSegmentBarcodeId).Begin;
			TimeSpan beginTime = beginOffset + beginLine.SyncInfo.VideoTimeRange.Begin;
			TimeSpan endTime = endOffset + endLine.SyncInfo.VideoTimeRange.End;
			return beginTime.To(endTime);
		}

		public TimeRange GetTranscriptTimeRange(ITranscriptSegmentViewModel segment)
		{
			return GetTranscriptTimeRange(segment, AllSegments);
		}

		/// <summary>
		/// Extracts audio for the sync span only.
		/// </summary>
		public Task SaveAudio(string outputPath, IExecutionStatus status)
		{
			return SaveAudio(SyncTranscriptTimeRange, outputPath, status);
		}

		/// <summary>
		/// Walks every segment to find its span on the concatenated timeline. Each segment that
		/// overlaps the range has its overlapping part encoded to a temporary WAV file. The pieces
		/// are concatenated into outputPath in segment order. Cancellation propagates unchanged,
		/// and any other failure is wrapped with a message about preparing the audio.
		/// </summary>
		public async Task SaveAudio(TimeRange range, string outputPath, IExecutionStatus status)
		{
			try
			{
				using TempFolder tempFolder = new TempFolder(
					MediaContext.FileManager);

				List<string> filesToCombine = [];
				// begin advances for every segment, including those skipped, so each segmentRange
				// stays at its true place on the timeline.
				TimeSpan begin = TimeSpan.Zero;
				IAudiovisualEncoder encoder = MediaContext.MediaProvider.GetAudiovisualEncoder();
				// Each segment takes one share of progress and the concatenation takes the last
				// one. With 3 segments, each share is 0.25.
				float progressIncrement = 1f / (AllSegments.Count + 1);
				foreach (ITranscriptSegmentViewModel segment in AllSegments)
				{
					try
					{
						status.ThrowIfCancellationRequested();
						TimeRange segmentRange = begin.To(begin + segment.Duration);
						begin = segmentRange.End;
						// Segments outside the range contribute nothing but still advance progress
						// through the finally block.
						if (!segmentRange.Overlaps(range))
						{
							continue;
						}

						if (!segment.Item.TryFindExistingMediaPath(out string? mediaPath))
						{
							throw new Exception("File not found");
						}
						string outputAudioPath = tempFolder.GetFirstAvailableFilePath(
							"segment-audio.wav");
						// Starts from the whole segment, 0..duration, in segment-relative time,
						// then trims either end to the requested range. For example, with segment
						// 600..1500 and range 550..1000, only the end is trimmed: by 500 s, giving
						// 0..400.
						TimeRange encodingRange = new TimeRange(segmentRange.Duration);
						if (range.Begin > segmentRange.Begin)
						{
							encodingRange = (range.Begin -
								segmentRange.Begin).To(encodingRange.End);
						}
						if (range.End < segmentRange.End)
						{
							TimeSpan remainder = segmentRange.End - range.End;
							encodingRange = encodingRange.Begin.To(encodingRange.End - remainder);
						}

						// The sample rate comes from the aligner settings. The profile passes 16
						// times that rate, the rate itself, and 1.
						int sampleRate = Settings.AudioSampleRate;
						EncodingProfile wavProfile = EncodingProfile.AudioOnly(
							"Aligner PCM", AudioCodec.PCM, 16 * sampleRate, sampleRate,
							1, ".wav");
						// mediaPath is non-null here because TryFindExistingMediaPath returned
						// true.
						await encoder.EncodeAudio(
							mediaPath!, encodingRange, outputAudioPath, wavProfile, status);
						filesToCombine.Add(outputAudioPath);
					}
					finally
					{
						// Running in finally keeps progress moving for segments that are skipped,
						// cancelled or failed.
						status.PercentComplete += progressIncrement;
					}
				}

				status.ThrowIfCancellationRequested();
				// The last progress share is handed to the concatenation step.
				await encoder.Concatenate(
					filesToCombine, outputPath, status.ToRange(progressIncrement));
				status.PercentComplete = 1;
			}
			catch (OperationCanceledException)
			{
				// Rethrown as is so cancellation is not turned into the wrapped failure below.
				throw;
			}
			catch (Exception ex)
			{
				throw new Exception(
					$"Failed to prepare the audio for transcription: '{ex.Message}'. " +
					"This may be due to corrupted video or unsupported encoding.", ex);
			}
		}

		/// <summary>
		/// Builds the whole-transcript sync report after alignment. It returns false with a null
		/// report when no synced line is found from the sync range's begin onward, or none within
		/// the range. syncRuntime is the elapsed time of the sync run and is used only for the
		/// rate.
		/// </summary>
		public bool TryGetTranscriptSyncInfo(
			TimeSpan syncRuntime, out TranscriptSyncInfo? syncInfo)
		{
			IReadOnlyList<ITranscriptLineViewModel> allLines = AllLines;
			PageLineRange pageLineRange = SyncPageLineRange;
			IReadOnlyList<ITranscriptSegmentViewModel> allSegments = AllSegments;
			IForcedAlignerSettings settings = Settings;

			int beginIndex = allLines.FindLineIndex(pageLineRange.Begin);
			int endIndex = allLines.FindLineIndex(pageLineRange.End);
			// The first synced line is searched from the sync range's begin onward. The last is
			// searched backward from the range's end.
			ITranscriptLineViewModel? synchedRangeBeginLine = allLines
				.Skip(beginIndex)
				.FirstOrDefault(i => i.SyncInfo.IsSynced);
			ITranscriptLineViewModel? synchedRangeEndLine = allLines
				.Skip(beginIndex)
				.Take(endIndex - beginIndex + 1)
				.Reverse()
				.FirstOrDefault(i => i.SyncInfo.IsSynced);
			if (synchedRangeBeginLine == null || synchedRangeEndLine == null)
			{
				syncInfo = null;
				return false;
			}

			// The rate divides the total media duration of all segments by the runtime. For
			// example, 3600 s of media synced in 360 s gives 10.
			TimeSpan totalSyncedRuntime = allSegments
				.Select(s => s.Duration)
				.DefaultIfEmpty()
				.Sum();
			double synchRate = totalSyncedRuntime.TotalSeconds / syncRuntime.TotalSeconds;
			int fromLineIndex = synchedRangeBeginLine.LineIndex;
			int toLineIndex = synchedRangeEndLine.LineIndex;
			PageLineRange renderedPageLineRange = synchedRangeBeginLine.Item.PageLine
				.To(synchedRangeEndLine.Item.PageLine);
			// Converts the begin line's segment-relative time to the concatenated timeline by
			// adding the durations of all segments with a lower barcode. For example, with
			// barcodes 1, 2, 3 of 600, 900 and 300 s, a line at 30 s in segment 2 maps to 630 s.
			TimeSpan beginVideoTime = allSegments
				.Where(s => s.Item.Limit.SegmentBarcodeId <
					synchedRangeBeginLine.SyncInfo.SegmentBarcodeId)
				.Select(s => s.Duration)
				.DefaultIfEmpty()
				.Sum()
				+ synchedRangeBeginLine.SyncInfo.VideoTimeRange.Begin;
			TimeSpan endVideoTime = allSegments
				.Where(s => s.Item.Limit.SegmentBarcodeId <
					synchedRangeEndLine.SyncInfo.SegmentBarcodeId)
				.Select(s => s.Duration)
				.DefaultIfEmpty()
				.Sum()
				+ synchedRangeEndLine.SyncInfo.VideoTimeRange.End;
			TimeRange totalVideoTimeRange = beginVideoTime.To(endVideoTime);
			// Only lines from the first to the last synced line, by LineIndex, are scored.
			// Synchable means not inaudible.
			IEnumerable<ITranscriptLineViewModel> candidatesInRange = allLines.TakeRange(
				fromLineIndex.To(toLineIndex));
			int synchableLineCountInRange = candidatesInRange.Count(l => !l.SyncInfo.IsInaudible);
			int lineCountInRange = candidatesInRange.Count(l => l.SyncInfo.IsSynced);
			int maxContiguousSkippedLineCount = 0;
			PageLineRange maxContiguousSkippedLineRange = PageLineRange.Empty;
			PageLine currentRangeStart = PageLine.Empty;
			int currentRangeCount = 0;
			int skippedLineCount = 0;

			int totalLineCount = allLines.Count;
			// Counts lines that are neither synced nor inaudible, and tracks the longest run of
			// them. A synced or inaudible line ends the current run. For example, synced, skip,
			// skip, inaudible, skip gives 3 skipped lines and a longest run of 2.
			foreach (ITranscriptLineViewModel line in candidatesInRange)
			{
				if (line.SyncInfo.IsSynced || line.SyncInfo.IsInaudible)
				{
					currentRangeStart = PageLine.Empty;
					currentRangeCount = 0;
					continue;
				}
				PageLine pageLine = line.Item.PageLine;
				if (currentRangeStart.IsEmpty)
				{
					currentRangeStart = pageLine;
				}
				skippedLineCount++;
				currentRangeCount++;
				if (currentRangeCount > maxContiguousSkippedLineCount)
				{
					maxContiguousSkippedLineCount = currentRangeCount;
					maxContiguousSkippedLineRange = new PageLineRange(
						currentRangeStart, pageLine);
				}
			}

			// Compute score components.
			int unsynchBeginLineCount = fromLineIndex;
			// Lines after the last synced line. For example, 100 lines with the last synced at
			// index 89 gives 10.
			int unsynchEndLineCount = totalLineCount - (toLineIndex + 1);
			const float defaultConfidence = 1;
			float unsynchConfidenceCoefficient = defaultConfidence;
			// Lines up to threshold - 1 are free, and each line beyond that counts as one excess.
			// With a threshold of 5, 4 leading unsynced lines give 0 excess and 6 give 2.
			int excessUnsynchBeginLines = Math.Max(0,
				unsynchBeginLineCount - settings.UnsynchBeginLineCountPenaltyThreshold + 1);
			int excessUnsynchEndLines = Math.Max(0,
				unsynchEndLineCount - settings.UnsynchEndLineCountPenaltyThreshold + 1);
			if (excessUnsynchBeginLines > 0 || excessUnsynchEndLines > 0)
			{
				// The free lines are removed from the denominator, and the excess is subtracted
				// from the numerator. For example, 100 lines, thresholds of 5, 6 unsynced at the
				// start and none at the end give (96 - 2) / 96 ≈ 0.979.
				int unawardedBeginLineCount = Math.Min(unsynchBeginLineCount,
					settings.UnsynchBeginLineCountPenaltyThreshold - 1);
				int unawardedEndLineCount = Math.Min(unsynchEndLineCount,
					settings.UnsynchEndLineCountPenaltyThreshold - 1);
				int awardedLineCount = totalLineCount - unawardedBeginLineCount - unawardedEndLineCount;
				unsynchConfidenceCoefficient = ((float)awardedLineCount -
					excessUnsynchBeginLines - excessUnsynchEndLines) / awardedLineCount;
				unsynchConfidenceCoefficient = unsynchConfidenceCoefficient.Constrain(0, 1);
			}

			// The score is the synced fraction of synchable lines in range, scaled by the
			// coefficient and clamped to 0..1. For example, 90 / 95 × 0.979 ≈ 0.928.
			float rawScore = ((float)lineCountInRange / synchableLineCountInRange)
				* unsynchConfidenceCoefficient;
			float score = rawScore.Constrain(0, 1);

			// SynchableLinePercent is taken over all lines in the transcript, not just the scored
			// range.
			syncInfo = new TranscriptSyncInfo
			{
				SynchedBy = "OblaRo",
				SynchedByVersion = Globals.Version.ToString(),
				SynchedOn = DateTime.Now,
				SynchedTranscriptRange = renderedPageLineRange,
				SynchedVideoRange = totalVideoTimeRange,
				SynchRuntime = syncRuntime,
				SynchRate = (float)synchRate,
				SynchableLineCountInRange = synchableLineCountInRange,
				SynchedLineCount = lineCountInRange,
				TotalLineCount = totalLineCount,
				SynchableLinePercent = (float)synchableLineCountInRange / totalLineCount,
				SkippedLineCount = skippedLineCount,
				MaxContiguousSkippedLineCount = maxContiguousSkippedLineCount,
				MaxContiguousSkippedLineRange = maxContiguousSkippedLineRange,
				UnsynchedBeginLineCount = unsynchBeginLineCount,
				UnsynchedEndLineCount = unsynchEndLineCount,
				Score = score,
			};
			return true;
		}

		/// <summary>
		/// Maps the aligner's word list back onto the sync lines in order. audioOffset is where the
		/// aligned audio begins on the concatenated timeline. Lines with no words become inaudible,
		/// and lines scoring at or below the Low threshold become unsynced. Both kinds are stamped
		/// with the segment and offsets carried from the last synced line. Every other line is
		/// timed from its words and placed in the segment that holds the middle of that time.
		/// </summary>
		public Transcription GetTranscription(
			IReadOnlyList<TranscribedWord> transcribedWords,
			TimeSpan audioOffset,
			ILexicon lexicon)
		{
			List<TranscribedLine> transcribedLines = [];
			IReadOnlyList<ITranscriptLineViewModel> lines = SyncLines;
			// A single cursor into transcribedWords is shared across lines, so SyncLines must be
			// in the same order as the text the aligner received.
			int transcribedWordIndex = 0;
			if (!TryGetSegmentFromTranscriptTime(audioOffset,
				out ITranscriptSegmentViewModel? audioSegment, out TimeRange segmentRange))
			{
				throw new Exception("No segment found.");
			}
			// Until the first synced line, lines are stamped with the segment containing
			// audioOffset, that segment's timeline start, and audioOffset's position within it.
			TimeSpan actualAudioOffset = segmentRange.Begin;
			TimeSpan actualSegmentOffset = audioOffset - segmentRange.Begin;
			int segmentBarcodeId = audioSegment.Item.Limit.SegmentBarcodeId;
			TranscribedLine? previousLine = null;
			foreach (ITranscriptLineViewModel line in lines)
			{
				if (!AudibleWordsByPageLine.TryGetValue(
					line.Item.PageLine, out IReadOnlyList<string>? sourceWords))
				{
					throw new Exception("Failed to find words for line.");
				}
				if (sourceWords.Count == 0)
				{
					transcribedLines.Add(TranscribedLine.CreateInaudible(
						line, segmentBarcodeId, actualAudioOffset, actualSegmentOffset));
					continue;
				}

				List<TranscribedWord> alignedWordsInLine = GetTranscribedWords(
					sourceWords, transcribedWords, ref transcribedWordIndex);

				// A line's score takes the previous line's score as context. An unsynced line also
				// becomes the context for the next line.
				float lineScore = TranscribedLine.GetScore(
					alignedWordsInLine, previousLine?.Score, lexicon);
				float minScore = TranscriptSyncQuality.Low.GetMinScore();
				if (lineScore <= minScore)
				{
					TranscribedLine unsyncedLine = TranscribedLine.CreateUnsynced(
						line, segmentBarcodeId, actualAudioOffset, actualSegmentOffset, alignedWordsInLine);
					transcribedLines.Add(unsyncedLine);
					previousLine = unsyncedLine;
					continue;
				}

				TimeRange transcriptTime = TranscribedLine.GetTranscriptTimeRange(
					alignedWordsInLine, audioOffset);
				if (!TryGetSegmentFromTranscriptTime(transcriptTime.Middle,
					out ITranscriptSegmentViewModel? wordSegment, out TimeRange transcriptSegmentRange))
				{
					throw new Exception("No segment found.");
				}

				// The word time is absolute to the transcript origin. The begin of the
				// segment containing the word must be removed to get the timing within
				// that segment's media.
				TimeRange wordSegmentRange = transcriptTime.Offset(-transcriptSegmentRange.Begin);

				// This condition tests whether the line uses _part_ of another segment's audio.
				// Create a time range aligned to the segment range containing the word.
				TimeSpan epsilon = wordSegmentRange.Begin < TimeSpan.Zero
					? wordSegmentRange.Begin.Negate()
					: TimeSpan.Zero;
				// The clamp trims the line to the bounds of the segment holding its midpoint. For
				// example, with segment 600..1500, a line at 590..620 gives a segment-relative
				// -10..20, which becomes 0..20, and the timeline time becomes 600..620.
				TimeSpan remainder = wordSegmentRange.End > transcriptSegmentRange.Duration
					? wordSegmentRange.End - transcriptSegmentRange.Duration
					: TimeSpan.Zero;
				if (epsilon > TimeSpan.Zero || remainder > TimeSpan.Zero)
				{
					wordSegmentRange = (wordSegmentRange.Begin + epsilon).To(wordSegmentRange.End - remainder);
					transcriptTime = (transcriptTime.Begin + epsilon).To(transcriptTime.End - remainder);
				}
				int wordSegmentBarcodeId = wordSegment.Item.Limit.SegmentBarcodeId;
				if (previousLine != null)
				{
					// When a line lands in a different segment from the previous line, its score
					// is recomputed without the previous score, so context does not carry across
					// segment boundaries.
					if (wordSegmentBarcodeId != previousLine?.SegmentBarcodeId)
					{
						previousLine = null;
						lineScore = TranscribedLine.GetScore(alignedWordsInLine, null, lexicon);
					}
				}
				// These carried values are used to stamp the following inaudible and unsynced
				// lines.
				actualAudioOffset = transcriptTime.Begin;
				actualSegmentOffset = wordSegmentRange.Begin;
				segmentBarcodeId = wordSegmentBarcodeId;
				TranscribedLine syncedLine = TranscribedLine.CreateSynced(
					line, wordSegmentBarcodeId, transcriptTime.Begin,
					wordSegmentRange.Begin, alignedWordsInLine, lineScore);
				transcribedLines.Add(syncedLine);
				previousLine = syncedLine;
			}

			return new Transcription(transcribedLines);
		}

		/// <summary>
		/// Resets every sync line to unsynced and repairs the segments' page-line ranges. The reset
		/// lines are attached to the segment of the nearest synced line before the range, or to the
		/// first segment if there is none. When all lines are cleared, the first segment owns the
		/// whole range and the others become empty. Otherwise the begin segment is stretched over
		/// the gap and the segments between it and the next synced line's segment are emptied.
		/// Returns at once when there are no sync lines.
		/// </summary>
		public async Task ClearSync()
		{
			if (SyncLines.Count == 0)
			{
				return;
			}

			bool hasSegments = AllSegments.Count > 0;
			Guard.IsTrue(hasSegments, nameof(hasSegments));
			ITranscriptLineViewModel beginLine = SyncLines[0];
			ITranscriptLineViewModel lastLineInRange = SyncLines[^1];
			PageLine firstPageLineInRange = beginLine.Item.PageLine;
			PageLine lastPageLineInRange = lastLineInRange.Item.PageLine;
			bool isClearingAll = SyncLines.Count == AllLines.Count;

			ITranscriptSegmentViewModel? beginSegment = null;
			if (!isClearingAll)
			{
				// -1 matches no segment, so the fallback below picks the first segment.
				int beginSegmentBarcodeId = AllLines.Take(beginLine.LineIndex)
					.Reverse()
					.FirstOrDefault(l => l.IsSynced)?.SyncInfo.SegmentBarcodeId ?? -1;
				beginSegment = AllSegments.FirstOrDefault(
					a => a.Item?.Limit.SegmentBarcodeId == beginSegmentBarcodeId);
			}
			beginSegment ??= AllSegments[0];

			await SyncUpdateDispatcher.InvokeAsync(() =>
			{
				foreach (ITranscriptLineViewModel line in SyncLines)
				{
					TimeRange range = line.SyncInfo.VideoTimeRange;
					// Keeps each line's existing VideoTimeRange and only changes the segment
					// barcode and the sync state.
					line.SyncInfo = TranscriptLineSyncInfo.Unsynced(
						range, beginSegment!.Item.Limit.SegmentBarcodeId, true);
				}
			});

			// Clear out segment ranges
			if (isClearingAll)
			{
				beginSegment!.PageLineRange = firstPageLineInRange.To(lastPageLineInRange);
				foreach (ITranscriptSegmentViewModel segment in AllSegments.Skip(1))
				{
					segment.PageLineRange = PageLineRange.Empty;
				}
				return;
			}
			// Nothing more to do when the begin segment already covers the cleared lines.
			if (beginSegment.PageLineRange.Begin <= firstPageLineInRange &&
				beginSegment.PageLineRange.End >= lastPageLineInRange)
			{
				return;
			}
			// An empty begin segment starts from the transcript's first line.
			PageLine range1Begin = !beginSegment.PageLineRange.IsEmpty
				? beginSegment.PageLineRange.Begin
				: AllLines[0].Item.PageLine;
			ITranscriptLineViewModel? nextSynchedLine = AllLines.Skip(lastLineInRange.LineIndex + 1)
				.FirstOrDefault(l => l.IsSynced);
			// The begin segment extends up to the line just before the next synced line, or to the
			// last line when none follows.
			ITranscriptLineViewModel endLine = nextSynchedLine == null
				? AllLines[^1]
				: AllLines[nextSynchedLine.LineIndex - 1];
			PageLine range1End = endLine.Item.PageLine;
			beginSegment.PageLineRange = range1Begin.To(range1End);

			int nextSegmentBarcodeId = -1;
			if (nextSynchedLine != null)
			{
				ITranscriptSegmentViewModel? nextSegment = AllSegments.FirstOrDefault(
					a => a.Item?.Limit.SegmentBarcodeId == nextSynchedLine.SyncInfo.SegmentBarcodeId);
				if (nextSegment != null)
				{
					// The next synced line's segment now starts at that line and keeps its end.
					nextSegment.PageLineRange = nextSynchedLine.Item.PageLine.To(
						nextSegment.PageLineRange.End);
					nextSegmentBarcodeId = nextSegment.Item.Limit.SegmentBarcodeId;
				}
			}

			// Empties the segments whose barcodes follow the begin segment and come before the
			// next synced segment. If there is no next segment, nextSegmentBarcodeId stays -1 and
			// every later segment is emptied. For example, with barcodes 1 to 4, begin 1 and next
			// 3, only segment 2 is emptied.
			IEnumerable<ITranscriptSegmentViewModel> segmentsInRange = AllSegments
				.SkipWhile(a => a.Item.Limit.SegmentBarcodeId <= beginSegment.Item.Limit.SegmentBarcodeId)
				.TakeWhile(s => s.Item.Limit.SegmentBarcodeId != nextSegmentBarcodeId);
			foreach (ITranscriptSegmentViewModel segment in segmentsInRange)
			{
				segment.PageLineRange = PageLineRange.Empty;
			}
		}

		/// <summary>
		/// Stores the new report on the deposition's attributes and as the transcript's current
		/// SyncInfo. Any report the transcript already had is appended to SyncHistory first.
		/// Returns null and changes nothing when no synced lines exist.
		/// </summary>
		public TranscriptSyncInfo? AssignSyncInfo(TimeSpan elapsedRuntime)
		{
			if (!TryGetTranscriptSyncInfo(elapsedRuntime, out TranscriptSyncInfo? syncInfo))
			{
				return null;
			}
			Transcript transcript = Deposition.Transcript;
			Deposition.GetAttributes().SyncInfo = syncInfo;
			TranscriptSyncInfo? existingSyncInfo = transcript.SyncInfo;
			if (existingSyncInfo != null)
			{
				IReadOnlyList<TranscriptSyncInfo> previousSyncInfos
					= transcript.SyncHistory ?? Array.Empty<TranscriptSyncInfo>();
				transcript.SyncHistory = [.. previousSyncInfos, existingSyncInfo];
			}
			transcript.SyncInfo = syncInfo;
			return syncInfo;
		}

		/// <summary>
		/// Builds each line's SyncInfo and each segment's lowest and highest synced page line
		/// without touching the view models. It then applies the line values on the dispatcher and
		/// assigns segment ranges through AddToSegmentRange. Returns the span from the first to the
		/// last line of the transcription, or Empty when it has no lines.
		/// </summary>
		public async Task<PageLineRange> AssignSyncInfo(
			Transcription transcription, IExecutionStatus status)
		{
			Dictionary<ITranscriptLineViewModel, TranscriptLineSyncInfo>
				syncInfoByLine = [];
			Dictionary<ITranscriptSegmentViewModel, PageLine> beginPageLineBySegment = [];
			Dictionary<ITranscriptSegmentViewModel, PageLine> endPageLineBySegment = [];
			ITranscriptSegmentViewModel? segment = null;
			// Every segment starts with Empty bounds, so segments that receive no synced lines are
			// skipped later.
			foreach (ITranscriptSegmentViewModel s in AllSegments)
			{
				beginPageLineBySegment.Add(s, PageLine.Empty);
				endPageLineBySegment.Add(s, PageLine.Empty);
			}

			float progressIncrement = 1f / transcription.Lines.Count;

			foreach (TranscribedLine line in transcription.Lines)
			{
				status.ThrowIfCancellationRequested();

				try
				{
					if (!line.IsSynced)
					{
						TranscriptLineSyncInfo syncInfoForUnavailableAudioLine
							= TranscriptLineSyncInfo.Unsynced(line, checkForInaudible: true);
						// Dictionary.Add throws if the same transcript line appears twice in the
						// transcription.
						syncInfoByLine.Add(line.TranscriptLine, syncInfoForUnavailableAudioLine);
						continue;
					}

					TranscriptLineSyncInfo syncInfo = TranscriptLineSyncInfo.Synced(line, checkForInaudible: true);
					syncInfoByLine.Add(line.TranscriptLine, syncInfo);
					// The last found segment is reused while consecutive lines share its barcode.
					// A barcode with no segment throws.
					if (segment?.Item?.Limit?.SegmentBarcodeId != line.SegmentBarcodeId)
					{
						segment = AllSegments.FirstOrDefault(s
							=> s.Item.Limit.SegmentBarcodeId == line.SegmentBarcodeId);
						if(segment is null)
							throw new Exception("Can't find segment");
					}
					PageLine pageLine = line.TranscriptLine.Item.PageLine;
					if (beginPageLineBySegment.TryGetValue(segment,
						out PageLine beginPageLine))
					{
						// Keeps the minimum and maximum page line per segment, so line order
						// within the transcription does not matter.
						if(beginPageLine.IsEmpty || pageLine < beginPageLine)
							beginPageLineBySegment[segment] = pageLine;
					}
					if (endPageLineBySegment.TryGetValue(segment,
						out PageLine endPageLine))
					{
						if(endPageLine.IsEmpty || pageLine > endPageLine)
							endPageLineBySegment[segment] = pageLine;
					}
				}
				finally
				{
					status.PercentComplete += progressIncrement;
				}
			}

			// Update the source of truth with references to the update DTOs created
			// and validated off the foreground thread.
			await SyncUpdateDispatcher.InvokeAsync(() =>
			{
				foreach (var kv in syncInfoByLine)
				{
					kv.Key.SyncInfo = kv.Value;
				}
			});
			status.PercentComplete = 1;

			// Get range parameters for command
			List<ITranscriptLineViewModel>? syncedLines = syncInfoByLine.Keys.OrderBy(k => k.LineIndex).ToList();
			PageLine firstSyncedLine = syncedLines?.FirstOrDefault()?.Item?.PageLine ?? PageLine.Empty;
			PageLine lastSyncedLine = syncedLines?.LastOrDefault()?.Item?.PageLine ?? PageLine.Empty;
			if (firstSyncedLine.IsEmpty || lastSyncedLine.IsEmpty)
			{
				return PageLineRange.Empty;
			}

			// Assign the page line range of each segment that received synced lines.
			foreach (ITranscriptSegmentViewModel s in AllSegments)
			{
				if (!beginPageLineBySegment.TryGetValue(s, out PageLine beginSegmentLine)
					|| !endPageLineBySegment.TryGetValue(s, out PageLine endSegmentLine)
					|| beginSegmentLine.IsEmpty || endSegmentLine.IsEmpty)
				{
					continue;
				}

				// Begin and end are applied in turn. Each call trims neighbouring segments that
				// contain the line and then re-spans this segment across the resulting gap.
				AddToSegmentRange(beginSegmentLine, s, AllLines, AllSegments);
				AddToSegmentRange(endSegmentLine, s, AllLines, AllSegments);

				// Also records the range on the segment item's Limit, separately from the view
				// model's PageLineRange.
				s.Item.Limit.PageLineRange = beginSegmentLine.To(endSegmentLine);
			}

			return new PageLineRange(firstSyncedLine, lastSyncedLine);
		}

		/// <summary>
		/// First throws when no segment carries the barcode.
		/// </summary>
		public TimeRange GetTranscriptTimeRange(int segmentBarcodeId)
		{
			return GetTranscriptTimeRange(AllSegments.First(
				s => s.Item.Limit.SegmentBarcodeId == segmentBarcodeId), AllSegments);
		}

		/// <summary>
		/// Syncs the whole transcript by passing allLines as the sync lines.
		/// </summary>
		public static Task<TranscriptionSource> Create(Deposition depo,
			IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
			IForcedAlignerSettings settings, IMediaContext mediaContext)
		{
			return Create(
				depo,
				allLines,
				allLines,
				allSegments,
				settings,
				mediaContext);
		}

		/// <summary>
		/// Syncs only the lines that FindRange selects for syncRange.
		/// </summary>
		public static Task<TranscriptionSource> Create(Deposition depo,
			PageLineRange syncRange, IReadOnlyList<ITranscriptLineViewModel> allLines,
			IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
			IForcedAlignerSettings settings, IMediaContext mediaContext)
		{
			return Create(depo,
				allLines.FindRange(syncRange),
				allLines,
				allSegments,
				settings,
				mediaContext);
		}

		/// <summary>
		/// Completes construction. It computes the sync span, totals, audible range and word lists,
		/// builds the timeline index, and then clears existing sync over the sync lines. Throws
		/// when the sync lines or the segments are empty.
		/// </summary>
		public static async Task<TranscriptionSource> Create(Deposition depo,
			IReadOnlyList<ITranscriptLineViewModel> syncLines,
			IReadOnlyList<ITranscriptLineViewModel> allLines,
			IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
			IForcedAlignerSettings settings, IMediaContext mediaContext)
		{
			// Apart from its outputs, TryGetSegmentRange also sets SyncInfo on the segments it
			// selects.
			if (!TryGetSegmentRange(syncLines, allLines, allSegments,
				out IReadOnlyList<ITranscriptSegmentViewModel>? segmentRange,
				out TimeSpan firstSegmentRangeBegin, out TimeSpan lastSegmentRangeEnd,
				out PageLineRange pageLineRange, out TimeRange transcriptTimeRange))
			{
				throw new Exception("Failed to find segment range.");
			}
			PageLineRange totalPageLineRange = allLines.Count <= 0
				? PageLineRange.Empty
				: allLines[0].Item.PageLine.To(allLines[^1].Item.PageLine);
			TimeRange totalTranscriptTimeRange = TimeSpan.Zero.To(allSegments
				.Select(a => a.Duration).DefaultIfEmpty().Sum());
			// GetAudibleRange needs at least one line and one segment.
			PageLineRange audibleRange = GetAudibleRange(allLines, allSegments);
			Dictionary<PageLine, IReadOnlyList<string>> wordsByPageLine
				= GetWordsByPageLine(allLines, audibleRange, settings);

			TranscriptionSource source = new TranscriptionSource(
				wordsByPageLine,
				mediaContext.MainThreadDispatcher,
				mediaContext)
			{
				Deposition = depo,
				SyncLines = syncLines,
				SyncSegments = segmentRange,
				AllLines = allLines,
				AllSegments = allSegments,
				SyncPageLineRange = pageLineRange,
				SyncTranscriptTimeRange = transcriptTimeRange,
				TotalPageLineRange = totalPageLineRange,
				TotalTranscriptTimeRange = totalTranscriptTimeRange,
				AudiblePageLineRange = audibleRange,
				Settings = settings,
			};

			// Lays the segments end to end to fill the time-range index used by GetTranscription.
			TimeSpan offset = TimeSpan.Zero;
			foreach (ITranscriptSegmentViewModel segment in source.AllSegments)
			{
				TimeSpan duration = segment.Duration;
				source.SegmentsByTranscriptTimeRange.Add(
					new TimeRange(offset, offset + duration), segment);
				offset += duration;
			}
			// Clearing happens before the source is returned, so existing sync on the sync lines
			// is dropped as soon as a source is created.
			await source.ClearSync();

			return source;
		}

		/// <summary>
		/// Linear scan of the timeline index. If more than one range contains the offset, the first
		/// one enumerated is used. No match returns false with an Empty range.
		/// </summary>
		private bool TryGetSegmentFromTranscriptTime(TimeSpan offset,
			[NotNullWhen(true)] out ITranscriptSegmentViewModel? segment,
			out TimeRange segmentTranscriptTimeRange)
		{
			var segmentRanges = SegmentsByTranscriptTimeRange
				.Where(k => k.Key.Contains(offset))
				.ToList();
			if (segmentRanges.Count == 0)
			{
				segment = null;
				segmentTranscriptTimeRange = TimeRange.Empty;
				return false;
			}
			
			segment = segmentRanges[0].Value!;
			segmentTranscriptTimeRange = segmentRanges[0].Key;
			return true;
		}

		/// <summary>
		/// Treats each segment barcode id as its 1-based position in allSegments: Take(id - 1)
		/// gives the earlier segments and Skip(id) the later ones. Earlier segments that contain
		/// pageLine are cut to end before it, and later ones to start after it, or emptied when the
		/// line sits at their edge. The segment then spans from just after the previous non-empty
		/// segment to just before the next one, and every line in that span is reassigned to it.
		/// </summary>
		private static void AddToSegmentRange(
			PageLine pageLine, ITranscriptSegmentViewModel segment,
			IReadOnlyList<ITranscriptLineViewModel> allLines,
			IReadOnlyList<ITranscriptSegmentViewModel> allSegments)
		{
			IReadOnlyList<ITranscriptLineViewModel> lines = allLines;
			IReadOnlyList<ITranscriptSegmentViewModel> segments = allSegments;
			int segmentBarcodeId = segment.Item.Limit.SegmentBarcodeId;

			// First, clear the range for the pageLine from segments before it
			foreach (ITranscriptSegmentViewModel previousSegment
				in segments.Take(segmentBarcodeId - 1).Reverse())
			{
				if (!previousSegment.PageLineRange.Contains(pageLine))
				{
					continue;
				}
				else if (previousSegment.PageLineRange.Begin == pageLine)
				{
					previousSegment.PageLineRange = PageLineRange.Empty;
					continue;
				}
				// Set the range to end immediately before pageLine
				int prevLineIndex = lines.FindLineIndex(pageLine) - 1;
				if (prevLineIndex >= 0 && prevLineIndex < lines.Count)
				{
					previousSegment.PageLineRange = new PageLineRange(
						previousSegment.PageLineRange.Begin, lines[prevLineIndex].Item.PageLine);
				}
			}

			// Also clear the range from segments after it
			foreach (ITranscriptSegmentViewModel nextSegment in segments.Skip(segmentBarcodeId))
			{
				if (!nextSegment.PageLineRange.Contains(pageLine))
					continue;
				else if (nextSegment.PageLineRange.End == pageLine)
				{
					nextSegment.PageLineRange = PageLineRange.Empty;
					continue;
				}
				int nextLineIndex = lines.FindLineIndex(pageLine) + 1;
				if (nextLineIndex >= 0 && nextLineIndex < lines.Count)
				{
					nextSegment.PageLineRange = new PageLineRange(
						lines[nextLineIndex].Item.PageLine, nextSegment.PageLineRange.End);
				}
			}

			// The defaults make the span run from the first line to the last when there are no
			// non-empty neighbours.
			int endingLineIndex = -1;
			int nextSynchedLineIndex = lines.Count;
			if (segmentBarcodeId >= 2)
			{
				ITranscriptSegmentViewModel? previousSegment = segments
					.Take(segmentBarcodeId - 1)
					.Reverse()
					.FirstOrDefault(s => !s.PageLineRange.IsEmpty);
				if (previousSegment != null)
				{
					endingLineIndex = lines.FindLineIndex(previousSegment.PageLineRange.End);
				}
			}
			if (segmentBarcodeId < segments.Count)
			{
				ITranscriptSegmentViewModel? nextSegment = segments
					.Skip(segmentBarcodeId)
					.FirstOrDefault(s => !s.PageLineRange.IsEmpty);
				if (nextSegment != null)
				{
					nextSynchedLineIndex = lines.FindLineIndex(nextSegment.PageLineRange.Begin);
				}
			}

			int beginLineIndex = endingLineIndex + 1;
			// For example, if segment 1 ends at index 40 and segment 3 begins at 120, segment 2
			// covers 41..119. Max keeps at least one line when the next segment starts right after
			// the previous one.
			int endLineIndex = Math.Max(nextSynchedLineIndex - 1, beginLineIndex);
			// For example, a previous segment ending at the last line pushes beginLineIndex to
			// lines.Count, which triggers this guard.
			if (endLineIndex < 0 || endLineIndex >= lines.Count)
			{
				Guard.ThrowUnexpected(nameof(AddToSegmentRange));
			}
			if (beginLineIndex < 0 || beginLineIndex >= lines.Count)
			{
				Guard.ThrowUnexpected(nameof(AddToSegmentRange));
			}

			IReadOnlyList<ITranscriptLineViewModel> linesInRange = lines.Skip(beginLineIndex)
				.Take(endLineIndex - beginLineIndex + 1)
				.ToList();
			segment.PageLineRange = new PageLineRange(
				lines[beginLineIndex].Item.PageLine,
				lines[endLineIndex].Item.PageLine);

			foreach (ITranscriptLineViewModel line in linesInRange)
			{
				// Keeps each line's video time and only moves the line to this segment's barcode.
				line.SyncInfo = line.SyncInfo.WithVideoTimeRange(line.SyncInfo.VideoTimeRange,
					segmentBarcodeId);
				line.Segment = segment.Item;
			}
		}

		/// <summary>
		/// For each source word, looks at the cursor and up to 3 positions past it for an aligned
		/// word with the same TranscriptText, and moves the cursor to the first match. The last
		/// candidate examined is added, and the cursor then steps one past it. Stops when either
		/// list runs out. For example, with "yes" at position 11 and "sir" at 12 and the cursor at
		/// 10, both are added and the cursor ends at 13.
		/// </summary>
		private static List<TranscribedWord> GetTranscribedWords(IReadOnlyList<string> sourceWords,
			IReadOnlyList<TranscribedWord> allTranscribedWords, ref int transcribedWordIndex)
		{
			List<TranscribedWord> lineWords = new List<TranscribedWord>();
			int sourceWordIndex = -1;
			int wordSearchRadius = 3;
			while (transcribedWordIndex < allTranscribedWords.Count)
			{
				sourceWordIndex++;
				if (sourceWordIndex >= sourceWords.Count)
				{
					break;
				}
				string sourceWord = sourceWords[sourceWordIndex];
				TranscribedWord? lastTranscribedWord = null;
				int upperBound = Math.Min(
					transcribedWordIndex + wordSearchRadius,
					allTranscribedWords.Count - 1);
				for (int i = transcribedWordIndex; i <= upperBound; i++)
				{
					lastTranscribedWord = allTranscribedWords[i];
					if (lastTranscribedWord.TranscriptText == null ||
						sourceWord != lastTranscribedWord.TranscriptText)
					{
						continue;
					}
					transcribedWordIndex = i;
					break;
				}
				if (lastTranscribedWord != null)
				{
					lineWords.Add(lastTranscribedWord);
				}
				transcribedWordIndex++;
			}
			return lineWords;
		}

		/// <summary>
		/// Given the target transcript, returns a dictionary that maps a page and line
		/// to the sequence of words on that line. This dictionary is required 
		/// in order to select the appropriate words to sync to.
		/// </summary>
		private static Dictionary<PageLine, IReadOnlyList<string>> GetWordsByPageLine(
			IReadOnlyList<ITranscriptLineViewModel> lines, PageLineRange audibleRange,
			IForcedAlignerSettings settings)
		{
			Dictionary<PageLine, IReadOnlyList<string>> wordsByPageLine = [];
			bool containsSwearingIn = false;
			bool containsStipulations = false;
			Dictionary<string, int> firstAllCapsWordsOnLine = [];
			// Each branch that handles a block sets lineIndex to the block's last line, so the
			// loop's increment resumes after it.
			for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
			{
				ITranscriptLineViewModel line = lines[lineIndex];
				// Lines outside the audible range get an empty list so that lookups still succeed.
				if (!audibleRange.Contains(line.Item.PageLine))
				{
					wordsByPageLine.Add(line.Item.PageLine, Array.Empty<string>());
					continue;
				}
				else if (TryFindMultiLineEnclosed('(', ')', lineIndex, lines,
					out int lastLineWithParenIndex, settings))
				{
					AddEnclosed('(', ')', lineIndex, lastLineWithParenIndex,
						wordsByPageLine, lines);
					lineIndex = lastLineWithParenIndex;
					continue;
				}
				else if (TryFindMultiLineEnclosed('[', ']', lineIndex, lines,
					out int lastLineWithBracketIndex, settings))
				{
					AddEnclosed('[', ']', lineIndex, lastLineWithBracketIndex,
						wordsByPageLine, lines);
					lineIndex = lastLineWithBracketIndex;
					continue;
				}
				else if (!containsSwearingIn
					&& TryFindSwearingIn(lineIndex, lines, out int lastSwearingInLineIndex, settings))
				{
					AddWithNoWords(lineIndex, lastSwearingInLineIndex, wordsByPageLine, lines);
					lineIndex = lastSwearingInLineIndex;
					containsSwearingIn = true;
					continue;
				}
				else if (!containsStipulations
					&& TryFindStipulations(lineIndex, lines, out int lastStipulationsLineIndex, settings))
				{
					AddWithNoWords(lineIndex, lastStipulationsLineIndex, wordsByPageLine, lines);
					lineIndex = lastStipulationsLineIndex;
					containsStipulations = true;
					continue;
				}
				IReadOnlyList<string> syncableWords = GetSyncableWords(
					line.Item.Text?.Trim() ?? string.Empty);
				// Counts how many lines begin with each all-caps first word, for the filter below.
				if (syncableWords.Count > 0 && syncableWords[0].IsUppercase())
				{
					string firstWord = syncableWords[0];
					if (firstAllCapsWordsOnLine.TryGetValue(firstWord, out int firstWordCount))
					{
						firstAllCapsWordsOnLine[firstWord] = firstWordCount + 1;
					}
					else
					{
						firstAllCapsWordsOnLine.Add(firstWord, 1);
					}
				}
				wordsByPageLine.Add(line.Item.PageLine, syncableWords);
			}

			// Remove all-caps words that start a large share of the lines
			// (such as a firm name printed on every line).
			float firstAllcapsWordThreshold = lines.Count *
				settings.IgnoreAllCapsPrefixOccuringOnLinePercent;
			List<string> wordsToRemove = firstAllCapsWordsOnLine
				.Where(k => k.Value > firstAllcapsWordThreshold)
				.Select(k => k.Key)
				.ToList();
			List<PageLine> allPageLines = wordsByPageLine.Keys.ToList();
			foreach (PageLine pageLine in allPageLines)
			{
				if (wordsByPageLine.TryGetValue(pageLine, out IReadOnlyList<string>? words)
					&& words.Count > 0
					&& wordsToRemove.Contains(words[0]))
				{
					// Only the leading word is dropped, and the rest of the line is kept.
					words = [.. words.Skip(1)];
					wordsByPageLine[pageLine] = words;
				}
			}
			int pageCount = allPageLines.Select(k => k.Page).Order().Distinct().Count();
			// The header check runs only when the transcript has at least the configured number of
			// distinct pages.
			if (pageCount >= settings.IgnoreFirstLineMinPageCount)
			{
				// Line-1 entries are grouped by their joined word text. Each group at or above the
				// threshold is blanked on every page where it occurs. For example, with 100 pages
				// and a setting of 0.5, a first line repeated on 50 pages is cleared.
				float firstLineThreshold = allPageLines.Count(i => i.Line == 1) *
					settings.IgnoreFirstLineOccurringOnPagePercent;
				IEnumerable<IGrouping<string, KeyValuePair<PageLine, IReadOnlyList<string>>>> groups =
					wordsByPageLine
					.Where(kv => kv.Key.Line == 1)
					.GroupBy(kv => kv.Value.Join(" ", int.MaxValue));
				Dictionary<List<PageLine>, int> firstLinesByRootWord = groups.ToDictionary(
					g => g.Select(i => i.Key).ToList(), g => g.Count());
				foreach(PageLine pageLine in firstLinesByRootWord
					.Where(kv => kv.Value >= firstLineThreshold)
					.SelectMany(kv => kv.Key)
					.ToList())
				{
					wordsByPageLine[pageLine] = Array.Empty<string>();
				}
			}
			return wordsByPageLine;
		}

		/// <summary>
		/// Blanks the lines from beginIndex to endIndexInclusive. If the first line does not start
		/// with the open character, its text before it is kept as words. If the last line does not
		/// end with the close character, its text after the first close is kept. A line whose Text
		/// is null compares unequal to false and is blanked.
		/// </summary>
		private static void AddEnclosed(char open, char close,
			int beginIndex, int endIndexInclusive,
			Dictionary<PageLine, IReadOnlyList<string>> wordsByPageLine,
			IReadOnlyList<ITranscriptLineViewModel> allLines)
		{
			ITranscriptLineViewModel line = allLines[beginIndex];
			if (line.Item.Text?.Trim().StartsWith(open) == false)
			{
				string text = line.Item.Text.Trim();
				int openIndex = text.IndexOf(open);
				if (openIndex >= 0)
				{
					IReadOnlyList<string> syncableWords = GetSyncableWords(
						text[0..openIndex]);
					wordsByPageLine.Add(line.Item.PageLine, syncableWords);
					// The partly kept line is removed from the blank span so that it is not added
					// twice.
					beginIndex++;
				}
			}
			ITranscriptLineViewModel endLine = allLines[endIndexInclusive];
			if (endLine.Item.Text?.Trim().EndsWith(close) == false)
			{
				string text = endLine.Item.Text.Trim();
				int closeIndex = text.IndexOf(close);
				if (closeIndex >= 0)
				{
					IReadOnlyList<string> syncableWords = GetSyncableWords(
						text.Substring(closeIndex + 1));
					wordsByPageLine.Add(endLine.Item.PageLine, syncableWords);
					endIndexInclusive--;
				}
			}
			AddWithNoWords(beginIndex, endIndexInclusive, wordsByPageLine, allLines);
		}

		/// <summary>
		/// Turns a line into aligner words. Whitespace and most punctuation become spaces, then
		/// anything that is not a letter, digit, whitespace or hyphen is dropped. For example,
		/// "Yes, sir. 5:30" gives Yes, sir, 5 and 30, and "$5" gives 5. Lines rejected by
		/// TryGetAudibleText give an empty list.
		/// </summary>
		private static IReadOnlyList<string> GetSyncableWords(string text)
		{
			if (!TryGetAudibleText(text, out string? audibleText))
			{
				return Array.Empty<string>();
			}
			// Strip punctuation and split hyphenated phrases into words
			for (int i = 0; i < audibleText.Length; i++)
			{
				char c = audibleText[i];
				// Testing for the apostrophe is a special case because we want to preserve
				// the apostrophe in order to produce a desirable output from the forced aligner
				// but still not treat the apostrophe as punctuation for the other two conditions.
				if (char.IsWhiteSpace(c)
					|| (char.IsPunctuation(c) && c != '\'' && c != '’' && c != '_'))
				{
					// Replacing one character with one space keeps the length, so index i stays
					// valid.
					audibleText = audibleText.Remove(i, 1).Insert(i, " ");
				}
			}
			audibleText = new string(Array.FindAll(audibleText.ToCharArray(),
				(c) => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || c == '-'));
			// RemoveEmptyEntries collapses runs of spaces left by the replacements.
			return audibleText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// Returns false for blank text, text starting with ')', and each inaudible pattern checked
		/// below. Otherwise it strips a question/answer prefix, a bookended parenthetical or
		/// bracket span, and a leading speaker identifier up to its colon, and returns what is
		/// left.
		/// </summary>
		private static bool TryGetAudibleText(string text, out string audibleText)
		{
			audibleText = string.Empty;
			if (string.IsNullOrWhiteSpace(text))
			{
				return false;
			}
			if (text[0] == ')')
			{
				return false;
			}

			static int Count(string text, char target)
				=> text.Count(t => t == target);

			if (TranscriptRegex.BeginsWithQaPrefix().IsMatch(text))
			{
				// Drops the first three characters, or the whole text if it is shorter.
				int charsToStrip = Math.Min(text.Length, 3);
				text = text[charsToStrip..].Trim();
			}

			// Strip bookended parens without throwing away the rest of the text.
			int openedParenCount = Count(text, '(');
			int closedParenCount = Count(text, ')');
			// Removes everything from the first '(' to the last ')'. For example, "Yes (nodding)
			// sir" becomes "Yes  sir", and "a (b) c (d) e" loses "(b) c (d)".
			if (openedParenCount > 0 && openedParenCount == closedParenCount)
			{
				int beginIndex = text.IndexOf('(');
				int endIndex = text.LastIndexOf(')');
				int range = endIndex - beginIndex + 1;
				if (beginIndex < endIndex && range > 1)
				{
					text = text.Remove(beginIndex, endIndex - beginIndex + 1);
				}
			}

			int openedBracketCount = Count(text, '[');
			int closedBracketCount = Count(text, ']');
			if(openedBracketCount > 0 && openedBracketCount == closedBracketCount)
			{
				int beginIndex = text.IndexOf('[');
				int endIndex = text.LastIndexOf(']');
				if(beginIndex < endIndex)
				{
					text = text.Remove(beginIndex, endIndex - beginIndex + 1);
				}
			}

			

			// The aligner can't detect audio from punctuation combined with other
			// characters, so such lines are treated as inaudible.
			if (TranscriptRegex.HasInaudiblePunctuation().IsMatch(text))
				return false;

			if(TranscriptRegex.IsAllCapsNoPunctuation().IsMatch(text))
			{
				return false;
			}
			if (TranscriptRegex.HasTooManyConsecutiveInaudibleCharacters().IsMatch(text))
			{
				return false;
			}
			if (TranscriptRegex.IsSpeakerIdentifierOnly().IsMatch(text))
			{
				return false;
			}
			if (TranscriptRegex.BeginsWithInaudibleExamination().IsMatch(text))
			{
				return false;
			}
			if (TranscriptRegex.BeginsWithInaudibleAppearances().IsMatch(text))
			{
				return false;
			}
			if (TranscriptRegex.BeginsWithInaudibleErrata().IsMatch(text))
			{
				return false;
			}
			if (TranscriptRegex.BeginsWithInaudibleExhibits().IsMatch(text))
			{
				return false;
			}
			if (TranscriptRegex.BeginsWithInaudibleProceedings().IsMatch(text))
			{
				return false;
			}

			// There's a huge number of lines that start with parentheticals that look just like
			// speaker identifiers, but have parentheticals instead of an actual name after the colon.
			// If we strip away the identifier and the colon, we get a parenthetical and a set of
			// words that _hopefully_ get aligned to the parenthetical rather than some other line.
			// We _don't_ just detect these cases and set them to be inaudible because apparently
			// sometimes these cases contain actual text which is aligned with the rest of the words,
			// probably using the audio from the inaudible phrase inside of the parenthetical.
			if (TranscriptRegex.BeginsWithSpeakerIdentifier().IsMatch(text))
			{
				// Keeps only the text after the first colon.
				int index = text.IndexOf(':');
				if(index >= 0)
				{
					text = text.Substring(index + 1);
				}
			}
			if (TranscriptRegex.IsPunctuationOnly().IsMatch(text))
			{
				return false;
			}

			audibleText = text;
			return true;
		}

		/// <summary>
		/// Maps each line in the inclusive span to an empty list. Dictionary.Add throws if a line
		/// was already mapped.
		/// </summary>
		private static void AddWithNoWords(int beginIndex, int endIndexInclusive,
			Dictionary<PageLine, IReadOnlyList<string>> wordsByPageLine,
			IReadOnlyList<ITranscriptLineViewModel> allLines)
		{
			foreach (ITranscriptLineViewModel line in allLines.Skip(beginIndex)
				.Take(endIndexInclusive - beginIndex + 1))
			{
				wordsByPageLine.Add(line.Item.PageLine, Array.Empty<string>());
			}
		}

		/// <summary>
		/// Succeeds only when the first line has more open than close characters. It then adds up
		/// counts over at most MaxParentheticalLineCount following lines and returns the index of
		/// the line where the counts balance. For example, "(Whereupon, a" followed by "recess was
		/// taken.)" succeeds at the next line.
		/// </summary>
		private static bool TryFindMultiLineEnclosed(char open, char close,
			int index, IReadOnlyList<ITranscriptLineViewModel> allLines,
			out int lastIndexOfFound, IForcedAlignerSettings settings)
		{
			lastIndexOfFound = -1;

			// If the open parens don't correspond to close parens, ignore.
			ITranscriptLineViewModel firstLine = allLines[index];
			string? firstLineText = firstLine.Item.Text?.Trim();
			if (firstLineText == null)
			{
				return false;
			}
			int openCount = firstLineText.Count(t => t == open);
			int closeCount = firstLineText.Count(t => t == close);
			if (openCount <= closeCount)
			{
				return false;
			}

			// Search subsequent lines, accumulating any additional parens,
			// until the search limit has been reached or a line that closes
			// the paren has been found.
			int searchRadius = index + settings.MaxParentheticalLineCount;
			int searchLimit = Math.Min(searchRadius, allLines.Count - 1);
			for (int nextIndex = index + 1; nextIndex <= searchLimit; nextIndex++)
			{
				ITranscriptLineViewModel line = allLines[nextIndex];
				// Trimming periods, colons, semicolons and spaces does not change the counts of
				// brackets. Null text counts as empty.
				string lineText = (line.Item.Text?.Trim([..".:; "])) ?? string.Empty;
				int secondOpenCount = lineText.Count(t => t == open);
				int secondCloseCount = lineText.Count(t => t == close);
				openCount += secondOpenCount;
				closeCount += secondCloseCount;
				if (openCount == closeCount)
				{
					lastIndexOfFound = nextIndex;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Finds a swearing-in that starts exactly at index. A single line may match, or the
		/// following non-blank lines, up to MaxSwearingInLineCount, are appended until the pattern
		/// matches. The block is then rebuilt backward without the first line. If that text already
		/// matches, the first line is not needed and the method fails, so the block is picked up
		/// when the scan reaches a later line.
		/// </summary>
		private static bool TryFindSwearingIn(int index,
			IReadOnlyList<ITranscriptLineViewModel> allLines,
			out int lastIndexOfFound, IForcedAlignerSettings settings)
		{
			string? firstLineText = allLines[index].Item.Text?.Trim();
			lastIndexOfFound = -1;
			if (string.IsNullOrWhiteSpace(firstLineText))
			{
				return false;
			}
			if (TranscriptRegex.IsSwearingIn().IsMatch(firstLineText))
			{
				lastIndexOfFound = index;
				return true;
			}

			StringBuilder accumulator = new StringBuilder(firstLineText);
			int maxAccumulationIndex = Math.Min(
				index + settings.MaxSwearingInLineCount, allLines.Count - 1);
			for (int lineIndex = index + 1; lineIndex <= maxAccumulationIndex; lineIndex++)
			{
				ITranscriptLineViewModel line = allLines[lineIndex];
				string? pieceOfText = line.Item.Text?.Trim();
				if (string.IsNullOrWhiteSpace(pieceOfText))
				{
					continue;
				}
				accumulator.Append(' ');
				accumulator.Append(pieceOfText);
				string accumulatedText = accumulator.ToString();
				if (TranscriptRegex.IsSwearingIn().IsMatch(accumulatedText))
				{
					lastIndexOfFound = lineIndex;
					break;
				}
			}
			if (lastIndexOfFound < 0)
			{
				return false;
			}

			accumulator.Clear();

			// Iterate backwards through all candidate lines
			for (int lineIndex = lastIndexOfFound; lineIndex > index; lineIndex--)
			{
				string? pieceOfText = allLines[lineIndex].Item.Text?.Trim();
				if (string.IsNullOrWhiteSpace(pieceOfText))
				{
					continue;
				}
				accumulator.Insert(0, ' ');
				accumulator.Insert(0, pieceOfText);
				string accumulatedText = accumulator.ToString().Trim();
				// The swearing-in is already complete without the first line,
				// so the search fails.
				if (TranscriptRegex.IsSwearingIn().IsMatch(accumulatedText))
				{
					return false; //<!-- notice! this causes the method to return false!
				}
			}
			return true;
		}

		/// <summary>
		/// Finds a stipulations block framed by two identical punctuation-only lines. The next
		/// non-blank line after the first must match the stipulations pattern, and the block ends
		/// at the first later line whose trimmed text equals the opening line, within
		/// MaxStipulationsLineCount lines.
		/// </summary>
		private static bool TryFindStipulations(int index,
			IReadOnlyList<ITranscriptLineViewModel> allLines,
			out int lastIndexOfFound, IForcedAlignerSettings settings)
		{
			string? firstLineText = allLines[index].Item.Text?.Trim();
			lastIndexOfFound = -1;
			if (string.IsNullOrWhiteSpace(firstLineText))
			{
				return false;
			}
			if (!TranscriptRegex.IsPunctuationOnly().IsMatch(firstLineText))
			{
				return false;
			}

			int maxAccumulationIndex = Math.Min(
				index + settings.MaxStipulationsLineCount, allLines.Count - 1);
			bool foundStipulations = false;
			for (int lineIndex = index + 1; lineIndex <= maxAccumulationIndex; lineIndex++)
			{
				ITranscriptLineViewModel line = allLines[lineIndex];
				string? pieceOfText = line.Item.Text?.Trim();
				if (string.IsNullOrWhiteSpace(pieceOfText))
				{
					continue;
				}
				if (!foundStipulations)
				{
					foundStipulations = TranscriptRegex.HasStipulations().IsMatch(pieceOfText);
					if (!foundStipulations)
					{
						return false; //<!-- notice! this causes the method to return false!
					}
				}
				if (pieceOfText == firstLineText)
				{
					lastIndexOfFound = lineIndex;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Sums durations up to and including the segment, comparing by reference. For example,
		/// with 600, 900 and 300 s, the second segment maps to 600..1500. A segment not in the list
		/// gives the total duration at both ends.
		/// </summary>
		private static TimeRange GetTranscriptTimeRange(
			ITranscriptSegmentViewModel segment,
			IReadOnlyList<ITranscriptSegmentViewModel> allSegments)
		{
			TimeSpan begin = TimeSpan.Zero;
			TimeSpan end = TimeSpan.Zero;
			foreach (ITranscriptSegmentViewModel s in allSegments)
			{
				end += s.Duration;
				if (s == segment)
				{
					break;
				}
				begin += s.Duration;
			}
			return new TimeRange(begin, end);
		}

		/// <summary>
		/// Finds where a partial sync lies on the transcript timeline. It starts just after the
		/// nearest synced line before linesToSync and ends where the nearest synced line after its
		/// last line begins. Otherwise it falls back to the start of the first segment and the
		/// end of the last. Example: segments of 600, 900 and 300 s, with a synced line ending at
		/// 550 s in the first and one beginning at 100 s in the third, give 550..1600 s. The first
		/// segment's SyncInfo is 550..600, the second is whole and the third is 0..100.
		/// </summary>
		private static bool TryGetSegmentRange(
			IReadOnlyList<ITranscriptLineViewModel> linesToSync,
			IReadOnlyList<ITranscriptLineViewModel> allLines,
			IReadOnlyList<ITranscriptSegmentViewModel> segments,
			out IReadOnlyList<ITranscriptSegmentViewModel> segmentRange,
			out TimeSpan firstSegmentRangeBegin, out TimeSpan lastSegmentRangeEnd,
			out PageLineRange pageLineRange, out TimeRange transcriptTimeRange)
		{
			List<ITranscriptSegmentViewModel> syncableSegments = [];
			segmentRange = ReadOnlyArray.AsReadOnlyArray(syncableSegments);
			pageLineRange = PageLineRange.Empty;
			firstSegmentRangeBegin = TimeSpan.Zero;
			lastSegmentRangeEnd = TimeSpan.Zero;
			transcriptTimeRange = TimeRange.Empty;
			if (linesToSync.Count == 0 || segments.Count == 0)
			{
				return false;
			}

			TimeSpan transcriptDuration = segments.Select(s => s.Duration).DefaultIfEmpty().Sum();
			// In a full sync, every segment is included and no segment SyncInfo is set.
			if (linesToSync.Count == allLines.Count)
			{
				PageLine beginPage = allLines[0].Item.PageLine;
				PageLine endPage = allLines[^1].Item.PageLine;
				pageLineRange = new PageLineRange(beginPage, endPage);
				firstSegmentRangeBegin = TimeSpan.Zero;
				lastSegmentRangeEnd = segments[^1].Duration;
				syncableSegments.AddRange(segments);
				transcriptTimeRange = new TimeRange(transcriptDuration);
				return true;
			}

			pageLineRange = new PageLineRange(
				linesToSync[0].Item.PageLine,
				linesToSync[^1].Item.PageLine);
			TimeSpan syncBegin = TimeSpan.Zero;
			TimeSpan syncEnd = transcriptDuration;
			ITranscriptSegmentViewModel segment;
			if (TryFindSyncRangeBegin(linesToSync, allLines, segments,
				out TimeSpan firstSegmentRangeOffset,
				out ITranscriptSegmentViewModel firstSegmentRan))
			{
				// The begin offset is segment-relative, so it is added to the segment's start on
				// the timeline.
				TimeRange outerTimeRange = GetTranscriptTimeRange(firstSegmentRan, segments);
				syncBegin = outerTimeRange.Begin + firstSegmentRangeOffset;
				TimeRange innerTimeRange = new TimeRange(firstSegmentRangeOffset, firstSegmentRan.Duration);
				segment = firstSegmentRan;
				segment.SyncInfo = new TranscriptSegmentSyncInfo(innerTimeRange);
				firstSegmentRangeBegin = firstSegmentRangeOffset;
			}
			else
			{
				// With no synced line before the sync, it starts at the first segment, using that
				// item's own TimeRange.
				segment = segments[0];
				segment.SyncInfo = new TranscriptSegmentSyncInfo(segment.Item.TimeRange);
				firstSegmentRangeBegin = TimeSpan.Zero;
			}

			ITranscriptSegmentViewModel segmentEnd;
			if (TryFindSyncRangeEnd(linesToSync, allLines, segments,
				out TimeSpan lastSegmentRangeOffset,
				out ITranscriptSegmentViewModel lastSegmentRan))
			{
				syncEnd = GetTranscriptTimeRange(lastSegmentRan, segments).Begin + lastSegmentRangeOffset;
				TimeRange innerTimeRange = new TimeRange(TimeSpan.Zero, lastSegmentRangeOffset);
				segmentEnd = lastSegmentRan;
				segmentEnd.SyncInfo = new TranscriptSegmentSyncInfo(innerTimeRange);
				lastSegmentRangeEnd = lastSegmentRangeOffset;
			}
			else
			{
				segmentEnd = segments[^1];
				segmentEnd.SyncInfo = new TranscriptSegmentSyncInfo(
					segmentEnd.Item.TimeRange);
				lastSegmentRangeEnd = segmentEnd.Duration;
			}
			transcriptTimeRange = syncBegin.To(syncEnd);

			syncableSegments.Add(segment);
			// For example, begin at index 0 and end at index 2 gives a difference of 1, so only
			// index 1 is added as a whole segment.
			int segmentBeginIndex = segments.IndexOf(segment);
			int segmentEndIndex = segments.IndexOf(segmentEnd);
			int segmentDifference = segmentEndIndex - segmentBeginIndex - 1;
			if (segmentDifference > 0)
			{
				foreach (ITranscriptSegmentViewModel s in segments.Skip(segmentBeginIndex + 1)
					.Take(segmentDifference))
				{
					s.SyncInfo = new TranscriptSegmentSyncInfo(s.Item.TimeRange);
					syncableSegments.Add(s);
				}
			}
			// When the sync starts and ends in the same segment item, it is listed only once.
			if (segmentEnd.Item != segment.Item)
			{
				syncableSegments.Add(segmentEnd);
			}
			return true;
		}

		/// <summary>
		/// Walks backward from the line before the first sync line to the nearest synced line whose
		/// barcode matches a segment. Returns the segment-relative end of that line and its
		/// segment. On failure it returns MinValue and a null segment, which callers must not use.
		/// </summary>
		private static bool TryFindSyncRangeBegin(
			IReadOnlyList<ITranscriptLineViewModel> linesToSync,
			IReadOnlyList<ITranscriptLineViewModel> allLines,
			IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
			out TimeSpan syncBegin, out ITranscriptSegmentViewModel segment)
		{
			int lastUnsynchedIndex = linesToSync[0].LineIndex;
			foreach (ITranscriptLineViewModel l in allLines.Take(lastUnsynchedIndex).Reverse())
			{
				if (!l.IsSynced)
				{
					continue;
				}
				ITranscriptSegmentViewModel? foundSegment = allSegments
					.FirstOrDefault(a => a.Item?.Limit.SegmentBarcodeId == l.SyncInfo.SegmentBarcodeId);
				if (foundSegment != null)
				{
					syncBegin = l.SyncInfo.VideoTimeRange.End;
					segment = foundSegment;
					return true;
				}
			}
			syncBegin = TimeSpan.MinValue;
			segment = null!;
			return false;
		}

		private static bool TryFindSyncRangeEnd(
			IReadOnlyList<ITranscriptLineViewModel> linesToSync,
			IReadOnlyList<ITranscriptLineViewModel> allLines,
			IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
			out TimeSpan syncEnd, out ITranscriptSegmentViewModel segment)
		{
			// This search starts after the last line being synced, like the begin search, which
			// stops before the first line.
			int unsynchedIndex = linesToSync[^1].LineIndex;
			foreach (ITranscriptLineViewModel l in allLines.Skip(unsynchedIndex + 1))
			{
				if (!l.IsSynced)
				{
					continue;
				}
				ITranscriptSegmentViewModel? foundSegment = allSegments
					.FirstOrDefault(a => a.Item?.Limit.SegmentBarcodeId == l.SyncInfo.SegmentBarcodeId);
				if (foundSegment != null)
				{
					// The segment-relative begin of that line, paired with the segment it belongs
					// to. On failure the values are MaxValue and null.
					syncEnd = l.SyncInfo.VideoTimeRange.Begin;
					segment = foundSegment;
					return true;
				}
			}
			syncEnd = TimeSpan.MaxValue;
			segment = null!;
			return false;
		}
	}
}

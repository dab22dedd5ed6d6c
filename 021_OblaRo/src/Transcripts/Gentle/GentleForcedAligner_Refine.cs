/*
 * Post-processes an aligned Transcription. Sources that are not full sync get their lines back
 * unchanged in a new Transcription; otherwise, depending on settings, low-scoring lines at the
 * edges of each synced segment are made unsynced, and runs of unsynced or weak lines lying between
 * well-synced lines of the same segment get interpolated times. Interpolation works in three steps
 * over one shared output list: a scan collects gap index ranges, TryGetInfillRange turns each gap
 * into known video and transcript times, and the static overloads split that time over the gap's
 * lines by estimated syllable count and write new synced lines. Video times are segment-relative,
 * while transcript times are offsets within the concatenated segments.
 */
using OblaRo.Extensions;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Transcripts.Gentle
{
	partial class GentleForcedAligner
	{
		/// <summary>
		/// Pruning runs before infill. Because infill is asked for intrasegment gaps only, and a
		/// gap closes only at a later qualifying synced line in the same segment, lines that
		/// pruning desynced at segment edges are not filled again.
		/// </summary>
		public async Task<Transcription> Refine( Transcription transcription, TranscriptionSource source, ILineSink log, IExecutionStatus status )
		{
			if ( !source.IsFullSync )
			{
				log?.AppendLine( $"[refiner] source is not full sync; skipping refinement." );
				return new Transcription( transcription.Lines );
			}

			var refinedTranscription = transcription;

			await RefineSomething( refinedTranscription, source, log, status );

			if ( Settings.IsPruningEnabled )
				refinedTranscription = PruneSegmentRanges( refinedTranscription, source, log, status );

			if ( Settings.IsIntrasegmentInfillEnabled )
				refinedTranscription = InterpolateInfill( refinedTranscription.Lines, refinedTranscription.Lines, source.AllSegments, true, false, log );

			return refinedTranscription;
		}

		/// <summary>
		/// Only awaits a 10 ms delay and leaves the transcription unchanged.
		/// </summary>
		async Task RefineSomething( Transcription transcription, TranscriptionSource source, ILineSink log, IExecutionStatus status )
		{
			await Task.Delay( 10 );
		}

		/// <summary>
		/// Scans from both ends for the first and last synced line of the segment. Example: segment
		/// ids [1,2,2,1], all synced, segment 2 gives 1..2; a segment with no synced line gives
		/// RangeI.Empty.
		/// </summary>
		RangeI FindSegmentIndexRange( int segmentBarcodeId, IReadOnlyList<TranscribedLine> lines )
		{
			var firstIndex = -1;
			var lastIndex = -1;

			for ( var i = 0; i < lines.Count; i++ )
			{
				var line = lines[i];
				if ( line.SegmentBarcodeId != segmentBarcodeId || !line.IsSynced ) continue;

				firstIndex = i;
				break;
			}
			for ( var i = lines.Count - 1; i >= 0; i-- )
			{
				var line = lines[i];
				if ( line.SegmentBarcodeId != segmentBarcodeId || !line.IsSynced ) continue;

				lastIndex = i;
				break;
			}

			if ( firstIndex < 0 || lastIndex < 0 )
				return RangeI.Empty;

			return firstIndex.To( lastIndex );
		}

		/// <summary>
		/// Lines are found in the original transcription but replaced in the copy `lines`, which
		/// has the same indices, so each segment's search ignores changes made for earlier
		/// segments.
		/// </summary>
		Transcription PruneSegmentRanges( Transcription transcription, TranscriptionSource source, ILineSink log, IExecutionStatus status )
		{
			var lines = transcription.Lines.ToList();

			if ( log != null ) log.AppendLine( $"[refiner] pruning segment boundaries" );
			foreach ( var segment in source.SyncSegments )
			{
				var videoId = segment.Item.Limit.SegmentBarcodeId;
				var firstSyncedLine = transcription.Lines.FirstOrDefault( l => l.SegmentBarcodeId == videoId && l.IsSynced );
				var lastSyncedLine = transcription.Lines.LastOrDefault( l => l.SegmentBarcodeId == videoId && l.IsSynced );

				if ( firstSyncedLine == null || lastSyncedLine == null )
				{
					if ( log != null ) log.AppendLine( $"[refiner] segment #{videoId} has no sync in range and cannot be pruned" );
					continue;
				}

				// If the source has a synced line for this segment before the first aligned one,
				// or after the last, that edge is left alone.
				var hasOutOfRangeAnteSync = source.AllLines
					.Take( firstSyncedLine.TranscriptLine.LineIndex )
					.Any( l => l.SyncInfo.SegmentBarcodeId == videoId && l.IsSynced );

				var hasOutOfRangePostSync = source.AllLines
					.Skip( lastSyncedLine.TranscriptLine.LineIndex + 1 )
					.Any( l => l.SyncInfo.SegmentBarcodeId == videoId && l.IsSynced );

				var shouldPruneBegin = !hasOutOfRangeAnteSync;
				var shouldPruneEnd = !hasOutOfRangePostSync;

				if ( !shouldPruneBegin && !shouldPruneEnd )
				{
					if ( log != null ) log.AppendLine( $"[refiner] segment #{videoId} has out-of-range sync and cannot be pruned" );
					continue;
				}

				var firstIndex = transcription.Lines.IndexOf( firstSyncedLine );
				var lastIndex = transcription.Lines.IndexOf( lastSyncedLine );
				var searchLineCount = lastIndex - firstIndex + 1;
				var originalPageLineRange = firstSyncedLine.PageLine.To( lastSyncedLine.PageLine );
				var updatedPageLineRange = originalPageLineRange;

				// The threshold is capped at the span's total word count, so a short segment can
				// still reach it. Example: 12 words in the span with a setting of 20 gives 12.
				var minWordCount = Math.Min( transcription.Lines.Skip( firstIndex ).Take( searchLineCount ).Select( l => l.Words.Count ).DefaultIfEmpty( 0 ).Sum(), Settings.PruneBelowSynchedWordCount );
				var minScore = Settings.PruneBelowScore;

				if ( shouldPruneBegin )
				{
					var accumulatedWordCount = 0;
					var idxDesync = -1;

					// Walks forward, skipping other segments and inaudible lines. A line below
					// minScore resets the word count and becomes the desync point; once good lines
					// after it reach minWordCount, the lines from firstIndex up to but excluding
					// that point are made unsynced, pinned to the begin times of the line that
					// reached the count. Example: with minWordCount 10, a weak line at 5 followed
					// by good lines of 4 and 7 words desyncs firstIndex..4.
					for ( var i = firstIndex; i <= lastIndex; i++ )
					{
						var line = lines[i];
						if ( line.SegmentBarcodeId != videoId || line.IsInaudible ) continue;

						if ( line.Score < minScore )
						{
							accumulatedWordCount = 0;
							idxDesync = i;
						}
						else
						{
							accumulatedWordCount += line.Words.Count;
							if ( accumulatedWordCount < minWordCount ) continue;
							if ( idxDesync > 0 )
							{
								if ( log != null ) log.AppendLine( $"[refiner] desyncing lines [{lines[0].PageLine}-{lines[idxDesync].PageLine}]" );
								for ( var j = firstIndex; j < idxDesync; j++ )
									lines[j] = TranscribedLine.CreateUnsynced( lines[j].TranscriptLine, videoId, line.TranscriptRange.Begin, line.VideoRange.Begin, line.Words );
							}
							// No weak line came before the count was reached, so the beginning
							// stays as it is.
							if ( idxDesync < 0 ) break;

							updatedPageLineRange = lines[idxDesync].PageLine.To( originalPageLineRange.End );
							break;
						}
					}
				}
				if ( shouldPruneEnd )
				{
					var accumulatedWordCount = 0;
					var idxDesync = -1;

					// Mirror of the forward scan: lines after the last weak line, up to lastIndex,
					// are made unsynced at the end times of the line that reached the count.
					for ( var i = lastIndex; i >= firstIndex; i-- )
					{
						var line = lines[i];
						if ( line.SegmentBarcodeId != videoId || line.IsInaudible ) continue;

						if ( line.Score < minScore )
						{
							accumulatedWordCount = 0;
							idxDesync = i;
						}
						else
						{
							accumulatedWordCount += line.Words.Count;
							if ( accumulatedWordCount < minWordCount ) continue;
							if ( idxDesync > 0 )
							{
								for ( var j = lastIndex; j > idxDesync; j-- )
									lines[j] = TranscribedLine.CreateUnsynced( lines[j].TranscriptLine, videoId, line.TranscriptRange.End, line.VideoRange.End, line.Words );
							}
							if ( idxDesync < 0 ) break;

							updatedPageLineRange = updatedPageLineRange.Begin.To( lines[idxDesync].PageLine );
							break;
						}
					}
				}

				// The page-line ranges only feed this log message; the line changes were already
				// made above.
				if ( originalPageLineRange == updatedPageLineRange )
				{
					if ( log != null ) log.AppendLine( $"[refiner] segment #{videoId} does not need pruned ({originalPageLineRange})" );
				}
				else
				{
					if ( log != null ) log.AppendLine( $"[refiner] segment #{videoId} pruned from {originalPageLineRange} to {updatedPageLineRange}" );
				}
			}

			return new Transcription( lines );
		}

		/// <summary>
		/// Opens a gap at the first audible line that is unsynced or below the Medium score once a
		/// qualifying synced line has been seen in the segment, and closes it at the line before
		/// the next qualifying synced line. Inaudible lines neither open nor close gaps, and a
		/// change of segment drops any open gap. A gap still open at the end of the list is closed
		/// only when intersegment gaps are requested.
		/// </summary>
		Transcription InterpolateInfill( IReadOnlyList<TranscribedLine> infillLines, IReadOnlyList<TranscribedLine> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments, bool includeIntrasegment, bool includeIntersegment, ILineSink log )
		{
			var outputLines = infillLines.ToList();
			if ( outputLines.Count == 0 || !includeIntersegment && !includeIntrasegment )
				return new Transcription( outputLines );

			var infills = new List<TranscriptSyncInfillRange>();
			var lastSegmentId = outputLines[0].SegmentBarcodeId;
			var firstUnsynchedLineIndexInGap = -1;
			var hasFoundSynchedLineInSegment = false;

			for ( var i = 0; i < outputLines.Count; i++ )
			{
				var l = outputLines[i];
				if ( l.SegmentBarcodeId != lastSegmentId )
				{
					lastSegmentId = l.SegmentBarcodeId;
					firstUnsynchedLineIndexInGap = -1;
					hasFoundSynchedLineInSegment = false;
				}
				if ( l.IsInaudible ) continue;
				if ( l.IsSynced && l.Score >= TranscriptSyncQuality.Medium.GetMinScore() )
				{
					if ( firstUnsynchedLineIndexInGap >= 0 )
					{
						End( i - 1 );
					}
					hasFoundSynchedLineInSegment = true;
				}
				else
				{
					if ( hasFoundSynchedLineInSegment && firstUnsynchedLineIndexInGap < 0 )
						firstUnsynchedLineIndexInGap = i;
				}
			}

			if ( includeIntersegment && firstUnsynchedLineIndexInGap >= 0 )
			{
				End( outputLines.Count - 1 );
			}

			InterpolateInfill( infills, outputLines, log );
			return new Transcription( outputLines );

			// A gap counts as a segment end when it reaches the list end or the next line belongs
			// to another segment, or when no synced line was seen; only the kinds requested are
			// turned into infill ranges. It then resets the gap start either way.
			void End( int endIndexInclusive )
			{
				var isBeginSegment = endIndexInclusive == outputLines.Count - 1 || endIndexInclusive < outputLines.Count - 1 && outputLines[endIndexInclusive + 1].SegmentBarcodeId != lastSegmentId;
				var isSegmentEnd = !hasFoundSynchedLineInSegment || isBeginSegment;
				if ( includeIntersegment && isSegmentEnd || includeIntrasegment && !isSegmentEnd )
				{
					var indexRange = firstUnsynchedLineIndexInGap.To( endIndexInclusive );

					// Verify there is an L (transcript) and V (video_time) time range.
					var preSync = outputLines.Take( indexRange.Begin ).LastOrDefault( l => l.IsSynced && l.SegmentBarcodeId == lastSegmentId );
					var postSync = outputLines.Skip( indexRange.End + 1 ).FirstOrDefault( l => l.IsSynced && l.SegmentBarcodeId == lastSegmentId );
					// Asserts that a synced line of the same segment lies on both sides of the
					// gap; only IsSynced is checked here, not the score.
					Guard.IsTrue( preSync != null && postSync != null, "hasPreAndPostSync" );

					if ( TryGetInfillRange( indexRange, outputLines, allLines, allSegments, log, out var infillRange ) )
						infills.Add( infillRange! );
				}

				firstUnsynchedLineIndexInGap = -1;
				hasFoundSynchedLineInSegment = true;
			}
		}

		// Tries to find a transcript and video time range based on the passed in indices of the gap (e.g. inaudible words).
		bool TryGetInfillRange( RangeI indexRange, List<TranscribedLine> infillLines, IReadOnlyList<TranscribedLine> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments, ILineSink log, out TranscriptSyncInfillRange? infillRange )
		{
			var videoId = infillLines[indexRange.Begin].SegmentBarcodeId;
			var preSync = infillLines.Take( indexRange.Begin ).LastOrDefault( l => l.IsSynced && l.SegmentBarcodeId == videoId );
			var postSync = infillLines.Skip( indexRange.End + 1 ).FirstOrDefault( l => l.IsSynced && l.SegmentBarcodeId == videoId );

			TimeRange videoTimeRange;
			TimeRange transcriptTimeRange;
			var hasModifiedBeginIndex = false;
			var hasModifiedEndIndex = false;

			var transcriptSearchWindowSize = Settings.SegmentBeginMarkerSearchWindowLineCount;
			var transcriptEndSearchWindowSize = Settings.SegmentEndMarkerSearchWindowLineCount;

			// When we can't find a start/end index and we should have, make it so.
			if ( preSync == null || postSync == null )
			{
				if ( infillLines.Count < allLines.Count )
				{
					infillRange = null;
					return false;
				}

				// LINQ First throws if no segment carries this id.
				var segment = allSegments.First( s => s.Item.Limit.SegmentBarcodeId == videoId );
				var fullTranscriptTimeRange = GetTranscriptTimeRange( segment, allSegments );
				var video = preSync != null ? preSync.VideoRange.End : TimeSpan.Zero;
				// Video time falls back to 0 and the segment's length, transcript time to the
				// segment's begin and end in the concatenated timeline.
				var postVideo = postSync != null ? postSync.VideoRange.Begin : fullTranscriptTimeRange.Duration;
				var transcript = preSync != null ? preSync.TranscriptRange.End : fullTranscriptTimeRange.Begin;
				var postTranscript = postSync != null ? postSync.TranscriptRange.Begin : fullTranscriptTimeRange.End;

				videoTimeRange = video.To( postVideo );
				transcriptTimeRange = transcript.To( postTranscript );

				if ( preSync == null && infillLines.TryFindSegmentMarkerBegin( indexRange, transcriptSearchWindowSize, allSegments, out var modifiedBeginIndex ) )
				{
					hasModifiedBeginIndex = true;
					indexRange = modifiedBeginIndex.To( indexRange.End );
				}
				if ( postSync == null && infillLines.TryFindSegmentMarkerEnd( indexRange, transcriptEndSearchWindowSize, allSegments, out var modifiedEndIndex ) )
				{
					hasModifiedEndIndex = true;
					indexRange = indexRange.Begin.To( modifiedEndIndex );
				}
			}
			else
			{
				// Clear video time overlaps if necessary.
				var preVideoRangeEnd = preSync.VideoRange.End;
				var postVideoRangeBegin = postSync.VideoRange.Begin;
				var postTranscriptRangeBegin = postSync.TranscriptRange.Begin;

				// When the neighbours overlap in video time, the earlier line is cut to end where
				// the later one begins. Example: pre 10–14 s and post from 13 s make pre 10–13 s,
				// leaving the gap with zero length.
				if ( preVideoRangeEnd > postVideoRangeBegin )
				{
					var newVideoTimeRange = preSync.VideoRange.Begin.To( postVideoRangeBegin );
					var newTranscriptTimeRange = preSync.TranscriptRange.Begin.To( postTranscriptRangeBegin );
					var newDuration = newVideoTimeRange.Duration;
					var oldIndex = infillLines.IndexOf( preSync );

					preSync = TranscribedLine.CreateSynced( preSync.TranscriptLine, videoId, newTranscriptTimeRange.Begin, newVideoTimeRange.Begin, newDuration, preSync.Words, preSync.Score );
					infillLines[oldIndex] = preSync;
				}

				videoTimeRange = preSync.VideoRange.End.To( postSync.VideoRange.Begin );
				transcriptTimeRange = preSync.TranscriptRange.End.To( postSync.TranscriptRange.Begin );
			}

			var gapPageLineRange = infillLines[indexRange.Begin].PageLine.To( infillLines[indexRange.End].PageLine );

			// Shorten the pre-sync line's duration if the gap to infill has no video range.
			var duration = videoTimeRange.Duration;
			if ( videoTimeRange.Duration == TimeSpan.Zero )
			{
				// Only a one-line gap after a synced line is rescued, by taking max(duration − 50
				// ms, duration / 2) from that line. Example: 3000 ms becomes 2950 ms; 80 ms
				// becomes max(30, 40) = 40 ms.
				if ( preSync != null && indexRange.Length == 1 )
				{
					var oldIndex = infillLines.IndexOf( preSync );
					var timeToSubtract = 50;
					var preSyncMs = preSync.VideoRange.Duration.TotalMilliseconds;
					var resultDuration = TimeSpan.FromMilliseconds( Math.Max( preSyncMs - timeToSubtract, preSyncMs / 2 ) );

					preSync = TranscribedLine.CreateSynced( preSync.TranscriptLine, videoId, preSync.TranscriptRange.Begin, preSync.VideoRange.Begin, resultDuration, preSync.Words, preSync.Score );
					videoTimeRange = preSync.VideoRange.End.To( videoTimeRange.End );
					transcriptTimeRange = preSync.TranscriptRange.End.To( videoTimeRange.End );
					duration = videoTimeRange.Duration;
					infillLines[oldIndex] = preSync;
					if ( log != null ) log.AppendLine( $"[refiner] gap {gapPageLineRange} has no time range to infill; subtracting {duration.TotalMilliseconds}ms from prior sync" );
				}
				else
				{
					if ( log != null ) log.AppendLine( $"[refiner] gap {gapPageLineRange} has no time range to infill; skipping infill" );
					infillRange = null;
					return false;
				}
			}
			var hasModifiedIndex = hasModifiedBeginIndex || hasModifiedEndIndex;

			infillRange = new TranscriptSyncInfillRange( indexRange, videoId, hasModifiedIndex, videoTimeRange.Begin, transcriptTimeRange.Begin, duration );
			return true;
		}

		static void InterpolateInfill( IReadOnlyList<TranscriptSyncInfillRange> ranges, List<TranscribedLine> lines, ILineSink log )
		{
			foreach ( var range in ranges )
				InterpolateInfill( range, lines, log );
		}

		static void InterpolateInfill( TranscriptSyncInfillRange infill, List<TranscribedLine> lines, ILineSink log )
		{
			var infillLines = lines.TakeRange( infill.IndexRange ).ToList();

			// Read this from the argument because we may have changed the value if we could not detect the indices.
			var videoId = infill.SegmentBarcodeId;
			var gapPageLineRange = lines[infill.IndexRange.Begin].PageLine.To( lines[infill.IndexRange.End].PageLine );

			// Determine time weights for the lines.
			var weightsByIndex = GetDurationWeightByLineIndex( infill.IndexRange, lines );
			var durationWeightsByIndexSum = weightsByIndex.Values.Sum();

			if ( log != null ) log.AppendLine( $"[refiner] interpolating gap ({gapPageLineRange}) to V({infill.KnownVideoTimeRange}); T({infill.KnownTranscriptTimeRange})" );

			var accumulatedTranscriptTimeRange = TimeSpan.Zero;
			for ( var i = infill.IndexRange.Begin; i <= infill.IndexRange.End; i++ )
			{
				var weight = weightsByIndex[i];
				// Inaudible lines keep their old content; when every line has weight zero the sum
				// is zero and this skip keeps the division below from running.
				if ( weight < double.Epsilon )
				{
					if ( log != null ) log.AppendLine( $"[refiner] gap line {lines[i].PageLine} is inaudible; skipping interpolation" );
					continue;
				}

				var ratioOfKnownTime = weight / durationWeightsByIndexSum;
				// The tick count is truncated, so the slices can add up to a few ticks less than
				// KnownDuration.
				var timeRange = TimeSpan.FromTicks( (long)( infill.KnownDuration.Ticks * ratioOfKnownTime ) );

				var videoTimeStart = infill.KnownVideoBeginTime + accumulatedTranscriptTimeRange;
				var transcriptTimeStart = videoTimeStart + infill.SegmentTimeOffset;
				var videoTimeRange = new TimeRange( videoTimeStart, videoTimeStart + timeRange );
				var transcriptTimeRange = new TimeRange( transcriptTimeStart, transcriptTimeStart + timeRange );

				if ( log != null ) log.AppendLine( $"[refiner] gap line {lines[i].PageLine} interpolated to V({videoTimeRange}); T({transcriptTimeRange});" );

				// Interpolated lines get the Low minimum score, except when the gap has exactly
				// one audible line with synced neighbours on both sides, which takes the lower of
				// their scores.
				var newScore = TranscriptSyncQuality.Low.GetMinScore();
				if ( infillLines.Count( l => !l.IsInaudible ) == 1 )
				{
					var preSyncLine = lines.Take( infill.IndexRange.Begin ).LastOrDefault( l => l.IsSynced && l.SegmentBarcodeId == videoId );
					var postSyncLine = lines.Skip( infill.IndexRange.End + 1 ).FirstOrDefault( l => l.IsSynced && l.SegmentBarcodeId == videoId );
					if ( preSyncLine != null && postSyncLine != null )
						newScore = Math.Min( preSyncLine.Score, postSyncLine.Score );
				}

				var oldLine = lines[i];

				lines[i] = TranscribedLine.CreateSynced( oldLine.TranscriptLine, videoId, transcriptTimeStart, videoTimeStart, timeRange, oldLine.Words, newScore );

				accumulatedTranscriptTimeRange += timeRange;
			}
		}

		/// <summary>
		/// Weights each line in the range, trying estimated syllables first, then word counts, then
		/// 1 per audible line, moving on only when every weight of the previous try is zero;
		/// inaudible lines always weigh 0. Example: two audible lines with no countable syllables
		/// but 3 and 1 words get weights 3 and 1.
		/// </summary>
		static IReadOnlyDictionary<int, double> GetDurationWeightByLineIndex( RangeI indexRange, IReadOnlyList<TranscribedLine> lines )
		{
			var weightsByIndex = new Dictionary<int, double>();
			var totalNonZeroLineWeight = 0;

			// First try to use word count by estimating the number of syllables in each word.
			for ( var i = indexRange.Begin; i <= indexRange.End; i++ )
			{
				var line = lines[i];
				if ( line.IsInaudible )
				{
					weightsByIndex.Add( i, 0 );
					continue;
				}

				// Estimate of the number of syllables in the line at this point.
				var lineWeight = line.Words.Select( w => TranscribedWord.EstimateSyllableCount( w.TranscriptText ) ).DefaultIfEmpty( 0 ).Sum();
				weightsByIndex.Add( i, lineWeight );
				totalNonZeroLineWeight += lineWeight;
			}
			if ( totalNonZeroLineWeight == 0 )
			{
				// Word count by syllable guess failed, try just word count without syllables.
				weightsByIndex.Clear();
				for ( var i = indexRange.Begin; i <= indexRange.End; i++ )
				{
					var line = lines[i];
					if ( line.IsInaudible )
					{
						weightsByIndex.Add( i, 0 );
						continue;
					}

					weightsByIndex.Add( i, line.Words.Count );
					totalNonZeroLineWeight += line.Words.Count;
				}
			}
			if ( totalNonZeroLineWeight == 0 )
			{
				// Word count without syllables failed, give each audible line the same weight.
				weightsByIndex.Clear();
				for ( var i = indexRange.Begin; i <= indexRange.End; i++ )
				{
					var line = lines[i];
					if ( line.IsInaudible )
					{
						weightsByIndex.Add( i, 0 );
						continue;
					}

					weightsByIndex.Add( i, 1 );
				}
				totalNonZeroLineWeight = indexRange.Length;
			}

			return weightsByIndex;
		}

		/// <summary>
		/// Sums segment durations in list order, matched by reference: begin is the total before
		/// the segment and the second value the total through it. Example: durations 10, 20, 30 s
		/// and the second segment give 10 and 30 s. A segment not in the list gives the full total
		/// for both.
		/// </summary>
		static TimeRange GetTranscriptTimeRange( ITranscriptSegmentViewModel segment, IReadOnlyList<ITranscriptSegmentViewModel> allSegments )
		{
			var begin = TimeSpan.Zero;
			var duration = TimeSpan.Zero;
			foreach ( var current in allSegments )
			{
				duration += current.Duration;
				if ( current == segment ) break;
				begin += current.Duration;
			}

			return new TimeRange( begin, duration );
		}
	}
}

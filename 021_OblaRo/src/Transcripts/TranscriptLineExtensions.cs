using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts;

/// <summary>
///   Adds extension methods to <see cref="TranscriptLine"/>,
///   <see cref="IReadOnlyList{TranscriptLine}"/>,
///   and <see cref="IReadOnlyList{ITranscriptLineViewModel}"/>.
/// </summary>
public static class TranscriptLineExtensions
{
	/// <summary>Determines if this line has a "speaker caption" similar to "MR. SMITH:"</summary>
	public static bool HasSpeakerCaption( this TranscriptLine line ) =>
			TranscriptToolkit.TryGetSpeakerCaption( line.Text, out _ );

	/// <summary>
	///   Tries to get the speaker caption for this line, which is similar to "MR. SMITH:"
	/// </summary>
	public static bool TryGetSpeakerCaption( this TranscriptLine line, out string speakerCaption ) =>
			TranscriptToolkit.TryGetSpeakerCaption( line.Text, out speakerCaption );

	/// <summary>
	///   Determines if <paramref name="position"/> lies within this line's synchronized time,
	///   offset by the line's segment.
	/// </summary>
	public static bool IsInRange( this ITranscriptLineViewModel line, TimeSpan position, bool allowUnsynchedLineInRange = false ) =>
			( allowUnsynchedLineInRange || ( line != null && line.IsSynced ) ) &&
			IsInRange( line.SyncInfo.VideoTimeRange, position, line.Segment );

	/// <summary>
	///   Determines if <paramref name="position"/> lies within this line's video time,
	///   offset by <paramref name="segment"/>.
	/// </summary>
	public static bool IsInRange( this TranscriptLine line, TimeSpan position, DepositionSegment? segment, bool allowUnsynchedLineInRange = false ) =>
			( allowUnsynchedLineInRange || line?.IsSynced == true ) &&
			IsInRange( line.VideoRange, position, segment );

	/// <summary>
	/// Both ends are inclusive, and times are shifted by the segment's start. Example: a segment
	/// limit starting at 60 s and a line spanning 2 s to 5 s match positions 62 s through 65 s.
	/// Without a segment limit nothing matches, even when unsynced lines are allowed.
	/// </summary>
	private static bool IsInRange( TimeRange lineRange, TimeSpan position, DepositionSegment? segment )
	{
		var limit = segment?.Limit;

		return limit != null &&
				limit.StartTime + lineRange.Begin <= position &&
				limit.StartTime + lineRange.End >= position;
	}

	/// <summary>
	///   Finds the lines on page <paramref name="pageNumber"/>, or an empty list if none found.
	/// </summary>
	public static List<ITranscriptLineViewModel> FindPage( this IReadOnlyList<ITranscriptLineViewModel> lines, int pageNumber )
	{
		var list = new List<ITranscriptLineViewModel>();

		var linesFound = lines.FindLineIndex( new PageLine( pageNumber, 1 ) );

		if (linesFound < 0)
			return list;

		// Collection stops at the first line of another page or the first line without an item.
		list.AddRange( lines.Skip( linesFound )
												.TakeWhile( l =>
															l.Item != null && l.Item.Page == pageNumber ) );

		return list;
	}

	/// <summary>
	///   Finds the number of lines on page <paramref name="pageNumber"/>, or <c>0</c> if none found.
	/// </summary>
	public static int FindLineCount( this IReadOnlyList<ITranscriptLineViewModel> lines, int pageNumber )
	{
		var linesFound = lines.FindLineIndex( new PageLine( pageNumber, 1 ) );

		if ( linesFound < 0 )
		{
			return 0;
		}

		var countOnPage = lines.Skip( linesFound )
													 .TakeWhile( l => l.Item != null && l.Item.Page == pageNumber )
													 .Count();

		return countOnPage;
	}

	/// <summary>
	///   Finds the total number of lines in the <paramref name="range"/>, or <c>0</c> if none found.
	/// </summary>
	public static int FindLineCount( this IReadOnlyList<ITranscriptLineViewModel> lines, PageLineRange? range )
	{
		if ( !range.HasValue || range.Value.IsEmpty )
			return 0;

		var r = range.Value;

		if (r.BeginPage == r.EndPage)
		{
			var pageBeginIndex = lines.FindLineIndex( r.Begin );

			if ( pageBeginIndex < 0 )
				return 0;

			return lines.Skip( pageBeginIndex )
									.TakeWhile( l => l.Item != null && l.Item.Page == r.BeginPage && l.Item.PageLine <= r.End )
									.Count();
		}

		var beginIndex = lines.FindLineIndex( r.Begin );

		var endIndex = lines.FindLineIndex( r.End );

		if ( beginIndex < 0 || endIndex < 0 )
			return 0;

		// The index difference equals the line count only while the list holds every line between
		// the two ends.
		return endIndex - beginIndex + 1;
	}

	/// <summary>
	///   Finds the lines in the <paramref name="range"/>, or an empty list if none found.
	/// </summary>
	public static List<ITranscriptLineViewModel> FindRange( this IReadOnlyList<ITranscriptLineViewModel> lines, PageLineRange? range )
	{
		var list = new List<ITranscriptLineViewModel>();

		if ( !range.HasValue || range.Value.IsEmpty )
			return list;

		var r = range.Value;

		var beginIndex = lines.FindLineIndex( r.Begin );

		var endIndex = lines.FindLineIndex( r.End );

		// Either end missing from the list yields nothing rather than a partial range.
		if ( beginIndex < 0 || endIndex < 0 )
			return list;

		var count = endIndex - beginIndex + 1;

		list.AddRange( lines.Skip( beginIndex ).Take( count ) );

		return list;
	}

	/// <summary>Finds the line with the <paramref name="pageLine"/>, or <c>-1</c> if none found.</summary>
	public static int FindLineIndex( this IReadOnlyList<ITranscriptLineViewModel> lines, PageLine? pageLine )
	{
		// An empty list gives an end index of -1, which the search turns into -1.
		if ( pageLine.HasValue )
			return lines.FindLineIndex( pageLine.Value, 0, lines.Count - 1 );
		return -1;
	}

	/// <summary>Finds the line with the <paramref name="pageLine"/>, or <c>-1</c> if none found.</summary>
	public static int FindLineIndex( this IReadOnlyList<TranscriptLine> lines, PageLine? pageLine )
	{
		if ( pageLine.HasValue )
			return lines.FindLineIndex( pageLine.Value, 0, lines.Count - 1 );
		return -1;
	}

	/// <summary>
	///   Finds the first line index with time <paramref name="position"/>, or <c>-1</c> if none found.
	/// </summary>
	public static int FindLineIndex( this IReadOnlyList<TranscriptLine> lines, TimeSpan position, IReadOnlyList<DepositionSegment> segments, bool returnBeginOrEndIfOutOfRange = false, bool allowUnsynched = false )
	=> lines.FindLineIndex( position, 0, lines.Count - 1, segments, returnBeginOrEndIfOutOfRange, allowUnsynched );


	/// <summary>Finds the line with time <paramref name="position"/>, or <c>-1</c> if none found.</summary>
	public static int FindLineIndex( this IReadOnlyList<ITranscriptLineViewModel> lines, float position )
	=> lines.FindLineIndex( TimeSpan.FromSeconds( position ), 0, lines.Count - 1 );

	/// <summary>Finds the line with time <paramref name="position"/>, or <c>-1</c> if none found.</summary>
	public static int FindLineIndex( this IReadOnlyList<ITranscriptLineViewModel> lines, float position, int beginIndex, int endIndex )
		=> lines.FindLineIndex( TimeSpan.FromSeconds( position ), beginIndex, endIndex );

	/// <summary>Finds the line with time <paramref name="position"/>, or <c>-1</c> if none found.</summary>
	public static int FindLineIndex( this IReadOnlyList<ITranscriptLineViewModel> lines, TimeSpan position )
	=> lines.FindLineIndex( position, 0, lines.Count - 1 );

	/// <summary>
	///   Finds the first line index with time <paramref name="position"/>, or <c>-1</c> if none found.
	///   Searches within the specified <paramref name="searchRange"/>, inclusive of the first and last lines.
	/// </summary>
	/// <param name="lines">A list of lines that is sorted by <see cref="TranscriptLine.PageLine"/>.</param>
	/// <param name="position">The time to search for, as an offset from <see cref="TranscriptLine.VideoStartTime"/>.</param>
	/// <param name="searchRange">The range of lines to include in the search, inclusive of the first and last lines.</param>
	public static int FindLineIndex( this IReadOnlyList<ITranscriptLineViewModel> lines, TimeSpan position, PageLineRange searchRange )
	{
		if ( lines.Count == 0 || searchRange.IsEmpty )
			return -1;

		var beginIndex = lines.FindLineIndex( searchRange.Begin );
		var endIndex = lines.FindLineIndex( searchRange.End );

		// Both ends must be present; the time search then runs only between their indices.
		if ( beginIndex < 0 || endIndex < 0 )
			return -1;

		return lines.FindLineIndex( position, beginIndex, endIndex );
	}

	/// <summary>
	///   Finds the first line index with time <paramref name="position"/>, or <c>-1</c> if none found.
	///   Searches between <paramref name="beginIndex"/> and <paramref name="endIndex"/>, inclusive.
	/// </summary>
	/// <param name="lines">A list of lines that is sorted by <see cref="TranscriptLine.PageLine"/>.</param>
	/// <param name="position">The time to search for, as an offset from <see cref="TranscriptLine.VideoStartTime"/>.</param>
	/// <param name="beginIndex">The first line index, inclusive.</param>
	/// <param name="endIndex">The last line index, inclusive.</param>
	public static int FindLineIndex( this IReadOnlyList<ITranscriptLineViewModel> lines, TimeSpan position, int beginIndex, int endIndex )
	{
		// Ranges of at most four lines (an index difference of 3) are scanned linearly; larger
		// ones are halved around the pivot.
		const int lineBinarySearchIndexThreshhold = 3;

		var count = endIndex - beginIndex;
		if ( count < 0 )
			return -1;

		if ( count <= lineBinarySearchIndexThreshhold )
		{
			for ( var i = beginIndex; i <= endIndex; i++ )
			{
				var l = lines[ i ];
				// Unsynced lines never match here, since this overload doesn't allow them.
				if ( l.IsInRange( position ) )
					return i;
			}

			return -1;
		}

		var pivot = ( endIndex + beginIndex ) / 2;
		var pivotLine = lines[ pivot ];
		if ( pivotLine.IsInRange( position ) )
			return pivot;
		var pivotSegmentRange = pivotLine.SyncInfo.VideoTimeRange;

		// An empty range gives no direction, so the left half is searched first, which keeps the
		// earliest match.
		if ( pivotSegmentRange.IsEmpty )
		{
			// line lacks synchronization because it's long or
			// contains "speaker caption"  "MR. SMITH:"; so search
			// on both sides of the pivot
			var index = lines.FindLineIndex( position, beginIndex, pivot - 1 );
			if ( index < 0 )
				index = lines.FindLineIndex( position, pivot + 1, endIndex );

			return index;
		}

		var segmentStart = pivotLine.Segment?.Limit?.StartTime;
		var videoBegin = pivotLine.SyncInfo.VideoTimeRange.Begin;
		TimeSpan? absoluteStart = segmentStart.HasValue ? segmentStart.Value + videoBegin : null;

		// A missing segment or limit leaves this null; a lifted comparison with null is false, so
		// the search then continues to the right.
		if ( absoluteStart > position )
		{
			return lines.FindLineIndex( position, beginIndex, pivot - 1 );
		}

		return lines.FindLineIndex( position, pivot + 1, endIndex );
	}

	/// <summary>
	///   Finds the line index with <paramref name="pageLine"/>, or <c>-1</c> if none found.
	///   Searches between <paramref name="beginIndex"/> and <paramref name="endIndex"/>, inclusive.
	/// </summary>
	/// <param name="lines">A list of lines that is sorted by <see cref="TranscriptLine.PageLine"/>.</param>
	/// <param name="pageLine">The page and line to search for.</param>
	/// <param name="beginIndex">The first line index, inclusive.</param>
	/// <param name="endIndex">The last line index, inclusive.</param>
	public static int FindLineIndex( this IReadOnlyList<ITranscriptLineViewModel> lines, PageLine pageLine, int beginIndex, int endIndex )
	{
		const int lineBinarySearchIndexThreshhold = 3;

		var count = endIndex - beginIndex;
		if ( count < 0 )
			return -1;

		if ( count <= lineBinarySearchIndexThreshhold )
		{
			for ( var i = beginIndex; i <= endIndex; i++ )
			{
				var l = lines[ i ].Item;
				if (l != null && l.PageLine == pageLine )
					return i;
			}

			return -1;
		}

		var pivot = ( endIndex + beginIndex ) / 2;
		var pivotLine = lines[ pivot ].Item;

		if (pivotLine != null && pivotLine.PageLine == pageLine )
			return pivot;

		// A pivot without an item gives no ordering, so both halves are searched, left first.
		if ( pivotLine == null )
		{
			// line is out of range, so just advance to one side
			var index = lines.FindLineIndex( pageLine, beginIndex, pivot - 1 );
			if (index < 0)
				index = lines.FindLineIndex( pageLine, pivot + 1, endIndex );

			return index;
		}

		// Halving relies on the lines being sorted by page and line.
		if ( pivotLine.PageLine > pageLine )
		{
			return lines.FindLineIndex( pageLine, beginIndex, pivot - 1 );
		}

		return lines.FindLineIndex( pageLine, pivot + 1, endIndex );
	}

	/// <summary>
	///   Finds the first line index with time <paramref name="position"/>, or <c>-1</c> if none found.
	///   Searches between <paramref name="beginIndex"/> and <paramref name="endIndex"/>, inclusive.
	/// </summary>
	/// <param name="lines">A list of lines that is sorted by <see cref="TranscriptLine.PageLine"/>.</param>
	/// <param name="position">The time to search for, as an offset from <see cref="TranscriptLine.VideoStartTime"/>.</param>
	/// <param name="beginIndex">The first line index, inclusive.</param>
	/// <param name="endIndex">The last line index, inclusive.</param>
	/// <param name="segments">Any segments which may additionally shift the lines' timestamps.</param>
	/// <param name="returnBeginOrEndIfOutOfRange">If <see langword="true"/>, returns
	///   either <paramref name="beginIndex"/> or <paramref name="endIndex"/> if
	///   <paramref name="position"/> is outside the begin or end line,
	///   considering the segment offset.</param>
	/// <param name="allowUnsynched">If <see langword="true"/>, includes lines that don't have
	///   synchronization info. Those lines will be weighted by their page-lines only.</param>
	public static int FindLineIndex(
			this IReadOnlyList<TranscriptLine> lines,
			TimeSpan position,
			int beginIndex,
			int endIndex,
			IReadOnlyList<DepositionSegment> segments,
			bool returnBeginOrEndIfOutOfRange = false,
			bool allowUnsynched = false )
	{
		const int lineBinarySearchIndexThreshhold = 3;

		var count = endIndex - beginIndex;
		if ( count < 0 )
			return -1;

		// Only the outermost call can clamp, because recursive calls pass false. Lines without a
		// matching segment use a zero offset here. Clamping uses the begin line's stop and the end
		// line's start, so a position inside either outer line also returns that line's index.
		if ( returnBeginOrEndIfOutOfRange )
		{
			// handle out of range case
			var beginLine = lines[ beginIndex ];
			var endLine = lines[ endIndex ];

			var beginSegment = segments.FirstOrDefault( s => s.Limit?.SegmentBarcodeId == beginLine.VideoId );
			var endSegment = segments.FirstOrDefault( s => s.Limit?.SegmentBarcodeId == endLine.VideoId );
			var beginOffset = beginSegment?.Limit?.StartTime ?? TimeSpan.Zero;
			var endOffset = endSegment?.Limit?.StartTime ?? TimeSpan.Zero;

			var absoluteStart = beginLine.VideoStopTime + beginOffset;
			var absoluteEnd = endLine.VideoStartTime + endOffset;

			if ( position <= absoluteStart )
				return beginIndex;

			if ( position >= absoluteEnd )
				return endIndex;
		}

		if ( count <= lineBinarySearchIndexThreshhold )
		{
			for ( var i = beginIndex; i <= endIndex; i++ )
			{
				var l = lines[ i ];
				// Segments are matched by barcode id against the line's video id, and the first
				// match wins.
				var segment = segments.FirstOrDefault( g => g.Limit?.SegmentBarcodeId == l.VideoId );

				if ( l.IsInRange( position, segment, allowUnsynched ) )
					return i;
			}

			return -1;
		}

		var pivot = ( endIndex + beginIndex ) / 2;
		var pivotLine = lines[ pivot ];
		var pivotSegment = segments.FirstOrDefault( s =>
				s.Limit?.SegmentBarcodeId == pivotLine.VideoId );

		if ( pivotLine.IsInRange( position, pivotSegment, allowUnsynched ) )
			return pivot;

		var segmentStart = pivotSegment?.Limit?.StartTime;

		// Without a segment start, or with an unsynced pivot that isn't allowed, there is no time
		// to compare, so both halves are searched, left first.
		if ( !segmentStart.HasValue || ( !allowUnsynched && !pivotLine.IsSynced ) )
		{
			// line lacks synchronization because it's long or
			// contains "speaker caption"  "MR. SMITH:"; so search
			// on both sides of the pivot
			var index = lines.FindLineIndex( position, beginIndex, pivot - 1, segments, false, allowUnsynched );
			if ( index < 0 )
				index = lines.FindLineIndex( position, pivot + 1, endIndex, segments, false, allowUnsynched );

			return index;
		}

		// A position after the pivot's start that isn't inside its range goes right.
		if ( segmentStart.Value + pivotLine.VideoStartTime > position )
		{
			return lines.FindLineIndex( position, beginIndex, pivot - 1, segments, false, allowUnsynched );
		}

		return lines.FindLineIndex( position, pivot + 1, endIndex, segments, false, allowUnsynched );
	}

	/// <summary>
	///   Finds the line index with <paramref name="pageLine"/>, or <c>-1</c> if none found.
	///   Searches between <paramref name="beginIndex"/> and <paramref name="endIndex"/>, inclusive.
	/// </summary>
	/// <param name="lines">A list of lines that is sorted by <see cref="TranscriptLine.PageLine"/>.</param>
	/// <param name="pageLine">The page and line to search for.</param>
	/// <param name="beginIndex">The first line index, inclusive.</param>
	/// <param name="endIndex">The last line index, inclusive.</param>
	public static int FindLineIndex( this IReadOnlyList<TranscriptLine> lines, PageLine pageLine, int beginIndex, int endIndex )
	{
		const int lineBinarySearchIndexThreshhold = 3;

		var count = endIndex - beginIndex;
		if ( count < 0 )
			return -1;

		if ( count <= lineBinarySearchIndexThreshhold )
		{
			for ( var i = beginIndex; i <= endIndex; i++ )
			{
				var l = lines[ i ];
				if (l != null && l.PageLine == pageLine )
					return i;
			}

			return -1;
		}

		var pivot = ( endIndex + beginIndex ) / 2;
		var pivotLine = lines[ pivot ];

		if ( pivotLine.PageLine == pageLine )
			return pivot;

		if ( pivotLine.PageLine > pageLine )
		{
			return lines.FindLineIndex( pageLine, beginIndex, pivot - 1 );
		}

		return lines.FindLineIndex( pageLine, pivot + 1, endIndex );
	}

	/// <summary>Gets the lines before and after the specified range, or an empty array if none.</summary>
	/// <param name="lines">A contiguous list of lines.</param>
	/// <param name="toRemove">The range to remove.</param>
	/// <param name="beforeRange">Gets lines before <paramref name="toRemove"/>, in order.</param>
	/// <param name="afterRange">Gets lines after <paramref name="toRemove"/>, in order.</param>
	/// <exception cref="ArgumentException">The <paramref name="lines"/> are not contiguous.</exception>
	public static void WithoutRange(
		this IReadOnlyList<TranscriptLine> lines,
		PageLineRange toRemove,
		out IReadOnlyList<TranscriptLine> beforeRange,
		out IReadOnlyList<TranscriptLine> afterRange )
	{
		beforeRange = Array.Empty<TranscriptLine>();
		afterRange = Array.Empty<TranscriptLine>();

		if ( lines.Count == 0 )
			return;

		// Contiguity is judged by consecutive Index values, not by page and line.
		if ( !TryGetSingleRange( lines, out var range ) )
			throw new ArgumentException( "Transcript lines must be contiguous.", nameof( lines ) );

		// Removing a range that covers every line leaves both outputs empty.
		if ( toRemove.Contains( range.Begin ) && toRemove.Contains( range.End ) )
			return;

		if ( !range.Overlaps( toRemove ) )
		{
			// With no overlap the whole list lands on one side: a range removed before the lines
			// leaves them all after it.
			if ( toRemove.End < range.Begin )
				afterRange = lines;
			else
				beforeRange = lines;
			return;
		}

		if ( toRemove.Begin > range.Begin )
		{
			beforeRange = lines.Where( l => l.PageLine < toRemove.Begin ).ToReadOnly();
		}

		if ( toRemove.End < range.End )
		{
			afterRange = lines.Where( l => l.PageLine > toRemove.End ).ToReadOnly();
		}
	}

	/// <summary>
	///   Gets the lines' page and line, if indicating a single range; otherwise,
	///   <see cref="PageLineRange.Empty"/>. The <paramref name="lines"/> must be contiguous.
	/// </summary>
	public static bool TryGetSingleRange( this IReadOnlyList<TranscriptLine> lines, out PageLineRange range )
	{
		range = PageLineRange.Empty;

		if ( lines.Count == 0 )
			return false;

		// A single line forms a range from its own page and line to itself.
		var prevIndex = lines[ 0 ].Index;
		var firstLine = lines[ 0 ].PageLine;
		var lastLine = firstLine;

		for ( var i = 1; i < lines.Count; i++ )
		{
			var line = lines[ i ];

			// Any gap in Index ends the check with false and leaves the range empty.
			if ( line.Index != prevIndex + 1 )
				return false;

			lastLine = line.PageLine;
			prevIndex++;
		}

		// Only the first and last page-lines form the range; lines between them are not compared.
		Guard.IsTrue( firstLine <= lastLine, "isPageLineOrdered" );

		range = new PageLineRange( firstLine, lastLine );

		return true;
	}

	public static bool CorrectSyncTimes( this IReadOnlyList<ITranscriptLineViewModel> lines )
	=> CorrectSyncTimes( lines.ToItems<TranscriptLine>() );

	/// <summary>
	///   Corrects the start and stop times of a weakly-ordered list.
	/// </summary>
	public static bool CorrectSyncTimes( this IReadOnlyList<TranscriptLine> lines )
	{
		var any = false;

		// Only adjacent pairs on the same video are touched, and changes to each pair's second
		// line carry into the following pair. Fewer than two lines return false unchanged.
		for ( var i = 0; i < lines.Count - 1; i++ )
		{
			var cur = lines[ i ];
			var next = lines[ i + 1 ];

			if ( cur.VideoId == next.VideoId )
			{
				// An unsynced line is collapsed to zero length at the previous line's stop time.
				if ( !next.IsSynced )
				{
					if ( next.VideoStartTime != cur.VideoStopTime || next.VideoStopTime != cur.VideoStopTime )
					{
						next.VideoStartTime = next.VideoStopTime = cur.VideoStopTime;
						any = true;
					}
				}

				if ( cur.VideoStopTime < cur.VideoStartTime )
				{
					cur.VideoStopTime = cur.VideoStartTime;
					any = true;
				}

				// After this and the next step the pair meets exactly. A gap extends the current
				// line (1.0–2.0 then 2.5–3.0 gives 1.0–2.5), and an overlap delays the next one
				// (1.0–3.0 then 2.5–4.0 gives 3.0–4.0).
				if ( cur.VideoStopTime < next.VideoStartTime )
				{
					cur.VideoStopTime = next.VideoStartTime;
					any = true;
				}

				if ( cur.VideoStopTime > next.VideoStartTime )
				{
					next.VideoStartTime = cur.VideoStopTime;
					any = true;
				}

				// Pushing the start forward can pass the stop, so the stop is raised to match.
				if ( next.VideoStopTime < next.VideoStartTime )
				{
					next.VideoStopTime = next.VideoStartTime;
					any = true;
				}
			}
		}

		return any;
	}
}

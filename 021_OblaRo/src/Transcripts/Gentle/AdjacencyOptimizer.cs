using OblaRo.Threading;

namespace OblaRo.Transcripts.Gentle;

/// <summary>
///   An algorithm for detecting the alignment of transcript words that should
///   have been found as part of a sequence.
/// </summary>
/// <remarks>
///   Creates a new <see cref="AdjacencyOptimizer"/> instance.
/// </remarks>
public sealed class AdjacencyOptimizer( List<TranscribedWord> words, double duration )
{
	private readonly List<TranscribedWord> _words = words ?? throw new ArgumentNullException( nameof( words ) );
	private readonly double _duration = duration;

	/// <summary>
	///   Performs transition-optimization on the list of <see cref="TranscribedWord"/>,
	///   using <see cref="IExecutionStatus.PercentComplete">status.PercentComplete</see> to indicate
	///   the progress of the optimization.
	/// </summary>
	public List<TranscribedWord> Optimize( IExecutionStatus status )
	{
		var idx = 0;

		while ( idx < _words.Count )
		{
			// The limit is one past the run of words not found in audio that starts here, or null
			// when this word was found.
			var backLimit = OutOfAudioSequence( idx );

			if ( backLimit == null )
			{
				idx++;
			}
			else if ( OptimizeAdjacent( idx, backLimit.Value ) )
			{
				// Because we decremented timing, look at some previous out-of-audios
				// to see if we can roll them back.
				for ( ; idx >= 0 && _words[ idx ].NotFoundInAudio; idx-- )
				{
				}
			}
			else
			{
				// Without a swap the whole run is skipped. After a swap the index walks back to
				// the last found word before the run, or -1, so the run is scanned again.
				idx = backLimit.Value;
			}

			// Progress is the scan index over the word count, so it can drop after a swap moves
			// the index back.
			status.PercentComplete = ( (float) idx ) / ( _words.Count );
		}

		status.PercentComplete = 1f;

		return _words;
	}

	private int? OutOfAudioSequence( int i )
	{
		int j;
		for ( j = i; 0 <= j && j < _words.Count && _words[ j ].NotFoundInAudio; j++ )
		{
		}

		if ( j != i )
			return j;

		return null;
	}

	/// <summary>Gets the end time of the last aligned word before <paramref name="i"/>, or <c>0</c> if none.</summary>
	private double Tend( int i )
	{
		for ( int j = i - 1; j >= 0; j-- )
		{
			var w = _words[ j ];
			if ( w.Success && w.TranscriptTimeRange.HasValue )
			{
				return w.TranscriptTimeRange.Value.End.TotalSeconds;
			}
		}

		return 0d;
	}

	/// <summary>Gets the start time of the first aligned word at or after <paramref name="i"/>, or the duration if none.</summary>
	private double Tstart( int i )
	{
		for ( int j = i; j < _words.Count; j++ )
		{
			var w = _words[ j ];
			if ( w.Success && w.TranscriptTimeRange.HasValue )
			{
				return w.TranscriptTimeRange.Value.Begin.TotalSeconds;
			}
		}

		return _duration;
	}

	private int? FindSubseq( int i, int j, int p, int n )
	{
		// The window stays inside the run, whose end j is exclusive; texts are compared ordinally.
		for ( var slideIdx = i; slideIdx <= j - n; slideIdx++ )
		{
			var allMatch = true;

			for ( var k = 0; k < n; k++ )
			{
				var sValue = _words[ slideIdx + k ].TranscriptText;
				var pValue = _words[ p + k ].TranscriptText;
				if ( !string.Equals( sValue, pValue, StringComparison.Ordinal ) )
				{
					allMatch = false;
					break;
				}
			}

			if ( allMatch )
				return slideIdx;
		}

		return null;
	}

	private bool SwapAdjacentIfBetter( int i, int j, int n, string side )
	{
		int betterPrefixPtr, betterItemPtr;
		double betterTime;

		// "left" takes the n words just before the run. Any other value takes the n words starting
		// at its end, which may reach the end of the list.
		if ( side == "left" )
		{
			betterPrefixPtr = i - n;
			betterItemPtr = i;
			if ( betterPrefixPtr < 0 )
				return false;
			betterTime = Tstart( betterPrefixPtr ) - Tend( betterPrefixPtr );
		}
		else
		{
			betterPrefixPtr = j;
			betterItemPtr = j + n;
			if ( betterItemPtr > _words.Count )
				return false;
			betterTime = Tstart( betterItemPtr ) - Tend( betterItemPtr );
		}

		var worseItemPtr = FindSubseq( i, j, betterPrefixPtr, n );
		if ( !worseItemPtr.HasValue )
			return false;

		// Each time is an unaligned gap, from the end of the last aligned word before a point to
		// the start of the first aligned word from it; 4.0 s to 6.5 s gives 2.5 s.
		var worseTime = Tstart( j ) - Tend( i );

		// Swapping happens only for a strictly larger gap.
		if ( betterTime <= worseTime )
			return false;

		// Swap
		for ( int k = 0; k < n; k++ )
		{
			_words[ worseItemPtr.Value + k ].SwapAlignment( _words[ betterPrefixPtr + k ] );
		}

		return true;
	}

	private bool OptimizeAdjacent( int i, int j )
	{
		// Longer sequences are tried first, left before right, and the first swap ends the
		// attempt.
		for ( var n = j - i; n >= 1; n-- )
		{
			if ( SwapAdjacentIfBetter( i, j, n, "left" ) )
				return true;

			if ( SwapAdjacentIfBetter( i, j, n, "right" ) )
				return true;
		}

		return false;
	}
}

using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Composition;

/// <summary>
///     The render-height ladder: the set of discrete output heights a request may snap to.
/// </summary>
/// <remarks>
///     <para>
///         Snapping to a ladder is what keeps the renderer both bounded and stable. Heights are quantised up, so
///         the realised height meets or exceeds the requested one up to the maximum, and requests that differ
///         only below the threshold collapse onto a single rung.
///     </para>
///     <para>
///         The modes differ in shape: <see cref="ToleranceMode.Absolute"/> uses evenly spaced rungs, whereas
///         <see cref="ToleranceMode.Percentage"/> uses geometrically spaced rungs.
///     </para>
/// </remarks>
/// <seealso cref="HostOutputHeight"/>
public static class ResolutionLadder {
	/// <summary>
	/// Snaps a height up to the next rung above the minimum, capped at the maximum; a non-positive
	/// result falls back to 16.
	/// </summary>
	public static int NearestLines( int desiredLines, Tolerance threshold, int minVerticalResolution, int maxVerticalResolution ) {
		var lines = threshold.Mode switch {
			ToleranceMode.Offset => NearestAbsolute( desiredLines ),
			ToleranceMode.PercentDifference => NearestPercentage( desiredLines ),
			_ => throw new ArgumentOutOfRangeException( nameof(threshold), threshold.Mode, "Unexpected tolerance mode." ),
		};

		return lines > 0 ? lines : 16;

		int NearestAbsolute( int desiredLines ) {
			var step   = threshold.Value;
			// Requests at or below the minimum give zero steps, e.g. min 480, step 120, desired
			// 700 rounds up to 2 steps and height 720.
			var steps  = (float) Math.Ceiling( Math.Max( 0, desiredLines - minVerticalResolution ) / step );
			var height = minVerticalResolution + steps * step;

			return (int) Math.Round( Math.Min( maxVerticalResolution, height ) );
		}

		int NearestPercentage( int desiredLines ) {
			var ratio  = threshold.Value;
			// Number of ratio multiplications needed to reach the request from the minimum, e.g.
			// min 480, ratio 1.5, desired 1000 gives 2 steps and height 1080.
			var steps  = Math.Max( 0, Math.Ceiling( Math.Log( (float) desiredLines / minVerticalResolution, ratio ) ) );
			var height = minVerticalResolution * (float) Math.Pow( ratio, steps );

			return (int) Math.Round( Math.Min( maxVerticalResolution, height ) );
		}
	}

	/// <summary>
	///     The ladder height, and the pixel dimensions derived from it at the given aspect.
	/// </summary>
	/// <param name="desiredLines">The height the caller would like, before snapping.</param>
	/// <param name="aspect">The aspect the returned width is computed from; the ladder itself is one-dimensional.</param>
	/// <param name="threshold">The rung spacing; <see cref="ToleranceMode.Absolute"/> in lines, or a <see cref="ToleranceMode.Percentage"/> ratio.</param>
	/// <param name="minVerticalResolution">The lowest ladder height.</param>
	/// <param name="maxVerticalResolution">The highest ladder height.</param>
	/// <param name="maxPixelCount">The area cap the resulting dimensions are scaled to fit.</param>
	/// <seealso cref="HostOutputHeight.ForViewer"/>
	public static SizeI Nearest( int desiredLines, Aspect aspect, Tolerance threshold, int minVerticalResolution, int maxVerticalResolution, int maxPixelCount ) {
		// 16 is used as fallback when snapping yields no positive height.
		var lines  = NearestLines( desiredLines, threshold, minVerticalResolution, maxVerticalResolution );
		// Width is derived from the snapped height, e.g. 720 lines at ratio 16/9 gives 1280.
		var result = new SizeI( (int) Math.Round( lines * aspect.Ratio ), lines );

		var scaled = result.ScaleToArea( maxPixelCount, out var ratio );

		// The area-scaled size is used only when it shrinks the result; sizes already within the
		// pixel cap stay unchanged.
		return ratio < 1f ? scaled : result;
	}
}
